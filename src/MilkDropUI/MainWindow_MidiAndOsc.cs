/*
 * Turns MIDI input into visualizer actions and runs the OSC link for MainWindow. MidiMsgMngr
 * echoes each incoming message to the MIDI output, decodes data messages into stMidiTask entries
 * keyed by note or controller and channel, and queues them in MidiTasks. It turns beat-rate clock
 * ticks into averaged BPM tasks. _MidiTimer_Tick drains that queue, finds the type-4 favorite
 * window bound to each task's device, lights the mapped button and calls DoMidiAction, or adds a
 * button for an unmapped key. DoMidiAction picks target decks from the mapping and held modifier
 * keys, scales the 0–127 value into the chosen setting's range and applies it, while the OSC half
 * starts and stops the receiver and sender, pushes the full state and parses received packets on a
 * dispatcher timer.
 */
#region Using Directives
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
#endregion

namespace MilkDropUI {
    public partial class MainWindow : Window {

        // GESTION DE LA TABLE DES PERIPHERIQUES MIDI

        public void RefreshMidiDeviceList()
        {
            // The input list is rebuilt only when the device count differs from the cached list;
            // with an equal count the old names and indexes are kept as they are.
            int count = Midi.InputPort.InputCount;
            if (count != MidiDevices.Count)
            {
                MidiDevices.Clear();
                for (int i = 0; i < count; i++)
                {
                    string Name = Midi.InputPort.GetDeviceName(i);
                    MidiDevices.Add(Name);
                    // Each favorite window that stored a device name gets its MidiDevice index set
                    // from the new list order, so the window keeps its device by name;
                    // _MidiTimer_Tick matches tasks against this index.
                    foreach (FavoriteWin f in FavoriteWinList)
                    {
                        if (f.MidiDeviceName == Name) { f.MidiDevice = i; }
                    }
                }
            }
            count = Midi.OutputPort.OutputCount;
            // The output list holds a leading "None" entry, so it is up to date when its size
            // equals the port count plus one.
            if (count + 1 != MidiDevicesOut.Count)
            {
                MidiDevicesOut.Clear();
                MidiDevicesOut.Add("None");
                for (int i = 0; i < count; i++)
                {
                    MidiDevicesOut.Add(MidiOutput.GetDeviceName(i));
                }
                // After the rebuild, the settings window's output combo box is given the saved
                // MidiOutputDevice again as its selection, when that window exists.
                if (SettingWindow != null) { SettingWindow.cbMidiDevicesOut.SelectedValue = MidiOutputDevice; }
            }
        }

        /// <summary>
        /// The panel color and label change only when the flag actually changes. Both use the same
        /// precedence: Ableton link first, then MIDI, then AUTO when no tap tempo is set (bpmTap is
        /// 0), else manual. Example: BpmAbleton false and Value true shows "MIDI".
        /// </summary>
        public void LinkMidiBpm(bool Value)
        {
            {
                if (Value != BpmUseMidi)
                {
                    BpmUseMidi = Value;
                    spBpm.Background = BpmAbleton ? ColorBpmAbleton : BpmUseMidi ? ColorBpmMIDI : (bpmTap==0) ? ColorBpmAuto : ColorBpmManual;
                    lbBpmMode.Content = BpmAbleton ? "LINK" : BpmUseMidi ? "MIDI" : (bpmTap == 0) ? "AUTO" : "MAN";
                }
            }
        }

        // CHANGEMENT DE PRESET VIA LE MIDI (MESSAGES RECUS)
        // ON TRANSFERE L'INFO AU THREAD D'AFFICHAGE

        private bool MidiMsgMngr(Midi.stMidiEventArg Msg)
        {
            // Every message, including non-data ones, is echoed to the MIDI output before any
            // decoding.
            MidiOutput.SendMsg(Msg.wMsg, Msg.dwParam1, Msg.dwParam2);
            // Only MIM_DATA messages are decoded; anything else returns false after the echo.
            if (Msg.wMsg != Midi.InputPort.MIM_DATA) { return false; }
            // Status is the high nibble of the status byte held in the low byte of dwParam1: 0x9
            // for note on, 0xB for controller, 0xD for channel pressure.
            stMidiTask task = new stMidiTask
            {
                Status   = (Msg.dwParam1 & 0xF0) >> 4,
                DeviceId = Msg.DeviceId
            };
            switch (task.Status)
            {
                //NOTE OFF
                case 0x8:
                    // The mask 0xFF0F keeps the first data byte (bits 8–15) and the channel (low
                    // nibble) and drops the status nibble, giving one key per note and channel.
                    // Example: 0x643C90 (note 60, velocity 100, channel 1) gives Note_Ch 0x3C00
                    // and Value 100.
                    task.Note_Ch = (Msg.dwParam1 & 0xFF0F);
                    task.Value   = (Msg.dwParam1 & 0xFF0000) >> 16;
                    break;
                //NOTE ON
                case 0x9:
                    task.Note_Ch = (Msg.dwParam1 & 0xFF0F);
                    task.Value = (Msg.dwParam1 & 0xFF0000) >> 16;
                    // The last note per channel is remembered so a later channel-pressure message,
                    // which carries no note number, can be routed to that note's button.
                    OldNotes[task.Note_Ch & 0xF] = task.Note_Ch;
                    // A note on with velocity 0 is the standard MIDI form of note off, so it is
                    // queued as status 0x8.
                    if (task.Value == 0) { task.Status = 0x8; }
                    break;
                // CC
                case 0xB:
                    // Adding 0x10000 keeps controller keys apart from note keys with the same
                    // number and channel. Example: 0x4007B1 (CC 7, value 64, channel 2) gives
                    // Note_Ch 0x10701.
                    task.Note_Ch = (Msg.dwParam1 & 0xFF0F) + 0x10000;
                    task.Value   = (Msg.dwParam1 & 0xFF0000) >> 16;
                    break;
                // PRESSURE
                case 0xD:
                    // Channel pressure has a single data byte, so the value comes from bits 8–15
                    // and the key is the last note played on that channel, or whatever OldNotes
                    // holds if no note came yet.
                    task.Note_Ch = OldNotes[Msg.dwParam1 & 0xF];
                    task.Value   = (Msg.dwParam1 & 0xFF00) >> 8;
                    break;
                //Clock MIDI
                case 0xF:
                    // Every message with high nibble 0xF lands here. ClockCnt cycles through
                    // 1..24, matching the 24 MIDI clock ticks per quarter note, so only one tick
                    // in 24 is timed.
                    ClockCnt++;
                    if (ClockCnt > 24) { ClockCnt = 1; }
                    if (ClockCnt == 1)
                    {
                        // dwParam2 of a MIM_DATA message is its timestamp in milliseconds, so the
                        // gap between two counted ticks is one beat. Example: 500 ms gives
                        // 60000/500 = 120 BPM.
                        ClockBeatMs = Msg.dwParam2 - LastMidiTime;
                        LastMidiTime = Msg.dwParam2;
                        double Bpm = (60000/(double)ClockBeatMs);
                        // Readings outside 60–250 BPM are dropped and queue nothing, so they never
                        // enter the average.
                        if (Bpm >= 60 && Bpm <= 250)
                        {
                            if (bpmMidi == 0) { bpmMidi = Bpm; } // Premier BPM
                            // Each reading is averaged with the previous value; the first reading
                            // is seeded first, so it averages with itself. Example: 120 then 124
                            // gives 122.
                            bpmMidi = (bpmMidi + Bpm) / 2;       // Moyenne
                            // Clock tasks use key 0x10000 and carry the averaged BPM as their
                            // value. They are queued here because the general enqueue below skips
                            // status 0xF.
                            task.Note_Ch = Constants.CLOCK;
                            task.Value = bpmMidi;
                            MidiTasks.Add(task);
                            _MidiTimer.Start();
                        }
                    }
                    break;
            }
            // Note, controller and pressure tasks are queued here. Other statuses such as 0xC or
            // 0xE are queued too, with key and value left as initialised.
            if (task.Status != 0xF) { MidiTasks.Add(task);  _MidiTimer.Start(); }
            return true;
        }

        /// <summary>
        /// Runs the queue filled by MidiMsgMngr, handing each task to the button mapped to its key
        /// in its device's favorite window.
        /// </summary>
        private void _MidiTimer_Tick(object sender, EventArgs e)
        {
            // An empty queue stops the timer; MidiMsgMngr starts it again with each new task.
            if (MidiTasks.Count == 0)
            {
                _MidiTimer.Stop();
                return;
            }
            
            // Only the tasks present at the start of the tick are handled, always taken from the
            // head; tasks added meanwhile wait for the next tick.
            int Cnt = MidiTasks.Count;
            for (int i = 0; i < Cnt; i++) {
                stMidiTask task = MidiTasks[0];
                FavoriteWin FavWindow = null;

                // The task goes to the favorite window of type 4 bound to its device; if several
                // match, the last one in FavoriteWinList wins.
                foreach (FavoriteWin f in FavoriteWinList) {
                    if (f.Type == MIDI && f.MidiDevice == task.DeviceId) { FavWindow = f; }
                }
                // With no matching window the tick ends without removing the task, so it stays at
                // the head and is tried again on the next tick.
                if (FavWindow == null) { return; }

                // A known key drives its mapped button. An unknown key makes the window add a
                // button for it, which is how new controls get mapped.
                if (FavWindow.MidiButtons.ContainsKey(task.Note_Ch)){
                    PresetButton B = FavWindow.MidiButtons[task.Note_Ch];
                    if (task.Status == 0x9){    // Note ON
                        B.Background = new SolidColorBrush(Colors.Red);
                        // The note-on velocity is stored in the button's Effects before the action
                        // runs.
                        B.Effects = (int)task.Value;
                        DoMidiAction(B, task.Value, task.Status);
                    }else if (task.Status == 0x8){  // Note off
                        B.Background = new SolidColorBrush(Colors.Black);
                        // Note off restores the color only; StrobeGO is the one action that also
                        // needs the release, to stop the strobe.
                        if (B.MiDi.Action == Midi.Actions.StrobeGO) { DoMidiAction(B, task.Value, task.Status); }
                    }else if (task.Status == 0xB){  // CC
                        B.Effects = (int)task.Value;
                        DoMidiAction(B, task.Value, task.Status);
                    }else if (task.Status == 0xD){  // Pression
                        B.Effects = (int)task.Value;
                        DoMidiAction(B, task.Value, task.Status);
                    }else if (task.Status == 0xF){  // Clock
                        // Clock values are fractional BPM, so they are rounded before going into
                        // the integer Effects.
                        B.Effects = (int)Math.Round(task.Value);
                        DoMidiAction(B, task.Value, task.Status);
                    }
                }
                else { FavWindow.AddMidiButton(task.Note_Ch); }
                // Removal comes after handling, so the head is always the task in hand.
                MidiTasks.RemoveAt(0);
            }
        }

        /// <summary>
        /// Marks the preview right-click as handled so it is routed no further, leaving the BPM
        /// mode label with no right-click behavior.
        /// </summary>
        private void lbBpmMode_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e) {
            e.Handled = true;
        }
        /// <summary>
        /// Applies the action mapped to a button. Value is the 0–127 data value, or the BPM for
        /// clock tasks, and Status is the MIDI status nibble. Most cases scale Value by /127 into a
        /// range and write it to Decks[deck], while button-style actions check Status so they react
        /// to note on only.
        /// </summary>
        public void DoMidiAction(PresetButton MidiBut, double Value, int Status)
        {
            Midi.stAction stAction = MidiBut.MiDi;

            // ***********************CONTROL ALL DECKS************************

            int deck = stAction.Deck;
            double d;
            // firstDeck..lastDeck is the deck range used by the sprite effect cases; it spans 1 to
            // 4 unless a single deck is chosen below.
            int firstDeck = 1, lastDeck = 4;
            int ForceDeck = -1;

            // A held modifier overrides the mapped deck: left Shift gives deck 1, left Alt 2,
            // right Alt 3, right Shift 4. The first one found in this order wins.
            if (Keyboard.IsKeyDown(Key.LeftShift))  { ForceDeck = 1; }
            else if (Keyboard.IsKeyDown(Key.LeftAlt))   { ForceDeck = 2; }
            else if (Keyboard.IsKeyDown(Key.RightAlt))  { ForceDeck = 3; }
            else if (Keyboard.IsKeyDown(Key.RightShift))    { ForceDeck = 4; }
            // A mapped Deck of -1 with no modifier keeps the full 1..4 range; a modifier wins over
            // the mapping even when the mapping names a single deck.
            if (deck != -1 || ForceDeck != -1)
            {
                if (ForceDeck != -1) { deck = ForceDeck; }
                firstDeck = deck;
                lastDeck = deck;
            }
            // After clamping, the -1 of the all-decks mapping becomes index 0, so setting cases
            // write Decks[0]. Example: Deck -1 with no modifier gives deck 0 and range 1..4; Deck
            // 3 gives deck 3 and range 3..3.
            deck = Math.Max(Math.Min(deck, 4), 0); // One deck -> Index first deck (0); All Decks -> Index last deck (4)

            // ****************************************************************

            switch (stAction.Action)
            {
                // PRESETS
                case Midi.Actions.PresetActivate:
                {
                    // Presets fire on note on or controller only. Note off never reaches here
                    // apart from StrobeGO, and pressure or clock are ignored.
                    if (Status != 9 && Status != 11) { break; }
                    if (stAction.Preset.Type != 5)
                    {
                        if (stAction.Preset.Pt == null) { break; }
                        // Without a modifier the preset goes to its own default deck rather than
                        // the mapped deck.
                        if (ForceDeck == -1) { deck = stAction.Preset.Pt.GetDefaultDeck(); } else { deck = ForceDeck; }
                        // A value above HardCutThreshold requests a hard cut, so with a
                        // velocity-sensitive pad the strike force decides between a hard cut and a
                        // normal change.
                        SetActivePreset(stAction.Preset.Pt, deck, stAction.Mode, Value > HardCutThreshold, true, false);
                        return;
                    }
                    // Type 5 presets are activated through the PresetButton itself, passing the
                    // forced deck, which is -1 when no modifier is held.
                    PresetButton PB = stAction.Preset.Pt as PresetButton;
                    if (PB == null) { return; }
                    PB.SettingActive(ForceDeck, true, Value > HardCutThreshold);
                    break;
                }
                // PROCHAIN PRESET DE LA PLAYLIST
                case Midi.Actions.Space:{  
                    // Playlist navigation reacts to note on only. A velocity above
                    // HardCutThreshold asks for a hard cut.
                    if (Status != 9) { break; }
                    PlayNext(deck, Value > HardCutThreshold, true); 
                    break; 
                }
                // PRESET PRECEDENT DE LA PLAYLIST
                case Midi.Actions.Back: { 
                    if (Status != 9) { break; } 
                    PlayPreviousPreset(deck, Value > HardCutThreshold);
                    break; 
                }
                // RETOUR SUR LE SPRITE PRECEDENT
                case Midi.Actions.Delete: {
                    if (Status != 9) { break; } 
                    PlayPreviousSprite(deck, Value > HardCutThreshold);
                    break; 
                }
                // IMAGE FROM AUDIO THREASHOLD
                case Midi.Actions.BeatSlider:
                    {
                        // Maps 0–127 onto 0–64 beat steps and updates both the slider and Beat,
                        // which takes the slider's value (2 and up). Example: 64 gives 32.25,
                        // rounded to 32.
                        d = (Math.Round((Value / 127.0) * 64.0 + 0.0));
                        slTimeThres.Value = d;
                        Beat = (int)slTimeThres.Value;
                        break;
                    }

                // *****************************************************************
                //                      DECKS SETTINGS
                // *****************************************************************

                //TRANSITION TIME
                case Midi.Actions.TransitTime:
                    {
                        // From here most deck settings scale Value linearly and apply on note on,
                        // controller, pressure or clock alike. Transition time spans 0–30 s in 0.1
                        // s steps; 64 gives 15.1.
                        d = (Value / 127.0) * 30.0 + 0.0;
                        Decks[deck].TransitTime = Math.Round(d, 1);
                        break;
                    }
                //FPS
                case Midi.Actions.FPS:
                    {
                        // FPS spans 20–60 in whole frames; 64 gives 40.16, rounded to 40.
                        d = (Value / 127.0) * 40 + 20;
                        Decks[deck].FPS = Math.Round(d);
                        break;
                    }
                //ANIMATION SPEED
                case Midi.Actions.AnimationSpeed:
                    {
                        // Animation speed spans 0–2; the controller midpoint 63.5 gives 1.0.
                        d = (Value / 127.0) * 2.0 + 0.0;
                        Decks[deck].AnimationSpeed = d;
                        break;
                    }
                //ZOOM
                case Midi.Actions.ZoomSpeed:
                    {
                        // Zoom, zoom power, rotation and stretch share a 0.5–1.5 range, so the
                        // midpoint 63.5 gives 1.0.
                        d = (Value / 127.0) * 1.0 + 0.5;
                        Decks[deck].ZoomSpeed = d;
                        break;
                    }
                //ZOOM POWER
                case Midi.Actions.ZoomExp:
                    {
                        d = (Value / 127.0) * 1.0 + 0.5;
                        Decks[deck].ZoomExp = d;
                        break;
                    }
                //ROTATION SPEED
                case Midi.Actions.RotationSpeed:
                    {
                        d = (Value / 127.0) * 1.0 + 0.5;
                        Decks[deck].RotationSpeed = d;
                        break;
                    }
                //WRAP SPEED
                case Midi.Actions.WrapSpeed:
                    {
                        // Wrap speed spans 0–2.
                        d = ((Value / 127.0) * 2);
                        Decks[deck].WrapSpeed = d;
                        break;
                    }
                //HORIZONTAL MOTION
                case Midi.Actions.HorizonMotion:
                    {
                        // Centred range from -0.5 to 0.5: 0 gives -0.5 and 127 gives 0.5, the same
                        // as vertical motion below.
                        d = (Value / 127.0) - 0.5;
                        Decks[deck].HorizonMotion = d;
                        break;
                    }
                //VERTICAL MOTION
                case Midi.Actions.VerticalMotion:
                    {
                        d = (Value / 127.0) - 0.5;
                        Decks[deck].VerticalMotion = d;
                        break;
                    }
                //STRETCH SPEED
                case Midi.Actions.StretchSpeed:
                    {
                        d = (Value / 127.0) * 1.0 + 0.5;
                        Decks[deck].StretchSpeed = d;
                        break;
                    }
                //WAVE MODE
                case Midi.Actions.WaveMode:
                    {
                        // Whole steps from -15 to 15; 64 gives 0.118, rounded to 0.
                        d = Math.Round((Value / 127.0) * 30.0 - 15.0);
                        Decks[deck].WaveMode = d;
                        break;
                    }
                //NEGATIVE
                case Midi.Actions.Negative:
                    {
                        // Plain 0–1 scale, shared by the color, saturation, key, alpha and custom
                        // settings below.
                        d = (Value / 127.0);
                        Decks[deck].Negative = d;
                        break;
                    }
                //R
                case Midi.Actions.R:
                    {
                        d = (Value / 127.0);
                        Decks[deck].R = d;
                        break;
                    }
                //G
                case Midi.Actions.G:
                    {
                        d = (Value / 127.0);
                        Decks[deck].G = d;
                        break;
                    }
                //B
                case Midi.Actions.B:
                    {
                        d = (Value / 127.0);
                        Decks[deck].B = d;
                        break;
                    }
                //BRIGHTNESS
                case Midi.Actions.Brightness:
                    {
                        // Brightness, contrast and gamma span 0.5–1.5.
                        d = 0.5 + (Value / 127.0);
                        Decks[deck].Brightness = d;
                        break;
                    }
                //CONSTRAST
                case Midi.Actions.Contrast:
                    {
                        d = 0.5 + (Value / 127.0);
                        Decks[deck].Contrast = d;
                        break;
                    }
                //GAMMA
                case Midi.Actions.Gamma:
                    {
                        d = 0.5 + (Value / 127.0);
                        Decks[deck].Gamma = d;
                        break;
                    }
                //HUE
                case Midi.Actions.Hue:
                    {
                        // Hue spans 0–2.
                        d = (2.0 * (Value / 127.0));
                        Decks[deck].Hue = d;
                        break;
                    }
                //SATURATION
                case Midi.Actions.Saturation:
                    {
                        d = (Value / 127.0);
                        Decks[deck].Saturation = d;
                        break;
                    }
                //LUMA MIN
                case Midi.Actions.LumaKeyMin:
                    {
                        d = (Value / 127.0);
                        Decks[deck].LumaKeyMin = d;
                        break;
                    }
                //LUMA MAX
                case Midi.Actions.LumaKeyMax:
                    {
                        d = (Value / 127.0);
                        Decks[deck].LumaKeyMax = d;
                        break;
                    }
                //CHROMA MIN
                case Midi.Actions.ChromaKeySim:
                    {
                        // ChromaKeySim writes ChromaKeyMin and ChromaKeySmooth writes
                        // ChromaKeyMax, the same pairing ChromaKeyReset uses.
                        d = (Value / 127.0);
                        Decks[deck].ChromaKeyMin = d;
                        break;
                    }
                //CHROMA MAX
                case Midi.Actions.ChromaKeySmooth:
                    {
                        d = (Value / 127.0);
                        Decks[deck].ChromaKeyMax = d;
                        break;
                    }
                //ALPHA
                case Midi.Actions.Alpha:
                    {
                        d = (Value / 127.0);
                        Decks[deck].Alpha = d;
                        break;
                    }
                //MIRROR
                case Midi.Actions.Mirror:
                    {
                        // Mirror takes whole steps 0–12; 64 gives 6.05, rounded to 6.
                        d = Math.Round((Value / 127.0) * 12.0);
                        Decks[deck].Mirror = d;
                        break;
                    }
                //CUSTOM 1
                case Midi.Actions.Custom1:
                    {
                        d = (Value / 127.0);
                        Decks[deck].Custom1 = d;
                        break;
                    }
                //CUSTOM 2
                case Midi.Actions.Custom2:
                    {
                        d = (Value / 127.0);
                        Decks[deck].Custom2 = d;
                        break;
                    }
                //CUSTOM 3
                case Midi.Actions.Custom3:
                    {
                        d = (Value / 127.0);
                        Decks[deck].Custom3 = d;
                        break;
                    }
                // TOGGLE SPRITES ON OR OFF
                case Midi.Actions.OverlaySprites:
                    {
                        // A pad toggles sprite overlay on each note on, while a controller sets it
                        // directly, on above 63.
                        if (Status == 0x9) { Decks[deck].OverlaySprites = !Decks[deck].OverlaySprites; }
                        else if (Status == 0xB) { Decks[deck].OverlaySprites = Value > 63; }
                        break;
                    }

                // *****************************************************************
                //                    AUDIO (STROBE) SETTINGS
                // *****************************************************************

                // GO STROBE
                case Midi.Actions.StrobeGO:
                    {
                        // Works as a held gate: note on starts the strobe and note off stops it,
                        // which is why _MidiTimer_Tick passes note off through for this action.
                        if (Status == 0x9) { Decks[deck].Strobe.StartStrobe(false); }
                        else if (Status == 0x8) { Decks[deck].Strobe.StopStrobe(false); }
                        break;
                    }
                // TOGGLE STROBE
                case Midi.Actions.StrobeToggle:
                    {
                        // Toggles on note on only, ignoring velocities of 0 and 1.
                        if (Status == 0x9 && Value > 1)
                        {
                            if (!Decks[deck].Strobe.Enable)
                            { Decks[deck].Strobe.StartStrobe(false);  }
                            else { Decks[deck].Strobe.StopStrobe(false); }
                        }
                        break;
                    }
                //STROBE SPEED
                case Midi.Actions.StrobeSpeed:
                    {
                        double pct = Value / 127.0;
                        // Cubic curve over 0–30, giving fine control at the low end. Precision
                        // follows size: two decimals below 0.1, one below 1, whole numbers above.
                        // Examples: 10 gives 0.01, 20 gives 0.1, 64 gives 3.84, rounded to 4.
                        d = 30 * pct * pct * pct; // Power
                        Decks[deck].Strobe.Speed = Math.Round(d, d < 1.0 ? (d < 0.1 ? 2 : 1) : 0);
                        break;
                    }
                //STROBE DUTY CYCLE
                case Midi.Actions.StrobeDuty:
                    {
                        // Duty cycle and effect span are plain 0–1 values.
                        d = (Value / 127.0);
                        Decks[deck].Strobe.DutyCycle = d;
                        break;
                    }
                //STROBE EFFECT MIN
                case Midi.Actions.StrobeEffectMin:
                    {
                        d = (Value / 127.0);
                        Decks[deck].Strobe.EffectSpanMin = d;
                        break;
                    }
                //STROBE EFFECT MAX
                case Midi.Actions.StrobeEffectMax:
                    {
                        d = (Value / 127.0);
                        Decks[deck].Strobe.EffectSpanMax = d;
                        break;
                    }
                //AUDIO LEVEL BASS
                case Midi.Actions.Bass:
                    {
                        // Audio levels are plain 0–1 values.
                        d = (Value / 127.0);
                        Decks[deck].Bass = d;
                        break;
                    }
                //AUDIO LEVEL MID
                case Midi.Actions.Mid:
                    {
                        d = (Value / 127.0);
                        Decks[deck].Mid = d;
                        break;
                    }
                //AUDIO LEVEL TREBLE
                case Midi.Actions.Treble:
                    {
                        d = (Value / 127.0);
                        Decks[deck].Treble = d;
                        break;
                    }

                // *****************************************************************
                //                         RESET SETTINGS
                // *****************************************************************

                case Midi.Actions.AnimationSpeedReset:
                    // Reset actions do not check Status, so any event that reaches here restores
                    // the deck's own DefaultValue for that effect.
                    deck = Math.Max(Math.Min(deck, 4), 0);
                    Decks[deck].AnimationSpeed = Decks[deck].DefaultValue(DeckInfo.cDeckInfo.Effects.cAnimationSpeed);
                    break;

                case Midi.Actions.ZoomSpeedReset:
                    deck = Math.Max(Math.Min(deck, 4), 0);
                    Decks[deck].ZoomSpeed = Decks[deck].DefaultValue(DeckInfo.cDeckInfo.Effects.cZoomSpeed); ;
                    break;
                    
                case Midi.Actions.ZoomExpReset:
                    deck = Math.Max(Math.Min(deck, 4), 0);
                    Decks[deck].ZoomExp =  Decks[deck].DefaultValue(DeckInfo.cDeckInfo.Effects.cZoomExp);
                    break;
                    
                case Midi.Actions.RotationSpeedReset:
                    deck = Math.Max(Math.Min(deck, 4), 0);
                    Decks[deck].RotationSpeed = Decks[deck].DefaultValue(DeckInfo.cDeckInfo.Effects.cRotationSpeed); ;
                    break;
                    
                case Midi.Actions.WrapSpeedReset:
                    deck = Math.Max(Math.Min(deck, 4), 0);
                    Decks[deck].WrapSpeed = Decks[deck].DefaultValue(DeckInfo.cDeckInfo.Effects.cWrapSpeed);
                    break;
                    
                case Midi.Actions.HorizonMotionReset:
                    deck = Math.Max(Math.Min(deck, 4), 0);
                    Decks[deck].HorizonMotion = Decks[deck].DefaultValue(DeckInfo.cDeckInfo.Effects.cHorizonMotion);
                    break;
                    
                case Midi.Actions.VerticalMotionReset:
                    deck = Math.Max(Math.Min(deck, 4), 0);
                    Decks[deck].VerticalMotion = Decks[deck].DefaultValue(DeckInfo.cDeckInfo.Effects.cVerticalMotion);
                    break;
                    
                case Midi.Actions.StretchSpeedReset:
                    deck = Math.Max(Math.Min(deck, 4), 0);
                    Decks[deck].StretchSpeed = Decks[deck].DefaultValue(DeckInfo.cDeckInfo.Effects.cStretchSpeed); ;
                    break;
                    
                case Midi.Actions.WaveModeReset:
                    deck = Math.Max(Math.Min(deck, 4), 0);
                    Decks[deck].WaveMode = Decks[deck].DefaultValue(DeckInfo.cDeckInfo.Effects.cWaveMode);
                    break;
                    
                case Midi.Actions.RReset:
                    deck = Math.Max(Math.Min(deck, 4), 0);
                    Decks[deck].R = Decks[deck].DefaultValue(DeckInfo.cDeckInfo.Effects.cR);
                    break;
                    
                case Midi.Actions.GReset:
                    deck = Math.Max(Math.Min(deck, 4), 0);
                    Decks[deck].G =  Decks[deck].DefaultValue(DeckInfo.cDeckInfo.Effects.cG) ;
                    break;
                    
                case Midi.Actions.BReset:
                    deck = Math.Max(Math.Min(deck, 4), 0);
                    Decks[deck].B =  Decks[deck].DefaultValue(DeckInfo.cDeckInfo.Effects.cB) ;
                    break;
                    
                case Midi.Actions.BrightnessReset:
                    deck = Math.Max(Math.Min(deck, 4), 0);
                    Decks[deck].Brightness = Decks[deck].DefaultValue(DeckInfo.cDeckInfo.Effects.cBrightness) ;
                    break;
                    
                case Midi.Actions.ContrastReset:
                    deck = Math.Max(Math.Min(deck, 4), 0);
                    Decks[deck].Contrast = Decks[deck].DefaultValue(DeckInfo.cDeckInfo.Effects.cContrast) ;
                    break;
                    
                case Midi.Actions.GammaReset:
                    deck = Math.Max(Math.Min(deck, 4), 0);
                    Decks[deck].Gamma = Decks[deck].DefaultValue(DeckInfo.cDeckInfo.Effects.cGamma) ;
                    break;
                    
                case Midi.Actions.HueReset:
                    deck = Math.Max(Math.Min(deck, 4), 0);
                    Decks[deck].Hue =  Decks[deck].DefaultValue(DeckInfo.cDeckInfo.Effects.cHue) ;
                    break;
                    
                case Midi.Actions.SaturationReset:
                    deck = Math.Max(Math.Min(deck, 4), 0);
                    Decks[deck].Saturation =  Decks[deck].DefaultValue(DeckInfo.cDeckInfo.Effects.cSaturation);
                    break;
                    
                case Midi.Actions.LumaKeyReset:
                    deck = Math.Max(Math.Min(deck, 4), 0);
                    // Luma key reset restores both bounds together.
                    Decks[deck].LumaKeyMin =  Decks[deck].DefaultValue(DeckInfo.cDeckInfo.Effects.cLumaKeyMin);
                    Decks[deck].LumaKeyMax =  Decks[deck].DefaultValue(DeckInfo.cDeckInfo.Effects.cLumaKeyMax);
                    break;
                    
                case Midi.Actions.ChromaKeyReset:
                    deck = Math.Max(Math.Min(deck, 4), 0);
                    // Chroma reset restores both ChromaKeyMin and ChromaKeyMax, using the defaults
                    // stored under the Sim and Smooth effect names.
                    Decks[deck].ChromaKeyMin =  Decks[deck].DefaultValue(DeckInfo.cDeckInfo.Effects.cChromaKeySim);
                    Decks[deck].ChromaKeyMax =  Decks[deck].DefaultValue(DeckInfo.cDeckInfo.Effects.cChromaKeySmooth);
                    break;
                
                case Midi.Actions.AlphaReset:
                    deck = Math.Max(Math.Min(deck, 4), 0);
                    Decks[deck].Alpha = Decks[deck].DefaultValue(DeckInfo.cDeckInfo.Effects.cAlpha) ;
                    break;
                    
                case Midi.Actions.MirrorReset:
                    deck = Math.Max(Math.Min(deck, 4), 0);
                    Decks[deck].Mirror = Decks[deck].DefaultValue(DeckInfo.cDeckInfo.Effects.cMirror) ;
                    break;
                    
                case Midi.Actions.Custom1Reset:
                    deck = Math.Max(Math.Min(deck, 4), 0);
                    Decks[deck].Custom1 =  Decks[deck].DefaultValue(DeckInfo.cDeckInfo.Effects.cCustom1) ; 
                    break;
                    
                case Midi.Actions.Custom2Reset:
                    deck = Math.Max(Math.Min(deck, 4), 0);
                    Decks[deck].Custom2 = Decks[deck].DefaultValue(DeckInfo.cDeckInfo.Effects.cCustom2) ;
                    break;
                    
                case Midi.Actions.Custom3Reset:
                    deck = Math.Max(Math.Min(deck, 4), 0);
                    Decks[deck].Custom3 = Decks[deck].DefaultValue(DeckInfo.cDeckInfo.Effects.cCustom3) ;
                    break;
                    
                case Midi.Actions.StrobeDutyReset:
                    deck = Math.Max(Math.Min(deck, 4), 0);
                    Decks[deck].Strobe.DutyCycle = Decks[deck].DefaultValue(DeckInfo.cDeckInfo.Effects.cStrobeDutyCycle);
                    break;
                    
                case Midi.Actions.StrobeEffectReset:
                    deck = Math.Max(Math.Min(deck, 4), 0);
                    // Both ends of the strobe effect span are reset together.
                    Decks[deck].Strobe.EffectSpanMin = Decks[deck].DefaultValue(DeckInfo.cDeckInfo.Effects.cStrobeEffectSpanMin);
                    Decks[deck].Strobe.EffectSpanMax = Decks[deck].DefaultValue(DeckInfo.cDeckInfo.Effects.cStrobeEffectSpanMax);
                    break;
                    
                case Midi.Actions.BassReset:
                    deck = Math.Max(Math.Min(deck, 4), 0);
                    Decks[deck].Bass = Decks[deck].DefaultValue(DeckInfo.cDeckInfo.Effects.cBass) ;
                    break;
                    
                case Midi.Actions.MidReset:
                    deck = Math.Max(Math.Min(deck, 4), 0);
                    Decks[deck].Mid = Decks[deck].DefaultValue(DeckInfo.cDeckInfo.Effects.cMid);
                    break;
                    
                case Midi.Actions.TrebleReset:
                    deck = Math.Max(Math.Min(deck, 4), 0);
                    Decks[deck].Treble =  Decks[deck].DefaultValue(DeckInfo.cDeckInfo.Effects.cTreble);
                    break;
                    
                case Midi.Actions.FavWinActivate:
                    {
                        // On note on, toggles every visible favorite window whose title equals the
                        // button's PresetName: an active one is deactivated and an inactive one is
                        // activated through SetFavWindowActive.
                        if (Status != 9) { break; }
                        foreach (FavoriteWin FavWindow in FavoriteWinList)
                        {   
                            if (FavWindow.Visibility != Visibility.Collapsed && FavWindow.title == MidiBut.PresetName)
                            {
                                if(FavWindow.Active) { FavWindow.Active = false; }
                                else { SetFavWindowActive(FavWindow, false); }
                            }
                        }
                        break;
                    }
                case Midi.Actions.NegativeReset:
                    break;

                case Midi.Actions.Clock:
                    {
                        // A clock task switches the tempo source to MIDI before applying the BPM.
                        LinkMidiBpm(true);
                        // The cast truncates, so the BPM lands on the 0.5 step at or below it.
                        // Example: 120.7 gives 241 / 2.0 = 120.5.
                        SetNewBpm(((int)(Value * 2)) / 2.0); // Donne la valeur par saut de 0.5
                        break;
                    }
                case Midi.Actions.ClockResync:
                    {
                        // Resync happens on note on only.
                        if (Status == 9) { BpmResync(true); }
                        break;
                    }
                case Midi.Actions.AutoChangeON:
                    {
                        // Needs a note on with a velocity of at least 5.
                        if (Status != 9 || Value < 5) { break; }
                        bool noOffButton = true;
                        // Scans every type-4 window bound to a device for a button mapped to
                        // AutoChangeOFF; the inner break only ends the scan of that window.
                        foreach (FavoriteWin FavWindow in FavoriteWinList) {
                            if (FavWindow.Type == MIDI && FavWindow.MidiDevice >= 0) {
                                foreach (PresetButton PB in FavWindow.MidiButtons.Values) {
                                    if (PB.MiDi.Action == Midi.Actions.AutoChangeOFF) {
                                        noOffButton = false;
                                        break;
                                    }
                                }
                            }
                        }
                        // When such an off button exists, this button only turns auto-change on;
                        // otherwise it passes the current Manual flag to SetAutoChangeState.
                        if (noOffButton) { SetAutoChangeState(Manual); } else { SetAutoChangeState(true); }
                        break;
                    }
                case Midi.Actions.AutoChangeOFF:
                    {
                        if (Status != 9) { break; }
                        SetAutoChangeState(false);
                        break;
                    }
                case Midi.Actions.SpoutSpriteFxBank0:
                    {
                        // For each deck in range, the latest Spout or NDI sprite's effect amount
                        // is moved relative to an anchor rather than set absolutely, so the first
                        // touch of the knob does not make the effect jump.
                        for (int dk = firstDeck; dk <= lastDeck; dk++)
                        {
                            PresetButton PB = GetTheLatestSpriteId(dk, SPOUTSPRITE);
                            if (PB!=null && (PB.Type == SPOUTSPRITE || PB.Type == NDISPRITE))
                            {
                                // The anchor is reset when a different sprite is now the target,
                                // or when the knob turns back toward the anchor (moving up while
                                // still below it, or down while still above it). That message then
                                // changes nothing.
                                if (LastSpoutSpriteFXControlId[dk] != PB || // is the this the first time this control has been touched?
                                     Value > LastSpoutSpriteFXControlValue[dk] && Value < LastSpoutSpriteFXControlAnchor[dk] ||  //has the direction of travel changed since the last time it was adjusted? 
                                     Value < LastSpoutSpriteFXControlValue[dk] && Value > LastSpoutSpriteFXControlAnchor[dk])
                                {
                                    LastSpoutSpriteFXControlId[dk] = PB;
                                    LastSpoutSpriteFXControlEffect[dk] = PB.Effects;
                                    // The anchor stores the current effect and knob position. A
                                    // position of 0 is stored as 127 because the lower formula
                                    // divides by the anchor position.
                                    LastSpoutSpriteFXControlAnchor[dk] = (Value > 0.0) ? Value : 127.0;
                                }
                                else
                                {
                                    int effect;
                                    if (Value < LastSpoutSpriteFXControlAnchor[dk])
                                    {
                                        // Below the anchor the effect scales linearly toward 0.
                                        // Example: effect 40 anchored at 80; knob at 40 gives
                                        // 40*40/80 = 20.
                                        effect = (int)Math.Round(LastSpoutSpriteFXControlEffect[dk] * Value / LastSpoutSpriteFXControlAnchor[dk]);    //adjust between user set value and 0
                                    }
                                    else
                                    {
                                        // At or above the anchor the effect scales toward 99 over
                                        // the remaining travel. Example: effect 40 anchored at 80;
                                        // knob at 100 gives 40 + 59*20/47 = 65.1, rounded to 65.
                                        effect = (int)Math.Round(LastSpoutSpriteFXControlEffect[dk] + (99d - LastSpoutSpriteFXControlEffect[dk]) * (Value - LastSpoutSpriteFXControlAnchor[dk]) / (127d - LastSpoutSpriteFXControlAnchor[dk])); //adjust between user set value and 100
                                    }
                                    // Effect amounts are held within 0–99.
                                    if (effect < 0) { effect = 0; } else if (effect > 99) { effect = 99; }
                                    PB.Effects = effect;
                                    SetupChanged = true;
                                    SendExternalSpriteValue(dk, null);
                                }
                            }
                            // The last knob value is kept per deck even when no sprite matched, so
                            // the direction checks follow the knob itself.
                            LastSpoutSpriteFXControlValue[dk] = Value;
                        }
                        break;
                    }
                // Same anchored scheme for sprites of type 2, with its own per-deck arrays indexed
                // by deck number 1 to 4.
                case Midi.Actions.SpriteFxBank0:
                    {
                            for (int dk = firstDeck; dk <= lastDeck; dk++) {
                                PresetButton PB = GetTheLatestSpriteId(dk, 2);
                                if (PB!=null && PB.Type == 2) {
                                    if (LastSpriteFXControlId[dk] != PB || // is the this the first time this control has been touched?
                                         Value > LastSpriteFXControlValue[dk] && Value < LastSpriteFXControlAnchor[dk] ||  //has the direction of travel changed since the last time it was adjusted? 
                                          Value < LastSpriteFXControlValue[dk] && Value > LastSpriteFXControlAnchor[dk]) {
                                        LastSpriteFXControlId[dk] = PB;
                                        LastSpriteFXControlEffect[dk] = PB.Effects;
                                        LastSpriteFXControlAnchor[dk] = (Value > 0.0) ? Value : 127.0;
                                    } else {
                                        int effect;
                                        if (Value < LastSpriteFXControlAnchor[dk]) {
                                            effect = (int)Math.Round(LastSpriteFXControlEffect[dk] * Value / LastSpriteFXControlAnchor[dk]);    //adjust between user set value and 0
                                        } else  {
                                            effect = (int)Math.Round(LastSpriteFXControlEffect[dk] + (99d - LastSpriteFXControlEffect[dk]) * (Value - LastSpriteFXControlAnchor[dk]) / (127d - LastSpriteFXControlAnchor[dk])); //adjust between user set value and 100
                                        }
                                        if (effect < 0) { effect = 0; } else if (effect > 99) { effect = 99; }
                                        PB.Effects = effect;
                                        SetupChanged = true;
                                        SendExternalSpriteValue(dk, null);
                                    }
                                }
                                LastSpriteFXControlValue[dk] = Value;
                            };
                        break;
                    }
            }
        }
    }

    #region [ OSC Messages ]
    public partial class MainWindow
    {
        #region [ OSC Start / Stop ]
        public bool OscInputEnable { get; set; }
        /// <summary>
        /// Together with ProMode 2, this flag gates every OSC send below; when it is off, sends are
        /// dropped without notice.
        /// </summary>
        public bool OscOutputEnable { get; set; }

        public bool StartOscInput()
        {
            // Outside ProMode 2, OSC is not used and the call reports success.
            if (ProMode != 2) { return true;  }
            // The timer is created once and handed to the Osc object. Its interval of one tick
            // (100 ns) makes it fire as soon as the dispatcher reaches it after a start.
            if (OscTimer == null)
            {
                OscTimer = new DispatcherTimer(DispatcherPriority.Normal);
                OscTimer.Tick += new EventHandler(OscTimer_Tick);
                OscTimer.Interval = new TimeSpan(1);
                Osc.OscTimer = OscTimer;
            }

            // Listens on Osc.InputPort with an empty address string; the result tells whether the
            // receiver started.
            return Osc.StartReceiver("", Osc.InputPort);
        }

        public bool StartOscOutput()
        {
            // A sender that is already running, or a mode other than ProMode 2, counts as success,
            // so repeated calls do nothing.
            if (ProMode != 2 || Osc.OutputIsStarted) { return true; }
            bool started = Osc.StartSender();
            // After a successful start, the full current state is sent so the receiving side
            // starts in sync.
            if (started) { OscSendAllValues(); }
            return started;
        }

        public void StopOscInput()
        {
            Osc.StopReceiver();
        }

        public void StopOscOutput()
        {
            Osc.StopSender();
        }
        #endregion [OSC Start / Stop]

        #region [ OSC Send ]
        public void OscSend(Rug.Osc.OscMessage msg)
        {
            // Sends are dropped unless the app is in ProMode 2 with OscOutputEnable set.
            if (ProMode != 2 || !OscOutputEnable) { return; }
            Osc.Send(msg);
        }

        public void OscSend(string msg, object obj)
        {
            if (ProMode != 2 || !OscOutputEnable) { return; }
            Osc.Send(new Rug.Osc.OscMessage(msg, obj));
        }

        /// <summary>
        /// Sends the full state. It starts with a time-stamped bundle of the global auto, random,
        /// beat and BPM controls, then for each deck its values, active preset and sprite slots,
        /// and last each favorite window's own values.
        /// </summary>
        public void OscSendAllValues()
        {
            if (ProMode != 2 || !OscOutputEnable) { return; }
            // btAuto is 1 when Manual is false.
            List<Rug.Osc.OscMessage> SliderMsg = new List<Rug.Osc.OscMessage>{
                new Rug.Osc.OscMessage("/Controls/btAuto", Manual ? 0: 1),
                new Rug.Osc.OscMessage("/Controls/btRandom", random ? 1 : 0),
                new Rug.Osc.OscMessage("/Controls/sBeat", (float)Beat),
                new Rug.Osc.OscMessage("/Controls/sBpm", (float)bpm)
            };
            Osc.Send(new Rug.Osc.OscBundle(System.DateTime.Now, SliderMsg.ToArray()));
            // Decks are sent for indexes 1 to 4; each sends its values directly through Osc, and
            // its active preset reports itself with the deck number.
            for (int i = 1; i <= 4; i++)
            {
                Osc.Send(Decks[i].OscGetValues());
                if (Decks[i].ActivePreset != null) { Decks[i].ActivePreset.OscSendValue(i, false); }
                for (int slot = 0; slot < MAX_SPRITE; slot++)
                {
                    PresetButton P = Decks[i].SpriteSlots[slot].Button;
                    if (P != null)
                    {
                        bool Overlay = Decks[i].SpriteSlots[slot].IsOverlay;
                        string Id;
                        // A sprite whose button is listed in its favorite window gets an address
                        // that includes that window's OscTitle; otherwise only its Id is used.
                        if (P.FavWindow != null && P.FavWindow.Presets.Contains(P))
                        {
                            Id = "/PresetID/" + P.FavWindow.OscTitle + "/" + P.Id.ToString();
                        }
                        else
                        {
                            Id = "/PresetID/" + P.Id.ToString();
                        }
                        // Each occupied slot sends its id, name, active flag for this deck,
                        // overlay or nested mode, effect amount, and this deck's overlay and
                        // nested instance counts.
                        OscSend(new Rug.Osc.OscMessage("/Deck" + i.ToString() + "/Sprite", Id, P.PresetName, P.Active[i] ? 1 : 0, Overlay ? "Overlay" : "Nested", P.Effects, P.SpriteInstancesOverlay[i], P.SpriteInstancesNested[i]));
                    }
                }
            }
            foreach(FavoriteWin F in FavoriteWinList)
            {
                F.OscSendAll();
            }
        }
        #endregion [ OSC Send ]

        #region [ OSC Receive ]
        private void OscTimer_Tick(object sender, EventArgs e)
        {
            // The timer is stopped first, then every packet queued by the Osc receiver is parsed.
            // An exception in one packet is swallowed so the remaining packets still run.
            OscTimer.Stop();
            Rug.Osc.OscPacket[] packets = Osc.Messages();
            foreach (Rug.Osc.OscPacket packet in packets)
            {
                try {
                    OscReadMessage(packet.ToString());
                } catch { }
            }
        }

        private void OscReadMessage(string Message)
        {
            // Bundles are split on '{', and each part after the first is parsed again as one
            // message with its '}' blanked out. Nested bundles recurse the same way.
            if (Message.StartsWith("#bundle"))
            {
                string[] parts = Message.Split('{');
                for (int i = 1; i < parts.Length; i++) { OscReadMessage(parts[i].Replace('}', ' ').Trim()); }
                return;
            }
            // Text without a comma is ignored. The first comma field is the address and the second
            // is the value, with every 'f' and 'i' character blanked before trimming; any later
            // fields are dropped.
            if (Message.Contains(","))
            {
                string[] fields = Message.Split(',');
                fields[1] = fields[1].Replace('f', ' ');
                fields[1] = fields[1].Replace('i', ' ');
                // A '?' value is a query, answered by OscInfoMngr only when output is enabled.
                // Otherwise the message goes to OscMsgMngr as a normal set.
                if (fields[1].Contains('?') && OscOutputEnable)
                {
                    OscInfoMngr(fields[0]);
                    return;
                }
                OscMsgMngr(fields[0], fields[1].Trim());
            }
        }
        #endregion [ OSC Receive ]
    }
    #endregion [ OSC Messages ]
}
