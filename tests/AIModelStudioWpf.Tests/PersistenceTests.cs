/*
 * Round-trips the program's saved data through its stores: the last session in
 * OperationStateStore, the settings in ConfigStore and the billing records in
 * BillingUsageRecordStore. The tests write to the stores' own files, not to a test folder, so the
 * class sits in the "Program state" collection and each test checks only values it wrote itself.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace AIModelStudioWpf.Tests
{
    [Collection("Program state")]
    public class PersistenceTests
    {
        [Fact]
        public void LastSessionIsSavedAndLoadedBack()
        {
            var state = new OperationState
            {
                ActiveGenerator = "MainImage",
                MainImageCurrent = new MainImageDraft { Sku = "SKU-7", Rows = new List<MainImageRowDraft> { new MainImageRowDraft { Index = 1, Ratios = "3:4", CopyText = "hello" } } },
                Drafts = new List<DraftTask>(),
                Tasks = new List<TaskSnapshot>()
            };
            OperationStateStore.Save(state);

            OperationState loaded = OperationStateStore.Load();

            Assert.Equal("MainImage", loaded.ActiveGenerator);
            Assert.Equal("SKU-7", loaded.MainImageCurrent.Sku);
            // Nested draft rows survive the round trip along with the top-level fields.
            Assert.Equal("hello", loaded.MainImageCurrent.Rows.Single().CopyText);
        }

        [Fact]
        public void StateWithNothingMeaningfulIsNotSaved()
        {
            OperationStateStore.Save(new OperationState { ActiveGenerator = "Detail", MainImageCurrent = new MainImageDraft { Sku = "KEEP" } });
            // This state holds only an active generator and no draft content, so it is not saved,
            // and the earlier draft with Sku KEEP is what loads back.
            OperationStateStore.Save(new OperationState { ActiveGenerator = "Model" });

            Assert.Equal("KEEP", OperationStateStore.Load().MainImageCurrent.Sku);
        }

        [Fact]
        public void SettingsAreSavedAndLoaded()
        {
            string dir = Path.Combine(Path.GetTempPath(), "aims-out");
            ConfigStore.Save(new AppConfig { SaveDir = dir, DefaultRatio = "3:4", DefaultCount = 6, EnableSound = true, AuthUsername = "amy", AuthRememberLogin = true });

            AppConfig loaded = ConfigStore.Load();

            Assert.Equal(dir, loaded.SaveDir);
            Assert.Equal("3:4", loaded.DefaultRatio);
            Assert.Equal(6, loaded.DefaultCount);
            Assert.True(loaded.EnableSound);
            Assert.Equal("amy", loaded.AuthUsername);
            Assert.True(loaded.AuthRememberLogin);
        }

        [Fact]
        public void BillingRecordsAreListedByBalanceType()
        {
            // The balance type is matched without regard to case: "VIDEO" is found by "video" and
            // "image" by "IMAGE".
            BillingUsageRecordStore.Add("image", "model-a", 2.5, 10, true, "charge", "c-image");
            BillingUsageRecordStore.Add("VIDEO", "model-v", 4, 6, true, "charge", "c-video");

            List<BillingUsageRecord> images = BillingUsageRecordStore.Load("IMAGE");
            List<BillingUsageRecord> videos = BillingUsageRecordStore.Load("video");

            Assert.Contains(images, r => r.ChargeId == "c-image" && r.Amount == 2.5);
            Assert.DoesNotContain(images, r => r.ChargeId == "c-video");
            Assert.Contains(videos, r => r.ChargeId == "c-video");

            // The path is built by hand so the test can overwrite the same file the store uses.
            string file = Path.Combine(ConfigStore.ConfigDir, "aistudio-billing", "billing_usage.json");
            // One record is readable and one has a string Amount. Adding a record afterwards must
            // still keep c-old in the file.
            File.WriteAllText(file, "[{\"ChargeId\":\"c-old\",\"Amount\":2},{\"ChargeId\":\"c-bad\",\"Amount\":\"two\"}]");
            BillingUsageRecordStore.Add("image", "model-b", 1, 9, true, "charge", "c-new");
            Assert.Contains("c-old", File.ReadAllText(file));
        }
    }
}
