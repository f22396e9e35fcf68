using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Rug.Osc;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Nest.OSC's Start methods name MessageBox (WPF), which cannot be compiled here, so the test
    /// hands the OSC object a connected sender as StartSender would, then runs the program's own
    /// Send over UDP on localhost and StopSender.
    /// </summary>
    public class OscTests
    {
        private static void GiveSender(Nest.OSC osc, OscSender sender)
        {
            typeof(Nest.OSC).GetField("sender", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(osc, sender);
        }

        [Fact]
        public void SendDeliversBundleOverUdpInTheTextFormTheProgramReads()
        {
            using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            int port = ((IPEndPoint)listener.Client.LocalEndPoint).Port;
            var osc = new Nest.OSC();
            Assert.False(osc.OutputIsStarted);
            var sender = new OscSender(IPAddress.Any, 0, IPAddress.Loopback, port, 8, 100, 1000000);
            sender.Connect();
            GiveSender(osc, sender);
            Assert.True(osc.OutputIsStarted);

            osc.Send(new OscBundle(System.DateTime.Now, new OscMessage("/Controls/Deck1/sAnimSpeed", 0.5f), new OscMessage("/Controls/Deck1/sWaveMode", 3)));
            IPEndPoint from = null;
            string text = OscPacket.Parse(listener.Receive(ref from)).ToString();

            Assert.StartsWith("#bundle", text);
            Assert.Contains("{ /Controls/Deck1/sAnimSpeed, 0.5f }", text);
            Assert.Contains("{ /Controls/Deck1/sWaveMode, 3 }", text);
            osc.StopSender();
            Assert.False(osc.OutputIsStarted);
        }
    }
}
