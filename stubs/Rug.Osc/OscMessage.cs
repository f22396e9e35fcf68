/*
 * Stand-in for the Rug.Osc library (not served by any registry): an OSC message, an address and
 * its arguments (int, float, long, double, string, bool, byte[] blob). ToString gives
 * "/address, 1, 2.5f, text", the text form the program reads its received messages from.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Rug.Osc
{
    public class OscMessage : OscPacket
    {
        public string Address { get; }
        public object[] Arguments { get; }

        public OscMessage(string address, params object[] args)
        {
            Address = address;
            Arguments = args ?? new object[0];
        }

        public override byte[] ToByteArray()
        {
            List<byte> output = new List<byte>();
            WriteString(output, Address);
            string tags = ",";
            List<byte> values = new List<byte>();
            foreach (object a in Arguments)
            {
                switch (a)
                {
                    case int i: tags += "i"; WriteInt32(values, i); break;
                    case float f: tags += "f"; WriteInt32(values, BitConverter.SingleToInt32Bits(f)); break;
                    case long l: tags += "h"; WriteInt64(values, l); break;
                    case double d: tags += "d"; WriteInt64(values, BitConverter.DoubleToInt64Bits(d)); break;
                    case string s: tags += "s"; WriteString(values, s); break;
                    case bool b: tags += b ? "T" : "F"; break;
                    case byte[] blob: tags += "b"; WriteBlob(values, blob); break;
                    // Rug.Osc also encodes char, object arrays and its nil, impulse, time tag,
                    // color and MIDI types, but this stub throws for any of them.
                    default: throw new ArgumentException("Unsupported OSC argument type: " + (a == null ? "null" : a.GetType().Name));
                }
            }
            WriteString(output, tags);
            output.AddRange(values);
            return output.ToArray();
        }

        public override string ToString()
        {
            string res = Address;
            foreach (object a in Arguments)
            {
                switch (a)
                {
                    case float f: res += ", " + f.ToString(CultureInfo.InvariantCulture) + "f"; break;
                    case double d: res += ", " + d.ToString(CultureInfo.InvariantCulture) + "d"; break;
                    case long l: res += ", " + l.ToString(CultureInfo.InvariantCulture) + "L"; break;
                    case string s: res += ", \"" + s + "\""; break;
                    case bool b: res += b ? ", true" : ", false"; break;
                    default: res += ", " + Convert.ToString(a, CultureInfo.InvariantCulture); break;
                }
            }
            return res;
        }
    }
}
