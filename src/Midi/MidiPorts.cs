/*
 * Holds the winmm MIDI input port, which passes every callback message to a handler, the output
 * port that echoes short data messages, the preset type a MIDI mapping is compared with, and the
 * stMidiTask entries MainWindow queues from MIDI input.
 */
using System;
using System.Runtime.InteropServices;

namespace Midi
{
    /// <summary>
    /// One opened MIDI input device. winmm calls back on its own thread, and each message is handed
    /// to the handler given to the constructor, on that thread, with the id of this device.
    /// </summary>
    public class InputPort
    {
        /// <summary>
        /// wMsg of a short message (status and data bytes packed in dwParam1, timestamp in ms in
        /// dwParam2).
        /// </summary>
        public const int MIM_DATA = 0x3C3;

        private readonly Func<stMidiEventArg, bool> _Handler;
        // Kept in a field for the life of the port, so the garbage collector never frees the
        // delegate winmm calls.
        private readonly NativeMethods.MidiInProc _Proc;
        private IntPtr _Handle = IntPtr.Zero;
        private int _DeviceId = -1;

        public InputPort(Func<stMidiEventArg, bool> Handler)
        {
            _Handler = Handler;
            _Proc = MidiProc;
        }

        public static int InputCount
        {
            get { return NativeMethods.midiInGetNumDevs(); }
        }

        /// <summary>
        /// The device's name from its capabilities, or an empty string when winmm reports an
        /// error.
        /// </summary>
        public static string GetDeviceName(int DeviceId)
        {
            MIDIINCAPS caps;
            if (NativeMethods.midiInGetDevCaps(DeviceId, out caps, Marshal.SizeOf<MIDIINCAPS>()) != NativeMethods.MMSYSERR_NOERROR) return "";
            return CapsName(ref caps);
        }

        /// <summary>
        /// Reads szPname up to its first zero byte, never past its 32 bytes.
        /// </summary>
        internal static unsafe string CapsName(ref MIDIINCAPS caps)
        {
            fixed (byte* p = caps.szPname)
            {
                int len = 0;
                while (len < 0x20 && p[len] != 0) len++;
                return Marshal.PtrToStringAnsi((IntPtr)p, len);
            }
        }

        /// <summary>
        /// Opens the device with the callback; messages arrive only after Start.
        /// </summary>
        public bool Open(int DeviceId)
        {
            // Set before opening, since winmm sends MIM_OPEN from inside midiInOpen.
            _DeviceId = DeviceId;
            IntPtr handle;
            if (NativeMethods.midiInOpen(out handle, DeviceId, _Proc, IntPtr.Zero, NativeMethods.CALLBACK_FUNCTION) != NativeMethods.MMSYSERR_NOERROR) return false;
            _Handle = handle;
            return true;
        }

        public bool Start()
        {
            return NativeMethods.midiInStart(_Handle) == NativeMethods.MMSYSERR_NOERROR;
        }

        /// <summary>
        /// Stops and closes the device; does nothing when it is not open.
        /// </summary>
        public void Close()
        {
            if (_Handle == IntPtr.Zero) return;
            NativeMethods.midiInStop(_Handle);
            NativeMethods.midiInClose(_Handle);
            _Handle = IntPtr.Zero;
        }

        private void MidiProc(IntPtr hMidiIn, int wMsg, IntPtr dwInstance, int dwParam1, int dwParam2)
        {
            stMidiEventArg Msg = new stMidiEventArg
            {
                wMsg     = wMsg,
                dwParam1 = dwParam1,
                dwParam2 = dwParam2,
                DeviceId = _DeviceId
            };
            _Handler?.Invoke(Msg);
        }
    }

    /// <summary>
    /// The single MIDI output device that incoming messages are echoed to. It is opened without a
    /// callback and sends short messages only.
    /// </summary>
    public class OutputPort
    {
        // SendMsg runs on winmm's input thread while Open and Close run on the UI thread, so the
        // handle is only used under this lock.
        private readonly object _Lock = new object();
        private IntPtr _Handle = IntPtr.Zero;
        private int _DeviceId = -1;

        public static int OutputCount
        {
            get { return NativeMethods.midiOutGetNumDevs(); }
        }

        /// <summary>
        /// MIDIINCAPS matches the start of the output capabilities, and winmm fills only the size
        /// given, so the name is read the same way as for inputs.
        /// </summary>
        public string GetDeviceName(int DeviceId)
        {
            MIDIINCAPS caps;
            if (NativeMethods.midiOutGetDevCaps(DeviceId, out caps, Marshal.SizeOf<MIDIINCAPS>()) != NativeMethods.MMSYSERR_NOERROR) return "";
            return InputPort.CapsName(ref caps);
        }

        /// <summary>
        /// Opening the device already open returns true at once; another device is closed first,
        /// since MainWindow opens the output again after each input it opens.
        /// </summary>
        public bool Open(int DeviceId)
        {
            lock (_Lock)
            {
                if (_Handle != IntPtr.Zero)
                {
                    if (_DeviceId == DeviceId) return true;
                    CloseHandle();
                }
                IntPtr handle;
                if (NativeMethods.midiOutOpen(out handle, DeviceId, null, IntPtr.Zero, NativeMethods.CALLBACK_NULL) != NativeMethods.MMSYSERR_NOERROR) return false;
                _Handle = handle;
                _DeviceId = DeviceId;
                return true;
            }
        }

        public void Close()
        {
            lock (_Lock) { CloseHandle(); }
        }

        private void CloseHandle()
        {
            if (_Handle == IntPtr.Zero) return;
            NativeMethods.midiOutClose(_Handle);
            _Handle = IntPtr.Zero;
            _DeviceId = -1;
        }

        /// <summary>
        /// Takes the arguments of an input callback. Only MIM_DATA goes out: its dwParam1 already
        /// packs status and data bytes as midiOutShortMsg wants them, and dwParam2 (the
        /// timestamp) is dropped. Nothing is sent when the port is not open.
        /// </summary>
        public void SendMsg(int wMsg, int dwParam1, int dwParam2)
        {
            if (wMsg != InputPort.MIM_DATA) return;
            lock (_Lock)
            {
                if (_Handle == IntPtr.Zero) return;
                NativeMethods.midiOutShortMsg(_Handle, dwParam1);
            }
        }
    }

    /// <summary>
    /// MIDI mapping targets keep the tile type of the tile dropped on them in stPresetInfo.Type.
    /// </summary>
    public static class MidiPreset
    {
        public static class PresetType
        {
            /// <summary>
            /// A setting tile (type 5): a captured selection of deck settings rather than one
            /// preset file, applied through the tile itself.
            /// </summary>
            public const int SELECTION = 5;
        }
    }
}

namespace MilkDropUI
{
    /// <summary>
    /// One decoded MIDI message waiting in MainWindow.MidiTasks. Note_Ch is the key of the mapped
    /// button; Value is the 0–127 data value, or the averaged BPM for clock tasks.
    /// </summary>
    public struct stMidiTask
    {
        public int Status;
        public int DeviceId;
        public int Note_Ch;
        public double Value;
    }
}
