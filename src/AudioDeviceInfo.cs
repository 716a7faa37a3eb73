using System.Media;
using System.Net.Sockets;
using System.Windows;
using NAudio.Wave;
using SIPSorcery.SIP;
using SIPSorcery.SIP.App;
using System.Security.Cryptography;

namespace Softphone
{
    /// <summary>
    /// DeviceNumber is the index that AudioConfig stores for the microphone and speaker.
    /// </summary>
    public class AudioDeviceInfo
    {
        public int DeviceNumber { get; set; }
        public string Name { get; set; } = string.Empty;
    }
}
