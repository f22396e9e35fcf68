/*
 * Declares the fields and constants of the settings window class. It holds seven private integer
 * constants, three fields for the main window and for a slider and thumb being targeted, and one
 * field per named control. The controls start with a shared header: deck count, lock, OSC and
 * shortcut labels, plus the scroll area for the decks. Next come four deck blocks that repeat one
 * layout under the suffixes Deck1 to Deck4, then general, audio device, NDI and MIDI controls.
 * Only declarations appear, so no value moves between these members here; each field is a
 * reference that code reads to reach one control.
 */
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Nest;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using Control = System.Windows.Controls.Control;
using Label = System.Windows.Controls.Label;
using Point = System.Windows.Point;
using ProgressBar = System.Windows.Controls.ProgressBar;
using Screen = System.Windows.Forms.Screen;
using TextBox = System.Windows.Controls.TextBox;

namespace MilkDropUI
{
    /// <summary>
    /// settingWin.xaml の相互作用ロジック
    /// </summary>
    public partial class settingWin : Window
    {
        /// <summary>
        /// Private compile-time constants, so they are visible only in this class and each use is
        /// fixed when the class is built; the values run 0 through 5 in sequence.
        /// </summary>
        private const int SPLITTER = 0;
        private const int PRESET = 1;
        private const int SPRITE = 2;
        private const int TEXT = 3;
        private const int MIDI = 4;
        private const int SETTING = 5;
        /// <summary>
        /// This value breaks the 0 to 5 run with a gap over 6 to 11, so an array indexed by these
        /// constants needs at least 13 slots, not 6.
        /// </summary>
        private const int SPOUTSPRITE = 12;
        /// <summary>
        /// Reference to the main window; as a reference field it starts null, so any use before it
        /// is set throws a NullReferenceException.
        /// </summary>
        private MainWindow _MainWindow;
        /// <summary>
        /// Typed as Control rather than Slider, so it can refer to any control, including ones that
        /// are not a Slider; reading Slider members from it needs a cast or type check first.
        /// </summary>
        private Control TargetSlider = null;
        /// <summary>
        /// A Thumb is the draggable part of a WPF track; like TargetSlider it starts null, so code
        /// must check it before use.
        /// </summary>
        private Thumb TargetThumb = null;

        #region Named controls

        /// <summary>
        /// Typed as this same class, so it holds a reference to a settingWin instance and exposes
        /// every field below through it.
        /// </summary>
        internal settingWin SettingWindow;
        public Grid grid;
        internal Button bTop;
        internal TabItem tbDecks;
        /// <summary>
        /// Slider.Value is a double, so a deck count read from it has to be rounded or truncated to
        /// an int; only four deck blocks are declared, so a count above 4 has no controls to
        /// address.
        /// </summary>
        internal Slider sNbDecks;
        internal Label lbNbDecks;
        internal Button bLock;
        internal Label lbOSC;
        internal ToggleButton plOSC;
        /// <summary>
        /// CheckBox derives from ToggleButton, so IsChecked is a nullable bool; a three-state box
        /// can yield null, which a plain cast to bool would throw on.
        /// </summary>
        internal CheckBox cbOscEnable;
        internal Label lbOscIP;
        /// <summary>
        /// The port boxes give strings, so a reader has to parse them and keep the result within 0
        /// to 65535; text such as "abc" or "70000" fails that check.
        /// </summary>
        internal TextBox tbOscPort;
        internal CheckBox cbOscOutputEnable;
        /// <summary>
        /// The output address is also free text, so it needs parsing before it can be used as an
        /// address; an empty box gives no usable value.
        /// </summary>
        internal TextBox tbOscOutputIp;
        internal TextBox tbOscOutputPort;
        internal TextBox tbOscPath;
        internal Label lbOscRange;
        internal Button bCopy;
        /// <summary>
        /// These four are Labels, not Buttons, despite the bt prefix; a WPF Label has no Click
        /// event, so reacting to a press needs mouse events instead.
        /// </summary>
        internal Label btSpace;
        internal Label btBack;
        internal Label btDelete;
        internal Label btAuto;
        /// <summary>
        /// Labels again, despite the s prefix that most slider fields here carry.
        /// </summary>
        internal Label sSpoutFx;
        internal Label sSpriteFx;
        /// <summary>
        /// The deck blocks below sit in the scroll viewer and stack panel; a StackPanel gives its
        /// children unlimited height, so scrolling comes from the viewer, not the panel.
        /// </summary>
        internal ScrollViewer svDecks;
        internal StackPanel spDecks;

        /// <summary>
        /// This deck border is internal while the Deck2 to Deck4 borders are public, so code
        /// outside the assembly can reach those three but not this one.
        /// </summary>
        internal Border lbSettingDeck1;
        /// <summary>
        /// Each section of a deck has a ToggleButton whose IsChecked is a nullable bool, so the
        /// collapsed or expanded state should be read as IsChecked == true.
        /// </summary>
        internal ToggleButton pDeck1;
        internal Image Handle_Deck1;
        internal Border imgTimeSettingDeck1;
        internal ToggleButton pTimeDeck1;
        /// <summary>
        /// Transit time and target FPS each pair a Slider with a TextBlock, whose Text is a string;
        /// a displayed value must be formatted from the double Value, e.g. 2.5 to "2.5".
        /// </summary>
        internal Slider sTransitTimeDeck1;
        internal TextBlock lbTransitTimeDeck1;
        internal Slider sTargetFpsDeck1;
        internal TextBlock lbTargetFpsDeck1;
        /// <summary>
        /// From here on most settings pair a Slider sX with a Button btX of the same stem, so a
        /// change to one setting usually means editing both fields in all four deck blocks.
        /// </summary>
        internal Slider sAnimSpeedDeck1;
        internal Button btAnimSpeedDeck1;
        internal Slider sZoomSpeedDeck1;
        internal Button btZoomSpeedDeck1;
        internal Slider sRotationSpeedDeck1;
        internal Button btRotationSpeedDeck1;
        internal Slider sWrapSpeedDeck1;
        internal Button btWrapSpeedDeck1;
        internal Slider sHorizonMotionDeck1;
        internal Button btHorizonMotionDeck1;
        internal Slider sVerticalMotionDeck1;
        internal Button btVerticalMotionDeck1;
        internal Slider sStretchSpeedDeck1;
        internal Button btStretchSpeedDeck1;
        internal Slider sWaveModeDeck1;
        internal Button btWaveModeDeck1;
        internal Border imgColorSettingDeck1;
        internal ToggleButton pColorsDeck1;
        /// <summary>
        /// Negative is the one colour slider with no paired button.
        /// </summary>
        internal Slider sNegativeDeck1;
        internal Slider sBrightnessDeck1;
        internal Button btBrightnessDeck1;
        internal Slider sContrastDeck1;
        internal Button btContrastDeck1;
        internal Slider sGammaDeck1;
        internal Button btGammaDeck1;
        internal Slider sHueDeck1;
        internal Button btHueDeck1;
        internal Slider sSaturationDeck1;
        internal Button btSaturationDeck1;
        /// <summary>
        /// Luma key, chroma key and strobe span are declared as MyRangeSlider, not Slider, so code
        /// that treats every deck slider as a Slider must handle these three on their own.
        /// </summary>
        internal MyRangeSlider sLumaKeyDeck1;
        internal Button btLumaKeyDeck1;
        /// <summary>
        /// The chroma key and strobe colours show in Labels, whose visible content is set through
        /// Content, not Text.
        /// </summary>
        internal Label lbChromaKeyColorDeck1;
        internal MyRangeSlider sChromaKeyDeck1;
        internal Button btChromaKeyDeck1;
        internal Slider sRDeck1;
        internal Button btRDeck1;
        internal Slider sGDeck1;
        internal Button btGDeck1;
        internal Slider sBDeck1;
        internal Button btBDeck1;
        internal Slider sAlphaDeck1;
        internal Button btAlphaDeck1;
        internal Slider sMirrorDeck1;
        internal Button btMirrorDeck1;
        internal Slider sCustom1Deck1;
        internal Button btCustom1Deck1;
        internal Slider sCustom2Deck1;
        internal Button btCustom2Deck1;
        internal Slider sCustom3Deck1;
        internal Button btCustom3Deck1;
        /// <summary>
        /// Declared as a CheckBox, unlike the Button-typed bt fields around it, so it carries a
        /// checked state rather than a click.
        /// </summary>
        internal CheckBox btOverlaySpritesDeck1;
        internal Border imgStrobeSettingDeck1;
        internal ToggleButton pStrobeDeck1;
        /// <summary>
        /// The strobe combo boxes report SelectedIndex -1 when nothing is selected, so an index
        /// read from them must be checked before indexing a list.
        /// </summary>
        internal ComboBox cbStrobeEffectDeck1;
        internal Label lbStrobeColorDeck1;
        internal MyRangeSlider sStrobeEffectSpanDeck1;
        internal Button btStrobeEffectSpanDeck1;
        internal ComboBox cbStrobeTriggerDeck1;
        internal Slider sStrobeSpeedDeck1;
        /// <summary>
        /// Strobe speed uses a Label while transit time and FPS use TextBlocks, so updating these
        /// displays means setting Content here and Text there.
        /// </summary>
        internal Label lbStrobeSpeedDeck1;
        internal Slider sStrobePulseWidthDeck1;
        internal Button btStrobePulseWidthDeck1;
        /// <summary>
        /// Two separate buttons control strobe switching for each deck, and every deck block has
        /// its own pair.
        /// </summary>
        internal Button btStrobeOnOffDeck1;
        internal Button btStrobeOnDeck1;
        internal ComboBox cbStrobeRampDeck1;
        internal Border imgAudioSettingDeck1;
        internal ToggleButton pAudioDeck1;
        /// <summary>
        /// The three link boxes appear only in the Deck1 block and carry no deck suffix; the Deck2
        /// to Deck4 blocks have no counterpart.
        /// </summary>
        internal CheckBox cbLink2;
        internal CheckBox cbLink3;
        internal CheckBox cbLink4;
        /// <summary>
        /// Each deck picks an audio channel through its own combo box, and its bass, mid and treble
        /// sliders sit below it with paired buttons.
        /// </summary>
        internal ComboBox cbChannelDeck1;
        internal Slider sBassDeck1;
        internal Button btBassDeck1;
        internal Slider sMidDeck1;
        internal Button btMidDeck1;
        internal Slider sTrebleDeck1;
        internal Button btTrebleDeck1;
        internal ToggleButton pOutputDeck1;
        /// <summary>
        /// Output width and height are text boxes, so values must be parsed to integers and
        /// rejected when empty, zero or negative before use as a size.
        /// </summary>
        internal TextBox txtSpoutWidthDeck1;
        internal TextBox txtSpoutHeightDeck1;
        internal ComboBox cbSpoutPreviewDeck1;
        internal Button btTopMostDeck1;
        internal Grid gdProOutputDeck1;
        internal ComboBox cbProjOutputDeck1;
        internal Button btOutputTopMostDeck1;
        internal Label lbNDIOutDeck1;
        internal CheckBox cbNDIOutDeck1;

        /// <summary>
        /// The Deck2 block repeats the Deck1 layout field for field, except for the link boxes, and
        /// its border is public.
        /// </summary>
        public Border lbSettingDeck2;
        internal ToggleButton pDeck2;
        internal Image Handle_Deck2;
        internal Border imgTimeSettingDeck2;
        internal ToggleButton pTimeDeck2;
        internal Slider sTransitTimeDeck2;
        internal TextBlock lbTransitTimeDeck2;
        internal Slider sTargetFpsDeck2;
        internal TextBlock lbTargetFpsDeck2;
        internal Slider sAnimSpeedDeck2;
        internal Button btAnimSpeedDeck2;
        internal Slider sZoomSpeedDeck2;
        internal Button btZoomSpeedDeck2;
        internal Slider sRotationSpeedDeck2;
        internal Button btRotationSpeedDeck2;
        internal Slider sWrapSpeedDeck2;
        internal Button btWrapSpeedDeck2;
        internal Slider sHorizonMotionDeck2;
        internal Button btHorizonMotionDeck2;
        internal Slider sVerticalMotionDeck2;
        internal Button btVerticalMotionDeck2;
        internal Slider sStretchSpeedDeck2;
        internal Button btStretchSpeedDeck2;
        internal Slider sWaveModeDeck2;
        internal Button btWaveModeDeck2;
        internal Border imgColorSettingDeck2;
        internal ToggleButton pColorsDeck2;
        internal Slider sNegativeDeck2;
        internal Slider sBrightnessDeck2;
        internal Button btBrightnessDeck2;
        internal Slider sContrastDeck2;
        internal Button btContrastDeck2;
        internal Slider sGammaDeck2;
        internal Button btGammaDeck2;
        internal Slider sHueDeck2;
        internal Button btHueDeck2;
        internal Slider sSaturationDeck2;
        internal Button btSaturationDeck2;
        internal MyRangeSlider sLumaKeyDeck2;
        internal Button btLumaKeyDeck2;
        internal Label lbChromaKeyColorDeck2;
        internal MyRangeSlider sChromaKeyDeck2;
        internal Button btChromaKeyDeck2;
        internal Slider sRDeck2;
        internal Button btRDeck2;
        internal Slider sGDeck2;
        internal Button btGDeck2;
        internal Slider sBDeck2;
        internal Button btBDeck2;
        internal Slider sAlphaDeck2;
        internal Button btAlphaDeck2;
        internal Slider sMirrorDeck2;
        internal Button btMirrorDeck2;
        internal Slider sCustom1Deck2;
        internal Button btCustom1Deck2;
        internal Slider sCustom2Deck2;
        internal Button btCustom2Deck2;
        internal Slider sCustom3Deck2;
        internal Button btCustom3Deck2;
        internal CheckBox btOverlaySpritesDeck2;
        internal Border imgStrobeSettingDeck2;
        internal ToggleButton pStrobeDeck2;
        internal ComboBox cbStrobeEffectDeck2;
        internal Label lbStrobeColorDeck2;
        internal MyRangeSlider sStrobeEffectSpanDeck2;
        internal Button btStrobeEffectSpanDeck2;
        internal ComboBox cbStrobeTriggerDeck2;
        internal Slider sStrobeSpeedDeck2;
        internal Label lbStrobeSpeedDeck2;
        internal Slider sStrobePulseWidthDeck2;
        internal Button btStrobePulseWidthDeck2;
        internal Button btStrobeOnOffDeck2;
        internal Button btStrobeOnDeck2;
        internal ComboBox cbStrobeRampDeck2;
        internal Border imgAudioSettingDeck2;
        internal ToggleButton pAudioDeck2;
        internal ComboBox cbChannelDeck2;
        internal Slider sBassDeck2;
        internal Button btBassDeck2;
        internal Slider sMidDeck2;
        internal Button btMidDeck2;
        internal Slider sTrebleDeck2;
        internal Button btTrebleDeck2;
        internal ToggleButton pOutputDeck2;
        internal TextBox txtSpoutWidthDeck2;
        internal TextBox txtSpoutHeightDeck2;
        internal ComboBox cbSpoutPreviewDeck2;
        internal Button btTopMostDeck2;
        internal Grid gdProOutputDeck2;
        internal ComboBox cbProjOutputDeck2;
        internal Button btOutputTopMostDeck2;
        internal Label lbNDIOutDeck2;
        internal CheckBox cbNDIOutDeck2;

        /// <summary>
        /// The Deck3 block has the same layout and public border as Deck2.
        /// </summary>
        public Border lbSettingDeck3;
        internal ToggleButton pDeck3;
        internal Image Handle_Deck3;
        internal Border imgTimeSettingDeck3;
        internal ToggleButton pTimeDeck3;
        internal Slider sTransitTimeDeck3;
        internal TextBlock lbTransitTimeDeck3;
        internal Slider sTargetFpsDeck3;
        internal TextBlock lbTargetFpsDeck3;
        internal Slider sAnimSpeedDeck3;
        internal Button btAnimSpeedDeck3;
        internal Slider sZoomSpeedDeck3;
        internal Button btZoomSpeedDeck3;
        internal Slider sRotationSpeedDeck3;
        internal Button btRotationSpeedDeck3;
        internal Slider sWrapSpeedDeck3;
        internal Button btWrapSpeedDeck3;
        internal Slider sHorizonMotionDeck3;
        internal Button btHorizonMotionDeck3;
        internal Slider sVerticalMotionDeck3;
        internal Button btVerticalMotionDeck3;
        internal Slider sStretchSpeedDeck3;
        internal Button btStretchSpeedDeck3;
        internal Slider sWaveModeDeck3;
        internal Button btWaveModeDeck3;
        internal Border imgColorSettingDeck3;
        internal ToggleButton pColorsDeck3;
        internal Slider sNegativeDeck3;
        internal Slider sBrightnessDeck3;
        internal Button btBrightnessDeck3;
        internal Slider sContrastDeck3;
        internal Button btContrastDeck3;
        internal Slider sGammaDeck3;
        internal Button btGammaDeck3;
        internal Slider sHueDeck3;
        internal Button btHueDeck3;
        internal Slider sSaturationDeck3;
        internal Button btSaturationDeck3;
        internal MyRangeSlider sLumaKeyDeck3;
        internal Button btLumaKeyDeck3;
        internal Label lbChromaKeyColorDeck3;
        internal MyRangeSlider sChromaKeyDeck3;
        internal Button btChromaKeyDeck3;
        internal Slider sRDeck3;
        internal Button btRDeck3;
        internal Slider sGDeck3;
        internal Button btGDeck3;
        internal Slider sBDeck3;
        internal Button btBDeck3;
        internal Slider sAlphaDeck3;
        internal Button btAlphaDeck3;
        internal Slider sMirrorDeck3;
        internal Button btMirrorDeck3;
        internal Slider sCustom1Deck3;
        internal Button btCustom1Deck3;
        internal Slider sCustom2Deck3;
        internal Button btCustom2Deck3;
        internal Slider sCustom3Deck3;
        internal Button btCustom3Deck3;
        internal CheckBox btOverlaySpritesDeck3;
        internal Border imgStrobeSettingDeck3;
        internal ToggleButton pStrobeDeck3;
        internal ComboBox cbStrobeEffectDeck3;
        internal Label lbStrobeColorDeck3;
        internal MyRangeSlider sStrobeEffectSpanDeck3;
        internal Button btStrobeEffectSpanDeck3;
        internal ComboBox cbStrobeTriggerDeck3;
        internal Slider sStrobeSpeedDeck3;
        internal Label lbStrobeSpeedDeck3;
        internal Slider sStrobePulseWidthDeck3;
        internal Button btStrobePulseWidthDeck3;
        internal Button btStrobeOnOffDeck3;
        internal Button btStrobeOnDeck3;
        internal ComboBox cbStrobeRampDeck3;
        internal Border imgAudioSettingDeck3;
        internal ToggleButton pAudioDeck3;
        internal ComboBox cbChannelDeck3;
        internal Slider sBassDeck3;
        internal Button btBassDeck3;
        internal Slider sMidDeck3;
        internal Button btMidDeck3;
        internal Slider sTrebleDeck3;
        internal Button btTrebleDeck3;
        internal ToggleButton pOutputDeck3;
        internal TextBox txtSpoutWidthDeck3;
        internal TextBox txtSpoutHeightDeck3;
        internal ComboBox cbSpoutPreviewDeck3;
        internal Button btTopMostDeck3;
        internal Grid gdProOutputDeck3;
        internal ComboBox cbProjOutputDeck3;
        internal Button btOutputTopMostDeck3;
        internal Label lbNDIOutDeck3;
        internal CheckBox cbNDIOutDeck3;

        /// <summary>
        /// The Deck4 block is the last deck block and matches Deck2 and Deck3.
        /// </summary>
        public Border lbSettingDeck4;
        internal ToggleButton pDeck4;
        internal Image Handle_Deck4;
        internal Border imgTimeSettingDeck4;
        internal ToggleButton pTimeDeck4;
        internal Slider sTransitTimeDeck4;
        internal TextBlock lbTransitTimeDeck4;
        internal Slider sTargetFpsDeck4;
        internal TextBlock lbTargetFpsDeck4;
        internal Slider sAnimSpeedDeck4;
        internal Button btAnimSpeedDeck4;
        internal Slider sZoomSpeedDeck4;
        internal Button btZoomSpeedDeck4;
        internal Slider sRotationSpeedDeck4;
        internal Button btRotationSpeedDeck4;
        internal Slider sWrapSpeedDeck4;
        internal Button btWrapSpeedDeck4;
        internal Slider sHorizonMotionDeck4;
        internal Button btHorizonMotionDeck4;
        internal Slider sVerticalMotionDeck4;
        internal Button btVerticalMotionDeck4;
        internal Slider sStretchSpeedDeck4;
        internal Button btStretchSpeedDeck4;
        internal Slider sWaveModeDeck4;
        internal Button btWaveModeDeck4;
        internal Border imgColorSettingDeck4;
        internal ToggleButton pColorsDeck4;
        internal Slider sNegativeDeck4;
        internal Slider sBrightnessDeck4;
        internal Button btBrightnessDeck4;
        internal Slider sContrastDeck4;
        internal Button btContrastDeck4;
        internal Slider sGammaDeck4;
        internal Button btGammaDeck4;
        internal Slider sHueDeck4;
        internal Button btHueDeck4;
        internal Slider sSaturationDeck4;
        internal Button btSaturationDeck4;
        internal MyRangeSlider sLumaKeyDeck4;
        internal Button btLumaKeyDeck4;
        internal Label lbChromaKeyColorDeck4;
        internal MyRangeSlider sChromaKeyDeck4;
        internal Button btChromaKeyDeck4;
        internal Slider sRDeck4;
        internal Button btRDeck4;
        internal Slider sGDeck4;
        internal Button btGDeck4;
        internal Slider sBDeck4;
        internal Button btBDeck4;
        internal Slider sAlphaDeck4;
        internal Button btAlphaDeck4;
        internal Slider sMirrorDeck4;
        internal Button btMirrorDeck4;
        internal Slider sCustom1Deck4;
        internal Button btCustom1Deck4;
        internal Slider sCustom2Deck4;
        internal Button btCustom2Deck4;
        internal Slider sCustom3Deck4;
        internal Button btCustom3Deck4;
        internal CheckBox btOverlaySpritesDeck4;
        internal Border imgStrobeSettingDeck4;
        internal ToggleButton pStrobeDeck4;
        internal ComboBox cbStrobeEffectDeck4;
        internal Label lbStrobeColorDeck4;
        internal MyRangeSlider sStrobeEffectSpanDeck4;
        internal Button btStrobeEffectSpanDeck4;
        internal ComboBox cbStrobeTriggerDeck4;
        internal Slider sStrobeSpeedDeck4;
        internal Label lbStrobeSpeedDeck4;
        internal Slider sStrobePulseWidthDeck4;
        internal Button btStrobePulseWidthDeck4;
        internal Button btStrobeOnOffDeck4;
        internal Button btStrobeOnDeck4;
        internal ComboBox cbStrobeRampDeck4;
        internal Border imgAudioSettingDeck4;
        internal ToggleButton pAudioDeck4;
        internal ComboBox cbChannelDeck4;
        internal Slider sBassDeck4;
        internal Button btBassDeck4;
        internal Slider sMidDeck4;
        internal Button btMidDeck4;
        internal Slider sTrebleDeck4;
        internal Button btTrebleDeck4;
        internal ToggleButton pOutputDeck4;
        internal TextBox txtSpoutWidthDeck4;
        internal TextBox txtSpoutHeightDeck4;
        internal ComboBox cbSpoutPreviewDeck4;
        internal Button btTopMostDeck4;
        internal Grid gdProOutputDeck4;
        internal ComboBox cbProjOutputDeck4;
        internal Button btOutputTopMostDeck4;
        internal Label lbNDIOutDeck4;
        internal CheckBox cbNDIOutDeck4;

        /// <summary>
        /// Public, like the deck 2 to 4 borders and the MIDI lists, so it can be reached from
        /// outside the assembly.
        /// </summary>
        public StackPanel lbGeneralSetting;
        internal CheckBox cbShowName;
        internal CheckBox cbLoadPreview;
        internal CheckBox cbCacheEnable;
        internal Button btnClearCache;
        /// <summary>
        /// Five favourite boxes with separate fields rather than an array, so code that handles all
        /// favourites must name each of the five.
        /// </summary>
        internal CheckBox cbFav1;
        internal CheckBox cbFav2;
        internal CheckBox cbFav3;
        internal CheckBox cbFav4;
        internal CheckBox cbFav5;
        /// <summary>
        /// The preview zoom slider pairs with a Label that shows its value, next to a box that
        /// turns zoom animation on or off.
        /// </summary>
        internal Slider sPreviewZoomSize;
        internal Label lbAnimateZoomValue;
        internal CheckBox cbAnimatedZoom;
        internal Slider sAutoChangeMode;
        internal CheckBox cbResyncOnPreset;
        internal CheckBox cbLogHistory;
        internal CheckBox cbAutoSave;
        internal CheckBox cbQueueTopMost;
        internal CheckBox cbQueueMagnet;
        internal CheckBox cbRedBlue3D;
        internal CheckBox cbBpmModulateSpeed;
        /// <summary>
        /// A reference BPM entered as text; it has to be parsed to a number, and a value of zero or
        /// below gives no usable reference for scaling speed.
        /// </summary>
        internal TextBox tbBpmModulateSpeedRef;
        internal Grid dpAudioDevice;
        internal CheckBox cbSpoutSpriteFirst;
        internal CheckBox cbAbletonOn;
        internal Label lbAbleton;
        internal CheckBox cbAbletonMaster;
        /// <summary>
        /// The device list and the input number list are separate combo boxes, so the chosen input
        /// index is only meaningful against the device selected above it.
        /// </summary>
        internal ComboBox cbAudioDevices;
        internal TextBlock tbAudioDeviceInputNum;
        internal ComboBox cbAudioDeviceInputNum;
        internal StackPanel spNdi;
        /// <summary>
        /// NDI options: an enable box, plus text boxes for a specific IP and group name that may be
        /// left empty.
        /// </summary>
        internal CheckBox cbEnableNDI;
        internal TextBox tbSpecificIP;
        internal TextBox tbSpecificGroup;
        internal TabItem tabMidiSettings;
        /// <summary>
        /// The MIDI device and settings lists are public ListBoxes, and the output device is chosen
        /// in a combo box inside its own stack panel.
        /// </summary>
        public ListBox lbMIDIDevices;
        internal StackPanel dpMIDIDeviceOut;
        internal ComboBox cbMidiDevicesOut;
        public ListBox lbMIDISettings;
        /// <summary>
        /// The hard cut threshold Slider pairs with a Label that displays its value.
        /// </summary>
        internal Slider sHardcutThresh;
        internal Label lbMidiThreshold;
        /// <summary>
        /// Despite its name, this is a StackPanel, not a ListBox, so it has no Items or
        /// SelectedItem members.
        /// </summary>
        public StackPanel lbMIDISettings2;
        /// <summary>
        /// Labels for the auto on and off, space, back, delete and FX entries in the MIDI panel;
        /// like the earlier bt labels, they have no Click event.
        /// </summary>
        internal Label lbAutoOn;
        internal Label lbAutoOff;
        internal Label lbSpace;
        internal Label lbBack;
        internal Label lbDelete;
        internal Label lbSpoutSpriteFX0;
        internal Label lbSpriteFX0;
        /// <summary>
        /// Credits and version are TextBlocks, so their displayed strings are set through Text.
        /// </summary>
        internal TextBlock tbCredits;
        internal TextBlock txtVersion;

        #endregion
    }
}
