/*
 * Converts each output deck's settings to and from XML. Each setting becomes a child element of a
 * per-deck node, and most carry a single Value attribute. CreateDeckSettings builds that node from
 * Decks[DeckId], and LoadDeckSettings walks the same element names back onto the deck, so element
 * and attribute names must stay identical in both methods. Numbers are written with culture and
 * read back after turning commas into dots. The ProMode checks are mirrored on both sides: values
 * above tier 0 are written and read only when ProMode > 0, and NDI only when ProMode is 2.
 * LoadDeckSettingQueue applies queued type-6 favourites through the settings window.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Xml;

namespace MilkDropUI
{
	/// <summary>
	/// MainWindow
	/// </summary>
	public partial class MainWindow : Window
	{
		/// <summary>
		/// Reads each child of SettingsNode by element name and assigns it to Decks[DeckId].
		/// Unknown names fall through the switch and are ignored. Elements may come in any order,
		/// and a missing element leaves the deck's current value in place.
		/// </summary>
		private void LoadDeckSettings(int DeckId, XmlNode SettingsNode)
		{
			// Raised for the whole load and cleared only after the loop, so every assignment below
			// happens while OnHold is true.
			Decks[DeckId].OnHold = true;

			// Each setting has its own empty catch, so a missing attribute or an unparsable number
			// skips only that one value and the rest still load.
			foreach (XmlNode node in SettingsNode.ChildNodes)
			{
				switch (node.Name)
				{
					case "DeckPanelsIsOpen":
						// Open deck Panels
						// Value: 0 is closed, 1 is open
						try
						{
							// Builds a fresh array rather than editing the deck's array in place,
							// and assigns it only after all entries are filled.
							bool[] PanelsVisible = new bool[Decks[DeckId].Panels.Length];
							string[] PanelsVisibleString = node.Attributes["Value"].Value.Split(',');
							// Needs at least one entry per panel; extra entries are ignored, and a
							// shorter list drops the whole setting. With 3 panels, "1,0,1,1" gives
							// true,false,true.
							if (PanelsVisibleString.Length >= Decks[DeckId].Panels.Length)
							{
								for (int i = 0; i < Decks[DeckId].Panels.Length; ++i)
								{
									// Only the exact text "1" counts as open; anything else,
									// including "true" or " 1", reads as closed.
									PanelsVisible[i] = PanelsVisibleString[i] == "1";
								}
								Decks[DeckId].PanelsVisible = PanelsVisible;
							}
						}
						catch { }
						break;
					// The comma becomes a dot before parsing, so a value stored as "0,75" reads as
					// 0.75, provided culture uses a dot as its decimal separator.
					case "TransitTime":
						// Transit Time
						try { Decks[DeckId].TransitTime = Convert.ToDouble(node.Attributes["Value"].Value.Replace(',', '.'), culture); } catch { }
						break;
					case "FPS":
						// FPS
						try { Decks[DeckId].FPS = Convert.ToDouble(node.Attributes["Value"].Value.Replace(',', '.'), culture); } catch { }
						break;
					case "AnimSpeed":
						// Animation Speed
						try { Decks[DeckId].AnimationSpeed = Convert.ToDouble(node.Attributes["Value"].Value.Replace(',', '.'), culture); } catch { }
						break;
					case "ZoomSpeed":
						// Zoom Speed
						try { Decks[DeckId].ZoomSpeed = Convert.ToDouble(node.Attributes["Value"].Value.Replace(',', '.'), culture); } catch { }
						break;
					case "ZoomExp":
						// Zoom Expo
						try { Decks[DeckId].ZoomExp = Convert.ToDouble(node.Attributes["Value"].Value.Replace(',', '.'), culture); } catch { }
						break;
					case "RotationSpeed":
						// Rotation Speed
						try { Decks[DeckId].RotationSpeed = Convert.ToDouble(node.Attributes["Value"].Value.Replace(',', '.'), culture); } catch { }
						break;
					case "WrapSpeed":
						// Wrap Speed
						try { Decks[DeckId].WrapSpeed = Convert.ToDouble(node.Attributes["Value"].Value.Replace(',', '.'), culture); } catch { }
						break;
					case "HorizonMotion":
						// Horizontal Motion
						try { Decks[DeckId].HorizonMotion = Convert.ToDouble(node.Attributes["Value"].Value.Replace(',', '.'), culture); } catch { }
						break;
					case "VerticalMotion":
						// Vertical Motion
						try { Decks[DeckId].VerticalMotion = Convert.ToDouble(node.Attributes["Value"].Value.Replace(',', '.'), culture); } catch { }
						break;
					case "StretchSpeed":
						// Stretch Speed
						try { Decks[DeckId].StretchSpeed = Convert.ToDouble(node.Attributes["Value"].Value.Replace(',', '.'), culture); } catch { }
						break;
					case "WaveMode":
						// Wave Mode
						try { Decks[DeckId].WaveMode = Convert.ToDouble(node.Attributes["Value"].Value.Replace(',', '.'), culture); } catch { }
						break;
					case "Negative":
						// At ProMode 0 this and the other gated cases are read past without
						// effect, so a file saved at a higher tier loads without error but keeps
						// the deck's current values for them.
						if (ProMode > 0)
						{
							// Negative
							try { Decks[DeckId].Negative = Convert.ToDouble(node.Attributes["Value"].Value.Replace(',', '.'), culture); } catch { }
						}
						break;
					case "R":
						if (ProMode > 0)
						{
							// R
							try { Decks[DeckId].R = Convert.ToDouble(node.Attributes["Value"].Value.Replace(',', '.'), culture); } catch { }
						}
						break;
					case "G":
						if (ProMode > 0)
						{
							// G
							try { Decks[DeckId].G = Convert.ToDouble(node.Attributes["Value"].Value.Replace(',', '.'), culture); } catch { }
						}
						break;
					case "B":
						if (ProMode > 0)
						{
							// B
							try { Decks[DeckId].B = Convert.ToDouble(node.Attributes["Value"].Value.Replace(',', '.'), culture); } catch { }
						}
						break;
					case "Brightness":
						if (ProMode > 0)
						{
							// Brightness
							try { Decks[DeckId].Brightness = Convert.ToDouble(node.Attributes["Value"].Value.Replace(',', '.'), culture); } catch { }
						}
						break;
					case "Contrast":
						if (ProMode > 0)
						{
							// Contrast
							try { Decks[DeckId].Contrast = Convert.ToDouble(node.Attributes["Value"].Value.Replace(',', '.'), culture); } catch { }
						}
						break;
					case "Gamma":
						if (ProMode > 0)
						{
							// Gamma
							try { Decks[DeckId].Gamma = Convert.ToDouble(node.Attributes["Value"].Value.Replace(',', '.'), culture); } catch { }
						}
						break;
					case "Hue":
						if (ProMode > 0)
						{
							// Hue
							try { Decks[DeckId].Hue = Convert.ToDouble(node.Attributes["Value"].Value.Replace(',', '.'), culture); } catch { }
						}
						break;
					case "Saturation":
						if (ProMode > 0)
						{
							// Saturation
							try { Decks[DeckId].Saturation = Convert.ToDouble(node.Attributes["Value"].Value.Replace(',', '.'), culture); } catch { }
						}
						break;
					case "LumaKey":
						if (ProMode > 0)
						{
							// Min and Max are separate tries, so a LumaKey element with only one
							// of them still sets that one.
							try { Decks[DeckId].LumaKeyMin = Convert.ToDouble(node.Attributes["Min"].Value.Replace(',', '.'), culture); } catch { }
						}
						if (ProMode > 0)
						{
							try { Decks[DeckId].LumaKeyMax = Convert.ToDouble(node.Attributes["Max"].Value.Replace(',', '.'), culture); } catch { }
						}
						break;
					case "ChromaKey":
						try
						{
							// The colour is parsed even at ProMode 0, but it is applied only in
							// the paid tiers.
							uint ChromaKeyColor = Convert.ToUInt32(node.Attributes["Color"].Value);
							if (ProMode > 0)
							{
								// Bits 16–23 become red, 8–15 green and 0–7 blue, and alpha is
								// forced to 255. The saved value is a full ARGB number, so
								// 4281558681 (0xFF336699) gives R 0x33, G 0x66, B 0x99, and any
								// stored alpha is dropped.
								Decks[DeckId].ChromaKeyColor = System.Drawing.Color.FromArgb(255, (byte)(ChromaKeyColor >> 16), (byte)(ChromaKeyColor >> 8), (byte)(ChromaKeyColor));
							}
						}
						catch { }
						if (ProMode > 0)
						{
							try { Decks[DeckId].ChromaKeyMin = Convert.ToDouble(node.Attributes["Min"].Value.Replace(',', '.'), culture); } catch { }
						}
						if (ProMode > 0)
						{
							try { Decks[DeckId].ChromaKeyMax = Convert.ToDouble(node.Attributes["Max"].Value.Replace(',', '.'), culture); } catch { }
						}
						break;
					case "Alpha":
						if (ProMode > 0)
						{
							// Alpha
							try { Decks[DeckId].Alpha = Convert.ToDouble(node.Attributes["Value"].Value.Replace(',', '.'), culture); } catch { }
						}
						break;
					case "Mirror":
						if (ProMode > 0)
						{
							// Mirror
							try { Decks[DeckId].Mirror = Convert.ToDouble(node.Attributes["Value"].Value.Replace(',', '.'), culture); } catch { }
						}
						break;
					case "Custom1":
						if (ProMode > 0)
						{
							// Custom1
							try { Decks[DeckId].Custom1 = Convert.ToDouble(node.Attributes["Value"].Value.Replace(',', '.'), culture); } catch { }
						}
						break;
					case "Custom2":
						if (ProMode > 0)
						{
							// Custom2
							try { Decks[DeckId].Custom2 = Convert.ToDouble(node.Attributes["Value"].Value.Replace(',', '.'), culture); } catch { }
						}
						break;
					case "Custom3":
						if (ProMode > 0)
						{
							// Custom3
							try { Decks[DeckId].Custom3 = Convert.ToDouble(node.Attributes["Value"].Value.Replace(',', '.'), culture); } catch { }
						}
						break;
					case "OverlaySprites":
						// OverlaySprites
						if (ProMode > 0)
						{
							// Convert.ToBoolean reads "True" or "False" as written by
							// bool.ToString. The comma replacement has no effect on those strings.
							try { Decks[DeckId].OverlaySprites = Convert.ToBoolean(node.Attributes["Value"].Value.Replace(',', '.'), culture); } catch { }
						}
						break;
					case "Strobe":
						if (ProMode > 0)
						{
							// The strobe has its own hold flag, raised before its fields change
							// and cleared at the end of this case. This happens only in the paid
							// tiers, because the case is skipped at ProMode 0.
							Decks[DeckId].Strobe.OnHold = true;
							// Strobe Effect
							try { Decks[DeckId].Strobe.Effect = (Nest.cStrobe.Effects)Convert.ToInt32(node.Attributes["Effect"].Value); } catch { }
							try
							{
								uint StrobeColor = Convert.ToUInt32(node.Attributes["Color"].Value);
								Decks[DeckId].Strobe.StrobeColor = System.Drawing.Color.FromArgb(255, (byte)(StrobeColor >> 16), (byte)(StrobeColor >> 8), (byte)(StrobeColor));
							}
							catch { }
							try { Decks[DeckId].Strobe.EffectSpanMin = Convert.ToDouble(node.Attributes["EffectSpanMin"].Value.Replace(',', '.'), culture); } catch { }
							try { Decks[DeckId].Strobe.EffectSpanMax = Convert.ToDouble(node.Attributes["EffectSpanMax"].Value.Replace(',', '.'), culture); } catch { }
							// Effect and Trigger are stored as the integer values of their enums.
							// Reordering those enums would change what existing files load as.
							try { Decks[DeckId].Strobe.TriggerSource = (Nest.cStrobe.TriggerSources)Convert.ToInt32(node.Attributes["Trigger"].Value); } catch { }
							try { Decks[DeckId].Strobe.Speed = Convert.ToDouble(node.Attributes["Speed"].Value.Replace(',', '.'), culture); } catch { }
							// The attribute names PulseWidth and Waveform differ from the property
							// names DutyCycle and Ramp; they must match the names used in
							// CreateDeckSettings.
							try { Decks[DeckId].Strobe.DutyCycle = Convert.ToDouble(node.Attributes["PulseWidth"].Value.Replace(',', '.'), culture); } catch { }
							try { Decks[DeckId].Strobe.Ramp = Convert.ToDouble(node.Attributes["Waveform"].Value.Replace(',', '.'), culture); } catch { }
							Decks[DeckId].Strobe.OnHold = false;
						};
						break;
					case "Audio":
						// Audio Settings
						try { Decks[DeckId].Channel = Convert.ToDouble(node.Attributes["Channel"].Value.Replace(',', '.'), culture); } catch { }
						try { Decks[DeckId].Bass = Convert.ToDouble(node.Attributes["Bass"].Value.Replace(',', '.'), culture); } catch { }
						try { Decks[DeckId].Mid = Convert.ToDouble(node.Attributes["Mid"].Value.Replace(',', '.'), culture); } catch { }
						try { Decks[DeckId].Treble = Convert.ToDouble(node.Attributes["Treble"].Value.Replace(',', '.'), culture); } catch { }
						break;
					case "Spout":
						// Spout Resolution
						try { Decks[DeckId].SpoutWidth = Convert.ToInt32(node.Attributes["Width"].Value); } catch { }
						try { Decks[DeckId].SpoutHeight = Convert.ToInt32(node.Attributes["Height"].Value); } catch { }
						break;
					case "VideoDeck":
						// Deck Settings
						try { Decks[DeckId].PreviewDiv = Convert.ToInt32(node.Attributes["Preview"].Value); } catch { }
						try { Decks[DeckId].TopMost = Convert.ToBoolean(node.Attributes["TopMost"].Value); } catch { }
						break;
					case "OutputMonitor":
						if (ProMode > 0)
						{
							// Projector Settings
							try { Decks[DeckId].ProjId = Convert.ToInt32(node.Attributes["Value"].Value); } catch { }
						}
						break;
					case "NDI":
						// NDI is read only at ProMode 2, the one tier that writes it.
						if (ProMode == 2)
						{
							// NDI
							try { Decks[DeckId].NDI_Enable = Convert.ToBoolean(node.Attributes["Value"].Value); } catch { }
						}
						break;
				}
			}

			// The deck's hold is cleared before the two TopMost calls, and they run whether or not
			// a VideoDeck element was present.
			Decks[DeckId].OnHold = false;
			SetDeckTopMost(DeckId);
			SetOutputTopMost(DeckId);
		}

		/// <summary>
		/// For each favourite of type 6, makes sure the settings window exists, then passes the
		/// favourite's deck to AddDeckSettings. The window is opened through the settings button
		/// handler with null sender and arguments.
		/// </summary>
		private void LoadDeckSettingQueue()
		{
			// Records whether this method opened the window, so it hides only a window it opened
			// itself and leaves one the user already had open.
			bool BringUpSettingWindow = false;

			foreach (FavoriteWin fav in FavoriteWinList)
			{
				// Favourites of other types are skipped.
				if (fav.Type == 6)
				{
					// Opening is tried only while the window is still null, so at most one open is
					// attempted per type-6 favourite.
					if (SettingWindow == null)
					{
						BringUpSettingWindow = true;
						// open setting window
						btnSettings_Click(null, null);
					}

					// If opening fails, the method returns at once. Favourites already applied
					// stay applied, the later ones are not, and the hide step below is skipped.
					if (SettingWindow == null)
					{
						// can't open setting window
						return;
					}

					// GetDeck is asked for the deck first, and the same id is then given back to
					// AddDeckSettings on that favourite.
					int DeckId = fav.GetDeck();
					fav.AddDeckSettings(DeckId);
				}
			}
			// The window is hidden rather than closed, so SettingWindow still holds the instance
			// afterwards.
			if (BringUpSettingWindow && SettingWindow != null)
			{
				// close setting window
				SettingWindow.Visibility = Visibility.Hidden;
			}
		}

		/// <summary>
		/// Returns a detached element named after the deck, for example "Settings_Deck2", which the
		/// caller must append to xmlDoc. Its children are the same names LoadDeckSettings switches
		/// on.
		/// </summary>
		private XmlNode CreateDeckSettings(int DeckId, XmlDocument xmlDoc)
		{
			XmlNode node = xmlDoc.CreateElement("Settings_Deck" + DeckId.ToString());

			// Deck Panels IsOpen
			string PanelsIsOpenString = "";
			bool[] PanelsIsOpen = Decks[DeckId].PanelsVisible;
			// Needs at least one panel: with none the string stays empty and the Substring below
			// throws ArgumentOutOfRangeException. PanelsVisible must be at least as long as
			// Panels.
			for (int i = 0; i < Decks[DeckId].Panels.Length; ++i)
			{
				PanelsIsOpenString += PanelsIsOpen[i] ? "1," : "0,";
			}
			// Drops the trailing comma, so three panels open, closed, open become "1,0,1".
			PanelsIsOpenString = PanelsIsOpenString.Substring(0, PanelsIsOpenString.Length - 1);
			node.AppendChild(NewNode(xmlDoc, "DeckPanelsIsOpen", PanelsIsOpenString));

			// Transit Time
			node.AppendChild(NewNode(xmlDoc, "TransitTime", Decks[DeckId].TransitTime.ToString(culture)));

			// FPS
			node.AppendChild(NewNode(xmlDoc, "FPS", Decks[DeckId].FPS.ToString(culture)));

			// Animation Speed
			node.AppendChild(NewNode(xmlDoc, "AnimSpeed", Decks[DeckId].AnimationSpeed.ToString(culture)));

			// Zoom Speed
			node.AppendChild(NewNode(xmlDoc, "ZoomSpeed", Decks[DeckId].ZoomSpeed.ToString(culture)));

			// Zoom Expo
			node.AppendChild(NewNode(xmlDoc, "ZoomExp", Decks[DeckId].ZoomExp.ToString(culture)));

			// Rotation Speed
			node.AppendChild(NewNode(xmlDoc, "RotationSpeed", Decks[DeckId].RotationSpeed.ToString(culture)));

			// Wrap Speed
			node.AppendChild(NewNode(xmlDoc, "WrapSpeed", Decks[DeckId].WrapSpeed.ToString(culture)));

			// Horizon Motion
			node.AppendChild(NewNode(xmlDoc, "HorizonMotion", Decks[DeckId].HorizonMotion.ToString(culture)));

			// Vertical Motion
			node.AppendChild(NewNode(xmlDoc, "VerticalMotion", Decks[DeckId].VerticalMotion.ToString(culture)));

			// Stretch Speed
			node.AppendChild(NewNode(xmlDoc, "StretchSpeed", Decks[DeckId].StretchSpeed.ToString(culture)));

			// Wave Mode
			node.AppendChild(NewNode(xmlDoc, "WaveMode", Decks[DeckId].WaveMode.ToString(culture)));

			// The whole block is written only in the paid tiers, so a file saved at ProMode 0 has
			// none of these elements.
			if (ProMode > 0)
			{
				// Negative
				node.AppendChild(NewNode(xmlDoc, "Negative", Decks[DeckId].Negative.ToString(culture)));
				// R
				node.AppendChild(NewNode(xmlDoc, "R", Decks[DeckId].R.ToString(culture)));
				// G
				node.AppendChild(NewNode(xmlDoc, "G", Decks[DeckId].G.ToString(culture)));
				// B
				node.AppendChild(NewNode(xmlDoc, "B", Decks[DeckId].B.ToString(culture)));
				// Brightness
				node.AppendChild(NewNode(xmlDoc, "Brightness", Decks[DeckId].Brightness.ToString(culture)));
				// Contrast
				node.AppendChild(NewNode(xmlDoc, "Contrast", Decks[DeckId].Contrast.ToString(culture)));
				// Gamma
				node.AppendChild(NewNode(xmlDoc, "Gamma", Decks[DeckId].Gamma.ToString(culture)));
				// Hue
				node.AppendChild(NewNode(xmlDoc, "Hue", Decks[DeckId].Hue.ToString(culture)));
				// Saturation
				node.AppendChild(NewNode(xmlDoc, "Saturation", Decks[DeckId].Saturation.ToString(culture)));
				// Luma Key
				XmlNode lumark = xmlDoc.CreateElement("LumaKey");
				lumark.Attributes.Append(CreateAttribute(xmlDoc, "Min", Decks[DeckId].LumaKeyMin));
				lumark.Attributes.Append(CreateAttribute(xmlDoc, "Max", Decks[DeckId].LumaKeyMax));
				node.AppendChild(lumark);
				// Chroma Key
				XmlNode chromark = xmlDoc.CreateElement("ChromaKey");
				// ToArgb is cast to uint so the value is never negative and Convert.ToUInt32 can
				// read it back. An opaque colour keeps FF in its top byte, and the loader drops
				// that alpha.
				chromark.Attributes.Append(CreateAttribute(xmlDoc, "Color", (uint)Decks[DeckId].ChromaKeyColor.ToArgb()));
				chromark.Attributes.Append(CreateAttribute(xmlDoc, "Min", Decks[DeckId].ChromaKeyMin));
				chromark.Attributes.Append(CreateAttribute(xmlDoc, "Max", Decks[DeckId].ChromaKeyMax));
				node.AppendChild(chromark);
				// Alpha
				node.AppendChild(NewNode(xmlDoc, "Alpha", Decks[DeckId].Alpha.ToString(culture)));
				// Mirror
				node.AppendChild(NewNode(xmlDoc, "Mirror", Decks[DeckId].Mirror.ToString(culture)));
				// Custom1
				node.AppendChild(NewNode(xmlDoc, "Custom1", Decks[DeckId].Custom1.ToString(culture)));
				// Custom2
				node.AppendChild(NewNode(xmlDoc, "Custom2", Decks[DeckId].Custom2.ToString(culture)));
				// Custom3
				node.AppendChild(NewNode(xmlDoc, "Custom3", Decks[DeckId].Custom3.ToString(culture)));
				// OverlaySprites 
				node.AppendChild(NewNode(xmlDoc, "OverlaySprites", Decks[DeckId].OverlaySprites.ToString(culture)));
				// Strobe
				XmlNode stroberoot = xmlDoc.CreateElement("Strobe");
				stroberoot.Attributes.Append(CreateAttribute(xmlDoc, "Effect", (int)Decks[DeckId].Strobe.Effect));
				stroberoot.Attributes.Append(CreateAttribute(xmlDoc, "Color", (uint)Decks[DeckId].Strobe.StrobeColor.ToArgb()));
				stroberoot.Attributes.Append(CreateAttribute(xmlDoc, "EffectSpanMin", Decks[DeckId].Strobe.EffectSpanMin));
				stroberoot.Attributes.Append(CreateAttribute(xmlDoc, "EffectSpanMax", Decks[DeckId].Strobe.EffectSpanMax));
				stroberoot.Attributes.Append(CreateAttribute(xmlDoc, "Trigger", (int)Decks[DeckId].Strobe.TriggerSource));
				stroberoot.Attributes.Append(CreateAttribute(xmlDoc, "Speed", Decks[DeckId].Strobe.Speed));
				// The attribute names here differ from the property names and must match the ones
				// LoadDeckSettings reads.
				stroberoot.Attributes.Append(CreateAttribute(xmlDoc, "PulseWidth", Decks[DeckId].Strobe.DutyCycle));
				stroberoot.Attributes.Append(CreateAttribute(xmlDoc, "Waveform", Decks[DeckId].Strobe.Ramp));
				node.AppendChild(stroberoot);
			}

			// Audio Settings
			XmlNode audioroot = xmlDoc.CreateElement("Audio");
			audioroot.Attributes.Append(CreateAttribute(xmlDoc, "Channel", Decks[DeckId].Channel));
			audioroot.Attributes.Append(CreateAttribute(xmlDoc, "Bass", Decks[DeckId].Bass));
			audioroot.Attributes.Append(CreateAttribute(xmlDoc, "Mid", Decks[DeckId].Mid));
			audioroot.Attributes.Append(CreateAttribute(xmlDoc, "Treble", Decks[DeckId].Treble));
			node.AppendChild(audioroot);


			// Spout Resolution
			XmlNode spout = xmlDoc.CreateElement("Spout");
			spout.Attributes.Append(CreateAttribute(xmlDoc, "Width", Decks[DeckId].SpoutWidth));
			spout.Attributes.Append(CreateAttribute(xmlDoc, "Height", Decks[DeckId].SpoutHeight));
			node.AppendChild(spout);

			// Deck Settings
			XmlNode videodeck = xmlDoc.CreateElement("VideoDeck");
			videodeck.Attributes.Append(CreateAttribute(xmlDoc, "Preview", Decks[DeckId].PreviewDiv));
			videodeck.Attributes.Append(CreateAttribute(xmlDoc, "TopMost", Decks[DeckId].TopMost));
			node.AppendChild(videodeck);

			// A negative ProjId is saved as "0", so it loads back as 0, not as the negative value.
			if (ProMode > 0)
			{
				// Projector Settings
				node.AppendChild(NewNode(xmlDoc, "OutputMonitor", Decks[DeckId].ProjId < 0 ? "0" : Decks[DeckId].ProjId.ToString(culture)));
			}
			// Only ProMode 2 writes NDI, matching the check on load.
			if (ProMode == 2)
			{
				// NDI
				node.AppendChild(NewNode(xmlDoc, "NDI", Decks[DeckId].NDI_Enable.ToString(culture)));
			}


			return node;
		}

		/// <summary>
		/// Produces the Name element with a single Value attribute, the shape LoadDeckSettings
		/// reads through Attributes["Value"].
		/// </summary>
		private XmlNode NewNode(XmlDocument xmlDoc, string Name, string Value)
		{
			XmlElement node = xmlDoc.CreateElement(Name);
			node.Attributes.Append(CreateAttribute(xmlDoc, "Value", Value));
			return node;
		}

		/// <summary>
		/// The typed overloads below all format with culture and end here.
		/// </summary>
		private XmlAttribute CreateAttribute(XmlDocument xmlDoc, string name, string Value)
		{
			XmlAttribute attr = xmlDoc.CreateAttribute(name);
			attr.Value = Value;
			return attr;
		}
		private XmlAttribute CreateAttribute(XmlDocument xmlDoc, string name, bool Value)
		{
			return CreateAttribute(xmlDoc, name, Value.ToString(culture));
		}
		private XmlAttribute CreateAttribute(XmlDocument xmlDoc, string name, int Value)
		{
			return CreateAttribute(xmlDoc, name, Value.ToString(culture));
		}
		/// <summary>
		/// The uint colour values also come here, because uint converts implicitly to double but
		/// not to int. A value such as 4281558681 prints with no fraction or separators, so
		/// Convert.ToUInt32 can read it back.
		/// </summary>
		private XmlAttribute CreateAttribute(XmlDocument xmlDoc, string name, double Value)
		{
			return CreateAttribute(xmlDoc, name, Value.ToString(culture));
		}
	}
}
