/*
 * Stand-in for the Rug.Osc library (not served by any registry): the base of OSC 1.0 packets.
 * Parse reads a received datagram into an OscMessage or an OscBundle; ToByteArray writes one.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Rug.Osc
{
    public abstract class OscPacket
    {
        public abstract byte[] ToByteArray();

        public static OscPacket Parse(byte[] data)
        {
            return Parse(data, 0, data.Length);
        }

        internal static OscPacket Parse(byte[] data, int start, int length)
        {
            int pos = start, end = start + length;
            string head = ReadString(data, ref pos, end);
            if (head == "#bundle")
            {
                ulong tag = (ulong)ReadInt64(data, ref pos, end);
                List<OscPacket> parts = new List<OscPacket>();
                while (pos < end)
                {
                    int size = ReadInt32(data, ref pos, end);
                    if (size < 0 || pos + size > end) throw new FormatException("Bad OSC bundle element size");
                    parts.Add(Parse(data, pos, size));
                    pos += size;
                }
                return new OscBundle(OscBundle.FromTimeTag(tag), parts.ToArray());
            }
            if (!head.StartsWith("/")) throw new FormatException("OSC address must start with '/'");
            List<object> args = new List<object>();
            if (pos < end)
            {
                string tags = ReadString(data, ref pos, end);
                if (!tags.StartsWith(",")) throw new FormatException("Missing OSC type tag string");
                foreach (char t in tags.Substring(1))
                {
                    switch (t)
                    {
                        case 'i': args.Add(ReadInt32(data, ref pos, end)); break;
                        case 'f': args.Add(BitConverter.Int32BitsToSingle(ReadInt32(data, ref pos, end))); break;
                        case 'h': args.Add(ReadInt64(data, ref pos, end)); break;
                        case 'd': args.Add(BitConverter.Int64BitsToDouble(ReadInt64(data, ref pos, end))); break;
                        case 's': args.Add(ReadString(data, ref pos, end)); break;
                        case 'b': args.Add(ReadBlob(data, ref pos, end)); break;
                        case 'T': args.Add(true); break;
                        case 'F': args.Add(false); break;
                        // Tags that Rug.Osc also reads, such as 'c', 't', 'N', 'I', 'r', 'm' and
                        // bracketed arrays, throw here instead.
                        default: throw new FormatException("Unsupported OSC type tag '" + t + "'");
                    }
                }
            }
            return new OscMessage(head, args.ToArray());
        }

        private static string ReadString(byte[] data, ref int pos, int end)
        {
            int zero = Array.IndexOf(data, (byte)0, pos, end - pos);
            if (zero < 0) throw new FormatException("Unterminated OSC string");
            string s = Encoding.UTF8.GetString(data, pos, zero - pos);
            pos = Align(zero + 1);
            return s;
        }

        private static byte[] ReadBlob(byte[] data, ref int pos, int end)
        {
            int size = ReadInt32(data, ref pos, end);
            if (size < 0 || size > end - pos) throw new FormatException("Bad OSC blob size");
            byte[] b = new byte[size];
            Array.Copy(data, pos, b, 0, size);
            pos = Align(pos + size);
            return b;
        }

        private static int ReadInt32(byte[] data, ref int pos, int end)
        {
            if (pos + 4 > end) throw new FormatException("OSC packet too short");
            int v = (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
            pos += 4;
            return v;
        }

        private static long ReadInt64(byte[] data, ref int pos, int end)
        {
            long hi = (uint)ReadInt32(data, ref pos, end);
            long lo = (uint)ReadInt32(data, ref pos, end);
            return (hi << 32) | lo;
        }

        private static int Align(int n) { return (n + 3) & ~3; }

        internal static void WriteString(List<byte> output, string s)
        {
            output.AddRange(Encoding.UTF8.GetBytes(s));
            output.Add(0);
            while (output.Count % 4 != 0) output.Add(0);
        }

        internal static void WriteBlob(List<byte> output, byte[] b)
        {
            WriteInt32(output, b.Length);
            output.AddRange(b);
            while (output.Count % 4 != 0) output.Add(0);
        }

        internal static void WriteInt32(List<byte> output, int v)
        {
            output.Add((byte)(v >> 24)); output.Add((byte)(v >> 16)); output.Add((byte)(v >> 8)); output.Add((byte)v);
        }

        internal static void WriteInt64(List<byte> output, long v)
        {
            WriteInt32(output, (int)(v >> 32));
            WriteInt32(output, (int)v);
        }
    }
}
