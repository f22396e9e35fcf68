/*
 * Main-window handlers rebuild the right-click menus for favourite windows and preset categories,
 * find the active preset or sprite on screen, and drive tempo and beat count from taps, typed
 * values and dropped MIDI mappings. Deck settings such as the fullscreen screen, topmost flags,
 * overlay text and the live preview handle travel through values under a per-deck key in the
 * current user's registry. Decks are indexed 1 to 4, and several handlers share the fields bpm,
 * bpmTap, Beat, Manual and random. Most changes set SetupChanged, which UpDateMIDIPreview saves
 * and restores so that a preview refresh does not count as an edit. MIDI output is opened whenever
 * an input device opens and closed once the last input closes.
 */
using Microsoft.Win32;
using NAudio.Wasapi;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NewTek.NDI;
using Rug.Osc;
using static Nest.Utils;
using SharpSpout;
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Shell;
using System.Xml.Linq;
using Color = System.Windows.Media.Color;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using DragDropEffects = System.Windows.DragDropEffects;
using Image = System.Windows.Controls.Image;
using ListView = System.Windows.Controls.ListView;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using TextBox = System.Windows.Controls.TextBox;
using VL.IO.AbletonLink;
using MessageBox = System.Windows.MessageBox;
using Application = System.Windows.Application;
using Keyboard = System.Windows.Input.Keyboard;

namespace MilkDropUI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Rebuilds the favourite-window menu on every right-click. Visible windows are inserted
        /// after the header in list order, and collapsed ones are appended at the end, so they
        /// gather below a "Closed Windows" header.
        /// </summary>
        private void btnNewFavorite_MouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            btnNewFavorite.ContextMenu.Items.Clear();

            // Indexed by FavoriteWin.Type. Only entries 0 to 4 are used as text prefixes, because
            // types 5 to 7 get an icon header instead.
            List<string> FavoritePrefix = new List<string> { "", "P: ", "S: ", "T: ", "M: ", "Set: ", "Set: ", "Tra: " };
            MenuItem fav = new MenuItem() { Header = "Open Windows", Focusable = false, IsHitTestVisible = false, FontStyle = FontStyles.Italic, FontWeight = FontWeights.Bold };
            btnNewFavorite.ContextMenu.Items.Add(fav);

            int insertAt = 1;
            foreach (FavoriteWin favWin in FavoriteWinList)
            {
                // The tag holds the list index that menu_Click uses to find the window again.
                // IndexOf returns the first equal entry.
                fav = new MenuItem() { Tag = FavoriteWinList.IndexOf(favWin), IsChecked = favWin.Active };

                // For example, a type 1 window titled "Live" with 3 queued presets reads "P: Live"
                // + MidiHotKey + " (3 items)". One preset gives " (1 item)" and none adds nothing.
                // A Type outside 0 to 7 leaves the header unset.
                if (favWin.Type >= 0 && favWin.Type <= 4) { fav.Header = FavoritePrefix[favWin.Type] + favWin.Title + favWin.MidiHotKey + (favWin.PresetQueue.Count > 0 ? " (" + favWin.PresetQueue.Count.ToString() + " item" + (favWin.PresetQueue.Count > 1 ? "s)" : ")") : ""); }
                else if (favWin.Type == 5 || favWin.Type == 6)
                {
                    string ImagePath = "pack://application:,,,/NestDrop;component/image/settingSmall.png";

                    StackPanel sp = new StackPanel();
                    sp.Orientation = Orientation.Horizontal;
                    sp.Children.Add(new Image() { MaxWidth = 11, Source = new ImageSourceConverter().ConvertFromString(ImagePath) as ImageSource });
                    sp.Children.Add(new Label() { Content = favWin.Title + favWin.MidiHotKey + (favWin.PresetQueue.Count > 0 ? " (" + favWin.PresetQueue.Count.ToString() + " item" + (favWin.PresetQueue.Count > 1 ? "s)" : ")") : ""), Padding = new Thickness(2, 2, 0, 2) });
                    fav.Header = sp;
                }
                else if (favWin.Type == 7)
                {
                    string ImagePath = "pack://application:,,,/NestDrop;component/image/trashSmall.png";

                    StackPanel sp = new StackPanel();
                    sp.Orientation = Orientation.Horizontal;
                    sp.Children.Add(new Image() { MaxWidth = 11, Source = new ImageSourceConverter().ConvertFromString(ImagePath) as ImageSource });
                    // Unlike the other types, the trash window counts its Presets list rather than
                    // PresetQueue.
                    sp.Children.Add(new Label() { Content = favWin.Title + favWin.MidiHotKey + (favWin.Presets.Count > 0 ? " (" + favWin.Presets.Count.ToString() + " item" + (favWin.Presets.Count > 1 ? "s)" : ")") : ""), Padding = new Thickness(2, 2, 0, 2) });
                    fav.Header = sp;
                }

                fav.Click += menu_Click;
                // insertAt moves only past visible entries, so each inserted item lands just above
                // the collapsed ones appended so far.
                if (favWin.Visibility != Visibility.Collapsed)
                {
                    btnNewFavorite.ContextMenu.Items.Insert(insertAt++, fav);
                }
                else
                {
                    btnNewFavorite.ContextMenu.Items.Add(fav);
                }
            }
            // insertAt equals the item count only when nothing was appended. For example, with 3
            // visible and 2 closed windows there are 6 items and insertAt is 4, so the separator
            // goes in at 4 and the "Closed Windows" header at 5.
            if (insertAt != btnNewFavorite.ContextMenu.Items.Count)
            {
                btnNewFavorite.ContextMenu.Items.Insert(insertAt++, new Separator());

                fav = new MenuItem();
                fav.Header = "Closed Windows";
                fav.Focusable = false;
                fav.IsHitTestVisible = false;
                fav.FontStyle = FontStyles.Italic;
                fav.FontWeight = FontWeights.Bold;
                btnNewFavorite.ContextMenu.Items.Insert(insertAt++, fav);
            }
        }

        private void menu_Click(object sender, RoutedEventArgs e)
        {
            // The tag is the FavoriteWinList index stored when the menu was built. The range check
            // covers a list that has shrunk since then.
            int index = (int)((MenuItem)e.Source).Tag;
            if (index < 0 || index >= FavoriteWinList.Count) return;              // search back the setup selected

            if (FavoriteWinList[index].Visibility != Visibility.Collapsed)
            {
                SetFavWindowActive(index, true);
            }
            else // closed window ? make it appear
            {
                // A reopened window becomes active only if it is the sole visible one. Otherwise
                // it just reappears and the current active window keeps that role.
                FavoriteWinList[index].Visibility = Visibility.Visible;

                // force activation if only one visible window
                int visibleCount = 0;
                foreach (FavoriteWin win in FavoriteWinList)
                {
                    if (win.Visibility == Visibility.Visible) visibleCount++;
                }
                if (visibleCount == 1) SetFavWindowActive(index, true);

            }
        }

        private void btnOpen_Click(object sender, RoutedEventArgs e)
        {
            // Display OpenFileDialog by calling ShowDialog method
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.Filter = "Setup file (xml)|*.xml";
            // Several setup files can be chosen at once. All of them go to LoadConfigFiles, and
            // then the MIDI previews are refreshed against the preset table.
            openFileDialog.Multiselect = true;

            bool? result = openFileDialog.ShowDialog();

            // Process open file dialog box results
            if (result == true)
            {
                LoadConfigFiles(openFileDialog.FileNames);
                UpDateMIDIPreview();
            }
        }

        private void btnGPS_Click(object sender, RoutedEventArgs e)
        {
            // Modifier keys choose the deck: none or left Shift gives 1, left Alt 2, right Alt 3
            // and right Shift 4. The checks run in that order, so left Shift wins when several are
            // held.
            int Deck = 1;
            if (Keyboard.IsKeyDown(Key.LeftShift)) Deck = 1;
            else if (Keyboard.IsKeyDown(Key.LeftAlt)) Deck = 2;
            else if (Keyboard.IsKeyDown(Key.RightAlt)) Deck = 3;
            else if (Keyboard.IsKeyDown(Key.RightShift)) Deck = 4;

            PresetButton pres = null;
            if (Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl))
            {
                // Round-robin search that starts at the slot after the last hit and wraps with the
                // modulo. If MAX_SPRITE were 4 and the last hit slot 3, it would visit 0, 1, 2 and
                // 3. When no slot has a button it ends where it began, pres stays null and the
                // method returns.
                int slot = LastSpriteSearchSlot;
                slot %= MAX_SPRITE;
                for (int i = 0; i < MAX_SPRITE; i++)
                {
                    slot = (slot + 1) % MAX_SPRITE;
                    if (Decks[Deck].SpriteSlots[slot].Button != null) break;
                }
                LastSpriteSearchSlot = slot;
                if (Decks[Deck].SpriteSlots[slot].Button != null) pres = Decks[Deck].SpriteSlots[slot].Button;
            }
            else
            {
                pres = Decks[Deck].ActivePreset;
            }

            if (pres == null) return;
            foreach (FavoriteWin favWin in FavoriteWinList)
            {
                // Each favourite window scrolls to the preset itself, while the main list below
                // scrolls to its parent when it has one.
                favWin.ScrollIntoView(pres);
            }

            // scroll list view to preset highlighted
            if (pres.PresetParent != null) pres = pres.PresetParent;
            // Finds the first panel in the main list that holds the preset and scrolls it into
            // view. This is skipped when the list has at most one item.
            if (WP.Items.Count > 1 && pres != null) {
                foreach (Panel item in WP.Items)
                {
                    if (item.Children.Contains(pres))
                    {
                        WP.ScrollIntoView(item);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a jump-to-category menu from the PresetWraps keys. It ticks the category that
        /// holds the first preset visible on screen and skips the Spout or NDI sections while their
        /// panels are collapsed. With no categories at all the menu is hidden.
        /// </summary>
        private void btnGPS_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (PresetWraps.Count > 0)
            {
                btnGPS.ContextMenu.Items.Clear();
                btnGPS.ContextMenu.Visibility = Visibility.Visible;
                PresetButton firstVisible = null;

                MenuItem newItem;

                // find if any visible preset
                foreach (Panel item in WP.Items)
                {
                    if (IsUserVisible(item, WP) && item.Children[0] is PresetButton)
                    {
                        firstVisible = item.Children[0] as PresetButton;
                        break;
                    }
                }

                Dictionary<string, MenuItem> ItemList = new Dictionary<string, MenuItem>();
                foreach (string key in PresetWraps.Keys)
                {
                    if ((key == "--- Spout Sprites ---") && DPSpout.Visibility == Visibility.Collapsed) continue;
                    if ((key == "--- NDI Sprites ---") && DPNdi.Visibility == Visibility.Collapsed) continue;

                    // Section keys of the form "--- Name ---" lose their dashes and are shown bold
                    // and italic. The '>' characters are stripped from every key.
                    string wrapText = key.Replace(">", "");
                    newItem = new MenuItem();
                    newItem.Tag = key;
                    newItem.Click += menu_Cat_Click;

                    int count = PresetWraps[key].Count;
                    if (key.Contains("--- "))
                    {
                        wrapText = wrapText.Replace("---", "");
                        newItem.FontWeight = FontWeights.Bold;
                        newItem.FontStyle = FontStyles.Italic;
                        // The Presets section header shows the sum over the keys enumerated before
                        // the first sprite section, including its own. For example, keys "---
                        // Presets ---" (0), "A" (5), "B" (3) and then "--- Spout Sprites ---" give
                        // " Presets  (8 items)".
                        if (key == "--- Presets ---")
                        {
                            count = 0;
                            foreach (string key2 in PresetWraps.Keys)
                            {
                                if (key2.Contains("Sprites ---")) break;
                                count += PresetWraps[key2].Count;
                            }

                        }
                    }
                    newItem.Header = wrapText + (count > 0 ? " (" + count.ToString() + " item" + (count > 1 ? "s)" : ")") : "");
                    // Ticks the category containing the first visible preset found above.
                    if (PresetWraps[key].Contains(firstVisible)) newItem.IsChecked = true;

                    ItemList.Add(key, newItem);
                }

                bool separator = false;
                // With SpoutFirst, the Spout and NDI sprite sections go to the top, followed by
                // one separator. They are removed from ItemList so the loop below does not add
                // them again.
                if (ItemList.ContainsKey("--- Spout Sprites ---") && SpoutFirst)
                {
                    btnGPS.ContextMenu.Items.Add(ItemList["--- Spout Sprites ---"]);
                    ItemList.Remove("--- Spout Sprites ---");
                    separator = true;
                }
                if (ItemList.ContainsKey("--- NDI Sprites ---") && SpoutFirst)
                {
                    btnGPS.ContextMenu.Items.Add(ItemList["--- NDI Sprites ---"]);
                    ItemList.Remove("--- NDI Sprites ---");
                    separator = true;
                }

                if (separator)
                {
                    btnGPS.ContextMenu.Items.Add(new Separator());
                }

                // Here the flag means a separator is still owed. Only one separator is added,
                // before the first remaining key that ends in " Sprites ---".
                separator = true;
                foreach (KeyValuePair<string, MenuItem> pair in ItemList)
                {
                    if (pair.Key.EndsWith(" Sprites ---") && separator)
                    {
                        btnGPS.ContextMenu.Items.Add(new Separator());
                        separator = false;
                    }

                    btnGPS.ContextMenu.Items.Add(pair.Value);
                }
            } 
            else btnGPS.ContextMenu.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Only the element's top-left corner is tested, so an item cut off at the bottom still
        /// counts as visible while one scrolled partly above the top does not. TransformToAncestor
        /// throws if the element is not a descendant of the container.
        /// </summary>
        private bool IsUserVisible(FrameworkElement element, FrameworkElement container)
        {
            if (!element.IsVisible)
                return false;

            Rect bounds = element.TransformToAncestor(container).TransformBounds(new Rect(0.0, 0.0, element.ActualWidth, element.ActualHeight));
            Rect rect = new Rect(0.0, 0.0, container.ActualWidth, container.ActualHeight);

            return rect.Contains(bounds.TopLeft);
        }
        private void menu_Cat_Click(object sender, RoutedEventArgs e)
        {
            // The tag is the PresetWraps key set in btnGPS_MouseRightButtonDown. Keys without a
            // category button are ignored.
            string key = (string)((MenuItem)e.Source).Tag;
            if (PresetCatButtons.Keys.Contains(key))
            {
                WP.ScrollIntoView(PresetCatButtons[key]);
            }
        }

        private void SendDeckText(int Deck)
        {
            // Writes the overlay text under the deck's registry key. textId grows on each send, so
            // repeating the same text still yields a new id.
            RegistryKey rk = Registry.CurrentUser.CreateSubKey("SOFTWARE\\NI\\BDN\\Deck" + Deck.ToString());
            Decks[Deck].TextMsgCnt++;
            rk.SetValue("textId", Decks[Deck].TextMsgCnt);
            rk.SetValue("text", txtHotkey.Text);
            rk.SetValue("textEffect", 0);
            rk.Close();
        }

        private void slTimeThres_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Marks the slider change as a user drag. ValueChanged copies the slider into Beat
            // only while this flag is set, so programmatic changes from SetNewBeat do not
            // overwrite it.
            slTimerThresTouched = true;
            if (OscPathVisible) ShowOscPath("/Controls/sBeat", "2 and up, float");
        }

        private void slTimeThres_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            slTimerThresTouched = false;
       }

        /// <summary>
        /// Runs for both user drags and code changes. It only updates Beat on a drag, but always
        /// refreshes the bar maximum, the label and the dirty and inactivity state.
        /// </summary>
        private void slTimeThres_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (slTimerThresTouched)
                Beat = (int)slTimeThres.Value;
            // The progress bar spans at least 64 beats. For example, Beat 16 gives 64 and Beat 128
            // gives 128.
            pgBpmBar.Maximum = Math.Max(Beat, 64);
            // ValueChanged can fire during XAML initialisation, before the label exists.
            if (lbBeat != null) lbBeat.Content = Beat.ToString() + " Beats";
            SetupChanged = true;
            InactivityTick = 0;
        }
        private void spBeatMngr_MouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            // toggle manual/auto mode
            SetAutoChangeState(Manual);
        }

        /// <summary>
        /// State true means auto-change. Manual is stored inverted, and the icon, the taskbar
        /// progress state (paused or normal) and the bar colour follow it.
        /// </summary>
        private void SetAutoChangeState(bool State)
        {            
            Manual = !State;
            string newpath;

            if (Manual)
            {
                newpath = "pack://application:,,,/NestDrop;component/image/BeatOn1.png";
                TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Paused;
                pgBpmBar.Foreground = BrushGray;
            }
            else
            {
                newpath = "pack://application:,,,/NestDrop;component/image/BeatOn0.png";
                TaskbarItemInfo.ProgressState = System.Windows.Shell.TaskbarItemProgressState.Normal;
                pgBpmBar.Foreground = BrushGreen;
            }

            imgBeatOn.Source = new ImageSourceConverter().ConvertFromString(newpath) as ImageSource;
        }

        private void btnshuffle_Click(object sender, RoutedEventArgs e)
        {
            // Flips the shuffle flag and shows its OSC address when OSC paths are being displayed.
            SetRandom(!random);
            if (OscPathVisible) ShowOscPath("/Controls/btRandom", "0=OFF or 1=ON, Integer");
        }

        /// <summary>
        /// Stores the shuffle flag and swaps the button icon to match.
        /// </summary>
        private void SetRandom(bool Random)
        {
            // toggle random mode
            random = Random;
            string newpath;
            if (Random)
            {
                newpath = "pack://application:,,,/NestDrop;component/image/shuffle2.png";
            }
            else
            {
                newpath = "pack://application:,,,/NestDrop;component/image/shuffle1.png";
            }

            imgShuffle.Source = new ImageSourceConverter().ConvertFromString(newpath) as ImageSource;
        }

        private void btnBeatOn_Click(object sender, RoutedEventArgs e)
        {
            // toggle manual/auto mode
            SetAutoChangeState(Manual);
            if (OscPathVisible) ShowOscPath("/Controls/btAuto", "0=OFF or 1=ON, Integer");
        }

        /// <summary>
        /// ProjList holds "None" followed by one entry per screen, so entry n matches AllScreens[n
        /// - 1] as OpenProjector expects. Only the count is compared, so the list is rebuilt only
        /// when the number of screens changes.
        /// </summary>
        private void ListProjectors()
        {
            System.Windows.Forms.Screen[] sc = System.Windows.Forms.Screen.AllScreens;

            if (sc.Count() + 1 == ProjList.Count()) return;

            ProjList.Clear();
            ProjList.Add("None");

            PresentationSource source = PresentationSource.FromVisual(this);

            foreach (System.Windows.Forms.Screen screen in sc)
            {
                DEVMODE d = new DEVMODE();
                d.dmSize = (short)Marshal.SizeOf(typeof(DEVMODE));
                // Mode -1 asks EnumDisplaySettings for the display's current settings.
                EnumDisplaySettings(screen.DeviceName, -1, ref d);
                // A device name such as "\\.\DISPLAY1" becomes "DISPLAY1". The primary screen gets
                // "*", giving entries like "DISPLAY1* (1920 x 1080)".
                string name = screen.DeviceName.Replace("\\", "").Replace(".", "");
                ProjList.Add(name + (screen.Primary ? "*" : "") + " (" + d.dmPelsWidth.ToString() + " x " + d.dmPelsHeight.ToString() + ")");
            }
        }

        /// <summary>
        /// ProjId 0 stops fullscreen output, and n sends it to AllScreens[n - 1] using that
        /// display's current position and size in desktop pixels. A ProjId beyond the screen count
        /// writes nothing.
        /// </summary>
        public void OpenProjector(int Deck)
        {           
            int Proj = Decks[Deck].ProjId;

            var rk = Registry.CurrentUser.CreateSubKey("SOFTWARE\\NI\\BDN\\Deck" + Deck.ToString(), true);

            if (Proj > 0 && System.Windows.Forms.Screen.AllScreens.Count() >= Proj)
            {
                PresentationSource source = PresentationSource.FromVisual(this);
                double Dpix = 1;
                if (source != null)
                {
                    Dpix = source.CompositionTarget.TransformToDevice.M11;
                }

                var ChosenScreen = System.Windows.Forms.Screen.AllScreens[Proj - 1];
                DEVMODE d = new DEVMODE();
                d.dmSize = (short)Marshal.SizeOf(typeof(DEVMODE));
                EnumDisplaySettings(ChosenScreen.DeviceName, -1, ref d);
                double t = d.dmPositionY;
                double l = d.dmPositionX;
                double w = d.dmPelsWidth;
                double h = d.dmPelsHeight;

                string name = ChosenScreen.DeviceName.Replace("\\", "").Replace(".", "");
                int OldProj = -1;

                try
                {
                    // A missing value yields -1, and an unconvertible one leaves OldProj at -1.
                    OldProj = Convert.ToInt32(rk.GetValue("FullScreenL", -1));
                }
                catch { }
                // When output is already running, it is ended first and given 100 ms before the
                // new geometry is written.
                if (OldProj >= 0)
                {
                    rk.SetValue("FullScreenL", -1, RegistryValueKind.DWord); // -> End proj
                    Thread.Sleep(100);
                }
                rk.SetValue("FullScreenTitle", name, RegistryValueKind.String);
                rk.SetValue("FullScreenT", t, RegistryValueKind.DWord);
                rk.SetValue("FullScreenH", h, RegistryValueKind.DWord);
                rk.SetValue("FullScreenW", w, RegistryValueKind.DWord);
                // FullScreenL goes last because it carries the start signal; -1 in the same value
                // means stop. Writing it after the title and size means those are already in place
                // when it changes.
                rk.SetValue("FullScreenL", l, RegistryValueKind.DWord); // -> Start proj 
            }
            else if (Proj == 0)
            {
                rk.SetValue("FullScreenL", -1, RegistryValueKind.DWord); // -> End proj
            }
            rk.Close();
        }

        public void SetDeckTopMost(int Deck)
        {
            var Top = Decks[Deck].TopMost;
            var rk = Registry.CurrentUser.CreateSubKey("SOFTWARE\\NI\\BDN\\Deck" + Deck.ToString(), true);
            // Stored as a DWord, 1 for topmost and 0 otherwise.
            rk.SetValue("TopMost", Top ? 1 : 0, RegistryValueKind.DWord);
            rk.Close();
        }
        public void SetOutputTopMost(int Deck)
        {
            var Top = Decks[Deck].OutputTopMost;
            var rk = Registry.CurrentUser.CreateSubKey("SOFTWARE\\NI\\BDN\\Deck" + Deck.ToString(), true);
            // Same 1/0 flag, but for the fullscreen output window rather than the deck window.
            rk.SetValue("FullScreenTopMost", Top ? 1 : 0, RegistryValueKind.DWord);
            rk.Close();
        }

        private void DetectSpout()
        {
            var rk = Registry.CurrentUser.CreateSubKey("SOFTWARE\\NI\\BDN", true);
            // The first call only creates the Spout receiver, and only if the plugin DLL exists,
            // then marks it initialised. Later calls poll the registry for a live preview handle.
            if (!SpoutReceiverInit)
            {
                if (Spout == null && File.Exists("Plugins\\_spout.dll")) Spout = new SpoutCS();
                SpoutReceiverInit = true;
            }
            else
            {
                long Handle = (int)rk.GetValue("LivePreviewHandle", 0);
                // A handle is processed once: on success the registry value is reset to 0 and the
                // handle remembered. A failed attempt leaves both unchanged, so the next poll
                // tries again.
                if (Handle != 0 && Handle != OldSpoutHandle)
                {
                    IntPtr BackBufferHandle = new IntPtr((uint)(Handle & 0xffffffff));

                    try
                    {
                        // Init Texture and Surface 
                        if (Spout.SetDX9TextureHandle(out BackBufferHandle, 256, 256))
                        {
                            Spout.GetDX9Surface(out pSurface);
                            rk.SetValue("LivePreviewHandle", 0, RegistryValueKind.DWord);
                            OldSpoutHandle = Handle;
                        }
                    }
                    catch
                    {
                        pSurface = IntPtr.Zero;
                    }
                }
            }
            rk.Close();
        }
        private void StopSpout()
        {
            // Does nothing when the receiver was never created.
            if (Spout == null) return;
            Spout.ReleaseReceiver();
            pSurface = IntPtr.Zero;
        }


        // ====================
        // Deck Control
        // ====================
        #region Deck Control

        public void Tap()
        {
            // Taps are ignored while the tempo comes from MIDI clock or Ableton Link.
            if (BpmUseMidi || BpmAbleton) return;
            // A tap more than 1000 ms after the previous one starts a new series. A tap under 170
            // ms after it resets to auto tempo. From the third tap of a series on, the tempo is
            // the average interval over every tap in the series.
            long unixTimeMilliseconds = DateTimeOffset.Now.ToUnixTimeMilliseconds();
            if (TapTimes.Count > 0)
            {
                if (unixTimeMilliseconds - TapTimes.Last() <= 1000)
                {
                    // 170 ms between taps is about 353 BPM, so a quick double tap acts as a reset
                    // rather than a tempo.
                    if (unixTimeMilliseconds - TapTimes.Last() < 170) // 350 BPM
                    {
                        bpmTap = 0;
                        TapTimes.Clear();
                        spBpm.Background = ColorBpmAuto;
                        lbBpmMode.Content = "AUTO";
                        return;
                    }

                    // Two earlier taps are needed, so the first tempo appears on the third tap.
                    if (TapTimes.Count() >= 2)
                    {
                        TapTimes.Add(unixTimeMilliseconds);

                        double bpm = 0;
                        for (int i = 0; i < TapTimes.Count() - 1; i++)
                        {
                            bpm += TapTimes[i + 1] - TapTimes[i];
                        }

                        // For example, taps at 0, 500, 1000 and 1500 ms give a total of 1500 over
                        // 3 intervals, an average of 500 ms and 60000 / 500 = 120 BPM.
                        bpm /= TapTimes.Count() - 1;

                        bpm = 60000 / bpm;

                        // Results outside 60 to 250 BPM change nothing, but the tap stays in the
                        // series.
                        if (bpm >= 60 && bpm <= 250)
                        {
                            // bpmTap keeps the unrounded tapped value, and non-zero marks manual
                            // tempo. The rounded value goes to bpm.
                            bpmTap = bpm;
                            this.bpm = (int)Math.Round(bpm);
                            spBpm.Background = BpmAbleton ? ColorBpmAbleton : BpmUseMidi ? ColorBpmMIDI : (bpmTap == 0 ? ColorBpmAuto : ColorBpmManual);
                            lbBpmMode.Content = BpmAbleton ? "LINK" : BpmUseMidi ? "MIDI" : (bpmTap == 0 ? "AUTO" : "MAN");
                            lbBpm.Content = this.bpm.ToString() + " BPM";

                            if (BpmModulateSpeed) SetAnimationSpeed(this.bpm / BpmSpeedReference);

                            // stobe sync
                            for (int i = 1; i <= 4; i++)
                                if (Decks[i].Strobe != null)
                                    Decks[i].Strobe.Bpm = this.bpm;
                        }
                        return;
                    }
                }
                else TapTimes.Clear();
            }

            TapTimes.Add(unixTimeMilliseconds);
        }

        private void lbBeat_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // A left click counts as a tap. A right click opens an inline editor with the current
            // beat count, and EditLabelClosing applies the result.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Tap();
                if (OscPathVisible) ShowOscPath("/Controls/sBeat", "0 and up, float");
            }
            else if (e.RightButton == MouseButtonState.Pressed)
            {
                e.Handled = true;
                // Only one floating editor is kept open; a new one replaces any earlier one.
                FloatEditor?.Close();
                FloatEditor = new FloatingEditor((Label)sender, Beat.ToString(), FloatingEditor.FormatType.DigitPos);
                FloatEditor.ProcessCompleted += EditLabelClosing;
            }
        }

        private void lbBpm_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                // Same split as the beat label: left click taps, right click edits the BPM, shown
                // rounded.
                Tap();
                if (OscPathVisible) ShowOscPath("/Controls/sBpm", "1 and up, float");
            }
            else if (e.RightButton == MouseButtonState.Pressed)
            {
                e.Handled = true;
                FloatEditor?.Close();
                FloatEditor = new FloatingEditor((Label)sender, Math.Round(bpm).ToString(), FloatingEditor.FormatType.DigitPos);
                FloatEditor.ProcessCompleted += EditLabelClosing;
            }
        }

        private void EditLabelClosing(object sender, EventArgs e)
        {
            if (FloatEditor == null) return;
            double Value = 0;
            try
            {
                // The text is parsed with the current culture. On failure the method returns,
                // leaving the editor and its handler in place.
                Value = Convert.ToDouble(FloatEditor.Text);
                FloatEditor.ProcessCompleted -= EditLabelClosing;
                FloatEditor = null;
            }
            catch { return; }

            // sender is compared with the two labels to route the value. A typed BPM also becomes
            // bpmTap, so 0 shows AUTO and any other value MAN.
            if (sender == lbBpm) { bpmTap = Value; SetNewBpm(Value); }
            else if (sender == lbBeat) SetNewBeat(Value);
        }

        private void WP_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Clicking anywhere in the list closes the inline editor without applying it.
            FloatEditor?.Close();
        }

        /// <summary>
        /// Touch counterpart of the handler above, with the same effect.
        /// </summary>
        private void WP_MouseLeftButtonDown(object sender, TouchEventArgs e)
        {
            FloatEditor?.Close();
        }

        private void Window_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Any left click in the window closes the inline editor.
            FloatEditor?.Close();
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            FloatEditor?.Close();
            // Runs the key-up handler with null arguments when focus leaves, so that handler must
            // accept a null sender and args.
            Window_PreviewKeyUp(null, null);
        }

        /// <summary>
        /// Sets the tempo directly. With Link enabled it also pushes it to the Ableton Link
        /// singleton, created on first use. It then updates the mode display, label, animation
        /// speed and strobes.
        /// </summary>
        private void SetNewBpm(double Value)
        {
            bpm = Value;
            if (BpmAbleton)
            {
                if (Alink == null)
                    Alink = AbletonLink.Instance;
                Alink.Tempo = bpm;
            }
            spBpm.Background = BpmAbleton ? ColorBpmAbleton : BpmUseMidi ? ColorBpmMIDI : (bpmTap == 0 ? ColorBpmAuto : ColorBpmManual);
            lbBpmMode.Content = BpmAbleton ? "LINK" : BpmUseMidi ? "MIDI" : (bpmTap == 0 ? "AUTO" : "MAN");
            lbBpm.Content = Math.Round(Value).ToString() + " BPM";
            // Animation speed scales as bpm / BpmSpeedReference. For example, 140 BPM against a
            // reference of 70 gives speed 2. A zero reference is skipped.
            if (BpmModulateSpeed && BpmSpeedReference > 0) SetAnimationSpeed(bpm / BpmSpeedReference);
            for (int i = 1; i <= 4; i++)
                if (Decks[i].Strobe != null)
                    Decks[i].Strobe.Bpm = bpm;

            SetupChanged = true;
        }

        private void SetNewBeat(double Value)
        {
            // The slider change runs ValueChanged without the touched flag, so Beat is then set
            // here with rounding: 3.6 gives 4. The slider may clamp the value to its own range.
            slTimeThres.Value = Value;
            Beat = (int)Math.Round(Value);
            pgBpmBar.Maximum = Math.Max(Beat, 64);
            // A count of 0 or less shows "1 Beat", while Beat keeps the value given.
            if (Beat > 0)
                lbBeat.Content = Beat.ToString() + " Beats";
            else
                lbBeat.Content = "1 Beat";
            SetupChanged = true;
        }
        #endregion

        // ====================
        // MIDI
        // ====================

        #region MIDI Control

        private void UpDateMIDIPreview()
        {
            // SetupChanged is saved and restored so that refreshing previews does not mark the
            // setup as edited.
            bool savedSetupChanged = SetupChanged;
            foreach (FavoriteWin favWin in FavoriteWinList)
            {
                if (favWin.Type == MIDI)
                {
                    foreach (PresetButton midiButton in favWin.MidiButtons.Values)
                    {
                        // Only buttons in type 4 windows that activate a preset not tied to a
                        // favourite window get a preview, and only when that preset id exists in
                        // Presets.
                        if (midiButton.MiDi.Action == Midi.Actions.PresetActivate && (midiButton.MiDi.Preset.FavWindow == null))
                        {
                            if (Presets.ContainsKey(midiButton.MiDi.Preset.Id))
                            {
                                midiButton.SetMidiPreview(Presets[midiButton.MiDi.Preset.Id]);
                            }
                        }
                    }
                }
            }
            SetupChanged = savedSetupChanged;
        }
        #endregion


        #region Drag and Drop Menu
        private void spBpm_Drop(object sender, DragEventArgs e)
        {
            // Dropped MIDI mappings are rebound only when a move is allowed. Entries with Id 65536
            // link the tempo to MIDI and become "LINKED"; the others become "RESYNC" actions.
            if (e.Data.GetDataPresent("Midis"))
            {
                List<PresetButton> midis = (List<PresetButton>)e.Data.GetData("Midis");
                if (midis != null)
                {
                    foreach (PresetButton pres in midis)
                    {
                        if (pres.Id == Constants.CLOCK && e.AllowedEffects.HasFlag(DragDropEffects.Move))
                        {
                            LinkMidiBpm(true);
                            pres.MiDi.Action = Midi.Actions.Clock;
                            pres.PresetName = "LINKED";
                            e.Effects = DragDropEffects.Move;
                            SetupChanged = true;
                        }
                        else if (e.AllowedEffects.HasFlag(DragDropEffects.Move))
                        {
                            pres.MiDi.Action = Midi.Actions.ClockResync;
                            pres.PresetName = "RESYNC";
                            e.Effects = DragDropEffects.Move;
                            SetupChanged = true;
                        }
                    }
                }
                return;
            }
            // Dropped files are loaded as setups, then the MIDI previews are refreshed.
            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                LoadConfigFiles((string[])e.Data.GetData(DataFormats.FileDrop));
                UpDateMIDIPreview();
                e.Handled = true;
            }
        }
        private void pgBpmBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Only shows the OSC address for resync.
            if (OscPathVisible) ShowOscPath("/Controls/btResync", "1 to resync, Integer");
        }

        private void slTimeThres_Drop(object sender, DragEventArgs e)
        {
            if (!e.Data.GetDataPresent("Midis")) return;
            List<PresetButton> midis = (List<PresetButton>)e.Data.GetData("Midis");
            if (midis == null) return;
            if (midis.Count == 0) return;

            // Only the first dropped mapping is used. Entries with Id 65536 are ignored, and any
            // other becomes the beat threshold control.
            if (midis[0].Id != Constants.CLOCK)
            {
                string name = "Beat Threshold";
                midis[0].MiDi.Action = Midi.Actions.BeatSlider;
                midis[0].FileNamePath = name;
                midis[0].PresetName = name;
                midis[0].ToolTip = name;
                e.Effects = DragDropEffects.Move;
                SetupChanged = true;
            }
        }

        #endregion

        #region MIDI


        public bool OpenMidiDevice(int Id)
        {
            // Returns false when ProMode is 0. An already open id returns true without reopening.
            if (ProMode == 0) return false;

            if (MidiInputs.ContainsKey(Id)) return true; // already opened

            Midi.InputPort mip = new Midi.InputPort(MidiMsgMngr);
            // Start runs only when Open succeeds. The port is kept only when both succeed.
            if (mip.Open(Id) && mip.Start())
            {
                MidiInputs.Add(Id, mip);
                // Each successful input open also opens the output device named in settings,
                // unless that name is empty or "None".
                if (MidiOutputDevice != "" && MidiOutputDevice != "None")
                {
                    OpenMidiDeviceOut(MidiOutputDevice);
                }

                return true;
            }

            return false;
        }

        public void CloseMidiDevice(int Id)
        {
            if (MidiInputs.ContainsKey(Id))
            {
                MidiInputs[Id].Close();
                MidiInputs.Remove(Id);
            }
            // The shared output is closed once no inputs remain, even when Id was not open.
            if (MidiInputs.Count == 0)
            {
                CloseMidiDeviceOut();
            }
        }


        public bool OpenMidiDeviceOut(int Id)
        {
            // Passes the result of opening the single shared output port straight back.
            return MidiOutput.Open(Id);
        }

        public bool OpenMidiDeviceOut(string DeviceName)
        {
            // The first device whose name matches is opened. The method returns true once a name
            // matches and false when none does ("None" too), which closes the output.
            for (int i = 0; i < Midi.OutputPort.OutputCount; i++)
            {
                if (DeviceName == MidiOutput.GetDeviceName(i))
                {
                    OpenMidiDeviceOut(i);
                    return true;
                }
            }
            CloseMidiDeviceOut();
            return false;
        }

        public void CloseMidiDeviceOut()
        {
            // Closes the single output port shared by all inputs.
            MidiOutput.Close();
        }

        #endregion

    }
}
