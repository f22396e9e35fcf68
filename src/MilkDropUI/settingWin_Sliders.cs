/*
 * Connects the settings window's controls to the per-deck state held by _MainWindow. Each control
 * name carries both the setting and the deck: the trailing digit is the deck index, and the text
 * before "Deck" (or before that digit) is the setting. Slider edits, reset buttons and
 * right-clicks all end in Slider_ValueChanged, which writes the value into _MainWindow.Decks[deck]
 * and raises SetupChanged. Spout size boxes commit on Enter or through
 * txtSpoutRes_SelectionChanged, and the preview-division combo box writes its value straight to
 * the deck. Drop handlers either turn a dragged MIDI button into a binding for the control it
 * lands on, or hand a captured-settings preset to the deck.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Windows.Documents;

namespace MilkDropUI
{
    /// <summary>
    /// Interaction logic for settingWin.xaml
    /// </summary>
    public partial class settingWin : Window
    {
        /// <summary>
        /// Shared ValueChanged handler for every slider in the window. Three names are window-wide;
        /// every other slider name is parsed as setting name plus deck digit and dispatched by
        /// setting. It also runs when code assigns Slider.Value, from right-click resets and from
        /// linked audio sliders, so every path into a deck setting passes through here.
        /// </summary>
        private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {

            // Every branch below writes to _MainWindow, so nothing is done while it is unset.
            if (_MainWindow == null) return;

            Slider sl = (Slider)sender;

            if (sl.Name == "sNbDecks")
            {
                // The slider value is truncated to a deck count, so 2.7 gives 2; the four deck
                // labels are hidden and then the first value of them shown again.
                int value = (int)sl.Value;
                lbSettingDeck1.Visibility = Visibility.Collapsed;
                lbSettingDeck2.Visibility = Visibility.Collapsed;
                lbSettingDeck3.Visibility = Visibility.Collapsed;
                lbSettingDeck4.Visibility = Visibility.Collapsed;
                if (value > 0) lbSettingDeck1.Visibility = Visibility.Visible;
                if (value > 1) lbSettingDeck2.Visibility = Visibility.Visible;
                if (value > 2) lbSettingDeck3.Visibility = Visibility.Visible;
                if (value > 3) lbSettingDeck4.Visibility = Visibility.Visible;


                // Presets are only re-activated when the count really changes, so a repeated event
                // with the same value does not restart the decks.
                if (value != _MainWindow.NbDecks)
                {
                    _MainWindow.NbDecks = value;
                    _MainWindow.ActivateFirstPresets();
                }
            }
            else if (sl.Name == "sAutoChangeMode")
            {
                // Position 0 means instant auto-change; any other position turns it off.
                if (sl.Value == 0) _MainWindow.AutochangeInstant = true; else _MainWindow.AutochangeInstant = false;
            }
            else if (sl.Name == "sPreviewZoomSize")
            {
                _MainWindow.PreviewZoomSize = sl.Value;
            }
            else
            {
                // The deck index is the last character of the name, e.g. "sBassDeck2" gives 2; if
                // that character is not a digit, TryParse leaves deck at 0.
                int deck;
                int.TryParse(sl.Name.Substring(sl.Name.Length - 1, 1), out deck);

                // Removing "Deck" and then the last character leaves the bare setting name:
                // "sBassDeck2" becomes "sBass2" and then "sBass", which is matched by the switch
                // below.
                string name = sl.Name.Replace("Deck", "");
                name = name.Remove(name.Length - 1);

                // A name with no matching case changes no deck value, but still reaches the OSC
                // path call and the SetupChanged flag below.
                switch (name)
                {
                    case "sTransitTime":
                        _MainWindow.Decks[deck].TransitTime = sl.Value;
                        break;
                    case "sTargetFps":
                        _MainWindow.Decks[deck].FPS = sl.Value;
                        break;
                    case "sAnimSpeed":
                        _MainWindow.Decks[deck].AnimationSpeed = sl.Value;
                        break;
                    case "sZoomSpeed":
                        _MainWindow.Decks[deck].ZoomSpeed = sl.Value;
                        break;
                    case "sZoomExp":
                        _MainWindow.Decks[deck].ZoomExp = sl.Value;
                        break;
                    case "sRotationSpeed":
                        _MainWindow.Decks[deck].RotationSpeed = sl.Value;
                        break;
                    case "sWrapSpeed":
                        _MainWindow.Decks[deck].WrapSpeed = sl.Value;
                        break;
                    case "sHorizonMotion":
                        _MainWindow.Decks[deck].HorizonMotion = sl.Value;
                        break;
                    case "sVerticalMotion":
                        _MainWindow.Decks[deck].VerticalMotion = sl.Value;
                        break;
                    case "sStretchSpeed":
                        _MainWindow.Decks[deck].StretchSpeed = sl.Value;
                        break;
                    case "sWaveMode":
                        _MainWindow.Decks[deck].WaveMode = sl.Value;
                        break;
                    case "sNegative":
                        _MainWindow.Decks[deck].Negative = sl.Value;
                        break;
                    case "sR":
                        _MainWindow.Decks[deck].R = sl.Value;
                        break;
                    case "sG":
                        _MainWindow.Decks[deck].G = sl.Value;
                        break;
                    case "sB":
                        _MainWindow.Decks[deck].B = sl.Value;
                        break;
                    case "sBrightness":
                        _MainWindow.Decks[deck].Brightness = sl.Value;
                        break;
                    case "sContrast":
                        _MainWindow.Decks[deck].Contrast = sl.Value;
                        break;
                    case "sGamma":
                        _MainWindow.Decks[deck].Gamma = sl.Value;
                        break;
                    case "sHue":
                        _MainWindow.Decks[deck].Hue = sl.Value;
                        break;
                    case "sSaturation":
                        _MainWindow.Decks[deck].Saturation = sl.Value;
                        break;
                    case "sAlpha":
                        _MainWindow.Decks[deck].Alpha = sl.Value;
                        break;
                    case "sMirror":
                        _MainWindow.Decks[deck].Mirror = sl.Value;
                        break;
                    case "sCustom1":
                        _MainWindow.Decks[deck].Custom1 = sl.Value;
                        break;
                    case "sCustom2":
                        _MainWindow.Decks[deck].Custom2 = sl.Value;
                        break;
                    case "sCustom3":
                        _MainWindow.Decks[deck].Custom3 = sl.Value;
                        break;
                    // The slider position is mapped through a cube so low positions give fine
                    // control: speed = 30 * x^3, covering 0 to 30 for x in 0..1.
                    case "sStrobeSpeed":
                        double v = 30.0 * sl.Value * sl.Value * sl.Value;
                        // Fewer decimals are kept as the value grows: x = 0.5 gives 3.75, rounded
                        // to 4; x = 0.3 gives 0.81, rounded to 0.8; x = 0.1 gives 0.03, kept at
                        // two decimals.
                        _MainWindow.Decks[deck].Strobe.Speed = Math.Round(v, v < 1 ? (v < 0.1 ? 2 : 1) : 0);
                        break;
                    case "sStrobePulseWidth":
                        _MainWindow.Decks[deck].Strobe.DutyCycle = sl.Value;
                        break;
                    case "sBass":
                        _MainWindow.Decks[deck].Bass = sl.Value;
                        // Only deck 1 drives the links. Setting another deck's slider Value raises
                        // this same handler for that slider, so the linked deck is updated through
                        // the normal path; a deck whose slider already holds the value gets no new
                        // event.
                        if (deck == 1)
                        {
                            if (cbLink2.IsChecked ?? false) sBassDeck2.Value = sl.Value;
                            if (cbLink3.IsChecked ?? false) sBassDeck3.Value = sl.Value;
                            if (cbLink4.IsChecked ?? false) sBassDeck4.Value = sl.Value;
                        }
                        break;
                    case "sMid":
                        _MainWindow.Decks[deck].Mid = sl.Value;
                        // Same deck-1 linking as Bass, applied to the Mid sliders of decks 2 to 4
                        // whose link box is checked.
                        if (deck == 1)
                        {
                            if (cbLink2.IsChecked ?? false) sMidDeck2.Value = sl.Value;
                            if (cbLink3.IsChecked ?? false) sMidDeck3.Value = sl.Value;
                            if (cbLink4.IsChecked ?? false) sMidDeck4.Value = sl.Value;
                        }
                        break;
                    case "sTreble":
                        _MainWindow.Decks[deck].Treble = sl.Value;
                        // Same deck-1 linking as Bass, applied to the Treble sliders of decks 2 to
                        // 4 whose link box is checked.
                        if (deck == 1)
                        {
                            if (cbLink2.IsChecked ?? false) sTrebleDeck2.Value = sl.Value;
                            if (cbLink3.IsChecked ?? false) sTrebleDeck3.Value = sl.Value;
                            if (cbLink4.IsChecked ?? false) sTrebleDeck4.Value = sl.Value;
                        }
                        break;
                }
            }

            // e is null when this is called directly rather than by WPF; otherwise ShowOSC_Path's
            // result decides whether the event stops here.
            if (e != null)
            {
                e.Handled = ShowOSC_Path(sender, e.OriginalSource as FrameworkElement);
            }

            // Raised for every slider change, including the window-wide sliders and names that
            // matched no case.
            _MainWindow.SetupChanged = true;

        }

        /// <summary>
        /// Reset button handler. The button name is mapped to its slider by replacing "bt" with
        /// "s", e.g. "btGammaDeck3" becomes "sGammaDeck3". A plain Slider is searched for first
        /// under the button's visual parent, then a range slider anywhere in the window; the first
        /// one found is reset through its right-click handler with a null event.
        /// </summary>
        private void bReset_Click(object sender, RoutedEventArgs e)
        {
            Button bt = (Button)sender;
            string sname = bt.Name.Replace("bt", "s");
            DependencyObject p = VisualTreeHelper.GetParent(bt);
            Slider sl = FindChild<Slider>(p, sname);
            if (sl != null)
            {
                // Slider_RightClick assigns the default to Value, which raises Slider_ValueChanged
                // and pushes the default into the deck.
                Slider_RightClick(sl, null);
                return;
            }
            Nest.MyRangeSlider rs = FindChild<Nest.MyRangeSlider>(this, sname);
            if (rs != null)
            {
                RangeSlider_RightClick(rs, null);
            }
        }

        /// <summary>
        /// Right-click on a slider resets it to the default returned by Decks[0].DefaultValue for
        /// that effect. The value is written to the slider only; the deck receives it through the
        /// ValueChanged event that the assignment raises. The name is reduced the same way as in
        /// Slider_ValueChanged, and names with no case are left unchanged.
        /// </summary>
        private void Slider_RightClick(object sender, MouseButtonEventArgs e)
        {
            Slider sl = (Slider)sender;

            String name = sl.Name.Replace("Deck", "");
            name = name.Remove(name.Length - 1);

            switch (name)
            {
                case "sTargetFps":
                    sl.Value = _MainWindow.Decks[0].DefaultValue(DeckInfo.cDeckInfo.Effects.cFPS);
                    break;
                case "sAnimSpeed":
                    sl.Value = _MainWindow.Decks[0].DefaultValue(DeckInfo.cDeckInfo.Effects.cAnimationSpeed);
                    break;
                case "sZoomSpeed":
                    sl.Value = _MainWindow.Decks[0].DefaultValue(DeckInfo.cDeckInfo.Effects.cZoomSpeed);
                    break;
                case "sZoomExp":
                    sl.Value = _MainWindow.Decks[0].DefaultValue(DeckInfo.cDeckInfo.Effects.cZoomExp);
                    break;
                case "sRotationSpeed":
                    sl.Value = _MainWindow.Decks[0].DefaultValue(DeckInfo.cDeckInfo.Effects.cRotationSpeed);
                    break;
                case "sWrapSpeed":
                    sl.Value = _MainWindow.Decks[0].DefaultValue(DeckInfo.cDeckInfo.Effects.cWrapSpeed);
                    break;
                case "sHorizonMotion":
                    sl.Value = _MainWindow.Decks[0].DefaultValue(DeckInfo.cDeckInfo.Effects.cHorizonMotion);
                    break;
                case "sVerticalMotion":
                    sl.Value = _MainWindow.Decks[0].DefaultValue(DeckInfo.cDeckInfo.Effects.cVerticalMotion);
                    break;
                case "sStretchSpeed":
                    sl.Value = _MainWindow.Decks[0].DefaultValue(DeckInfo.cDeckInfo.Effects.cStretchSpeed);
                    break;
                case "sWaveMode":
                    sl.Value = _MainWindow.Decks[0].DefaultValue(DeckInfo.cDeckInfo.Effects.cWaveMode);
                    break;
                case "sNegative":
                    sl.Value = _MainWindow.Decks[0].DefaultValue(DeckInfo.cDeckInfo.Effects.cNegative);
                    break;
                case "sR":
                    sl.Value = _MainWindow.Decks[0].DefaultValue(DeckInfo.cDeckInfo.Effects.cR);
                    break;
                case "sG":
                    sl.Value = _MainWindow.Decks[0].DefaultValue(DeckInfo.cDeckInfo.Effects.cG);
                    break;
                case "sB":
                    sl.Value = _MainWindow.Decks[0].DefaultValue(DeckInfo.cDeckInfo.Effects.cB);
                    break;
                case "sBrightness":
                    sl.Value = _MainWindow.Decks[0].DefaultValue(DeckInfo.cDeckInfo.Effects.cBrightness);
                    break;
                case "sContrast":
                    sl.Value = _MainWindow.Decks[0].DefaultValue(DeckInfo.cDeckInfo.Effects.cContrast);
                    break;
                case "sGamma":
                    sl.Value = _MainWindow.Decks[0].DefaultValue(DeckInfo.cDeckInfo.Effects.cGamma);
                    break;
                case "sHue":
                    sl.Value = _MainWindow.Decks[0].DefaultValue(DeckInfo.cDeckInfo.Effects.cHue);
                    break;
                case "sSaturation":
                    sl.Value = _MainWindow.Decks[0].DefaultValue(DeckInfo.cDeckInfo.Effects.cSaturation);
                    break;
                case "sAlpha":
                    sl.Value = _MainWindow.Decks[0].DefaultValue(DeckInfo.cDeckInfo.Effects.cAlpha);
                    break;
                case "sMirror":
                    sl.Value = _MainWindow.Decks[0].DefaultValue(DeckInfo.cDeckInfo.Effects.cMirror);
                    break;
                case "sCustom1":
                    sl.Value = _MainWindow.Decks[0].DefaultValue(DeckInfo.cDeckInfo.Effects.cCustom1);
                    break;
                case "sCustom2":
                    sl.Value = _MainWindow.Decks[0].DefaultValue(DeckInfo.cDeckInfo.Effects.cCustom2);
                    break;
                case "sCustom3":
                    sl.Value = _MainWindow.Decks[0].DefaultValue(DeckInfo.cDeckInfo.Effects.cCustom3);
                    break;
                case "sStrobeSpeed":
                    sl.Value = _MainWindow.Decks[0].DefaultValue(DeckInfo.cDeckInfo.Effects.cStrobeSpeed);
                    break;
                case "sStrobePulseWidth":
                    sl.Value = _MainWindow.Decks[0].DefaultValue(DeckInfo.cDeckInfo.Effects.cStrobeDutyCycle);
                    break;
                case "sBass":
                    sl.Value = _MainWindow.Decks[0].DefaultValue(DeckInfo.cDeckInfo.Effects.cBass);
                    break;
                case "sMid":
                    sl.Value = _MainWindow.Decks[0].DefaultValue(DeckInfo.cDeckInfo.Effects.cMid);
                    break;
                case "sTreble":
                    sl.Value = _MainWindow.Decks[0].DefaultValue(DeckInfo.cDeckInfo.Effects.cTreble);
                    break;
            }
            // e is null when called from bReset_Click, so Handled is only set for a real mouse
            // event.
            if (e != null) e.Handled = true;

        }

        /// <summary>
        /// Resets a range slider to the full 0.0 to 1.0 span. Both ends are set on the control
        /// only; nothing is written to a deck here.
        /// </summary>
        private void RangeSlider_RightClick(object sender, MouseButtonEventArgs e)
        {
            Nest.MyRangeSlider sl = (Nest.MyRangeSlider)sender;

            sl.RangeMin = 0.0;
            sl.RangeMax = 1.0;

        }

        /// <summary>
        /// Key filter for the Spout width and height boxes; the deck comes from the last character
        /// of the box name.
        /// </summary>
        private void txtSpoutWidth_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape throws away the edit by reloading the deck's current value into the box. The
            // key is then marked handled by the filter below, since it is not one of the allowed
            // keys.
            if (e.Key == Key.Escape)
            {
                TextBox tb = (TextBox)sender;

                int deck;
                int.TryParse(tb.Name.Substring(tb.Name.Length - 1, 1), out deck);

                if (tb.Name.StartsWith("txtSpoutHeight"))
                    tb.Text = _MainWindow.Decks[deck].SpoutHeight.ToString();
                else if (tb.Name.StartsWith("txtSpoutWidth"))
                    tb.Text = _MainWindow.Decks[deck].SpoutWidth.ToString();
            }

            // The WPF key is turned into its Win32 virtual-key code: '0'..'9' (0x30 to 0x39) are
            // the top-row digits and '`'..'i' (0x60 to 0x69) are numpad 0 to 9. Both ranges pass
            // through, and any other key except Backspace, Tab and the left/right arrows is
            // swallowed.
            char key = (char)(KeyInterop.VirtualKeyFromKey(e.Key));
            if (key >= '0' && key <= '9')
            {
            }
            else if (key >= '`' && key <= 'i')
            {
            }
            else
            {
                if (e.Key != Key.Back && e.Key != Key.Tab && e.Key != Key.Right && e.Key != Key.Left)
                    e.Handled = true;
            }

            // Any held modifier blocks the key, so Shift+digit symbols and Ctrl shortcuts never
            // reach the box.
            if (e.KeyboardDevice.Modifiers != 0)
                e.Handled = true;

            // Enter commits the typed value. KeyEventArgs derives from RoutedEventArgs, so it can
            // be passed straight to the commit handler.
            if (e.Key == Key.Enter)
                txtSpoutRes_SelectionChanged(sender, e);

        }

        /// <summary>
        /// Writes a Spout width or height box into its deck and sends the deck values out. The
        /// target field is chosen by the name prefix and the deck by the last character.
        /// </summary>
        public void txtSpoutRes_SelectionChanged(object sender, RoutedEventArgs e)
        {
            TextBox tb = (TextBox)sender;

            int deck;
            int.TryParse(tb.Name.Substring(tb.Name.Length - 1, 1), out deck);

            // Convert.ToInt32 throws on empty, non-numeric or out-of-range text. The catch then
            // leaves the deck unchanged and skips both SetupChanged and SendExternalValue, because
            // they come after the conversion.
            try
            {
                if (tb.Name.StartsWith("txtSpoutHeight"))
                    _MainWindow.Decks[deck].SpoutHeight = Convert.ToInt32(tb.Text);
                else if (tb.Name.StartsWith("txtSpoutWidth"))
                    _MainWindow.Decks[deck].SpoutWidth = Convert.ToInt32(tb.Text);
                _MainWindow.SetupChanged = true;
                _MainWindow.SendExternalValue(false);
            }
            catch
            {

            }
        }

        /// <summary>
        /// Preview-division combo box. The selected index goes to the deck, which turns it into its
        /// own setting; the setup is flagged changed and the deck sends its values out.
        /// </summary>
        private void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_MainWindow == null) return;

            ComboBox cb = (ComboBox)sender;

            int deck;
            int.TryParse(cb.Name.Substring(cb.Name.Length - 1, 1), out deck);
            _MainWindow.Decks[deck].SetPreviewDivFromComboboxIndex(cb.SelectedIndex);

            _MainWindow.SetupChanged = true;

            _MainWindow.Decks[deck].SendExternalValue(false, false);

        }


        /// <summary>
        /// Drop handler for sliders, range sliders and labels. A dragged MIDI button (Type 4, Id
        /// not 65536) is bound to the action for the drop target. A preset (Type 1 or 5) that
        /// carries captured settings is instead applied to the target deck. Only the first button
        /// of the dragged list is used.
        /// </summary>
        private void Slider_Drop(object sender, DragEventArgs e)
        {
            if (_MainWindow == null) return;

            List<PresetButton> theButtons = null;

            // The three formats are checked in order, so if several are present the last one found
            // (Settings, then Midis, then Presets) decides the list.
            if (e.Data.GetDataPresent("Presets"))
                theButtons = (List<PresetButton>)e.Data.GetData("Presets");

            if (e.Data.GetDataPresent("Midis"))
                theButtons = (List<PresetButton>)e.Data.GetData("Midis");

            if (e.Data.GetDataPresent("Settings"))
                theButtons = (List<PresetButton>)e.Data.GetData("Settings");

            if (theButtons == null) return;

            if (theButtons.Count == 0) return;


            Control dropTarget = (Control)sender;
            string name = dropTarget.Name;
            // The deck is read from the last character and the setting from the text before
            // "Deck": "sHueDeck3" gives deck 3 and name "sHue". A name like "lbAutoOn" has no
            // "Deck", is kept whole, and gets deck 0 because 'n' fails to parse.
            int deckAt = name.IndexOf("Deck");

            int deck;
            int.TryParse(name.Substring(name.Length - 1, 1), out deck);

            if (deckAt >= 0) name = name.Substring(0, deckAt);

            Midi.stAction action = new Midi.stAction();


            // Type 4 with an Id other than 65536 is treated as a MIDI button to bind; anything
            // else goes to the captured-settings branch.
            if (theButtons[0].Id != Constants.CLOCK && theButtons[0].Type == MIDI)
            {
                // Defaults in case the name matches no case: the action stays None with an empty
                // label, and the button is still rebound to that.
                action.Action = Midi.Actions.None;
                action.Deck = deck;

                string selectionName = "";

                int theDeck = -1;

                // For window-wide targets the held modifier picks the deck: Left Shift 1, Left Alt
                // 2, Right Alt 3, Right Shift 4. With none held the deck is -1, shown as " all
                // Decks". Only the cases that assign theDeck to action.Deck use it.
                if (Keyboard.IsKeyDown(Key.LeftShift))
                {
                    theDeck = 1;
                }
                else if (Keyboard.IsKeyDown(Key.LeftAlt))
                {
                    theDeck = 2;
                }
                else if (Keyboard.IsKeyDown(Key.RightAlt))
                {
                    theDeck = 3;
                }
                else if (Keyboard.IsKeyDown(Key.RightShift))
                {
                    theDeck = 4;
                }

                string sDeck = theDeck == -1 ? " all Decks" : " Deck" + theDeck.ToString();

                switch (name)
                {
                    case "sTransitTime":
                        action.Action = Midi.Actions.TransitTime;
                        selectionName = "Transition Time Deck" + deck.ToString();
                        break;
                    case "sTargetFps":
                        action.Action = Midi.Actions.FPS;
                        selectionName = "Frame Rate Deck" + deck.ToString();
                        break;
                    case "sAnimSpeed":
                        action.Action = Midi.Actions.AnimationSpeed;
                        selectionName = "Animation Speed Deck" + deck.ToString();
                        break;
                    case "sZoomSpeed":
                        action.Action = Midi.Actions.ZoomSpeed;
                        selectionName = "Zoom Speed   Deck" + deck.ToString();
                        break;
                    case "sZoomExp":
                        action.Action = Midi.Actions.ZoomExp;
                        selectionName = "Zoom Exponent Deck" + deck.ToString();
                        break;
                    case "sRotationSpeed":
                        action.Action = Midi.Actions.RotationSpeed;
                        selectionName = "Rotation Speed Deck" + deck.ToString();
                        break;
                    case "sWrapSpeed":
                        action.Action = Midi.Actions.WrapSpeed;
                        selectionName = "Wrap Speed Deck" + deck.ToString();
                        break;
                    case "sHorizonMotion":
                        action.Action = Midi.Actions.HorizonMotion;
                        selectionName = "Horizon Motion Deck" + deck.ToString();
                        break;
                    case "sVerticalMotion":
                        action.Action = Midi.Actions.VerticalMotion;
                        selectionName = "Vertical Motion Deck" + deck.ToString();
                        break;
                    case "sStretchSpeed":
                        action.Action = Midi.Actions.StretchSpeed;
                        selectionName = "Stretch Speed Deck" + deck.ToString();
                        break;
                    case "sWaveMode":
                        action.Action = Midi.Actions.WaveMode;
                        selectionName = "Wave Mode    Deck" + deck.ToString();
                        break;
                    case "sNegative":
                        action.Action = Midi.Actions.Negative;
                        selectionName = "Negative Deck" + deck.ToString();
                        break;
                    case "sR":
                        action.Action = Midi.Actions.R;
                        selectionName = "Red Deck" + deck.ToString();
                        break;
                    case "sG":
                        action.Action = Midi.Actions.G;
                        selectionName = "Green Deck" + deck.ToString();
                        break;
                    case "sB":
                        action.Action = Midi.Actions.B;
                        selectionName = "Blue Deck" + deck.ToString();
                        break;
                    case "sBrightness":
                        action.Action = Midi.Actions.Brightness;
                        selectionName = "Brightness Deck" + deck.ToString();
                        break;
                    case "sContrast":
                        action.Action = Midi.Actions.Contrast;
                        selectionName = "Contrast Deck" + deck.ToString();
                        break;
                    case "sGamma":
                        action.Action = Midi.Actions.Gamma;
                        selectionName = "Gamma Deck" + deck.ToString();
                        break;
                    case "sHue":
                        action.Action = Midi.Actions.Hue;
                        selectionName = "Hue Deck" + deck.ToString();
                        break;
                    case "sAlpha":
                        action.Action = Midi.Actions.Alpha;
                        selectionName = "Alpha Deck" + deck.ToString();
                        break;
                    case "sMirror":
                        action.Action = Midi.Actions.Mirror;
                        selectionName = "Mirror Deck" + deck.ToString();
                        break;
                    case "sCustom1":
                        action.Action = Midi.Actions.Custom1;
                        selectionName = "Custom1 Deck" + deck.ToString();
                        break;
                    case "sCustom2":
                        action.Action = Midi.Actions.Custom2;
                        selectionName = "Custom2 Deck" + deck.ToString();
                        break;
                    case "sCustom3":
                        action.Action = Midi.Actions.Custom3;
                        selectionName = "Custom3 Deck" + deck.ToString();
                        break;

                    case "sSaturation":
                        action.Action = Midi.Actions.Saturation;
                        selectionName = "Saturation Deck" + deck.ToString();
                        break;

                    // Range sliders map to one end by drop position: on a control 200 wide, a drop
                    // at X = 80 is in the left half and binds LumaKeyMin, while X = 120 binds
                    // LumaKeyMax.
                    case "sLumaKey":
                        Point posLuma = e.GetPosition(dropTarget);
                        if (posLuma.X < dropTarget.ActualWidth * 0.5)
                        {
                            action.Action = Midi.Actions.LumaKeyMin;
                            selectionName = "LumaKey Min Deck" + deck.ToString();
                        }
                        else
                        {
                            action.Action = Midi.Actions.LumaKeyMax;
                            selectionName = "LumaKey Max Deck" + deck.ToString();
                        }
                        break;

                    // Same half-width split as LumaKey: the left half binds similarity and the
                    // right half binds smoothness.
                    case "sChromaKey":
                        Point posChroma = e.GetPosition(dropTarget);
                        if (posChroma.X < dropTarget.ActualWidth * 0.5)
                        {
                            action.Action = Midi.Actions.ChromaKeySim;
                            selectionName = "ChromaKey Sim Deck" + deck.ToString();
                        }
                        else
                        {
                            action.Action = Midi.Actions.ChromaKeySmooth;
                            selectionName = "ChromaKey Smooth Deck" + deck.ToString();
                        }
                        break;

                    // These button names arrive both from direct drops and from ResetButton_Drop,
                    // which forwards every non-MIDI drop here.
                    case "btStrobeOn":
                        action.Action = Midi.Actions.StrobeGO;
                        selectionName = "STROBE   Deck" + deck.ToString();
                        break;

                    case "btStrobeOnOff":
                        action.Action = Midi.Actions.StrobeToggle;
                        selectionName = "STROBE Toggle  Deck" + deck.ToString();
                        break;

                    case "sStrobeSpeed":
                        action.Action = Midi.Actions.StrobeSpeed;
                        selectionName = "Strobe Speed Deck" + deck.ToString();
                        break;
                    case "sStrobePulseWidth":
                        action.Action = Midi.Actions.StrobeDuty;
                        selectionName = "Strobe Pulse Width Deck" + deck.ToString();
                        break;

                    // Same half-width split: the left half binds the effect minimum and the right
                    // half the maximum.
                    case "sStrobeEffectSpan":
                        Point posStrobeEffect = e.GetPosition(dropTarget);
                        if (posStrobeEffect.X < dropTarget.ActualWidth * 0.5)
                        {
                            action.Action = Midi.Actions.StrobeEffectMin;
                            selectionName = "Strobe Effect Min Deck" + deck.ToString();
                        }
                        else
                        {
                            action.Action = Midi.Actions.StrobeEffectMax;
                            selectionName = "Strobe Effect Max Deck" + deck.ToString();
                        }
                        break;

                    case "sBass":
                        action.Action = Midi.Actions.Bass;
                        selectionName = "Bass Deck" + deck.ToString();
                        break;
                    case "sMid":
                        action.Action = Midi.Actions.Mid;
                        selectionName = "Mid Deck" + deck.ToString();
                        break;
                    case "sTreble":
                        action.Action = Midi.Actions.Treble;
                        selectionName = "Treble Deck" + deck.ToString();
                        break;
                    // Auto-change targets have no deck digit, so the deck here is the parsed 0.
                    case "lbAutoOn":
                        action.Action = Midi.Actions.AutoChangeON;
                        selectionName = "AUTO CHANGE   ON";
                        break;
                    case "lbAutoOff":
                        action.Action = Midi.Actions.AutoChangeOFF;
                        selectionName = "AUTO CHANGE   OFF";
                        break;
                    // The global label actions take the deck chosen by the modifier keys instead
                    // of the parsed one.
                    case "lbSpoutSpriteFX0":
                        action.Action = Midi.Actions.SpoutSpriteFxBank0;
                        action.Deck = theDeck;
                        selectionName = "SPOUT SPRITE FX" + sDeck;
                        break;
                    case "lbSpriteFX0":
                        action.Action = Midi.Actions.SpriteFxBank0;
                        action.Deck = theDeck;
                        selectionName = "SPRITE FX " + sDeck;
                        break;
                    case "lbSpace":
                        action.Action = Midi.Actions.Space;
                        action.Deck = theDeck;
                        selectionName = "SPACE" + sDeck;
                        break;
                    case "lbBack":
                        action.Action = Midi.Actions.Back;
                        action.Deck = theDeck;
                        selectionName = "BACK" + sDeck;
                        break;
                    case "lbDelete":
                        action.Action = Midi.Actions.Delete;
                        action.Deck = theDeck;
                        selectionName = "DELETE" + sDeck;
                        break;
                }


                // RemoveSameMIDI gets the new action and deck before this button takes them over.
                // The button is then cleaned up, relabelled with the selection name and shown with
                // a black fill and no preview.
                _MainWindow.RemoveSameMIDI(action.Action, action.Deck);
                theButtons[0].Cleanup();
                theButtons[0].MiDi.Action = action.Action;
                theButtons[0].MiDi.Deck = action.Deck;
                theButtons[0].FileNamePath = selectionName;
                theButtons[0].PresetName = selectionName;
                theButtons[0].ToolTip = selectionName;
                theButtons[0].HavePreview = false;
                theButtons[0].rtRect.Fill = new SolidColorBrush(Colors.Black);
                theButtons[0].ShowName(true);

                // Move tells the drag source that the button was taken over by this target.
                e.Effects = DragDropEffects.Move;

                _MainWindow.SetupChanged = true;

            }
            else
            {
                // Type 1 and 5 buttons only act when they hold captured settings. Ctrl (either
                // side) held during the drop is passed on to ControlsTransit as a flag.
                if ((theButtons[0].Type == PRESET || theButtons[0].Type == SETTING))
                {
                    if (theButtons[0].ContainsSettingCapture)
                    {
                        bool ctrlDown = Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl);
                        _MainWindow.Decks[deck].ControlsTransit(theButtons[0], ctrlDown);
                    }
                }
            }

            // The drop is marked handled whichever branch ran, including drops that changed
            // nothing.
            if (e != null) e.Handled = true;

        }

        /// <summary>
        /// Drop handler for reset buttons. Only "Midis" data is handled here: a MIDI button becomes
        /// a reset binding for the setting the button resets. Any other drag, presets and settings
        /// included, is forwarded to Slider_Drop with the same sender.
        /// </summary>
        private void ResetButton_Drop(object sender, DragEventArgs e)
        {
            if (_MainWindow == null) return;

            List<PresetButton> theButtons = null;



            if (e.Data.GetDataPresent("Midis"))
                theButtons = (List<PresetButton>)e.Data.GetData("Midis");
            else
            {
                Slider_Drop(sender, e);
                return;
            }

            if (theButtons == null) return;

            if (theButtons.Count == 0) return;

            Control dropTarget = (Control)sender;

            string name = dropTarget.Name;
            int deckAt = name.IndexOf("Deck");

            int deck;
            // The name is parsed as in Slider_Drop: "btBassDeck2" gives deck 2 and name "btBass".
            int.TryParse(name.Substring(name.Length - 1, 1), out deck);

            if (deckAt >= 0) name = name.Substring(0, deckAt);

            Midi.stAction action = new Midi.stAction();

            // The same MIDI-button test as Slider_Drop. A button that fails it changes nothing,
            // but the event is still marked handled below.
            if (theButtons[0].Id != Constants.CLOCK && theButtons[0].Type == MIDI)
            {
                // Names with no case leave the action None and the label empty, and the button is
                // still rebound to that.
                action.Action = Midi.Actions.None;
                action.Deck = deck;

                string selectionName = "";

                switch (name)
                {
                    case "btAnimSpeed":
                        action.Action = Midi.Actions.AnimationSpeedReset;
                        selectionName = "Animation Speed Reset Deck" + deck.ToString();
                        break;
                    case "btZoomSpeed":
                        action.Action = Midi.Actions.ZoomSpeedReset;
                        selectionName = "Zoom Speed   Reset Deck" + deck.ToString();
                        break;
                    case "btZoomExp":
                        action.Action = Midi.Actions.ZoomExpReset;
                        selectionName = "Zoom Exponent Reset Deck" + deck.ToString();
                        break;
                    case "btRotationSpeed":
                        action.Action = Midi.Actions.RotationSpeedReset;
                        selectionName = "Rotation Speed Reset Deck" + deck.ToString();
                        break;
                    case "btWrapSpeed":
                        action.Action = Midi.Actions.WrapSpeedReset;
                        selectionName = "Wrap Speed Reset Deck" + deck.ToString();
                        break;
                    case "btHorizonMotion":
                        action.Action = Midi.Actions.HorizonMotionReset;
                        selectionName = "Horizon Motion Reset Deck" + deck.ToString();
                        break;
                    case "btVerticalMotion":
                        action.Action = Midi.Actions.VerticalMotionReset;
                        selectionName = "Vertical Motion Reset Deck" + deck.ToString();
                        break;
                    case "btStretchSpeed":
                        action.Action = Midi.Actions.StretchSpeedReset;
                        selectionName = "Stretch Speed Reset Deck" + deck.ToString();
                        break;
                    case "btWaveMode":
                        action.Action = Midi.Actions.WaveModeReset;
                        selectionName = "Wave Mode    Reset Deck" + deck.ToString();
                        break;
                    case "btR":
                        action.Action = Midi.Actions.RReset;
                        selectionName = "Red Reset Deck" + deck.ToString();
                        break;
                    case "btG":
                        action.Action = Midi.Actions.GReset;
                        selectionName = "Green Reset Deck" + deck.ToString();
                        break;
                    case "btB":
                        action.Action = Midi.Actions.BReset;
                        selectionName = "Blue Reset Deck" + deck.ToString();
                        break;
                    case "btBrightness":
                        action.Action = Midi.Actions.BrightnessReset;
                        selectionName = "Brightness Reset Deck" + deck.ToString();
                        break;
                    case "btContrast":
                        action.Action = Midi.Actions.ContrastReset;
                        selectionName = "Contrast Reset Deck" + deck.ToString();
                        break;
                    case "btGamma":
                        action.Action = Midi.Actions.GammaReset;
                        selectionName = "Gamma Reset Deck" + deck.ToString();
                        break;
                    case "btHue":
                        action.Action = Midi.Actions.HueReset;
                        selectionName = "Hue Reset Deck" + deck.ToString();
                        break;
                    case "btAlpha":
                        action.Action = Midi.Actions.AlphaReset;
                        selectionName = "Alpha Reset Deck" + deck.ToString();
                        break;
                    case "btMirror":
                        action.Action = Midi.Actions.MirrorReset;
                        selectionName = "Mirror Reset Deck" + deck.ToString();
                        break;
                    case "btCustom1":
                        action.Action = Midi.Actions.Custom1Reset;
                        selectionName = "Custom1 Reset Deck" + deck.ToString();
                        break;
                    case "btCustom2":
                        action.Action = Midi.Actions.Custom2Reset;
                        selectionName = "Custom2 Reset Deck" + deck.ToString();
                        break;
                    case "btCustom3":
                        action.Action = Midi.Actions.Custom3Reset;
                        selectionName = "Custom3 Reset Deck" + deck.ToString();
                        break;
                    case "btOverlaySprites":
                        action.Action = Midi.Actions.OverlaySprites;
                        selectionName = "Overlay Sprites Deck" + deck.ToString();
                        break;

                    case "btSaturation":
                        action.Action = Midi.Actions.SaturationReset;
                        selectionName = "Saturation Reset Deck" + deck.ToString();
                        break;
                    case "btLumaKey":
                        action.Action = Midi.Actions.LumaKeyReset;
                        selectionName = "LumaKey Reset Deck" + deck.ToString();
                        break;
                    case "btChromaKey":
                        action.Action = Midi.Actions.ChromaKeyReset;
                        selectionName = "ChromaKey Reset Deck" + deck.ToString();
                        break;
                    case "btStrobePulseWidth":
                        action.Action = Midi.Actions.StrobeDutyReset;
                        selectionName = "Strobe Pulse Width Reset Deck" + deck.ToString();
                        break;
                    case "btStrobeEffectSpan":
                        action.Action = Midi.Actions.StrobeEffectReset;
                        selectionName = "Strobe Effect Min Reset Deck" + deck.ToString();
                        break;
                    case "btBass":
                        action.Action = Midi.Actions.BassReset;
                        selectionName = "Bass Reset Deck" + deck.ToString();
                        break;
                    case "btMid":
                        action.Action = Midi.Actions.MidReset;
                        selectionName = "Mid Reset Deck" + deck.ToString();
                        break;
                    case "btTreble":
                        action.Action = Midi.Actions.TrebleReset;
                        selectionName = "Treble Reset Deck" + deck.ToString();
                        break;
                }
                // The binding is applied as in Slider_Drop, except that the fill is cleared to
                // null instead of black and HavePreview is left as it was.
                _MainWindow.RemoveSameMIDI(action.Action, action.Deck);
                theButtons[0].Cleanup();
                theButtons[0].MiDi.Action = action.Action;
                theButtons[0].MiDi.Deck = action.Deck;
                theButtons[0].FileNamePath = selectionName;
                theButtons[0].PresetName = selectionName;
                theButtons[0].ToolTip = selectionName;
                theButtons[0].rtRect.Fill = null;
                theButtons[0].ShowName(true);

                e.Effects = DragDropEffects.Move;

                // Flags the new binding so it is treated as a changed setup.
                _MainWindow.SetupChanged = true;

            }

            // Reached for every MIDI drop here, whether or not a binding was made.
            if (e != null) e.Handled = true;

        }
    }
}
