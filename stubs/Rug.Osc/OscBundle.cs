/*
 * Stand-in for the Rug.Osc library (not served by any registry): an OSC bundle, a time tag and
 * the packets it holds. ToString gives "#bundle, <time>, { packet }, { packet }".
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Rug.Osc
{
    public class OscBundle : OscPacket
    {
        private static readonly DateTime Epoch = new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public DateTime Timestamp { get; }
        public OscPacket[] Packets { get; }

        public OscBundle(DateTime timestamp, params OscPacket[] packets)
        {
            Timestamp = timestamp;
            Packets = packets ?? new OscPacket[0];
        }

        internal static DateTime FromTimeTag(ulong tag)
        {
            if (tag == 1) return DateTime.Now;
            return Epoch.AddSeconds((tag >> 32) + (tag & 0xFFFFFFFFUL) / 4294967296.0).ToLocalTime();
        }

        private static ulong ToTimeTag(DateTime time)
        {
            double seconds = (time.ToUniversalTime() - Epoch).TotalSeconds;
            if (seconds < 0) return 1;
            ulong whole = (ulong)Math.Floor(seconds);
            return (whole << 32) | (ulong)((seconds - whole) * 4294967296.0);
        }

        public override byte[] ToByteArray()
        {
            List<byte> output = new List<byte>();
            WriteString(output, "#bundle");
            WriteInt64(output, (long)ToTimeTag(Timestamp));
            foreach (OscPacket p in Packets)
            {
                byte[] part = p.ToByteArray();
                WriteInt32(output, part.Length);
                output.AddRange(part);
            }
            return output.ToArray();
        }

        public override string ToString()
        {
            string res = "#bundle, " + Timestamp.ToString("o", CultureInfo.InvariantCulture);
            foreach (OscPacket p in Packets) res += ", { " + p + " }";
            return res;
        }
    }
}
