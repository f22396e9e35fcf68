/*
 * Opens, fills and wires the settings window, keeps the audio and MIDI device lists current, and
 * runs the favourite-filter and drag-source handlers of the main window. btnSettings_Click builds
 * the window once, fills it through UpdateSettingsControls and RefreshAudioDevice, and hooks its
 * check boxes to cb_Click; SettingWindow_Closed clears the reference so the next click builds it
 * again. The filter buttons flip entries of FavFilter and then call ApplyPresetFavFilter, which
 * sets preset button visibility and passes the filter on to every favourite window. The drag
 * handlers store a press point in PreviewMouseDown and start a drag in MouseMove once the pointer
 * has moved past twice the system drag distance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Nest;

namespace MilkDropUI
{
    public partial class MainWindow
    {
        /// <summary>
        /// Builds the settings window only when none is open; otherwise it just refreshes the
        /// existing controls. In both cases the window is then shown and activated. How much of the
        /// window is shown depends on ProMode: 0 collapses the MIDI, audio, OSC, colour, strobe and
        /// extra output controls, 1 keeps MIDI and audio but collapses OSC, Ableton and NDI, and
        /// any other value shows everything.
        /// </summary>
        private void btnSettings_Click(object sender, RoutedEventArgs e)
        {
            if (SettingWindow == null)
            {
                // Filling the controls below can fire their change handlers, which may set
                // SetupChanged; the flag is saved here and put back at the end, so opening the
                // window alone does not mark the setup as changed.
                bool oldchanged = SetupChanged;

                SettingWindow = new settingWin(this);

                // A stored height above zero switches the window to manual sizing, so it first
                // appears at that height instead of sizing to its content.
                if (SettingWindowSavedPos.Height > 0)
                {
                    SettingWindow.SizeToContent = SizeToContent.Manual;
                    SettingWindow.Height = SettingWindowSavedPos.Height;
                }

                SettingWindow.Show();

                // A stored width above zero marks that a saved position exists; the position is
                // applied only after Show.
                if (SettingWindowSavedPos.Width > 0)
                {
                    SettingWindow.Top = SettingWindowSavedPos.Y;
                    SettingWindow.Left = SettingWindowSavedPos.X;
                }

                // DeckControls is indexed by deck number 1 to 4, so slot 0 holds null as padding.
                DeckControls.Clear();
                DeckControls.Add(null);
                DeckControls.Add(SettingWindow.lbSettingDeck1);
                DeckControls.Add(SettingWindow.lbSettingDeck2);
                DeckControls.Add(SettingWindow.lbSettingDeck3);
                DeckControls.Add(SettingWindow.lbSettingDeck4);

                // All four projector combo boxes share the same ProjList instance filled by
                // ListProjectors.
                ListProjectors();
                SettingWindow.cbProjOutputDeck1.ItemsSource = ProjList;
                SettingWindow.cbProjOutputDeck2.ItemsSource = ProjList;
                SettingWindow.cbProjOutputDeck3.ItemsSource = ProjList;
                SettingWindow.cbProjOutputDeck4.ItemsSource = ProjList;

                UpdateSettingsControls();

                // Closing the window runs SettingWindow_Closed, which drops the reference so the
                // next click builds a new window and wires these handlers again.
                SettingWindow.Closed += SettingWindow_Closed;

                // Each of these check boxes runs the same cb_Click, which reads all of them back
                // at once, so adding a check box here only needs a matching line there.
                SettingWindow.cbShowName.Click += cb_Click;
                SettingWindow.cbLoadPreview.Click += cb_Click;
                SettingWindow.cbAnimatedZoom.Click += cb_Click;
                SettingWindow.cbResyncOnPreset.Click += cb_Click;
                SettingWindow.cbLogHistory.Click += cb_Click;
                SettingWindow.cbAutoSave.Click += cb_Click;
                SettingWindow.cbSpoutSpriteFirst.Click += cb_Click;

                if (ProMode == 0)
                {
                    SettingWindow.dpAudioDevice.Visibility = Visibility.Collapsed;
                    SettingWindow.tabMidiSettings.Visibility = Visibility.Collapsed;
                    SettingWindow.lbOSC.Visibility = Visibility.Collapsed;
                    SettingWindow.plOSC.Visibility = Visibility.Collapsed;
                    SettingWindow.pColorsDeck1.Visibility = Visibility.Collapsed;
                    SettingWindow.pColorsDeck2.Visibility = Visibility.Collapsed;
                    SettingWindow.pColorsDeck3.Visibility = Visibility.Collapsed;
                    SettingWindow.pColorsDeck4.Visibility = Visibility.Collapsed;
                    SettingWindow.cbNDIOutDeck1.Visibility = Visibility.Collapsed;
                    SettingWindow.lbNDIOutDeck1.Visibility = Visibility.Collapsed;
                    SettingWindow.gdProOutputDeck2.Visibility = Visibility.Collapsed;
                    SettingWindow.gdProOutputDeck3.Visibility = Visibility.Collapsed;
                    SettingWindow.gdProOutputDeck4.Visibility = Visibility.Collapsed;
                    SettingWindow.pStrobeDeck1.Visibility = Visibility.Collapsed;
                    SettingWindow.pStrobeDeck2.Visibility = Visibility.Collapsed;
                    SettingWindow.pStrobeDeck3.Visibility = Visibility.Collapsed;
                    SettingWindow.pStrobeDeck4.Visibility = Visibility.Collapsed;

                    // Each edition gets a download link in the credits text; it opens through the
                    // settings window's own navigate handler.
                    var DLLink = new System.Windows.Documents.Hyperlink();
                    DLLink.NavigateUri = new System.Uri("https://www.vendor.example/download.php?id=DOWNLOAD_ID_PLACEHOLDER_1");
                    DLLink.Inlines.Add("Download latest version");
                    DLLink.RequestNavigate += SettingWindow.Hyperlink_RequestNavigate;
                    SettingWindow.tbCredits.Inlines.Add(DLLink);
                }
                else
                {
                    // The MIDI list supports dragging: PreviewMouseDown stores the press point and
                    // MouseMove starts the drag with the selected index as payload.
                    RefreshMidiDeviceList();
                    SettingWindow.lbMIDIDevices.ItemsSource = MidiDevices;
                    SettingWindow.cbMidiDevicesOut.ItemsSource = MidiDevicesOut;
                    SettingWindow.cbMidiDevicesOut.SelectedValue = MidiOutputDevice;
                    SettingWindow.lbMIDIDevices.MouseMove += lbMidiDevice_MouseMove;
                    SettingWindow.lbMIDIDevices.PreviewMouseDown += lbMidiDevice_PreviewMouseDown;
                    SettingWindow.sHardcutThresh.Value = HardCutThreshold;

                    // RefreshAudioDevice rebuilds AudioDevices if needed and returns the index of
                    // the current device, or -1 when enumeration fails or there is no match.
                    int audioIndex = RefreshAudioDevice();
                    SettingWindow.cbAudioDevices.ItemsSource = AudioDevices;
                    SettingWindow.cbAudioDevices.SelectedIndex = audioIndex;

                    var settingsBackground = new LinearGradientBrush(Colors.Black, Color.FromRgb(0, 0, 0), 90.0);
                    // Loop starts at 1 because slot 0 of DeckControls is the null placeholder.
                    for (int d = 1; d <= 4; d++)
                    {
                        if (DeckControls[d] != null)
                        {
                            ((System.Windows.Controls.Border)DeckControls[d]).Background = settingsBackground;
                        }
                    }

                    SettingWindow.grid.Background = settingsBackground;
                    SettingWindow.lbGeneralSetting.Background = settingsBackground;
                    SettingWindow.lbMIDIDevices.Background = settingsBackground;
                    SettingWindow.lbMIDISettings.Background = settingsBackground;
                    SettingWindow.lbMIDISettings2.Background = settingsBackground;

                    // Mode 1 also shows a second link on a new line of the credits text.
                    if (ProMode == 1)
                    {
                        SettingWindow.lbOSC.Visibility = Visibility.Collapsed;
                        SettingWindow.plOSC.Visibility = Visibility.Collapsed;
                        SettingWindow.cbAbletonOn.Visibility = Visibility.Collapsed;
                        SettingWindow.lbAbleton.Visibility = Visibility.Collapsed;
                        SettingWindow.cbAbletonMaster.Visibility = Visibility.Collapsed;
                        SettingWindow.cbNDIOutDeck1.Visibility = Visibility.Collapsed;
                        SettingWindow.lbNDIOutDeck1.Visibility = Visibility.Collapsed;
                        SettingWindow.cbNDIOutDeck2.Visibility = Visibility.Collapsed;
                        SettingWindow.lbNDIOutDeck2.Visibility = Visibility.Collapsed;
                        SettingWindow.cbNDIOutDeck3.Visibility = Visibility.Collapsed;
                        SettingWindow.lbNDIOutDeck3.Visibility = Visibility.Collapsed;
                        SettingWindow.cbNDIOutDeck4.Visibility = Visibility.Collapsed;
                        SettingWindow.lbNDIOutDeck4.Visibility = Visibility.Collapsed;
                        SettingWindow.spNdi.Visibility = Visibility.Collapsed;

                        var DLLink = new System.Windows.Documents.Hyperlink();
                        DLLink.NavigateUri = new System.Uri("https://www.vendor.example/download.php?id=DOWNLOAD_ID_PLACEHOLDER_2");
                        DLLink.Inlines.Add("Download latest version");
                        DLLink.RequestNavigate += SettingWindow.Hyperlink_RequestNavigate;
                        SettingWindow.tbCredits.Inlines.Add(DLLink);

                        var licLink = new System.Windows.Documents.Hyperlink();
                        licLink.NavigateUri = new System.Uri("https://vendor.example/landing.php?code=UPGRADE_CODE_PLACEHOLDER");
                        licLink.Inlines.Add("Level up to Midnight PRO");
                        licLink.RequestNavigate += SettingWindow.Hyperlink_RequestNavigate;
                        SettingWindow.tbCredits.Inlines.Add("\n");
                        SettingWindow.tbCredits.Inlines.Add(licLink);
                    }
                    else
                    {
                        var DLLink = new System.Windows.Documents.Hyperlink();
                        DLLink.NavigateUri = new System.Uri("https://www.vendor.example/download.php?id=DOWNLOAD_ID_PLACEHOLDER_3");
                        DLLink.Inlines.Add("Download latest version");
                        DLLink.RequestNavigate += SettingWindow.Hyperlink_RequestNavigate;
                        SettingWindow.tbCredits.Inlines.Add(DLLink);
                    }
                }

                SetupChanged = oldchanged;
            }
            else
            {
                UpdateSettingsControls();
            }

            SettingWindow.Show();
            SettingWindow.Activate();
        }

        /// <summary>
        /// Pushes the current in-memory settings into the settings window controls, including each
        /// deck's controls for decks 1 to 4. Because IsVisible is a bool, the null-conditional
        /// result is null only when SettingWindow is null, so the body runs whenever the window
        /// exists, hidden or not.
        /// </summary>
        private void UpdateSettingsControls()
        {
            if (SettingWindow?.IsVisible != null)
            {
                // Setting control values here can trigger change handlers; the saved flag is
                // restored at the end so a refresh alone does not mark the setup as changed.
                bool oldchanged = SetupChanged;

                SettingWindow.sNbDecks.Value = NbDecks;
                SettingWindow.SetAlwaysOnTop(SettingWindowOnTop);

                for (int deck = 1; deck <= 4; deck++)
                {
                    Decks[deck].UpdateAllControls();
                }

                SettingWindow.cbShowName.IsChecked = ShowName;
                SettingWindow.cbLoadPreview.IsChecked = LoadPreview;
                SettingWindow.cbAnimatedZoom.IsChecked = AnimateZoom;
                SettingWindow.sPreviewZoomSize.Value = PreviewZoomSize;
                SettingWindow.cbResyncOnPreset.IsChecked = ResyncOnPreset;
                SettingWindow.cbLogHistory.IsChecked = LogHistory;
                SettingWindow.cbAutoSave.IsChecked = AutoSave;
                SettingWindow.cbRedBlue3D.IsChecked = RedBlue3D;
                SettingWindow.cbSpoutSpriteFirst.IsChecked = SpoutFirst;

                // The slider uses 0 for instant auto change and 1 for the other mode.
                SettingWindow.sAutoChangeMode.Value = AutochangeInstant ? 0 : 1;
                SettingWindow.cbAudioDevices.SelectedItem = DefaultAudioDevice;

                SettingWindow.tbOscPort.Text = Osc.InputPort.ToString();
                SettingWindow.tbOscOutputPort.Text = Osc.OutputPort.ToString();
                SettingWindow.tbOscOutputIp.Text = Osc.OutputIp.ToString();
                // Math.Round uses banker's rounding: 127.6 shows as 128, 127.5 as 128 and 126.5 as
                // 126.
                SettingWindow.tbBpmModulateSpeedRef.Text = Math.Round(BpmSpeedReference).ToString();
                SettingWindow.tbSpecificIP.Text = NDIExtraIP;
                SettingWindow.tbSpecificGroup.Text = NDIGroups;

                SetupChanged = oldchanged;
            }
        }

        /// <summary>
        /// Keeps AudioDevices in step with the system's active render and capture endpoints, plus
        /// ASIO drivers when ProMode is 2, and returns the index of DefaultAudioDevice in that
        /// list. A failed enumeration returns -1 and leaves the list as it was. The list is rebuilt
        /// only when the device total differs from the list length or no device is selected. For
        /// example, 2 render, 1 capture and 0 ASIO devices against a list of 3 with a selected
        /// device returns the current index without rebuilding.
        /// </summary>
        private int RefreshAudioDevice()
        {
            NAudio.CoreAudioApi.MMDeviceEnumerator enumerator;
            NAudio.CoreAudioApi.MMDeviceCollection captureDevices;
            NAudio.CoreAudioApi.MMDeviceCollection renderDevices;
            string[] asioDrivers = new string[0];

            try
            {
                enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
                captureDevices = enumerator.EnumerateAudioEndPoints(NAudio.CoreAudioApi.DataFlow.Capture, NAudio.CoreAudioApi.DeviceState.Active);
                renderDevices = enumerator.EnumerateAudioEndPoints(NAudio.CoreAudioApi.DataFlow.Render, NAudio.CoreAudioApi.DeviceState.Active);
                if (ProMode == 2)
                {
                    asioDrivers = NAudio.Wave.AsioOut.GetDriverNames();
                }
            }
            catch (Exception)
            {
                return -1;
            }

            if (renderDevices.Count + captureDevices.Count + asioDrivers.Length != AudioDevices.Count
                || DefaultAudioDevice == null)
            {
                // The system default render endpoint is used to flag which render entry is the
                // default; if it can't be read, no entry is flagged and newDefault stays null.
                NAudio.CoreAudioApi.MMDevice defaultRender = null;
                try
                {
                    defaultRender = enumerator.GetDefaultAudioEndpoint(NAudio.CoreAudioApi.DataFlow.Render, NAudio.CoreAudioApi.Role.Multimedia);
                }
                catch (Exception)
                {
                    defaultRender = null;
                }

                AudioInfo newDefault = null;
                string oldName = "";
                int oldStartChannel = 0;
                bool wasDefault = false;

                // Name, input start channel and default flag of the previous selection are saved
                // before the list is cleared, so the selection can be found again by name
                // afterwards.
                if (DefaultAudioDevice != null)
                {
                    oldName = DefaultAudioDevice.Name;
                    oldStartChannel = DefaultAudioDevice.StartChannelIN;
                    wasDefault = DefaultAudioDevice.Default;
                }

                AudioDevices.Clear();
                DefaultAudioDevice = null;

                // List order is render devices sorted by friendly name, then capture devices
                // sorted by friendly name, then ASIO driver names; a device whose AudioInfo
                // constructor throws is left out silently.
                foreach (NAudio.CoreAudioApi.MMDevice device in renderDevices.OrderBy((NAudio.CoreAudioApi.MMDevice x) => x.FriendlyName))
                {
                    try
                    {
                        AudioInfo info = new AudioInfo(device);
                        if (defaultRender != null)
                        {
                            info.Default = device.ID == defaultRender.ID;
                        }

                        AudioDevices.Add(info);
                        if (info.Default)
                        {
                            newDefault = info;
                        }
                    }
                    catch
                    {
                    }
                }

                foreach (NAudio.CoreAudioApi.MMDevice device in captureDevices.OrderBy((NAudio.CoreAudioApi.MMDevice x) => x.FriendlyName))
                {
                    try
                    {
                        AudioDevices.Add(new AudioInfo(device, isIN: true));
                    }
                    catch
                    {
                    }
                }

                foreach (string driverName in asioDrivers)
                {
                    try
                    {
                        AudioInfo asioInfo = new AudioInfo(driverName, 0, 0);
                        AudioDevices.Add(asioInfo);
                    }
                    catch (Exception)
                    {
                    }
                }

                // The first entry whose name matches the old selection becomes the selection again
                // and keeps its old input start channel; the settings combo box follows it if the
                // window exists.
                foreach (AudioInfo info in AudioDevices)
                {
                    if (info.Name == oldName)
                    {
                        DefaultAudioDevice = info;
                        DefaultAudioDevice.StartChannelIN = oldStartChannel;
                        if (SettingWindow != null)
                        {
                            SettingWindow.cbAudioDevices.SelectedItem = DefaultAudioDevice;
                        }
                        break;
                    }
                }

                // The warning only applies when the previous selection was the system default and,
                // after the rebuild, it is either gone or no longer flagged as default.
                if (wasDefault)
                {
                    if (DefaultAudioDevice == null || DefaultAudioDevice?.Default == false)
                    {
                        // Each deck from 1 to 4 that still uses the old device name gets its own
                        // message box, so two decks on the same device produce two prompts.
                        for (int j = 1; j <= 4; j++)
                        {
                            if (Decks[j].AudioDevice == oldName)
                            {
                                // The main window is made topmost while the message box is up and
                                // is set back to normal afterwards.
                                Topmost = true;

                                if (newDefault != null)
                                {
                                    if (System.Windows.MessageBox.Show("The Default Audio Output device changed\n\nFrom:" + oldName + "\n\nTo:  " + newDefault.Name + "\n\nVideo Deck " + j + " is using this audio device and it could stop being reactive to audio if the Video Deck is not restarted.\n\nDo you want SelveVan to restart the Video Deck using this new audio device?", "Audio Device Changed", System.Windows.MessageBoxButton.YesNo) == System.Windows.MessageBoxResult.Yes)
                                    {
                                        // On Yes the new default becomes the selection, a DWORD
                                        // QuitRequest of 1 is written under this deck's key in the
                                        // current user's registry, and the live preview is
                                        // restarted.
                                        DefaultAudioDevice = newDefault;
                                        Microsoft.Win32.RegistryKey deckKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\NI\\BDN\\Deck" + j);
                                        deckKey.SetValue("QuitRequest", 1, Microsoft.Win32.RegistryValueKind.DWord);
                                        deckKey.Close();
                                        RestartLivePreview();
                                    }
                                }
                                else
                                {
                                    System.Windows.MessageBox.Show("The Default Audio Output device (" + oldName + ") is disconnected. Video Deck " + j + " was using this audio device and it could stop being reactive to audio.", "Audio Device Changed", System.Windows.MessageBoxButton.OK);
                                }

                                Topmost = false;
                            }
                        }
                    }
                }

                // When no entry matched the old name, the selection falls back to the new system
                // default, which can itself be null; IndexOf then returns -1.
                if (DefaultAudioDevice == null)
                {
                    DefaultAudioDevice = newDefault;
                }
            }

            return AudioDevices.IndexOf(DefaultAudioDevice);
        }

        public void lbMidiDevice_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The press point is stored in window coordinates and shared with the favourite button
            // drag, which also writes _startPoint.
            _startPoint = e.GetPosition(null);
        }

        public void lbMidiDevice_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                Point position = e.GetPosition(null);
                Vector vector = _startPoint - position;
                // A drag starts only after the pointer moves more than twice the system minimum
                // drag distance on either axis, so ordinary clicks on the list don't start one.
                if (Math.Abs(vector.X) > SystemParameters.MinimumHorizontalDragDistance * 2.0
                    || Math.Abs(vector.Y) > SystemParameters.MinimumVerticalDragDistance * 2.0)
                {
                    ListBox listBox = (ListBox)sender;
                    DataObject dataObject = new DataObject();
                    // The payload is the selected index under the "MidiDevice" format, not the
                    // device object; a drop target must use the same format name and index into
                    // the same list.
                    dataObject.SetData("MidiDevice", listBox.SelectedIndex);
                    DragDrop.DoDragDrop(listBox, dataObject, DragDropEffects.Copy);
                }
            }
        }

        /// <summary>
        /// Reads every settings check box back into its field on any click, so it does not matter
        /// which box was clicked. Show Sprite First, red/blue 3D and show-name work only when their
        /// value actually changed, and each click ends by marking the setup as changed.
        /// </summary>
        private void cb_Click(object sender, RoutedEventArgs e)
        {
            LoadPreview = (bool)SettingWindow.cbLoadPreview.IsChecked;
            AutoSave = (bool)SettingWindow.cbAutoSave.IsChecked;
            ResyncOnPreset = (bool)SettingWindow.cbResyncOnPreset.IsChecked;
            LogHistory = (bool)SettingWindow.cbLogHistory.IsChecked;

            if (SpoutFirst != (bool)SettingWindow.cbSpoutSpriteFirst.IsChecked)
            {
                SpoutFirst = (bool)SettingWindow.cbSpoutSpriteFirst.IsChecked;
                // Changing Show Sprite First rebuilds the preset library.
                UpdatePresetLibrary();
            }

            if (RedBlue3D != (bool)SettingWindow.cbRedBlue3D.IsChecked)
            {
                RedBlue3D = (bool)SettingWindow.cbRedBlue3D.IsChecked;
                SendExternalValue(false);
            }

            AnimateZoom = (bool)SettingWindow.cbAnimatedZoom.IsChecked;

            if (ShowName != (bool)SettingWindow.cbShowName.IsChecked)
            {
                ShowName = (bool)SettingWindow.cbShowName.IsChecked;
                // Resetting PresetNameLoaded to 0 goes with the name display change applied below.
                PresetNameLoaded = 0;

                // Favourite windows of type 4 hold MIDI-mapped buttons, and only those whose
                // preset is of type 1 follow the setting; windows of type 1 or 2 update all their
                // preset buttons.
                foreach (FavoriteWin win in FavoriteWinList)
                {
                    if (win.Type == MIDI)
                    {
                        foreach (PresetButton btn in win.MidiButtons.Values)
                        {
                            if (btn.MiDi.Preset.Type == 1)
                            {
                                btn.ShowName(ShowName);
                            }
                        }
                    }
                    else if (win.Type == 1 || win.Type == 2)
                    {
                        foreach (PresetButton btn in win.Presets)
                        {
                            btn.ShowName(ShowName);
                        }
                    }
                }

                foreach (PresetButton btn in Presets.Values)
                {
                    // In the library, buttons of type 1 change their name display only when they
                    // have a preview; buttons of any other type always change.
                    if (btn.Type != 1 || btn.HavePreview)
                    {
                        btn.ShowName(ShowName);
                    }
                }
            }

            SetupChanged = true;
        }

        /// <summary>
        /// Resets DeckControls to five nulls, slot 0 plus decks 1 to 4, so code indexing by deck
        /// number still finds an entry after the deck labels are gone. Clearing SettingWindow makes
        /// the next settings click build a new window.
        /// </summary>
        private void SettingWindow_Closed(object sender, EventArgs e)
        {
            DeckControls.Clear();
            DeckControls = new List<UIElement>() { null, null, null, null, null };

            SettingWindow = null;
            SetupChanged = true;
        }

        #region Fav Filters
        /// <summary>
        /// Toggles one favourite filter button. The filter number comes from the button name after
        /// its sixth character, so a button named "btnFav3" gives 3. A visible background means the
        /// filter is on: clicking clears the background to transparent, restores the numbered icon
        /// and turns the filter off; otherwise the background takes the border colour, the icon
        /// becomes the negative image and the filter is turned on. A background that is not a
        /// SolidColorBrush leaves everything unchanged.
        /// </summary>
        private void btnFav_Click(object sender, RoutedEventArgs e)
        {
            Button button = (Button)sender;
            SolidColorBrush? bc = button?.Background as SolidColorBrush;

            if (bc is not null)
            {
                int n = Convert.ToInt32(button.Name.Substring(6));

                if (bc!.Color.A > 0)
                {
                    button.Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0));
                    string uriStr = "pack://application:,,,/NestDrop;component/image/FavoriteSmall" + n + ".png";
                    FavButtonImage[n].Source = new ImageSourceConverter().ConvertFromString(uriStr) as ImageSource;
                    FavFilter[n].Active = false;
                }
                else
                {
                    button.Background = button.BorderBrush;
                    string uriStr = "pack://application:,,,/NestDrop;component/image/FavoriteSmallNeg.png";
                    FavButtonImage[n].Source = new ImageSourceConverter().ConvertFromString(uriStr) as ImageSource;
                    FavFilter[n].Active = true;
                }

                ApplyPresetFavFilter();
            }
        }

        /// <summary>
        /// Acts as an all/none switch: when none of the five filters is on it turns all of them on,
        /// and when at least one is on it turns all of them off and resets their buttons.
        /// </summary>
        private void btnFav0_Click(object sender, RoutedEventArgs e)
        {
            if (!FavFilter[1].Active && !FavFilter[2].Active && !FavFilter[3].Active && !FavFilter[4].Active && !FavFilter[5].Active)
            {
                FavFilter[1].Active = true;
                FavFilter[2].Active = true;
                FavFilter[3].Active = true;
                FavFilter[4].Active = true;
                FavFilter[5].Active = true;

                btnFav1.Background = btnFav1.BorderBrush;
                btnFav2.Background = btnFav2.BorderBrush;
                btnFav3.Background = btnFav3.BorderBrush;
                btnFav4.Background = btnFav4.BorderBrush;
                btnFav5.Background = btnFav5.BorderBrush;

                // The negative icon is loaded once and the same ImageSource is given to all five
                // images.
                string uriStr = "pack://application:,,,/NestDrop;component/image/FavoriteSmallNeg.png";
                FavButtonImage[1].Source = new ImageSourceConverter().ConvertFromString(uriStr) as ImageSource;
                for (int n = 2; n <= 5; n++)
                {
                    FavButtonImage[n].Source = FavButtonImage[1].Source;
                }
            }
            else
            {
                FavFilter[1].Active = false;
                FavFilter[2].Active = false;
                FavFilter[3].Active = false;
                FavFilter[4].Active = false;
                FavFilter[5].Active = false;

                // Filter buttons take the background of btnFav0 to show their off state.
                btnFav1.Background = btnFav0.Background;
                btnFav2.Background = btnFav0.Background;
                btnFav3.Background = btnFav0.Background;
                btnFav4.Background = btnFav0.Background;
                btnFav5.Background = btnFav0.Background;

                for (int n = 1; n <= 5; n++)
                {
                    string uriStr = "pack://application:,,,/NestDrop;component/image/FavoriteSmall" + n + ".png";
                    FavButtonImage[n].Source = new ImageSourceConverter().ConvertFromString(uriStr) as ImageSource;
                }
            }

            ApplyPresetFavFilter();
        }

        /// <summary>
        /// Shows only preset buttons whose favourite value matches an active filter, or shows all
        /// buttons that are not trashed when no filter is on. With ClearAll, all five filters are
        /// turned off first, so the second case always runs. Buttons of type 3 are not changed
        /// while a filter is on. Each favourite window then applies its own filter, and the preset
        /// library is updated last.
        /// </summary>
        private void ApplyPresetFavFilter(bool ClearAll = false)
        {
            if (ClearAll)
            {
                FavFilter[1].Active = false;
                FavFilter[2].Active = false;
                FavFilter[3].Active = false;
                FavFilter[4].Active = false;
                FavFilter[5].Active = false;

                btnFav1.Background = btnFav0.Background;
                btnFav2.Background = btnFav0.Background;
                btnFav3.Background = btnFav0.Background;
                btnFav4.Background = btnFav0.Background;
                btnFav5.Background = btnFav0.Background;
            }

            if (FavFilter[1].Active || FavFilter[2].Active || FavFilter[3].Active || FavFilter[4].Active || FavFilter[5].Active)
            {
                foreach (PresetButton pb in Presets.Values)
                {
                    if (pb.PresetParent is not null)
                    {
                        continue;
                    }

                    if (pb.Type != 3 && !pb.IsTrashed)
                    {
                        var favorite = pb.GetFavorite();

                        // A button stays visible when its favourite value equals the value f of
                        // any active filter; for example, with only filter 2 on, just the buttons
                        // whose favourite equals FavFilter[2].Color stay visible.
                        if ((favorite == FavFilter[1].Color && FavFilter[1].Active)
                                || (favorite == FavFilter[2].Color && FavFilter[2].Active)
                                || (favorite == FavFilter[3].Color && FavFilter[3].Active)
                                || (favorite == FavFilter[4].Color && FavFilter[4].Active)
                                || (favorite == FavFilter[5].Color && FavFilter[5].Active))
                        {
                            pb.Visibility = Visibility.Visible;
                        }
                        else
                        {
                            pb.Visibility = Visibility.Collapsed;
                        }
                    }
                }
            }
            else
            {
                // With no filter on, buttons that are not trashed are shown again, including type
                // 3; trashed buttons keep their current visibility.
                foreach (PresetButton pb in Presets.Values)
                {
                    if (!pb.IsTrashed)
                    {
                        pb.Visibility = Visibility.Visible;
                    }
                }
            }

            foreach (FavoriteWin f in FavoriteWinList)
            {
                f.ApplyPresetFavFilter();
            }

            UpdatePresetLibrary();
        }

        private void btnFav_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clearing DragDone allows one new drag for this press.
            _startPoint = e.GetPosition(null);
            DragDone = false;
        }

        // Fav Filter Drag Func
        private void btnFav_MouseMove(object sender, MouseEventArgs e)
        {
            // Starts a drag of a favourite button's border colour once the pointer passes twice
            // the system drag distance. DragDone limits this to one drag per press until the next
            // PreviewMouseDown.
            base.OnMouseMove(e);

            Point position = e.GetPosition(null);
            Vector vector = _startPoint - position;

            if (e.LeftButton == MouseButtonState.Pressed && !DragDone)
            {
                // Use the Min for horizontal/vertical distance to control drag detection
                if (Math.Abs(vector.X) > SystemParameters.MinimumHorizontalDragDistance * 2.0 || Math.Abs(vector.Y) > SystemParameters.MinimumVerticalDragDistance * 2.0)
                {
                    SolidColorBrush? sc = (sender as Button)?.BorderBrush as SolidColorBrush;

                    if (sc is not null)
                    {
                        // The payload is the Color itself, keyed by the Color type, so a drop
                        // target reads it with typeof(Color).
                        DataObject data = new DataObject(typeof(Color), sc.Color);
                        DragDone = true;

                        // A visible border colour is offered as a copy; a fully transparent one is
                        // offered as a move.
                        DragDrop.DoDragDrop(this, data, sc.Color.A > 0 ? DragDropEffects.Copy : DragDropEffects.Move);
                    }
                }
            }
        }
        #endregion

        #region Categories Wrap
        private void CatLabel_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            _startPoint_Cat = e.GetPosition(null);
        }

        // Category Wrap Drag Func
        private void CatLabel_OnMouseMove(object sender, MouseEventArgs e)
        {
            // Starts a drag of a whole category of preset buttons, with the category key taken
            // from the label's Tag. A press point of exactly (0,0) counts as no press recorded,
            // and nothing happens before InitDone is set.
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                if (!InitDone || (_startPoint_Cat.X == 0d && _startPoint_Cat.Y == 0d))
                {
                    return;
                }

                Point position = e.GetPosition(null);
                Vector vector = _startPoint_Cat - position;

                // Use the Min for horizontal/vertical distance to control drag detection
                if (Math.Abs(vector.X) > SystemParameters.MinimumHorizontalDragDistance * 2.0 || Math.Abs(vector.Y) > SystemParameters.MinimumVerticalDragDistance * 2.0)
                {
                    string cat = (string)((Label)sender).Tag;

                    if (PresetWraps.Keys.Contains(cat))
                    {
                        // The two heading keys collect across every wrap: visible type 1 buttons
                        // go out as "Presets", visible type 2 buttons as "Sprites".
                        if (cat == "--- Presets ---")
                        {
                            var presetsAll = new List<PresetButton>();
                            foreach (string k in PresetWraps.Keys)
                            {
                                foreach (PresetButton pb in PresetWraps[k])
                                {
                                    if (pb.Visibility == Visibility.Visible && pb.Type == 1)
                                    {
                                        presetsAll.Add(pb);
                                    }
                                }
                            }
                            DataObject data = new DataObject();
                            data.SetData("Presets", presetsAll);
                            DragDrop.DoDragDrop(this, data, DragDropEffects.Move);
                        }
                        else if (cat == "--- Image Sprites ---")
                        {
                            var spritesAll = new List<PresetButton>();
                            foreach (string k in PresetWraps.Keys)
                            {
                                foreach (PresetButton pb in PresetWraps[k])
                                {
                                    if (pb.Visibility == Visibility.Visible && pb.Type == 2)
                                    {
                                        spritesAll.Add(pb);
                                    }
                                }
                            }
                            DataObject data = new DataObject();
                            data.SetData("Sprites", spritesAll);
                            DragDrop.DoDragDrop(this, data, DragDropEffects.Move);
                        }
                        else if (PresetWraps[cat].Count > 0)
                        {
                            var dragPresets = new List<PresetButton>(PresetWraps[cat].Count);
                            foreach (PresetButton pb in PresetWraps[cat])
                            {
                                if(pb.Visibility == Visibility.Visible && pb.Type != 0)
                                {
                                    dragPresets.Add(pb);
                                }
                            }
                            DataObject data = new DataObject();
                            data.SetData(dragPresets.Exists(pb => pb.Type == 1) ? "Presets" : "Sprites", dragPresets);
                            DragDrop.DoDragDrop(this, data, DragDropEffects.Move);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Toggles a lock button: a null background means unlocked, and clicking sets a green
        /// background and the lock on, or clears both. A Tag of "presets" controls the preset lock;
        /// any other Tag controls the sprite lock.
        /// </summary>
        private void PresetButtonLock_Click(object sender, RoutedEventArgs e)
        {
            Button btn = sender as Button;
            if (btn != null)
            {
                if (btn.Background == null)
                {
                    btn.Background = new SolidColorBrush(Colors.Green);
                    if ((string)btn.Tag == "presets")
                    {
                        bPresetsLock = true;
                    }
                    else
                    {
                        bSpritesLock = true;
                    }
                }
                else
                {
                    btn.Background = null;
                    if ((string)btn.Tag == "presets")
                    {
                        bPresetsLock = false;
                    }
                    else
                    {
                        bSpritesLock = false;
                    }
                }
            }
        }

        // Show or Ctrl Down Hide category preset wrap
        private void CatButton_Click(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Holding either Ctrl key passes true, the same value the right-click handler always
            // passes; marking the event handled stops it from reaching parent elements.
            ToggleCatVisibility(sender, Keyboard.IsKeyDown(Key.LeftCtrl) || Keyboard.IsKeyDown(Key.RightCtrl));
            e.Handled = true;
        }

        // Hide category preset wrap
        private void CatButton_RightClick(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Passing true always gives the same result as a Ctrl-click, and the event is marked
            // handled so parent elements don't react to it.
            ToggleCatVisibility(sender, true);
            e.Handled = true;
        }
        #endregion
    }
}
