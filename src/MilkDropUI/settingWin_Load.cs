/*
 * Code-behind for the settings window, which connects its controls to the main window and to each
 * of the four decks. The constructor points value labels at their sliders, points option
 * checkboxes and panels at the main window, and fills each deck's strobe drop-downs from that
 * deck's own lists. When the window has loaded, each deck's named child controls are found inside
 * that deck's border and stored in the deck object's slots, keyed collections and fields, so deck
 * logic can read and drive them later. Key presses are passed to the main window, and link
 * handlers open URLs, show licence texts or, after an OK/Cancel prompt, start batch preview or
 * favourite-tag creation.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;



using Nest;

using System.Xml.XPath;

namespace MilkDropUI {
    public partial class settingWin : Window {

        private Point DragSourcePosL = new Point(0, 0);

        /// <summary>
        /// Decks is indexed from 1 to 4 and is read directly here, so the main window must already
        /// hold all four deck objects when this window is built.
        /// </summary>
        public settingWin(MainWindow MainWindow) {

            this.InitializeComponent();

            // The four deck objects are fetched once to shorten the strobe list lines below; index
            // 0 of Decks is never used in this window.
            var _MainDeck1 = MainWindow.Decks[1];
            var _MainDeck2 = MainWindow.Decks[2];
            var _MainDeck3 = MainWindow.Decks[3];
            var _MainDeck4 = MainWindow.Decks[4];

            // The layout comes first: while _MainWindow is unset, the slider range changes it
            // makes reach no deck.
            BuildLayout(MainWindow.Decks[0]);
            // Must be assigned before the checkbox DataContext lines below, which read this field;
            // in the other order those controls would get a null DataContext.
            _MainWindow = MainWindow;
            // Caps the window at the height of a maximised window on the primary screen, so a tall
            // settings panel cannot grow past the visible work area.
            this.MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;

            // Set version display //
            txtVersion.Text += Assembly.GetExecutingAssembly().GetName().Version.ToString();

            // compute slider preview animation settings //
            lbAnimateZoomValue.DataContext = sPreviewZoomSize;
            // Each value label gets its slider as DataContext, so its XAML binding can show that
            // slider's Value; the label and slider suffixes must name the same deck.
            lbNbDecks.DataContext = sNbDecks;
            lbTransitTimeDeck1.DataContext = sTransitTimeDeck1;
            lbTransitTimeDeck2.DataContext = sTransitTimeDeck2;
            lbTransitTimeDeck3.DataContext = sTransitTimeDeck3;
            lbTransitTimeDeck4.DataContext = sTransitTimeDeck4;
            // Same pairing for the target-FPS labels: lbTargetFpsDeck2 shows sTargetFpsDeck2, and
            // so on.
            lbTargetFpsDeck1.DataContext = sTargetFpsDeck1;
            lbTargetFpsDeck2.DataContext = sTargetFpsDeck2;
            lbTargetFpsDeck3.DataContext = sTargetFpsDeck3;
            lbTargetFpsDeck4.DataContext = sTargetFpsDeck4;

            // threshold midi setting //
            lbMidiThreshold.DataContext = sHardcutThresh;

            // attach datacontexts for settings checkbox
            cbAbletonOn.DataContext = _MainWindow;
            // These checkboxes and the plOSC panel resolve their bindings against the main
            // window's properties, not against a separate settings object, so those options live
            // on the main window.
            cbQueueTopMost.DataContext = _MainWindow;
            cbQueueMagnet.DataContext = _MainWindow;
            cbAbletonMaster.DataContext = _MainWindow;
            cbOscEnable.DataContext = _MainWindow;
            cbOscOutputEnable.DataContext = _MainWindow;
            plOSC.DataContext = _MainWindow;

            // The BPM speed-modulation option also resolves against the main window.
            cbBpmModulateSpeed.DataContext = _MainWindow;

            // setup strobe drop down lists
            cbStrobeEffectDeck1.ItemsSource = _MainDeck1.Strobe.EffectList;
            // With the line above, each strobe combo box takes its items from that deck's Strobe
            // lists, so deck 1's drop-downs show deck 1's effect, trigger and ramp lists, not a
            // shared copy.
            cbStrobeTriggerDeck1.ItemsSource = _MainDeck1.Strobe.TriggerList;
            cbStrobeRampDeck1.ItemsSource = _MainDeck1.Strobe.RampList;

            cbStrobeEffectDeck2.ItemsSource = _MainDeck2.Strobe.EffectList;
            cbStrobeTriggerDeck2.ItemsSource = _MainDeck2.Strobe.TriggerList;
            cbStrobeRampDeck2.ItemsSource = _MainDeck2.Strobe.RampList;

            cbStrobeEffectDeck3.ItemsSource = _MainDeck3.Strobe.EffectList;
            cbStrobeTriggerDeck3.ItemsSource = _MainDeck3.Strobe.TriggerList;
            cbStrobeRampDeck3.ItemsSource = _MainDeck3.Strobe.RampList;

            cbStrobeEffectDeck4.ItemsSource = _MainDeck4.Strobe.EffectList;
            cbStrobeTriggerDeck4.ItemsSource = _MainDeck4.Strobe.TriggerList;
            cbStrobeRampDeck4.ItemsSource = _MainDeck4.Strobe.RampList;

            // The NDI switch and the specific IP and group text boxes resolve against the main
            // window as well.
            cbEnableNDI.DataContext = _MainWindow;
            tbSpecificIP.DataContext = _MainWindow;
            tbSpecificGroup.DataContext = _MainWindow;

            // The cache switch is the last control bound here; every deck-level control is
            // registered later, in the Loaded handler.
            cbCacheEnable.DataContext = _MainWindow;
        }

        // let deck and panel controls know about the settings panel
        // when the window has been loaded
        private void SettingWindow_Loaded(object sender, RoutedEventArgs e) {

            // Slot 0 is null so that the array index equals the deck number; the loop below starts
            // at 1 and never reads slot 0.
            Border[] PanelElements = { null, lbSettingDeck1, lbSettingDeck2, lbSettingDeck3, lbSettingDeck4 };

            // Store Deck controls parent in corresponding Deck object //
            for (int nCurrDeck = 1; nCurrDeck <= 4; ++nCurrDeck) {

                // The deck number becomes a name suffix, so deck 3 looks up "sTransitTimeDeck3". A
                // XAML control renamed without this suffix is simply not found and is silently
                // left out.
                string DeckNb = nCurrDeck.ToString();

                Border DeckPanel = PanelElements[nCurrDeck];
                // A missing border skips every lookup for that deck, including its
                // RestorePanelVisibility call.
                if (DeckPanel != null) {

                    ToggleButton b1;
                    // FindChild searches the deck's border for a ToggleButton with the given name.
                    // A null result skips the assignment and leaves the slot as it was. The slot
                    // numbers fixed here are 0 deck, 1 time, 2 colours, 3 strobe, 4 audio and 5
                    // output.
                    if ((b1 = FindChild<ToggleButton>(DeckPanel, "pDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].Panels[0] = b1;

                    if ((b1 = FindChild<ToggleButton>(DeckPanel, "pTimeDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].Panels[1] = b1;

                    if ((b1 = FindChild<ToggleButton>(DeckPanel, "pColorsDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].Panels[2] = b1;

                    if ((b1 = FindChild<ToggleButton>(DeckPanel, "pStrobeDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].Panels[3] = b1;

                    if ((b1 = FindChild<ToggleButton>(DeckPanel, "pAudioDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].Panels[4] = b1;

                    if ((b1 = FindChild<ToggleButton>(DeckPanel, "pOutputDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].Panels[5] = b1;

                    //// Find Deck controls and add to Dictionary ////
                    Slider s;
                    // Sliders are keyed by effect constant, one slider per effect per deck, so
                    // deck code can reach a slider through its effect id rather than its control
                    // name.
                    if ((s = FindChild<Slider>(DeckPanel, "sTransitTimeDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].Sliders.Add(DeckInfo.cDeckInfo.Effects.cTransitTime, s);

                    // The target-FPS slider is registered under cFPS, a key name that differs from
                    // the control name.
                    if ((s = FindChild<Slider>(DeckPanel, "sTargetFpsDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].Sliders.Add(DeckInfo.cDeckInfo.Effects.cFPS, s);

                    if ((s = FindChild<Slider>(DeckPanel, "sAnimSpeedDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].Sliders.Add(DeckInfo.cDeckInfo.Effects.cAnimationSpeed, s);

                    if ((s = FindChild<Slider>(DeckPanel, "sZoomSpeedDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].Sliders.Add(DeckInfo.cDeckInfo.Effects.cZoomSpeed, s);

                    if ((s = FindChild<Slider>(DeckPanel, "sZoomExpDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].Sliders.Add(DeckInfo.cDeckInfo.Effects.cZoomExp, s);

                    if ((s = FindChild<Slider>(DeckPanel, "sRotationSpeedDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].Sliders.Add(DeckInfo.cDeckInfo.Effects.cRotationSpeed, s);

                    if ((s = FindChild<Slider>(DeckPanel, "sWrapSpeedDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].Sliders.Add(DeckInfo.cDeckInfo.Effects.cWrapSpeed, s);

                    if ((s = FindChild<Slider>(DeckPanel, "sHorizonMotionDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].Sliders.Add(DeckInfo.cDeckInfo.Effects.cHorizonMotion, s);

                    if ((s = FindChild<Slider>(DeckPanel, "sVerticalMotionDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].Sliders.Add(DeckInfo.cDeckInfo.Effects.cVerticalMotion, s);

                    if ((s = FindChild<Slider>(DeckPanel, "sStretchSpeedDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].Sliders.Add(DeckInfo.cDeckInfo.Effects.cStretchSpeed, s);

                    if ((s = FindChild<Slider>(DeckPanel, "sWaveModeDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].Sliders.Add(DeckInfo.cDeckInfo.Effects.cWaveMode, s);

                    // The negative, brightness, contrast, gamma, hue and saturation sliders below
                    // follow the same pattern and are keyed by effect.
                    if ((s = FindChild<Slider>(DeckPanel, "sNegativeDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].Sliders.Add(DeckInfo.cDeckInfo.Effects.cNegative, s);

                    if ((s = FindChild<Slider>(DeckPanel, "sBrightnessDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].Sliders.Add(DeckInfo.cDeckInfo.Effects.cBrightness, s);

                    if ((s = FindChild<Slider>(DeckPanel, "sContrastDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].Sliders.Add(DeckInfo.cDeckInfo.Effects.cContrast, s);

                    if ((s = FindChild<Slider>(DeckPanel, "sGammaDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].Sliders.Add(DeckInfo.cDeckInfo.Effects.cGamma, s);

                    if ((s = FindChild<Slider>(DeckPanel, "sHueDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].Sliders.Add(DeckInfo.cDeckInfo.Effects.cHue, s);

                    if ((s = FindChild<Slider>(DeckPanel, "sSaturationDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].Sliders.Add(DeckInfo.cDeckInfo.Effects.cSaturation, s);

                    MyRangeSlider mrs;
                    // One two-thumb slider is registered under both the min and the max key, so a
                    // lookup for either end of the luma range reaches the same control.
                    if ((mrs = FindChild<MyRangeSlider>(DeckPanel, "sLumaKeyDeck" + DeckNb)) != null) {
                        _MainWindow.Decks[nCurrDeck].RangeSliders.Add(DeckInfo.cDeckInfo.Effects.cLumaKeyMin, mrs);
                        _MainWindow.Decks[nCurrDeck].RangeSliders.Add(DeckInfo.cDeckInfo.Effects.cLumaKeyMax, mrs);
                    }

                    // The chroma-key range slider is registered under cChromaKeySim and
                    // cChromaKeySmooth, while its change handlers below write ChromaKeyMin and
                    // ChromaKeyMax on the deck.
                    if ((mrs = FindChild<MyRangeSlider>(DeckPanel, "sChromaKeyDeck" + DeckNb)) != null) {
                        _MainWindow.Decks[nCurrDeck].RangeSliders.Add(DeckInfo.cDeckInfo.Effects.cChromaKeySim, mrs);
                        _MainWindow.Decks[nCurrDeck].RangeSliders.Add(DeckInfo.cDeckInfo.Effects.cChromaKeySmooth, mrs);
                    }

                    // The R, G, B and alpha sliders are keyed by colour channel.
                    if ((s = FindChild<Slider>(DeckPanel, "sRDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].Sliders.Add(DeckInfo.cDeckInfo.Effects.cR, s);

                    if ((s = FindChild<Slider>(DeckPanel, "sGDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].Sliders.Add(DeckInfo.cDeckInfo.Effects.cG, s);

                    if ((s = FindChild<Slider>(DeckPanel, "sBDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].Sliders.Add(DeckInfo.cDeckInfo.Effects.cB, s);

                    if ((s = FindChild<Slider>(DeckPanel, "sAlphaDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].Sliders.Add(DeckInfo.cDeckInfo.Effects.cAlpha, s);

                    if ((s = FindChild<Slider>(DeckPanel, "sMirrorDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].Sliders.Add(DeckInfo.cDeckInfo.Effects.cMirror, s);

                    // The custom sliders take keys cCustom1 to cCustom3, matching their numbered
                    // control names.
                    if ((s = FindChild<Slider>(DeckPanel, "sCustom1Deck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].Sliders.Add(DeckInfo.cDeckInfo.Effects.cCustom1, s);

                    if ((s = FindChild<Slider>(DeckPanel, "sCustom2Deck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].Sliders.Add(DeckInfo.cDeckInfo.Effects.cCustom2, s);

                    if ((s = FindChild<Slider>(DeckPanel, "sCustom3Deck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].Sliders.Add(DeckInfo.cDeckInfo.Effects.cCustom3, s);

                    CheckBox cbOverlaySprites;
                    // The overlay-sprites checkbox goes into a plain field on the deck, not into a
                    // keyed collection.
                    if ((cbOverlaySprites = FindChild<CheckBox>(DeckPanel, "btOverlaySpritesDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].cbOverlaySprites = cbOverlaySprites;

                    ComboBox c1;
                    // The strobe combo boxes filled in the constructor are registered here under
                    // effect keys; the trigger box is keyed cTriggerSource.
                    if ((c1 = FindChild<ComboBox>(DeckPanel, "cbStrobeEffectDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].ComboBoxs.Add(DeckInfo.cDeckInfo.Effects.cStrobeEffect, c1);

                    if ((c1 = FindChild<ComboBox>(DeckPanel, "cbStrobeTriggerDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].ComboBoxs.Add(DeckInfo.cDeckInfo.Effects.cTriggerSource, c1);

                    if ((c1 = FindChild<ComboBox>(DeckPanel, "cbStrobeRampDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].ComboBoxs.Add(DeckInfo.cDeckInfo.Effects.cStrobeRamp, c1);

                    // The strobe speed slider is keyed by effect, while its display label below
                    // goes into a plain field.
                    if ((s = FindChild<Slider>(DeckPanel, "sStrobeSpeedDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].Sliders.Add(DeckInfo.cDeckInfo.Effects.cStrobeSpeed, s);

                    Label l;
                    // The labels are stored as single fields on the deck: the strobe speed readout
                    // and the chroma-key and strobe colour-picker labels.
                    if ((l = FindChild<Label>(DeckPanel, "lbStrobeSpeedDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].lbStrobeSpeed = l;

                    if ((l = FindChild<Label>(DeckPanel, "lbChromaKeyColorDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].lbChromaKeyColorPicker = l;

                    if ((l = FindChild<Label>(DeckPanel, "lbStrobeColorDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].lbStrobeColorPicker = l;

                    // Like the key sliders, the strobe span range slider is stored under both its
                    // min and its max key.
                    if ((mrs = FindChild<MyRangeSlider>(DeckPanel, "sStrobeEffectSpanDeck" + DeckNb)) != null) {
                        _MainWindow.Decks[nCurrDeck].RangeSliders.Add(DeckInfo.cDeckInfo.Effects.cStrobeEffectSpanMin, mrs);
                        _MainWindow.Decks[nCurrDeck].RangeSliders.Add(DeckInfo.cDeckInfo.Effects.cStrobeEffectSpanMax, mrs);
                    }

                    // The pulse-width slider is keyed cStrobeDutyCycle, not by its control name.
                    if ((s = FindChild<Slider>(DeckPanel, "sStrobePulseWidthDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].Sliders.Add(DeckInfo.cDeckInfo.Effects.cStrobeDutyCycle, s);

                    Button btn;
                    // The strobe on/off button goes into a separate StrobeButtons collection,
                    // keyed cStrobeOn.
                    if ((btn = FindChild<Button>(DeckPanel, "btStrobeOnOffDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].StrobeButtons.Add(DeckInfo.cDeckInfo.Effects.cStrobeOn, btn);

                    // The audio channel combo box shares the ComboBoxs collection with the strobe
                    // boxes, under cChannel.
                    if ((c1 = FindChild<ComboBox>(DeckPanel, "cbChannelDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].ComboBoxs.Add(DeckInfo.cDeckInfo.Effects.cChannel, c1);

                    // The bass, mid and treble sliders are keyed by band.
                    if ((s = FindChild<Slider>(DeckPanel, "sBassDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].Sliders.Add(DeckInfo.cDeckInfo.Effects.cBass, s);

                    if ((s = FindChild<Slider>(DeckPanel, "sMidDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].Sliders.Add(DeckInfo.cDeckInfo.Effects.cMid, s);

                    if ((s = FindChild<Slider>(DeckPanel, "sTrebleDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].Sliders.Add(DeckInfo.cDeckInfo.Effects.cTreble, s);

                    TextBox t;
                    // The Spout size text boxes are kept as fields; their GotFocus handlers below
                    // select their whole text.
                    if ((t = FindChild<TextBox>(DeckPanel, "txtSpoutWidthDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].txtSpoutWidth = t;

                    if ((t = FindChild<TextBox>(DeckPanel, "txtSpoutHeightDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].txtSpoutHeight = t;

                    // The Spout preview box goes into a field rather than the ComboBoxs
                    // collection, so keyed lookups will not find it.
                    if ((c1 = FindChild<ComboBox>(DeckPanel, "cbSpoutPreviewDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].cbSpoutPreview = c1;

                    if ((btn = FindChild<Button>(DeckPanel, "btTopMostDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].btTopMost = btn;

                    // The projector output box and the two topmost buttons are also stored as
                    // plain fields.
                    if ((c1 = FindChild<ComboBox>(DeckPanel, "cbProjOutputDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].cbProjOutput = c1;

                    if ((btn = FindChild<Button>(DeckPanel, "btOutputTopMostDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].btOutputTopMost = btn;

                    CheckBox cb;
                    // The NDI output checkbox is the last control found; RestorePanelVisibility
                    // runs only after every control for this deck has been registered.
                    if ((cb = FindChild<CheckBox>(DeckPanel, "cbNDIOutDeck" + DeckNb)) != null)
                        _MainWindow.Decks[nCurrDeck].cbNDIOut = cb;

                    // show / hide panels & bar
                    _MainWindow.Decks[nCurrDeck].RestorePanelVisibility();
                    // Loaded comes after btnSettings_Click has filled the window, so the deck shows
                    // its values here, once its controls are registered.
                    _MainWindow.Decks[nCurrDeck].UpdateAllControls();
                }
            }

            // an unchanged value raises no ValueChanged, so call the handler directly
            if (sNbDecks.Value == _MainWindow.NbDecks) {
                // The handler is called with null event args here, so it must not rely on e. For
                // example, if NbDecks is 2 and the slider already shows 2, this call runs; if the
                // slider shows 4, setting Value to 2 raises ValueChanged through the normal path.
                Slider_ValueChanged(sNbDecks, null);
            } else {
                // A different value makes the slider raise ValueChanged itself, so the handler
                // runs exactly once in either branch.
                sNbDecks.Value = _MainWindow.NbDecks;
            }
        }

        #region Hyperlink

        /// <summary>
        /// Marks the link as handled so no navigation happens, and shows the hyperlink's tooltip on
        /// click instead. If the link has no tooltip, nothing is shown.
        /// </summary>
        private void HotKey_RequestNavigate(object sender, RequestNavigateEventArgs e) {
            e.Handled = true;
            Hyperlink hyper = (Hyperlink)sender;

            ToolTip myToolTip = new ToolTip();
            if (hyper.ToolTip != null) {
                // A tooltip that is already a ToolTip object is opened in place.
                if (hyper.ToolTip is ToolTip) {
                    ((ToolTip)hyper.ToolTip).IsOpen = true;
                } else {
                    // Plain tooltip content is wrapped in a new ToolTip. StaysOpen false lets it
                    // close when focus or a click moves elsewhere.
                    myToolTip.Content = hyper.ToolTip;
                    myToolTip.StaysOpen = false;
                    myToolTip.IsOpen = true;
                }
            }
        }

        /// <summary>
        /// Opens the default WebBrowser and navigate to the desired URL
        /// </summary>
        public void Hyperlink_RequestNavigate(
              object sender, System.Windows.Navigation.RequestNavigateEventArgs e) {
            // Started through the shell, the absolute URI opens in the handler the system has
            // registered for it. Setting Handled stops WPF from also navigating.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            e.Handled = true;

        }

        /// <summary>
        /// Raises this window to topmost while the prompt is shown. Only OK starts the capture;
        /// Cancel or closing the box does nothing.
        /// </summary>
        private void Hyperlink_UpdatePreview(object sender,
              System.Windows.Navigation.RequestNavigateEventArgs e) {
            this.Topmost = true;
            if (System.Windows.MessageBox.Show("This tool will search for any presets which do not have a preview image and then proceed to create the missing preview images.\n\nIt will pause 2 seconds between each capture since some presets need time to mature. For example, if there were 1000 presets which needed preview images then this process would take 33 minutes.\n\nDirections:\n1) Make sure you have some music playing. If you are creating thousands of previews then you will need several hours of music.\n2) When ready to proceed, click 'OK' below to begin. SelveVan will then automatically change the active preset and you will not be able to use SelveVan during this time. Get a coffee.\n3) To stop the preview capture process prematurely, just hit ESC. You will be able to safely resume the process later.\n\nWatch the library window title bar to see its progress.", "Capture Preset Previews", System.Windows.MessageBoxButton.OKCancel) == System.Windows.MessageBoxResult.OK) {
                // The capture itself runs in the main window; this handler returns once it has
                // been started.
                _MainWindow.StartSpoutCapture();
            }

            // Restores the pin state, which is held as whether bTop has a Background: non-null
            // means pinned. The same restore ends every link handler that sets Topmost.
            this.Topmost = bTop.Background != null;
        }

        private void Hyperlink_UpdateFavorite(object sender,
            System.Windows.Navigation.RequestNavigateEventArgs e) {
            this.Topmost = true;
            // Only OK starts tagging; the checkboxes are read at that moment, not when the link
            // was clicked.
            if (System.Windows.MessageBox.Show("This tool will scan the .milk files of all library's VISIBLE presets for the \"fRating=\" keyword and proceed to create a favorite color Tag for each Rating value selected.\n\n1) This process will not overwrite already tagged Presets.\n2) Make sure you saved your setup first. This process can't be undone.\n3) This could takes several minutes. When ready to proceed, click 'OK' below to begin.\n4) If you are not satisfied with the result, reload the previously saved xml file or restart SelveVan without saving on quit.\n\nPlease note that creating a huge quantity of favorite color tags could result in a large XML file and slow down the startup loading process.", "Capture Preset Previews", System.Windows.MessageBoxButton.OKCancel) == System.Windows.MessageBoxResult.OK) {
                // Slot 0 is false so the index equals the rating 1 to 5. For example, with only
                // cbFav4 and cbFav5 checked, the array is {false,false,false,false,true,true}.
                // Each cast needs a non-null IsChecked, which holds for two-state checkboxes.
                bool[] fav = new bool[] { false, (bool)cbFav1.IsChecked, (bool)cbFav2.IsChecked, (bool)cbFav3.IsChecked, (bool)cbFav4.IsChecked, (bool)cbFav5.IsChecked };
                _MainWindow.StartFavoriteCapture(fav);
            }

            this.Topmost = bTop.Background != null;
        }

        /// <summary>
        /// Shows a fixed licence text in a message box, bracketed by the same topmost raise and
        /// restore. Marking the event handled stops navigation.
        /// </summary>
        private void License_RequestNavigate(object sender,
                System.Windows.Navigation.RequestNavigateEventArgs e) {
            this.Topmost = true;
            System.Windows.MessageBox.Show("Copyright(c) 2005-2013 Nullsoft, Inc.\nAll rights reserved.\n\nRedistribution and use in source and binary forms, with or without modification, are permitted provided that the following conditions are met:\n    * Redistributions of source code must retain the above copyright notice, this list of conditions and the following disclaimer.\n    * Redistributions in binary form must reproduce the above copyright notice, this list of conditions and the following disclaimer in the documentation and / or other materials provided with the distribution.\n    * Neither the name of Nullsoft nor the names of its contributors may be used to endorse or promote products derived from this software without specific prior written permission.\n\nTHIS SOFTWARE IS PROVIDED BY THE COPYRIGHT HOLDERS AND CONTRIBUTORS 'AS IS' AND ANY EXPRESS OR IMPLIED WARRANTIES, INCLUDING, BUT NOT LIMITED TO, THE IMPLIED WARRANTIES OF MERCHANTABILITY AND FITNESS FOR A PARTICULAR PURPOSE ARE DISCLAIMED.IN NO EVENT SHALL THE COPYRIGHT HOLDER OR CONTRIBUTORS BE LIABLE FOR ANY DIRECT, INDIRECT, INCIDENTAL, SPECIAL, EXEMPLARY, OR CONSEQUENTIAL DAMAGES(INCLUDING, BUT NOT LIMITED TO, PROCUREMENT OF SUBSTITUTE GOODS OR SERVICES; LOSS OF USE, DATA, OR PROFITS; OR BUSINESS INTERRUPTION) HOWEVER CAUSED AND ON ANY THEORY OF LIABILITY, WHETHER IN CONTRACT, STRICT LIABILITY, OR TORT(INCLUDING NEGLIGENCE OR OTHERWISE) ARISING IN ANY WAY OUT OF THE USE OF THIS SOFTWARE, EVEN IF ADVISED OF THE POSSIBILITY OF SUCH DAMAGE.", "MilkDrop2 License");
            e.Handled = true;
            this.Topmost = bTop.Background != null;
        }

        /// <summary>
        /// Second licence text, with the same topmost handling.
        /// </summary>
        private void License2_RequestNavigate(object sender,
                System.Windows.Navigation.RequestNavigateEventArgs e) {
            this.Topmost = true;
            System.Windows.MessageBox.Show("Copyright(c) 2018 Jordan Reyes and individual contributors.\nlicenced with the 3-Clause BSD License (https://opensource.org/licenses/BSD-3-Clause) with the exception of where otherwise noted.\n\nOriginal MilkDrop code by Sam Porter and Nightowl (Chris Lane)\nhttps://sourceforge.net/projects/milkdrop2/ \n\n=================================================================\nSpout modifications : Copyright(C) 2018, Dana Whitfield. All rights reserved.\nlicenced with 3-Clause BSD License.\n\nRedistribution and use in source and binary forms, with or without modification, are permitted provided that the following conditions are met:\n    * Redistributions of source code must retain the above copyright notice, this list of conditions and the following disclaimer.\n    * Redistributions in binary form must reproduce the above copyright notice, this list of conditions and the following disclaimer in the documentation and / or other materials provided with the distribution.\n    * Neither the name of the copyright holder nor the names of its contributors may be used to endorse or promote products derived from this software without specific prior written permission.\n\nTHIS SOFTWARE IS PROVIDED BY THE COPYRIGHT HOLDERS AND CONTRIBUTORS 'AS IS' AND ANY EXPRESS OR IMPLIED WARRANTIES, INCLUDING, BUT NOT LIMITED TO, THE IMPLIED WARRANTIES OF MERCHANTABILITY AND FITNESS FOR A PARTICULAR PURPOSE ARE DISCLAIMED.IN NO EVENT SHALL THE COPYRIGHT HOLDER OR CONTRIBUTORS BE LIABLE FOR ANY DIRECT, INDIRECT, INCIDENTAL, SPECIAL, EXEMPLARY, OR CONSEQUENTIAL DAMAGES(INCLUDING, BUT NOT LIMITED TO, PROCUREMENT OF SUBSTITUTE GOODS OR SERVICES; LOSS OF USE, DATA, OR PROFITS; OR BUSINESS INTERRUPTION) HOWEVER CAUSED AND ON ANY THEORY OF LIABILITY, WHETHER IN CONTRACT, STRICT LIABILITY, OR TORT(INCLUDING NEGLIGENCE OR OTHERWISE) ARISING IN ANY WAY OUT OF THE USE OF THIS SOFTWARE, EVEN IF ADVISED OF THE POSSIBILITY OF SUCH DAMAGE.", "BeatDrop License");
            e.Handled = true;
            this.Topmost = bTop.Background != null;
        }

        /// <summary>
        /// Third licence text, with the same topmost handling.
        /// </summary>
        private void License3_RequestNavigate(object sender,
                System.Windows.Navigation.RequestNavigateEventArgs e) {
            this.Topmost = true;
            System.Windows.MessageBox.Show("USER TERMS\nPlease do not share this software with other people. You are welcome to install this software onto the computers that you personally own. This software is maintained from your donations, so please encourage others to get their own copy of this software through the site www.lumencollective.example.\nThis software is protected by Copyright laws and is the property of Lumen Collective.You may not copy, reproduce, distribute, publish, transmit, nor may you distribute any part of this content over any network, including a local area network, sell or offer it for sale or for free, or use such content to construct any kind of database. You may not alter or remove any copyright or other notice.Copying or distributing any part of this content is expressly prohibited without prior written permission of Lumen Collective, the copyright holder.\n\nDISCLAIMER\nTHIS SOFTWARE IS PROVIDED BY THE COPYRIGHT HOLDERS “AS IS” AND ANY EXPRESS OR IMPLIED WARRANTIES, INCLUDING, BUT NOT LIMITED TO, THE IMPLIED WARRANTIES OF MERCHANTABILITY AND FITNESS FOR A PARTICULAR PURPOSE ARE DISCLAIMED.IN NO EVENT SHALL THE COPYRIGHT OWNER OR CONTRIBUTORS BE LIABLE FOR ANY DIRECT, INDIRECT, INCIDENTAL, SPECIAL, EXEMPLARY, OR CONSEQUENTIAL DAMAGES (INCLUDING, BUT NOT LIMITED TO, PROCUREMENT OF SUBSTITUTE GOODS OR SERVICES; LOSS OF USE, DATA, OR PROFITS; OR BUSINESS INTERRUPTION) HOWEVER CAUSED AND ON ANY THEORY OF LIABILITY, WHETHER IN CONTRACT, STRICT LIABILITY, OR TORT(INCLUDING NEGLIGENCE OR OTHERWISE) ARISING IN ANY WAY OUT OF THE USE OF THIS SOFTWARE, EVEN IF ADVISED OF THE POSSIBILITY OF SUCH DAMAGE.");
            e.Handled = true;
            this.Topmost = bTop.Background != null;
        }

        #endregion

        #region Spout
        /// <summary>
        /// Selecting all the text on focus lets typing replace the whole value instead of inserting
        /// into it.
        /// </summary>
        private void txtSpoutWidth_GotFocus(object sender, RoutedEventArgs e) {
            ((TextBox)sender).SelectAll();
        }

        private void txtSpoutHeight_GotFocus(object sender, RoutedEventArgs e) {
            ((TextBox)sender).SelectAll();
        }
        #endregion

        /// <summary>
        /// Key releases are passed on unchanged, so main-window shortcuts still work while this
        /// window has focus.
        /// </summary>
        private void SettingWindow_KeyUp(object sender, KeyEventArgs e) {
            _MainWindow.Window_KeyUp(sender, e);
        }

        /// <summary>
        /// WPF reports Alt and Alt combinations as Key.System, with the real key in SystemKey.
        /// These are marked handled, but they are still passed on to the main window below, unless
        /// the key is Tab.
        /// </summary>
        private void SettingWindow_KeyDown(object sender, KeyEventArgs e) {

            switch (e.Key) {
                case Key.System:

                    e.Handled = true;
                    break;
                default:

                    break;
            }

            // Tab returns before it is passed on and is not marked handled, so normal focus
            // movement between settings controls keeps working.
            if (e.Key == Key.Tab) {
                return;
            }
            // keys typed in a text box are no hotkeys, as in the main window
            if (e.OriginalSource is TextBox) return;

            _MainWindow.Window_KeyDown(sender, e);
        }

        /// <summary>
        /// Receives the new upper value of a luma or chroma range slider. The deck number is the
        /// last character of the control name: "sLumaKeyDeck3" gives 3. A non-digit suffix leaves
        /// DeckNumber at 0, and only single-digit suffixes are read.
        /// </summary>
        private void sLumaKey_RangeMaxEvent(object sender, double e) {

            // Retreive Deck number from slider Name property for both //
            MyRangeSlider mrs = (MyRangeSlider)sender;

            int DeckNumber;
            int.TryParse(mrs.Name.Substring(mrs.Name.Length - 1, 1), out DeckNumber);

            // Names starting with "sLuma" update the luma maximum; every other slider using this
            // handler, such as sChromaKeyDeck2, updates ChromaKeyMax on its deck.
            if (mrs.Name.StartsWith("sLuma")) {
                _MainWindow.Decks[DeckNumber].LumaKeyMax = e;
            } else {
                _MainWindow.Decks[DeckNumber].ChromaKeyMax = e;
            }

            // Show OSC Path label in FrameworkElement passed as parameter
            ShowOSC_Path(sender, sender as FrameworkElement);

            // Marks the setup as modified after each change.
            _MainWindow.SetupChanged = true;
        }

        /// <summary>
        /// Mirror of the max handler for the lower thumb: the same deck number parsing and the same
        /// luma or chroma split, but it writes the Min properties.
        /// </summary>
        private void sLumaKey_RangeMinEvent(object sender, double e) {

            // Retreive Deck number from slider Name property for both //
            MyRangeSlider mrs = (MyRangeSlider)sender;

            int DeckNumber;
            int.TryParse(mrs.Name.Substring(mrs.Name.Length - 1, 1), out DeckNumber);

            if (mrs.Name.StartsWith("sLuma")) {
                _MainWindow.Decks[DeckNumber].LumaKeyMin = e;
            } else {
                _MainWindow.Decks[DeckNumber].ChromaKeyMin = e;
            }

            // Show OSC Path label in FrameworkElement passed as parameter
            ShowOSC_Path(sender, sender as FrameworkElement);

            // The setup is flagged as modified here too, so a change to either thumb marks it.
            _MainWindow.SetupChanged = true;
        }
    }
}
