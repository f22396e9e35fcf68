/*
 * Declares every control of the settings window as an internal field, mostly in rows of four
 * parallel instances, one per deck, and subscribes each one to its event handler in
 * InitializeComponent. InitializeComponent first makes SettingWindow refer to the window itself
 * and attaches the window's key, load and close handlers. It then walks fixed arrays of controls,
 * so one handler serves all four decks and often several kinds of control. Four private helpers
 * bundle the repeated subscription sets for setting panels, sliders and reset buttons. Because
 * handlers are shared, a handler can tell which deck or setting fired only from its sender and
 * event arguments.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using Nest;

namespace MilkDropUI
{
    /// <summary>
    /// Logique d'interaction pour settingWin.xaml
    /// </summary>
    public partial class settingWin : Window
    {
        /// <summary>
        /// Holds this same window. InitializeComponent assigns it before subscribing anything, and
        /// attaches the window-level KeyDown, KeyUp, Closing and Loaded handlers through it.
        /// </summary>
        internal settingWin SettingWindow;
        internal Grid grid = new Grid();
        internal Button bTop = new Button();
        internal TabItem tbDecks = new TabItem();
        /// <summary>
        /// Deck-count slider. Its ValueChanged goes to the same Slider_ValueChanged used by every
        /// deck slider and by sPreviewZoomSize and sAutoChangeMode, so that handler receives each
        /// of them as sender.
        /// </summary>
        internal Slider sNbDecks = new Slider();
        internal Label lbNbDecks = new Label();
        internal Button bLock = new Button();
        internal Label lbOSC = new Label();
        internal ToggleButton plOSC = new ToggleButton();
        /// <summary>
        /// Subscribed to both Click and Checked. Click is raised by user clicks, while Checked is
        /// raised whenever IsChecked turns true, including when it is set from code. Unchecked is
        /// not subscribed, so turning the box off reaches code here only through Click.
        /// </summary>
        internal CheckBox cbOscEnable = new CheckBox();
        internal Label lbOscIP = new Label();
        /// <summary>
        /// GotFocus goes to txtSpoutHeight_GotFocus, the same handler used by the OSC output boxes,
        /// tbBpmModulateSpeedRef and the Spout width boxes. PreviewKeyDown tunnels, so its handler
        /// sees keys before the TextBox consumes them. LostFocus is the other point where an edit
        /// can be picked up.
        /// </summary>
        internal TextBox tbOscPort = new TextBox();
        /// <summary>
        /// Wired like cbOscEnable, with its own Click and Checked handlers and the same gap on
        /// Unchecked.
        /// </summary>
        internal CheckBox cbOscOutputEnable = new CheckBox();
        /// <summary>
        /// Uses the tbOscIp key and focus-loss handlers, while the output port box below has its
        /// own pair. tbOscPath receives no subscriptions here.
        /// </summary>
        internal TextBox tbOscOutputIp = new TextBox();
        internal TextBox tbOscOutputPort = new TextBox();
        internal TextBox tbOscPath = new TextBox();
        internal Label lbOscRange = new Label();
        internal Button bCopy = new Button();
        /// <summary>
        /// All six labels share btSpace_MouseLeftButtonDown, so the sender is the only thing that
        /// separates one of them from another.
        /// </summary>
        internal Label btSpace = new Label(), btBack = new Label(), btDelete = new Label(), btAuto = new Label(), sSpoutFx = new Label(), sSpriteFx = new Label();
        internal ScrollViewer svDecks = new ScrollViewer();
        internal StackPanel spDecks = new StackPanel();

        // Deck panels
        internal Border lbSettingDeck1 = new Border(), lbSettingDeck2 = new Border(), lbSettingDeck3 = new Border(), lbSettingDeck4 = new Border();
        /// <summary>
        /// Each deck toggle uses PreviewMouseLeftButtonDown because a ToggleButton marks the
        /// bubbling MouseLeftButtonDown as handled for its own click logic, and the tunnelling
        /// event arrives first. It goes to the same imgTimeSetting_MouseLeftButtonDown as the
        /// sixteen setting panels, and MouseMove goes to pDeck_MouseMove for all four decks.
        /// </summary>
        internal ToggleButton pDeck1 = new ToggleButton(), pDeck2 = new ToggleButton(), pDeck3 = new ToggleButton(), pDeck4 = new ToggleButton();
        internal Image Handle_Deck1 = new Image(), Handle_Deck2 = new Image(), Handle_Deck3 = new Image(), Handle_Deck4 = new Image();

        // Time settings
        internal Border imgTimeSettingDeck1 = new Border(), imgTimeSettingDeck2 = new Border(), imgTimeSettingDeck3 = new Border(), imgTimeSettingDeck4 = new Border();
        /// <summary>
        /// The time, colour, strobe, audio and output toggles of every deck, twenty in all,
        /// subscribe only Drop, to Slider_Drop.
        /// </summary>
        internal ToggleButton pTimeDeck1 = new ToggleButton(), pTimeDeck2 = new ToggleButton(), pTimeDeck3 = new ToggleButton(), pTimeDeck4 = new ToggleButton();
        /// <summary>
        /// Transit-time sliders are wired inline rather than through a helper. They get
        /// ValueChanged, Drop, TouchDown and MouseMove, but no right-click handler.
        /// </summary>
        internal Slider sTransitTimeDeck1 = new Slider(), sTransitTimeDeck2 = new Slider(), sTransitTimeDeck3 = new Slider(), sTransitTimeDeck4 = new Slider();
        internal TextBlock lbTransitTimeDeck1 = new TextBlock(), lbTransitTimeDeck2 = new TextBlock(), lbTransitTimeDeck3 = new TextBlock(), lbTransitTimeDeck4 = new TextBlock();
        /// <summary>
        /// Target-FPS sliders go through HookMotionSlider with followMouse false, as the wave-mode
        /// sliders do, so they get the right-button-release handler but no MouseMove.
        /// </summary>
        internal Slider sTargetFpsDeck1 = new Slider(), sTargetFpsDeck2 = new Slider(), sTargetFpsDeck3 = new Slider(), sTargetFpsDeck4 = new Slider();
        internal TextBlock lbTargetFpsDeck1 = new TextBlock(), lbTargetFpsDeck2 = new TextBlock(), lbTargetFpsDeck3 = new TextBlock(), lbTargetFpsDeck4 = new TextBlock();
        /// <summary>
        /// Each motion slider from anim speed down to stretch speed goes through HookMotionSlider
        /// with followMouse true. Each also has a matching bt reset button wired by
        /// HookResetButton. The pairing exists by name only, because nothing in the wiring links a
        /// button to its slider.
        /// </summary>
        internal Slider sAnimSpeedDeck1 = new Slider(), sAnimSpeedDeck2 = new Slider(), sAnimSpeedDeck3 = new Slider(), sAnimSpeedDeck4 = new Slider();
        internal Button btAnimSpeedDeck1 = new Button(), btAnimSpeedDeck2 = new Button(), btAnimSpeedDeck3 = new Button(), btAnimSpeedDeck4 = new Button();
        internal Slider sZoomSpeedDeck1 = new Slider(), sZoomSpeedDeck2 = new Slider(), sZoomSpeedDeck3 = new Slider(), sZoomSpeedDeck4 = new Slider();
        internal Button btZoomSpeedDeck1 = new Button(), btZoomSpeedDeck2 = new Button(), btZoomSpeedDeck3 = new Button(), btZoomSpeedDeck4 = new Button();
        internal Slider sRotationSpeedDeck1 = new Slider(), sRotationSpeedDeck2 = new Slider(), sRotationSpeedDeck3 = new Slider(), sRotationSpeedDeck4 = new Slider();
        internal Button btRotationSpeedDeck1 = new Button(), btRotationSpeedDeck2 = new Button(), btRotationSpeedDeck3 = new Button(), btRotationSpeedDeck4 = new Button();
        internal Slider sWrapSpeedDeck1 = new Slider(), sWrapSpeedDeck2 = new Slider(), sWrapSpeedDeck3 = new Slider(), sWrapSpeedDeck4 = new Slider();
        internal Button btWrapSpeedDeck1 = new Button(), btWrapSpeedDeck2 = new Button(), btWrapSpeedDeck3 = new Button(), btWrapSpeedDeck4 = new Button();
        internal Slider sHorizonMotionDeck1 = new Slider(), sHorizonMotionDeck2 = new Slider(), sHorizonMotionDeck3 = new Slider(), sHorizonMotionDeck4 = new Slider();
        internal Button btHorizonMotionDeck1 = new Button(), btHorizonMotionDeck2 = new Button(), btHorizonMotionDeck3 = new Button(), btHorizonMotionDeck4 = new Button();
        internal Slider sVerticalMotionDeck1 = new Slider(), sVerticalMotionDeck2 = new Slider(), sVerticalMotionDeck3 = new Slider(), sVerticalMotionDeck4 = new Slider();
        internal Button btVerticalMotionDeck1 = new Button(), btVerticalMotionDeck2 = new Button(), btVerticalMotionDeck3 = new Button(), btVerticalMotionDeck4 = new Button();
        internal Slider sStretchSpeedDeck1 = new Slider(), sStretchSpeedDeck2 = new Slider(), sStretchSpeedDeck3 = new Slider(), sStretchSpeedDeck4 = new Slider();
        internal Button btStretchSpeedDeck1 = new Button(), btStretchSpeedDeck2 = new Button(), btStretchSpeedDeck3 = new Button(), btStretchSpeedDeck4 = new Button();
        internal Slider sWaveModeDeck1 = new Slider(), sWaveModeDeck2 = new Slider(), sWaveModeDeck3 = new Slider(), sWaveModeDeck4 = new Slider();
        internal Button btWaveModeDeck1 = new Button(), btWaveModeDeck2 = new Button(), btWaveModeDeck3 = new Button(), btWaveModeDeck4 = new Button();

        // Color settings
        internal Border imgColorSettingDeck1 = new Border(), imgColorSettingDeck2 = new Border(), imgColorSettingDeck3 = new Border(), imgColorSettingDeck4 = new Border();
        internal ToggleButton pColorsDeck1 = new ToggleButton(), pColorsDeck2 = new ToggleButton(), pColorsDeck3 = new ToggleButton(), pColorsDeck4 = new ToggleButton();
        /// <summary>
        /// Negative sliders, like the mirror sliders, use HookLevelSlider without MouseMove.
        /// Negative has no reset button, while Mirror does.
        /// </summary>
        internal Slider sNegativeDeck1 = new Slider(), sNegativeDeck2 = new Slider(), sNegativeDeck3 = new Slider(), sNegativeDeck4 = new Slider();
        /// <summary>
        /// Brightness through alpha, the three custom sliders, strobe speed and pulse width, and
        /// the bass, mid and treble sliders all go through HookLevelSlider with MouseMove. They
        /// react to the right button on press, not on release as the motion sliders do.
        /// </summary>
        internal Slider sBrightnessDeck1 = new Slider(), sBrightnessDeck2 = new Slider(), sBrightnessDeck3 = new Slider(), sBrightnessDeck4 = new Slider();
        internal Button btBrightnessDeck1 = new Button(), btBrightnessDeck2 = new Button(), btBrightnessDeck3 = new Button(), btBrightnessDeck4 = new Button();
        internal Slider sContrastDeck1 = new Slider(), sContrastDeck2 = new Slider(), sContrastDeck3 = new Slider(), sContrastDeck4 = new Slider();
        internal Button btContrastDeck1 = new Button(), btContrastDeck2 = new Button(), btContrastDeck3 = new Button(), btContrastDeck4 = new Button();
        internal Slider sGammaDeck1 = new Slider(), sGammaDeck2 = new Slider(), sGammaDeck3 = new Slider(), sGammaDeck4 = new Slider();
        internal Button btGammaDeck1 = new Button(), btGammaDeck2 = new Button(), btGammaDeck3 = new Button(), btGammaDeck4 = new Button();
        internal Slider sHueDeck1 = new Slider(), sHueDeck2 = new Slider(), sHueDeck3 = new Slider(), sHueDeck4 = new Slider();
        internal Button btHueDeck1 = new Button(), btHueDeck2 = new Button(), btHueDeck3 = new Button(), btHueDeck4 = new Button();
        internal Slider sSaturationDeck1 = new Slider(), sSaturationDeck2 = new Slider(), sSaturationDeck3 = new Slider(), sSaturationDeck4 = new Slider();
        internal Button btSaturationDeck1 = new Button(), btSaturationDeck2 = new Button(), btSaturationDeck3 = new Button(), btSaturationDeck4 = new Button();
        /// <summary>
        /// Luma-key and chroma-key range sliders share the sLumaKey range handlers, which tell them
        /// apart by name; the strobe-span ones have their own. A right-click resets each one.
        /// </summary>
        internal MyRangeSlider sLumaKeyDeck1 = new MyRangeSlider(), sLumaKeyDeck2 = new MyRangeSlider(), sLumaKeyDeck3 = new MyRangeSlider(), sLumaKeyDeck4 = new MyRangeSlider();
        internal Button btLumaKeyDeck1 = new Button(), btLumaKeyDeck2 = new Button(), btLumaKeyDeck3 = new Button(), btLumaKeyDeck4 = new Button();
        /// <summary>
        /// Chroma-key colour labels share lbStrobeColor_MouseLeftButtonDown with the strobe colour
        /// labels, so eight labels feed one handler.
        /// </summary>
        internal Label lbChromaKeyColorDeck1 = new Label(), lbChromaKeyColorDeck2 = new Label(), lbChromaKeyColorDeck3 = new Label(), lbChromaKeyColorDeck4 = new Label();
        internal MyRangeSlider sChromaKeyDeck1 = new MyRangeSlider(), sChromaKeyDeck2 = new MyRangeSlider(), sChromaKeyDeck3 = new MyRangeSlider(), sChromaKeyDeck4 = new MyRangeSlider();
        internal Button btChromaKeyDeck1 = new Button(), btChromaKeyDeck2 = new Button(), btChromaKeyDeck3 = new Button(), btChromaKeyDeck4 = new Button();
        internal Slider sRDeck1 = new Slider(), sRDeck2 = new Slider(), sRDeck3 = new Slider(), sRDeck4 = new Slider();
        internal Button btRDeck1 = new Button(), btRDeck2 = new Button(), btRDeck3 = new Button(), btRDeck4 = new Button();
        internal Slider sGDeck1 = new Slider(), sGDeck2 = new Slider(), sGDeck3 = new Slider(), sGDeck4 = new Slider();
        internal Button btGDeck1 = new Button(), btGDeck2 = new Button(), btGDeck3 = new Button(), btGDeck4 = new Button();
        internal Slider sBDeck1 = new Slider(), sBDeck2 = new Slider(), sBDeck3 = new Slider(), sBDeck4 = new Slider();
        internal Button btBDeck1 = new Button(), btBDeck2 = new Button(), btBDeck3 = new Button(), btBDeck4 = new Button();
        internal Slider sAlphaDeck1 = new Slider(), sAlphaDeck2 = new Slider(), sAlphaDeck3 = new Slider(), sAlphaDeck4 = new Slider();
        internal Button btAlphaDeck1 = new Button(), btAlphaDeck2 = new Button(), btAlphaDeck3 = new Button(), btAlphaDeck4 = new Button();
        internal Slider sMirrorDeck1 = new Slider(), sMirrorDeck2 = new Slider(), sMirrorDeck3 = new Slider(), sMirrorDeck4 = new Slider();
        internal Button btMirrorDeck1 = new Button(), btMirrorDeck2 = new Button(), btMirrorDeck3 = new Button(), btMirrorDeck4 = new Button();
        internal Slider sCustom1Deck1 = new Slider(), sCustom1Deck2 = new Slider(), sCustom1Deck3 = new Slider(), sCustom1Deck4 = new Slider();
        internal Button btCustom1Deck1 = new Button(), btCustom1Deck2 = new Button(), btCustom1Deck3 = new Button(), btCustom1Deck4 = new Button();
        internal Slider sCustom2Deck1 = new Slider(), sCustom2Deck2 = new Slider(), sCustom2Deck3 = new Slider(), sCustom2Deck4 = new Slider();
        internal Button btCustom2Deck1 = new Button(), btCustom2Deck2 = new Button(), btCustom2Deck3 = new Button(), btCustom2Deck4 = new Button();
        internal Slider sCustom3Deck1 = new Slider(), sCustom3Deck2 = new Slider(), sCustom3Deck3 = new Slider(), sCustom3Deck4 = new Slider();
        internal Button btCustom3Deck1 = new Button(), btCustom3Deck2 = new Button(), btCustom3Deck3 = new Button(), btCustom3Deck4 = new Button();
        /// <summary>
        /// These checkboxes take drops through ResetButton_Drop, the same handler the reset buttons
        /// use.
        /// </summary>
        internal CheckBox btOverlaySpritesDeck1 = new CheckBox(), btOverlaySpritesDeck2 = new CheckBox(), btOverlaySpritesDeck3 = new CheckBox(), btOverlaySpritesDeck4 = new CheckBox();

        // Strobe settings
        internal Border imgStrobeSettingDeck1 = new Border(), imgStrobeSettingDeck2 = new Border(), imgStrobeSettingDeck3 = new Border(), imgStrobeSettingDeck4 = new Border();
        internal ToggleButton pStrobeDeck1 = new ToggleButton(), pStrobeDeck2 = new ToggleButton(), pStrobeDeck3 = new ToggleButton(), pStrobeDeck4 = new ToggleButton();
        /// <summary>
        /// The effect, trigger and ramp combo boxes each have one SelectionChanged handler per
        /// kind, shared by all four decks.
        /// </summary>
        internal ComboBox cbStrobeEffectDeck1 = new ComboBox(), cbStrobeEffectDeck2 = new ComboBox(), cbStrobeEffectDeck3 = new ComboBox(), cbStrobeEffectDeck4 = new ComboBox();
        internal Label lbStrobeColorDeck1 = new Label(), lbStrobeColorDeck2 = new Label(), lbStrobeColorDeck3 = new Label(), lbStrobeColorDeck4 = new Label();
        internal MyRangeSlider sStrobeEffectSpanDeck1 = new MyRangeSlider(), sStrobeEffectSpanDeck2 = new MyRangeSlider(), sStrobeEffectSpanDeck3 = new MyRangeSlider(), sStrobeEffectSpanDeck4 = new MyRangeSlider();
        internal Button btStrobeEffectSpanDeck1 = new Button(), btStrobeEffectSpanDeck2 = new Button(), btStrobeEffectSpanDeck3 = new Button(), btStrobeEffectSpanDeck4 = new Button();
        internal ComboBox cbStrobeTriggerDeck1 = new ComboBox(), cbStrobeTriggerDeck2 = new ComboBox(), cbStrobeTriggerDeck3 = new ComboBox(), cbStrobeTriggerDeck4 = new ComboBox();
        internal Slider sStrobeSpeedDeck1 = new Slider(), sStrobeSpeedDeck2 = new Slider(), sStrobeSpeedDeck3 = new Slider(), sStrobeSpeedDeck4 = new Slider();
        internal Label lbStrobeSpeedDeck1 = new Label(), lbStrobeSpeedDeck2 = new Label(), lbStrobeSpeedDeck3 = new Label(), lbStrobeSpeedDeck4 = new Label();
        internal Slider sStrobePulseWidthDeck1 = new Slider(), sStrobePulseWidthDeck2 = new Slider(), sStrobePulseWidthDeck3 = new Slider(), sStrobePulseWidthDeck4 = new Slider();
        internal Button btStrobePulseWidthDeck1 = new Button(), btStrobePulseWidthDeck2 = new Button(), btStrobePulseWidthDeck3 = new Button(), btStrobePulseWidthDeck4 = new Button();
        /// <summary>
        /// On/off buttons subscribe only the press, through PreviewMouseLeftButtonDown and
        /// PreviewTouchDown. The Preview events are needed because Button handles the bubbling
        /// mouse-down itself.
        /// </summary>
        internal Button btStrobeOnOffDeck1 = new Button(), btStrobeOnOffDeck2 = new Button(), btStrobeOnOffDeck3 = new Button(), btStrobeOnOffDeck4 = new Button();
        /// <summary>
        /// Trigger buttons subscribe both press and release, for mouse and for touch, so their
        /// handlers get one event when a press starts and another when it ends.
        /// </summary>
        internal Button btStrobeOnDeck1 = new Button(), btStrobeOnDeck2 = new Button(), btStrobeOnDeck3 = new Button(), btStrobeOnDeck4 = new Button();
        internal ComboBox cbStrobeRampDeck1 = new ComboBox(), cbStrobeRampDeck2 = new ComboBox(), cbStrobeRampDeck3 = new ComboBox(), cbStrobeRampDeck4 = new ComboBox();

        // Audio settings
        internal Border imgAudioSettingDeck1 = new Border(), imgAudioSettingDeck2 = new Border(), imgAudioSettingDeck3 = new Border(), imgAudioSettingDeck4 = new Border();
        internal ToggleButton pAudioDeck1 = new ToggleButton(), pAudioDeck2 = new ToggleButton(), pAudioDeck3 = new ToggleButton(), pAudioDeck4 = new ToggleButton();
        /// <summary>
        /// Link checkboxes exist for decks 2 to 4 only. Click is subscribed rather than Checked, so
        /// cbLink_Click runs on every user click, whether the box ends up checked or cleared.
        /// </summary>
        internal CheckBox cbLink2 = new CheckBox(), cbLink3 = new CheckBox(), cbLink4 = new CheckBox();
        /// <summary>
        /// All four channel combos share cbChannel_SelectionChanged.
        /// </summary>
        internal ComboBox cbChannelDeck1 = new ComboBox(), cbChannelDeck2 = new ComboBox(), cbChannelDeck3 = new ComboBox(), cbChannelDeck4 = new ComboBox();
        internal Slider sBassDeck1 = new Slider(), sBassDeck2 = new Slider(), sBassDeck3 = new Slider(), sBassDeck4 = new Slider();
        internal Button btBassDeck1 = new Button(), btBassDeck2 = new Button(), btBassDeck3 = new Button(), btBassDeck4 = new Button();
        internal Slider sMidDeck1 = new Slider(), sMidDeck2 = new Slider(), sMidDeck3 = new Slider(), sMidDeck4 = new Slider();
        internal Button btMidDeck1 = new Button(), btMidDeck2 = new Button(), btMidDeck3 = new Button(), btMidDeck4 = new Button();
        internal Slider sTrebleDeck1 = new Slider(), sTrebleDeck2 = new Slider(), sTrebleDeck3 = new Slider(), sTrebleDeck4 = new Slider();
        internal Button btTrebleDeck1 = new Button(), btTrebleDeck2 = new Button(), btTrebleDeck3 = new Button(), btTrebleDeck4 = new Button();

        // Output settings
        internal ToggleButton pOutputDeck1 = new ToggleButton(), pOutputDeck2 = new ToggleButton(), pOutputDeck3 = new ToggleButton(), pOutputDeck4 = new ToggleButton();
        /// <summary>
        /// Width and height boxes both send LostFocus to txtSpoutRes_SelectionChanged and share
        /// txtSpoutWidth_PreviewKeyDown. For GotFocus, the width boxes use txtSpoutHeight_GotFocus
        /// and the height boxes use txtSpoutWidth_GotFocus.
        /// </summary>
        internal TextBox txtSpoutWidthDeck1 = new TextBox(), txtSpoutWidthDeck2 = new TextBox(), txtSpoutWidthDeck3 = new TextBox(), txtSpoutWidthDeck4 = new TextBox();
        internal TextBox txtSpoutHeightDeck1 = new TextBox(), txtSpoutHeightDeck2 = new TextBox(), txtSpoutHeightDeck3 = new TextBox(), txtSpoutHeightDeck4 = new TextBox();
        /// <summary>
        /// Preview combos go to the general ComboBox_SelectionChanged handler.
        /// </summary>
        internal ComboBox cbSpoutPreviewDeck1 = new ComboBox(), cbSpoutPreviewDeck2 = new ComboBox(), cbSpoutPreviewDeck3 = new ComboBox(), cbSpoutPreviewDeck4 = new ComboBox();
        /// <summary>
        /// These buttons use bDeckTop_Click, while the btOutputTopMost buttons below use
        /// bOutputTop_Click, so the two sets run separate handlers.
        /// </summary>
        internal Button btTopMostDeck1 = new Button(), btTopMostDeck2 = new Button(), btTopMostDeck3 = new Button(), btTopMostDeck4 = new Button();
        internal Grid gdProOutputDeck1 = new Grid(), gdProOutputDeck2 = new Grid(), gdProOutputDeck3 = new Grid(), gdProOutputDeck4 = new Grid();
        internal ComboBox cbProjOutputDeck1 = new ComboBox(), cbProjOutputDeck2 = new ComboBox(), cbProjOutputDeck3 = new ComboBox(), cbProjOutputDeck4 = new ComboBox();
        internal Button btOutputTopMostDeck1 = new Button(), btOutputTopMostDeck2 = new Button(), btOutputTopMostDeck3 = new Button(), btOutputTopMostDeck4 = new Button();
        internal Label lbNDIOutDeck1 = new Label(), lbNDIOutDeck2 = new Label(), lbNDIOutDeck3 = new Label(), lbNDIOutDeck4 = new Label();
        /// <summary>
        /// NDI output checkboxes share cbNDIOut_Click, subscribed on Click only.
        /// </summary>
        internal CheckBox cbNDIOutDeck1 = new CheckBox(), cbNDIOutDeck2 = new CheckBox(), cbNDIOutDeck3 = new CheckBox(), cbNDIOutDeck4 = new CheckBox();

        // General settings
        internal StackPanel lbGeneralSetting = new StackPanel();
        internal CheckBox cbShowName = new CheckBox();
        internal CheckBox cbLoadPreview = new CheckBox();
        internal CheckBox cbCacheEnable = new CheckBox();
        internal Button btnClearCache = new Button();
        internal CheckBox cbFav1 = new CheckBox(), cbFav2 = new CheckBox(), cbFav3 = new CheckBox(), cbFav4 = new CheckBox(), cbFav5 = new CheckBox();
        internal Slider sPreviewZoomSize = new Slider();
        internal Label lbAnimateZoomValue = new Label();
        internal CheckBox cbAnimatedZoom = new CheckBox();
        internal Slider sAutoChangeMode = new Slider();
        internal CheckBox cbResyncOnPreset = new CheckBox();
        internal CheckBox cbLogHistory = new CheckBox();
        internal CheckBox cbAutoSave = new CheckBox();
        internal CheckBox cbQueueTopMost = new CheckBox();
        internal CheckBox cbQueueMagnet = new CheckBox();
        /// <summary>
        /// cbRedBlue3D and cbSpoutSpriteFirst share cbRedBlue3D_Click, and cbAbletonOn and
        /// cbAbletonMaster share btnAbletonOn_Click. Each of those handlers therefore sees two
        /// different checkboxes as sender.
        /// </summary>
        internal CheckBox cbRedBlue3D = new CheckBox();
        internal CheckBox cbBpmModulateSpeed = new CheckBox();
        /// <summary>
        /// Wired like tbOscPort: it uses the shared GotFocus handler plus its own PreviewKeyDown
        /// and LostFocus handlers.
        /// </summary>
        internal TextBox tbBpmModulateSpeedRef = new TextBox();
        internal Grid dpAudioDevice = new Grid();
        internal CheckBox cbSpoutSpriteFirst = new CheckBox();
        internal CheckBox cbAbletonOn = new CheckBox();
        internal Label lbAbleton = new Label();
        internal CheckBox cbAbletonMaster = new CheckBox();
        /// <summary>
        /// The device combo and the input-number combo each have their own SelectionChanged
        /// handler.
        /// </summary>
        internal ComboBox cbAudioDevices = new ComboBox();
        internal TextBlock tbAudioDeviceInputNum = new TextBlock();
        internal ComboBox cbAudioDeviceInputNum = new ComboBox();
        internal StackPanel spNdi = new StackPanel();
        internal CheckBox cbEnableNDI = new CheckBox();
        /// <summary>
        /// The specific IP and group boxes subscribe only LostFocus, so no key handler of theirs is
        /// wired here.
        /// </summary>
        internal TextBox tbSpecificIP = new TextBox();
        internal TextBox tbSpecificGroup = new TextBox();

        // MIDI settings
        internal TabItem tabMidiSettings = new TabItem();
        /// <summary>
        /// The MIDI device list subscribes only TouchDown, to the Slider_TouchDown handler it
        /// shares with the sliders and setting panels.
        /// </summary>
        internal ListBox lbMIDIDevices = new ListBox();
        internal StackPanel dpMIDIDeviceOut = new StackPanel();
        internal ComboBox cbMidiDevicesOut = new ComboBox();
        internal ListBox lbMIDISettings = new ListBox();
        /// <summary>
        /// Uses its own slHardcutThresh_ValueChanged instead of the shared Slider_ValueChanged.
        /// </summary>
        internal Slider sHardcutThresh = new Slider();
        internal Label lbMidiThreshold = new Label();
        internal StackPanel lbMIDISettings2 = new StackPanel();
        /// <summary>
        /// These seven labels subscribe only Drop, to Slider_Drop.
        /// </summary>
        internal Label lbAutoOn = new Label(), lbAutoOff = new Label(), lbSpace = new Label(), lbBack = new Label(), lbDelete = new Label(), lbSpoutSpriteFX0 = new Label(), lbSpriteFX0 = new Label();

        // About
        internal TextBlock tbCredits = new TextBlock();
        internal TextBlock txtVersion = new TextBlock();

        /// <summary>
        /// Field initializers run before any constructor body, so every control already exists when
        /// this method subscribes to it. It only adds handlers with +=, so a second call would
        /// subscribe each one again and it would then run twice per event.
        /// </summary>
        private void InitializeComponent()
        {
            SettingWindow = this;
            // every Drop handler below needs drops allowed; children inherit it
            SettingWindow.AllowDrop = true;
            SettingWindow.KeyDown += SettingWindow_KeyDown;
            SettingWindow.Closing += SettingWindow_Closing;
            SettingWindow.Loaded += SettingWindow_Loaded;
            SettingWindow.KeyUp += SettingWindow_KeyUp;

            titleText = new TextBlock();
            titleText.MouseLeftButtonDown += TextBlock_MouseLeftButtonDown;

            bTop.Click += btnTop_Click;
            sNbDecks.ValueChanged += Slider_ValueChanged;
            sNbDecks.TouchDown += Slider_TouchDown;
            bLock.Click += btnLock_Click;

            // OSC
            cbOscEnable.Click += cbOscEnable_Click;
            cbOscEnable.Checked += cbOscEnable_Checked;
            tbOscPort.GotFocus += txtSpoutHeight_GotFocus;
            tbOscPort.PreviewKeyDown += tbOscPort_PreviewKeyDown;
            tbOscPort.LostFocus += tbOscPort_LostFocus;
            cbOscOutputEnable.Click += cbOscOutputEnable_Click;
            cbOscOutputEnable.Checked += cbOscOutputEnable_Checked;
            tbOscOutputIp.GotFocus += txtSpoutHeight_GotFocus;
            tbOscOutputIp.PreviewKeyDown += tbOscIp_PreviewKeyDown;
            tbOscOutputIp.LostFocus += tbOscIp_LostFocus;
            tbOscOutputPort.GotFocus += txtSpoutHeight_GotFocus;
            tbOscOutputPort.LostFocus += tbOscOutputPort_LostFocus;
            tbOscOutputPort.PreviewKeyDown += tbOscOutputPort_PreviewKeyDown;
            bCopy.Click += btCopy_Click;
            foreach (Label keyLabel in new[] { btSpace, btBack, btDelete, btAuto, sSpoutFx, sSpriteFx })
                keyLabel.MouseLeftButtonDown += btSpace_MouseLeftButtonDown;

            // Decks
            foreach (ToggleButton deckToggle in new[] { pDeck1, pDeck2, pDeck3, pDeck4 })
            {
                deckToggle.MouseMove += pDeck_MouseMove;
                deckToggle.PreviewMouseLeftButtonDown += imgTimeSetting_MouseLeftButtonDown;
            }
            for (int i = 0; i < 4; i++)
            {
                Hyperlink hotKeyLink = new Hyperlink();
                hotKeyLink.RequestNavigate += HotKey_RequestNavigate;
                hotKeyLinks.Add(hotKeyLink);
            }

            foreach (Border settingPanel in new[] {
                imgTimeSettingDeck1, imgTimeSettingDeck2, imgTimeSettingDeck3, imgTimeSettingDeck4,
                imgColorSettingDeck1, imgColorSettingDeck2, imgColorSettingDeck3, imgColorSettingDeck4,
                imgStrobeSettingDeck1, imgStrobeSettingDeck2, imgStrobeSettingDeck3, imgStrobeSettingDeck4,
                imgAudioSettingDeck1, imgAudioSettingDeck2, imgAudioSettingDeck3, imgAudioSettingDeck4 })
                HookSettingPanel(settingPanel);

            foreach (ToggleButton panelToggle in new[] {
                pTimeDeck1, pTimeDeck2, pTimeDeck3, pTimeDeck4,
                pColorsDeck1, pColorsDeck2, pColorsDeck3, pColorsDeck4,
                pStrobeDeck1, pStrobeDeck2, pStrobeDeck3, pStrobeDeck4,
                pAudioDeck1, pAudioDeck2, pAudioDeck3, pAudioDeck4,
                pOutputDeck1, pOutputDeck2, pOutputDeck3, pOutputDeck4 })
                panelToggle.Drop += Slider_Drop;

            foreach (Slider transitSlider in new[] { sTransitTimeDeck1, sTransitTimeDeck2, sTransitTimeDeck3, sTransitTimeDeck4 })
            {
                transitSlider.ValueChanged += Slider_ValueChanged;
                transitSlider.Drop += Slider_Drop;
                transitSlider.TouchDown += Slider_TouchDown;
                transitSlider.MouseMove += Slider_OnMouseMove;
            }

            foreach (Slider slider in new[] {
                sTargetFpsDeck1, sTargetFpsDeck2, sTargetFpsDeck3, sTargetFpsDeck4,
                sWaveModeDeck1, sWaveModeDeck2, sWaveModeDeck3, sWaveModeDeck4 })
                HookMotionSlider(slider, false);

            foreach (Slider slider in new[] {
                sAnimSpeedDeck1, sAnimSpeedDeck2, sAnimSpeedDeck3, sAnimSpeedDeck4,
                sZoomSpeedDeck1, sZoomSpeedDeck2, sZoomSpeedDeck3, sZoomSpeedDeck4,
                sRotationSpeedDeck1, sRotationSpeedDeck2, sRotationSpeedDeck3, sRotationSpeedDeck4,
                sWrapSpeedDeck1, sWrapSpeedDeck2, sWrapSpeedDeck3, sWrapSpeedDeck4,
                sHorizonMotionDeck1, sHorizonMotionDeck2, sHorizonMotionDeck3, sHorizonMotionDeck4,
                sVerticalMotionDeck1, sVerticalMotionDeck2, sVerticalMotionDeck3, sVerticalMotionDeck4,
                sStretchSpeedDeck1, sStretchSpeedDeck2, sStretchSpeedDeck3, sStretchSpeedDeck4 })
                HookMotionSlider(slider, true);

            foreach (Slider slider in new[] {
                sNegativeDeck1, sNegativeDeck2, sNegativeDeck3, sNegativeDeck4,
                sMirrorDeck1, sMirrorDeck2, sMirrorDeck3, sMirrorDeck4 })
                HookLevelSlider(slider, false);

            foreach (Slider slider in new[] {
                sBrightnessDeck1, sBrightnessDeck2, sBrightnessDeck3, sBrightnessDeck4,
                sContrastDeck1, sContrastDeck2, sContrastDeck3, sContrastDeck4,
                sGammaDeck1, sGammaDeck2, sGammaDeck3, sGammaDeck4,
                sHueDeck1, sHueDeck2, sHueDeck3, sHueDeck4,
                sSaturationDeck1, sSaturationDeck2, sSaturationDeck3, sSaturationDeck4,
                sRDeck1, sRDeck2, sRDeck3, sRDeck4,
                sGDeck1, sGDeck2, sGDeck3, sGDeck4,
                sBDeck1, sBDeck2, sBDeck3, sBDeck4,
                sAlphaDeck1, sAlphaDeck2, sAlphaDeck3, sAlphaDeck4,
                sCustom1Deck1, sCustom1Deck2, sCustom1Deck3, sCustom1Deck4,
                sCustom2Deck1, sCustom2Deck2, sCustom2Deck3, sCustom2Deck4,
                sCustom3Deck1, sCustom3Deck2, sCustom3Deck3, sCustom3Deck4,
                sStrobeSpeedDeck1, sStrobeSpeedDeck2, sStrobeSpeedDeck3, sStrobeSpeedDeck4,
                sStrobePulseWidthDeck1, sStrobePulseWidthDeck2, sStrobePulseWidthDeck3, sStrobePulseWidthDeck4,
                sBassDeck1, sBassDeck2, sBassDeck3, sBassDeck4,
                sMidDeck1, sMidDeck2, sMidDeck3, sMidDeck4,
                sTrebleDeck1, sTrebleDeck2, sTrebleDeck3, sTrebleDeck4 })
                HookLevelSlider(slider, true);

            foreach (Button resetButton in new[] {
                btAnimSpeedDeck1, btAnimSpeedDeck2, btAnimSpeedDeck3, btAnimSpeedDeck4,
                btZoomSpeedDeck1, btZoomSpeedDeck2, btZoomSpeedDeck3, btZoomSpeedDeck4,
                btRotationSpeedDeck1, btRotationSpeedDeck2, btRotationSpeedDeck3, btRotationSpeedDeck4,
                btWrapSpeedDeck1, btWrapSpeedDeck2, btWrapSpeedDeck3, btWrapSpeedDeck4,
                btHorizonMotionDeck1, btHorizonMotionDeck2, btHorizonMotionDeck3, btHorizonMotionDeck4,
                btVerticalMotionDeck1, btVerticalMotionDeck2, btVerticalMotionDeck3, btVerticalMotionDeck4,
                btStretchSpeedDeck1, btStretchSpeedDeck2, btStretchSpeedDeck3, btStretchSpeedDeck4,
                btWaveModeDeck1, btWaveModeDeck2, btWaveModeDeck3, btWaveModeDeck4,
                btBrightnessDeck1, btBrightnessDeck2, btBrightnessDeck3, btBrightnessDeck4,
                btContrastDeck1, btContrastDeck2, btContrastDeck3, btContrastDeck4,
                btGammaDeck1, btGammaDeck2, btGammaDeck3, btGammaDeck4,
                btHueDeck1, btHueDeck2, btHueDeck3, btHueDeck4,
                btSaturationDeck1, btSaturationDeck2, btSaturationDeck3, btSaturationDeck4,
                btLumaKeyDeck1, btLumaKeyDeck2, btLumaKeyDeck3, btLumaKeyDeck4,
                btChromaKeyDeck1, btChromaKeyDeck2, btChromaKeyDeck3, btChromaKeyDeck4,
                btRDeck1, btRDeck2, btRDeck3, btRDeck4,
                btGDeck1, btGDeck2, btGDeck3, btGDeck4,
                btBDeck1, btBDeck2, btBDeck3, btBDeck4,
                btAlphaDeck1, btAlphaDeck2, btAlphaDeck3, btAlphaDeck4,
                btMirrorDeck1, btMirrorDeck2, btMirrorDeck3, btMirrorDeck4,
                btCustom1Deck1, btCustom1Deck2, btCustom1Deck3, btCustom1Deck4,
                btCustom2Deck1, btCustom2Deck2, btCustom2Deck3, btCustom2Deck4,
                btCustom3Deck1, btCustom3Deck2, btCustom3Deck3, btCustom3Deck4,
                btStrobeEffectSpanDeck1, btStrobeEffectSpanDeck2, btStrobeEffectSpanDeck3, btStrobeEffectSpanDeck4,
                btStrobePulseWidthDeck1, btStrobePulseWidthDeck2, btStrobePulseWidthDeck3, btStrobePulseWidthDeck4,
                btBassDeck1, btBassDeck2, btBassDeck3, btBassDeck4,
                btMidDeck1, btMidDeck2, btMidDeck3, btMidDeck4,
                btTrebleDeck1, btTrebleDeck2, btTrebleDeck3, btTrebleDeck4 })
                HookResetButton(resetButton);

            foreach (Label colorLabel in new[] {
                lbChromaKeyColorDeck1, lbChromaKeyColorDeck2, lbChromaKeyColorDeck3, lbChromaKeyColorDeck4,
                lbStrobeColorDeck1, lbStrobeColorDeck2, lbStrobeColorDeck3, lbStrobeColorDeck4 })
                colorLabel.MouseLeftButtonDown += lbStrobeColor_MouseLeftButtonDown;

            foreach (CheckBox overlayBox in new[] { btOverlaySpritesDeck1, btOverlaySpritesDeck2, btOverlaySpritesDeck3, btOverlaySpritesDeck4 })
            {
                overlayBox.Click += btOverlaySprites_Click;
                overlayBox.Drop += ResetButton_Drop;
            }
            foreach (MyRangeSlider rangeSlider in new[] {
                sLumaKeyDeck1, sLumaKeyDeck2, sLumaKeyDeck3, sLumaKeyDeck4,
                sChromaKeyDeck1, sChromaKeyDeck2, sChromaKeyDeck3, sChromaKeyDeck4 })
            {
                rangeSlider.RangeMinEvent += sLumaKey_RangeMinEvent;
                rangeSlider.RangeMaxEvent += sLumaKey_RangeMaxEvent;
                rangeSlider.MouseRightButtonDown += RangeSlider_RightClick;
                rangeSlider.Drop += Slider_Drop;
            }
            foreach (MyRangeSlider spanSlider in new[] { sStrobeEffectSpanDeck1, sStrobeEffectSpanDeck2, sStrobeEffectSpanDeck3, sStrobeEffectSpanDeck4 })
            {
                spanSlider.RangeMinEvent += sStrobeEffectSpan_RangeMinEvent;
                spanSlider.RangeMaxEvent += sStrobeEffectSpan_RangeMaxEvent;
                spanSlider.MouseRightButtonDown += RangeSlider_RightClick;
                spanSlider.Drop += Slider_Drop;
            }

            foreach (ComboBox effectBox in new[] { cbStrobeEffectDeck1, cbStrobeEffectDeck2, cbStrobeEffectDeck3, cbStrobeEffectDeck4 })
                effectBox.SelectionChanged += cbStrobeEffect_SelectionChanged;
            foreach (ComboBox triggerBox in new[] { cbStrobeTriggerDeck1, cbStrobeTriggerDeck2, cbStrobeTriggerDeck3, cbStrobeTriggerDeck4 })
                triggerBox.SelectionChanged += cbStrobeTrigger_SelectionChanged;
            foreach (ComboBox rampBox in new[] { cbStrobeRampDeck1, cbStrobeRampDeck2, cbStrobeRampDeck3, cbStrobeRampDeck4 })
                rampBox.SelectionChanged += cbStrobeRamp_SelectionChanged;

            foreach (Button onOffButton in new[] { btStrobeOnOffDeck1, btStrobeOnOffDeck2, btStrobeOnOffDeck3, btStrobeOnOffDeck4 })
            {
                onOffButton.Drop += Slider_Drop;
                onOffButton.PreviewMouseLeftButtonDown += btStrobeOnOff_PreviewMouseLeftButtonDown;
                onOffButton.PreviewTouchDown += btStrobeOnOff_PreviewTouchDown;
            }
            foreach (Button triggerButton in new[] { btStrobeOnDeck1, btStrobeOnDeck2, btStrobeOnDeck3, btStrobeOnDeck4 })
            {
                triggerButton.Drop += Slider_Drop;
                triggerButton.PreviewMouseLeftButtonDown += btStrobeTrigger_PreviewMouseLeftButtonDown;
                triggerButton.PreviewMouseLeftButtonUp += btStrobeTrigger_PreviewMouseLeftButtonUp;
                triggerButton.PreviewTouchDown += btStrobeTrigger_PreviewTouchDown;
                triggerButton.PreviewTouchUp += btStrobeTrigger_PreviewTouchUp;
            }

            foreach (CheckBox linkBox in new[] { cbLink2, cbLink3, cbLink4 })
                linkBox.Click += cbLink_Click;
            foreach (ComboBox channelBox in new[] { cbChannelDeck1, cbChannelDeck2, cbChannelDeck3, cbChannelDeck4 })
                channelBox.SelectionChanged += cbChannel_SelectionChanged;

            foreach (TextBox widthBox in new[] { txtSpoutWidthDeck1, txtSpoutWidthDeck2, txtSpoutWidthDeck3, txtSpoutWidthDeck4 })
            {
                widthBox.LostFocus += txtSpoutRes_SelectionChanged;
                widthBox.GotFocus += txtSpoutHeight_GotFocus;
                widthBox.PreviewKeyDown += txtSpoutWidth_PreviewKeyDown;
            }
            foreach (TextBox heightBox in new[] { txtSpoutHeightDeck1, txtSpoutHeightDeck2, txtSpoutHeightDeck3, txtSpoutHeightDeck4 })
            {
                heightBox.LostFocus += txtSpoutRes_SelectionChanged;
                heightBox.GotFocus += txtSpoutWidth_GotFocus;
                heightBox.PreviewKeyDown += txtSpoutWidth_PreviewKeyDown;
            }
            foreach (ComboBox previewBox in new[] { cbSpoutPreviewDeck1, cbSpoutPreviewDeck2, cbSpoutPreviewDeck3, cbSpoutPreviewDeck4 })
                previewBox.SelectionChanged += ComboBox_SelectionChanged;
            foreach (Button topMostButton in new[] { btTopMostDeck1, btTopMostDeck2, btTopMostDeck3, btTopMostDeck4 })
                topMostButton.Click += bDeckTop_Click;
            foreach (ComboBox projBox in new[] { cbProjOutputDeck1, cbProjOutputDeck2, cbProjOutputDeck3, cbProjOutputDeck4 })
                projBox.SelectionChanged += cbProjOutput_SelectionChanged;
            foreach (Button outputTopButton in new[] { btOutputTopMostDeck1, btOutputTopMostDeck2, btOutputTopMostDeck3, btOutputTopMostDeck4 })
                outputTopButton.Click += bOutputTop_Click;
            foreach (CheckBox ndiBox in new[] { cbNDIOutDeck1, cbNDIOutDeck2, cbNDIOutDeck3, cbNDIOutDeck4 })
                ndiBox.Click += cbNDIOut_Click;

            // General settings
            updatePreviewLink = new Hyperlink();
            updatePreviewLink.RequestNavigate += Hyperlink_UpdatePreview;
            btnClearCache.Click += btnClearCache_Click;
            updateFavoriteLink = new Hyperlink();
            updateFavoriteLink.RequestNavigate += Hyperlink_UpdateFavorite;
            sPreviewZoomSize.ValueChanged += Slider_ValueChanged;
            zoomLabel = new Label();
            zoomLabel.PreviewMouseLeftButtonDown += MinLabel_PreviewMouseLeftButtonDown;
            sAutoChangeMode.ValueChanged += Slider_ValueChanged;
            autoChangeLabel = new Label();
            autoChangeLabel.PreviewMouseLeftButtonDown += MaxLabel_PreviewMouseLeftButtonDown;
            cbRedBlue3D.Click += cbRedBlue3D_Click;
            tbBpmModulateSpeedRef.GotFocus += txtSpoutHeight_GotFocus;
            tbBpmModulateSpeedRef.PreviewKeyDown += tbBpmModulateSpeedRef_PreviewKeyDown;
            tbBpmModulateSpeedRef.LostFocus += tbBpmModulateSpeedRef_LostFocus;
            bpmLabel = new Label();
            bpmLabel.PreviewMouseLeftButtonDown += MaxLabel_PreviewMouseLeftButtonDown;
            cbSpoutSpriteFirst.Click += cbRedBlue3D_Click;
            cbAbletonOn.Click += btnAbletonOn_Click;
            cbAbletonMaster.Click += btnAbletonOn_Click;
            cbAudioDevices.SelectionChanged += cbAudioDevices_SelectionChanged;
            cbAudioDeviceInputNum.SelectionChanged += cbAudioDeviceInputNum_SelectionChanged;
            tbSpecificIP.LostFocus += tbSpecificIP_LostFocus;
            tbSpecificGroup.LostFocus += tbSpecificGroup_LostFocus;

            // MIDI settings
            lbMIDIDevices.TouchDown += Slider_TouchDown;
            cbMidiDevicesOut.SelectionChanged += cbMidiDevicesOut_SelectionChanged;
            sHardcutThresh.ValueChanged += slHardcutThresh_ValueChanged;
            sHardcutThresh.TouchDown += Slider_TouchDown;
            foreach (Label dropLabel in new[] { lbAutoOn, lbAutoOff, lbSpace, lbBack, lbDelete, lbSpoutSpriteFX0, lbSpriteFX0 })
                dropLabel.Drop += Slider_Drop;

            // About
            for (int i = 0; i < 7; i++)
            {
                Hyperlink creditLink = new Hyperlink();
                creditLink.RequestNavigate += Hyperlink_RequestNavigate;
                creditLinks.Add(creditLink);
            }
            licenseLink = new Hyperlink();
            licenseLink.RequestNavigate += License_RequestNavigate;
            license2Link = new Hyperlink();
            license2Link.RequestNavigate += License2_RequestNavigate;
            license3Link = new Hyperlink();
            license3Link.RequestNavigate += License3_RequestNavigate;
        }

        /// <summary>
        /// Gives a setting panel the same mouse-down handler as the deck toggles, plus its own
        /// MouseMove handler and the shared TouchDown handler.
        /// </summary>
        private void HookSettingPanel(Border panel)
        {
            // A Border does not mark MouseLeftButtonDown as handled, so the bubbling event is
            // enough here, unlike the toggles, which need the Preview event.
            panel.MouseLeftButtonDown += imgTimeSetting_MouseLeftButtonDown;
            panel.MouseMove += imgTimeSetting_MouseMove;
            panel.TouchDown += Slider_TouchDown;
        }

        /// <summary>
        /// Subscribes a slider to value changes, drops, right-button release and touch. followMouse
        /// adds MouseMove, which is true for the speed and motion sliders and false for target FPS
        /// and wave mode.
        /// </summary>
        private void HookMotionSlider(Slider slider, bool followMouse)
        {
            slider.ValueChanged += Slider_ValueChanged;
            slider.Drop += Slider_Drop;
            // This uses the release, whereas HookLevelSlider subscribes the right button's press,
            // so the same Slider_RightClick runs at a different moment for the two groups.
            slider.MouseRightButtonUp += Slider_RightClick;
            slider.TouchDown += Slider_TouchDown;
            if (followMouse)
                slider.MouseMove += Slider_OnMouseMove;
        }

        /// <summary>
        /// Same events as HookMotionSlider, except that the right-click subscription is on the
        /// press.
        /// </summary>
        private void HookLevelSlider(Slider slider, bool followMouse)
        {
            slider.ValueChanged += Slider_ValueChanged;
            slider.MouseRightButtonDown += Slider_RightClick;
            slider.Drop += Slider_Drop;
            slider.TouchDown += Slider_TouchDown;
            if (followMouse)
                slider.MouseMove += Slider_OnMouseMove;
        }

        /// <summary>
        /// Both handlers are shared by every reset button, so the button passed as sender is what
        /// identifies the setting to reset or drop onto.
        /// </summary>
        private void HookResetButton(Button button)
        {
            button.Click += bReset_Click;
            button.Drop += ResetButton_Drop;
        }
    }
}
