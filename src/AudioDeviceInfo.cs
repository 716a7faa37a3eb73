/*
 * Pairs an audio device number with a display name.
 */
namespace Softphone
{
    public class AudioDeviceInfo
    {
        public int DeviceNumber { get; set; }
        public string Name { get; set; } = string.Empty;
    }
}
