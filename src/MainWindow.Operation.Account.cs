using System;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using System.Windows.Threading;

namespace AIModelStudioWpf
{
    internal sealed partial class MainWindow
    {
        /// <summary>
        /// Charges one unit of the feature before an AI task runs, and returns the charge, whose
        /// ApiKey the task calls must use. Throws when there is no auth token or the service
        /// returns no key. Balances are updated only after a charge with a key.
        /// </summary>
        private async Task<AccountChargeResult> AuthorizeAccountFeatureAsync(string credentialType, string featureName, string localTaskId)
        {
            string token = _config.AuthToken;
            if (string.IsNullOrWhiteSpace(token)) throw new Exception(AppText.WangLuoBaoErYunFuWuA);
            // The fallback label only goes into the charge id. The possibly-null featureName is
            // still passed on unchanged.
            string feature = featureName ?? AppText.TuJu;
            // A fresh Guid makes every charge id unique, so two charges for the same feature never
            // share an id when refunded.
            string chargeId = AppText.Billing + feature + AppText.Bhhmm + Guid.NewGuid().ToString(AppText.NnBb);
            var charge = await AccountClient.AuthorizeTaskAsync(token, AppText.Na4, credentialType, featureName, 0, chargeId, localTaskId, 1, AppText.Rrac);
            if (charge == null || string.IsNullOrWhiteSpace(charge.ApiKey)) throw new Exception(AppText.YunFuWuWeiFanHui);
            ApplyAccountBalances(charge);
            return charge;
        }

        /// <summary>
        /// Refunds a charge and records the refund in local usage history. A null charge, a blank
        /// charge id or a missing token returns without any call.
        /// </summary>
        private async Task RefundChargeQuietAsync(AccountChargeResult charge, string featureName, string reason)
        {
            if (charge == null || string.IsNullOrWhiteSpace(charge.ChargeId)) return;
            string token = _config.AuthToken;
            if (string.IsNullOrWhiteSpace(token)) return;
            var result = await AccountClient.RefundAsync(token, charge.ChargeId, reason, AppText.Rrac);
            string balanceType = string.IsNullOrWhiteSpace(charge.BalanceType) ? AppText.Gemini : charge.BalanceType;
            // The charge's own amount is preferred, and the refund result's amount is used only
            // when the charge shows 0. For example, a charge of 0.2 is recorded as -0.2.
            double removedAmount = Math.Abs(charge.Amount) > 0 ? Math.Abs(charge.Amount) : Math.Abs(result.Amount);
            double amount = -removedAmount;
            ApplyAccountBalances(result);
            // The balance after the refund is recorded only when the result carries balances.
            // Otherwise 0 is stored and flagged as having no balance.
            BillingUsageRecordStore.Add(balanceType, string.IsNullOrWhiteSpace(featureName) ? AppText.Jf : featureName + AppText.TuiSuanDian, amount, result.HasBalances ? CurrentBalance(balanceType) : 0, result.HasBalances, AppText.Rrac, charge.ChargeId);
        }

        /// <summary>
        /// async void, so exceptions from the logout are raised on the dispatcher context, not
        /// returned to the caller.
        /// </summary>
        private async void LogoutAccountInBackground()
        {
            await LogoutAccountAsync();
        }

        /// <summary>
        /// Returns at once despite the name. The usage request runs on the thread pool, and every
        /// path clears _usageLoading on the UI thread.
        /// </summary>
        private void RefreshAccountUsageAsync(string keyLabel, string balanceType)
        {
            string token = _config.AuthToken;
            if (string.IsNullOrWhiteSpace(token))
            {
                // With no token, only the locally stored billing usage is shown, and no request is
                // made.
                _usageLoading = false;
                ApplyBillingUsageResult(keyLabel);
                return;
            }
            Task.Run(async () =>
            {
                try
                {
                    var result = await AccountClient.QueryUsageAsync(token, balanceType, AppText.Rrac);
                    // Results come back on a pool thread, so UI state is touched only through the
                    // Dispatcher.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        _usageLoading = false;
                        ApplyAccountUsageResult(keyLabel, result);
                    }));
                }
                catch (Exception ex)
                {
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        _usageLoading = false;
                        ApplyBillingUsageResult(keyLabel);
                        SetUsageLoadingText(AppText.ZhanGeShaoHouLi + ex.Message, false);
                    }));
                }
            });
        }
    }
}
