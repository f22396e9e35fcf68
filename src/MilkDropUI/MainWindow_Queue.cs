/*
 * Reads back the QueueWindows section that WriteConfigFile saves: one queue window per QueueN
 * element, with its place, type, deck or MIDI device and flags, and its items in order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml;

namespace MilkDropUI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Adds one queue window for each QueueN element of the file. A missing file or section adds
        /// nothing. Library items are found by name; a MIDI button's target window is found by title
        /// once every window of the file exists.
        /// </summary>
        private void LoadQueueWindow(string FileName)
        {
            // A missing file, a file that fails to parse, or one without a QueueWindows node under
            // its root adds no window and leaves MidiTargets and the MIDI preview untouched.
            if (!File.Exists(FileName)) return;
            XmlDocument dom = new XmlDocument();
            try { dom.Load(FileName); } catch { return; }
            XmlNode Qnode = dom.DocumentElement?.SelectSingleNode("QueueWindows");
            if (Qnode == null) return;

            // Holds MIDI buttons whose target is resolved after the loop: Queue is either a preset
            // name path, or a window title prefixed with "\n" to tell the two apart.
            List<(PresetButton Button, string Queue)> MidiTargets = new List<(PresetButton, string)>();
            foreach (XmlNode QueueX in Qnode.ChildNodes)
            {
                // Null when the attribute is absent, so each read can fall back with ??.
                string Att(string Name) => QueueX.Attributes?[Name]?.Value;
                // The window joins FavoriteWinList at once, so the next unnamed entry gets a
                // different "Queue n" from GetNewQueueName; a missing Deck means deck 1.
                FavoriteWin fw = new FavoriteWin(Att("Name") ?? GetNewQueueName(), this, Convert.ToInt32(Att("Deck") ?? "1", culture));
                FavoriteWinList.Add(fw);
                // Convert throws on a malformed value, and the catch then leaves the remaining
                // placement values as they are.
                try
                {
                    fw.Top = Convert.ToDouble(Att("Top"), culture);
                    fw.Left = Convert.ToDouble(Att("Left"), culture);
                    fw.Width = Convert.ToDouble(Att("Width"), culture);
                    fw.Height = Convert.ToDouble(Att("Height"), culture);
                }
                catch { }
                int Type = Convert.ToInt32(Att("Type") ?? "0", culture);
                // The saved device name is looked up among the devices listed now, so a device
                // whose index changed is still matched by name.
                if (Type == MIDI)
                {
                    int Device = MidiDevices.IndexOf(Att("MidiDevice") ?? "");
                    if (Device >= 0) fw.MidiDevice = Device;
                    fw.ChangeType(MIDI);
                    // A device not found keeps its saved name on the window.
                    if (fw.MidiDevice < 0) fw.MidiDeviceName = Att("MidiDevice") ?? "";
                }
                else if (Type != 0) fw.ChangeType(Type);
                // Type 6 windows get their deck's settings added before any saved item is read.
                if (Type == 6) fw.AddDeckSettings(fw.GetDeck());
                try
                {
                    // One bad value here skips every setting after it in this block.
                    fw.Magnetic = Convert.ToBoolean(Att("Magnetic"), culture);
                    fw.BeatOffset = Convert.ToDouble(Att("BeatOffset"), culture);
                    fw.BeatMul = Convert.ToDouble(Att("BeatMulti"), culture);
                    fw.SetAlwaysOnTop(Convert.ToBoolean(Att("AlwaysOnTop"), culture));
                }
                catch { }
                // Only the exact text "True" turns on file explorer mode.
                if (Att("IsFileExplorer") == "True")
                {
                    fw.FileExplorerPath = Att("FileExplorerPath") ?? "";
                    fw.IsFileExplorer = true;
                }

                XmlNode Plist = QueueX.SelectSingleNode("Presets");
                if (Plist != null)
                {
                    foreach (XmlNode Px in Plist.ChildNodes)
                    {
                        string PAtt(string Name) => Px.Attributes?[Name]?.Value;
                        string Name = PAtt("Name") ?? "";
                        int PType = Convert.ToInt32(PAtt("Type") ?? "1", culture);
                        PresetButton p = null;
                        if (fw.IsFileExplorer)
                        {
                            // Explorer items are not created: the saved name is joined to
                            // FileExplorerPath and matched against the window's own tiles' full
                            // paths; no match leaves p null and the item is skipped.
                            p = fw.Presets.Find(b => b.FileNamePath == fw.FileExplorerPath + Name);
                        }
                        else if (PType == MIDI)
                        {
                            // Older entries without MidiId fall back to Id; a button that cannot
                            // be added is skipped.
                            p = fw.AddMidiButton(Convert.ToInt32(PAtt("MidiId") ?? PAtt("Id"), culture));
                            if (p == null) continue;
                            p.MiDi.Action = (Midi.Actions)Convert.ToInt32(PAtt("MidiAction") ?? "0", culture);
                            p.MiDi.Mode = Convert.ToInt32(PAtt("MidiMode") ?? "0", culture);
                            p.MiDi.Deck = Convert.ToInt32(PAtt("MidiDeck") ?? "0", culture);
                            p.MiDi.Preset.Type = Convert.ToInt32(PAtt("MidiPresetType") ?? "0", culture);
                            p.MiDi.Preset.Id = Convert.ToInt32(PAtt("MidiPresetId") ?? "-1", culture);
                            // Activating a preset or file other than a setting selection stores
                            // the target's name path, resolved in the second loop; other actions
                            // just show the saved name.
                            if (p.MiDi.Action == Midi.Actions.PresetActivate && p.MiDi.Preset.Type != Midi.MidiPreset.PresetType.SELECTION)
                            {
                                MidiTargets.Add((p, Name));
                            }
                            else if (Name != "") p.PresetName = Name;
                            // A button can get both a preset target and a window target, and then
                            // appears twice in MidiTargets.
                            if (PAtt("MidiPresetQueue") != null) MidiTargets.Add((p, "\n" + PAtt("MidiPresetQueue")));
                        }
                        // text and setting tiles have no file: they are made again from their name
                        else if (PType == 3)
                        {
                            // A text tile takes the next library id, one above the highest key, or
                            // 0 in an empty library, and is registered in both the library and
                            // this window.
                            p = new PresetButton(Name, Presets.Count == 0 ? 0 : Presets.Keys.Max() + 1, PType, this) { FavWindow = fw };
                            Presets.Add(p.Id, p);
                            fw.Presets.Add(p);
                        }
                        else if (PType == 5)
                            p = fw.AddPreset(new PresetButton(Name, Convert.ToInt32(PAtt("Id") ?? "0", culture), PType, this), false);
                        else
                        {
                            // Files are found in the library by name and type; a name not found
                            // there drops the item.
                            PresetButton Found = FindPresetbyName(Name, PType);
                            if (Found == null) continue;
                            p = fw.AddPreset(Found, false);
                            try { p.Id = Convert.ToInt32(PAtt("Id"), culture); } catch { }
                        }
                        if (p == null) continue;
                        // SettingCapture is a comma list of flags, SettingCaptureValues the
                        // numbers every capture receives. Example: "1,0,1" adds a Time capture
                        // (type 1) and a Strobe capture (type 3), each built on this window's
                        // deck.
                        string[] Caps = (PAtt("SettingCapture") ?? "").Split(',');
                        if (PAtt("SettingCaptureValues") != null)
                        {
                            double[] Values = Array.ConvertAll(PAtt("SettingCaptureValues").Split(','), v => Convert.ToDouble(v, culture));
                            // slots 0-3 hold the Time, Color, Strobe and Audio captures
                            for (int i = 0; i < 4 && i < Caps.Length; i++)
                                if (Caps[i] == "1") p.AddSettingCapture(new SettingCapture((SettingCapture.Types)(i + 1), Decks[fw.GetDeck()], Values));
                        }

                        if (PAtt("HotKey") != null) p.SetHotKey(PAtt("HotKey"));
                        if (PAtt("Comments") != null) p.SetComments(PAtt("Comments"));
                        if (PAtt("Effects") != null) p.Effects = Convert.ToInt32(PAtt("Effects"), culture);
                        if (PAtt("Overlay") != null) p._DefaultOverlay = Convert.ToInt32(PAtt("Overlay"), culture);
                        if (PAtt("AnimSpeed") != null) p.AnimSpeed = Convert.ToDouble(PAtt("AnimSpeed"), culture);
                        // Favorite is an index into FavFilter's six colours; an index outside it
                        // or a malformed value leaves the tile unmarked.
                        if (PAtt("Favorite") != null)
                            try { p.SetFavorite(FavFilter[Convert.ToInt32(PAtt("Favorite"), culture)].Color); } catch { }
                        for (int i = 0; i < p.Sprites.Length; i++)
                        {
                            if (PAtt("Sprite" + i) == null) continue;
                            // Sprite slot i is looked up by name, with SpriteType defaulting to 2
                            // and its effect, SpriteFx, to -1.
                            PresetButton Sprite = FindPresetbyName(PAtt("Sprite" + i), Convert.ToInt32(PAtt("SpriteType" + i) ?? "2", culture));
                            if (Sprite != null) p.AddSprite(Sprite, i, Convert.ToInt32(PAtt("SpriteFx" + i) ?? "-1", culture));
                        }
                        // Explorer tiles already belong to their window, so only the other tiles
                        // load their preview here.
                        if (!fw.IsFileExplorer) p.ShowPreviewAsync(true);
                    }
                }
                fw.UpdatePresetQueue();
                // after the rebuild, which resets it
                try { fw.DefaultSpriteOverlay = Convert.ToInt32(Att("DefaultSpriteOverlay"), culture); } catch { }
                // A window not saved as open is still created, but collapsed.
                if (Att("Open") == "True") fw.Show();
                else fw.Visibility = Visibility.Collapsed;
                if (Att("Active") == "True") fw.Active = true;
            }

            // The target windows are looked up only now, since a MIDI window may be saved before them.
            foreach (var Target in MidiTargets)
            {
                if (Target.Queue.StartsWith("\n"))
                    Target.Button.MiDi.Preset.FavWindow = FavoriteWinList.Find(f => f.Title == Target.Queue.Substring(1));
                else
                {
                    // The saved name is split at '/' into path parts for the lookup; a preset that
                    // is found is given the MIDI button's hotkey.
                    Target.Button.MiDi.Preset.Pt = FindPresetbyName(Target.Queue.Split('/'), Target.Button.MiDi.Preset.Type);
                    if (Target.Button.MiDi.Preset.Pt != null) Target.Button.MiDi.Preset.Pt.SetMidiHotKey(Target.Button.GetHotKey());
                }
            }
            // Runs after every target is set, so the preview sees the resolved buttons.
            UpDateMIDIPreview();
        }

        /// <summary>
        /// Adds the hidden trash queue window when no loaded window is one, so the queue menu and a
        /// drop to the trash find it.
        /// </summary>
        private void AddTrashWindow()
        {
            // Only one trash window is kept: one read from the file stops a second from being
            // made.
            if (FavoriteWinList.Exists(f => f.Type == (int)FavoriteWin.WindowType.Trash)) return;
            // The trash window is named "TRASH" and tied to deck 1.
            FavoriteWin fw = new FavoriteWin("TRASH", this, 1);
            FavoriteWinList.Add(fw);
            fw.ChangeType((int)FavoriteWin.WindowType.Trash);
            fw.Visibility = Visibility.Collapsed;
        }
    }
}
