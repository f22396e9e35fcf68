/*
 * Holds one deck's strobe settings and passes them to the renderer as DWORD values under a
 * per-deck key in the current user's registry. Each property setter follows the same steps. It
 * stores the value and mirrors it onto the deck's combo box, slider or range slider. It recomputes
 * the on and off times where timing is involved, writes the registry unless OnHold is set, and
 * sends the value over OSC when it changed. Timing keys and effect keys go out through separate
 * writers. The trigger source key also acts as the on switch: it holds -1 while the strobe is
 * stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Nest
{
	public class cStrobe
	{
		/// <summary>
		/// Re-entry guard, set while this object writes into a deck UI control. Any call back into
		/// the setters during that write returns early instead of echoing the value again. Ramp,
		/// TriggerSource and Effect still store the value before they check the guard; the other
		/// setters drop it entirely.
		/// </summary>
		private bool _SlidersOnHold = false;

		private DeckInfo.cDeckInfo _Deck;
		public DeckInfo.cDeckInfo Deck
		{
			get { return _Deck; }
		}

		private int _DeckId;
		public int DeckId
		{
			get { return _DeckId; }
		}

		/// <summary>
		/// While true, setters skip their registry writes. Changing it from true to false flushes
		/// every value at once through SendExternalValue, before the flag itself changes.
		/// </summary>
		private bool _OnHold = false;
		public bool OnHold
		{
			get 
			{ 
				return _OnHold;
			}
			set 
			{
				if (_OnHold == true && value == false)
					SendExternalValue();
				_OnHold = value;
			}
		}

		private double _Ramp = 0d;
		public double Ramp
		{
			get { return _Ramp; }
			set 
			{
				// Compared before storing so that OSC only carries real changes; the UI and
				// registry are still refreshed on every set.
				var RampChange = (_Ramp != value);
				_Ramp = value;
				if (_SlidersOnHold) return;
				var Effect = DeckInfo.cDeckInfo.Effects.cStrobeRamp;
				if (this._Deck.ComboBoxs.ContainsKey(Effect))
				{
					this._SlidersOnHold = true;
					// Ramp is a double but is used as an index into RampList and the combo box, so
					// 1.7 truncates to 1, which is Sawtooth.
					this._Deck.ComboBoxs[Effect].SelectedIndex = (int)_Ramp;
					this._SlidersOnHold = false;
				}
				if (!_OnHold) SendStrobeEffect();
				if (RampChange == true) _Deck.OscSendValue(Effect, (int)value);
			}
		}

		/// <summary>
		/// EffectSpanMin and EffectSpanMax are fractions of the current effect's range, not effect
		/// values; SendStrobeEffect maps them through _EffectRangeMin and _EffectRangeMax.
		/// </summary>
		private double _EffectSpanMin = 0d;
		public double EffectSpanMin
		{
			get { return _EffectSpanMin; }
			set 
			{
				if (_SlidersOnHold == true) return;
				var Effect = DeckInfo.cDeckInfo.Effects.cStrobeEffectSpanMin;
				var EffectSpanMinChange = (_EffectSpanMin != value);
				_EffectSpanMin = value;
				if (this._Deck.RangeSliders.ContainsKey(Effect))
				{
					this._SlidersOnHold = true;
					this._Deck.RangeSliders[Effect].RangeMin = value;
					this._SlidersOnHold = false;
				}
				if (!_OnHold) SendStrobeEffect();
				if (EffectSpanMinChange == true) _Deck.OscSendValue(Effect, value);
			}
		}

		private double _EffectSpanMax = 1d;
		public double EffectSpanMax
		{
			get { return _EffectSpanMax; }
			set 
			{ 
				if (_SlidersOnHold == true) return;
				var EffectSpanMaxChange = (_EffectSpanMax != value);
				_EffectSpanMax = value;
				var Effect = DeckInfo.cDeckInfo.Effects.cStrobeEffectSpanMax;
				if (this._Deck.RangeSliders.ContainsKey(Effect))
				{
					this._SlidersOnHold = true;
					this._Deck.RangeSliders[Effect].RangeMax = value;
					this._SlidersOnHold = false;
				}
				if (!_OnHold) SendStrobeEffect();
				if(EffectSpanMaxChange == true) _Deck.OscSendValue(Effect, value);
			}
		}

		private double _DutyCycle = 0.5d;
		public double DutyCycle
		{
			get { return _DutyCycle; }
			set 
			{
				if (_SlidersOnHold == true) return;
				var DutyCycleChange = (_DutyCycle != value);
				_DutyCycle = value;
				var Effect = DeckInfo.cDeckInfo.Effects.cStrobeDutyCycle;
				if (this._Deck.Sliders.ContainsKey(Effect))
				{
					this._SlidersOnHold = true;
					this._Deck.Sliders[Effect].Value = value;
					this._SlidersOnHold = false;
				}
				// Duty cycle affects timing, not effect values, so the on and off times are
				// recomputed and sent through SendStrobeTime.
				SetNewTime();
				if (!_OnHold) SendStrobeTime();
				if (DutyCycleChange == true) _Deck.OscSendValue(Effect, value);
			}
		}

		public double[] StrobeEffects
		{
			get 
			{
				// The packed order is fixed, and the setter reads it back in the same order:
				// effect, RGB color, speed, span min, span max, duty cycle, ramp, trigger source.
				var Values = new double[8];
				int p = 0;
				Values[p++] = (int)_Effect;
				// Alpha is masked off, leaving 0xRRGGBB; the default white packs as 16777215.
				Values[p++] = _StrobeColor.ToArgb() & 0xFFFFFF;
				Values[p++] = _Speed;
				Values[p++] = _EffectSpanMin;
				Values[p++] = _EffectSpanMax;
				Values[p++] = _DutyCycle;
				Values[p++] = _Ramp;
				Values[p++] = (int)_TriggerSource;
				return Values;
			}
			set 
			{
				// Arrays of any other length are ignored without error.
				if(value.Length != 8) return;
				// The hold suppresses the per-property registry writes, but the UI and OSC updates
				// in each setter still run. Releasing the hold at the end writes the complete
				// state once.
				OnHold = true;
				int p = 0;
				this.Effect = (Effects)(int)value[p++];
				// Alpha is forced to 255 on restore, which matches the masked value the getter
				// produced.
				var color = (uint)value[p++];
				this.StrobeColor = System.Drawing.Color.FromArgb(255, (byte)(color >> 16), (byte)(color >> 8), (byte)color);
				this.Speed = value[p++];
				this.EffectSpanMin = value[p++];
				this.EffectSpanMax = value[p++];
				this.DutyCycle = value[p++];
				this.Ramp = value[p++];
				this.TriggerSource = (TriggerSources)(int)value[p++];
				// Recomputes the times from the final combination of speed, duty cycle and trigger
				// source before the flush.
				SetNewTime();
				OnHold = false;
			}
		}

		private System.Drawing.Color _StrobeColor = System.Drawing.Color.FromArgb(255, 255, 255, 255);
		public System.Drawing.Color StrobeColor
		{
			get { return _StrobeColor; }
			set 
			{
				var StrobeColorChange = (_StrobeColor != value);
				_StrobeColor = value;
				// The WPF brush needs a System.Windows.Media color, so the channels are copied
				// across from the System.Drawing color.
				if (this._Deck.lbStrobeColorPicker != null) this._Deck.lbStrobeColorPicker.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(_StrobeColor.A, _StrobeColor.R, _StrobeColor.G, _StrobeColor.B));
				if(!_OnHold) SendStrobeEffect();
				var Effect = DeckInfo.cDeckInfo.Effects.cStrobeColor;
				// OSC receives the color as a #RRGGBB string without alpha; pure red becomes
				// #FF0000.
				if(StrobeColorChange == true) _Deck.OscSendValue(Effect, ToHex(value));
			}
		}

		private static string ToHex(System.Drawing.Color c)
		{
			return string.Format("#{0:X2}{1:X2}{2:X2}", c.R, c.G, c.B);
		}

		/// <summary>
		/// StartStrobe writes this index to the registry as the enable signal.
		/// </summary>
		private TriggerSources _TriggerSource = TriggerSources.Volume_Peak;
		public TriggerSources TriggerSource
		{
			get { return _TriggerSource; }
			set 
			{ 
				var TriggerSourceChange = (_TriggerSource != value);
				_TriggerSource = value;
				if (_SlidersOnHold) return;
				var Effect = DeckInfo.cDeckInfo.Effects.cTriggerSource;
				if (this._Deck.ComboBoxs.ContainsKey(Effect))
				{
					this._SlidersOnHold = true;
					this._Deck.ComboBoxs[Effect].SelectedIndex = (int)value; 
					this._SlidersOnHold = false;
				}
				SetNewTime();
				if (!_OnHold) SendStrobeTime();
				if (TriggerSourceChange == true) _Deck.OscSendValue(Effect, (int)value);
			}
		}

		/// <summary>
		/// Member order matters. The integer value is the combo box index, the OSC value and the
		/// registry StrobeEffect value, and it lines up with the 28 entries of EffectList and
		/// EffectListAb.
		/// </summary>
		public enum Effects
		{
			Animation_Speed,
			Zoom_Speed,
			Rotation_Speed,
			Wrap_Speed,
			Horizon_Motion,
			Vertical_Motion,
			Random_Motion,
			Stretch_Speed,
			Wave_Mode,
			Color,
			Negative,
			Brightness,
			Contrast,
			Gamma,
			Hue,
			Saturation,
			LumaKey_Min,
			LumaKey_Max,
			Red,
			Green,
			Blue,
			Alpha,
			ChromaKey_Sim,
			ChromaKey_Smooth,
			Mirror,
			Custom1,
			Custom2,
			Custom3
		}

		public List<string> EffectList = new List<string>()
		{
			"Animation Speed",
			"Zoom Speed",
			"Rotation Speed",
			"Wrap Speed",
			"Horizon Motion",
			"Vertical Motion",
			"Random Motion",
			"Stretch Speed",
			"Wave Mode",
			"Solid Color",
			"Negative",
			"Brightness",
			"Contrast",
			"Gamma",
			"Hue", 
			"Saturation",
			"LumaKey Min",
			"LumaKey Max",
			"Red",
			"Green",
			"Blue",
			"Alpha",
			"ChromaKey Sim",
			"ChromaKey Smooth",
			"Mirror",
			"Custom 1",
			"Custom 2",
			"Custom 3"
		};

		public List<string> EffectListAb = new List<string>()
		{
			"Anim",
			"Zoom",
			"Rota",
			"Wrap",
			"Horz",
			"Vert",
			"Rand",
			"Stre",
			"Wave",
			"Col",
			"Neg",
			"Brig",
			"Cont",
			"Gamm",
			"Hue", 
			"Satu",
			"LuMi",
			"LuMa",
			"Red",
			"Green",
			"Blue",
			"Alpha",
			"CK Si",
			"CK Sm",
			"Mirror",
			"Cust1",
			"Cust2",
			"Cust3"
		};

		/// <summary>
		/// Values index TriggerList and TriggerListAb and are written as StrobeTriggerSource. While
		/// the strobe is stopped, -1 is written instead, which is outside this enum.
		/// </summary>
		public enum TriggerSources
		{
			Time,
			BPM,
			Volume_Peak,
			Bass_Peak,
			Mid_Peak,
			Treble_Peak
		}

		public List<string> TriggerList = new List<string>()
		{
			"Time (per second)",
			"BPM",
			"Volume Peak",
			"Bass Peak",
			"Mid Peak",
			"Treble Peak"
		};

		public List<string> TriggerListAb = new List<string>()
		{
			"Time",
			"BPM",
			"Vol",
			"Bass",
			"Mid",
			"Treb"
		};

		/// <summary>
		/// Indexed by the integer part of Ramp.
		/// </summary>
		public List<string> RampList = new List<string>()
		{
			"Square",
			"Sawtooth",
			"Sine",
		};

		private Effects _Effect = Effects.Color;
		public Effects Effect
		{
			get { return _Effect; }
			set 
			{
				var EffectChange = (_Effect != value);
				_Effect = value; 
				if (_SlidersOnHold) return;
				var Effect = DeckInfo.cDeckInfo.Effects.cStrobeEffect;
				if (this._Deck.ComboBoxs.ContainsKey(Effect))
				{
					this._SlidersOnHold = true;
					this._Deck.ComboBoxs[Effect].SelectedIndex = (int)value; 
					this._SlidersOnHold = false;
				}
				// The effect's value range must be set before SendStrobeEffect scales the span
				// into it.
				SetEffectLimits();
				if (!_OnHold) SendStrobeEffect();
				if (EffectChange == true) _Deck.OscSendValue(Effect, (int)value);
			}
		}

		/// <summary>
		/// BPM changes are not mirrored to the UI or OSC; only the timing is recomputed and
		/// written.
		/// </summary>
		double _Bpm = 128d;
		public double Bpm
		{
			get { return _Bpm; }
			set
			{
				_Bpm = value;
				SetNewTime();
				if (!_OnHold) SendStrobeTime();
			}
		}

		private double _Speed = 4d;
		public double Speed
		{
			get { return _Speed; }
			set 
			{
				// Values below 0.01 snap to 0.001, so the stored speed stays positive and the
				// divisions in SetNewTime have a nonzero divisor.
				if (value < 0.01) value = 0.001;
				if (_SlidersOnHold == true) return;
				var SpeedChange = (_Speed != value);
				_Speed = value;
				var Effect = DeckInfo.cDeckInfo.Effects.cStrobeSpeed;
				if (this._Deck.Sliders.ContainsKey(Effect))
				{
					this._SlidersOnHold = true;
					// The slider uses a cube-root scale of speed divided by 30. Speed 30 gives 1
					// and the default 4 gives about 0.51, so low speeds get more slider travel.
					this._Deck.Sliders[Effect].Value = Math.Pow(value / 30.0, 1 / 3.0);
					if (this._Deck.lbStrobeSpeed != null) this._Deck.lbStrobeSpeed.Content = Math.Round(_Speed, 2);
					this._SlidersOnHold = false;
				}
				SetNewTime();
				if (!_OnHold) SendStrobeTime();
				if (SpeedChange == true) _Deck.OscSendValue(Effect, value);
			}
		}

		/// <summary>
		/// On and off durations in milliseconds, recomputed by SetNewTime. The defaults match speed
		/// 4 at duty cycle 0.5 under the Time trigger.
		/// </summary>
		private int _StrobeTOn = 125;
		private int _StrobeTOff = 125;
		
		/// <summary>
		/// Enable tracks whether StartStrobe has run. EnableByPreset records whether a preset
		/// started it, and every StopStrobe clears it.
		/// </summary>
		public bool Enable { get; private set; }
		public bool EnableByPreset { get; private set; }

		public cStrobe(DeckInfo.cDeckInfo Deck)
		{
			_Deck = Deck;
			_DeckId = Deck.Id;
			Enable = false;
			//some housekeeping
			var deckKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
					@"SOFTWARE\NI\BDN\Deck" + _DeckId);
			// Writes -1 as the trigger source at construction, so the deck's strobe starts as off
			// in the registry regardless of any value already stored there.
			deckKey.SetValue("StrobeTriggerSource", -1, Microsoft.Win32.RegistryValueKind.DWord);
			deckKey.Close();
		}

		/// <summary>
		/// This copy constructor is for deck's memory strobe objects to backup a deck strobe object state and restore it from preset activation
		/// </summary>
		public cStrobe(cStrobe strobe)
		{
			// Only the deck link and BPM are copied; every other setting starts at its field
			// default.
			this._Deck = strobe.Deck;
			this._DeckId = strobe.DeckId;
			this._Bpm = strobe.Bpm;
		}

		/// <summary>
		/// Stops a running strobe without touching the WPF button brush, and swallows any exception
		/// so that finalization cannot throw. A stopped one (such as a backup copy) leaves the
		/// deck's registry key alone.
		/// </summary>
		~cStrobe()
		{
			try
			{
				if (this.Enable) this.StopStrobe(true);
			}
			catch
			{
			}
		}

		public void StartStrobe(bool ActivatedByPreset = false)
		{
			// Repeated starts are ignored, so EnableByPreset keeps the value from the first start.
			if (Enable == true) return;
			Enable = true;
			EnableByPreset = ActivatedByPreset;
			var deckKey =
					Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
					@"SOFTWARE\NI\BDN\Deck" + _DeckId);
			// Writing the real trigger source is what switches the strobe on; the timing and
			// effect keys are left as they were.
			deckKey.SetValue("StrobeTriggerSource", (int)_TriggerSource, Microsoft.Win32.RegistryValueKind.DWord);
			deckKey.Close();
			var Effect = DeckInfo.cDeckInfo.Effects.cStrobeOn;
			if (_Deck.StrobeButtons.ContainsKey(Effect)) _Deck.StrobeButtons[Effect].Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
			_Deck.OscSendValue(Effect, 1); 
		}

		public void StopStrobe(bool CallByDestructor = false)
		{
			// The trigger key is reset to -1 before the Enable check, so a stop always clears it,
			// even when the strobe is already stopped. The button and OSC updates happen only on a
			// real transition.
			EnableByPreset = false;
			var deckKey =
					Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
					@"SOFTWARE\NI\BDN\Deck" + _DeckId);
			deckKey.SetValue("StrobeTriggerSource", -1, Microsoft.Win32.RegistryValueKind.DWord);
			deckKey.Close();
			if (Enable == false) return;
			Enable = false;
			var Effect = DeckInfo.cDeckInfo.Effects.cStrobeOn;
			if (_Deck.StrobeButtons.ContainsKey(Effect) && !CallByDestructor) _Deck.StrobeButtons[Effect].Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(80, 80, 80));
			_Deck.OscSendValue(Effect, 0);
		}


		/// <summary>
		/// Derives the on and off times in milliseconds from the trigger source. For Time, on is
		/// duty*1000/speed, so duty 0.5 at speed 4 gives 125 on and 125 off. For BPM, the tempo is
		/// multiplied by speed, so 128 at speed 4 becomes 512 and each half lasts 59 ms.
		/// </summary>
		private void SetNewTime()
		{
			if (this.Speed <= 0)
				return;
			var bpm = this._Bpm;
			switch (this._TriggerSource)
			{
				case TriggerSources.Time:
					this._StrobeTOff = (int)Math.Round((1-DutyCycle)*1000 / this.Speed);
					this._StrobeTOn = (int)Math.Round(DutyCycle*1000 / this.Speed);
				break;

				// For peak triggers, the off time is one beat scaled by (1 - duty): 0.5*60000/128
				// rounds to 234 ms. The on time follows speed alone: 4*1000/30 rounds to 133 ms.
				case TriggerSources.Volume_Peak:
				case TriggerSources.Bass_Peak:
				case TriggerSources.Mid_Peak:
				case TriggerSources.Treble_Peak:
					this._StrobeTOff = (int)Math.Round((1 - _DutyCycle) * 60000 / _Bpm);
					this._StrobeTOn = (int)Math.Round((Speed * 1000) / 30.0);
				break;

				case TriggerSources.BPM:
					bpm = this._Bpm * this.Speed;
					this._StrobeTOff = (int)Math.Round((1 - _DutyCycle) * 60000 / bpm);
					this._StrobeTOn = (int)Math.Round(_DutyCycle * 60000 / bpm);
				break;
			}
		}

		/// <summary>
		/// Sets the real value range each effect accepts, so the 0 to 1 span fractions can be
		/// mapped onto it. Every Effects member falls into one of these groups.
		/// </summary>
		private void SetEffectLimits()
		{
			switch (_Effect)
			{
				case Effects.Zoom_Speed:
				case Effects.Rotation_Speed:
				case Effects.Stretch_Speed:
				case Effects.Contrast:
				case Effects.Gamma:
					this._EffectRangeMin = .5; this._EffectRangeMax = 1.5;
					break;
				case Effects.Animation_Speed:
				case Effects.Wrap_Speed:
				case Effects.Hue:
				case Effects.Red:
				case Effects.Green:
				case Effects.Blue:
					this._EffectRangeMin = 0; this._EffectRangeMax = 2;
					break;
				case Effects.Horizon_Motion:
				case Effects.Vertical_Motion:
				case Effects.Random_Motion:
				case Effects.Brightness:
					this._EffectRangeMin = -0.5; this._EffectRangeMax = 0.5;
					break;
				case Effects.Wave_Mode:
					this._EffectRangeMin = 0d; this._EffectRangeMax = 15d;
					break;
				case Effects.Mirror:
					this._EffectRangeMin=0d; this._EffectRangeMax=12d;
					break;
				case Effects.Color:
				case Effects.Negative:
				case Effects.Saturation:
				case Effects.LumaKey_Min:
				case Effects.LumaKey_Max:
				case Effects.Alpha:
				case Effects.ChromaKey_Sim:
				case Effects.ChromaKey_Smooth:
				case Effects.Custom1:
				case Effects.Custom2:
				case Effects.Custom3:
					this._EffectRangeMin = 0; this._EffectRangeMax = 1;
					break;
			}
		}

		/// <summary>
		/// Until an Effect is assigned, these stay at 0 and 1, the same range that SetEffectLimits
		/// gives the default Color effect.
		/// </summary>
		private double _EffectRangeMin;
		private double _EffectRangeMax = 1d;//Positive limit for selected effect

		private void SendStrobeTime()
		{
			var deckKey =
					Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
					@"SOFTWARE\NI\BDN\Deck" + _DeckId);
			deckKey.SetValue("StrobeTon", _StrobeTOn, Microsoft.Win32.RegistryValueKind.DWord);
			deckKey.SetValue("StrobeToff", _StrobeTOff, Microsoft.Win32.RegistryValueKind.DWord);
			// While stopped, the trigger key is left at -1, so timing edits do not switch the
			// strobe on.
			if (Enable == true)
				deckKey.SetValue("StrobeTriggerSource", (int)_TriggerSource, Microsoft.Win32.RegistryValueKind.DWord);
			deckKey.Close();
		}

		private void SendStrobeEffect()
		{
			// Span fractions become effect values times 1000, stored as integers. Brightness has
			// the range -0.5 to 0.5, so span min 0.25 gives -0.25 and writes -250; Contrast at
			// span max 1 writes 1500.
			var rangeSize = (_EffectRangeMax - _EffectRangeMin);
			var deckKey =
					Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
					@"SOFTWARE\NI\BDN\Deck" + _DeckId);
			deckKey.SetValue("StrobeEffect", (int)_Effect, Microsoft.Win32.RegistryValueKind.DWord);
			// ToArgb includes alpha 255, so this DWORD holds the full ARGB value, unlike the
			// 24-bit color in StrobeEffects.
			deckKey.SetValue("StrobeColor", _StrobeColor.ToArgb(), Microsoft.Win32.RegistryValueKind.DWord);
			deckKey.SetValue("StrobeEffectSpanMin", (int)((_EffectRangeMin + _EffectSpanMin * rangeSize) * 1000), Microsoft.Win32.RegistryValueKind.DWord);
			deckKey.SetValue("StrobeEffectSpanMax", (int)((_EffectRangeMin + _EffectSpanMax * rangeSize) * 1000), Microsoft.Win32.RegistryValueKind.DWord);
			deckKey.SetValue("StrobeRamp", (int)_Ramp, Microsoft.Win32.RegistryValueKind.DWord);
			deckKey.Close();
		}

		/// <summary>
		/// Writes the timing and effect keys together in one pass when OnHold is released. The
		/// trigger source is not written here, so switching on stays with StartStrobe and
		/// SendStrobeTime.
		/// </summary>
		private void SendExternalValue() //send all key strobe
		{
			var rangeSize = (_EffectRangeMax - _EffectRangeMin);
			var deckKey =
					Microsoft.Win32.Registry.CurrentUser.CreateSubKey(
					@"SOFTWARE\NI\BDN\Deck" + _DeckId);
			deckKey.SetValue("StrobeTon", _StrobeTOn, Microsoft.Win32.RegistryValueKind.DWord);
			deckKey.SetValue("StrobeToff", _StrobeTOff, Microsoft.Win32.RegistryValueKind.DWord);
			deckKey.SetValue("StrobeEffect", (int)_Effect, Microsoft.Win32.RegistryValueKind.DWord);
			deckKey.SetValue("StrobeColor", _StrobeColor.ToArgb(), Microsoft.Win32.RegistryValueKind.DWord);
			deckKey.SetValue("StrobeEffectSpanMin", (int)((_EffectRangeMin + _EffectSpanMin * rangeSize) * 1000), Microsoft.Win32.RegistryValueKind.DWord);
			deckKey.SetValue("StrobeEffectSpanMax", (int)((_EffectRangeMin + _EffectSpanMax * rangeSize) * 1000), Microsoft.Win32.RegistryValueKind.DWord);
			deckKey.SetValue("StrobeRamp", (int)_Ramp, Microsoft.Win32.RegistryValueKind.DWord);
			deckKey.Close();
		}
	}
}
