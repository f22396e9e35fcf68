/*
 * Drives the main window's hotkeys, preset preview capture, beat clock and shutdown. WPF key
 * events and a window message both feed MyWindow_KeyDown, which maps the held modifier to deck 1
 * to 4 and launches presets, sprites or favorites whose hotkey matches. A preview timer works
 * through presets that lack a jpg: it starts a live preview on one tick and, on the next tick,
 * asks for a capture by writing values under the Deck0 registry key. The BPM timer advances BpmCnt
 * each beat, passes the beat to favorites windows, and retunes its own interval from audio peaks
 * in the registry or from an Ableton Link session. Closing asks to save, then resets registry
 * sprite and text values and stops outputs and pending save tasks.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rug.Osc;
using System.Net.NetworkInformation;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Diagnostics;

using Microsoft.Win32;



using System.Windows.Shell;

using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;
using Image = System.Windows.Controls.Image;

using System.Windows.Threading;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Application = System.Windows.Application;
using Keyboard = System.Windows.Input.Keyboard;
using Button = System.Windows.Controls.Button;
using MessageBox = System.Windows.MessageBox;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using VL.IO.AbletonLink;
using System.Windows.Ink;
using SharpSpout;

namespace MilkDropUI
{
    /// <summary> 
    /// The main window for NestDrop
    /// </summary> 
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs one step of the preview builder per tick, so UpdatePresetPreview carries state
        /// between ticks. A preset whose live preview was started on the previous tick is captured
        /// now, then the next preset lacking a jpg gets its live preview started. Library presets
        /// are searched first, then type 1 favorites windows; when neither has work left,
        /// StopSpoutCapture is called.
        /// </summary>
        private void _UpdatePreviewTimer_Tick(object sender, EventArgs e)
        {
            string imageFileName;

            if (UpdatePresetPreview != null)
            {
                PresetButton preset = UpdatePresetPreview;
                // The capture target sits next to the preset with the same name, so presets\a.milk
                // is captured to presets\a.jpg; Capture is written as the DWORD 1 under the Deck0
                // key.
                imageFileName = Path.ChangeExtension(preset.FileNamePath, "jpg");
                RegistryKey reg = Registry.CurrentUser.CreateSubKey("SOFTWARE\\NI\\BDN\\Deck" + "0");
                reg.SetValue("CaptureFileName", imageFileName);
                reg.SetValue("Capture", 1, RegistryValueKind.DWord);
                reg.Close();
                // The live preview is stopped before the image is toggled off and on, with a 100
                // ms pause of the UI thread in between.
                preset.StopLivePreview();
                System.Threading.Thread.Sleep(100);
                preset.ShowPreview(false);
                preset.ShowPreview(true);
                preset.ShowName(ShowName);
            }
            // Cleared in every case, so only the search below decides whether another capture is
            // pending on the next tick.
            UpdatePresetPreview = null;

            foreach (var preset in Presets.Values)
            {
                // Only type 1 library entries without a PresetParent are candidates, and a preset
                // whose jpg already exists is skipped.
                if (preset.Type == 1)
                {
                    if (preset.PresetParent == null)
                    {
                        imageFileName = Path.ChangeExtension(preset.FileNamePath, "jpg");
                        if (!File.Exists(imageFileName))
                        {
                            //don't made live preview for file path of 256 character or more
                            bool IsPathError = false;                        

                            // Full paths of 256 characters or more, and paths that make
                            // GetFullPath throw, are skipped rather than previewed.
                            try
                            {
                                if (Path.GetFullPath(preset.FileNamePath).Length >= 256)
                                {
                                    IsPathError = true;
                                }
                            }
                            catch
                            {
                                IsPathError = true;
                            }

                            if (!IsPathError)
                            {
                                preset.StartLivePreview();
                                // When WP holds more than one panel, the first panel whose
                                // children include this button is scrolled into view.
                                if (WP.Items.Count > 1)
                                {
                                    foreach (System.Windows.Controls.Panel w in WP.Items)
                                    {
                                        if (w.Children.Contains(preset))
                                        {
                                            WP.ScrollIntoView(w);
                                            break;
                                        }
                                    }
                                }
                                UpdatePresetPreview = preset;
                                // Only one preset is started per tick; the next tick captures it.
                                break;
                            }
                        }                        
                    }
                }
            }
            // Favorites windows are searched only when the library has nothing left. The same jpg
            // and path-length tests apply, and the first match returns at once.
            if (UpdatePresetPreview == null)
            {
                foreach (var FavWin in FavoriteWinList)
                {
                    if (FavWin.Type == 1)
                    {
                        foreach (PresetButton preset in FavWin.Presets)
                        {
                            imageFileName = Path.ChangeExtension(preset.FileNamePath, "jpg");
                            if (!File.Exists(imageFileName))
                            {
                                //don't made live preview for file path of 256 character or more
                                bool IsPathError = false;                                

                                try
                                {
                                    if (Path.GetFullPath(preset.FileNamePath).Length >= 256)
                                    {
                                        IsPathError = true;
                                    }
                                }
                                catch
                                {
                                    IsPathError = true;
                                }

                                if (!IsPathError)
                                {
                                    preset.StartLivePreview();
                                    FavWin.ScrollIntoView(preset);
                                    UpdatePresetPreview = preset;
                                    return;
                                }
                            }
                        }
                    }
                }
            }
            // Reached only when neither the library nor any favorites window had a candidate.
            if (UpdatePresetPreview == null)
            {
                StopSpoutCapture();
            }
            return;
        }

        /// <summary>
        /// Enter in the hotkey box sends its text to a deck picked by the held modifier: LeftShift
        /// or no modifier gives 1, LeftAlt 2, RightAlt 3, RightShift 4. SystemKey is checked as
        /// well because Enter with Alt held arrives as Key.System. Escape returns focus to WP and
        /// clears the box only when there is a sender.
        /// </summary>
        public void txtHotkey_KeyDown(object sender, KeyEventArgs e)
        {
            if ((e.Key == Key.Return) || (e.SystemKey == Key.Return))
            {
                int deck = 1;
                if (System.Windows.Input.Keyboard.IsKeyDown(Key.LeftShift))
                {
                    deck = 1;
                }
                else if (System.Windows.Input.Keyboard.IsKeyDown(Key.LeftAlt))
                {
                    deck = 2;
                }
                else if (System.Windows.Input.Keyboard.IsKeyDown(Key.RightAlt))
                {
                    deck = 3;
                }
                else if (System.Windows.Input.Keyboard.IsKeyDown(Key.RightShift))
                {
                    deck = 4;
                }
                e.Handled = true;
                SendDeckText(deck);

            }
            else if (e.Key == Key.Escape)
            {
                WP.Focus();
                if (sender != null)
                {
                    txtHotkey.Text = "";
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Passes modifier releases seen by the hotkey box to Window_PreviewKeyUp, so the deck
        /// highlight and box colours also reset while the box has focus.
        /// </summary>
        public void txtHotKey_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.LeftShift || e.Key == Key.LeftAlt || e.Key == Key.RightAlt || e.Key == Key.RightShift)
            {
                Window_PreviewKeyUp(sender, e);
            }
        }

        /// <summary>
        /// Tab is taken in the preview phase, before WPF focus navigation, and passed to
        /// Window_KeyDown while Handled is still false, so MyWindow_KeyDown cycles the favorites
        /// window. Home and End scroll WP to its first or last item.
        /// </summary>
        public void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Tab)
            {
                Window_KeyDown(sender, e);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.Home)
            {
                WP.ScrollIntoView(WP.Items[0]);
                e.Handled = true;
                return;
            }
            if (e.Key == Key.End)
            {
                WP.ScrollIntoView(WP.Items[WP.Items.Count - 1]);
                e.Handled = true;
                return;
            }
        }

        public void Window_KeyDown(object sender, KeyEventArgs e)
        {
            // e.Handled is replaced by whatever MyWindow_KeyDown returns.
            e.Handled = MyWindow_KeyDown(e.Key, e.Handled, e.SystemKey);
        }

        /// <summary>
        /// Shared hotkey dispatcher for WPF key events and the window message in WndProc; a true
        /// result means the key is taken as handled. Modifier state is read live from Keyboard
        /// rather than from the arguments, so the deck is whatever modifier is held at call time:
        /// LeftShift 1, LeftAlt 2, RightAlt 3, RightShift 4.
        /// </summary>
        private bool MyWindow_KeyDown(System.Windows.Input.Key key, bool handled, Key SystemKey)
        {
            if ((key == Key.Tab) && !handled)
            {
                // The flag passed is whether either Shift key is held.
                NextFavWindowActive(System.Windows.Input.Keyboard.IsKeyDown(Key.LeftShift) || System.Windows.Input.Keyboard.IsKeyDown(Key.RightShift));
                return true;
            }
            switch (key)
            {
                case Key.Escape:
                    if (UpdatePresetPreview != null)
                    {
                        StopSpoutCapture();
                    }
                    break;
                case Key.System:
                    // With Alt held, WPF reports Key.System and puts the real key in SystemKey.
                    // Alt plus a letter, a digit or Backspace returns as handled here and never
                    // reaches the hotkey lookup below.
                    char keyChar = (char)KeyInterop.VirtualKeyFromKey(SystemKey);
                    if (Char.IsLetterOrDigit(keyChar) || SystemKey == Key.Back) { return true; }
                    break;
                case Key.Capital:
                    // check if caps-lock is on and activate manual bpm state if activated
                    if (this.Manual == ((Keyboard.GetKeyStates(Key.Capital) & KeyStates.Toggled) == KeyStates.Toggled))
                    {
                        // Runs only when Manual equals the caps-lock toggled state, for example
                        // Manual true with caps-lock toggled on, and passes the current Manual
                        // value.
                        SetAutoChangeState(this.Manual);
                    }
                    break;

            }

            // Highlights the favorites button for the held modifier's deck with a 3 px border and
            // paints the hotkey box with that button's border brush. LeftShift is ignored while
            // LeftCtrl is down because Ctrl+LeftShift tags favourites below. Window_PreviewKeyUp
            // undoes this on release.
            if (System.Windows.Input.Keyboard.IsKeyDown(Key.LeftShift) && !System.Windows.Input.Keyboard.IsKeyDown(Key.LeftCtrl))
            {
                btnFav1.BorderThickness = new Thickness(3);
                txtHotkey.Background = btnFav1.BorderBrush;
                txtHotkey.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
            }
            else if (System.Windows.Input.Keyboard.IsKeyDown(Key.LeftAlt))
            {
                btnFav2.BorderThickness = new Thickness(3);
                txtHotkey.Background = btnFav2.BorderBrush;
                txtHotkey.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
            }
            else if (System.Windows.Input.Keyboard.IsKeyDown(Key.RightAlt))
            {
                btnFav3.BorderThickness = new Thickness(3);
                txtHotkey.Background = btnFav3.BorderBrush;
                txtHotkey.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
            }
            else if (System.Windows.Input.Keyboard.IsKeyDown(Key.RightShift))
            {
                btnFav4.BorderThickness = new Thickness(3);
                txtHotkey.Background = btnFav4.BorderBrush;
                txtHotkey.Foreground = new SolidColorBrush(System.Windows.Media.Colors.Black);
            }

            // Hotkeys fire only while neither text box has focus and no FloatEditor is open. deck
            // stays -1 when no modifier is held: a matched button then uses its default deck, and
            // Space or Return reaches every deck.
            if (!txtHotkey.IsFocused && !txtSearch.IsFocused && FloatEditor == null)
            {
                int deck = -1;
                if (Keyboard.IsKeyDown(Key.LeftShift))
                {
                    deck = 1;
                }
                else if (Keyboard.IsKeyDown(Key.LeftAlt))
                {
                    deck = 2;
                }
                else if (Keyboard.IsKeyDown(Key.RightAlt))
                {
                    deck = 3;
                }
                else if (Keyboard.IsKeyDown(Key.RightShift))
                {
                    deck = 4;
                }
                Key k;
                if (key == Key.System)
                {
                    k = SystemKey;
                    // Alt combinations stop here as handled, before any hotkey lookup.
                    return true;
                }
                k = key;

                char keyChar = (char)KeyInterop.VirtualKeyFromKey(k);
                if (Char.IsLetterOrDigit(keyChar))
                {
                    string hotkey;
                    // Hotkey strings come from Key names. Digit keys drop the leading D, so D7
                    // becomes "7", while letters keep their upper-case name, such as "C".
                    if (k >= Key.D0 && k <= Key.D9)
                    {
                        hotkey = k.ToString().Substring(1);
                    }
                    else
                    {
                        hotkey = k.ToString();
                    }
                    //Preset Fav system string
                    if (System.Windows.Input.Keyboard.IsKeyDown(Key.LeftCtrl) && System.Windows.Input.Keyboard.IsKeyDown(Key.LeftShift) && Decks[1].ActivePreset != null)
                    {
                        // Ctrl+LeftShift with a preset on deck 1 tags that preset with a favourite
                        // colour. Digits 1 to 5 index FavFilter, and while the key with virtual
                        // code 0xC0 is held any digit gets through to TryParse. A letter fails
                        // TryParse and falls through to the hotkey search.
                        if ("12345".Contains(hotkey) || Keyboard.IsKeyDown(KeyInterop.KeyFromVirtualKey(0xC0)))
                        {
                            if (int.TryParse(hotkey, out int val))
                            {
                                // Pressing the colour the preset already has resets it to black,
                                // so the same shortcut toggles the tag.
                                if (Decks[1].ActivePreset.GetFavorite() != FavFilter[val].Color)
                                {
                                    Decks[1].ActivePreset.SetFavorite(FavFilter[val].Color);
                                }
                                else
                                {
                                    Decks[1].ActivePreset?.SetFavorite(Color.FromRgb(0, 0, 0));
                                }
                                return true;
                            }
                        }
                    }

                    // Only the first library preset with this hotkey is launched, and Ctrl as the
                    // sole modifier is passed as the last flag. A deck taken here from the
                    // preset's default stays set, so favorites with the same hotkey below go to
                    // that same deck.
                    foreach (var p in Presets.Values)
                    {
                        if (p.GetHotKey() == hotkey)
                        {
                            if (deck < 0)
                            {
                                deck = p.GetDefaultDeck();
                            }
                            SetActivePreset(p, deck, -1, Keyboard.Modifiers == ModifierKeys.Control);
                            break;
                        }
                    }
                    // Every favorites window is checked, and the first matching button in each one
                    // is used. Type 5 windows activate the button through SettingActive instead of
                    // SetActivePreset.
                    foreach (var FavWin in FavoriteWinList)
                    {
                        foreach (PresetButton favPreset in FavWin.Presets)
                        {
                            if (favPreset.GetHotKey() == hotkey)
                            {
                                if (deck < 0)
                                {
                                    deck = favPreset.GetDefaultDeck();
                                }
                                if (FavWin.Type == 5)
                                {
                                    favPreset.SettingActive(deck, true);
                                }
                                else
                                {
                                    SetActivePreset(favPreset, deck, -1, Keyboard.Modifiers == ModifierKeys.Control);
                                }
                                break;
                            }
                        }
                    }
                    // Ctrl+C copies the full path of deck 1's active preset. It runs after the
                    // hotkey search, so a preset bound to C is launched as well.
                    if (hotkey == "c" || hotkey == "C")
                    {
                        if (System.Windows.Input.Keyboard.Modifiers == ModifierKeys.Control)
                        {
                            if (Decks[1].ActivePreset != null)
                            {
                                System.Windows.Clipboard.SetText(Path.GetFullPath(Decks[1].ActivePreset.FileNamePath));
                            }

                        }
                    }
                }
                else if (k == Key.Back)
                {
                    // Backspace and Delete default to deck 1 and call SetActivePreset with no
                    // preset, passing -1 and 4 respectively as the third argument.
                    if (deck < 0)
                    {
                        deck = 1;
                    }
                    SetActivePreset(null, deck, -1, Keyboard.Modifiers == ModifierKeys.Control);
                }
                else if (k == Key.Delete)
                {
                    if (deck < 0)
                    {
                        deck = 1;
                    }
                    SetActivePreset(null, deck, 4, Keyboard.Modifiers == ModifierKeys.Control);
                }
                else if (k == Key.Space || k == Key.Return)
                {
                    // With no modifier held, deck is -1, which PlayNext treats as every deck;
                    // Return always passes true for the Ctrl flag.
                    PlayNext(deck, Keyboard.Modifiers == ModifierKeys.Control || k == Key.Return);
                }
                else if (k == Key.Escape)
                {
                    // Escape clears one thing per press, in this order: a running preview capture,
                    // then a pending favourite update, then the favorites filter and both text
                    // boxes.
                    if (UpdatePresetPreview != null)
                    {
                        StopSpoutCapture();
                    }
                    else if (UpdatePresetFav >= 0)
                    {
                        UpdatePresetFav = -1;
                    }
                    else
                    {
                        ApplyPresetFavFilter(true);
                        txtSearch.Text = "";
                        txtHotkey.Text = "";
                    }
                }


            }
            // Keys acted on in the branches above still return false, so Window_KeyDown leaves
            // them unhandled.
            return false;
        }

        /// <summary>
        /// Undoes the highlight set in MyWindow_KeyDown. A null argument resets all four favorites
        /// buttons to 1 px, changing only those not already at 1, and restores the hotkey box
        /// colours from txtSearch.
        /// </summary>
        public void Window_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (e == null)
            {
                txtHotkey.Background = txtSearch.Background;
                txtHotkey.Foreground = txtSearch.Foreground;
                if (btnFav1.BorderThickness.Left != 1) { btnFav1.BorderThickness = new Thickness(1); }
                if (btnFav2.BorderThickness.Left != 1) { btnFav2.BorderThickness = new Thickness(1); }
                if (btnFav3.BorderThickness.Left != 1) { btnFav3.BorderThickness = new Thickness(1); }
                if (btnFav4.BorderThickness.Left != 1) { btnFav4.BorderThickness = new Thickness(1); }

            }
            else
            {
                // Each released modifier resets its own favorites button. Alt releases can arrive
                // as Key.System with the real key in SystemKey, so both forms are tested.
                if (e.Key == Key.LeftShift)
                {
                    btnFav1.BorderThickness = new Thickness(1);
                }
                else if ((e.Key == Key.System && e.SystemKey == Key.LeftAlt) || e.Key == Key.LeftAlt)
                {
                    btnFav2.BorderThickness = new Thickness(1);
                }
                else if ((e.Key == Key.System && e.SystemKey == Key.RightAlt) || e.Key == Key.RightAlt)
                {
                    btnFav3.BorderThickness = new Thickness(1);
                }
                else if (e.Key == Key.RightShift)
                {
                    btnFav4.BorderThickness = new Thickness(1);
                }
                // Releasing any of the four deck modifiers restores the box colours, even while
                // another modifier is still held.
                if (e.Key == Key.LeftShift || e.SystemKey == Key.LeftAlt || e.SystemKey == Key.RightAlt || e.Key == Key.LeftAlt || e.Key == Key.RightAlt || e.Key == Key.RightShift)
                {
                    txtHotkey.Background = txtSearch.Background;
                    txtHotkey.Foreground = txtSearch.Foreground;

                }
            }
        }

        public void Window_KeyUp(object sender, KeyEventArgs e)
        {
        }
        /// <summary>
        /// Asks a favorites window for its next entry relative to what the deck is showing. Type 1
        /// windows start from the id of the deck's active preset and type 2 windows from the last
        /// sprite in the deck's history, using -1 when there is none; type 5 windows keep their own
        /// position. Other types and a null window give null.
        /// </summary>
        private PresetButton GetNextPreset(int Deck, FavoriteWin FavWin, bool randomize = false)
        {
            if (FavWin != null)
            {
                if (FavWin.Type == 1)// Preset navigator
                {
                    return FavWin.PlayNext(Decks[Deck].ActivePreset != null ? Decks[Deck].ActivePreset.Id : -1, randomize);
                }
                if (FavWin.Type == 2)// Sprite navigator
                {
                    return FavWin.PlayNext(Decks[Deck].SpriteHistory.Count > 0 ? Decks[Deck].SpriteHistory.Last().Id : -1, randomize);
                }
                if (FavWin.Type == 5)
                {
                    return FavWin.PlayNext(-1);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first favorites window that is active, visible and bound to the deck, or
        /// null when there is none.
        /// </summary>
        private FavoriteWin GetActiveFavWin(int Deck)
        {
            foreach (var FavWin in FavoriteWinList)
            {
                if (FavWin.Active && FavWin.GetDeck() == Deck && FavWin.Visibility == Visibility.Visible)
                {
                    return FavWin;
                }
            }
            return null;
        }

        /// <summary>
        /// Advances every active, visible favorites window bound to the deck, or all of them when
        /// Deck is 0 or less, each on its own deck. AutochangeInstant takes the argument only for
        /// the SetActivePreset call and is then put back to true. Type 5 windows activate the next
        /// button through SettingActive instead.
        /// </summary>
        private void PlayNext(int Deck, bool Ctrl, bool bAutochangeInstant = true)
        {
            foreach (var FavWin in FavoriteWinList)
            {
                if (FavWin is not null && FavWin.Active && FavWin.Visibility == Visibility.Visible)
                {
                    if (FavWin.GetDeck() == Deck || Deck <= 0)
                    {
                        PresetButton p = GetNextPreset(FavWin.GetDeck(), FavWin);
                        if (p != null)
                        {
                            if (FavWin.Type != 5)
                            {
                                int d = FavWin.GetDeck();
                                Decks[d].AutochangeInstant = bAutochangeInstant;
                                SetActivePreset(p, d, 4, Ctrl);
                                Decks[d].AutochangeInstant = true;
                            }
                            else
                            {
                                p.SettingActive(-1, true, Ctrl);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Steps back in each matching window. Type 1 windows call SetActivePreset with no preset
        /// on their deck, and type 5 windows move PlayIndex back by one with wrap-around, so index
        /// 0 in a five-entry window goes to 4.
        /// </summary>
        private void PlayPreviousPreset(int Deck, Boolean Ctrl)
        {
            foreach (var FavWin in FavoriteWinList)
            {
                if (FavWin is not null && FavWin.Active && FavWin.Visibility == Visibility.Visible)
                {
                    if (FavWin.GetDeck() == Deck || Deck <= 0)
                    {
                        if (FavWin.Type == 1)
                        {
                            SetActivePreset(null, FavWin.GetDeck(), -1, Ctrl);
                        }
                        else if (FavWin.Type == 5)
                        {
                            FavWin.PlayIndex--;
                            if (FavWin.PlayIndex < 0)
                            {
                                FavWin.PlayIndex = FavWin.Presets.Count - 1;
                            }
                            FavWin.Presets[FavWin.PlayIndex].SettingActive(-1, true, Ctrl);
                        }
                    }

                }
            }
        }

        /// <summary>
        /// Matches any window whose type ends in 2, such as 2 or 12, and on that window's deck
        /// calls SetActivePreset with no preset and 4, as Delete does.
        /// </summary>
        private void PlayPreviousSprite(int Deck, Boolean Ctrl)
        {
            foreach (var FavWin in FavoriteWinList)
            {
                if (FavWin is not null && FavWin.Active && FavWin.Visibility == Visibility.Visible)
                {
                    if (FavWin.Type % 10 == 2)
                    {
                        if (FavWin.GetDeck() == Deck || Deck <= 0)
                        {
                            SetActivePreset(null, FavWin.GetDeck(), 4, Ctrl);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Saves to the current setup file; SetupChanged is not cleared here.
        /// </summary>
        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            WriteConfigFile(CurrentSettingFileName);
        }

        /// <summary>
        /// Right-click works as Save As. After the write to the chosen xml file, that file becomes
        /// CurrentSettingFileName, the title becomes the program name plus the file name without
        /// extension, and SetupChanged is cleared.
        /// </summary>
        private void btnSave_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            SaveFileDialog saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filter = "Setup file (xml)|*.xml";
            if (saveFileDialog.ShowDialog() == true)
            {
                WriteConfigFile(saveFileDialog.FileName);
                CurrentSettingFileName = saveFileDialog.FileName;
                this.Title = ProgramName + " - " + Path.GetFileNameWithoutExtension(CurrentSettingFileName);
                this.SetupChanged = false;
            }
        }

        /// <summary>
        /// Asks before closing, then releases outputs. With unsaved changes, Cancel keeps the
        /// window open, Yes saves to DefaultFileName and keeps the window open if that write fails,
        /// and No quits without saving; with no changes, a Yes/No confirmation is shown. Every path
        /// that keeps the window open sets Topmost back to false.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Before decks exist, the window closes with no prompt and no cleanup.
            if (Decks == null)
            {
                return;
            }
            this.Topmost = true;
            // with auto save on, the last changes are written, after any pending write, without asking
            if (AutoSave && SetupChanged)
            {
                Task.WaitAll(Savingtasks.ToArray());
                WriteConfigFile(CurrentSettingFileName);
            }
            if (this.SetupChanged)
            {
                MessageBoxResult result = MessageBox.Show("Do you wish to save before quitting NestDrop?",
                                                  "SAVE and QUIT",
                                                  MessageBoxButton.YesNoCancel,
                                                  MessageBoxImage.Question,
                                                  MessageBoxResult.Cancel);
                if (result == MessageBoxResult.Cancel)
                {
                    e.Cancel = true;
                    this.Topmost = false;
                    return;
                }
                if (result == MessageBoxResult.Yes)
                {
                    if (!WriteConfigFile(DefaultFileName))
                    {
                        e.Cancel = true;
                        this.Topmost = false;
                        return;
                    }
                }
            }
            else
            {
                MessageBoxResult result = MessageBox.Show("Do you really want to quit NestDrop?",
                                                  "QUIT",
                                                  MessageBoxButton.YesNo,
                                                  MessageBoxImage.Question,
                                                  MessageBoxResult.No);
                if (result == MessageBoxResult.No)
                {
                    e.Cancel = true;
                    this.Topmost = false;
                    return;
                }
            }
            // Teardown runs in this order: previews stop loading, NDI is destroyed in ProMode 2,
            // registry sprite and text values are reset, then MIDI, OSC, Spout and preview
            // processes are stopped.
            LoadPreview = false;
            if (ProMode == 2)
            {
                DestroyNDI();
            }
            // Registry keys Deck0 through DeckN, where N is the length of Decks, get every
            // SpriteId_ slot set to -1. Deck0 has two slots and the others have MAX_SPRITE slots;
            // the others also get textId 0 and empty text.
            for (int i = 0; i <= Decks.Length; i++)
            {
                RegistryKey reg = Registry.CurrentUser.CreateSubKey("SOFTWARE\\NI\\BDN\\Deck" + i);
                int j = 0;
                while (j < (i == 0 ? 2 : MilkDropUI.MainWindow.MAX_SPRITE))
                {
                    reg.SetValue("SpriteId_" + j, -1);
                    j++;
                }
                if (i > 0)
                {
                    reg.SetValue("textId", 0);
                    reg.SetValue("text", "");
                }
                reg.Close();
            }
            CloseMidiDeviceOut();
            StopOscInput();
            StopOscOutput();
            if (Spout != null)
            {
                StopSpout();
                Spout.Dispose();
                Spout = null;
            }
            // Every process named SpoutPreviewName is killed.
            var processes = Process.GetProcessesByName(SpoutPreviewName);
            foreach (var process in processes)
            {
                process.Kill();
            }
            // Waits for pending save tasks before the window closes; any exception they raise is
            // swallowed.
            try
            {
                Task.WaitAll(Savingtasks.ToArray());
            }
            catch
            {
            }
        }

        public event EventHandler ResizeEnd;

        /// <summary>
        /// Window hook. WM_SIZE restarts a 100 ms background timer, so OnResizeEnd runs once after
        /// sizing pauses. Message 0x8001 carries a virtual-key code in wParam and runs the same
        /// hotkey dispatch as a key press, with no system key and the result discarded. It returns
        /// 0 and leaves handled false, so WPF still processes every message.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case 0x0005:
                    if (this._OnResizeEndTimer == null)
                    {
                        this._OnResizeEndTimer = new DispatcherTimer(DispatcherPriority.Background);
                        this._OnResizeEndTimer.Tick += new EventHandler(OnResizeEnd);
                        this._OnResizeEndTimer.Interval = new TimeSpan(1000000); // 100 milliseconds
                    }
                    this._OnResizeEndTimer.Stop();
                    this._OnResizeEndTimer.Start();

                    break;
                case 0x8001:
                    int virtualKeyCode = wParam.ToInt32();
                    Console.WriteLine(string.Format("Received key: {0}", virtualKeyCode));

                    Key key = KeyInterop.KeyFromVirtualKey(virtualKeyCode);
                    Key systemKey = Key.None;
                    MyWindow_KeyDown(key, false, systemKey);
                    break;
            }
            return (IntPtr)0;
        }

        /// <summary>
        /// Rebuilds the preset library only when the column count changes. The count is (width
        /// minus SCROLL_WIDTH) / 100 with integer division: 1,250 px with a SCROLL_WIDTH of 50
        /// gives 12 columns.
        /// </summary>
        private void OnResizeEnd(object sender, EventArgs e)
        {
            this._OnResizeEndTimer.Stop();

            if (((int)Math.Max(this.ActualWidth, Width) - SCROLL_WIDTH) / 100 != OldColumns)
            {
                UpdatePresetLibrary();
            }
        }

        private void btnSettings_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
        }

        /// <summary>
        /// Fires once per beat. BpmCnt is the beat position used for the bar and BpmCntTotal counts
        /// every beat. pgBpmBar shows the position 1 to Beat, and a bar boundary calls BpmResync,
        /// which restarts this timer. The interval is then retuned from Ableton Link or from audio
        /// peaks.
        /// </summary>
        private void _BpmTimer_Tick(object sender, EventArgs e)
        {
            // a count of 0 or less runs as the 1 beat that SetNewBeat shows
            if (Beat < 1) Beat = 1;
            BpmCnt++;
            BpmCntTotal++;
            // ResyncOnPreset is forced to false while favorites windows receive the beat and
            // restored afterwards, so any read of it during SetBeat sees false. Each window gets
            // 1/Beat as its step, for example 0.25 for 4 beats.
            bool reSyncOnPresetState = ResyncOnPreset;
			ResyncOnPreset = false;
			double addBeat = 1.0/Beat;
            foreach (var FavWin in FavoriteWinList)
            {

                FavWin?.SetBeat(BpmCnt, Beat, addBeat);
            }
			ResyncOnPreset = reSyncOnPresetState;
			pgBpmBar.Value = (BpmCnt % Beat) + 1;
            // At a bar boundary, such as BpmCnt 8 with Beat 4, the taskbar is set to full progress
            // in Error state when the clock is not manual and setup is done, before BpmResync
            // restarts the timer.
            if ((BpmCnt % Beat) == 0)
            {
                if (!this.Manual && InitDone)
                {
                    this.TaskbarItemInfo.ProgressValue = 1;
                    this.TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Error;
                }
                BpmResync();
            }
            // InactivityTick is reset when the Link peer count changes; six ticks later the label
            // switches from peers back to the beat count.
            if (InactivityTick == 6)
            {
                lbBeat.Content = Beat.ToString() + " Beats";
            }
            if (InitDone && Beat > 0)
            {
                try
                {
                    TaskbarItemInfo.ProgressState = Manual ? System.Windows.Shell.TaskbarItemProgressState.Paused : System.Windows.Shell.TaskbarItemProgressState.Normal;
                    // Progress runs from 1/Beat to 1 across the bar, for example 0.25, 0.5, 0.75
                    // and 1 for four beats; Paused state marks manual mode.
                    TaskbarItemInfo.ProgressValue = ((BpmCnt % Beat) + 1.0) / Beat;
                }
                catch
                {
                }
            }
            InactivityTick++;
            // With Link enabled, the instance is created on first use and polled each beat for
            // beat time, tempo and peer count.
            if (BpmAbleton)
            {
                if (Alink == null)
                {
                    Alink = AbletonLink.Instance;
                    spBpm.Background = ColorBpmAbleton;
                    lbBpmMode.Content = "LINK";
                }
                double beatTime;
                double phase;
                double abletonBpm;
                double linkTime;
                double linkQuantum;
                int peers;
                Alink.Update(out beatTime, out phase, out abletonBpm, out linkTime, out linkQuantum, out peers);
                if (this.AbletonPeers != peers)
                {
                    lbBeat.Content = peers.ToString() + " Peer" + (peers > 1 ? "s" : "");
                    InactivityTick = 0;
                    this.AbletonPeers = peers;
                }
                // As a Link follower, a changed session tempo resets the interval to one beat in
                // 100 ns ticks (120 BPM gives 500 ms, that is 5,000,000 ticks), updates the label
                // and pushes the tempo to the deck strobes. When enabled, animation speed scales
                // by bpm over BpmSpeedReference, for example 150/120 = 1.25.
                if (!this.bAbletonMaster)
                {
                    if (abletonBpm > 0 && abletonBpm != this.bpm)
                    {
                        _BpmTimer.Interval = new TimeSpan((long)Math.Round((60000.0 / abletonBpm) * 10000.0));
                        lbBpm.Content = Math.Round(abletonBpm).ToString() + " BPM";
                        this.bpm = abletonBpm;

                        if (BpmModulateSpeed && BpmSpeedReference > 0)
                        {
                            SetAnimationSpeed(bpm / BpmSpeedReference);
                        }

                        for (int i = 1; i <= 4; i++)
                        {
                            if (Decks[i].Strobe != null)
                            {
                                Decks[i].Strobe.Bpm = this.bpm;
                            }
                        }
                    }
                    // BpmCnt follows the session's beat time minus the offset captured by
                    // BpmResync(true). Delta is the distance to the nearest whole beat in ms: a
                    // beat time of 10.9 at 120 BPM gives 0.1 × 500 = 50 ms added to the next
                    // interval.
                    if (this.bpm != 0)
                    {
                        BpmCnt = (int)Math.Round(beatTime - BpmCntOffset);
                        double Delta = (Math.Round(beatTime) - beatTime) * 60000 / this.bpm;
                        BpmTimeLineResync(Delta);
                    }
                }
                else
                {
                    // As Link master, the tap tempo is cleared and the interval is retuned from
                    // audio peaks, as it is without Link.
                    this.bpmTap = 0;
                    BpmTimeLineResync();
                }
                if (SettingWindow != null)
                {
                    SettingWindow.lbAbleton.Content = abletonBpm.ToString("0.##") + " BPM, " + peers.ToString() + " Peer" + (peers > 1 ? "s" : "");
                }
            }
            else
            {
                BpmTimeLineResync();
            }
        }

        /// <summary>
        /// Applies the same speed factor to decks 1 to 4.
        /// </summary>
        public void SetAnimationSpeed(double ScaleValue)
        {
            for (int k = 1; k <= 4; k++)
            {
                Decks[k].AnimationSpeed = ScaleValue;
            }
        }
        /// <summary>
        /// Disposes the Link instance and sets the tempo indicator back to MIDI when BpmUseMidi,
        /// otherwise to AUTO when no tap tempo is set, or else MAN. AbletonPeers of -1 makes the
        /// next Link poll show its peer count, since no real count equals -1.
        /// </summary>
        public void StopAbletonLink()
        {
            if (this.Alink != null)
            {
                this.Alink.Dispose();
            }
            this.Alink = null;
            this.AbletonPeers = -1;
            if (SettingWindow != null)
            {
                SettingWindow.lbAbleton.Content = "";
            }
            spBpm.Background = BpmUseMidi ? ColorBpmMIDI : (bpmTap == 0 ? ColorBpmAuto : ColorBpmManual);
            lbBpmMode.Content = BpmUseMidi ? "MIDI" : (bpmTap == 0 ? "AUTO" : "MAN");
        }

        /// <summary>
        /// Restarts the beat timer so the next tick comes one full interval from now; ResetCnt also
        /// zeroes the counter and the bar. In ProMode above 0 with Link enabled, it polls Link,
        /// stores the rounded beat time as BpmCntOffset when ResetCnt is set, and syncs tempo with
        /// Link. In any ProMode above 0, it writes the current Unix time in ms as the QWORD
        /// StrobeStart for decks 1 to NbDecks.
        /// </summary>
        public void BpmResync(bool ResetCnt = false)
        {
            if (ResetCnt)
            {
                this.BpmCnt = 0;
                this.pgBpmBar.Value = 0;
            }
            if (ProMode > 0)
            {
                if (this.BpmAbleton)
                {
                    if (Alink == null)
                    {
                        Alink = AbletonLink.Instance;
                    }
                    double beatTime;
                    double phase;
                    double abletonBpm;
                    double linkTime;
                    double linkQuantum;
                    int peers;
                    Alink.Update(out beatTime, out phase, out abletonBpm, out linkTime, out linkQuantum, out peers);
                    if (ResetCnt)
                    {
                        BpmCntOffset = Math.Round(beatTime);
                    }
                    spBpm.Background = ColorBpmAbleton;
                    lbBpmMode.Content = "LINK";
                    if (this.bAbletonMaster)
                    {
                        //Ableton Link become Master, we force new beat here to be sure the next beat will be here
                        Alink.ForceBeatAtTime(this.BpmCntTotal);
                        // As master, the session gets a forced beat at BpmCntTotal and takes this
                        // clock's tempo when the two differ; as follower, this clock takes the
                        // session tempo.
                        if (abletonBpm != this.bpm)
                        {
                            Alink.Tempo = this.bpm;
                        }
                    }
                    else
                    {
                        if (abletonBpm != this.bpm)
                        {
                            this.bpm = Alink.Tempo;
                        }
                    }
                }
                DateTimeOffset dto = DateTimeOffset.Now;
                long epoch = dto.ToUnixTimeMilliseconds();
                for (int k = 1; k <= NbDecks; k++)
                {
                    Microsoft.Win32.RegistryKey reg = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\NI\\BDN\\Deck" + k.ToString());
                    if (reg != null)
                    {
                        reg.SetValue("StrobeStart", epoch, RegistryValueKind.QWord);
                        reg.Close();
                    }
                }
            }
            this._BpmTimer.Stop();
            this._BpmTimer.Start();            
        }

        /// <summary>
        /// Retunes the beat interval. Unless the clock is following a Link session, Corr is
        /// recomputed from LastPeakMs, the Unix ms time of the last audio peak read from the
        /// registry. The correction is divided by Beat minus the beat's place in the bar (BpmCnt
        /// % Beat), or by 1 when Beat is 0, to spread it across the remaining beats.
        /// </summary>
        private void BpmTimeLineResync(double Corr = 0)
        {
            if (this.bpm == 0)
            {
                return;
            }
            if (BpmAbleton == false || (BpmAbleton && bAbletonMaster))
            {
                RegistryKey reg = Registry.CurrentUser.CreateSubKey("SOFTWARE\\NI\\BDN", false);
                if (reg != null)
                {
                    long peak = Convert.ToInt64(reg.GetValue("LastPeakMs", 0));
                    reg.Close();
                    long nowMs = DateTimeOffset.Now.ToUnixTimeMilliseconds();
                    long waitforBeat = (long)(60000.0 / this.bpm);
                    // Example at 120 BPM (500 ms per beat) with Beat 4 and BpmCnt 2: a peak 100 ms
                    // ago gives Corr -100/2 = -50 ms; a peak 600 ms ago gives peakdelta -100 and
                    // the same -50 ms; a peak 300 ms ago gives peakdelta 200 and Corr +100 ms.
                    // Outside these windows, Corr keeps its argument.
                    long peakdelta = waitforBeat - (nowMs - peak);
                    // LastPeakMs listener: writes the epoch timestamp of the peak detection by the audio itself
                    if ((nowMs - peak < waitforBeat / 2 && nowMs - peak > 1) || (peakdelta > -waitforBeat / 2 && peakdelta < -1))
                    {
                        // Peak is before next beat (positive peakdelta), its a real peak
                        // OR
                        // Peak is AFTER last beat (negative peakdelta), its a real peak

                        if (nowMs - peak < waitforBeat / 2)
                        {
                            Corr = ((double)(peak - nowMs)) / ((double)(Beat != 0 ? Beat - BpmCnt % Beat : 1));
                        }
                        else
                        {
                            Corr = ((double)peakdelta) / ((double)(Beat != 0 ? Beat - BpmCnt % Beat : 1));
                        }
                    }
                    else if (peakdelta < waitforBeat / 2 && peakdelta > 1)
                    {
                        Corr = ((double)peakdelta) / ((double)(Beat != 0 ? Beat - BpmCnt % Beat : 1));
                    }
                }
            }
            try
            {
                // The interval changes only when it differs from the current one by more than
                // 100,000 ticks (10 ms), and is then set 50,000 ticks (5 ms) short. At 120 BPM
                // with Corr -50 this gives 4,500,000 ticks, stored as 4,450,000 when the current
                // interval is 5,000,000. Exceptions here are ignored.
                long NewInterval = (long)Math.Round((60000 / this.bpm + Corr) * 10000.0);
                if (Math.Abs(NewInterval - _BpmTimer.Interval.Ticks) > 100000)
                {
                    _BpmTimer.Interval = new TimeSpan(NewInterval - 50000);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Records where a press on the hotkey box began and allows one new drag.
        /// </summary>
        private void txtHotkey_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            _startPoint = e.GetPosition(null);
            DragDone = false;
        }

        private void txtHotkey_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Get the current mouse position
            Point mousePos = e.GetPosition(null);
            Vector diff = _startPoint - mousePos;

            // Once the left button has moved more than twice the system drag distance, the box
            // text is dragged as Text data for copy or move. DragDone blocks a second drag until
            // the next press.
            if (e.LeftButton == MouseButtonState.Pressed && !DragDone)
            {
                if (Math.Abs(diff.X) > SystemParameters.MinimumHorizontalDragDistance * 2 || Math.Abs(diff.Y) > SystemParameters.MinimumVerticalDragDistance * 2)
                {
                    // Initialize the drag & drop operation
                    DataObject dragData = new DataObject();
                    dragData.SetData("Text", txtHotkey.Text);
                    DragDone = true;
                    DragDrop.DoDragDrop(txtHotkey, dragData, System.Windows.DragDropEffects.Copy | System.Windows.DragDropEffects.Move);
                }
            }
        }
    }
}
