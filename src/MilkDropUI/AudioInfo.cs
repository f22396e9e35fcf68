/*
 * Describes one entry of the audio device list: a WASAPI render or capture endpoint, or an ASIO
 * driver. Name is the text shown in the settings combo box and saved in the settings file;
 * MmName and AsioName are the plain names handed to the Spout sender.
 */
using NAudio.CoreAudioApi;

namespace MilkDropUI
{
    public class AudioInfo
    {
        /// <summary>
        /// Display and saved name: the friendly name for a render endpoint, "IN: " plus the
        /// friendly name for a capture endpoint and "ASIO: " plus the driver name for an ASIO
        /// driver, so a render and a capture endpoint with the same friendly name stay distinct.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Friendly name of the WASAPI endpoint; null for an ASIO driver.
        /// </summary>
        public string MmName { get; }

        /// <summary>
        /// ASIO driver name as given by AsioOut.GetDriverNames; null for WASAPI.
        /// </summary>
        public string AsioName { get; }

        public bool IsAsio { get; }

        /// <summary>
        /// Number of input channels: 0 for a render endpoint, the mix format's channel count for
        /// a capture endpoint, and for an ASIO driver 0 until the settings window reads it from
        /// the driver.
        /// </summary>
        public int NumChannelIN { get; set; }

        /// <summary>
        /// Zero-based first input channel of the ASIO stereo pair, e.g. 2 for "3/4".
        /// </summary>
        public int StartChannelIN { get; set; }

        /// <summary>
        /// True for the render endpoint that is the system's default output.
        /// </summary>
        public bool Default { get; set; }

        /// <summary>
        /// A WASAPI endpoint; isIN marks a capture endpoint, which gets the channel count of its
        /// mix format as NumChannelIN.
        /// </summary>
        public AudioInfo(MMDevice device, bool isIN = false)
        {
            MmName = device.FriendlyName;
            Name = isIN ? "IN: " + MmName : MmName;
            IsAsio = false;
            if (isIN)
            {
                using (AudioClient client = device.AudioClient)
                    NumChannelIN = client.MixFormat.Channels;
            }
        }

        /// <summary>
        /// An ASIO driver with its input channel count and first input channel.
        /// </summary>
        public AudioInfo(string asioDriverName, int numChannelIN, int startChannelIN)
        {
            AsioName = asioDriverName;
            Name = "ASIO: " + asioDriverName;
            IsAsio = true;
            NumChannelIN = numChannelIN;
            StartChannelIN = startChannelIN;
        }

        // Shown by the settings combo box, which has no DisplayMemberPath.
        public override string ToString()
        {
            return Name;
        }
    }
}
