/*
 * Saves the main window's state to XML, records trashed presets, resolves saved preset names back
 * to buttons, and launches or restarts the audio capture and live preview helper programs.
 * WriteConfigFile builds the settings tree in memory from window fields, four deck nodes, the
 * queue windows that are shown or hold content, and the preset library, then writes it in one
 * pass. A successful write clears SetupChanged; a failed one turns AutoSave off.
 * GetMIDITargetFavWindowName produces the names stored for MIDI buttons, and the FindPresetbyName
 * overloads read such names back, caching name-to-Id matches in PresetDic. The spout sender tick
 * counts helper processes by name, and RestartLivePreview kills every running process with the
 * preview's name.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Media;
using System.Xml;
using Microsoft.Win32;                  //Registry
using static NewTek.NDIlib;
namespace MilkDropUI
{
	public partial class MainWindow : Window
	{
		//WriteConfigFile: Write XML file settings
		/// <summary>
		/// Save settings
		/// </summary>
		bool WriteConfigFile(string FileName = DefaultFileName, bool Background = false)
		{
			// The tree is rooted at NestDropSettings. MainWindow carries the main geometry and
			// nests Settings_General, LibraryClosedSections, CustomColors and the deck nodes.
			// QueueWindows and the legacy favorite lists sit beside it under the root. Nothing
			// reaches disk until the XmlWriter step at the end.
			XmlDocument dom = new XmlDocument();
			XmlNode Root = dom.CreateElement("NestDropSettings");
			dom.AppendChild(Root);
			//Main Window
			XmlNode MWnode = dom.CreateElement("MainWindow");
			Root.AppendChild(MWnode);
			MWnode.Attributes.Append(CreateAttribute(dom, "Top", Top));
			MWnode.Attributes.Append(CreateAttribute(dom, "Left", Left));
			// Stores the larger of the requested and the rendered size. The settings window and
			// the queue windows below use the same rule.
			MWnode.Attributes.Append(CreateAttribute(dom, "Width", Math.Max(Width, ActualWidth)));
			MWnode.Attributes.Append(CreateAttribute(dom, "Height", Math.Max(Height, ActualHeight)));

			//General Settings
			XmlNode child = dom.CreateElement("Settings_General");
			MWnode.AppendChild(child);

			// The settings window's geometry and OpenSettingsAtStart are written only when that
			// window object exists. OpenSettingsAtStart is refreshed here from the window's
			// current visibility, so saving also changes the field itself, not just the attribute.
			if (SettingWindow != null)
			{
				child.Attributes.Append(CreateAttribute(dom, "Top", SettingWindow.Top));
				child.Attributes.Append(CreateAttribute(dom, "Left", SettingWindow.Left));
				child.Attributes.Append(CreateAttribute(dom, "Width", Math.Max(SettingWindow.Width, SettingWindow.ActualWidth)));
				// A measured height is saved only when SizeToContent is Manual. With any
				// auto-sizing mode the attribute is 0; for example, SizeToContent.Height gives a
				// Height of 0.
				child.Attributes.Append(CreateAttribute(dom, "Height", SettingWindow.SizeToContent == SizeToContent.Manual ? Math.Max(SettingWindow.Height, SettingWindow.ActualHeight) : 0));
				if (SettingWindow.Visibility == Visibility.Visible)
					OpenSettingsAtStart = true;
				else
					OpenSettingsAtStart = false;
				child.Attributes.Append(CreateAttribute(dom, "OpenSettingsAtStart", OpenSettingsAtStart));
			}
			child.Attributes.Append(CreateAttribute(dom, "ShowName", ShowName));

			child.Attributes.Append(CreateAttribute(dom, "LoadPreview", LoadPreview));
			child.Attributes.Append(CreateAttribute(dom, "CacheEnable", CacheEnable));
			child.Attributes.Append(CreateAttribute(dom, "NbDecks", NbDecks));
			child.Attributes.Append(CreateAttribute(dom, "ResyncOnPreset", ResyncOnPreset));
			

			child.Attributes.Append(CreateAttribute(dom, "LogPerformanceHistory", LogHistory));
			child.Attributes.Append(CreateAttribute(dom, "AutoSave", AutoSave));
			child.Attributes.Append(CreateAttribute(dom, "QueueTopMost", QueueTopMost));
			child.Attributes.Append(CreateAttribute(dom, "QueueMagnet", QueueMagnet));
			child.Attributes.Append(CreateAttribute(dom, "RedBlue3D", RedBlue3D));
			child.Attributes.Append(CreateAttribute(dom, "BpmModulateSpeed", BpmModulateSpeed));
			child.Attributes.Append(CreateAttribute(dom, "BpmModulateSpeedRef", BpmSpeedReference));
			child.Attributes.Append(CreateAttribute(dom, "SpoutFirst", SpoutFirst));

			child.Attributes.Append(CreateAttribute(dom, "AnimateZoom", AnimateZoom));
			child.Attributes.Append(CreateAttribute(dom, "PreviewZoomSize", PreviewZoomSize));
			
			// With no default audio device, neither attribute is written. ASIO_Input records the
			// starting input channel and is added only for ASIO devices.
			if (DefaultAudioDevice != null)
			{
				child.Attributes.Append(CreateAttribute(dom, "DefaultAudioDevice", DefaultAudioDevice.Name));
				if (DefaultAudioDevice.IsAsio)
				{
					child.Attributes.Append(CreateAttribute(dom, "ASIO_Input", DefaultAudioDevice.StartChannelIN));
				}
			}
			child.Attributes.Append(CreateAttribute(dom, "MidiOutputDevice", MidiOutputDevice));


			//OSC Settings
			child.Attributes.Append(CreateAttribute(dom, "HardCutThreshold", HardCutThreshold));
			child.Attributes.Append(CreateAttribute(dom, "OscInputEnable", OscInputEnable));
			child.Attributes.Append(CreateAttribute(dom, "OscOutputEnable", OscOutputEnable));
			// Port and IP values are read from the Osc object, not from fields on this window.
			child.Attributes.Append(CreateAttribute(dom, "OscPort", Osc.InputPort));
			child.Attributes.Append(CreateAttribute(dom, "OscOutputPort", Osc.OutputPort));
			child.Attributes.Append(CreateAttribute(dom, "OscOutputIp", Osc.OutputIp));

			child.Attributes.Append(CreateAttribute(dom, "AutoChangeInstant", AutochangeInstant));
			
			child.Attributes.Append(CreateAttribute(dom, "BeatThreshold", Beat));
			child.Attributes.Append(CreateAttribute(dom, "ManualBPM", bpmTap));
			
			child.Attributes.Append(CreateAttribute(dom, "UseAbleton", BpmAbleton));
			child.Attributes.Append(CreateAttribute(dom, "AbletonMaster", bAbletonMaster));
			
			// Stored inverted: Manual set to true is written as AutoChangeEnable false.
			child.Attributes.Append(CreateAttribute(dom, "AutoChangeEnable", !Manual));
			child.Attributes.Append(CreateAttribute(dom, "ShuffleEnable", random));
			child.Attributes.Append(CreateAttribute(dom, "AlwaysOnTop", SettingWindowOnTop));
			child.Attributes.Append(CreateAttribute(dom, "NdiSpriteEnable", bNDIEnable));

			child.Attributes.Append(CreateAttribute(dom, "NdiExtraIP", NDIExtraIP));
			child.Attributes.Append(CreateAttribute(dom, "NdiGroups", NDIGroups));





			child = dom.CreateElement("LibraryClosedSections");
			MWnode.AppendChild(child);
			// The index advances for every entry, separators included, so a section number is its
			// 1-based position in PresetWrapCats. With categories A, --- and B, and B hidden, the
			// node is Section_3.
			int sectionIndex = 1;
			foreach (string s in PresetWrapCats)
			{
				//each section
				if (!s.StartsWith("---"))
				{
					// A section counts as closed when its category button's Tag is the string
					// CatHide. Entries starting with --- skip the button lookup entirely.
					if ((string)(PresetCatButtons[s].Tag) == "CatHide")
						child.AppendChild(NewNode(dom, "Section_" + sectionIndex.ToString(), s));
				}
				sectionIndex++;
			}


			//Custom ColorSave
			if (CustomColors.Count > 0)
			{
				child = dom.CreateElement("CustomColors");
				MWnode.AppendChild(child);
				// Colors are saved as one comma-joined string built from each entry's ToString
				// value.
				child.Attributes.Append(CreateAttribute(dom, "Colors", String.Join(",", CustomColors)));
			}



			//Decks Settings
			MWnode.AppendChild(CreateDeckSettings(1, dom));
			MWnode.AppendChild(CreateDeckSettings(2, dom));
			MWnode.AppendChild(CreateDeckSettings(3, dom));
			MWnode.AppendChild(CreateDeckSettings(4, dom));

			//Windows
			XmlNode Qnode = dom.CreateElement("QueueWindows");
			Root.AppendChild(Qnode);
			// queueCount counts only windows that pass the filter below, so saved elements run Queue1,
			// Queue2 and on with no gaps, even when windows in between are skipped.
			int queueCount = 0;

			foreach (FavoriteWin fw in FavoriteWinList)
			{
				//only if window is opened or has presets in it.
				if (fw.Visibility != Visibility.Collapsed || fw.PresetQueue.Count > 0 || fw.MidiButtons.Count > 0)
				{
					// A window is kept when it is Visible or Hidden, or when it holds queued
					// presets or MIDI buttons. Collapsed windows with neither are left out of the
					// file.
					queueCount++;
					XmlNode QueueX = dom.CreateElement("Queue" + queueCount.ToString());
					QueueX.Attributes.Append(CreateAttribute(dom, "Name", fw.title));
					QueueX.Attributes.Append(CreateAttribute(dom, "Top", fw.Top));
					QueueX.Attributes.Append(CreateAttribute(dom, "Left", fw.Left));
					QueueX.Attributes.Append(CreateAttribute(dom, "Width", Math.Max(fw.Width, fw.ActualWidth)));
					QueueX.Attributes.Append(CreateAttribute(dom, "Height", Math.Max(fw.Height, fw.ActualHeight)));
					QueueX.Attributes.Append(CreateAttribute(dom, "Type", fw.Type));
					// Windows of type 4 save their MIDI device name in place of a deck number.
					if (fw.Type != MIDI)
					{
						QueueX.Attributes.Append(CreateAttribute(dom, "Deck", fw.GetDeck()));
					}
					else
					{
						QueueX.Attributes.Append(CreateAttribute(dom, "MidiDevice", fw.MidiDeviceName));
                    }


                    // Open is true for both Visible and Hidden windows, since only Collapsed
                    // counts as closed.
                    QueueX.Attributes.Append(CreateAttribute(dom, "Open", (fw.Visibility != Visibility.Collapsed)));
					QueueX.Attributes.Append(CreateAttribute(dom, "AlwaysOnTop", fw.GetAlwaysOnTop()));
					QueueX.Attributes.Append(CreateAttribute(dom, "Magnetic", fw.Magnetic));
					QueueX.Attributes.Append(CreateAttribute(dom, "BeatOffset", fw.BeatOffset));
					QueueX.Attributes.Append(CreateAttribute(dom, "BeatMulti", fw.BeatMul));
					QueueX.Attributes.Append(CreateAttribute(dom, "DefaultSpriteOverlay", fw.DefaultSpriteOverlay));
                    QueueX.Attributes.Append(CreateAttribute(dom, "Active", fw.Active));

					QueueX.Attributes.Append(CreateAttribute(dom, "IsFileExplorer", fw.IsFileExplorer));
					QueueX.Attributes.Append(CreateAttribute(dom, "FileExplorerPath", fw.FileExplorerPath));

					

                    // Save presets from non-file explorer windows
                    if (!fw.IsFileExplorer && fw.Type != 6)
					{
						// Reached for windows that are neither file explorers nor type 6, and each
						// preset is written in queue order. A type 6 window that is not a file
						// explorer gets no Presets node at all.
						XmlNode QueueXPlist = dom.CreateElement("Presets");
						foreach (PresetButton p in fw.Presets)
						{						
							XmlNode Preset = dom.CreateElement("Preset");
							Preset.Attributes.Append(CreateAttribute(dom, "Id", p.Id));
							if (p.GetHotKey() != "") Preset.Attributes.Append(CreateAttribute(dom, "HotKey", p.GetHotKey()));
							if (p.HaveComments()) Preset.Attributes.Append(CreateAttribute(dom, "Comments", p.GetComments()));
							// Effects is left out when zero, and for presets of type 4 even when
							// they carry a value.
							if (p.Effects > 0 && p.Type != MIDI) Preset.Attributes.Append(CreateAttribute(dom, "Effects", p.Effects));

							//Only for text and md2 presets
							if ((p.Type % 10) == 2) Preset.Attributes.Append(CreateAttribute(dom, "Overlay", p._DefaultOverlay));
							// The Overlay test above keys on the last decimal digit of the type
							// value, so 2 and 12 both match. AnimSpeed is written only when it
							// differs from 1.
							if (p.AnimSpeed != 1) Preset.Attributes.Append(CreateAttribute(dom, "AnimSpeed", p.AnimSpeed));
							Preset.Attributes.Append(CreateAttribute(dom, "Type", p.Type));



							//Midi section
							if (fw.Type == MIDI)
							{
								// MidiId repeats the button's own Id. The following attributes
								// copy the MIDI mapping's action, mode, deck and target preset,
								// with enum values stored as integers.
								Preset.Attributes.Append(CreateAttribute(dom, "MidiId", p.Id));
								Preset.Attributes.Append(CreateAttribute(dom, "MidiAction", (int)p.MiDi.Action));
								Preset.Attributes.Append(CreateAttribute(dom, "MidiMode", p.MiDi.Mode));
								Preset.Attributes.Append(CreateAttribute(dom, "MidiDeck", p.MiDi.Deck));
								Preset.Attributes.Append(CreateAttribute(dom, "MidiPresetType", p.MiDi.Preset.Type));
								Preset.Attributes.Append(CreateAttribute(dom, "MidiPresetId", p.MiDi.Preset.Id));
                                // MidiPresetQueue stores the target's queue window Title, and only
                                // when the target has a FavWindow.
                                if (p.MiDi.Preset.FavWindow != null)
                                {
                                    Preset.Attributes.Append(CreateAttribute(dom, "MidiPresetQueue", p.MiDi.Preset.FavWindow.Title));
                                }
                                // Black stands for no favorite. Any other color is compared with
                                // FavFilter entries 1 to 5, and the matching index is stored.
                                if (p.GetFavorite() != Color.FromRgb(0, 0, 0))
								{
									for (int i = 1; i <= 5; i++)
									{
										if (p.GetFavorite() == FavFilter[i].Color)
										{
											Preset.Attributes.Append(CreateAttribute(dom, "Favorite", i));
										}
									}
								}
							}

							//Sprites
							if (p.Type == 1)
							{
								// Sprite slots are saved only for presets of type 1. Each non-null
								// slot i yields Sprite, SpriteType and SpriteFx attributes
								// suffixed with i, so slots 0 and 2 filled give Sprite0 and
								// Sprite2 but no Sprite1.
								for (int i = 0; i < p.Sprites.Length; i++)
								{
									if (p.Sprites[i] != null)
									{
										// A failure in one slot is swallowed and the loop moves
										// on. Attributes already appended for that slot stay on
										// the node.
										try
										{
											Preset.Attributes.Append(CreateAttribute(dom, "Sprite" + i.ToString(), p.Sprites[i].FileNamePath));
											Preset.Attributes.Append(CreateAttribute(dom, "SpriteType" + i.ToString(), p.Sprites[i].Type));
											Preset.Attributes.Append(CreateAttribute(dom, "SpriteFx" + i.ToString(), p.Sprites[i].Effects));
										}
										catch (Exception) { }
									}
								}								

                                if (p.ContainsSettingCapture == true)
                                {
                                    // SettingCapture holds one flag for each of exactly five
                                    // slots: 1 when filled, 0 when null, with the trailing comma
                                    // cut off. Slots 1 and 4 filled give 0,1,0,0,1. p.SetCaps must
                                    // hold at least five entries.
                                    String TempPresetSetcap = "";
                                    String TempPresetSetcapValue = "";
									for (int i = 0; i < 5; i++)
									{
										TempPresetSetcap = TempPresetSetcap + ((p.SetCaps[i] == null) ? "0," : "1,");
									}
                                    TempPresetSetcap = TempPresetSetcap.Substring(0, TempPresetSetcap.Length - 1);
                                    Preset.Attributes.Append(CreateAttribute(dom, "SettingCapture", TempPresetSetcap));
                                    

                                    if (p.SetCapEff != null)
									{
										foreach (var item in p.SetCapEff)
										{
											// Each value is formatted with the culture field
											// rather than the thread's current culture; the values
											// are comma-joined and the last comma is removed.
											TempPresetSetcapValue = TempPresetSetcapValue + item.ToString(culture) + ",";
										}
									
                                        TempPresetSetcapValue = TempPresetSetcapValue.Substring(0, TempPresetSetcapValue.Length - 1);
                                        Preset.Attributes.Append(CreateAttribute(dom, "SettingCaptureValues", TempPresetSetcapValue));
									}

								}
							}
                            else if (p.Type == 5)
                            {
                                if (p.ContainsSettingCapture == true)
                                {
                                    // Type 5 presets use the same SettingCapture and
                                    // SettingCaptureValues encoding as type 1, without any sprite
                                    // attributes.
                                    String TempPresetSetcap = "";
                                    String TempPresetSetcapValue = "";
                                    for (int i = 0; i < 5; i++)
                                    {
                                        TempPresetSetcap = TempPresetSetcap + ((p.SetCaps[i] == null) ? "0," : "1,");
                                    }
                                    TempPresetSetcap = TempPresetSetcap.Substring(0, TempPresetSetcap.Length - 1);
                                    Preset.Attributes.Append(CreateAttribute(dom, "SettingCapture", TempPresetSetcap));


                                    if (p.SetCapEff != null)
                                    {
                                        foreach (var item in p.SetCapEff)
                                        {
                                            TempPresetSetcapValue = TempPresetSetcapValue + item.ToString(culture) + ",";
                                        }

                                        TempPresetSetcapValue = TempPresetSetcapValue.Substring(0, TempPresetSetcapValue.Length - 1);
                                        Preset.Attributes.Append(CreateAttribute(dom, "SettingCaptureValues", TempPresetSetcapValue));
                                    }
                                }
                            }

							// Name is appended after every other attribute of the preset.
							XmlAttribute name = dom.CreateAttribute("Name");

							// Type 4 presets store the composite name from
							// GetMIDITargetFavWindowName. Every other type stores its full
							// FileNamePath, whether or not its parent window is a file explorer.
							if (p.Type == MIDI)
							{
								name.Value = GetMIDITargetFavWindowName(p);
							}
							else if (p.PresetParent?.FavWindow?.IsFileExplorer == true)
							{
								name.Value = p.FileNamePath;
							}
							else
							{
								name.Value = p.FileNamePath;
							}
							Preset.Attributes.Append(name);

							QueueXPlist.AppendChild(Preset);
						}


						QueueX.AppendChild(QueueXPlist);
					}
					else if (fw.IsFileExplorer)
					{
						//Save only special presets from File Explorer windows (for now)
						XmlNode QueueXPlist = dom.CreateElement("Presets");						
						// Only presets with a hot key, a comment, a non-default speed, effects, a
						// setting capture or a favorite are written from file explorer windows.
						// Presets with none of these leave no entry.
						foreach (PresetButton p in fw.Presets)
						{
							if (p.GetHotKey() != "" || p.HaveComments() || p.AnimSpeed != 1 || p.Effects>0
							    || p.ContainsSettingCapture == true || p.GetFavorite() != Color.FromRgb(0, 0, 0))
							{
							
								XmlNode Preset = dom.CreateElement("Preset");

								XmlAttribute name = dom.CreateAttribute("Name");
								// Name is the path with the window's folder removed. With folder
								// D:\Presets, D:\Presets\sub\a.milk becomes \sub\a.milk. Replace
								// removes every occurrence of the folder string in the path.
								name.Value = p.FileNamePath.Replace(fw.FileExplorerPath, "");
								Preset.Attributes.Append(name);

                                if (p.GetHotKey() != "") Preset.Attributes.Append(CreateAttribute(dom, "HotKey", p.GetHotKey()));
								if (p.HaveComments()) Preset.Attributes.Append(CreateAttribute(dom, "Comments", p.GetComments()));
								// Unlike the queue branch, Effects here is kept for any type with
								// a positive value. Overlay is written only alongside Effects, and
								// only for MD2 presets.
								if (p.Effects > 0)
								{
									Preset.Attributes.Append(CreateAttribute(dom, "Effects", p.Effects));

									if (p.Type == PresetButton.PresetType.MD2)
										Preset.Attributes.Append(CreateAttribute(dom, "Overlay", p._DefaultOverlay));
								}

								if (p.AnimSpeed != 1) 
									Preset.Attributes.Append(CreateAttribute(dom, "AnimSpeed", p.AnimSpeed));

								if (p.GetFavorite() != Color.FromRgb(0, 0, 0))
								{
									// The loop breaks at the first FavFilter color that matches,
									// so at most one Favorite attribute is added here.
									for (int i = 1; i <= 5; i++)
									{
										if (p.GetFavorite() == FavFilter[i].Color)
										{
											Preset.Attributes.Append(CreateAttribute(dom, "Favorite", i));
											break;
										}
									}
								}
								
								if (p.ContainsSettingCapture == true)
								{
                                    String TempPresetSetcap = "";
                                    String TempPresetSetcapValue = "";
                                    for (int i = 0; i < 5; i++)
                                    {
                                        TempPresetSetcap = TempPresetSetcap + ((p.SetCaps[i] == null) ? "0," : "1,");
                                    }
                                    TempPresetSetcap = TempPresetSetcap.Substring(0, TempPresetSetcap.Length - 1);
                                    Preset.Attributes.Append(CreateAttribute(dom, "SettingCapture", TempPresetSetcap));

                                    if (p.SetCapEff != null)
                                    {
                                        foreach (var item in p.SetCapEff)
                                        {
                                            TempPresetSetcapValue = TempPresetSetcapValue + item.ToString(culture) + ",";
                                        }

                                        TempPresetSetcapValue = TempPresetSetcapValue.Substring(0, TempPresetSetcapValue.Length - 1);
                                        Preset.Attributes.Append(CreateAttribute(dom, "SettingCaptureValues", TempPresetSetcapValue));
                                    }
                                }

								QueueXPlist.AppendChild(Preset);
							}
						}
						
						// A file explorer window with no qualifying presets is saved without a
						// Presets child.
						if (QueueXPlist.HasChildNodes)
							QueueX.AppendChild(QueueXPlist);
					}
					
					Qnode.AppendChild(QueueX);
				}				
			}

			//Create Favorite List (Deprecated). This is for backup compatibility 1.9 and earlier
			XmlNode Favlist = dom.CreateElement("FavoriteList");
			XmlNode HotKeyList = dom.CreateElement("HotKeyList");
			XmlNode CommentsList = dom.CreateElement("CommentsList");
			XmlNode EffectsList = dom.CreateElement("EffectsList");
			XmlNode AnimSpeedList = dom.CreateElement("AnimSpeedList");
			// Flist[i] is the Favorite(i+1) node, so a preset matching FavFilter[3] goes under
			// Favorite3.
			XmlNode[] Flist = new XmlNode[5];
			Flist[0] = dom.CreateElement("Favorite1");
			Flist[1] = dom.CreateElement("Favorite2");
			Flist[2] = dom.CreateElement("Favorite3");
			Flist[3] = dom.CreateElement("Favorite4");
			Flist[4] = dom.CreateElement("Favorite5");
			Favlist.AppendChild(Flist[0]);
			Favlist.AppendChild(Flist[1]);
			Favlist.AppendChild(Flist[2]);
			Favlist.AppendChild(Flist[3]);
			Favlist.AppendChild(Flist[4]);
			Root.AppendChild(Favlist);
			Root.AppendChild(HotKeyList);
			Root.AppendChild(CommentsList);
			Root.AppendChild(EffectsList);
			Root.AppendChild(AnimSpeedList);
			Color black = Color.FromRgb(0, 0, 0);
			// The legacy lists come from the whole preset library rather than from queue windows,
			// and only from entries whose PresetParent is null. Each list entry pairs a value with
			// the full FileNamePath.
			foreach (var val in Presets.Values)
			{
				if (val.PresetParent == null)
				{
					string path = val.FileNamePath;					
					if (val.GetFavorite() != black)
					{
						for (int i = 0; i < 5; i++)
						{
							if (val.GetFavorite() == FavFilter[i + 1].Color)
							{
								XmlNode Preset = dom.CreateElement("Preset");
								Preset.Attributes.Append(CreateAttribute(dom, "Name", path));
								Flist[i].AppendChild(Preset);
								break;
							}
						}
					}
					if (val.GetHotKey() != "")
					{
						XmlNode Preset = dom.CreateElement("HotKey");
						Preset.Attributes.Append(CreateAttribute(dom, "Key", val.GetHotKey()));
						Preset.Attributes.Append(CreateAttribute(dom, "Name", path));
						HotKeyList.AppendChild(Preset);
					}

					// Comments and effects are skipped for slideshow and trash entries. Favorites,
					// hot keys and speeds are listed for every type.
					if (val.Type != PresetButton.PresetType.SLIDESHOW && val.Type != PresetButton.PresetType.TRASH)
					{
						if (val.HaveComments())
						{
							XmlNode Preset = dom.CreateElement("Comments");
							Preset.Attributes.Append(CreateAttribute(dom, "Comments", val.GetComments()));
							Preset.Attributes.Append(CreateAttribute(dom, "Name", path));
							CommentsList.AppendChild(Preset);
						}
						if (val.Effects > 0)
						{
							XmlNode Preset = dom.CreateElement("Effects");
							Preset.Attributes.Append(CreateAttribute(dom, "Effects", val.Effects));
							Preset.Attributes.Append(CreateAttribute(dom, "Name", path));
							EffectsList.AppendChild(Preset);
						}
					}
					if (val.AnimSpeed != 1)
					{
						XmlNode Preset = dom.CreateElement("AnimSpeed");
						Preset.Attributes.Append(CreateAttribute(dom, "Speed", val.AnimSpeed));
						Preset.Attributes.Append(CreateAttribute(dom, "Name", path));
						AnimSpeedList.AppendChild(Preset);
					}
				}
			}
			//Write XML file settings
			if (FileName == "") FileName = DefaultFileName;
			// Each attribute goes on its own indented line.
			XmlWriterSettings settings = new XmlWriterSettings
			{
				NewLineOnAttributes = true,
				Indent = true
			};

			// An auto save writes the tree in a task that Window_Closing waits for; a failure
			// turns AutoSave off and leaves the setup changed.
			if (Background)
			{
				SetupChanged = false;
				Savingtasks.Add(System.Threading.Tasks.Task.Run(() =>
				{
					try { using (XmlWriter writer = XmlWriter.Create(FileName, settings)) dom.Save(writer); }
					catch { AutoSave = false; SetupChanged = true; }
				}));
				return true;
			}
			// On a write failure, AutoSave is turned off, the message is shown, and false is
			// returned before SetupChanged is cleared, so the change flag stays set.
			try
			{
				using (XmlWriter writer = XmlWriter.Create(FileName, settings))
				{
					dom.Save(writer);
					writer.Close();
				}
			}
			catch (Exception e)
			{
				AutoSave = false;
				System.Windows.MessageBox.Show("Error saving XML file:\n" + e.Message + "\n\nPlease be sure you placed your NestDrop folder in location with WRITE permission (ex: avoid 'Program Files' folder).\n\nTo keep your modifications, Right-click on the save button and choose another location.\n\nAuto save will be deactivated", "Error");
				return false;
			}


			//Reset of the update status
			SetupChanged = false;
			return true;

		}

		//WriteTrashReport
		public void WriteTrashReport(String FileName)
		{
			//We do not create a new file to keep the backup
			XmlDocument dom = new XmlDocument();
			// Builds on the existing report when it loads. A missing file leaves the document
			// empty, and a file that throws while loading is replaced by a fresh document, so an
			// unreadable file is overwritten with only the new trash entries.
			try
			{
				if (File.Exists(FileName))
				{
					dom.Load(FileName);
				}
			}
			catch
			{
				dom = new XmlDocument();
			}


			XmlElement RootElement = dom.DocumentElement;
			// An empty document gets the same NestDropSettings root that WriteConfigFile uses.
			if (RootElement == null)
			{
				RootElement = dom.CreateElement("NestDropSettings");
				dom.AppendChild(RootElement);
			}


			// Find or create the <Trashed> node
			XmlNode trashBin = RootElement.SelectSingleNode("Trashed");
			// An existing Trashed node is reused, so each call appends after earlier entries. A
			// path still sitting in a trash window at two calls is listed twice.
			if (trashBin == null)
			{
				trashBin = dom.CreateElement("Trashed");
				RootElement.AppendChild(trashBin);
			}


			// Every window of Trash type contributes each of its presets, with the full path
			// stored as Original.
			foreach (FavoriteWin w in FavoriteWinList)
			{
				if (w.Type == (int)FavoriteWin.WindowType.Trash)
				{
					foreach (PresetButton p in w.Presets)
					{
						XmlNode exPreset = dom.CreateElement("Preset");
						exPreset.Attributes.Append(CreateAttribute(dom, "Original", p.FileNamePath));
						trashBin.AppendChild(exPreset);
					}
				}
			}
			

			//Write XML file settings			
			XmlWriterSettings settings = new XmlWriterSettings
			{
				NewLineOnAttributes = true,
				Indent = true
			};

			// A write failure disables AutoSave and shows the same message as WriteConfigFile. The
			// caller gets no result either way.
			try
			{
				using (XmlWriter writer = XmlWriter.Create(FileName, settings))
				{
					dom.Save(writer);
					writer.Close();
				}
			}
			catch (Exception e)
			{
				AutoSave = false;
				System.Windows.MessageBox.Show("Error saving XML file:\n" + e.Message + "\n\nPlease be sure you placed your NestDrop folder in location with WRITE permission (ex: avoid 'Program Files' folder).\n\nTo keep your modifications, Right-click on the save button and choose another location.\n\nAuto save will be deactivated", "Error");
			}
		}

		/// <summary>
		/// Builds the Name saved for a MIDI button. For a PresetActivate mapping aimed at a
		/// specific button, it returns the window title, an occurrence number and the path. The
		/// number counts buttons with the same path, up to and including the target, in the first
		/// window holding it. For example, window Live with a.milk, b.milk, a.milk, targeting the
		/// second a.milk, gives Live/2/ plus that path. A target found in no window yields its bare
		/// path, a null target yields an empty string, and other mappings yield PresetName.
		/// </summary>
		private string GetMIDITargetFavWindowName(PresetButton MidiBut)
		{
			int count = 0;
			if (MidiBut.MiDi.Action == Midi.Actions.PresetActivate && MidiBut.MiDi.Preset.Type != Midi.MidiPreset.PresetType.SELECTION) {
				PresetButton target = MidiBut.MiDi.Preset.Pt;
				if (target != null) {
					foreach (FavoriteWin f in FavoriteWinList) {
						if (f.Presets.Contains(target)) {
							foreach (PresetButton p in f.Presets) {
								if (p.FileNamePath == target.FileNamePath) count++;
								if (p == target) return f.title + "/" + count.ToString() + "/" + target.FileNamePath;
							}
						}
					}
					return target.FileNamePath;
				}
			}
			else {
				return MidiBut.PresetName;
			}
			return "";
		}

		/// <summary>
		/// Lookups run in this order: the cached PresetDic Id; an exact path inside file explorer
		/// windows when the name has a drive letter; the library by preset name; and last a
		/// dynamically created Spout or NDI sprite. Empty names or missing dictionaries return null
		/// at once.
		/// </summary>
		private PresetButton FindPresetbyName(string FileName, int Type = 1)	//Type is itemType. Type 2 is spout, 
		{			
			//check special naming first
			if (FileName == "" || PresetDic == null || Presets == null) return null;

			// A cached Id that is no longer in Presets falls through to the slower searches
			// instead of failing.
			if (PresetDic.ContainsKey(FileName))
			{
				int Id = PresetDic[FileName];
				if (Presets.ContainsKey(Id))
					return Presets[Id];
			}
			//Search using name only (without extensions - this allows sprite finding too)	
			if (FileName.Length > 1 && FileName[1] == ':')
			{
				// Only file explorer windows are searched, with an exact, case-sensitive path
				// match. The second-character test picks names such as C:\x.milk.
				foreach (FavoriteWin fw in FavoriteWinList)
				{
					if (fw.IsFileExplorer)
					{
						foreach (PresetButton p in fw.Presets)
						{
							if (p.FileNamePath == FileName)
							{
								return p;
							}
						}
					}
				}

			}

			string[] sep = { "===" };
			// Folder, extension and any text after === are dropped, so C:\p\Foo===2.milk is
			// searched as Foo.
			String preset = Path.GetFileNameWithoutExtension(FileName).Split(sep, StringSplitOptions.None)[0];
			foreach (var val in Presets)
			{
				if (val.Value.PresetName == preset)
				{
					// The first library entry whose PresetName matches is returned, and its Id is
					// cached under the full name, so the next lookup of that string hits the
					// dictionary.
					if (PresetDic.ContainsKey(FileName))
						PresetDic[FileName] = val.Key;
					else
						PresetDic.Add(FileName, val.Key);

					return val.Value;
				}
			}

			//We create a sprite dynamically if ProMode level is high and if the sprite is not found
			if (Type % 10 == 2 && Type != NDISPRITE)
			{
				// Sprite types ending in 2, other than NDI, get a Spout sprite only when the name
				// has no extension and ProMode is above 0; otherwise they return null.
				if (Path.GetExtension(FileName) == "" && ProMode > 0)
				{
					//Spout sprite				
					return Presets[CreateNewSpoutSprite(FileName)];
				}
			}
			else if (Type == NDISPRITE && ProMode > 1)
			{
				// For NDISPRITE with ProMode above 1, a source is built whose name is the
				// requested string in UTF-8. The new sprite's Id indexes Presets.
				source_t source;
				source = new source_t();
				source.p_ndi_name = NewTek.NDI.UTF.StringToUtf8(FileName);
				return Presets[CreateNewNdiSprite(FileName, source)];
			}



			//or we skip
			return null;
		}

		/// <summary>
		/// Reads a split name as window title first, occurrence count second to last, and file name
		/// last. A single part goes to the single-name search, and two parts return null.
		/// </summary>
		private PresetButton FindPresetbyName(string[] FileName, int Type = 1)	//Type is itemType. Type 2 is spout, 
		{
			if (FileName.Length == 0) return null;
			// An empty last part returns null before any search.
			if (FileName[FileName.Length-1] == "") return null;
			if (FileName.Length == 1) return FindPresetbyName(FileName[0], Type);


			PresetButton result = null;
			if (FileName.Length >= 3)
			{
				int count = 1;
				// An unparsable count leaves 1, meaning the first match.
				try { count = Convert.ToInt32(FileName[FileName.Length - 2]); } catch { }
				// Each window with the requested title is scanned in order, matching on the full
				// path that GetMIDITargetFavWindowName counts by; with count 2, the second match is returned. With fewer matches than the
				// count, the last match seen is returned, or null when there was none.
				foreach (FavoriteWin f in FavoriteWinList)
				{
					if (f.title == FileName[0])
					{
						foreach (PresetButton p in f.Presets)
						{
							if (p.FileNamePath == FileName[FileName.Length - 1])
							{
								result = p;
								count--;
								if (count == 0)
									return p;
							}
						}
					}
				}
			}
			
			//or we skip
			return result;
		}

		//Find the preset Id mapped to a MIDI hot key
		private int FindPresetIdbyMidiKey(String MidiHotKey)
		{
			// Returns the key of the first library entry, in dictionary enumeration order, whose
			// MIDI hot key equals the string, or -1 when none does.
			foreach (var val in Presets)
			{
				if (val.Value.GetMidiHotKey() == MidiHotKey)
					return val.Key;
			}
			return -1;
		}

		//launch the Spout Sender for audio input
		private void _StartSpoutSender_Tick(object sender, EventArgs e)
		{
			// The timer is stopped first, so each start request fires once. Nothing happens
			// without a default audio device, or when the sender executable is absent from Plugins
			// relative to the current directory.
			_StartSpoutSender.Stop();
			if (DefaultAudioDevice != null && File.Exists(@"Plugins\NestDrop_SpoutSender.exe"))
			{
				//limit time of calls
				if (DateTime.Now.Subtract(LastSpoutSenderStart).TotalSeconds > 4)
				{						
					// Launches are spaced more than four seconds apart. The timestamp is taken
					// before the launch, so a failed attempt also starts that wait.
					string Option = "";
					LastSpoutSenderStart = DateTime.Now;
					
					// check if ASIO
					if (DefaultAudioDevice.IsAsio)
					{
						// Quotes inside device names are escaped with a backslash. An ASIO device
						// on start channel 3 gives --ASIO, the quoted name, then -ch 3. A null
						// name leaves an empty quoted string. Non-ASIO devices with input channels
						// use --line-in; others use --device.
						Option = "--ASIO \"" + DefaultAudioDevice.AsioName?.Replace("\"", "\\\"") + "\" -ch " + DefaultAudioDevice.StartChannelIN;
					}
					else if (DefaultAudioDevice.NumChannelIN > 0)
					{
						Option = "--line-in \"" + DefaultAudioDevice.MmName?.Replace("\"", "\\\"") + "\"";
					}
					else
					{
						Option = "--device \"" + DefaultAudioDevice.MmName?.Replace("\"", "\\\"") + "\"";
					}
					
					try
					{
						//First we check if a previous NestDrop_SpoutSender exist
						//and we set the next instance to the second deck
						Process[] inputProcess = Process.GetProcessesByName(SpoutProgramName);
						// The number of sender processes already running picks the next deck: with
						// one running and NbDecks at 2, Decks[2] gets this device name. Nothing is
						// assigned when NbDecks are already running, or when the index would pass
						// the end of Decks.
						if (inputProcess.Length < NbDecks && inputProcess.Length + 1 < Decks.Length)
						{
							Decks[inputProcess.Length+1].AudioDevice = DefaultAudioDevice.Name;
						}

						// The executable path and working directory come from the running
						// assembly's folder, not the current directory.
						String CurPath = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

						// ErrorDialog has Windows show its own dialog if the program cannot start.
						// Only Win32Exception is caught below.
						Process.Start(new ProcessStartInfo
						{
							//this exists for x64 and x86
							FileName = CurPath + "\\Plugins\\" + SpoutProgramName + ".exe",							
                            WorkingDirectory = CurPath,
							UseShellExecute = true,
							WindowStyle = ProcessWindowStyle.Normal,
							Arguments = Option,
							ErrorDialog = true,
						});
					}
					catch (System.ComponentModel.Win32Exception e2)
					{
                        // Failure details go to the console and a message box, and the tick ends
                        // without retrying.
                        SpoutSenderStartHold = true;
						Console.WriteLine(e2.Message);
						Console.WriteLine(e2.ErrorCode);
						Console.WriteLine(e2.NativeErrorCode);
						Console.WriteLine(e2.StackTrace);
						Console.WriteLine(e2.Source);
						Exception baseException = e2.GetBaseException();

						Console.WriteLine(baseException.Message);
						System.Windows.MessageBox.Show(
							AppName + " is not able to start " + SpoutProgramName + ".exe in Plugins\\" + "\n\n" +
							"Argument: " + Option + "\n\n" +
							"Error msg: " + e2.Message + "\n\n" +
							"Error code: " + e2.ErrorCode + "\n\n" +
							"NativeErrorCode: " + e2.NativeErrorCode + "\n\n" +
							"Source: " + e2.Source + "\n\n" +
							"Exception: " + e2.Message + "\n\n" +
							"Error: " + baseException.Message, "Error", System.Windows.MessageBoxButton.OK);
					}
                    SpoutSenderStartHold = false;
				}
			}
		}

		/// <summary>
		/// Stops Spout, asks the older preview through the registry to quit, and detaches the
		/// per-frame rendering handler. It then kills each process named SpoutPreviewName before
		/// calling StartLivePreview. It blocks the calling thread for 500 ms, plus 500 ms for each
		/// process killed.
		/// </summary>
		public void RestartLivePreview()
		{
			StopSpout();

			//We first stop NestDrop_LivePreview if exist (version 1.7.1 and earlier)
			Microsoft.Win32.RegistryKey PreviewKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\NI\BDN\Deck0");
			// CreateSubKey opens the key under HKEY_CURRENT_USER or creates it, and QuitRequest is
			// set to the DWORD 1 whatever it held before.
			PreviewKey.SetValue("QuitRequest", 1, Microsoft.Win32.RegistryValueKind.DWord);
			PreviewKey.Close();

			//unregister the previous preview engine from playing
			CompositionTarget.Rendering -= CompositionTarget_Rendering;

			//We wait and execute 2nd request
			System.Threading.Thread.Sleep(500);

			//We kill previous process NestDrop_LivePreview if exist (in version 1.8+)
			Process[] PreviewProcess = Process.GetProcessesByName(SpoutPreviewName);
			// A process that throws Win32Exception on Kill is reported, and the loop continues
			// with the next one. StartLivePreview still runs afterwards.
			for (int i = 0; i < PreviewProcess.Length; i++)
			{
				try
				{
					PreviewProcess[i].Kill();

					//We wait least 500 miliseconds to unlock the memory for new process
					System.Threading.Thread.Sleep(500);
				}
				catch (System.ComponentModel.Win32Exception e)
				{
					Console.WriteLine(e.Message);
					Console.WriteLine(e.ErrorCode);
					Console.WriteLine(e.NativeErrorCode);
					Console.WriteLine(e.StackTrace);
					Console.WriteLine(e.Source);
					Exception baseException = e.GetBaseException();

					Console.WriteLine(baseException.Message);
					System.Windows.MessageBox.Show(
						AppName + " is not able to kill " + SpoutPreviewName + " to restart it.\n\n" +
						"Error msg: " + e.Message + "\n\n" +
						"Error code: " + e.ErrorCode + "\n\n" +
						"NativeErrorCode: " + e.NativeErrorCode + "\n\n" +
						"Source: " + e.Source + "\n\n" +
						"Exception: " + e.Message + "\n\n" +
						"Error: " + baseException.Message, "Error", System.Windows.MessageBoxButton.OK);
				}
			}

			//start the preview engine again
			StartLivePreview();


		}



	}
}
