/*
 * The settings window's layout. InitializeComponent (settingWin_Controls.cs) creates every
 * control and wires its handlers; BuildLayout names each control after its field, so that
 * SettingWindow_Loaded and the handlers find it by name and deck digit, and places it: a top
 * bar, then a decks tab with one lbSettingDeckN border per deck (a deck toggle over time, colour,
 * strobe, audio and output sections, each row holding a slider, its value label and its reset
 * button under one parent), a general tab, a MIDI tab and an about tab. Deck slider ranges come
 * from the deck tables.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using static DeckInfo.cDeckInfo;

namespace MilkDropUI
{
    public partial class settingWin
    {
        /// <summary>
        /// One converter instance is shared by every IsChecked binding here: true gives Visible,
        /// while false or an unset (null) IsChecked gives Collapsed, so the hidden body takes no
        /// space.
        /// </summary>
        private static readonly BooleanToVisibilityConverter VisibleWhenChecked = new BooleanToVisibilityConverter();
        private TextBlock titleText;
        private Label zoomLabel, autoChangeLabel, bpmLabel;
        private Hyperlink updatePreviewLink, updateFavoriteLink, licenseLink, license2Link, license3Link;
        /// <summary>
        /// BuildLayout reads hotKeyLinks at index deck - 1 for decks 1 to 4, so it must already
        /// hold four links. Each creditLinks entry i takes Credits[2 * i] and Credits[2 * i + 1],
        /// so it may hold at most seven links.
        /// </summary>
        private readonly List<Hyperlink> hotKeyLinks = new List<Hyperlink>(), creditLinks = new List<Hyperlink>();
        /// <summary>
        /// Pairs of display name then address: even indexes are names and odd indexes are
        /// addresses, 14 entries giving 7 pairs.
        /// </summary>
        private static readonly string[] Credits = { "NAudio", "https://github.com/naudio/NAudio", "Json.NET", "https://www.newtonsoft.com/json",
            "Rug.Osc", "https://www.nuget.org/packages/Rug.Osc", "Spout", "https://spout.zeal.co", "NDI", "https://ndi.video",
            "Ableton Link", "https://www.ableton.com/link", "MilkDrop2", "https://sourceforge.net/projects/milkdrop2" };

        /// <summary>
        /// Read only by SetDeckRange. It must be assigned before any Section or Rows call.
        /// </summary>
        private DeckInfo.cDeckInfo RangeTables;

        /// <summary>
        /// Called by the constructor before _MainWindow is set, with the deck whose tables give
        /// the slider ranges.
        /// </summary>
        private void BuildLayout(DeckInfo.cDeckInfo rangeTables)
        {
            // Assigned first because Section, then Rows, then SetDeckRange read it while the decks
            // tab is built.
            RangeTables = rangeTables;
            // Must run before anything reads a Name: the combo choice, the general option captions
            // and the MIDI drop labels all derive text from it. Hyperlink and List fields are not
            // FrameworkElements, so they stay unnamed.
            foreach (FieldInfo field in typeof(settingWin).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                if (field.GetValue(this) is FrameworkElement element && !(element is Window))
                    element.Name = field.Name;

            // top bar
            titleText.Text = "Settings";
            // Unlike the general option loop further down, these captions are literal text and do
            // not come from the field names.
            bTop.Content = "Top";
            bLock.Content = "Lock";
            sNbDecks.Minimum = 1;
            sNbDecks.Maximum = 4;
            // With the default tick frequency of 1, snapping limits the deck count to the whole
            // numbers 1, 2, 3 and 4.
            sNbDecks.IsSnapToTickEnabled = true;
            sNbDecks.Width = 100;
            // A path-only binding resolves Value against the label's DataContext, not against a
            // named source.
            lbNbDecks.SetBinding(ContentControl.ContentProperty, "Value");
            DockPanel top = new DockPanel();
            top.Children.Add(Row(titleText, bTop, bLock, new TextBlock { Text = "Decks" }, sNbDecks, lbNbDecks));
            // Only the bar is docked top; the tab control added later is the last child and fills
            // the remaining space.
            DockPanel.SetDock(top.Children[0], Dock.Top);

            // decks
            Border[] deckBorders = { lbSettingDeck1, lbSettingDeck2, lbSettingDeck3, lbSettingDeck4 };
            // The deck number runs from 1 to 4. The 0-based arrays deckBorders and hotKeyLinks are
            // indexed with deck - 1.
            for (int deck = 1; deck <= 4; deck++)
            {
                // The digit completes field names; for deck 2, "pDeck" becomes pDeck2.
                string n = deck.ToString();
                // A missing toggle makes Field return null, and the next line then throws.
                ToggleButton deckToggle = (ToggleButton)Field("pDeck" + n);
                deckToggle.Content = "Deck " + n;
                StackPanel body = new StackPanel();
                body.SetBinding(VisibilityProperty, new Binding("IsChecked") { Source = deckToggle, Converter = VisibleWhenChecked });
                // For deck 2 this looks up pTimeDeck2 and imgTimeSettingDeck2. Each setting name
                // then looks up controls such as sTransitTimeDeck2.
                body.Children.Add(Section("pTime", "imgTimeSetting", n, "TransitTime", "TargetFps", "AnimSpeed", "ZoomSpeed", "RotationSpeed",
                    "WrapSpeed", "HorizonMotion", "VerticalMotion", "StretchSpeed", "WaveMode"));
                body.Children.Add(Section("pColors", "imgColorSetting", n, "Negative", "Brightness", "Contrast", "Gamma", "Hue", "Saturation",
                    "LumaKey", "ChromaKeyColor", "ChromaKey", "R", "G", "B", "Alpha", "Mirror", "Custom1", "Custom2", "Custom3", "OverlaySprites"));
                body.Children.Add(Section("pStrobe", "imgStrobeSetting", n, "StrobeEffect", "StrobeColor", "StrobeEffectSpan", "StrobeTrigger",
                    "StrobeSpeed", "StrobePulseWidth", "StrobeOnOff", "StrobeOn", "StrobeRamp"));
                // `as` yields null when the checkbox is absent, and Rows skips null rows.
                CheckBox link = Field("cbLink" + n) as CheckBox;
                if (link != null) link.Content = "Link to deck 1";
                body.Children.Add(Section("pAudio", "imgAudioSetting", n, link, "Channel", "Bass", "Mid", "Treble"));
                // The grid gets its own rows first and is then passed to the output section as a
                // ready-made row.
                Grid proOutput = (Grid)Field("gdProOutputDeck" + n);
                proOutput.Children.Add(Rows(n, "ProjOutput", "OutputTopMost", "NDIOut"));
                // A null capture name gives the output section no capture box.
                body.Children.Add(Section("pOutput", null, n, "SpoutWidth", "SpoutHeight", "SpoutPreview", "TopMost", proOutput));
                // Both combos are told apart by their Name, set by the naming loop. cbChannelDeckN
                // lists "1" to "3", and cbSpoutPreviewDeckN lists the fractions.
                foreach (ComboBox channel in new[] { (ComboBox)Field("cbChannelDeck" + n), (ComboBox)Field("cbSpoutPreviewDeck" + n) })
                    channel.ItemsSource = channel.Name.StartsWith("cbChannel") ? new[] { "1", "2", "3" } : new[] { "1/32", "1/16", "1/8", "1/4", "1/2", "1/1" };
                Hyperlink hotKeyLink = hotKeyLinks[deck - 1];
                // The about:blank target exists so that the link raises RequestNavigate.
                Link(hotKeyLink, "?", "about:blank");
                hotKeyLink.ToolTip = "Right-click a slider or press its reset button to restore its default. Drag a section's capture box onto a queue to keep its settings, or drag this deck's header onto a queue to detach the deck.";
                // Stack drops null items, so a missing Handle_DeckN image leaves the header with
                // just the toggle and the help link.
                deckBorders[deck - 1].Child = Stack(Row(deckToggle, (Image)Field("Handle_Deck" + n), new TextBlock(hotKeyLink)), body);
            }
            foreach (Border deckBorder in deckBorders)
                spDecks.Children.Add(deckBorder);
            svDecks.Content = spDecks;
            tbDecks.Header = "Decks";
            tbDecks.Content = svDecks;

            // general
            foreach (ContentControl option in new ContentControl[] { cbShowName, cbLoadPreview, cbCacheEnable, cbAnimatedZoom,
                cbResyncOnPreset, cbLogHistory, cbAutoSave, cbQueueTopMost, cbQueueMagnet, cbRedBlue3D, cbBpmModulateSpeed, cbSpoutSpriteFirst,
                lbAbleton, cbAbletonOn, cbAbletonMaster, cbEnableNDI, lbOSC, cbOscEnable, cbOscOutputEnable, btSpace, btBack, btDelete, btAuto })
                option.Content = option.Name.Substring(2);
            btnClearCache.Content = "Clear cache";
            plOSC.Content = "Show OSC paths";
            bCopy.Content = "Copy";
            sSpoutFx.Content = "SpoutFx";
            sSpriteFx.Content = "SpriteFx";
            for (int rating = 1; rating <= 5; rating++)
                ((CheckBox)Field("cbFav" + rating)).Content = rating.ToString();
            // IsChecked binds two-way by default, so ticking these boxes writes back to the named
            // property of the DataContext.
            cbAbletonOn.SetBinding(ToggleButton.IsCheckedProperty, "BpmAbleton");
            cbAbletonMaster.SetBinding(ToggleButton.IsCheckedProperty, "bAbletonMaster");
            cbQueueTopMost.SetBinding(ToggleButton.IsCheckedProperty, "QueueTopMost");
            cbQueueMagnet.SetBinding(ToggleButton.IsCheckedProperty, "QueueMagnet");
            cbOscEnable.SetBinding(ToggleButton.IsCheckedProperty, "OscInputEnable");
            cbOscOutputEnable.SetBinding(ToggleButton.IsCheckedProperty, "OscOutputEnable");
            plOSC.SetBinding(ToggleButton.IsCheckedProperty, "OscPathVisible");
            cbBpmModulateSpeed.SetBinding(ToggleButton.IsCheckedProperty, "BpmModulateSpeed");
            cbEnableNDI.SetBinding(ToggleButton.IsCheckedProperty, "bNDIEnable");
            cbCacheEnable.SetBinding(ToggleButton.IsCheckedProperty, "CacheEnable");
            Link(updatePreviewLink, "Create missing preset previews", "about:blank");
            Link(updateFavoriteLink, "Tag favourites from preset ratings:", "about:blank");
            zoomLabel.Content = "Instant";
            autoChangeLabel.Content = "On beat";
            bpmLabel.Content = "BPM reference";
            // There is no snapping here, so the zoom slider can hold fractional values from 1 to
            // 4.
            sPreviewZoomSize.Minimum = 1;
            sPreviewZoomSize.Maximum = 4;
            sPreviewZoomSize.Width = 100;
            lbAnimateZoomValue.SetBinding(ContentControl.ContentProperty, "Value");
            // Minimum stays at its default of 0. Snapping leaves two positions: 0 under the
            // "Instant" label and 1 under "On beat".
            sAutoChangeMode.Maximum = 1;
            sAutoChangeMode.IsSnapToTickEnabled = true;
            sAutoChangeMode.Width = 40;
            tbBpmModulateSpeedRef.Width = tbOscPort.Width = tbOscOutputPort.Width = 50;
            tbOscOutputIp.Width = tbSpecificIP.Width = tbSpecificGroup.Width = tbOscPath.Width = 120;
            tbAudioDeviceInputNum.Text = "Inputs";
            dpAudioDevice.Children.Add(Row(new TextBlock { Text = "Audio device" }, cbAudioDevices, tbAudioDeviceInputNum, cbAudioDeviceInputNum));
            spNdi.Orientation = Orientation.Horizontal;
            foreach (UIElement ndiPart in new UIElement[] { cbEnableNDI, new TextBlock { Text = "IP" }, tbSpecificIP, new TextBlock { Text = "Groups" }, tbSpecificGroup })
                spNdi.Children.Add(ndiPart);
            // List order is display order. An element can have only one parent, so each control
            // appears exactly once across these rows.
            foreach (UIElement option in new UIElement[] { cbShowName, cbLoadPreview, Row(cbCacheEnable, btnClearCache),
                Row(new TextBlock(updatePreviewLink)), Row(new TextBlock(updateFavoriteLink), cbFav1, cbFav2, cbFav3, cbFav4, cbFav5),
                Row(new TextBlock { Text = "Preview zoom" }, sPreviewZoomSize, lbAnimateZoomValue, cbAnimatedZoom),
                Row(new TextBlock { Text = "Auto change" }, zoomLabel, sAutoChangeMode, autoChangeLabel),
                cbResyncOnPreset, cbLogHistory, cbAutoSave, cbQueueTopMost, cbQueueMagnet, cbRedBlue3D,
                Row(cbBpmModulateSpeed, tbBpmModulateSpeedRef, bpmLabel), dpAudioDevice, cbSpoutSpriteFirst,
                Row(lbAbleton, cbAbletonOn, cbAbletonMaster), spNdi, Row(lbOSC, plOSC), Row(cbOscEnable, lbOscIP, tbOscPort),
                Row(cbOscOutputEnable, tbOscOutputIp, tbOscOutputPort), Row(tbOscPath, lbOscRange, bCopy),
                Row(btSpace, btBack, btDelete, btAuto, sSpoutFx, sSpriteFx) })
                lbGeneralSetting.Children.Add(option);

            // MIDI
            lbMIDIDevices.Height = lbMIDISettings.Height = 120;
            dpMIDIDeviceOut.Orientation = Orientation.Horizontal;
            dpMIDIDeviceOut.Children.Add(new TextBlock { Text = "MIDI out" });
            dpMIDIDeviceOut.Children.Add(cbMidiDevicesOut);
            // The threshold runs over the MIDI value range 0 to 127, snapping to whole steps.
            sHardcutThresh.Maximum = 127;
            sHardcutThresh.IsSnapToTickEnabled = true;
            sHardcutThresh.Width = 150;
            lbMidiThreshold.SetBinding(ContentControl.ContentProperty, "Value");
            foreach (Label dropLabel in new[] { lbAutoOn, lbAutoOff, lbSpace, lbBack, lbDelete, lbSpoutSpriteFX0, lbSpriteFX0 })
            {
                // The caption is the name minus "lb": lbAutoOn gives "AutoOn".
                dropLabel.Content = dropLabel.Name.Substring(2);
                lbMIDISettings2.Children.Add(dropLabel);
            }
            tabMidiSettings.Header = "MIDI";
            tabMidiSettings.Content = Stack(lbMIDIDevices, dpMIDIDeviceOut, lbMIDISettings,
                Row(new TextBlock { Text = "Hard cut threshold" }, sHardcutThresh, lbMidiThreshold), lbMIDISettings2);

            // about
            for (int i = 0; i < creditLinks.Count; i++)
            {
                tbCredits.Inlines.Add(Link(creditLinks[i], Credits[2 * i], Credits[2 * i + 1]));
                // Adding a string creates a Run, which ends each credit's line.
                tbCredits.Inlines.Add("\n");
            }
            // No newline separates the three licence links, so they share one line. The trailing
            // spaces in their text keep them apart.
            tbCredits.Inlines.Add(Link(licenseLink, "Licence 1 ", "about:blank"));
            tbCredits.Inlines.Add(Link(license2Link, "Licence 2 ", "about:blank"));
            tbCredits.Inlines.Add(Link(license3Link, "User terms", "about:blank"));
            tbCredits.Inlines.Add("\n");
            txtVersion.Text = "Version ";

            TabControl tabs = new TabControl();
            tabs.Items.Add(tbDecks);
            tabs.Items.Add(new TabItem { Header = "General", Content = new ScrollViewer { Content = lbGeneralSetting } });
            tabs.Items.Add(tabMidiSettings);
            tabs.Items.Add(new TabItem { Header = "About", Content = Stack(tbCredits, txtVersion) });
            // Index 0 makes the window open on the decks tab.
            tabs.SelectedIndex = 0;
            top.Children.Add(tabs);
            grid.Children.Add(top);
            // Replaces whatever content the window had with the assembled grid.
            Content = grid;
        }

        /// <summary>
        /// One deck section: its toggle (and the capture box that drags its settings), over a body
        /// that the toggle shows and hides. Hiding the toggle hides the whole section.
        /// </summary>
        private UIElement Section(string toggleName, string captureName, string deck, params object[] rows)
        {
            // For toggleName "pTime" and deck "1" this reads pTimeDeckN with N = 1, that is
            // pTimeDeck1.
            ToggleButton toggle = (ToggleButton)Field(toggleName + "Deck" + deck);
            // Dropping the first character turns "pTime" into "Time" and "pColors" into "Colors".
            toggle.Content = toggleName.Substring(1);
            StackPanel head = Row(toggle);
            if (captureName != null)
            {
                Border capture = (Border)Field(captureName + "Deck" + deck);
                capture.Child = new TextBlock { Text = "Capture", ToolTip = "Drag onto a queue to keep these settings" };
                // A null background is not hit-tested, while Transparent is, so the whole capture
                // box can start a drag.
                capture.Background = System.Windows.Media.Brushes.Transparent;
                head.Children.Add(capture);
            }
            StackPanel body = Rows(deck, rows);
            body.SetBinding(VisibilityProperty, new Binding("IsChecked") { Source = toggle, Converter = VisibleWhenChecked });
            StackPanel section = Stack(head, body);
            // Only the toggle's Visibility is mirrored: collapsing the toggle elsewhere collapses
            // the head and body with it.
            section.SetBinding(VisibilityProperty, new Binding("Visibility") { Source = toggle });
            return section;
        }

        /// <summary>
        /// A string row holds the deck's controls named prefix + setting + "Deck" + deck, in the
        /// order combo, label, slider, reset button, box; any other row is placed as it is.
        /// </summary>
        private StackPanel Rows(string deck, params object[] rows)
        {
            StackPanel panel = new StackPanel();
            foreach (object row in rows)
            {
                // Non-string rows are prebuilt elements; any object that is not a UIElement makes
                // the cast on the next line throw.
                if (!(row is string setting))
                {
                    if (row != null) panel.Children.Add((UIElement)row);
                    continue;
                }
                // The fixed 110 width lines up the setting names of every row in a column.
                StackPanel line = Row(new TextBlock { Text = setting, Width = 110 });
                // The prefix order fixes the order within each row.
                foreach (string prefix in new[] { "cb", "lb", "s", "bt", "txt" })
                {
                    // A prefix with no matching field, or with a non-element field, is skipped, so
                    // a row holds only the controls that exist.
                    if (!(Field(prefix + setting + "Deck" + deck) is FrameworkElement control)) continue;
                    if (control is ContentControl box && box.Content == null)
                        box.Content = prefix == "bt" && Field("s" + setting + "Deck" + deck) != null ? "Reset" : prefix == "lb" ? "" : setting;
                    control.MinWidth = prefix == "s" ? 150 : 40;
                    if (control is Slider slider)
                        SetDeckRange(slider, setting);
                    if (control is TextBlock valueText)
                        valueText.SetBinding(TextBlock.TextProperty, new Binding("Value") { StringFormat = "0.##" });
                    line.Children.Add(control);
                }
                panel.Children.Add(line);
            }
            return panel;
        }

        /// <summary>
        /// Takes a deck slider's range from the deck tables; the strobe speed slider is a cube-root
        /// position from 0 to 1.
        /// </summary>
        private void SetDeckRange(Slider slider, string setting)
        {
            // Three settings are named differently in the deck tables, so they are renamed; every
            // other setting passes through unchanged.
            string effect = setting == "TargetFps" ? "FPS" : setting == "AnimSpeed" ? "AnimationSpeed" : setting == "StrobePulseWidth" ? "StrobeDutyCycle" : setting;
            // "TransitTime" parses as cTransitTime. StrobeSpeed is excluded even if a matching
            // entry parses, and parsing is case-sensitive.
            if (setting != "StrobeSpeed" && Enum.TryParse("c" + effect, out Effects E))
            {
                slider.Minimum = RangeTables.MinValue(E);
                slider.Maximum = RangeTables.MaxValue(E);
            }
            else
            {
                // Every setting with no matching entry, including StrobeSpeed, falls back to the
                // range 0 to 1.
                slider.Minimum = 0;
                slider.Maximum = 1;
            }
        }

        /// <summary>
        /// A hyperlink raises RequestNavigate only when it has a NavigateUri.
        /// </summary>
        private static Hyperlink Link(Hyperlink link, string text, string uri)
        {
            // Text is appended, so the method expects each hyperlink to be passed once.
            link.Inlines.Add(text);
            // The string must be an absolute URI, or the Uri constructor throws.
            link.NavigateUri = new Uri(uri);
            return link;
        }

        /// <summary>
        /// Finds a private instance field by exact name and returns its value, or null when no
        /// field has that name or the field is null.
        /// </summary>
        private object Field(string name)
        {
            return typeof(settingWin).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(this);
        }

        private static StackPanel Row(params UIElement[] items)
        {
            StackPanel row = Stack(items);
            row.Orientation = Orientation.Horizontal;
            return row;
        }

        /// <summary>
        /// Vertical by default. Null items are skipped so that optional controls can be passed
        /// without checks.
        /// </summary>
        private static StackPanel Stack(params UIElement[] items)
        {
            StackPanel panel = new StackPanel();
            foreach (UIElement item in items)
                if (item != null) panel.Children.Add(item);
            return panel;
        }
    }
}
