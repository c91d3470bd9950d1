using System;
using System.Linq;
using System.Threading.Tasks;
using AIModelStudioWpf.StandIns;
using Xunit;

namespace AIModelStudioWpf.Tests
{
    [Collection("Program state")]
    public class AccountTests
    {
        private const string Version = AuthGate.AppVersion;
        private readonly AccountService _account = StandIns.Shared.Account;

        [Fact]
        public async Task RegisterLogInAndKeepTheSessionUntilLogout()
        {
            AccountSessionResult session = await StandIns.NewUserAsync();

            Assert.False(string.IsNullOrWhiteSpace(session.Token));
            // A newly registered user comes back as a trial account that has image access and
            // balances.
            Assert.True(session.ImageAvailable && session.HasBalances && session.Trial);
            _account.MakeFullAccount(session.Username);
            // MeAsync asks the server again, so Trial turning false shows that it reflects the
            // server's state at call time and not what registration returned.
            AccountSessionResult me = await AccountClient.MeAsync(session.Token, "dev-1", Version);
            Assert.Equal(session.Username, me.Username);
            Assert.False(me.Trial);
            // A second new user is still a trial, so MakeFullAccount changed only the one user.
            Assert.True((await StandIns.NewUserAsync()).Trial);
            await AccountClient.HeartbeatAsync(session.Token, "dev-1", Version);
            await AccountClient.LogoutAsync(session.Token);
            // After logout the same token is refused. ThrowsAsync<Exception> matches that exact
            // type only.
            await Assert.ThrowsAsync<Exception>(() => AccountClient.MeAsync(session.Token, "dev-1", Version));
        }

        [Fact]
        public async Task WrongPasswordIsRefused()
        {
            AccountSessionResult session = await StandIns.NewUserAsync();

            Exception ex = await Assert.ThrowsAsync<Exception>(() => AccountClient.LoginAsync(session.Username, "wrong-one", "dev-1", Version));

            // The cleaned message is compared in full, and a wrong password must not count as a
            // version refusal.
            Assert.Equal("wrong username or password", AccountClient.CleanErrorMessage(ex));
            Assert.False(AccountClient.IsVersionTooOldException(ex));

            _account.SetGatewayDown(session.Username);
            Exception down = await Assert.ThrowsAsync<Exception>(() => AccountClient.HeartbeatAsync(session.Token, "dev-1", Version));
            // With the gateway set down for this user, the heartbeat fails with the Seg.sP() text
            // followed by the status code 502.
            Assert.Equal(Seg.sP() + 502, down.Message);
        }

        [Fact]
        public async Task ChargeNeedsABalanceAndARefundRestoresIt()
        {
            AccountSessionResult session = await StandIns.NewUserAsync();
            Exception unpaid = await Assert.ThrowsAsync<Exception>(() => AccountClient.AuthorizeTaskAsync(session.Token, Seg.EZ(), "poster", 1.5, "r1", "t1", 1, Version));
            // Without any balance, a charge of 1.5 is refused and the server's message is the
            // exception message.
            Assert.Equal("insufficient balance", unpaid.Message);

            _account.GiveBalance(session.Username, Seg.EZ(), 5);
            AccountChargeResult charge = await AccountClient.AuthorizeTaskAsync(session.Token, Seg.EZ(), "poster", 1.5, "r2", "t1", 1, Version);
            Assert.True(_account.IsIssuedKey(charge.ApiKey));
            Assert.Equal(3.5, charge.ImageBalance);
            AccountChargeResult refund = await AccountClient.RefundAsync(session.Token, charge.ChargeId, "failed", Version);
            // A refund by charge id puts the full 5 back.
            Assert.Equal(5, refund.ImageBalance);

            AccountUsageResult usage = await AccountClient.QueryUsageAsync(session.Token, Seg.EZ(), Version);
            Assert.Equal(0, usage.UsedAmount);
            // After the refund the used amount nets to 0, yet the records keep two lines in order:
            // the charge, then one whose model name is the first with Seg.Ee() appended.
            Assert.Equal(new[] { "poster", "poster" + Seg.Ee() }, usage.Records.Select(r => r.ModelName).ToArray());
        }

        [Fact]
        public async Task TooOldVersionRaisesItsOwnException()
        {
            // The minimum version is not set for one user, so the finally block restores the empty
            // setting for the other tests in the collection.
            _account.SetMinimumVersion("1.0.0");
            try
            {
                // 0.9.5 is below 1.0.0, so the exact AccountVersionTooOldException is expected for
                // these credentials.
                await Assert.ThrowsAsync<AccountVersionTooOldException>(() => AccountClient.LoginAsync("anyone", "pw", "dev-1", "0.9.5"));
            }
            finally
            {
                _account.SetMinimumVersion("");
            }
        }
    }
}
