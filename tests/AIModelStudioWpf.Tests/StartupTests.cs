/*
 * Checks what stops login at startup: a config file on disk whose api has no key or that does not
 * parse, a save folder given as a relative path, and the probe folder written to test the save
 * location. The validators return an empty string when all is well and a message otherwise.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace AIModelStudioWpf.Tests
{
    [Collection("Program state")]
    public class StartupTests
    {
        [Fact]
        public void ConfigOnDiskWithAnApiButNoKeyBlocksLogin()
        {
            ConfigStore.Save(new AppConfig { Api = "route-b" });
            Assert.Contains("route-b", ConfigDiskValidator.ValidateApiKeysOnDisk());

            ConfigStore.Save(new AppConfig { Api = "route-b", Key = "k-1" });
            Assert.Equal("", ConfigDiskValidator.ValidateApiKeysOnDisk());
        }

        [Fact]
        public void UnreadableConfigOnDiskBlocksLogin()
        {
            // The file is written directly to put unparseable JSON on disk; the finally block
            // saves a default config so later tests read a valid file.
            File.WriteAllText(Path.Combine(ConfigStore.ConfigDir, "config.json"), "{not json");
            try
            {
                Assert.NotEqual("", ConfigDiskValidator.ValidateApiKeysOnDisk());
            }
            finally
            {
                ConfigStore.Save(new AppConfig());
            }
        }

        [Fact]
        public void ASaveFolderThatIsNoFullPathBlocksLogin()
        {
            Assert.NotEqual("", BackendClient.ValidateLocal(new AppConfig { SaveDir = "out" }));
            Assert.Equal("", BackendClient.ValidateLocal(new AppConfig { SaveDir = Path.GetTempPath() }));
        }

        [Fact]
        public async Task TheProbeFolderIsWrittenAndOnlyRemovedWhenTheTryMadeIt()
        {
            // Each run gets a new root; the kept folder exists before EnsureAsync runs, so Remove
            // must leave it while deleting the probe folder that EnsureAsync created.
            string root = Path.Combine(Path.GetTempPath(), "aims-" + Guid.NewGuid().ToString("N"));
            DraftFolder made = await DraftFolder.New(root, "probe").EnsureAsync();
            Directory.CreateDirectory(Path.Combine(root, "kept"));
            DraftFolder kept = await DraftFolder.New(root, "kept").EnsureAsync();

            made.Remove();
            kept.Remove();

            Assert.Equal(0, made.Code + kept.Code);
            Assert.False(Directory.Exists(made.SaveDir));
            Assert.True(Directory.Exists(kept.SaveDir));
        }

        [Fact]
        public async Task AFolderThatCannotBeMadeGivesCode20()
        {
            // A file sits where the root folder should be, so no folder can be made under it.
            string file = Path.Combine(Path.GetTempPath(), "aims-" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(file, "a file, not a folder");

            DraftFolder probe = await DraftFolder.New(file, "probe").EnsureAsync();

            Assert.Equal(DraftFolder.NotWritable, probe.Code);
            Assert.NotEqual("", probe.Message);
        }

    }
}
