/*
 * Checks that credentials, codec and audio settings round-trip through their files. The
 * constructor points XDG_CONFIG_HOME at one temporary folder; on Linux, .NET resolves
 * ApplicationData from that variable, so every read and write lands there. The tests start from no
 * saved file, which is why the first Load gives null or defaults.
 */
namespace Softphone.Tests
{
    /// <summary>
    /// The settings files, with ApplicationData pointed at a temporary folder.
    /// </summary>
    public class SettingsTests
    {
        /// <summary>
        /// Static, so every test in the class shares this one folder for the life of the process.
        /// </summary>
        private static readonly string ConfigFolder = Directory.CreateTempSubdirectory("softphone-config").FullName;

        public SettingsTests()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigFolder);
        }

        [Fact]
        public void SipCredentials_are_saved_loaded_and_deleted()
        {
            Assert.Null(SipCredentials.Load());

            SipCredentials.Save(new SipCredentials { Username = "alice", Password = "secret", Proxy = "sip.example", Domain = "example" });
            var loaded = SipCredentials.Load();
            Assert.Equal(("alice", "secret", "sip.example", "example"), (loaded.Username, loaded.Password, loaded.Proxy, loaded.Domain));

            SipCredentials.Delete();
            Assert.Null(SipCredentials.Load());
        }

        [Fact]
        public void CodecConfig_defaults_leave_out_disabled_codecs_and_read_back()
        {
            var config = CodecConfig.Load();
            // The defaults enable six codecs, in this order.
            Assert.Equal(new[] { "PCMA", "PCMU", "opus", "G722", "G7221", "G7221_32" }, config.GetEnabledCodecs());

            config.Codecs.Single(c => c.Name == "PCMU").Enabled = false;
            config.ForceCodecForInputs = true;
            config.Save();

            var loaded = CodecConfig.Load();
            // Turning PCMU off drops only PCMU from the list and keeps the others in their order.
            Assert.Equal(new[] { "PCMA", "opus", "G722", "G7221", "G7221_32" }, loaded.GetEnabledCodecs());
            Assert.True(loaded.ForceCodecForInputs);
        }

        [Fact]
        public void AudioConfig_with_no_device_saved_reads_back_null_devices()
        {
            new AudioConfig().Save();

            var loaded = AudioConfig.Load();
            Assert.Null(loaded.MicrophoneDeviceNumber);
            Assert.Null(loaded.SpeakerDeviceNumber);
        }
    }
}
