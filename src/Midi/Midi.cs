/*
 * Defines the actions a MIDI control can trigger, the structs that carry an action, a raw MIDI
 * event and preset details, and the winmm imports used to count, open, query and send to MIDI
 * input and output devices.
 */
using System;
using System.Runtime.InteropServices;

namespace Midi
{
    /// <summary>
    /// Values fall into ranges: 1–15 are discrete commands, 100 onward continuous parameters, 200,
    /// 230 and 260 the bases of four-bank effect groups, 300 favorite windows, 400 clock, and 500
    /// onward resets. Members without a number count up by one, so FPS is 101 and Alpha 122.
    /// </summary>
    public enum Actions: int
    {
        None = 0,
        PresetActivate = 1,
        Spare1 = 2,
        Spare2 = 3,
        Spare3 = 4,
        Spare4 = 5,
        BeatSlider = 6,
        Space = 10,
        Enter = 11,
        Back = 12,
        Delete = 13,
        AutoChangeON = 14,
        AutoChangeOFF = 15,
        TransitTime = 100,
        FPS,
        AnimationSpeed,
        ZoomSpeed,
        ZoomExp ,
        RotationSpeed,
        WrapSpeed,
        HorizonMotion,
        VerticalMotion,
        StretchSpeed,
        WaveMode,
        Negative,
        R,
        G,
        B,
        Brightness,
        Contrast,
        Gamma,
        Hue,
        Saturation,
        LumaKeyMin,
        LumaKeyMax,
        Alpha,
        /// <summary>
        /// Continues directly after Alpha at 122, so the audio, strobe and custom controls run on
        /// up to OverlaySprites at 138.
        /// </summary>
        Bass = 123,
        Mid,
        Treble,
        StrobeGO,
        StrobeToggle,
        StrobeSpeed,
        StrobeDuty,
        StrobeEffectMin,
        StrobeEffectMax,
        ChromaKeySim,
        ChromaKeySmooth,
        Mirror,
        Custom1,
        Custom2,
        Custom3,
        OverlaySprites,
        /// <summary>
        /// Each group has four members, for example PresetFxBank0–3 at 200–203, leaving room before
        /// the next base.
        /// </summary>
        PresetFxBank0 = 200,
        PresetFxBank1, PresetFxBank2, PresetFxBank3,
        SpriteFxBank0 = 230,
        SpriteFxBank1, SpriteFxBank2, SpriteFxBank3,
        SpoutSpriteFxBank0 = 260,
        SpoutSpriteFxBank1, SpoutSpriteFxBank2, SpoutSpriteFxBank3,
        FavWinActivate = 300,
        Clock = 400,
        ClockResync = 401,
        /// <summary>
        /// From TransitTimeReset to SaturationReset, each reset is its parameter plus 400 (FPS 101,
        /// FPSReset 501). LumaKeyReset covers both luma bounds, so the pairing shifts after it, and
        /// BassReset is fixed at 524 rather than 523.
        /// </summary>
        TransitTimeReset = 500,
        FPSReset,
        AnimationSpeedReset,
        ZoomSpeedReset,
        ZoomExpReset,
        RotationSpeedReset,
        WrapSpeedReset,
        HorizonMotionReset,
        VerticalMotionReset,
        StretchSpeedReset,
        WaveModeReset,
        NegativeReset,
        RReset,
        GReset,
        BReset,
        BrightnessReset,
        ContrastReset,
        GammaReset,
        HueReset,
        SaturationReset,
        LumaKeyReset,
        AlphaReset,
        StrobeEffectReset,
        StrobeDutyReset,
        BassReset = 524,
        MidReset,
        TrebleReset,
        ChromaKeyReset,
        MirrorReset,
        Custom1Reset,
        Custom2Reset,
        Custom3Reset
    }

    public struct stAction
    {
        public Actions Action;
        public int Mode;
        public int Deck;
        public stPresetInfo Preset;
    }
    /// <summary>
    /// Holds the wMsg, dwParam1 and dwParam2 arguments of a MidiInProc callback together with the
    /// device they came from.
    /// </summary>
    public struct stMidiEventArg
    {
        public int wMsg;
        public int dwParam1;
        public int dwParam2;
        public int DeviceId;
    }

    public struct stPresetInfo
    {
        public int Id;
        public int Type;
        public MilkDropUI.FavoriteWin FavWindow;
        public MilkDropUI.PresetButton Pt;
    }

    /// <summary>
    /// Laid out field by field for midiInGetDevCaps to write into; the device name is a fixed
    /// 32-byte buffer, which is why the struct is unsafe.
    /// </summary>
    public unsafe struct MIDIINCAPS
    {
        public ushort wMid;
        public ushort wPid;
        public uint vDriverVersion;
        public fixed byte szPname[0x20];
        public uint dwSupport;
    }

    internal static class NativeMethods
    {

        /// <summary>
        /// Delegates handed to midiInOpen or midiOutOpen must stay referenced while the device is
        /// open, because native code calls them without the garbage collector knowing.
        /// </summary>
        internal delegate void MidiInProc(IntPtr hMidiIn, int wMsg, IntPtr dwInstance, int dwParam1, int dwParam2);

        internal delegate void MidiOutProc(IntPtr hMidiOut, int wMsg, IntPtr dwInstance, int dwParam1, int dwParam2);

        /// <summary>
        /// The winmm calls here return this value on success.
        /// </summary>
        internal const int MMSYSERR_NOERROR = 0;
        /// <summary>
        /// Flag telling midiInOpen or midiOutOpen that dwCallback is a function.
        /// </summary>
        internal const int CALLBACK_FUNCTION = 0x00030000;

        [DllImport("winmm.dll")]
        internal static extern int midiInGetNumDevs();

        [DllImport("winmm.dll")]
        internal static extern int midiInClose(IntPtr hMidiIn);

        [DllImport("winmm.dll")]
        internal static extern int midiInOpen(out IntPtr lphMidiIn, int uDeviceID, MidiInProc dwCallback, IntPtr dwCallbackInstance, int dwFlags);

        [DllImport("winmm.dll")]
        internal static extern int midiInStart(IntPtr hMidiIn);

        [DllImport("winmm.dll")]
        internal static extern int midiInStop(IntPtr hMidiIn);

        [DllImport("winmm.dll")]
        internal static extern int midiInGetDevCaps(int uDeviceID, out MIDIINCAPS pmic, int cbmic);


        //Out

        [DllImport("winmm.dll")]
        internal static extern int midiOutGetNumDevs();

        [DllImport("winmm.dll")]
        internal static extern int midiOutClose(IntPtr hMidiOut);

        [DllImport("winmm.dll")]
        internal static extern int midiOutOpen(out IntPtr lphMidiOut, int uDeviceID, MidiOutProc dwCallback, IntPtr dwCallbackInstance, int dwFlags);

        [DllImport("winmm.dll")]
        internal static extern int midiOutGetDevCaps(int uDeviceID, out MIDIINCAPS pmic, int cbmic);

        /// <summary>
        /// dwMsg packs a short message into one int: the status byte in the low byte, then the
        /// first and second data bytes.
        /// </summary>
        [DllImport("winmm.dll")]
        internal static extern int midiOutShortMsg(IntPtr hmo, int dwMsg);


        /// <summary>
        /// Flag for opening a device with no callback.
        /// </summary>
        internal const int CALLBACK_NULL = 0;
    }
}
