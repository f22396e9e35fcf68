/*
 * The main window's state: its constructor and Loaded handler, which create the decks, scan the
 * library, read the default setup and start the timers, the fields the other partial files share, and
 * the methods that send a preset, sprite or text to a deck through its registry key and OSC.
 */
using DeckInfo;
using Microsoft.Win32;
using NewTek;
using VL.IO.AbletonLink;
using SharpSpout;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using static Nest.Utils;

namespace MilkDropUI
{
    public partial class MainWindow : Window
    {
        #region Constants
        public const int MAX_SPRITE = 30;
        private const int SPOUTSPRITE = 12;
        private const int NDISPRITE = 22;
        private const int MIDI = 4;
        private const int SCROLL_WIDTH = 25;
        private const string DefaultFileName = "Setup.xml";
        private static readonly string ProgramName = Assembly.GetExecutingAssembly().GetName().Name;
        private static readonly string AppName = ProgramName;
        private static readonly string SpoutProgramName = ProgramName + "_SpoutSender";
        private static readonly string SpoutPreviewName = ProgramName + "_LivePreview";
        /// <summary>
        /// Both end with a separator, so a file path can be cut at their length.
        /// </summary>
        private static readonly string PresetPath = AppDomain.CurrentDomain.BaseDirectory + "Presets" + Path.DirectorySeparatorChar;
        private static readonly string SpritesPath = AppDomain.CurrentDomain.BaseDirectory + "Sprites" + Path.DirectorySeparatorChar;
        private readonly CultureInfo culture = CultureInfo.InvariantCulture;
        #endregion

        #region Library
        public Dictionary<int, PresetButton> Presets = [];
        private Dictionary<string, int> PresetDic = [];
        public Dictionary<string, List<PresetButton>> PresetWraps = [];
        private List<string> PresetWrapCats = [];
        private Dictionary<string, Panel> PresetCatButtons = [];
        private ObservableCollection<Panel> LibraryRows = [];
        private DockPanel DPSpout = new(), DPNdi = new();
        private readonly IComparer<string> PathComparer = new FilePathComparer();
        private readonly IComparer<PresetButton> ButtonComparer = Comparer<PresetButton>.Create((a, b) => new FilePathComparer().Compare(a.FileNamePath, b.FileNamePath));
        public bool bSpritesLock = true, bPresetsLock = true;
        public stFav[] FavFilter = new stFav[6];
        private Image[] FavButtonImage = new Image[6];
        private int OldColumns, PreviewLoaded, PresetNameLoaded, UpdatePresetFav = -1, LastSpriteSearchSlot;
        public PresetButton ButtonDragSource, UpdatePresetPreview;
        public Point DragSourcePosG, DragSourcePosL;
        private Point _startPoint, _startPoint_Cat;
        private bool DragDone;
        public FloatingEditor FloatEditor;
        private List<Task> Savingtasks = [];
        private DateTime LastAutoSave;
        #endregion

        #region Setup
        public cDeckInfo[] Decks = new cDeckInfo[5];
        public int NbDecks = 4;
        public int ProMode;
        public bool SetupChanged, InitDone, Manual, random, ShowName = true, AnimateZoom = true, AutoSave, LoadPreview = true;
        public bool LogHistory, RedBlue3D, ResyncOnPreset, OpenSettingsAtStart, SpoutFirst, AutochangeInstant = true;
        public bool SettingWindowOnTop, IsPreviewCapturing, LivePreviewEnable;
        /// <summary>
        /// Properties, since the settings window's check boxes bind to them.
        /// </summary>
        public bool CacheEnable { get; set; } = true;
        public bool QueueMagnet { get; set; } = true;
        public bool QueueTopMost { get; set; }
        public bool bNDIEnable { get; set; }
        public double PreviewZoomSize = 2, HardCutThreshold = 64;
        public int LivePreviewID = -1;
        public string CurrentSettingFileName = "", NDIExtraIP = "", NDIGroups = "";
        public List<int> CustomColors = [];
        public List<FavoriteWin> FavoriteWinList = [];
        public settingWin SettingWindow;
        private Rect SettingWindowSavedPos;
        private List<UIElement> DeckControls = [];
        private Rect _restoreBounds;
        private bool _isMaximized;
        public Nest.OSC Osc = new();
        private DispatcherTimer OscTimer;
        #endregion

        #region Tempo
        public double bpm = 120, bpmTap, bpmMidi, BpmSpeedReference = 120, BpmCntOffset;
        public int Beat = 16, BpmCnt, BpmCntTotal, InactivityTick, AbletonPeers = -1;
        private List<long> TapTimes = [];
        public bool BpmUseMidi, slTimerThresTouched;
        public bool BpmAbleton { get; set; }
        public bool BpmModulateSpeed { get; set; }
        public bool bAbletonMaster { get; set; }
        public AbletonLink Alink;
        private readonly SolidColorBrush ColorBpmAbleton = new(Color.FromRgb(0, 96, 128)), ColorBpmAuto = new(Color.FromRgb(32, 32, 32)),
            ColorBpmMIDI = new(Color.FromRgb(96, 0, 96)), ColorBpmManual = new(Color.FromRgb(96, 64, 0));
        private readonly SolidColorBrush BrushGray = new(Color.FromRgb(128, 128, 128)), BrushGreen = new(Color.FromRgb(0, 255, 0));
        private DispatcherTimer _BpmTimer, _MidiTimer, _RenderTimer, _UpdatePreviewTimer, _StartSpoutSender;
        public DispatcherTimer _OnResizeEndTimer;
        #endregion

        #region MIDI
        public List<string> MidiDevices = [], MidiDevicesOut = ["None"];
        private Dictionary<int, Midi.InputPort> MidiInputs = [];
        private Midi.OutputPort MidiOutput = new();
        public string MidiOutputDevice = "None";
        private List<stMidiTask> MidiTasks = [];
        private int LastMidiTime, ClockCnt, ClockBeatMs;
        private int[] OldNotes = new int[16];
        private PresetButton[] LastSpriteFXControlId = new PresetButton[5], LastSpoutSpriteFXControlId = new PresetButton[5];
        private int[] LastSpriteFXControlEffect = new int[5], LastSpoutSpriteFXControlEffect = new int[5];
        private double[] LastSpriteFXControlValue = new double[5], LastSpriteFXControlAnchor = new double[5];
        private double[] LastSpoutSpriteFXControlValue = new double[5], LastSpoutSpriteFXControlAnchor = new double[5];
        #endregion

        #region Audio, outputs, Spout and NDI
        public List<AudioInfo> AudioDevices = [];
        public AudioInfo DefaultAudioDevice;
        private List<string> ProjList = [];
        private SpoutCS Spout;
        public IntPtr pSurface;
        private long OldSpoutHandle;
        private bool SpoutReceiverInit, SpoutSenderStartHold;
        private DateTime LastSpoutSenderStart;
        private IntPtr _findInstancePtr;
        private Dictionary<string, int> NdiList = [];
        private object[] NDI_Mutex = new object[1024];

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
        private struct DEVMODE
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
            public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
            public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
            public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
            public short dmLogPixels;
            public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
            public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
        }

        [DllImport("user32.dll", CharSet = CharSet.Ansi)]
        private static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DEVMODE devMode);
        #endregion

        public MainWindow()
        {
            InitializeComponent();
            Button[] favButtons = [btnFav0, btnFav1, btnFav2, btnFav3, btnFav4, btnFav5];
            for (int i = 0; i < favButtons.Length; i++)
            {
                FavFilter[i] = new stFav { Active = false, Color = ((SolidColorBrush)favButtons[i].BorderBrush).Color };
                FavButtonImage[i] = favButtons[i].Content as Image;
            }
            for (int i = 0; i < Decks.Length; i++)
                Decks[i] = new cDeckInfo(i, this);
            WP.ItemsSource = LibraryRows;

            _BpmTimer = new DispatcherTimer(DispatcherPriority.Send) { Interval = TimeSpan.FromMilliseconds(60000.0 / bpm) };
            _BpmTimer.Tick += _BpmTimer_Tick;
            _MidiTimer = new DispatcherTimer(DispatcherPriority.Send) { Interval = TimeSpan.FromMilliseconds(1) };
            _MidiTimer.Tick += _MidiTimer_Tick;
            _RenderTimer = new DispatcherTimer(DispatcherPriority.Render) { Interval = TimeSpan.FromMilliseconds(40) };
            _RenderTimer.Tick += CompositionTarget_Rendering;
            _UpdatePreviewTimer = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(2) };
            _UpdatePreviewTimer.Tick += _UpdatePreviewTimer_Tick;
            _StartSpoutSender = new DispatcherTimer(DispatcherPriority.Background) { Interval = TimeSpan.FromSeconds(1) };
            _StartSpoutSender.Tick += _StartSpoutSender_Tick;
        }

        /// <summary>
        /// Scans the library, reads the default setup with its queue windows, opens the outputs and
        /// starts the timers.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            System.Windows.Interop.HwndSource.FromHwnd(new System.Windows.Interop.WindowInteropHelper(this).Handle).AddHook(WndProc);
            LoadPresetFiles();
            RefreshAudioDevice();
            RefreshMidiDeviceList();
            ListProjectors();
            ReadConfigFile();
            LoadQueueWindow(DefaultFileName);
            AddTrashWindow();
            UpdatePresetLibrary();
            LoadDeckSettingQueue();
            if (OscInputEnable) StartOscInput();
            if (OscOutputEnable) StartOscOutput();
            if (ProMode == 2 && bNDIEnable) NDIInit(true, NDIGroups, NDIExtraIP);
            SendExternalValue(true);
            for (int i = 1; i < Decks.Length; i++)
                OpenProjector(i);
            StartLivePreview();
            _RenderTimer.Start();
            _BpmTimer.Start();
            // reading the setup marks it changed; like btnOpen, a fresh start is unchanged
            SetupChanged = false;
            InitDone = true;
        }

        /// <summary>
        /// Opens a new, empty queue window with the queue defaults of the settings.
        /// </summary>
        private void btnNewFavorite_Click(object sender, RoutedEventArgs e)
        {
            FavoriteWin fw = new FavoriteWin(GetNewQueueName(), this, 1);
            FavoriteWinList.Add(fw);
            fw.Magnetic = QueueMagnet;
            fw.SetAlwaysOnTop(QueueTopMost);
            fw.Show();
            SetupChanged = true;
        }

        #region Deck values
        /// <summary>
        /// Writes every deck's values to its registry key; Forced rewrites unchanged ones too.
        /// </summary>
        public void SendExternalValue(bool Forced)
        {
            for (int i = 1; i < Decks.Length; i++)
                Decks[i].SendExternalValue(false, Forced);
        }

        /// <summary>
        /// Writes the deck's sprite slots as SpriteId_n, SpriteEffect_n (effect, plus 100 for an
        /// overlay) and SpriteFileName_n, and an NDI sprite's texture, using the open key when one
        /// is handed in.
        /// </summary>
        public void SendExternalSpriteValue(int Deck, RegistryKey key = null)
        {
            RegistryKey rk = key ?? Registry.CurrentUser.CreateSubKey(@"SOFTWARE\NI\BDN\Deck" + Deck);
            for (int i = 0; i < MAX_SPRITE; i++)
            {
                stSpriteSlot slot = Decks[Deck].SpriteSlots[i];
                rk.SetValue("SpriteId_" + i, slot.Button?.Id ?? -1);
                if (slot.Button == null) continue;
                rk.SetValue("SpriteEffect_" + i, slot.Button.Effects + (slot.IsOverlay ? 100 : 0));
                rk.SetValue("SpriteFileName_" + i, slot.Button.FileNamePath);
                if (slot.Button.Type == NDISPRITE) slot.Button.NdiFullActivate(i, Deck, true, rk);
            }
            if (key == null) rk.Close();
        }

        /// <summary>
        /// The deck rescales its animation speed by the active preset's own speed.
        /// </summary>
        public void UpdateAnimSpeedExternalValue(double AnimSpeed, int Deck)
        {
            if (Decks[Deck].ActivePreset != null && Decks[Deck].ActivePreset.AnimSpeed != AnimSpeed)
                Decks[Deck].ActivePreset.AnimSpeed = AnimSpeed;
            Decks[Deck].SendExternalValue();
        }

        /// <summary>
        /// Sends a tile to a deck. A preset replaces the deck's active preset (HardCut skips the
        /// transition); a sprite fills a free slot, nested or overlay (Mode 4, or the attached slots
        /// 2 and 3), and a second send of a sprite already there (Mode 4: in either placement)
        /// removes one instance unless Stack is set; a queue copy and its library tile are one
        /// sprite; a text or a setting tile
        /// activates itself. With no tile, Mode -1 goes back to the previous preset and Mode 4
        /// removes the deck's latest sprite.
        /// </summary>
        public void SetActivePreset(PresetButton Preset, int Deck, int Mode, bool HardCut, bool History = true, bool Stack = false)
        {
            if (Deck < 0) Deck = Preset?.GetDefaultDeck() ?? 1;
            if (Deck >= Decks.Length) return;
            cDeckInfo D = Decks[Deck];
            if (Preset == null)
            {
                if (Mode == -1 && D.PresetHistory.Count > 1)
                {
                    D.PresetHistory.RemoveAt(D.PresetHistory.Count - 1);
                    SetActivePreset(D.PresetHistory.Last(), Deck, 4, HardCut, false);
                }
                else if (Mode == 4 && D.SpriteHistory.Count > 0)
                    RemoveSpriteInstance(D.SpriteHistory.Last(), Deck, true);
                return;
            }
            if (Preset.Type == 1)
            {
                if (D.ActivePreset != null && D.ActivePreset != Preset) D.ActivePreset.SetActive(Deck, false);
                if (D.ActivePreset != Preset) Preset.SetActive(Deck, true);
                D.ActivePreset = Preset;
                if (History) D.PresetHistory.Add(Preset);
                D.SendExternalValue(HardCut);
                LivePreviewID = -1;
            }
            else if (Preset.Type % 10 == 2)
            {
                bool overlay = Mode >= 2;
                if (!Stack && D.SpriteSlots.Any(s => SameSprite(s.Button, Preset) && (s.IsOverlay == overlay || Mode == 4)))
                {
                    RemoveSpriteInstance(Preset, Deck, overlay);
                    return;
                }
                int slot = Array.FindIndex(D.SpriteSlots, s => s.Button == null);
                if (slot < 0)
                {
                    slot = 0;
                    for (int i = 1; i < MAX_SPRITE; i++)
                        if (D.SpriteSlots[i].TimeStamp < D.SpriteSlots[slot].TimeStamp) slot = i;
                    RemoveSpriteInstance(D.SpriteSlots[slot].Button, Deck, D.SpriteSlots[slot].IsOverlay);
                }
                D.SpriteSlots[slot] = new stSpriteSlot { Button = Preset, Type = Preset.Type, IsOverlay = overlay, TimeStamp = DateTime.Now.Ticks };
                Preset.SetActive(Deck, true, overlay);
                D.SpriteHistory.Remove(Preset);
                D.SpriteHistory.Add(Preset);
                SendExternalSpriteValue(Deck);
            }
            else if (Preset.Type == 5)
                Preset.SettingActive(Deck, true, HardCut);
            else
                Preset.SetActive(Deck, true);
        }

        /// <summary>
        /// Frees the slot holding one instance of the sprite (or of its queue copy or library tile)
        /// on the deck and updates the deck.
        /// </summary>
        public void RemoveSpriteInstance(PresetButton Sprite, int Deck, bool Overlay)
        {
            cDeckInfo D = Decks[Deck];
            int slot = Array.FindIndex(D.SpriteSlots, s => s.Button == Sprite && s.IsOverlay == Overlay);
            if (slot < 0) slot = Array.FindIndex(D.SpriteSlots, s => s.Button == Sprite);
            if (slot < 0) slot = Array.FindIndex(D.SpriteSlots, s => SameSprite(s.Button, Sprite));
            if (slot < 0) return;
            PresetButton Placed = D.SpriteSlots[slot].Button;
            D.SpriteSlots[slot] = new stSpriteSlot();
            Placed.SetActive(Deck, false, Overlay);
            if (!D.SpriteSlots.Any(s => s.Button == Placed)) D.SpriteHistory.Remove(Placed);
            SendExternalSpriteValue(Deck);
        }

        private static bool SameSprite(PresetButton Placed, PresetButton Sprite)
        {
            return Placed != null && (Placed.PresetParent ?? Placed) == (Sprite.PresetParent ?? Sprite);
        }

        /// <summary>
        /// The most recently placed sprite of the deck: Type 2 asks for image sprites, any other
        /// value for Spout and NDI sprites. Null when none is placed.
        /// </summary>
        private PresetButton GetTheLatestSpriteId(int Deck, int Type)
        {
            return Decks[Deck].SpriteSlots
                .Where(s => s.Button != null && (Type == 2 ? s.Button.Type == 2 : s.Button.Type == SPOUTSPRITE || s.Button.Type == NDISPRITE))
                .OrderBy(s => s.TimeStamp).LastOrDefault().Button;
        }

        /// <summary>
        /// After a deck count change, each shown deck gets the first preset of its queue window.
        /// </summary>
        public void ActivateFirstPresets()
        {
            foreach (var FavWin in FavoriteWinList)
            {
                int d = FavWin.GetDeck();
                if (FavWin.Type == 1 && d >= 1 && d <= NbDecks && Decks[d].ActivePreset == null && FavWin.Presets.Count > 0)
                    SetActivePreset(FavWin.Presets[0], d, 4, true);
            }
        }
        #endregion

        #region Library helpers
        public void RemoveSameHotkey(string hotkey)
        {
            foreach (var p in Presets.Values.Concat(FavoriteWinList.SelectMany(f => f.Presets)))
                if (p.GetHotKey() == hotkey) p.SetHotKey("");
        }

        /// <summary>
        /// Unmaps every MIDI tile that already drives the same action on the same deck.
        /// </summary>
        public void RemoveSameMIDI(Midi.Actions Action, int Deck)
        {
            foreach (var FavWin in FavoriteWinList.Where(f => f.Type == MIDI))
                foreach (PresetButton b in FavWin.MidiButtons.Values)
                    if (b.MiDi.Action == Action && b.MiDi.Deck == Deck && Action != Midi.Actions.None)
                        b.Cleanup();
        }

        /// <summary>
        /// "Queue n" with the lowest n that no open window uses.
        /// </summary>
        public string GetNewQueueName()
        {
            int n = 1;
            while (FavoriteWinList.Any(f => f.Title == "Queue " + n)) n++;
            return "Queue " + n;
        }

        /// <summary>
        /// Deletes the renderer's compiled shader files kept in the Cache folder.
        /// </summary>
        public void ClearCache()
        {
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory + "Cache");
            if (!dir.Exists) return;
            foreach (var f in dir.GetFiles("*", SearchOption.AllDirectories))
                try { f.Delete(); } catch { }
        }

        private int CreateNewSpoutSprite(string Name)
        {
            int id = Presets.Keys.DefaultIfEmpty(-1).Max() + 1;
            var p = new PresetButton(Name, id, SPOUTSPRITE, this);
            Presets.Add(id, p);
            PresetDic[Name] = id;
            DPSpout.Children.Add(p);
            DPSpout.Visibility = Visibility.Visible;
            return id;
        }

        private int CreateNewNdiSprite(string Name, NDIlib.source_t Source)
        {
            int id = Presets.Keys.DefaultIfEmpty(-1).Max() + 1;
            var p = new PresetButton(Name, id, Source, this);
            Presets.Add(id, p);
            PresetDic[Name] = id;
            NdiList[Name] = id;
            DPNdi.Children.Add(p);
            DPNdi.Visibility = Visibility.Visible;
            if (PresetCatButtons.TryGetValue("--- NDI Sprites ---", out var Header)) Header.Visibility = Visibility.Visible;
            return id;
        }
        #endregion

        #region Live preview
        /// <summary>
        /// Starts the preview renderer and the audio sender from Plugins; the render timer then
        /// picks up the preview surface.
        /// </summary>
        private void StartLivePreview()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plugins", SpoutPreviewName + ".exe");
            if (File.Exists(exe) && Process.GetProcessesByName(SpoutPreviewName).Length == 0)
                Process.Start(new ProcessStartInfo { FileName = exe, WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory, UseShellExecute = true });
            SpoutReceiverInit = false;
            LivePreviewID = -1;
            if (!SpoutSenderStartHold) _StartSpoutSender.Start();
        }

        private void CompositionTarget_Rendering(object sender, EventArgs e)
        {
            DetectSpout();
            if (_findInstancePtr != IntPtr.Zero) FindNdiSources();
            // Auto save: a changed setup goes to its file, at most once a second.
            Savingtasks.RemoveAll(t => t.IsCompleted);
            if (AutoSave && SetupChanged && InitDone && Savingtasks.Count == 0 && DateTime.Now > LastAutoSave.AddSeconds(1))
            {
                LastAutoSave = DateTime.Now;
                WriteConfigFile(CurrentSettingFileName, true);
            }
            // The library's tiles take their preview and name a few ids per tick; each counter is
            // the next id to do, and Presets.Count means done.
            for (int n = 0; n < 10 && PreviewLoaded < Presets.Count; n++)
                if (Presets.TryGetValue(PreviewLoaded++, out PresetButton p) && LoadPreview) _ = p.ShowPreviewAsync(true);
            for (int n = 0; n < 10 && PresetNameLoaded < Presets.Count; n++)
                if (Presets.TryGetValue(PresetNameLoaded++, out PresetButton p)) p.ShowName(ShowName || !p.HavePreview);
        }
        #endregion
    }

    /// <summary>
    /// Orders paths folder by folder, so that the files of one folder stay together, then by
    /// name, ignoring case.
    /// </summary>
    public class FilePathComparer : IComparer<string>
    {
        public int Compare(string x, string y)
        {
            // The separator sorts before every character, so a folder's subfolders come right after it.
            int c = string.Compare(Path.GetDirectoryName(x)?.Replace(Path.DirectorySeparatorChar, '\0'), Path.GetDirectoryName(y)?.Replace(Path.DirectorySeparatorChar, '\0'), StringComparison.OrdinalIgnoreCase);
            return c != 0 ? c : string.Compare(Path.GetFileName(x), Path.GetFileName(y), StringComparison.OrdinalIgnoreCase);
        }
    }
}
