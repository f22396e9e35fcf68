/*
 * Restores a saved profile from an XML file into the running window: it first resets every
 * preset's favourite, hot key, MIDI hot key, comments and effects, then loads the document and
 * walks its top-level elements by name. The MainWindow element supplies the window geometry, and
 * its children carry the general settings, closed library sections, custom colours and per-deck
 * settings. The FavoriteList, HotKeyList, CommentsList, EffectsList and AnimSpeedList elements
 * each look presets up by name and reapply one property to them. Missing or malformed attributes
 * are skipped one by one through empty catch blocks, so the current value stays. A file that does
 * not parse as XML raises a warning box instead.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;
using Nest;
using Rug.Osc;
using Color = System.Windows.Media.Color;
using Matrix = System.Windows.Media.Matrix;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using System.Windows.Controls.Primitives;
using Image = System.Windows.Controls.Image;
using TextBox = System.Windows.Controls.TextBox;
using Rect = System.Windows.Rect;
using System.IO.MemoryMappedFiles;
using System.Security.Cryptography;
using Path = System.IO.Path;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace MilkDropUI
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private void ReadConfigFile(string FileName = DefaultFileName)
        {
            // A missing file returns at once, before the title, file name or any preset is
            // touched.
            if (!File.Exists(FileName))
                return;

            // Only a non-default file name is remembered and shown in the title; loading the
            // default file clears CurrentSettingFileName and shows the bare program name.
            if (FileName != DefaultFileName)
            {
                CurrentSettingFileName = FileName;
                Title = ProgramName + " - " + Path.GetFileNameWithoutExtension(CurrentSettingFileName);
            }
            else
            {
                CurrentSettingFileName = "";
                Title = ProgramName;
            }

            #region init
            // Every preset is reset first, so a preset the file does not mention loses its old
            // favourite, keys, comments and effects rather than keeping them.
            foreach (var preset in Presets.Values)
            {
                preset.SetFavorite(Color.FromRgb(0, 0, 0), null);
                preset.SetHotKey("", null);
                preset.SetMidiHotKey("", null);
                preset.SetComments("");
                preset.Effects = 0;

                // MIDI-type presets also drop their linked preset and mode and get a black fill;
                // their name is cleared for every Id except the clock's.
                if (preset.Type == MIDI)
                {
                    preset.MiDi.Preset.Id = -1;
                    preset.MiDi.Preset.Pt = null;
                    preset.MiDi.Mode = 0;
                    preset.rtRect.Fill = new SolidColorBrush(Colors.Black);
                    if (preset.Id != Constants.CLOCK) preset.Name = "";
                }
            }

            // The favourite filter is reapplied after the favourites above have been cleared.
            ApplyPresetFavFilter(true);

            #endregion
            XmlDocument doc = new XmlDocument();
            try
            {
                // The reset above has already run when this load happens, so a file that fails to
                // parse still leaves the presets cleared.
                doc.Load(FileName);
            }
            catch (XmlException e)
            {
                // The window is made topmost only while the message box is open and is restored
                // afterwards; only XmlException is caught here, so other load errors propagate to
                // the caller.
                Topmost = true;
                MessageBox.Show("Your XML is probably bad..." + e.Message, "Error Xml", MessageBoxButton.OK);
                Topmost = false;
                return;
            }



            // Top-level children are matched by element name; unrecognised names are ignored, and
            // the per-preset lists are applied in whatever order they appear in the file.
            foreach (XmlNode n in doc.DocumentElement.ChildNodes)
            {
                if (n.Name == "MainWindow")
                {
                    try
                    {
                        // A comma is replaced with a dot before parsing with culture, so a value
                        // saved as "12,5" reads the same as "12.5".
                        var Top = Convert.ToDouble(n.Attributes["Top"].Value.Replace(',', '.'), culture);
                        // A saved Top is accepted only if it is at or below the top of the virtual
                        // screen and 100 pixels below it still fits; with a screen top of 0 and a
                        // height of 1080, Top 900 is used but Top 990 is ignored (990 + 100 =
                        // 1090).
                        if ((Top >= SystemParameters.VirtualScreenTop) && (Top + 100 < (SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight)))
                            this.Top = Top;
                        var Left = Convert.ToDouble(n.Attributes["Left"].Value.Replace(',', '.'), culture);
                        if ((Left >= SystemParameters.VirtualScreenLeft) && (Left + 100 < (SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth)))
                            this.Left = Left;
                        // Width and Height share the same try block as the position, so a missing
                        // Top or Left attribute throws before they are read and leaves the current
                        // size.
                        this.Width = Convert.ToDouble(n.Attributes["Width"].Value.Replace(',', '.'), culture);
                        this.Height = Convert.ToDouble(n.Attributes["Height"].Value.Replace(',', '.'), culture);
                    }
                    catch { }

                    foreach (XmlNode cn in n.ChildNodes)
                    {
                        if (cn.Name == "Settings_General")
                        {
                            string SavedAudioDevice = "";
                            int AsioChannel = 0;
                            try
                            {
                                // The settings-window position uses the same on-screen test as the
                                // main window but is only stored in SettingWindowSavedPos for
                                // later use.
                                var Top = Convert.ToDouble(cn.Attributes["Top"].Value.Replace(',', '.'), culture);
                                if ((Top >= SystemParameters.VirtualScreenTop) && (Top + 100 < (SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight)))
                                    SettingWindowSavedPos.Y = Top;
                                var Left = Convert.ToDouble(cn.Attributes["Left"].Value.Replace(',', '.'), culture);
                                if ((Left >= SystemParameters.VirtualScreenLeft) && (Left + 100 < (SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth)))
                                    SettingWindowSavedPos.X = Left;
                                SettingWindowSavedPos.Width = Convert.ToDouble(cn.Attributes["Width"].Value.Replace(',', '.'), culture);
                                SettingWindowSavedPos.Height = Convert.ToDouble(cn.Attributes["Height"].Value.Replace(',', '.'), culture);
                            }
                            catch
                            {
                                // This runs on any failure in the block, even after X and Y were
                                // already set from valid values.
                                SettingWindowSavedPos.Width = 0; // force center in OnActivate
                            }

                            // Each flag has its own try block, so a missing or unparsable
                            // attribute leaves only that setting at its current value.
                            try { OpenSettingsAtStart = Convert.ToBoolean(cn.Attributes["OpenSettingsAtStart"].Value); } catch { }
                            try { ShowName = Convert.ToBoolean(cn.Attributes["ShowName"].Value); } catch { }
                            try { LoadPreview = Convert.ToBoolean(cn.Attributes["LoadPreview"].Value); } catch { }
                            try { CacheEnable = Convert.ToBoolean(cn.Attributes["CacheEnable"].Value); } catch { }
                            try { AnimateZoom = Convert.ToBoolean(cn.Attributes["AnimateZoom"].Value); } catch { }
                            try { PreviewZoomSize = Convert.ToDouble(cn.Attributes["PreviewZoomSize"].Value.Replace(',', '.'), culture); } catch { }
                            try { NbDecks = Convert.ToInt32(cn.Attributes["NbDecks"].Value); } catch { }
                            try { ResyncOnPreset = Convert.ToBoolean(cn.Attributes["ResyncOnPreset"].Value); } catch { }
                            try { LogHistory = Convert.ToBoolean(cn.Attributes["LogPerformanceHistory"].Value); } catch { }
                            try { AutoSave = Convert.ToBoolean(cn.Attributes["AutoSave"].Value); } catch { }
                            try { QueueTopMost = Convert.ToBoolean(cn.Attributes["QueueTopMost"].Value); } catch { }
                            try { QueueMagnet = Convert.ToBoolean(cn.Attributes["QueueMagnet"].Value); } catch { }
                            try { RedBlue3D = Convert.ToBoolean(cn.Attributes["RedBlue3D"].Value); } catch { }
                            try { BpmModulateSpeed = Convert.ToBoolean(cn.Attributes["BpmModulateSpeed"].Value); } catch { }
                            try { BpmSpeedReference = Convert.ToDouble(cn.Attributes["BpmModulateSpeedRef"].Value.Replace(',', '.'), culture); } catch { }
                            try { AutochangeInstant = Convert.ToBoolean(cn.Attributes["AutoChangeInstant"].Value); } catch { }
                            try { Beat = Convert.ToInt32(cn.Attributes["BeatThreshold"].Value, culture); } catch { }
                            try { bpmTap = Convert.ToDouble(cn.Attributes["ManualBPM"].Value.Replace(',', '.'), culture); } catch { }
                            // These two go through setter methods instead of plain assignment, so
                            // whatever those methods update alongside the flag happens during the
                            // load.
                            try { SetAutoChangeState(Convert.ToBoolean(cn.Attributes["AutoChangeEnable"].Value)); } catch { }
                            try { SetRandom(Convert.ToBoolean(cn.Attributes["ShuffleEnable"].Value)); } catch { }
                            try { SettingWindowOnTop = Convert.ToBoolean(cn.Attributes["AlwaysOnTop"].Value); } catch { }

                            // These attributes are read only when ProMode is above zero; otherwise
                            // SavedAudioDevice stays empty and no device is matched below.
                            if (ProMode > 0)
                            {
                                try { SpoutFirst = Convert.ToBoolean(cn.Attributes["SpoutFirst"].Value); } catch { }
                                try
                                {
                                    MidiOutputDevice = cn.Attributes["MidiOutputDevice"].Value;
                                    // An empty saved device name is stored as "None".
                                    if (MidiOutputDevice == "")
                                        MidiOutputDevice = "None";
                                }
                                catch { }

                                try { HardCutThreshold = Convert.ToInt32(cn.Attributes["HardCutThreshold"].Value, culture); } catch { }
                                try { SavedAudioDevice = cn.Attributes["DefaultAudioDevice"].Value; } catch { }
                            }
                            if (ProMode == 2)
                            {
                                // These attributes are read only when ProMode equals 2; otherwise
                                // AsioChannel stays 0.
                                try { AsioChannel = Convert.ToInt32(cn.Attributes["ASIO_Input"].Value); } catch { }
                                try { OscInputEnable = Convert.ToBoolean(cn.Attributes["OscEnable"].Value); } catch { }
                                // The older "OscEnable" attribute is read first and
                                // "OscInputEnable" second, so the newer name wins when both exist,
                                // and a file with only the old name still sets the flag.
                                try { OscInputEnable = Convert.ToBoolean(cn.Attributes["OscInputEnable"].Value); } catch { }
                                try { Osc.InputPort = Convert.ToInt32(cn.Attributes["OscPort"].Value, culture); } catch { }
                                try { Osc.OutputPort = Convert.ToInt32(cn.Attributes["OscOutputPort"].Value, culture); } catch { }
                                try { Osc.OutputIp = cn.Attributes["OscOutputIp"].Value; } catch { }
                                try { OscOutputEnable = Convert.ToBoolean(cn.Attributes["OscOutputEnable"].Value); } catch { }

                                try { BpmAbleton = Convert.ToBoolean(cn.Attributes["UseAbleton"].Value, culture); } catch { }
                                try { bAbletonMaster = Convert.ToBoolean(cn.Attributes["AbletonMaster"].Value, culture); } catch { }


                                try { bNDIEnable = Convert.ToBoolean(cn.Attributes["NdiSpriteEnable"].Value); } catch { }

                                try { NDIExtraIP = cn.Attributes["NdiExtraIP"].Value; } catch { }
                                try { NDIGroups = cn.Attributes["NdiGroups"].Value; } catch { }
                            }

                            // The bar maximum never drops below 64: a threshold of 40 gives 64,
                            // and a threshold of 100 gives 100.
                            slTimeThres.Value = Beat;
                            pgBpmBar.Maximum = Math.Max(Beat, 64);
                            // The background and label choose the first matching source in a
                            // fixed order: link, then MIDI, then automatic, then manual.
                            spBpm.Background = (BpmAbleton) ? ColorBpmAbleton : (BpmUseMidi) ? ColorBpmMIDI : (bpmTap == 0) ? ColorBpmAuto : ColorBpmManual;
                            lbBpmMode.Content = (BpmAbleton) ? "LINK" : (BpmUseMidi) ? "MIDI" : (bpmTap == 0) ? "AUTO" : "MAN";
                            // The tempo display, animation speed and strobes are updated only when
                            // a positive manual BPM was loaded; otherwise they keep their current
                            // state.
                            if (bpmTap > 0)
                            {
                                // The manual tempo is rounded to a whole number, so 127.6 becomes
                                // 128.
                                bpm = (int)System.Math.Round(bpmTap);
                                lbBpm.Content = bpm.ToString() + " BPM";
                                // The speed factor is the rounded BPM over the reference BPM; with
                                // 128 and a reference of 120 the factor is about 1.067, and a zero
                                // reference skips the call.
                                if (BpmModulateSpeed && (BpmSpeedReference > 0))
                                    SetAnimationSpeed(bpm / BpmSpeedReference);
                                // Decks 1 to 4 are updated and deck 0 is skipped; a deck with no
                                // strobe is left alone.
                                for (int i=1; i<=4; i++)
                                    if (Decks[i].Strobe != null)
                                        Decks[i].Strobe.Bpm = bpm;
                            }

                            // The audio device is matched by exact name, and the first match wins;
                            // when nothing matches, DefaultAudioDevice keeps its previous value
                            // and the loaded input channel is discarded.
                            foreach (var device in AudioDevices)
                                if (device.Name == SavedAudioDevice)
                                {
                                    DefaultAudioDevice = device;
                                    DefaultAudioDevice.StartChannelIN = AsioChannel;
                                    // The device list in the settings window is only synchronised
                                    // when that window already exists.
                                    if (SettingWindow != null)
                                        SettingWindow.cbAudioDevices.SelectedItem = DefaultAudioDevice;
                                    break;
                                }
                        }
                        else if (cn.Name == "LibraryClosedSections")
                        {
                            // Each child names a library section to collapse; names with no
                            // matching category button are ignored.
                            foreach (var Sections in cn.ChildNodes)
                            {
                                string s = ((XmlNode)Sections).Attributes["Value"].Value;
                                if (PresetCatButtons.ContainsKey(s))
                                    CatVisibility(s, false);
                            }
                        }
                        else if (cn.Name == "CustomColors")
                        {
                            try
                            {
                                var loadedColors = cn.Attributes["Colors"].Value;
                                if (loadedColors != null)
                                    CustomColors = loadedColors.Split(',').Select(x => int.TryParse(x, out int v) ? v : 0).ToList();
                            }
                            catch { }
                        }
                        else if (cn.Name == "Settings_Deck1")
                        {
                            // Each deck element is handed to LoadDeckSettings with its deck
                            // number.
                            LoadDeckSettings(1, cn);
                        }
                        else if (cn.Name == "Settings_Deck2")
                        {
                            LoadDeckSettings(2, cn);
                        }
                        else if (cn.Name == "Settings_Deck3")
                        {
                            LoadDeckSettings(3, cn);
                        }
                        else if (cn.Name == "Settings_Deck4")
                        {
                            LoadDeckSettings(4, cn);
                        }

                        // This runs after every child element, not once at the end, so deck 0 ends
                        // up with deck 1's channel as it stands after the last child has been
                        // processed.
                        Decks[0].Channel = Decks[1].Channel;
                    }
                    // Open settings at start-up
                    if (OpenSettingsAtStart)
                        btnSettings_Click(null, null);
                    else
                        UpdateSettingsControls();
                }
                else if (n.Name == "FavoriteList")
                {
                    // Each child element is one favourite group, and the last character of its
                    // name selects the FavFilter entry; for "Fav3" the digit 3 picks FavFilter[3],
                    // and its f member is passed to SetFavorite.
                    foreach (XmlNode xn in n.ChildNodes)
                    {
                        string s = "";
                        foreach (XmlNode cn in xn)
                        {
                            try { s = cn.Attributes["Name"].Value; } catch { }

                            // A preset name that cannot be found is skipped silently.
                            PresetButton pc = FindPresetbyName(s, 1);
                            if (pc != null)
                                try { pc.SetFavorite(FavFilter[Convert.ToInt32(xn.Name.Substring(xn.Name.Length - 1))].Color, null); } catch { }
                        }
                    }
                }
                else if (n.Name == "HotKeyList")
                {
                    // Each child pairs a preset name with the hot key string to assign to it.
                    string s = "";
                    foreach (XmlNode cn in n.ChildNodes)
                    {
                        try { s = cn.Attributes["Name"].Value; } catch { }

                        // Presets are found by name, so a preset renamed since the file was saved
                        // keeps the empty hot key set during the reset.
                        PresetButton pc = FindPresetbyName(s, 1);
                        if (pc != null)
                            try { pc.SetHotKey(cn.Attributes["Key"].Value, null); } catch { }
                    }
                }
                else if (n.Name == "CommentsList")
                {
                    // Each child pairs a preset name with comment text; presets not listed keep
                    // the empty comments set during the reset.
                    string s = "";
                    foreach (XmlNode cn in n.ChildNodes)
                    {
                        try { s = cn.Attributes["Name"].Value; } catch { }

                        PresetButton pc = FindPresetbyName(s, 1);
                        if (pc != null)
                            try { pc.SetComments(cn.Attributes["Comments"].Value); } catch { }
                    }
                }
                else if (n.Name == "EffectsList")
                {
                    // Each child pairs a preset name with an integer effects value read from its
                    // Effects attribute.
                    string s = "";
                    foreach (XmlNode cn in n.ChildNodes)
                    {
                        try { s = cn.Attributes["Name"].Value; } catch { }

                        PresetButton pc = FindPresetbyName(s, 1);
                        if (pc != null)
                            try { pc.Effects = Convert.ToInt32(cn.Attributes["Effects"].Value); } catch { }
                    }
                }
                else if (n.Name == "AnimSpeedList")
                {
                    // Each child pairs a preset name with an animation speed, read with the same
                    // comma-to-dot handling as the other decimal values.
                    string s = "";
                    foreach (XmlNode cn in n.ChildNodes)
                    {
                        try { s = cn.Attributes["Name"].Value; } catch { }

                        PresetButton pc = FindPresetbyName(s, 1);
                        if (pc != null)
                            try { pc.AnimSpeed = Convert.ToDouble(cn.Attributes["Speed"].Value.Replace(',', '.'), culture); } catch { }
                    }
                }
            }
        }
    }
}
