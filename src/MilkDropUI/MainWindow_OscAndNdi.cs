/*
 * Routes incoming OSC messages to deck settings, preset playback and favorites-queue actions, and
 * answers OSC info requests by sending deck values back. It also starts and stops NDI source
 * discovery and turns found sources into sprite tiles. Calls into the native NDI sprite layer are
 * serialized per sprite id through lock objects in NDI_Mutex. The rest are visual-tree search
 * helpers and a forced memory trim. OscMsgMngr and OscInfoMngr parse addresses the same way, by
 * scanning for the first segment named Controls, PresetID or Queue, so both ignore any prefix
 * segments before it.
 */
using Microsoft.Win32;
using Nest;
using NewTek;
using NewTek.NDI;
using Rug.Osc;
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.IO.Pipes;
using System.Linq;
using System.Linq.Expressions;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using static NestDrop.Nest;

namespace MilkDropUI
{
    /// <summary>
    /// Logica di interazione per MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        #region ***** OSC Functions *****


        #region OSC listener

        /// <summary>
        /// Parses an OSC address plus its text value and applies one action. Example:
        /// "/x/Controls/Deck2/sZoomSpeed" with "0.4" splits into ["", "x", "Controls", "Deck2",
        /// "sZoomSpeed"]; the scan stops at index 2, Deck2 moves it to 4 and sets DeckIndex 2, and
        /// Decks[2].ZoomSpeed becomes 0.4. Each branch ends with break, so one message triggers at
        /// most one action.
        /// </summary>
        private void OscMsgMngr(string Address, string Value)
        {
            // A leading '/' yields an empty first element, so "/Controls" gives two elements and
            // passes the length check.
            string[] SubAdd = Address.Split('/');
            if (SubAdd.Length < 2)
                return;

            int IdxBase = 0;
            // Finds the first keyword segment anywhere in the path; if none is found before the
            // last segment, the message is dropped.
            while ((SubAdd[IdxBase] != "Controls") && (SubAdd[IdxBase] != "PresetID") && (SubAdd[IdxBase] != "Queue"))
            {
                if (IdxBase < SubAdd.Length - 1)
                    IdxBase++;
                else
                    return;
            }

            // The value must parse as a float in the class's culture. Color addresses are exempt
            // because their value is a color string. When parsing fails for them, ControlValue is
            // left at 0 and only Value is used.
            if (!double.TryParse(Value, System.Globalization.NumberStyles.Float, culture, out double ControlValue) && !(Address.Contains("lbStrobeColor")) && !(Address.Contains("lbChromaKeyColor")))
                return;
            int DeckIndex, SeqDeckStart, SeqDeckEnd;

            //check if the right handler has arrived in range
            switch (SubAdd[IdxBase])
            {
                //Decks controls - entering this session means that the address is in range
                case "Controls":
                    // deck selection
                    DeckIndex = 0;
                    // A bare ".../Controls" with nothing after it does nothing here.
                    if (SubAdd.Length <= IdxBase + 1)
                        break;
                    IdxBase++;
                    // A Deck segment is consumed only when another segment follows it. Without a
                    // Deck segment, DeckIndex stays 0 and the current segment is read as the
                    // control name.
                    if ((SubAdd[IdxBase].StartsWith("Deck")) && (SubAdd.Length >= IdxBase + 2))
                    {
                        // Only the single character after "Deck" is read, so "Deck12" is taken as
                        // deck 1. A non-digit or a deck number outside Decks drops the whole
                        // message.
                        if ((SubAdd[IdxBase].Length > 4) && int.TryParse(SubAdd[IdxBase].Substring(4, 1), out DeckIndex) && (DeckIndex >= 0) && (DeckIndex < Decks.Count()))
                            IdxBase++;
                        else
                            break;
                    }
                    // By default the range covers just the addressed deck. Only the sprite-effect
                    // cases below widen it.
                    SeqDeckStart = DeckIndex;
                    SeqDeckEnd = DeckIndex;
                    //decode controls address
                    switch (SubAdd[IdxBase])
                    {
                        case "sTransitTime":
                            // Kept to one decimal, e.g. 2.36 becomes 2.4.
                            Decks[DeckIndex].TransitTime = Math.Round(ControlValue, 1);
                            break;

                        case "sTargetFps":
                            // Rounded to a whole frame rate. Math.Round rounds halves to even, so
                            // 29.5 becomes 30 and 30.5 also becomes 30.
                            Decks[DeckIndex].FPS = Math.Round(ControlValue, 0);
                            break;

                        case "sAnimSpeed":
                            Decks[DeckIndex].AnimationSpeed = ControlValue;
                            break;

                        case "sZoomSpeed":
                            Decks[DeckIndex].ZoomSpeed = ControlValue;
                            break;

                        case "sZoomExp":
                            Decks[DeckIndex].ZoomExp = ControlValue;
                            break;

                        case "sRotationSpeed":
                            Decks[DeckIndex].RotationSpeed = ControlValue;
                            break;

                        case "sWrapSpeed":
                            Decks[DeckIndex].WrapSpeed = ControlValue;
                            break;

                        case "sHorizonMotion":
                            Decks[DeckIndex].HorizonMotion = ControlValue;
                            break;

                        case "sVerticalMotion":
                            Decks[DeckIndex].VerticalMotion = ControlValue;
                            break;

                        case "sStretchSpeed":
                            Decks[DeckIndex].StretchSpeed = ControlValue;
                            break;

                        case "sWaveMode":
                            // Rounded to an integer mode index; halves go to even, e.g. 2.5 gives
                            // 2.
                            Decks[DeckIndex].WaveMode = Math.Round(ControlValue);
                            break;

                        case "sNegative":
                            Decks[DeckIndex].Negative = ControlValue;
                            break;

                        case "sR":
                            Decks[DeckIndex].R = ControlValue;
                            break;

                        case "sG":
                            Decks[DeckIndex].G = ControlValue;
                            break;

                        case "sB":
                            Decks[DeckIndex].B = ControlValue;
                            break;

                        case "sBrightness":
                            Decks[DeckIndex].Brightness = ControlValue;
                            break;

                        case "sContrast":
                            Decks[DeckIndex].Contrast = ControlValue;
                            break;

                        case "sGamma":
                            Decks[DeckIndex].Gamma = ControlValue;
                            break;

                        case "sHue":
                            Decks[DeckIndex].Hue = ControlValue;
                            break;

                        case "sSaturation":
                            Decks[DeckIndex].Saturation = ControlValue;
                            break;

                        case "sLumaKey":
                            // Needs a trailing Max or Min segment, e.g. ".../sLumaKey/Max". Any
                            // other trailing word is ignored.
                            if (SubAdd.Length <= IdxBase + 1)
                                break;
                            if (SubAdd[IdxBase + 1] == "Max")
                                Decks[DeckIndex].LumaKeyMax = ControlValue;
                            else if (SubAdd[IdxBase + 1] == "Min")
                                Decks[DeckIndex].LumaKeyMin = ControlValue;
                            break;

                        case "lbChromaKeyColor":
                            try
                            {
                                // Surrounding double quotes are stripped before WPF's
                                // ColorConverter parses names or hex strings. Alpha is dropped
                                // when the color is stored. A string the converter rejects throws
                                // and is swallowed, so the previous color stays.
                                Color color = (Color)ColorConverter.ConvertFromString(Value.Trim(['"']));
                                Decks[DeckIndex].ChromaKeyColor = System.Drawing.Color.FromArgb(color.R, color.G, color.B);
                            }
                            catch { }
                            break;

                        case "sChromaKey":
                            if (SubAdd.Length <= IdxBase + 1)
                                break;
                            if (SubAdd[IdxBase + 1] == "Max")
                                Decks[DeckIndex].ChromaKeyMax = ControlValue;
                            else if (SubAdd[IdxBase + 1] == "Min")
                                Decks[DeckIndex].ChromaKeyMin = ControlValue;
                            break;

                        case "sAlpha":
                            Decks[DeckIndex].Alpha = ControlValue;
                            break;

                        case "sMirror":
                            Decks[DeckIndex].Mirror = Math.Round(ControlValue);
                            break;

                        case "sCustom1":
                            Decks[DeckIndex].Custom1 = ControlValue;
                            break;

                        case "sCustom2":
                            Decks[DeckIndex].Custom2 = ControlValue;
                            break;

                        case "sCustom3":
                            Decks[DeckIndex].Custom3 = ControlValue;
                            break;

                        case "btOverlaySprites":
                            // Any non-zero value turns sprite overlay on; only an exact 0 turns it
                            // off.
                            Decks[DeckIndex].OverlaySprites = (ControlValue == 0) ? false : true;
                            break;

                        case "cbStrobeEffect":
                            // The value must index into EffectList. A fraction such as 1.7 passes
                            // the bound check and is truncated to 1 by the enum cast.
                            if ((ControlValue >= 0) && (ControlValue < Decks[DeckIndex].Strobe.EffectList.Count))
                                Decks[DeckIndex].Strobe.Effect = (Nest.cStrobe.Effects)ControlValue;
                            break;

                        case "lbStrobeColor":
                            try
                            {
                                // Same quote-stripping and silent rejection as the chroma key
                                // color, applied to the strobe color.
                                Color color = (Color)ColorConverter.ConvertFromString(Value.Trim(['"']));
                                Decks[DeckIndex].Strobe.StrobeColor = System.Drawing.Color.FromArgb(color.R, color.G, color.B);
                            }
                            catch { }
                            break;

                        case "sStrobeEffectSpan":
                            if (SubAdd.Length <= IdxBase + 1)
                                break;
                            // Like the luma and chroma keys, the span needs a Max or Min
                            // sub-segment.
                            if (SubAdd[IdxBase + 1] == "Max")
                                Decks[DeckIndex].Strobe.EffectSpanMax = ControlValue;
                            else if (SubAdd[IdxBase + 1] == "Min")
                                Decks[DeckIndex].Strobe.EffectSpanMin = ControlValue;
                            break;


                        case "cbStrobeTrigger":
                            // Bounded by TriggerList's count, with truncation on the cast as for
                            // the effect.
                            if ((ControlValue >= 0) && (ControlValue < Decks[DeckIndex].Strobe.TriggerList.Count))
                                Decks[DeckIndex].Strobe.TriggerSource = (Nest.cStrobe.TriggerSources)ControlValue;
                            break;

                        case "sStrobeSpeed":
                            // Speed is kept to two decimals.
                            Decks[DeckIndex].Strobe.Speed = Math.Round(ControlValue, 2);
                            break;

                        case "sStrobePulseWidth":
                            Decks[DeckIndex].Strobe.DutyCycle = ControlValue;
                            break;

                        case "cbStrobeRamp":
                            if ((ControlValue >= 0) && (ControlValue < Decks[DeckIndex].Strobe.RampList.Count))
                                Decks[DeckIndex].Strobe.Ramp = ControlValue;
                            break;

                        case "btStrobeOnOff":
                            // Acts as a switch: values above 0.5 start the strobe, and everything
                            // else stops it.
                            if (ControlValue > 0.5)
                                Decks[DeckIndex].Strobe.StartStrobe();
                            else
                                Decks[DeckIndex].Strobe.StopStrobe();
                            break;

                        case "btStrobeOn":
                            // Acts as a toggle: the value is ignored and the strobe flips between
                            // its enabled and disabled states.
                            if (!Decks[DeckIndex].Strobe.Enable)
                                Decks[DeckIndex].Strobe.StartStrobe();
                            else
                                Decks[DeckIndex].Strobe.StopStrobe();
                            break;

                        case "sBass":
                            Decks[DeckIndex].Bass = ControlValue;
                            break;

                        case "sMid":
                            Decks[DeckIndex].Mid = ControlValue;
                            break;

                        case "sTreble":
                            Decks[DeckIndex].Treble = ControlValue;
                            break;

                        case "btSpace":
                            // The second argument is true for values below 0.5, so a button's
                            // press (1) and release (0) reach PlayNext as different calls.
                            PlayNext(DeckIndex, (ControlValue < 0.5), true);
                            break;

                        case "btBack":
                            PlayPreviousPreset(DeckIndex, (ControlValue < 0.5));
                            break;

                        case "btDelete":
                            PlayPreviousSprite(DeckIndex, (ControlValue < 0.5));
                            break;

                        case "btAuto":
                            // Values above 0.5 enable automatic change, and anything else disables
                            // it. Random mode follows the same threshold.
                            SetAutoChangeState(ControlValue > 0.5);
                            break;

                        case "btRandom":
                            SetRandom(ControlValue > 0.5);
                            break;

                        case "sSpoutFx":
                            // Deck 0, or an address with no Deck segment, applies the effect to
                            // decks 1 through 4 in turn.
                            if (DeckIndex == 0)
                            {
                                SeqDeckStart = 1;
                                SeqDeckEnd = 4;
                            }

                            // Normalized inputs strictly between 0 and 1 are scaled to 0–99, e.g.
                            // 0.5 becomes 50. Exact 0 and 1 are not scaled, so 1 selects effect 1.
                            if ((ControlValue > 0) && (ControlValue < 1))
                                ControlValue = Math.Round(ControlValue * 99);

                            for (DeckIndex = SeqDeckStart; DeckIndex <= SeqDeckEnd; DeckIndex++)
                            {
                                // Only the most recent sprite on the deck is changed, and only
                                // when it is a Spout or NDI sprite.
                                PresetButton sprite = GetTheLatestSpriteId(DeckIndex, SPOUTSPRITE);
                                if ((sprite != null) && ((sprite.Type == SPOUTSPRITE) || (sprite.Type == NDISPRITE)))
                                {
                                    // LastSpoutSpriteFXControlValue holds the last value per deck,
                                    // so a repeated value does not resend. It is updated even when
                                    // the deck has no matching sprite.
                                    if (LastSpoutSpriteFXControlValue[DeckIndex] != ControlValue)
                                    {
                                        // Clamped to 0–99 and truncated, e.g. 150 gives 99 and
                                        // 12.8 gives 12.
                                        int fx = (int)Math.Max(Math.Min(ControlValue, 99), 0);
                                        sprite.Effects = fx;
                                        // Flags the setup as changed and pushes the deck's new
                                        // external sprite values.
                                        SetupChanged = true;
                                        SendExternalSpriteValue(DeckIndex);
                                    }
                                }
                                LastSpoutSpriteFXControlValue[DeckIndex] = ControlValue;
                            }
                            break;

                        case "sSpriteFx":
                            if (DeckIndex == 0)
                            {
                                SeqDeckStart = 1;
                                SeqDeckEnd = 4;
                            }

                            if ((ControlValue > 0) && (ControlValue < 1))
                                ControlValue = Math.Round(ControlValue * 99);

                            for (DeckIndex = SeqDeckStart; DeckIndex <= SeqDeckEnd; DeckIndex++)
                            {
                                // Same scaling, clamping and per-deck repeat filter as sSpoutFx,
                                // but only for sprites of type 2, with its own last-value array.
                                PresetButton sprite = GetTheLatestSpriteId(DeckIndex, 2);
                                if ((sprite != null) && (sprite.Type == 2))
                                {
                                    if (LastSpriteFXControlValue[DeckIndex] != ControlValue)
                                    {
                                        int fx = (int)Math.Max(Math.Min(ControlValue, 99), 0);
                                        sprite.Effects = fx;
                                        SetupChanged = true;
                                        SendExternalSpriteValue(DeckIndex);
                                    }
                                }
                                LastSpriteFXControlValue[DeckIndex] = ControlValue;
                            }
                            break;

                        // Beat and BPM values are passed through unchanged. A resync is triggered
                        // whatever the value.
                        case "sBeat":
                            SetNewBeat(ControlValue);
                            break;

                        case "sBpm":
                            SetNewBpm(ControlValue);
                            break;

                        case "btResync":
                            BpmResync(true);
                            break;
                    }
                    break;

                //Preset list
                case "PresetID":
                    // A trailing "DeckN" segment overrides the target deck and reads every digit
                    // after "Deck". When it is absent or not numeric, deckSuffix stays 0 and each
                    // preset's default deck is used.
                    DeckIndex = 0;
                    int deckSuffix = 0;
                    if ((SubAdd[SubAdd.Length - 1].StartsWith("Deck")) && (int.TryParse(SubAdd[SubAdd.Length - 1].Substring(4), out DeckIndex)))
                        deckSuffix++;

                    //Play Preset by Osc/[PresetID]
                    if (SubAdd.Length == IdxBase + 2 + deckSuffix)
                    {
                        // Handles the form "/PresetID/<id>[/DeckN]". A non-numeric id or one
                        // missing from Presets is ignored.
                        if (!int.TryParse(SubAdd[IdxBase + 1], out int presetId))
                            break;

                        if (!Presets.ContainsKey(presetId))
                            break;

                        // For type 1, a value of 0 sets the fourth argument to true. For types
                        // ending in 2, the units digit selects the third argument: 0, 10 or 20
                        // give 4, and others give 0. A value of 10 or more sets the last flag. For
                        // example, 11 gives 0 and true.
                        if (Presets[presetId].Type == 1)//Preset
                            SetActivePreset(Presets[presetId], deckSuffix == 1 ? DeckIndex : Presets[presetId].GetDefaultDeck(), 4, (ControlValue == 0), true, false);
                        else if (Presets[presetId].Type % 10 == 2)//Sprite
                            SetActivePreset(Presets[presetId], deckSuffix == 1 ? DeckIndex : Presets[presetId].GetDefaultDeck(), (ControlValue % 10 == 0) ? 4 : 0, false, true, (ControlValue >= 10));
                    }
                    //Play Preset by OSCTitle/IdList
                    else if (SubAdd.Length == IdxBase + 3 + deckSuffix)
                    {
                        // Handles "/PresetID/<OscTitle>/<id>[/DeckN]". Every favorites window with
                        // that title is searched, so windows that share a title each play their
                        // match. The deck defaults to the window's deck.
                        foreach (var FW in FavoriteWinList)
                        {
                            if ((FW.OscTitle == SubAdd[IdxBase + 1]) && (int.TryParse(SubAdd[IdxBase + 2], out int IdList)))
                            {
                                PresetButton NPB = FW.GetPreset(IdList);
                                if (NPB != null)
                                {
                                    // Type 5 buttons are activated directly. They get -1 as the
                                    // deck when no Deck suffix is given, and the last argument is
                                    // true only for a value of 0.
                                    if (NPB.Type == 1)
                                        SetActivePreset(NPB, (deckSuffix == 1) ? DeckIndex : FW.GetDeck(), 4, (ControlValue == 0), true, false);
                                    else if (NPB.Type % 10 == 2)
                                        SetActivePreset(NPB, (deckSuffix == 1) ? DeckIndex : FW.GetDeck(), (ControlValue % 10 == 0) ? 4 : 0, false, true, (ControlValue >= 10));
                                    else if (NPB.Type == 5)
                                        NPB.SettingActive((deckSuffix == 1) ? DeckIndex : -1, true, ControlValue == 0);
                                }
                            }
                        }
                    }
                    break;

                //Preset queue
                case "Queue":
                    //decode action
                    if (SubAdd.Length > IdxBase + 1)
                    {
                        // Queue commands reach only windows that are not collapsed and whose
                        // OscTitle matches the segment after Queue.
                        foreach (var FW in FavoriteWinList)
                        {
                            // Sub-commands: none toggles the window, ActIdx plays by list
                            // position, and Deck sets the window's deck. sBof is clamped to 0–1
                            // and sBmul is stored raw. Refresh works only for file-explorer
                            // windows and Shuffle needs an exact 1.
                            if ((FW.Visibility != Visibility.Collapsed) && ((FW.OscTitle == SubAdd[IdxBase + 1])))
                            {
                                if (SubAdd.Length == IdxBase + 2)
                                {
                                    // Values below 0.5 deactivate the window, and higher values
                                    // activate it through SetFavWindowActive.
                                    if (ControlValue < 0.5)
                                        FW.Active = false;
                                    else
                                    {
                                        SetFavWindowActive(FW, false);
                                    }
                                }
                                else if (SubAdd[IdxBase + 2] == "ActIdx")
                                {
                                    if (SubAdd.Length > IdxBase + 3)
                                    {
                                        if (int.TryParse(SubAdd[IdxBase + 3], out int index))
                                        {
                                            // Unlike PresetID, which looks up by id, this picks
                                            // the button at a list index. It plays it with the
                                            // same per-type rules on the window's deck.
                                            PresetButton NPB = FW.GetPresetAtIndex(index);
                                            if (NPB != null)
                                            {
                                                if (NPB.Type == 1)
                                                    SetActivePreset(NPB, FW.GetDeck(), 4, (ControlValue == 0), true, false);
                                                else if (NPB.Type % 10 == 2)
                                                    SetActivePreset(NPB, FW.GetDeck(), (ControlValue % 10 == 0) ? 4 : 0, false, true, (ControlValue >= 10));
                                                else if (NPB.Type == 5)
                                                    NPB.SettingActive(-1, true, ControlValue == 0);
                                            }
                                        }
                                    }
                                }
                                else if (SubAdd[IdxBase + 2] == "Deck")
                                    FW.SetDeck((int)ControlValue);
                                else if (SubAdd[IdxBase + 2] == "sBof")
                                    FW.BeatOffset = Math.Max(Math.Min(ControlValue, 1), 0);
                                else if ((SubAdd[IdxBase + 2] == "sBmul"))
                                    FW.BeatMul = ControlValue;
                                else if ((SubAdd[IdxBase + 2] == "Refresh") && FW.IsFileExplorer && (ControlValue == 1))
                                    FW.UpdateFolder();
                                else if ((SubAdd[IdxBase + 2] == "Shuffle") && (ControlValue == 1))
                                    FW.ShuffleList();
                            }
                        }
                    }
                    break;
            }
        }

        //OSC path listener
        private void OscInfoMngr(string Address)
        {
            // Answers OSC info requests; only Controls paths produce a reply. "/Controls" alone
            // sends every value, and "/Controls/DeckN/<anything>" sends deck N's values. A Deck
            // segment with nothing after it, or a non-deck segment, sends nothing.
            string[] SubAdd = Address.Split('/');
            if (SubAdd.Length < 2)
                return;

            int IdxBase = 0;
            while ((SubAdd[IdxBase] != "Controls") && (SubAdd[IdxBase] != "PresetID") && (SubAdd[IdxBase] != "Queue"))
            {
                if (IdxBase < SubAdd.Length - 1)
                    IdxBase++;
                else
                    return;
            }

            //check if the right handler has arrived in range
            if (SubAdd[IdxBase] == "Controls")
            {
                if (SubAdd.Length > IdxBase + 1)
                {
                    IdxBase++;
                    if ((SubAdd[IdxBase].StartsWith("Deck")) && (SubAdd.Length >= IdxBase + 2))
                    {
                        // Reads one digit after "Deck" and checks it against Decks, as OscMsgMngr
                        // does.
                        if ((SubAdd[IdxBase].Length > 4) && int.TryParse(SubAdd[IdxBase].Substring(4, 1), out int DeckIndex) && (DeckIndex >= 0) && (DeckIndex < Decks.Count()))
                            Osc.Send(Decks[DeckIndex].OscGetValues());
                    }
                }
                else
                    OscSendAllValues();
            }
        }

        public bool OscPathVisible { get; set; } = false;
        /// <summary>
        /// Shows an OSC path and its range in the settings window; does nothing when that window is
        /// not open.
        /// </summary>
        public void ShowOscPath(string Path, string Range)
        {
            if (SettingWindow != null)
            {
                SettingWindow.tbOscPath.Text = Path;
                SettingWindow.lbOscRange.Content = Range;
            }
        }

        #endregion

        #endregion

        #region ***** NDI Functions


        /// <summary>
        /// Rebuilds the NDI finder. Any existing finder is destroyed, and the groups and extra IP
        /// strings are marshalled to unmanaged UTF-8 for the create call.
        /// </summary>
        private void NDIInit(bool showLocalSources = true, string groups = "", string extraIps = "")
        {
            if (_findInstancePtr != IntPtr.Zero)
                NDIlib.find_destroy(_findInstancePtr);

            IntPtr p_groups = UTF.StringToUtf8(groups);
            IntPtr p_extra_ips = UTF.StringToUtf8(extraIps);

            NDIlib.find_create_t find_create_desc = new()
            {
                p_groups = p_groups,
                show_local_sources = showLocalSources,
                p_extra_ips = p_extra_ips
            };
            // If creating the finder throws, for example because the native library cannot be
            // loaded, NDI is disabled and the user is told which DLLs are needed.
            try
            {
                _findInstancePtr = NDIlib.find_create_v2(ref find_create_desc);
            }
            catch
            {
                this.bNDIEnable = false;
                MessageBox.Show( "Can't start NDI Sprites service, be sure that NdiSprite.dll and Processing.NDI.Lib.x64.dll are present in the DLLs folder", "Missing DLL", MessageBoxButton.OK);
            }
            // The unmanaged strings are only needed during the create call, so they are freed
            // right after it.
            if (p_groups != IntPtr.Zero)
                Marshal.FreeHGlobal(p_groups);
            if (p_extra_ips != IntPtr.Zero)
                Marshal.FreeHGlobal(p_extra_ips);

            // The native sprite layer is initialized whether or not the finder was created.
            NdiSprite_Init();
        }
        /// <summary>
        /// Asks the finder for its current sources: a new source gets a tile in the NDI row, and
        /// each NDI tile is marked available while its source is found.
        /// </summary>
        private void FindNdiSources()
        {
            uint Count = 0;
            // Returns an unmanaged array of Count source_t structs owned by the finder. Each
            // struct is read by offsetting the base pointer by i times the marshalled struct size.
            IntPtr Sources = NDIlib.find_get_current_sources(_findInstancePtr, ref Count);
            List<string> Names = new List<string>();
            for (int i = 0; i < Count; i++)
            {
                NDIlib.source_t Source = Marshal.PtrToStructure<NDIlib.source_t>(Sources + i * Marshal.SizeOf<NDIlib.source_t>());
                string Name = Marshal.PtrToStringUTF8(Source.p_ndi_name);
                Names.Add(Name);
                // the finder owns its strings, so the tile keeps its own copy of the name
                if (!NdiList.ContainsKey(Name)) CreateNewNdiSprite(Name, new NDIlib.source_t { p_ndi_name = UTF.StringToUtf8(Name) });
            }
            // NdiList maps source names to preset ids. Tiles whose source is absent from this scan
            // become unavailable, and names without a preset are skipped.
            foreach (var Ndi in NdiList)
                if (Presets.TryGetValue(Ndi.Value, out PresetButton p)) p.SetAvailable(Names.Contains(Ndi.Key));
        }
        /// <summary>
        /// Tears NDI down in order: stop discovery, clear NDI sprites from deck slots 1–4, then
        /// stop and remove every NDI preset. The native sprite layer is destroyed last.
        /// </summary>
        private void DestroyNDI()
        {
            if (_findInstancePtr != IntPtr.Zero)
                NDIlib.find_destroy(_findInstancePtr);
            _findInstancePtr = IntPtr.Zero;
            for (int dIdx = 1; dIdx < 5; dIdx++)
            {
                var removed = false;
                for (int sIdx = 0; sIdx < MAX_SPRITE; sIdx++)
                {
                    if (Decks[dIdx].SpriteSlots[sIdx].Button?.Type == NDISPRITE)
                    {
                        Decks[dIdx].SpriteSlots[sIdx].Button = null;
                        removed = true;
                    }
                }
                // Only decks that actually lost an NDI sprite push updated sprite values.
                if (removed)
                    SendExternalSpriteValue(dIdx);
            }
            if (NdiList.Count > 0)
            {
                foreach (var presetId in NdiList.Values)
                {
                    // Ids already missing from Presets are skipped, and the name map is cleared
                    // either way.
                    if (Presets.ContainsKey(presetId))
                    {
                        Presets[presetId].StopNDI();
                        Presets.Remove(presetId);
                    }
                }
                NdiList.Clear();
            }
            NdiSprite_Destroy();
        }

        /// <summary>
        /// Creates the native sprite, then makes sure a lock object exists for the returned Id. The
        /// other NDI_Sprite wrappers lock on it, and a reused Id keeps its existing lock.
        /// </summary>
        public long NDI_Sprite_New(out UInt32 Id, UInt32 uTexWidth, UInt32 uTexHeight, UInt64 ulFormat, ref IntPtr SharedTexture)
        {
            var ret = NdiSprite_New(out Id, uTexWidth, uTexHeight, ulFormat, ref SharedTexture);

            if (NDI_Mutex[Id] == null)
                NDI_Mutex[Id] = new();

            return ret;
        }

        public IntPtr NDI_Sprite_SetSize(UInt32 Id, UInt32 uTexWidth, UInt32 uTexHeight, UInt64 ulFormat)
        {
            // An Id that never went through NDI_Sprite_New has no lock, so the resize is skipped
            // and IntPtr.Zero is returned.
            if (NDI_Mutex[Id] == null)
                return IntPtr.Zero;

            IntPtr ret;
            lock (NDI_Mutex[Id])
            {
               ret = NdiSprite_SetSize(Id, uTexWidth, uTexHeight, ulFormat);
            }
            return ret;
        }

        public int NDI_Sprite_CopyNDIBuffer(UInt32 Id, IntPtr pInput, UInt32 RowPitch, UInt64 BufferSize)
        {
            // Returns 0 without copying when the Id has no lock.
            if (NDI_Mutex[Id] == null)
                return 0;

            int ret;
            // The GPU and CPU copies run under the same per-Id lock as SetSize, so a resize cannot
            // run between them or during either copy.
            lock (NDI_Mutex[Id])
            {
                NdiSprite_GPU_CopyNDIBuffer(Id);
                ret = NdiSprite_CPU_CopyNDIBuffer(Id, pInput, RowPitch, BufferSize);
            }
            return ret;
        }

        public void Ndi_Sprite_ReleaseNDILayer(UInt32 Id)
        {
            // The release always reaches the native layer. The lock is taken only when one exists
            // for the Id.
            if (NDI_Mutex[Id] == null)
            {
                NdiSprite_ReleaseNDILayer(Id);
                return;
            }

            lock (NDI_Mutex[Id])
            {
                NdiSprite_ReleaseNDILayer(Id);
            }
            return;
        }

        #endregion

        #region ***** Common functions *****

        /// <summary>
        /// Depth-first search of the visual tree for the first element of type T whose Name equals
        /// childName. A T with a different name is still descended into. Only FrameworkElements can
        /// match by name. Returns null for a null parent or no match.
        /// </summary>
        private static T FindChild<T>(DependencyObject parent, string childName) where T : DependencyObject
        {
            // Confirm parent and childName are valid.
            if (parent == null)
                return null;

            T foundChild = null;

            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                // If the child is not of the request child type child
                if (child as T == null)
                {
                    // recursively drill down the tree
                    foundChild = FindChild<T>(child, childName);

                    // If the child is found, break so we do not overwrite the found child. 
                    if (foundChild != null) break;
                }
                else
                {
                    var frameworkElement = child as FrameworkElement;
                    // If the child's name is set for search
                    if (frameworkElement != null && frameworkElement.Name == childName)
                    {
                        // if the child's name is of the request name
                        foundChild = (T)child;
                        break;
                    }

                    // recursively drill down the tree
                    foundChild = FindChild<T>(child, childName);

                    // If the child is found, break so we do not overwrite the found child. 
                    if (foundChild != null) break;
                }
            }

            return foundChild;
        }
        /// <summary>
        /// Same depth-first walk as FindChild, but a T matches when a hit test at pos finds
        /// something inside it. WPF treats the point as being in each child's own coordinate space,
        /// so pos is not converted between levels.
        /// </summary>
        private static T FindChildHit<T>(DependencyObject parent, Point pos) where T : DependencyObject
        {
            // Confirm parent and childName are valid.
            if (parent == null)
                return null;

            T foundChild = null;

            int childrenCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childrenCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                // If the child is not of the request child type child
                if (child as T == null)
                {
                    // recursively drill down the tree
                    foundChild = FindChildHit<T>(child, pos);

                    // If the child is found, break so we do not overwrite the found child. 
                    if (foundChild != null) break;
                }
                else
                {
                    if (VisualTreeHelper.HitTest(child as FrameworkElement, pos)?.VisualHit != null)
                    {
                        foundChild = (T)child;
                        break;
                    }

                    // recursively drill down the tree
                    foundChild = FindChildHit<T>(child, pos);

                    // If the child is found, break so we do not overwrite the found child. 
                    if (foundChild != null) break;
                }
            }

            return foundChild;
        }
        /// <summary>
        /// Hit-tests the point, then walks up the visual parents from the hit to the nearest
        /// ListBoxItem. Returns null when nothing is hit or no ListBoxItem encloses the hit.
        /// </summary>
        private DependencyObject GetVisualItemAtMousePosition(Visual listBox, Point mousePosition)
        {
            var hitTestResults = VisualTreeHelper.HitTest(listBox, mousePosition);
            if (hitTestResults == null)
                return null;

            DependencyObject d = hitTestResults.VisualHit;
            while (d != null && !(d is ListBoxItem))
                d = VisualTreeHelper.GetParent(d);

            return d;
        }
        /// <summary>
        /// Checks the starting object itself before its ancestors, so a T passed in is returned
        /// unchanged.
        /// </summary>
        private static T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            while (child != null)
            {
                var correctlyTyped = child as T;
                if (correctlyTyped != null)
                {
                    return correctlyTyped;
                }

                child = VisualTreeHelper.GetParent(child);
            }

            return null;
        }

        #endregion

        #region ***** remove unused memory *****

        /// <summary>
        /// Forces a blocking, compacting garbage collection and waits for finalizers. It then sets
        /// the maximum working set equal to a very small minimum, so Windows trims the process's
        /// resident pages. Any exception, such as a rejected working-set limit, is swallowed.
        /// </summary>
        private void FlushMemory()
        {
            try
            {
                System.GC.Collect(5, GCCollectionMode.Forced, true, true);
                System.GC.WaitForPendingFinalizers();

                Process.GetCurrentProcess().MinWorkingSet = new IntPtr(1);
                Process.GetCurrentProcess().MaxWorkingSet = Process.GetCurrentProcess().MinWorkingSet;
            }
            catch { }
        }
        #endregion
    }
}
