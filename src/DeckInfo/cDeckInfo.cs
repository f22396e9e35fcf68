/*
 * Keeps one deck's effect values in a double array indexed by the Effects enum and pushes changes
 * to three places: the bound WPF controls, a per-deck registry key under HKCU, and OSC messages
 * sent through the main window. Most typed setters store the value, move the control under the
 * _SlidersOnHold guard, then call SendExternalValue and OscSendValue. SendExternalValue compares
 * against _BackupEffects so mostly only changed values are written, and BackUp records the preset
 * and output sizes it last handled. When a new preset carries captured settings, InitTransit
 * snapshots the current values and a DispatcherTimer blends toward the captured ones on each tick.
 * OnHold batches updates: while it is raised registry writes are skipped, and lowering it triggers
 * one write.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Media;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Drawing;
using Microsoft.Win32;
using Rug.Osc;
using MilkDropUI;
using Nest;
using Color = System.Drawing.Color;

namespace DeckInfo
{
  public class cDeckInfo
  {
    /// <summary>
    /// The numeric values double as indices into _CurrentEffects, KeyName and a preset's SetCapEff,
    /// so the order matters: the transition tick blends fixed numeric ranges (2–10, 11–22, 24–26,
    /// 28–33), and the strobe block starting at 35 is copied as eight values to and from
    /// Strobe.StrobeEffects.
    /// </summary>
    public enum Effects
    {
      cTransitTime,                                       // 0
      cFPS,
      cAnimationSpeed,
      cZoomSpeed,
      cZoomExp,
      cRotationSpeed,
      cWrapSpeed,
      cHorizonMotion,
      cVerticalMotion,                                    // 8
      cStretchSpeed,
      cWaveMode,
      cR,
      cG,
      cB,                                                 // 13
      cBrightness,
      cContrast,
      cGamma,
      cHue,
      cSaturation,                                        // 18
      cLumaKeyMin,
      cLumaKeyMax,
      cAlpha,
      cNegative,
      cChannel,                                           // 23
      cBass,
      cMid,
      cTreble,
      cChromaKeyColor,
      cChromaKeySim,                                      // 28
      cChromaKeySmooth,
      cMirror,
      cCustom1,
      cCustom2,
      cCustom3,
      cOverlaySprites,                                    // 34

      // Strobe effects
      cStrobeEffect,
      cStrobeColor,
      cStrobeSpeed,
      cStrobeEffectSpanMin,
      cStrobeEffectSpanMax,
      cStrobeDutyCycle,
      cStrobeRamp,
      cTriggerSource,
      cStrobeOn
    }

    /* Defaults, minimum and maximum values of sliders and range sliders. 
     * 
     * For a key that is not listed, DefaultValue and MinValue return zero
     * and MaxValue returns one.
     */
    private readonly Dictionary<Effects, double> DefaultSliderValues = new Dictionary<Effects, double>
    {
      { Effects.cTransitTime, 2f },
      { Effects.cFPS, 30f },
      { Effects.cAnimationSpeed, 1f },
      { Effects.cZoomSpeed, 1f },
      { Effects.cZoomExp, 1f },
      { Effects.cRotationSpeed, 1f },
      { Effects.cWrapSpeed, 1f },
      { Effects.cHorizonMotion, 0f },
      { Effects.cVerticalMotion, 0f },
      { Effects.cStretchSpeed, 1f },
      { Effects.cWaveMode, 0f },
      { Effects.cR, 1f },
      { Effects.cG, 1f },
      { Effects.cB, 1f },
      { Effects.cBrightness, 1f },
      { Effects.cContrast, 1f },
      { Effects.cGamma, 1f },
      { Effects.cHue, 0f },
      { Effects.cSaturation, 1f },
      { Effects.cLumaKeyMin, 0f },
      { Effects.cLumaKeyMax, 1f },
      { Effects.cAlpha, 1f },
      { Effects.cNegative, 0f },
      { Effects.cChannel, 0f},
      { Effects.cBass, 1f },
      { Effects.cMid, 1f },
      { Effects.cTreble, 1f },
      { Effects.cChromaKeySim, 0f },
      { Effects.cChromaKeySmooth, 1f },
      { Effects.cMirror, 0f },
      { Effects.cCustom1, 0f },
      { Effects.cCustom2, 0f },
      { Effects.cCustom3, 0f },

      // Strobe effects
      { Effects.cStrobeEffect, 9f },
      { Effects.cStrobeSpeed, Math.Pow(4d / 30d, 1d / 3d) },
      { Effects.cStrobeEffectSpanMin, 0f },
      { Effects.cStrobeEffectSpanMax, 1f },
      { Effects.cStrobeDutyCycle, 0.5f },
      { Effects.cTriggerSource, 0f }
    };
    /// <summary>
    /// Lower slider bounds returned by MinValue. WaveMode spans -15 to 15 with the maximum table,
    /// and the motion effects span -0.5 to 0.5.
    /// </summary>
    private readonly Dictionary<Effects, double> MinSliderValues = new Dictionary<Effects, double>
    {
      { Effects.cTransitTime, 0f },
      { Effects.cFPS, 20f },
      { Effects.cAnimationSpeed, 0f },
      { Effects.cZoomSpeed, 0.5f },
      { Effects.cZoomExp, 0.5f },
      { Effects.cRotationSpeed, 0.5f },
      { Effects.cWrapSpeed, 0f },
      { Effects.cHorizonMotion, -0.5f },
      { Effects.cVerticalMotion, -0.5f },
      { Effects.cStretchSpeed, 0.5f },
      { Effects.cWaveMode, -3f * 5 },
      { Effects.cR, 0f },
      { Effects.cG, 0f },
      { Effects.cB, 0f },
      { Effects.cBrightness, 0.5f },
      { Effects.cContrast, 0.5f },
      { Effects.cGamma, 0.5f },
      { Effects.cHue, 0f },
      { Effects.cSaturation, 0f },
      { Effects.cLumaKeyMin, 0f },
      { Effects.cLumaKeyMax, 0f },
      { Effects.cAlpha, 0f },
      { Effects.cNegative, 0f },
      { Effects.cChannel, 0f},
      { Effects.cBass, 0f },
      { Effects.cMid, 0f },
      { Effects.cTreble, 0f },
      { Effects.cChromaKeySim, 0f },
      { Effects.cChromaKeySmooth, 0f },
      { Effects.cMirror, 0f },
      { Effects.cCustom1, 0f },
      { Effects.cCustom2, 0f },
      { Effects.cCustom3, 0f },

      // Strobe effects
      { Effects.cStrobeEffect, 0f },
      { Effects.cStrobeSpeed, 0f },
      { Effects.cStrobeEffectSpanMin, 0f },
      { Effects.cStrobeEffectSpanMax, 0f },
      { Effects.cStrobeDutyCycle, 0f },
      { Effects.cTriggerSource, 0f }


      /* cOverlaySprites and cChromaKeyColor not included because they 
       * represent a ToggleButton and TextBox respectively, which don't 
       * have ranges */
    };
    /// <summary>
    /// Upper slider bounds returned by MaxValue. The cStrobeSpeed default of (4/30)^(1/3), about
    /// 0.511, is the cube-root slider position that UpdateAllControls computes for a stored speed
    /// of 4.
    /// </summary>
    private readonly Dictionary<Effects, double> MaxSliderValues = new Dictionary<Effects, double>
    {
      { Effects.cTransitTime, 30f },
      { Effects.cFPS, 60f },
      { Effects.cAnimationSpeed, 2f },
      { Effects.cZoomSpeed, 1.5f },
      { Effects.cZoomExp, 1.5f },
      { Effects.cRotationSpeed, 1.5f },
      { Effects.cWrapSpeed, 2f },
      { Effects.cHorizonMotion, 0.5f },
      { Effects.cVerticalMotion, 0.5f },
      { Effects.cStretchSpeed, 1.5f },
      { Effects.cWaveMode, 5f * 3 },
      { Effects.cR, 1f },
      { Effects.cG, 1f },
      { Effects.cB, 1f },
      { Effects.cBrightness, 1.5f },
      { Effects.cContrast, 1.5f },
      { Effects.cGamma, 1.5f },
      { Effects.cHue, 2f },
      { Effects.cSaturation, 1f },
      { Effects.cLumaKeyMin, 1f },
      { Effects.cLumaKeyMax, 1f },
      { Effects.cAlpha, 1f },
      { Effects.cNegative, 1f },
      { Effects.cChannel, 3},
      { Effects.cBass, 1f },
      { Effects.cMid, 1f },
      { Effects.cTreble, 1f },
      { Effects.cChromaKeySim, 1f },
      { Effects.cChromaKeySmooth, 1f },
      { Effects.cMirror, 4f * 3 },
      { Effects.cCustom1, 1f },
      { Effects.cCustom2, 1f },
      { Effects.cCustom3, 1f },

      // Strobe effects
      { Effects.cStrobeEffect, 21f },
      { Effects.cStrobeSpeed, 30f },
      { Effects.cStrobeEffectSpanMin, 1f },
      { Effects.cStrobeEffectSpanMax, 1f },
      { Effects.cStrobeDutyCycle, 1f },
      { Effects.cTriggerSource, 6f }
    };
    /// <summary>
    /// Registry value names for indices 0–34. SendExternalValue loops i from 0 to Count-1 and looks
    /// names up by i, so the keys must stay contiguous from 0. The strobe block has no entry here
    /// and is not written to the registry by this class.
    /// </summary>
    private readonly Dictionary<int, string> KeyName = new Dictionary<int, string>
    {
      [(int)Effects.cTransitTime] = "TransitionDelay",
      [(int)Effects.cFPS] = "TargetFPS",
      [(int)Effects.cAnimationSpeed] = "AnimationSpeed",
      [(int)Effects.cZoomSpeed] = "ZoomSpeed",
      [(int)Effects.cZoomExp] = "ZoomExp",
      [(int)Effects.cRotationSpeed] = "RotationSpeed",
      [(int)Effects.cWrapSpeed] = "WrapSpeed",
      [(int)Effects.cHorizonMotion] = "HorizonMotion",
      [(int)Effects.cVerticalMotion] = "VerticalMotion",
      [(int)Effects.cStretchSpeed] = "StrechSpeed",
      [(int)Effects.cWaveMode] = "WaveMode",
      [(int)Effects.cR] = "R",
      [(int)Effects.cG] = "G",
      [(int)Effects.cB] = "B",
      [(int)Effects.cBrightness] = "Brightness",
      [(int)Effects.cContrast] = "Contrast",
      [(int)Effects.cGamma] = "Gamma",
      [(int)Effects.cHue] = "Hue",
      [(int)Effects.cSaturation] = "Saturation",
      [(int)Effects.cLumaKeyMin] = "LumaKeyMin",
      [(int)Effects.cLumaKeyMax] = "LumaKeyMax",
      [(int)Effects.cAlpha] = "Alpha",
      [(int)Effects.cNegative] = "Negative",
      [(int)Effects.cChannel] = "Channel",
      [(int)Effects.cBass] = "Bass",
      [(int)Effects.cMid] = "Mid",
      [(int)Effects.cTreble] = "Treble",
      [(int)Effects.cChromaKeyColor] = "ChromaKeyColor",
      [(int)Effects.cChromaKeySim] = "ChromaKeySim",
      [(int)Effects.cChromaKeySmooth] = "ChromaKeySmooth",
      [(int)Effects.cMirror] = "MirrorMode",
      [(int)Effects.cCustom1] = "Custom1",
      [(int)Effects.cCustom2] = "Custom2",
      [(int)Effects.cCustom3] = "Custom3",
      [(int)Effects.cOverlaySprites] = "OverlaySprites"
    };
    /// <summary>
    /// OSC addresses per effect. The '?' is replaced with the deck number in the constructor; this
    /// is an instance field, so each deck rewrites its own copy, for example "/Controls/Deck?/sR"
    /// becomes "/Controls/Deck2/sR" for deck 2.
    /// </summary>
    public Dictionary<Effects, string> OscKeyName = new Dictionary<Effects, string>
    {
      [Effects.cTransitTime] = "/Controls/Deck?/sTransitTime",
      [Effects.cFPS] = "/Controls/Deck?/sTargetFps",
      [Effects.cAnimationSpeed] = "/Controls/Deck?/sAnimSpeed",
      [Effects.cZoomSpeed] = "/Controls/Deck?/sZoomSpeed",
      [Effects.cZoomExp] = "/Controls/Deck?/sZoomExp",
      [Effects.cRotationSpeed] = "/Controls/Deck?/sRotationSpeed",
      [Effects.cWrapSpeed] = "/Controls/Deck?/sWrapSpeed",
      [Effects.cHorizonMotion] = "/Controls/Deck?/sHorizonMotion",
      [Effects.cVerticalMotion] = "/Controls/Deck?/sVerticalMotion",
      [Effects.cStretchSpeed] = "/Controls/Deck?/sStretchSpeed",
      [Effects.cWaveMode] = "/Controls/Deck?/sWaveMode",
      [Effects.cR] = "/Controls/Deck?/sR",
      [Effects.cG] = "/Controls/Deck?/sG",
      [Effects.cB] = "/Controls/Deck?/sB",
      [Effects.cBrightness] = "/Controls/Deck?/sBrightness",
      [Effects.cContrast] = "/Controls/Deck?/sContrast",
      [Effects.cGamma] = "/Controls/Deck?/sGamma",
      [Effects.cHue] = "/Controls/Deck?/sHue",
      [Effects.cSaturation] = "/Controls/Deck?/sSaturation",
      [Effects.cLumaKeyMin] = "/Controls/Deck?/sLumaKey/Min",
      [Effects.cLumaKeyMax] = "/Controls/Deck?/sLumaKey/Max",
      [Effects.cAlpha] = "/Controls/Deck?/sAlpha",
      [Effects.cNegative] = "/Controls/Deck?/sNegative",
      [Effects.cChannel] = "/Controls/Deck?/cbChannel",
      [Effects.cBass] = "/Controls/Deck?/sBass",
      [Effects.cMid] = "/Controls/Deck?/sMid",
      [Effects.cTreble] = "/Controls/Deck?/sTreble",
      [Effects.cChromaKeyColor] = "/Controls/Deck?/lbChromaKeyColor",
      [Effects.cChromaKeySim] = "/Controls/Deck?/sChromaKey/Min",
      [Effects.cChromaKeySmooth] = "/Controls/Deck?/sChromaKey/Max",
      [Effects.cMirror] = "/Controls/Deck?/sMirror",
      [Effects.cCustom1] = "/Controls/Deck?/sCustom1",
      [Effects.cCustom2] = "/Controls/Deck?/sCustom2",
      [Effects.cCustom3] = "/Controls/Deck?/sCustom3",
      [Effects.cOverlaySprites] = "/Controls/Deck?/btOverlaySprites",

      [Effects.cStrobeEffect] = "/Controls/Deck?/cbStrobeEffect",
      [Effects.cStrobeColor] = "/Controls/Deck?/lbStrobeColor",
      [Effects.cStrobeSpeed] = "/Controls/Deck?/sStrobeSpeed",
      [Effects.cStrobeEffectSpanMin] = "/Controls/Deck?/sStrobeEffectSpan/Min",
      [Effects.cStrobeEffectSpanMax] = "/Controls/Deck?/sStrobeEffectSpan/Max",
      [Effects.cStrobeDutyCycle] = "/Controls/Deck?/sStrobePulseWidth",
      [Effects.cStrobeRamp] = "/Controls/Deck?/cbStrobeRamp",
      [Effects.cTriggerSource] = "/Controls/Deck?/cbStrobeTrigger",
      [Effects.cStrobeOn] = "/Controls/Deck?/btStrobeOnOff"
    };

    /// <summary>Max sprites. </summary>
    private const int MAX_SPRITE = 30;

    /// <summary>Window flags.</summary> 
    public bool[] _PanelsVisible = new bool[7];
    
    private const int SPLITTER = 0;
    private const int PRESET = 1;
    private const int SPRITE = 2;
    private const int TEXT = 3;
    private const int MIDI = 4;
    private const int SETTING = 5;
    private const int SPOUTSPRITE = 12;
    /// <summary>
    /// Maps a preview divisor to its position in the preview combo box, for example divisor 4 to
    /// index 3. SetPreviewDivFromComboboxIndex does the reverse lookup, and UpdateAllControls skips
    /// the combo box for a divisor that is not listed.
    /// </summary>
    private readonly Dictionary<int, int> _PreviewDivIndex = new Dictionary<int, int>
    {
      [32] = 0,
      [16] = 1,
      [8] = 2,
      [4] = 3,
      [2] = 4,
      [1] = 5
    };
    /// <summary>
    /// These control maps stay empty until callers register controls. Every setter checks
    /// ContainsKey first, so an effect without a registered control only skips the UI step.
    /// </summary>
    public Dictionary<Effects, Slider> Sliders = new Dictionary<Effects, Slider>(43);
    public Dictionary<Effects, MyRangeSlider> RangeSliders = new Dictionary<Effects, MyRangeSlider>(6);
    public Dictionary<Effects, ComboBox> ComboBoxs = new Dictionary<Effects, ComboBox>(2);
    public Dictionary<Effects, Button> StrobeButtons = new Dictionary<Effects, Button>();
    public ToggleButton[] Panels = new ToggleButton[6];
    public bool AutochangeInstant { get; set; } = true;
    public string AudioDevice = "";
    public bool StartBeatDrop = true;
    public Label lbStrobeSpeed;
    public Label lbStrobeColorPicker;
    public Label lbChromaKeyColorPicker;
    public CheckBox cbOverlaySprites;
    public TextBox txtSpoutWidth;
    public TextBox txtSpoutHeight;
    public ComboBox cbSpoutPreview;
    public Button btTopMost;
    public ComboBox cbProjOutput;
    public Button btOutputTopMost;
    public CheckBox cbNDIOut;
    /// <summary>
    /// Deck number. Deck 0 reads nothing from the registry, sends no OSC, and SendExternalValue
    /// writes only its channel and preset fields for it.
    /// </summary>
    private int _Deck;
    private string _sDeck;
    /// <summary>When not null, indicates what preset is current running (main monitor).</summary>
    public PresetButton ActivePreset = null;
    /// <summary>Holds the buttons for the current set of running sprites (main monitor).</summary>
    public stSpriteSlot[] SpriteSlots;
    public int TextMsgCnt = 0;
    public bool InTransition = false;
    public bool TopMost = false;
    public bool OutputTopMost = false;
    private int _SpoutWidth = 1920;
    private int _SpoutHeight = 1080;
    private int _PreviewDiv = 4;
    /// <summary>
    /// Opaque green by default. The packed RGB copy in _CurrentEffects stays 0 until the
    /// ChromaKeyColor setter runs, for example from UpdateAllControls.
    /// </summary>
    private Color _ChromaKeyColor = Color.FromArgb(0xFF, 0x00, 0xFF, 0x00);
    private readonly MainWindow _MainWindow;
    public readonly cStrobe Strobe;
    /// <summary>
    /// One slot per effect from cTransitTime to cTriggerSource (indices 0–42). Slots 35–42 are
    /// copies of Strobe.StrobeEffects, refreshed by the dEffects getter and by UpdateAllControls,
    /// so between those copies they can lag the strobe.
    /// </summary>
    private readonly double[] _CurrentEffects = new double[43];
    /// <summary>
    /// Last values written to or read from the registry, compared in SendExternalValue to skip
    /// unchanged writes. For AnimationSpeed it holds the value already multiplied by the preset's
    /// AnimSpeed.
    /// </summary>
    private readonly double[] _BackupEffects;
    /// <summary>
    /// Raised while this class moves a control itself. If a ValueChanged handler calls back into a
    /// setter during that assignment, the nested call sees the flag and does not move the control
    /// again.
    /// </summary>
    private bool _SlidersOnHold;
    
    /// <summary>Runtime history</summary>
    public List<PresetButton> PresetHistory = new List<PresetButton>();
    /// <summary>Runtime history</summary>
    public List<PresetButton> SpriteHistory = new List<PresetButton>();

    /// <summary>Record which window is visible and which invisible.</summary>
    /// <returns>flag array with one element per output window.</returns>
    public bool[] PanelsVisible
    {
      // Refreshes the first six flags from the toggle buttons before returning. A null button
      // keeps its stored flag, and the clone keeps callers from changing the internal array.
      get
      {
        for (int i = 0; i < Panels.Length; ++i)
        {
          if (!(Panels[i] is null))
          {
            _PanelsVisible[i] = Panels[i].IsChecked.GetValueOrDefault();
          }
        }

        return (bool[])_PanelsVisible.Clone();
      }

      set
      {
        // A null array or one whose length differs from Panels.Length (six) is silently ignored.
        if (value?.Length == Panels.Length)
        {
          for (int i = 0; i < Panels.Length; ++i)
          {
            _PanelsVisible[i] = value[i];
            if (!(Panels[i] is null))
            {
              Panels[i].IsChecked = value[i];
            }
          }

          // The seventh flag has no button; setting it records that visibility has been assigned,
          // which RestorePanelVisibility checks before applying the flags on deck 1 or lower.
          _PanelsVisible[_PanelsVisible.Length - 1] = true;
        }
      }
    }

    /// <summary>Restore previous window set on application startup.</summary>
    public void RestorePanelVisibility()
    {
      // Decks above 1 always apply the stored flags; deck 1 or lower applies them only after the
      // PanelsVisible setter has run.
      if (_Deck > 1 || _PanelsVisible[_PanelsVisible.Length - 1])
      {
        for (int i = 0; i < Panels.Length; ++i)
        {
          if (!(Panels[i] is null))
          {
            Panels[i].IsChecked = _PanelsVisible[i];
          }
        }
      }
    }

    /// <summary>
    /// Set by <c>BackUp</c> to the previous preview div size (main monitor).
    /// </summary>
    public int OldPreviewDiv = -1;

    /// <summary>
    /// Set by <c>BackUp</c> to the previous width component (main monitor).
    /// </summary>
    public int OldSpoutWidth = -1;

    /// <summary>
    /// Set by <c>BackUp</c> to the previous height component (main monitor).
    /// </summary>
    public int OldSpoutHeight = -1;

    /// <summary>
    /// When not null, indicates what preset was current running before the current one (main monitor).
    /// </summary>
    public PresetButton OldActivePreset = null;

    /// <summary>
    /// Holds previous set of running sprite buttons (main monitor and value is set by BackUp).
    /// </summary>
    public stSpriteSlot[] OldSpriteSlots;

    /// <summary>
    /// Previous state of the window topmost property.
    /// </summary>
    public bool OldTopMost = false;

    /// <summary>
    /// Transition state: InitTransit sets the target preset, duration, start time and the starting
    /// snapshot, and _RenderTimer_Tick reads them on each tick.
    /// </summary>
    private DispatcherTimer _RenderTimer;
    private PresetButton _preset;
    private TimeSpan _Duration;
    private DateTime _Start;
    private double[] _CurrentEffectsStart;
    private double[] _StrobeEffStart;
    private double[] _StrobeEffTransit;
    /// <summary>
    /// Fraction of the current transition reached on the last tick, from 0 to 1.
    /// </summary>
    public double Progression = 0f;

    /// <summary>
    /// The order matters: _BackupEffects must exist before the defaults are copied into it, the
    /// registry read comes next, and Strobe is created last. OscKeyName is rewritten only at the
    /// end.
    /// </summary>
    public cDeckInfo(int Deck, MainWindow Main)
    {
      _Deck = Deck;
      _sDeck = "Deck" + _Deck.ToString();
      _MainWindow = Main;
      _BackupEffects = new double[_CurrentEffects.Length];

      _CurrentEffects[(int)Effects.cTransitTime] = 2f;
      _CurrentEffects[(int)Effects.cFPS] = 30f;
      _CurrentEffects[(int)Effects.cAnimationSpeed] = 1f;
      _CurrentEffects[(int)Effects.cZoomSpeed] = 1f;
      _CurrentEffects[(int)Effects.cZoomExp] = 1f;
      _CurrentEffects[(int)Effects.cRotationSpeed] = 1f;
      _CurrentEffects[(int)Effects.cWrapSpeed] = 1f;
      _CurrentEffects[(int)Effects.cHorizonMotion] = 0f;
      _CurrentEffects[(int)Effects.cVerticalMotion] = 0f;
      _CurrentEffects[(int)Effects.cStretchSpeed] = 1f;
      _CurrentEffects[(int)Effects.cWaveMode] = 0;
      _CurrentEffects[(int)Effects.cR] = 1f;
      _CurrentEffects[(int)Effects.cG] = 1f;
      _CurrentEffects[(int)Effects.cB] = 1f;
      _CurrentEffects[(int)Effects.cBrightness] = 1f;
      _CurrentEffects[(int)Effects.cContrast] = 1f;
      _CurrentEffects[(int)Effects.cGamma] = 1f;
      _CurrentEffects[(int)Effects.cHue] = 0f;
      _CurrentEffects[(int)Effects.cSaturation] = 1f;
      _CurrentEffects[(int)Effects.cLumaKeyMin] = 0f; _CurrentEffects[(int)Effects.cChromaKeySim] = 0f;
      _CurrentEffects[(int)Effects.cLumaKeyMax] = 1f; _CurrentEffects[(int)Effects.cChromaKeySmooth] = 1f;
      _CurrentEffects[(int)Effects.cAlpha] = 1f;
      _CurrentEffects[(int)Effects.cNegative] = 0f;
      _CurrentEffects[(int)Effects.cMirror] = 0f;
      _CurrentEffects[(int)Effects.cCustom1] = 0f;
      _CurrentEffects[(int)Effects.cCustom2] = 0f;
      _CurrentEffects[(int)Effects.cCustom3] = 0f;
      // OverlaySprites starts on and Channel starts at 3. Both differ from the slider default
      // tables, which do not list OverlaySprites and give Channel 0.
      _CurrentEffects[(int)Effects.cOverlaySprites] = 1;
      _CurrentEffects[(int)Effects.cChannel] = 3;
      _CurrentEffects[(int)Effects.cBass] = 1f;
      _CurrentEffects[(int)Effects.cMid] = 1f;
      _CurrentEffects[(int)Effects.cTreble] = 1f;
      SpriteSlots = new stSpriteSlot[MAX_SPRITE];
      OldSpriteSlots = new stSpriteSlot[MAX_SPRITE];

      // The copy gives _BackupEffects a starting value for slots that ReadExternalValues does not
      // touch: indices 35–42, and every slot on deck 0, where the registry read returns at once.
      _CurrentEffects.CopyTo(_BackupEffects, 0);
      ReadExternalValues();
      // Strobe is created after the registry read. The dEffects getter, UpdateAllControls and the
      // transition tick dereference it, so none of them may run before this line.
      Strobe = new cStrobe(this);

      for (int i = 0; i < MAX_SPRITE; ++i)
        {
        SpriteSlots[i].Button = null;
        OldSpriteSlots[i].Button = null;
      }
      string id = _Deck.ToString();
      // Casting i to Effects relies on OscKeyName holding exactly the enum values 0 to Count-1;
      // all 44 are listed, so each address gets the deck number.
      for (int i = 0; i < OscKeyName.Count; ++i)
      {
        OscKeyName[(Effects)i] = OscKeyName[(Effects)i].Replace("?", id);
      }
    }

    /// <summary>
    /// Falls back to 0 for effects not in the table, such as cChromaKeyColor and cOverlaySprites;
    /// MinValue does the same, and MaxValue falls back to 1.
    /// </summary>
    public double DefaultValue(Effects E) 
    {
      return DefaultSliderValues.ContainsKey(E) ? DefaultSliderValues[E] : 0;
    }

    public double MinValue(Effects E)
    {
      return MinSliderValues.ContainsKey(E) ? MinSliderValues[E] : 0;
    }

    public double MaxValue(Effects E) 
    {
      return MaxSliderValues.ContainsKey(E) ? MaxSliderValues[E] : 1;
    }

    /// <summary>
    /// Getter pulls the eight strobe values into slots 35–42 before cloning, so the returned
    /// snapshot matches the strobe. Setter accepts only a 43-element array and pushes slots 35–42
    /// back to Strobe.StrobeEffects; it updates neither controls nor registry, so callers follow it
    /// with UpdateAllControls.
    /// </summary>
    public double[] dEffects 
    {
      get 
      {
        Array.Copy(Strobe.StrobeEffects, 0, _CurrentEffects, 35, 8);
        return (double[])_CurrentEffects.Clone(); 
      }
      set 
      { 
        if (value?.Length == _CurrentEffects.Length)
        {
          value.CopyTo(_CurrentEffects, 0);
          Array.Copy(_CurrentEffects, 35, Strobe.StrobeEffects, 0, 8);
        }
      }
    }

    public int Id { get { return _Deck; } }

    /// <summary>Setter for enabling, output and preview windows to handle NDI.</summary>
    public bool NDI_Enable
    {
      get { return _NDI; }
      set
      {
        _NDI = value;
        // Written immediately as DWORD 1 or 0 to the deck's key, without checking OnHold.
        RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\NI\BDN\" + "Deck" + _Deck.ToString());
        key.SetValue("NDI_Enable", _NDI ? 1 : 0, RegistryValueKind.DWord);
        key.Close();
      }
    }
    private bool _NDI = false;

    /// <summary>
    /// Each of these three setters calls SendExternalValue, but the registry value is written only
    /// if it differs from the Old value recorded by the last BackUp.
    /// </summary>
    public int SpoutWidth 
    {
      get { return _SpoutWidth; }
      set { _SpoutWidth = value; SendExternalValue(); }
    }

    public int SpoutHeight
    {
      get { return _SpoutHeight; }
      set { _SpoutHeight = value; SendExternalValue(); }
    }

    public int PreviewDiv
    {
      get { return _PreviewDiv; }
      set { _PreviewDiv = value; SendExternalValue(); }
    }
    
    /// <summary>
    /// Unlike most setters this one does not call SendExternalValue; the registry copy is refreshed
    /// on the next SendExternalValue, which rewrites the transit time on each pass for decks above
    /// 0.
    /// </summary>
    public double TransitTime
    {
      set
      {
        Effects E = Effects.cTransitTime;
        _CurrentEffects[(int)E] = value;

        if (Sliders.ContainsKey(E) && !_SlidersOnHold) 
        {
          _SlidersOnHold = true;
          // The slider shows one decimal, for example 2.34 is shown as 2.3 while 2.34 is stored
          // and sent over OSC.
          Sliders[E].Value = Math.Round(value, 1);
          _SlidersOnHold = false;
        }

        OscSendValue(E, value); 
      }
      get { return _CurrentEffects[(int)Effects.cTransitTime]; }
    }

    public double FPS
    {
      set
      {
        Effects E = Effects.cFPS;
        // The stored value is rounded, but the slider and OSC get the raw one, for example 29.6 is
        // stored as 30 and sent as 29.6.
        _CurrentEffects[(int)E] = Math.Round(value);

        if (Sliders.ContainsKey(E) && !_SlidersOnHold)
        {
          _SlidersOnHold = true;
          Sliders[E].Value = value;
          _SlidersOnHold = false;
        }

        SendExternalValue();
        OscSendValue(E, value);
      }
      get { return _CurrentEffects[(int)Effects.cFPS]; }
    }

    public double AnimationSpeed
    {
      set
      {
        Effects E = Effects.cAnimationSpeed;
        _CurrentEffects[(int)E] = value;

        if (Sliders.ContainsKey(E) && !_SlidersOnHold)
        {
          _SlidersOnHold = true;
          Sliders[E].Value = value;
          _SlidersOnHold = false;
        }

        SendExternalValue();
        OscSendValue(E, value);
      }
      get { return _CurrentEffects[(int)Effects.cAnimationSpeed]; }
    }

    public double ZoomSpeed
    {
      set
      {
        Effects E = Effects.cZoomSpeed; 
        _CurrentEffects[(int)E] = value;

        if (Sliders.ContainsKey(E) && !_SlidersOnHold)
        {
          _SlidersOnHold = true;
          Sliders[E].Value = value;
          _SlidersOnHold = false;
        }

        SendExternalValue();
        OscSendValue(E, value);
      }
      get { return _CurrentEffects[(int)Effects.cZoomSpeed]; }
    }

    public double ZoomExp
    {
      set
      {
        Effects E = Effects.cZoomExp;
        _CurrentEffects[(int)E] = value;

        if (Sliders.ContainsKey(E) && !_SlidersOnHold)
        {
          _SlidersOnHold = true;
          Sliders[E].Value = value;
          _SlidersOnHold = false;
        }

        SendExternalValue();
        OscSendValue(E, value);
      }
      get { return _CurrentEffects[(int)Effects.cZoomExp]; }
    }

    public double RotationSpeed
    {
      set
      {
        Effects E = Effects.cRotationSpeed;
        _CurrentEffects[(int)E] = value;

        if (Sliders.ContainsKey(E) && !_SlidersOnHold)
        {
          _SlidersOnHold = true;
          Sliders[E].Value = value;
          _SlidersOnHold = false;
        }

        SendExternalValue();
        OscSendValue(E, value);
      }
      get { return _CurrentEffects[(int)Effects.cRotationSpeed]; }
    }

    public double WrapSpeed
    {
      set
      {
        Effects E = Effects.cWrapSpeed;
        _CurrentEffects[(int)E] = value;

        if (Sliders.ContainsKey(E) && !_SlidersOnHold)
        {
          _SlidersOnHold = true;
          Sliders[E].Value = value;
          _SlidersOnHold = false;
        }

        SendExternalValue();
        OscSendValue(E, value);
      }
      get { return _CurrentEffects[(int)Effects.cWrapSpeed]; }
    }

    public double HorizonMotion
    {
      set
      {
        Effects E = Effects.cHorizonMotion;
        _CurrentEffects[(int)E] = value;

        if (Sliders.ContainsKey(E) && !_SlidersOnHold)
        {
          _SlidersOnHold = true;
          Sliders[E].Value = value;
          _SlidersOnHold = false;
        }

        SendExternalValue();
        OscSendValue(E, value);
      }
      get { return _CurrentEffects[(int)Effects.cHorizonMotion]; }
    }

    public double VerticalMotion
    {
      set
      {
        Effects E = Effects.cVerticalMotion;
        _CurrentEffects[(int)E] = value;

        if (Sliders.ContainsKey(E) && !_SlidersOnHold)
        {
          _SlidersOnHold = true;
          Sliders[E].Value = value;
          _SlidersOnHold = false;
        }

        SendExternalValue();
        OscSendValue(E, value);
      }
      get { return _CurrentEffects[(int)Effects.cVerticalMotion]; }
    }

    public double StretchSpeed
    {
      set
      {
        Effects E = Effects.cStretchSpeed;
        _CurrentEffects[(int)E] = value;

        if (Sliders.ContainsKey(E) && !_SlidersOnHold)
        {
          _SlidersOnHold = true;
          Sliders[E].Value = value;
          _SlidersOnHold = false;
        }

        SendExternalValue();
        OscSendValue(E, value);
      }
      get { return _CurrentEffects[(int)Effects.cStretchSpeed]; }
    }

    public double WaveMode
    {
      set
      {
        Effects E = Effects.cWaveMode; 
        _CurrentEffects[(int)E] = value;

        if (Sliders.ContainsKey(E) && !_SlidersOnHold)
        {
          _SlidersOnHold = true;
          Sliders[E].Value = value;
          _SlidersOnHold = false;
        }

        SendExternalValue();
        // The raw value is stored but OSC gets it rounded, for example -2.4 is sent as -2; Mirror
        // does the same.
        OscSendValue(E, Math.Round(value));
      }
      get { return _CurrentEffects[(int)Effects.cWaveMode]; }
    }

    public double Negative
    {
      set
      {
        Effects E = Effects.cNegative;
        _CurrentEffects[(int)E] = value;

        if (Sliders.ContainsKey(E) && !_SlidersOnHold)
        {
          _SlidersOnHold = true;
          Sliders[E].Value = value;
          _SlidersOnHold = false;
        }

        SendExternalValue();
        OscSendValue(E, value);
      }
      get { return _CurrentEffects[(int)Effects.cNegative]; }
    }

    public double R
    {
      set
      {
        Effects E = Effects.cR;
        _CurrentEffects[(int)E] = value;

        if (Sliders.ContainsKey(E) && !_SlidersOnHold)
        {
          _SlidersOnHold = true;
          Sliders[E].Value = value;
          _SlidersOnHold = false;
        }

        SendExternalValue();
        OscSendValue(E, value);
      }
      get { return _CurrentEffects[(int)Effects.cR]; }
    }

    public double G
    {
      set
      {
        Effects E = Effects.cG;
        _CurrentEffects[(int)E] = value;

        if (Sliders.ContainsKey(E) && !_SlidersOnHold)
        {
          _SlidersOnHold = true;
          Sliders[E].Value = value;
          _SlidersOnHold = false;
        }

        SendExternalValue();
        OscSendValue(E, value);
      }
      get { return _CurrentEffects[(int)Effects.cG]; }
    }

    public double B
    {
      set
      {
        Effects E = Effects.cB;
        _CurrentEffects[(int)E] = value;

        if (Sliders.ContainsKey(E) && !_SlidersOnHold)
        {
          _SlidersOnHold = true;
          Sliders[E].Value = value;
          _SlidersOnHold = false;
        }

        SendExternalValue();
        OscSendValue(E, value);
      }
      get { return _CurrentEffects[(int)Effects.cB]; }
    }

    public double Brightness
    {
      set
      {
        Effects E = Effects.cBrightness;
        _CurrentEffects[(int)E] = value;

        if (Sliders.ContainsKey(E) && !_SlidersOnHold)
        {
          _SlidersOnHold = true;
          Sliders[E].Value = value;
          _SlidersOnHold = false;
        }

        SendExternalValue();
        OscSendValue(E, value);
      }
      get { return _CurrentEffects[(int)Effects.cBrightness]; }
    }

    public double Contrast
    {
      set
      {
        Effects E = Effects.cContrast;
        _CurrentEffects[(int)E] = value;

        if (Sliders.ContainsKey(E) && !_SlidersOnHold)
        {
          _SlidersOnHold = true;
          Sliders[E].Value = value;
          _SlidersOnHold = false;
        }

        SendExternalValue();
        OscSendValue(E, value);
      }
      get { return _CurrentEffects[(int)Effects.cContrast]; }
    }

    public double Gamma
    {
      set
      {
        Effects E = Effects.cGamma;
        _CurrentEffects[(int)E] = value;

        if (Sliders.ContainsKey(E) && !_SlidersOnHold)
        {
          _SlidersOnHold = true;
          Sliders[E].Value = value;
          _SlidersOnHold = false;
        }

        SendExternalValue();
        OscSendValue(E, value);
      }
      get { return _CurrentEffects[(int)Effects.cGamma]; }
    }

    public double Hue
    {
      set
      {
        Effects E = Effects.cHue;
        _CurrentEffects[(int)E] = value;

        if (Sliders.ContainsKey(E) && !_SlidersOnHold)
        {
          _SlidersOnHold = true;
          Sliders[E].Value = value;
          _SlidersOnHold = false;
        }

        SendExternalValue();
        OscSendValue(E, value);
      }
      get { return _CurrentEffects[(int)Effects.cHue]; }
    }

    public double Alpha
    {
      set
      {
        Effects E = Effects.cAlpha;
        _CurrentEffects[(int)E] = value;

        if (Sliders.ContainsKey(E) && !_SlidersOnHold)
        {
          _SlidersOnHold = true;
          Sliders[E].Value = value;
          _SlidersOnHold = false;
        }

        SendExternalValue();
        OscSendValue(E, value);
      }
      get { return _CurrentEffects[(int)Effects.cAlpha]; }
    }

    public double Mirror
    {
      set
      {
        Effects E = Effects.cMirror;
        _CurrentEffects[(int)E] = value;
        
        if (Sliders.ContainsKey(E) && !_SlidersOnHold)
        {
          _SlidersOnHold = true;
          Sliders[E].Value = value;
          _SlidersOnHold = false;
        }

        SendExternalValue(); 
        OscSendValue(E, Math.Round(value)); 
      }
      get { return _CurrentEffects[(int)Effects.cMirror]; }
    }

    public double Custom1
    {
      set
      {
        Effects E = Effects.cCustom1;
        _CurrentEffects[(int)E] = value;

        if (Sliders.ContainsKey(E) && !_SlidersOnHold)
        {
          _SlidersOnHold = true;
          Sliders[E].Value = value;
          _SlidersOnHold = false;
        }

        SendExternalValue();
        OscSendValue(E, value);
      }
      get { return _CurrentEffects[(int)Effects.cCustom1]; }
    }

    public double Custom2
    {
      set
      {
        Effects E = Effects.cCustom2;
        _CurrentEffects[(int)E] = value;

        if (Sliders.ContainsKey(E) && !_SlidersOnHold)
        {
          _SlidersOnHold = true;
          Sliders[E].Value = value;
          _SlidersOnHold = false;
        }

        SendExternalValue();
        OscSendValue(E, value);
      }
      get { return _CurrentEffects[(int)Effects.cCustom2]; }
    }

    public double Custom3
    {
      set
      {
        Effects E = Effects.cCustom3;
        _CurrentEffects[(int)E] = value;

        if (Sliders.ContainsKey(E) && !_SlidersOnHold)
        {
          _SlidersOnHold = true;
          Sliders[E].Value = value;
          _SlidersOnHold = false;
        }

        SendExternalValue();
        OscSendValue(E, value);
      }
      get { return _CurrentEffects[(int)Effects.cCustom3]; }
    }

    public bool OverlaySprites
    {
      set
      {
        Effects E = Effects.cOverlaySprites;
        // Stored as 1 or 0 so it fits the double array and can be blended and rounded during a
        // transition; the check box is set directly, not through the slider guard.
        _CurrentEffects[(int)E] = value ? 1 : 0;

        if (!(cbOverlaySprites is null))
        {
          cbOverlaySprites.IsChecked = value;
        }

        SendExternalValue();
        OscSendValue(E, Math.Round(_CurrentEffects[(int)E])); 
      }
      get { return _CurrentEffects[(int)Effects.cOverlaySprites] != 0; }
    }

    public double Saturation
    {
      set
      {
        Effects E = Effects.cSaturation;
        _CurrentEffects[(int)E] = value;

        if (Sliders.ContainsKey(E) && !_SlidersOnHold)
        {
          _SlidersOnHold = true;
          Sliders[E].Value = value;
          _SlidersOnHold = false;
        }

        SendExternalValue();
        OscSendValue(E, value);
      }
      get { return _CurrentEffects[(int)Effects.cSaturation]; }
    }

    public double LumaKeyMin
    {
      set
      {
        Effects E = Effects.cLumaKeyMin;
        _CurrentEffects[(int)E] = value;

        if (RangeSliders.ContainsKey(E) && !_SlidersOnHold)
        {
          _SlidersOnHold = true;
          RangeSliders[E].RangeMin = value;
          _SlidersOnHold = false;
        }

        SendExternalValue();
        OscSendValue(E, value);
      }
      get { return _CurrentEffects[(int)Effects.cLumaKeyMin]; }
    }

    public double LumaKeyMax
    {
      set
      {
        Effects E = Effects.cLumaKeyMax;
        _CurrentEffects[(int)E] = value;

        if (RangeSliders.ContainsKey(E) && !_SlidersOnHold)
        {
          _SlidersOnHold = true;
          RangeSliders[E].RangeMax = value;
          _SlidersOnHold = false;
        }

        SendExternalValue();
        OscSendValue(E, value);
      }
      get { return _CurrentEffects[(int)Effects.cLumaKeyMax]; }
    }

    public Color ChromaKeyColor
    {
      get { return _ChromaKeyColor; }

      set
      {
        _ChromaKeyColor = value;

        if (!(lbChromaKeyColorPicker is null))
        {
          // The System.Drawing colour is rebuilt as a WPF colour for the swatch brush, with its
          // alpha kept.
          lbChromaKeyColorPicker.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(_ChromaKeyColor.A, _ChromaKeyColor.R, _ChromaKeyColor.G, _ChromaKeyColor.B));
        }

        Effects E = Effects.cChromaKeyColor;
        // Only the low 24 RGB bits are kept, for example opaque green is stored as 65280; the
        // transition tick decodes these bits and forces the alpha back to FF.
        _CurrentEffects[(int)E] = value.ToArgb() & 0xFFFFFF;

        SendExternalValue();
        OscSendValue(E, ToHex(value));
      }
    }

    public double ChromaKeyMin
    {
      set
      {
        // ChromaKeyMin and ChromaKeyMax drive the cChromaKeySim and cChromaKeySmooth slots, the
        // lower and upper thumbs of the chroma key range slider.
        Effects E = Effects.cChromaKeySim;
        _CurrentEffects[(int)E] = value;

        if (RangeSliders.ContainsKey(E) && !_SlidersOnHold)
        {
          _SlidersOnHold = true;
          RangeSliders[E].RangeMin = value;
          _SlidersOnHold = false;
        }

        SendExternalValue();
        OscSendValue(E, value);
      }
      get { return _CurrentEffects[(int)Effects.cChromaKeySim]; }
    }

    public double ChromaKeyMax
    {
      set
      {
        Effects E = Effects.cChromaKeySmooth;
        _CurrentEffects[(int)E] = value;

        if (RangeSliders.ContainsKey(E) && !_SlidersOnHold)
        {
          _SlidersOnHold = true;
          RangeSliders[E].RangeMax = value;
          _SlidersOnHold = false;
        }

        SendExternalValue();
        OscSendValue(E, value);
      }
      get { return _CurrentEffects[(int)Effects.cChromaKeySmooth]; }
    }

    /// <summary>
    /// No control is moved here; UpdateAllControls sets the channel combo box. The int overload
    /// truncates, so 2.7 is sent as 2.
    /// </summary>
    public double Channel
    {
      set
      {
        Effects E = Effects.cChannel;
        _CurrentEffects[(int)E] = value;

        SendExternalValue();
        OscSendValue(E, (int)value); //channel = int
      }
      get { return _CurrentEffects[(int)Effects.cChannel]; }
    }

    public double Bass
    {
      set
      {
        Effects E = Effects.cBass;
        _CurrentEffects[(int)E] = value;

        if (Sliders.ContainsKey(E) && !_SlidersOnHold)
        {
          _SlidersOnHold = true;
          Sliders[E].Value = value;
          _SlidersOnHold = false;
        }

        SendExternalValue();
        OscSendValue(E, value);
      }
      get { return _CurrentEffects[(int)Effects.cBass]; }
    }

    public double Mid
    {
      set
      {
        Effects E = Effects.cMid;
        _CurrentEffects[(int)E] = value;

        if (Sliders.ContainsKey(E) && !_SlidersOnHold)
        {
          _SlidersOnHold = true;
          Sliders[E].Value = value;
          _SlidersOnHold = false;
        }

        SendExternalValue();
        OscSendValue(E, value);
      }
      get { return _CurrentEffects[(int)Effects.cMid]; }
    }

    public double Treble
    {
      set
      {
        Effects E = Effects.cTreble;
        _CurrentEffects[(int)E] = value;

        if (Sliders.ContainsKey(E) && !_SlidersOnHold)
        {
          _SlidersOnHold = true;
          Sliders[E].Value = value;
          _SlidersOnHold = false;
        }

        SendExternalValue();
        OscSendValue(E, value);
      }
      get { return _CurrentEffects[(int)Effects.cTreble]; }
    }

    
    public void UpdateAllControls()
    {
      // Both holds are raised for the whole refresh. Setters reached from here, such as
      // ChromaKeyColor, skip their registry write, and lowering OnHold at the end sends one
      // combined update.
      _SlidersOnHold = true;
      OnHold = true;

      // Refreshes slots 35–42 from the strobe so the strobe controls below read current values.
      Array.Copy(Strobe.StrobeEffects, 0, _CurrentEffects, 35, 8);

      foreach (Effects E in Sliders.Keys)
      {
        if (E == Effects.cStrobeSpeed)
        {
          // The strobe speed slider works on a cube-root scale: speed 30 gives position 1, speed
          // 3.75 gives 0.5 and speed 4 about 0.511.
          Sliders[E].Value =  Math.Pow((_CurrentEffects[(int)E] / 30), 1d / 3);
        }
        else
        {
          Sliders[E].Value = _CurrentEffects[(int)E];
        }
      }

      // Range sliders split by role: the three Min or Sim effects drive the lower thumb and the
      // three Max or Smooth effects drive the upper one.
      foreach (Effects E in RangeSliders.Keys)
      {
        switch (E)
        {
          case Effects.cLumaKeyMin:
          case Effects.cStrobeEffectSpanMin:
          case Effects.cChromaKeySim:
            RangeSliders[E].RangeMin = _CurrentEffects[(int)E];
            break;
          case Effects.cLumaKeyMax:
          case Effects.cStrobeEffectSpanMax:
          case Effects.cChromaKeySmooth:
            RangeSliders[E].RangeMax = _CurrentEffects[(int)E];
            break;
        }
      }

      foreach (Effects E in ComboBoxs.Keys)
      {
        // Channel values are one-based against the combo box, so channel 3 selects index 2; other
        // combo boxes use the stored value as the index directly.
        ComboBoxs[E].SelectedIndex = E == Effects.cChannel ? (int)_CurrentEffects[(int)E] - 1 : (int)_CurrentEffects[(int)E];
      }

      foreach (Effects E in StrobeButtons.Keys)
      {
        // Strobe buttons are green while the strobe is enabled and grey (80, 80, 80) otherwise.
        StrobeButtons[E].Background = Strobe.Enable ?
          new SolidColorBrush(System.Windows.Media.Colors.Green) : new SolidColorBrush(System.Windows.Media.Color.FromRgb(80, 80, 80));
      }
        
      // Reassigning the colours to themselves makes their setters run again; for the chroma key
      // this repaints the swatch and re-sends the hex colour over OSC, since OSC is not held.
      ChromaKeyColor = ChromaKeyColor;
      Strobe.StrobeColor = Strobe.StrobeColor;

      if (txtSpoutWidth != null) { txtSpoutWidth.Text = SpoutWidth.ToString(); }
      if (txtSpoutHeight != null) { txtSpoutHeight.Text = SpoutHeight.ToString(); }
      if (cbSpoutPreview != null && _PreviewDivIndex.ContainsKey(PreviewDiv))
      {
        cbSpoutPreview.SelectedIndex = _PreviewDivIndex[PreviewDiv];
      }
      if (btTopMost != null) { btTopMost.Background = TopMost ? new SolidColorBrush(System.Windows.Media.Colors.Green) : null; }
      if (cbProjOutput != null) { cbProjOutput.SelectedIndex = ProjId; }
      if (btOutputTopMost != null) { btOutputTopMost.Background = OutputTopMost ? new SolidColorBrush(System.Windows.Media.Colors.Green) : null; }
      if (cbNDIOut != null) { cbNDIOut.IsChecked = NDI_Enable; }
      if (cbOverlaySprites != null) { cbOverlaySprites.IsChecked = _CurrentEffects[(int)Effects.cOverlaySprites] != 0; }

      // OnHold goes false before _SlidersOnHold, so the registry write it triggers still runs with
      // the sliders held.
      OnHold = false;
      _SlidersOnHold = false;
    }

    public int Filter { get; set; }

    /// <summary>
    /// Reverse lookup in _PreviewDivIndex, for example index 3 sets PreviewDiv to 4 and writes it
    /// through the property. An index that matches no entry leaves PreviewDiv unchanged.
    /// </summary>
    public void SetPreviewDivFromComboboxIndex(int index)
    {
      foreach (int previewDiv in _PreviewDivIndex.Keys)
      {
        if (_PreviewDivIndex[previewDiv] == index)
        {
          PreviewDiv = previewDiv;
          return;
        }
      }
    }

    private bool _OnHold = false;
    /// <summary>
    /// Getter/setter for hold attribute.
    /// </summary>
    public bool OnHold 
    { 
      get { return _OnHold;  }
      // Only the change from held to released sends; setting false while already false, or raising
      // the hold, only stores the flag.
      set 
      {
        if (_OnHold && !value)
        {
          _OnHold = value;
          SendExternalValue();
        }
        else
        {
          _OnHold = value;
        }
      }
    }

    private int _ProjId = 0;
    /// <summary>
    /// Getter/setter for ProjId attribute.
    /// </summary>
    public int ProjId
    {
      get { return _ProjId; }
      // Negative values are clamped, for example -2 becomes 0, so ProjId can index the projector
      // combo box.
      set { _ProjId = Math.Max(0, value); }
    }

    /// <summary>
    /// HardCut is passed on to InitTransit for a zero-length transition; forced rewrites the
    /// registry values even when they match _BackupEffects.
    /// </summary>
    public void SendExternalValue(bool HardCut = false, bool forced = false)
    {
      // Nothing is written and BackUp is skipped while held, so a preset change made during the
      // hold is still detected on release.
      if (_OnHold)
      {
        return;
      }

      // CreateSubKey opens the deck's key, creating it if absent, for example
      // SOFTWARE\NI\BDN\Deck2 for deck 2.
      RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\NI\BDN\" + "Deck" + _Deck.ToString());
      PresetButton P = ActivePreset;

      if (_Deck > 0)
      {
        for (int i = 0; i < KeyName.Keys.Count; ++i)
        {
          // With an active preset the animation speed is scaled by the preset's AnimSpeed, for
          // example slider 1.2 and AnimSpeed 0.5 write 600. Without a preset it falls through to
          // the general branch unscaled.
          if (i == (int)Effects.cAnimationSpeed && P != null)
          {
            if (_CurrentEffects[i] * P.AnimSpeed != _BackupEffects[i] || forced)
            {
              double val = _CurrentEffects[i] * P.AnimSpeed;
              key.SetValue(KeyName[i], (int)(val * 1000f), RegistryValueKind.DWord);
              _BackupEffects[i] = val;
            }
          }
          else if (i == (int)Effects.cChromaKeyColor)
          {
            if (_CurrentEffects[i] != _BackupEffects[i] || forced)
            {
              _BackupEffects[i] = _CurrentEffects[i];
              // The comparison uses the packed RGB slot, but the registry gets the full ARGB
              // integer from _ChromaKeyColor.
              key.SetValue(KeyName[i], _ChromaKeyColor.ToArgb(), RegistryValueKind.DWord);
            }
          }
          else
          {
            // The transit time is rewritten on each pass so a change to AutochangeInstant reaches
            // the registry even when the time itself did not change.
            if (_CurrentEffects[i] != _BackupEffects[i] || forced || (i == (int)Effects.cTransitTime))
            {
              double val = _CurrentEffects[i];
              _BackupEffects[i] = val;
              // With AutochangeInstant off, 100 is added before scaling, so 2 s is written as
              // 102000 instead of 2000. _BackupEffects keeps the unmodified 2.
              if (i == (int)Effects.cTransitTime && !AutochangeInstant)
              {
                val += 100;
              }
              // FPS and Channel are written as whole numbers; other values are scaled by 1000 and
              // truncated, for example Hue 0.25 becomes 250 and OverlaySprites on becomes 1000.
              if (i != (int)Effects.cFPS && i != (int)Effects.cChannel)
              {
                val *= 1000d;
              }
              key.SetValue(KeyName[i], (int)val, RegistryValueKind.DWord);
            }
          }
        }
      }
      else
      {
        // Deck 0 writes only its channel as an integer.
        key.SetValue(KeyName[(int)Effects.cChannel], (int)_CurrentEffects[(int)Effects.cChannel], RegistryValueKind.DWord);
      }
      // OldActivePreset comes from the last BackUp, so the file name write and transition start
      // happen once per preset change.
      if (ActivePreset != OldActivePreset && P != null)
      {
        string presetFile = Path.GetFullPath(P.FileNamePath);
        // Full paths of 258 characters or more get the "\\?\" prefix, the Windows extended-length
        // path form.
        if (presetFile.Length >= 258)
        {
          presetFile = @"\\?\" + presetFile;
        }
        key.SetValue("presetFileName", presetFile);

        if (_Deck > 0)
        {
          // A strobe that was enabled by a preset is stopped when the new preset has no strobe
          // capture.
          if (P.SetCaps[(int)SettingCapture.Types.Strobe - 1] == null && Strobe.EnableByPreset)
          {
            Strobe.StopStrobe(false);
          }
          if (P.ContainsSettingCapture || P.AnimSpeed != 1.0)
          {
            InitTransit(P, HardCut);
          }
        }
      }
      // Written on each call; -1 means no active preset.
      key.SetValue("presetId", P != null ? P.Id : -1);

      if (_Deck > 0)
      {
        if (SpoutWidth != OldSpoutWidth)
        {
          key.SetValue("SpoutWidth", SpoutWidth, RegistryValueKind.DWord);
        }

        if (SpoutHeight != OldSpoutHeight)
        {
          key.SetValue("SpoutHeight", SpoutHeight, RegistryValueKind.DWord);
        }

        if (PreviewDiv != OldPreviewDiv)
        {
          key.SetValue("PreviewDiv", PreviewDiv, RegistryValueKind.DWord);
        }

        // The still-open key is handed to the main window for this deck's sprite values before it
        // is closed.
        _MainWindow.SendExternalSpriteValue(_Deck, key);
      }

      key.Close();
      // Records the preset and output sizes just handled so the next call only writes what changed
      // after this one.
      BackUp();
    }

    /// <summary>
    /// Loads what the renderer already has into _BackupEffects, not _CurrentEffects, so the first
    /// SendExternalValue writes only values that differ. For example a stored ZoomSpeed of 1500
    /// becomes 1.5 in the backup, and a current 1.0 is then written as 1000.
    /// </summary>
    private void ReadExternalValues()
    {
      if (_Deck == 0) { return; }

      // Opened read-only with writable false; CreateSubKey still creates the key if it does not
      // exist.
      RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\NI\BDN\" + "Deck" + _Deck.ToString(), false);

      foreach (int i in KeyName.Keys)
      {
        double val = _CurrentEffects[i];
        if (i == (int)Effects.cFPS || i == (int)Effects.cChannel)
        {
          // When a value is missing, its default is the current value, so backup and current match
          // and nothing is rewritten for it.
          _BackupEffects[i] = Convert.ToDouble(key.GetValue(KeyName[i], (int)val));
        }
        else
        {
          val *= 1000;
          _BackupEffects[i] = Convert.ToDouble(key.GetValue(KeyName[i], (int)val)) * 0.001;
        }
      }

      key.Close();
    }

    /// <summary>
    /// Called at the end of SendExternalValue; the Old fields it fills are what the next call
    /// compares against.
    /// </summary>
    public void BackUp()
    {
      OldActivePreset = ActivePreset;
      OldPreviewDiv = _PreviewDiv;
      OldSpoutHeight = _SpoutHeight;
      OldSpoutWidth = _SpoutWidth;
      // Copies the 30 slot entries into OldSpriteSlots; both arrays are created with MAX_SPRITE
      // entries in the constructor.
      SpriteSlots.CopyTo(OldSpriteSlots, 0);
    }

    /// <summary>
    /// Public way to start a blend toward a preset's captured settings without going through a
    /// preset change in SendExternalValue.
    /// </summary>
    public void ControlsTransit(PresetButton preset, bool HardCut)
    {
      InitTransit(preset, HardCut);
    }

    private void InitTransit(PresetButton preset, bool HardCut)
    {
      if (preset == null) { return; } 

      // The starting point for interpolation. If a transition is already running, it starts from
      // the partly blended values.
      _CurrentEffectsStart = (double[])_CurrentEffects.Clone();

      // A hard cut gives a zero duration, which makes the first tick jump straight to the targets.
      // Otherwise the deck's own transit time applies unless the preset captured a time group.
      double seconds = HardCut ? 0f : _CurrentEffectsStart[(int)Effects.cTransitTime];
      if (preset.SetCaps[(int)SettingCapture.Types.Time - 1] != null && !HardCut)
      {
        seconds = preset.SetCapEff[(int)Effects.cTransitTime];
      }
      // Seconds become whole milliseconds, for example 2.5 s gives a 2500 ms duration.
      _Duration = new TimeSpan(0, 0, 0, 0, (int)(seconds * 1000f));
      _preset = preset;
      _Start = DateTime.Now;

      if (_RenderTimer == null)
      {
        _RenderTimer = new DispatcherTimer(DispatcherPriority.Render);
        _RenderTimer.Tick += new EventHandler(_RenderTimer_Tick);
        // 160000 ticks of 100 ns is 16 ms, roughly 60 updates a second. A DispatcherTimer ticks on
        // the UI thread, so the tick can set controls directly.
        _RenderTimer.Interval = new TimeSpan(160000);
      }

      // The strobe start values are cloned twice: one copy stays the fixed starting point and the
      // other becomes the working array the tick fills and assigns to the strobe.
      if (preset.SetCaps[(int)SettingCapture.Types.Strobe - 1] != null)
      {
        _StrobeEffStart = (double[])Strobe.StrobeEffects.Clone();
        _StrobeEffTransit = (double[])_StrobeEffStart.Clone();
        Strobe.StartStrobe(preset.Type != SETTING);
      }

      // _Start was reset above, so starting while a transition runs restarts the blend from the
      // new snapshot.
      _RenderTimer.Start();
    }

    /// <summary>
    /// Each tick sets value = start + nBlend × (target − start) for each captured group. For
    /// example at 1 s into a 2 s transition nBlend is 0.5, so a value going from 1.0 to 1.5 becomes
    /// 1.25.
    /// </summary>
    private void _RenderTimer_Tick(object sender, EventArgs e)
    {
      TimeSpan elapsed = DateTime.Now - _Start;
      double nBlend = 1f;
      // A zero duration leaves nBlend at 1, so a hard cut completes in one tick; longer
      // transitions are clamped to 1 once the time has passed.
      if (_Duration.TotalSeconds > 0f)
      {
        nBlend = elapsed.TotalSeconds / _Duration.TotalSeconds;
      }
      if (nBlend > 1f)
      {
        nBlend = 1f;
      }

      // Holding both flags lets the loop move many controls and values without a registry write
      // per change; lowering OnHold below writes them together.
      _SlidersOnHold = true;
      OnHold = true;

      // Each of the four capture slots is handled by its own Type, not by its position, and a null
      // slot leaves that group unchanged.
      for (int i = 0; i < 4; i++)
      {
        if (_preset.SetCaps[i] == null) { continue; }

        switch (_preset.SetCaps[i].Type)
        {
          case SettingCapture.Types.Time:
            {
              // The time group blends AnimationSpeed through WaveMode (2–10); TransitTime and FPS
              // are not blended.
              for (int j = 2; j <= 10; j++)
              {
                _CurrentEffects[j] = nBlend * (_preset.SetCapEff[j] - _CurrentEffectsStart[j]) + _CurrentEffectsStart[j];
                if (Sliders.ContainsKey((Effects)j))
                {
                  Sliders[(Effects)j].Value = _CurrentEffects[j];
                }
              }

              break;
            }
          case SettingCapture.Types.Color:
            {
              // The colour group blends R through Negative (11–22), with the luma key values going
              // to the range slider thumbs. Channel (23) is not touched.
              for (int j = 11; j <= 22; j++)
              {
                _CurrentEffects[j] = nBlend * (_preset.SetCapEff[j] - _CurrentEffectsStart[j]) + _CurrentEffectsStart[j];
                if (Sliders.ContainsKey((Effects)j))
                {
                  Sliders[(Effects)j].Value = _CurrentEffects[j];
                }
                else if (RangeSliders.ContainsKey((Effects)j) && j == (int)Effects.cLumaKeyMin)
                {
                  RangeSliders[(Effects)j].RangeMin = _CurrentEffects[j];
                }
                else if (RangeSliders.ContainsKey((Effects)j) && j == (int)Effects.cLumaKeyMax)
                {
                  RangeSliders[(Effects)j].RangeMax = _CurrentEffects[j];
                }
              }
              // ChromaKeySim through Custom3 (28–33) blend the same way. ChromaKeyColor (27) is
              // skipped because blending its packed RGB number would not give in-between colours.
              for (int j = 28; j <= 33; j++)
              {
                _CurrentEffects[j] = nBlend * (_preset.SetCapEff[j] - _CurrentEffectsStart[j]) + _CurrentEffectsStart[j];
                if (Sliders.ContainsKey((Effects)j))
                {
                  Sliders[(Effects)j].Value = _CurrentEffects[j];
                }
                else if (RangeSliders.ContainsKey((Effects)j) && j == (int)Effects.cChromaKeySim)
                {
                  RangeSliders[(Effects)j].RangeMin = _CurrentEffects[j];
                }
                else if (RangeSliders.ContainsKey((Effects)j) && j == (int)Effects.cChromaKeySmooth)
                {
                  RangeSliders[(Effects)j].RangeMax = _CurrentEffects[j];
                }
              }
              //cOverlaySprites: Toggle at midway point.
              if (nBlend > 0.5)
              {
                int index = (int)Effects.cOverlaySprites;
                // Past the midpoint, rounding the interpolated 0/1 value yields the target, for
                // example 0 to 1 at nBlend 0.6 gives 0.6, rounded to 1. The setter runs only if
                // the state actually changes.
                double val = Math.Round(nBlend * (_preset.SetCapEff[index] - _CurrentEffectsStart[index]) + _CurrentEffectsStart[index]);
                bool overlayOn = val != 0;
                if (overlayOn != OverlaySprites)
                {
                  OverlaySprites = overlayOn;
                }
              }
              //cChromaKeyColor: Set at midway point.
              if (nBlend > 0.5)
              {
                Effects E = Effects.cChromaKeyColor;
                _CurrentEffects[(int)E] = _preset.SetCapEff[(int)E];
                // _BackupEffects for this slot is brought up to the current value when the hold is
                // released and by the copy at the end of each tick, so the setter runs only on the
                // first tick where the colour differs.
                if (_CurrentEffects[(int)E] != _BackupEffects[(int)E])
                {
                  // The 24-bit RGB value is split into bytes, for example 0x00FF00 gives R 0, G
                  // 255, B 0, and the alpha is forced to FF.
                  uint color = (uint)_preset.SetCapEff[(int)E];
                  byte R = (byte)(color >> 16),
                    G = (byte)(color >> 8),
                    B = (byte)color;
                  ChromaKeyColor = Color.FromArgb(0XFF, R, G, B);
                }
              }
              break;
            }
          case SettingCapture.Types.Strobe:
            {
              // Working index j matches enum value 35 + j. Effect and colour (0, 1) switch at
              // once, speed, span min, span max and duty cycle (2–5) blend, and ramp and trigger
              // source (6, 7) come straight from captured slots 41 and 42.
              _StrobeEffTransit[0] = _preset.SetCapEff[0 + 35];
              _StrobeEffTransit[1] = _preset.SetCapEff[1 + 35];
              for (int j = 2; j < 6; j++)
              {
                _StrobeEffTransit[j] = nBlend * (_preset.SetCapEff[j + 35] - _StrobeEffStart[j]) + _StrobeEffStart[j];
              }
              _StrobeEffTransit[6] = _preset.SetCapEff[0 + 41];
              _StrobeEffTransit[7] = _preset.SetCapEff[1 + 41];

              // The same working array is assigned on each tick; the strobe reads whatever it
              // holds at that moment.
              Strobe.StrobeEffects = _StrobeEffTransit;

              break;
            }
          case SettingCapture.Types.Audio:
            {
              // The audio group blends Bass, Mid and Treble (24–26).
              for (int j = 24; j <= 26; j++)
              {
                _CurrentEffects[j] = nBlend * (_preset.SetCapEff[j] - _CurrentEffectsStart[j]) + _CurrentEffectsStart[j];
                if (Sliders.ContainsKey((Effects)j))
                {
                  Sliders[(Effects)j].Value = _CurrentEffects[j];
                }
              }

              break;
            }
        }
      }

      // Lowering OnHold first triggers the combined registry write; the copy then syncs the backup
      // from index 2 on, leaving TransitTime and FPS to their own comparisons.
      int start = 2; //Controls before start aren't modified by Autochange.
      _SlidersOnHold = false;
      OnHold = false;
      Array.Copy(_CurrentEffects, start, _BackupEffects, start, _CurrentEffects.Length - start);
      // The tick that reaches nBlend 1 has already set the exact target values before the timer
      // stops.
      if (nBlend >= 1f)
      {
        _RenderTimer.Stop();
      }
      Progression = nBlend;
    }

    /// <summary>
    /// Values go out as single-precision floats. Callers passing Math.Round(value) still land here
    /// because the result is a double. Deck 0 sends nothing.
    /// </summary>
    public void OscSendValue(Effects E, double Val)
    {
      if (_Deck > 0)
      {
        _MainWindow.OscSend(new OscMessage(OscKeyName[E], (float)Val));
      }
    }

    /// <summary>
    /// Used for integer payloads such as the channel; deck 0 sends nothing here either.
    /// </summary>
    public void OscSendValue(Effects E, int Val)
    {
      if (_Deck > 0)
      {
        _MainWindow.OscSend(new OscMessage(OscKeyName[E], Val));
      }
    }

    public void OscSendValue(Effects E, string Val)
    {
      if (_Deck > 0)
      {
        _MainWindow.OscSend(new OscMessage(OscKeyName[E], Val));
      }
    }

    /// <summary>
    /// Builds a bundle of the deck's current state, strobe values read from the Strobe properties
    /// rather than from the array. Deck 0 returns null, so callers must check.
    /// </summary>
    public OscBundle OscGetValues()
    {
      if (_Deck == 0) { return null; }

      List<OscMessage> oscMessages = new List<OscMessage>
      {
        new OscMessage(OscKeyName[Effects.cTransitTime], (float)_CurrentEffects[(int)Effects.cTransitTime]),
        new OscMessage(OscKeyName[Effects.cFPS], (float)_CurrentEffects[(int)Effects.cFPS]),
        new OscMessage(OscKeyName[Effects.cAnimationSpeed], (float)_CurrentEffects[(int)Effects.cAnimationSpeed]),
        new OscMessage(OscKeyName[Effects.cZoomSpeed], (float)_CurrentEffects[(int)Effects.cZoomSpeed]),
        new OscMessage(OscKeyName[Effects.cZoomExp], (float)_CurrentEffects[(int)Effects.cZoomExp]),
        new OscMessage(OscKeyName[Effects.cRotationSpeed], (float)_CurrentEffects[(int)Effects.cRotationSpeed]),
        new OscMessage(OscKeyName[Effects.cWrapSpeed], (float)_CurrentEffects[(int)Effects.cWrapSpeed]),
        new OscMessage(OscKeyName[Effects.cHorizonMotion], (float)_CurrentEffects[(int)Effects.cHorizonMotion]),
        new OscMessage(OscKeyName[Effects.cVerticalMotion], (float)_CurrentEffects[(int)Effects.cVerticalMotion]),
        new OscMessage(OscKeyName[Effects.cStretchSpeed], (float)_CurrentEffects[(int)Effects.cStretchSpeed]),
        new OscMessage(OscKeyName[Effects.cWaveMode], (int)_CurrentEffects[(int)Effects.cWaveMode]),
        new OscMessage(OscKeyName[Effects.cR], (float)_CurrentEffects[(int)Effects.cR]),
        new OscMessage(OscKeyName[Effects.cG], (float)_CurrentEffects[(int)Effects.cG]),
        new OscMessage(OscKeyName[Effects.cB], (float)_CurrentEffects[(int)Effects.cB]),
        new OscMessage(OscKeyName[Effects.cBrightness], (float)_CurrentEffects[(int)Effects.cBrightness]),
        new OscMessage(OscKeyName[Effects.cContrast], (float)_CurrentEffects[(int)Effects.cContrast]),
        new OscMessage(OscKeyName[Effects.cGamma], (float)_CurrentEffects[(int)Effects.cGamma]),
        new OscMessage(OscKeyName[Effects.cHue], (float)_CurrentEffects[(int)Effects.cHue]),
        new OscMessage(OscKeyName[Effects.cSaturation], (float)_CurrentEffects[(int)Effects.cSaturation]),
        new OscMessage(OscKeyName[Effects.cLumaKeyMin], (float)_CurrentEffects[(int)Effects.cLumaKeyMin]),
        new OscMessage(OscKeyName[Effects.cLumaKeyMax], (float)_CurrentEffects[(int)Effects.cLumaKeyMax]),
        new OscMessage(OscKeyName[Effects.cChromaKeyColor], ToHex(ChromaKeyColor)),
        new OscMessage(OscKeyName[Effects.cChromaKeySim], (float)_CurrentEffects[(int)Effects.cChromaKeySim]),
        new OscMessage(OscKeyName[Effects.cChromaKeySmooth], (float)_CurrentEffects[(int)Effects.cChromaKeySmooth]),
        new OscMessage(OscKeyName[Effects.cAlpha], (float)_CurrentEffects[(int)Effects.cAlpha]),
        new OscMessage(OscKeyName[Effects.cMirror], (float)_CurrentEffects[(int)Effects.cMirror]),
        new OscMessage(OscKeyName[Effects.cCustom1], (float)_CurrentEffects[(int)Effects.cCustom1]),
        new OscMessage(OscKeyName[Effects.cCustom2], (float)_CurrentEffects[(int)Effects.cCustom2]),
        new OscMessage(OscKeyName[Effects.cCustom3], (float)_CurrentEffects[(int)Effects.cCustom3]),
        new OscMessage(OscKeyName[Effects.cOverlaySprites], (float)_CurrentEffects[(int)Effects.cOverlaySprites]),

        new OscMessage(OscKeyName[Effects.cNegative], (float)_CurrentEffects[(int)Effects.cNegative]),
        new OscMessage(OscKeyName[Effects.cChannel], (int)_CurrentEffects[(int)Effects.cChannel]),
        new OscMessage(OscKeyName[Effects.cBass], (float)_CurrentEffects[(int)Effects.cBass]),
        new OscMessage(OscKeyName[Effects.cMid], (float)_CurrentEffects[(int)Effects.cMid]),
        new OscMessage(OscKeyName[Effects.cTreble], (float)_CurrentEffects[(int)Effects.cTreble]),

        new OscMessage(OscKeyName[Effects.cStrobeEffect], (int)Strobe.Effect),
        new OscMessage(OscKeyName[Effects.cStrobeColor], ToHex(Strobe.StrobeColor)),
        new OscMessage(OscKeyName[Effects.cStrobeSpeed], (float)Strobe.Speed),
        new OscMessage(OscKeyName[Effects.cStrobeEffectSpanMin], (float)Strobe.EffectSpanMin),
        new OscMessage(OscKeyName[Effects.cStrobeEffectSpanMax], (float)Strobe.EffectSpanMax),
        new OscMessage(OscKeyName[Effects.cStrobeDutyCycle], (float)Strobe.DutyCycle),
        new OscMessage(OscKeyName[Effects.cStrobeRamp], (int)Strobe.Ramp),
        new OscMessage(OscKeyName[Effects.cTriggerSource], (int)Strobe.TriggerSource),
        new OscMessage(OscKeyName[Effects.cStrobeOn], Strobe.Enable ? 1 : 0),
      };

      // The bundle is timestamped with the local time at which it is built.
      return new OscBundle(DateTime.Now, oscMessages.ToArray());
    }

    /// <summary>
    /// Formats as #RRGGBB and drops the alpha, for example R 0, G 255, B 0 gives "#00FF00".
    /// </summary>
    private static string ToHex(Color c) => string.Format("#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B);
  }
}
