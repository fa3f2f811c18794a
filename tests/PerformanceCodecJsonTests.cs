/*
 * Tests the per-machine settings file kept by the PerformanceCodecJson singleton: reading it when
 * absent, saving encrypted personal keys per machine ID, concurrent saves, and removal. Each test
 * starts with the encryption key stored base64-encoded in the INI file and with no settings file.
 * This matters because the singleton and its path outlive a single test.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using PerformanceCodec;
using Xunit;

namespace ObbeZa.Tests
{
    public class PerformanceCodecJsonTests
    {
        public PerformanceCodecJsonTests()
        {
            TestData.Use();
            // The key is read from the INI file on each save, so overwriting it in a later test
            // changes the very next update.
            new IniFile("JALVERASettings.ini").Write("SeaPerformance", Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes("codec-secret")), "General Settings");
            if (File.Exists(PerformanceCodecJson.Instance.Settings_PVCodecpath))
                File.Delete(PerformanceCodecJson.Instance.Settings_PVCodecpath);
        }

        private static SessionSettings Machine(string id)
        {
            bool read;
            // SingleOrDefault also fails the test if a machine ID was saved twice. It expects the
            // file to exist, so callers save a key first.
            return PerformanceCodecJson.Instance.ReadJsonSettingsFile(out read).sessionSettings.SingleOrDefault(s => s.machineID == id);
        }

        [Fact]
        public void MissingSettingsFileReadsAsNothing()
        {
            bool read;
            Assert.Null(PerformanceCodecJson.Instance.ReadJsonSettingsFile(out read));
            // A missing file gives null and still sets the out flag to true.
            Assert.True(read);
        }

        [Fact]
        public void PersonalKeyIsSavedEncryptedForItsMachineOnly()
        {
            PerformanceCodecJson codec = PerformanceCodecJson.Instance;
            codec.UpdateJsonSettingPersonalKey("HOST-A", "keyA");
            codec.UpdateJsonSettingPersonalKey("HOST-B", "keyB");
            string savedB = Machine("HOST-B").authentication.personalKey;

            codec.UpdateJsonSettingPersonalKey("HOST-A", "keyA2");

            authentication a = Machine("HOST-A").authentication;
            // The stored value is the plain key encrypted with the decoded INI value. Saving keyA2
            // replaces the value for keyA, while HOST-B keeps what it had.
            Assert.Equal(new CryptLib().PKencrypt("keyA2", "codec-secret", ""), a.personalKey);
            Assert.NotEqual(new CryptLib().PKencrypt("keyA", "codec-secret", ""), a.personalKey);
            Assert.False(string.IsNullOrEmpty(a.personalKeyV2));
            Assert.DoesNotContain("keyA2", File.ReadAllText(codec.Settings_PVCodecpath));
            Assert.Equal(savedB, Machine("HOST-B").authentication.personalKey);

            // An empty key clears both stored forms instead of encrypting an empty string.
            codec.UpdateJsonSettingPersonalKey("HOST-A", string.Empty);
            Assert.Null(Machine("HOST-A").authentication.personalKey);
            Assert.Null(Machine("HOST-A").authentication.personalKeyV2);
        }

        [Fact]
        public void KeysSavedAtOnceForDifferentMachinesAreAllKept()
        {
            PerformanceCodecJson codec = PerformanceCodecJson.Instance;
            // HOST-0 is saved first so the file exists before the race. The barrier then starts
            // both threads together, and every one of the 40 entries must survive the interleaved
            // read-modify-write saves.
            codec.UpdateJsonSettingPersonalKey("HOST-0", "key");
            Barrier start = new Barrier(2);
            Action<string> save = prefix =>
            {
                start.SignalAndWait();
                for (int i = 0; i < 20; i++)
                    codec.UpdateJsonSettingPersonalKey(prefix + i, "key" + i);
            };
            System.Threading.Tasks.Parallel.Invoke(() => save("HOST-A"), () => save("HOST-B"));

            for (int i = 0; i < 20; i++)
            {
                Assert.NotNull(Machine("HOST-A" + i));
                Assert.NotNull(Machine("HOST-B" + i));
            }
        }

        [Fact]
        public void AKeyThatCannotBeEncryptedLeavesTheSavedKey()
        {
            PerformanceCodecJson codec = PerformanceCodecJson.Instance;
            codec.UpdateJsonSettingPersonalKey("HOST-A", "keyA");
            string saved = Machine("HOST-A").authentication.personalKey;
            new IniFile("JALVERASettings.ini").Write("SeaPerformance", "not base64!", "General Settings");

            // A key that cannot be encrypted leaves the earlier stored value in place.
            codec.UpdateJsonSettingPersonalKey("HOST-A", "keyA2");

            Assert.Equal(saved, Machine("HOST-A").authentication.personalKey);
        }

        [Fact]
        public void RemovingAuthenticationRemovesOnlyThatMachine()
        {
            PerformanceCodecJson codec = PerformanceCodecJson.Instance;
            codec.UpdateJsonSettingPersonalKey("HOST-A", "keyA");
            codec.UpdateJsonSettingPersonalKey("HOST-B", "keyB");

            // Removal deletes the whole entry for HOST-A, not just its key.
            codec.RemoveJsonSettingAuthentication("HOST-A");

            Assert.Null(Machine("HOST-A"));
            Assert.NotNull(Machine("HOST-B").authentication.personalKey);
        }
    }
}
