/*
 * Checks the update client against the update server that StandIns.Shared starts: Publish sets the
 * offered version, and its second argument true serves a package whose hash does not match the
 * manifest.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using AIModelStudioWpf.StandIns;
using Xunit;

namespace AIModelStudioWpf.Tests
{
    [Collection("Program state")]
    public class UpdateTests
    {
        private readonly UpdateServer _server = StandIns.Shared.Update;

        [Fact]
        public async Task NewerVersionIsOfferedAndSameVersionIsNot()
        {
            _server.Publish("2.0.0", false);

            UpdateManifest offered = await UpdateClient.CheckAsync("1.9.9");

            Assert.True(offered.hasUpdate);
            Assert.Equal("2.0.0", offered.version);
            // Asking with the published version, even written with a leading v, returns null
            // rather than a manifest.
            Assert.Null(await UpdateClient.CheckAsync("v2.0.0"));
        }

        [Fact]
        public async Task PackageIsDownloadedAndVerified()
        {
            _server.Publish("2.1.0", false);
            UpdateManifest manifest = await UpdateClient.CheckAsync("1.0.0");

            string path = await UpdateClient.DownloadPackageAsync(manifest);

            Assert.Equal("update package 2.1.0", File.ReadAllText(path));
        }

        [Fact]
        public async Task PackageWhoseHashDoesNotMatchIsRefused()
        {
            _server.Publish("2.2.0", true);
            UpdateManifest manifest = await UpdateClient.CheckAsync("1.0.0");

            await Assert.ThrowsAsync<InvalidOperationException>(() => UpdateClient.DownloadPackageAsync(manifest));
            // A refused package leaves no file with its version in the updates folder under
            // ConfigDir.
            Assert.Empty(Directory.GetFiles(Path.Combine(ConfigStore.ConfigDir, "updates"), "*2.2.0*"));
        }
    }
}
