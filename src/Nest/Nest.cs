/*
 * Runs OSC networking and inline value editing for the UI. OSC keeps one receiver and one sender.
 * StartReceiver starts a background thread that queues incoming packets under a lock and starts
 * OscTimer, and Messages drains that queue. Changing a port or the output address restarts
 * whichever side is already open. Utils converts between frame counts and "HH:MM:SS.FF" strings,
 * where the field after the dot is a frame within the second. Its FloatingEditor covers a
 * TextBlock with a TextBox, filters keys by format, steps values with arrows or the wheel, and
 * raises ProcessCompleted on commit.
 */
using Rug.Osc;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Threading;
using System.Xml.Serialization;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataGrid = System.Windows.Controls.DataGrid;
using Expander = System.Windows.Controls.Expander;
using Grid = System.Windows.Controls.Grid;
using IDataObject = System.Windows.IDataObject;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using Label = System.Windows.Controls.Label;
using ListViewItem = System.Windows.Controls.ListViewItem;
using MenuItem = System.Windows.Controls.MenuItem;
using ProgressBar = System.Windows.Controls.ProgressBar;
using ScrollViewer = System.Windows.Controls.ScrollViewer;
using Slider = System.Windows.Controls.Slider;
using TabControl = System.Windows.Controls.TabControl;
using TextBox = System.Windows.Controls.TextBox;
using Timer = System.Windows.Forms.Timer;

namespace Nest
{
    public class OSC
    {
        private int _InputPort = 8000;
        private int _OutputPort = 8001;
        /// <summary>
        /// Both are null until the matching Start method runs; StopSender and StopReceiver set them
        /// back to null.
        /// </summary>
        private OscReceiver receiver = null;
        private OscSender sender = null;
        private string _senderIP = "127.0.0.1";

        public int InputPort
        {
            get { return _InputPort; }
            set
            {
                // Restarts only a receiver that exists and only when the port really changes;
                // otherwise the new port waits for the next StartReceiver.
                if (receiver != null && _InputPort != value)
                {
                    _ResetReceiver(value);
                }
                _InputPort = value;
            }
        }

        public DispatcherTimer OscTimer { get; set; }

        public int OutputPort
        {
            get { return _OutputPort; }
            set
            {
                // Same rule as InputPort: an existing sender is rebuilt on the new port, otherwise
                // the port is used by the next StartSender.
                if (sender != null && _OutputPort != value)
                {
                    _ResetSender(value);

                }
                _OutputPort = value;
            }
        }
        public string OutputIp
        {
            get { return _senderIP; }
            set
            {
                // Trimmed before it is stored, and any running sender is rebuilt even when the
                // address is unchanged, since no comparison is made; a null value throws here.
                _senderIP = value.Trim();
                if (sender != null)
                {
                    _ResetSender();
                }


            }
        }

        /// <summary>
        /// Filled by the listener thread and drained by Messages; both the additions and the
        /// draining lock LockList.
        /// </summary>
        private List<OscPacket> _Packets = new List<OscPacket>();
        private Thread OSCthread;
        public OSC()
        {
        }
        /// <summary>
        /// Closes both sides when the object is finalized.
        /// </summary>
        ~OSC()
        {
            StopReceiver();
            StopSender();
        }
        /// <summary>
        /// Copies and clears inside one lock, so a packet arriving between the copy and the clear
        /// cannot be lost; returns an empty array when nothing has arrived.
        /// </summary>
        public OscPacket[] Messages()
        {
            OscPacket[] Res;
            lock (LockList)
            {
                Res = _Packets.ToArray();
                _Packets.Clear();
            }

            return Res;
        }

        /// <summary>
        /// Returns true at once when a timer is attached and the receiver is already listening.
        /// Otherwise it builds a new receiver on Port, connects it and runs ListenLoop on a new
        /// thread. On failure it shows a message box and returns false.
        /// </summary>
        public bool StartReceiver(string Adapter, int Port)
        {
            if (OscTimer != null)
                if (receiver?.State == Rug.Osc.OscSocketState.Listening) return true;
            // Stored in the field first, so the InputPort getter on the next line and later resets
            // use the same port.
            _InputPort = Port;
            receiver = new OscReceiver(InputPort);
            // Drops packets left from an earlier session before the new thread starts filling the
            // queue.
            _Packets.Clear();
            try
            {
                receiver.Connect();
                OSCthread = new Thread(ListenLoop);
                OSCthread.Start();
            }
            catch (Exception e)
            {
                MessageBox.Show("Error trying to start OSC: " + e.Message, "Error starting OSC", MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }
            return true;
        }
        /// <summary>
        /// Static, so this one lock is shared by every OSC instance.
        /// </summary>
        private static object LockList = new object();

        public bool OutputIsStarted { get => sender != null && sender.State == OscSocketState.Listening; }

        /// <summary>
        /// Order matters: the timer stops first, then closing the receiver ends ListenLoop, either
        /// through its Closed check or through an exception it catches, and only then does Join
        /// wait for the thread.
        /// </summary>
        public void StopReceiver()
        {
            OscTimer?.Stop();
            receiver?.Close();
            OSCthread?.Join();
            receiver = null;
        }
        public void StopSender()
        {
            sender?.Close();
            sender = null;
        }
        /// <summary>
        /// Does nothing when no sender has been started.
        /// </summary>
        public void Send(OscMessage Message)
        {
            sender?.Send(Message);
        }
        public void Send(OscBundle Bundle)
        {
            sender?.Send(Bundle);
        }


        /// <summary>
        /// Builds a sender only when none exists, so repeated calls keep the current socket. A new
        /// address or port takes effect only after StopSender, which is what _ResetSender does.
        /// </summary>
        public bool StartSender()
        {
            if (sender == null)
            {
                try
                {
                    IPAddress remoteAddress = IPAddress.Parse(_senderIP);
                    IPAddress localAddress = IPAddress.Parse("127.0.0.1");
                    // Binds to any local address on port 0, so the system chooses the local port,
                    // and targets _senderIP at _OutputPort.
                    sender = new OscSender(IPAddress.Any, 0, remoteAddress, _OutputPort, 8, 100, 1000000);
                    sender.Connect();
                }
                catch (Exception e)
                {
                    // A half-built sender is closed and dropped, so the next StartSender retries
                    // from scratch.
                    sender?.Close();
                    sender = null;
                    MessageBox.Show("Error opening OSC sender: " + e.Message, "Error OSC", MessageBoxButton.OK, MessageBoxImage.Hand);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// A negative Port, the default, keeps the stored port; the receiver and its thread are
        /// stopped and started again in every case.
        /// </summary>
        private void _ResetReceiver(int Port = -1)
        {
            if (Port >= 0) _InputPort = Port;
            StopReceiver();
            StartReceiver("", _InputPort);
        }
        /// <summary>
        /// Same pattern for the sender; StopSender nulls the field, so StartSender really builds a
        /// new one.
        /// </summary>
        private void _ResetSender(int Port = -1)
        {
            if (Port >= 0) _OutputPort = Port;
            StopSender();
            StartSender();

        }

        /// <summary>
        /// Runs on the background thread until the receiver reports Closed. Receive waits for the
        /// next packet, which is queued under the lock, and OscTimer is started for each packet.
        /// Any exception ends the loop, and its message is only written to the console.
        /// </summary>
        void ListenLoop()
        {
            try
            {
                while (receiver.State != OscSocketState.Closed)
                    if (receiver.State == OscSocketState.Listening)
                    {
                        OscPacket packet = receiver.Receive();
                        lock (LockList)
                        {
                            _Packets.Add(packet);
                        }
                        OscTimer.Start();
                    }
            }
            catch (Exception e) { Console.WriteLine(e.Message); }
        }
    }


    public static class Utils
    {
        /// <summary>
        /// Formats a frame count as HH:MM:SS.FF, where FF is frame % dFrameRate, the frame within
        /// the current second. At 60 fps, 150 gives 2.5 s with remainder 30, so the result is
        /// "00:00:02.30". A zero rate returns an empty string.
        /// </summary>
        public static string FrameToTime(long frame, double dFrameRate)
        {
            if (dFrameRate == 0) return "";
            int frameInSecond = (int)(frame % dFrameRate);
            double TotSeconds = frame / dFrameRate;
            int Hours = (int)(TotSeconds / 3600);
            TotSeconds -= Hours * 3600;
            int Minutes = (int)(TotSeconds / 60);
            TotSeconds -= Minutes * 60;

            string res = Hours.ToString("D2") + ":" + Minutes.ToString("D2") + ":" + ((int)TotSeconds).ToString("D2") + "." + frameInSecond.ToString("D2");
            // A negative count puts signs into several fields, for example "00:00:-02.-30" for
            // -150; every sign is stripped and one is put in front, giving "-00:00:02.30".
            if (res.Contains('-'))
            {
                res = res.Replace("-", "");
                res = "-" + res;
            }

            return res;
        }
        /// <summary>
        /// Same format from seconds: the fractional second times the rate, rounded, becomes the
        /// frame field, so 2.5 s at 60 fps gives "00:00:02.30". A long argument binds to the other
        /// overload.
        /// </summary>
        public static string FrameToTime(double dSeconds, double dFrameRate)
        {
            if (dFrameRate == 0) return "";
            int frameInSecond = (int)Math.Round((dSeconds % 1) * dFrameRate);
            // A fraction that rounds up to a whole second counts as the next second.
            if (Math.Abs(frameInSecond) >= dFrameRate) { dSeconds = Math.Round(dSeconds); frameInSecond = 0; }
            int Hours = (int)(dSeconds / 3600);
            dSeconds -= Hours * 3600;
            int Minutes = (int)(dSeconds / 60);
            dSeconds -= Minutes * 60;

            string res = Hours.ToString("D2") + ":" + Minutes.ToString("D2") + ":" + ((int)dSeconds).ToString("D2") + "." + frameInSecond.ToString("D2");
            if (res.Contains('-'))
            {
                res = res.Replace("-", "");
                res = "-" + res;
            }

            return res;
        }

        /// <summary>
        /// Inverse of FrameToTime. "MM:SS" gets a leading hour field, the part before the dot
        /// becomes seconds times the rate, and the part after the dot is added as raw frames. At 60
        /// fps "01:02.30" becomes "00:01:02.30", then 62 s × 60 = 3720, plus 30 = 3750. With no
        /// colon, the integer before the dot counts as seconds. Parse errors and a zero rate return
        /// 0.
        /// </summary>
        public static long TimeToFrame(string Time, double dFrameRate)
        {
            if (dFrameRate == 0) return 0;
            string[] tok;
            int Colons = Time.Length - Time.Replace(":", "").Length;
            if (Colons == 1) Time = "00:" + Time;
            tok = Time.Split('.');
            try
            {
                long FrameCount = (long)Math.Round(Math.Abs(((Colons == 0 ? int.Parse(tok[0]) : TimeSpan.Parse(tok[0]).TotalSeconds) * dFrameRate)));
                if (tok.Length > 1) FrameCount += int.Parse(tok[1]);
                // The size is taken with Math.Abs and the sign comes from the first character, so
                // "-00:00:02.30" yields -150 rather than -120 + 30 = -90.
                if (Time[0] == '-') FrameCount *= -1;
                return FrameCount;
            }
            catch { return 0; }
        }


        /// <summary>
        /// Stands in for a TextBlock or Label while it is edited: it takes the block's place and layout and
        /// hides it, and on commit or cancel it shows the block again and removes itself.
        /// </summary>
        public class FloatingEditor : TextBox
        {
            /// <summary>
            /// The Pos variants clamp at zero when stepping, and only Time accepts the minus key;
            /// both time formats hold frames shown as timecode at _FrameRate.
            /// </summary>
            public enum FormatType
            {
                Text = 0,
                Digit = 1,
                DigitPos = 2,
                Time = 3,
                TimePos = 4
            }

            /// <summary>
            /// Raised on commit only, never on cancel, with the target element as sender and null
            /// arguments.
            /// </summary>
            public event EventHandler ProcessCompleted;
            private readonly FrameworkElement _target;
            /// <summary>
            /// Kept so that Escape can restore the text the editor opened with.
            /// </summary>
            private readonly string _InitText;
            private double _FrameRate = 60;
            /// <summary>
            /// Set by a right-button press on the editor; until then, right-button releases are
            /// swallowed.
            /// </summary>
            private bool RightClicked = false;
            private FormatType _Type = FormatType.Text;

            public FloatingEditor(FrameworkElement target, string InitText, FormatType Type, double FrameRate = 60)
            {
                _target = target;
                _Type = Type;
                _FrameRate = FrameRate;
                // The block is hidden rather than removed, and its size, margin, alignment and
                // padding are copied so the editor sits where the block was.
                _target.Visibility = Visibility.Hidden;
                Width = _target.Width;
                MinWidth = _target.MinWidth;
                Height = _target.Height;
                Margin = _target.Margin;
                _InitText = InitText;
                Text = InitText;
                FlowDirection = _target.FlowDirection;
                VerticalAlignment = _target.VerticalAlignment;
                if (_target is TextBlock block)
                {
                    TextAlignment = block.TextAlignment;
                    Padding = block.Padding;
                }
                else if (_target is Control control) Padding = control.Padding;
                SelectAll();

                // In a Grid the editor takes the block's row and column; in any other Panel it is
                // inserted just before the block; other parents get no insertion.
                if (_target.Parent is Grid)
                {
                    Grid parent = (Grid)_target.Parent;
                    parent.Children.Add(this);
                    Grid.SetRow(this, Grid.GetRow(target));
                    Grid.SetColumn(this, Grid.GetColumn(target));
                }
                else if (_target.Parent is Panel)
                {
                    Panel parent = (Panel)_target.Parent;
                    int index = parent.Children.IndexOf(_target);

                    parent.Children.Insert(index, this);
                }


                // Numeric and time editors get their own key filters plus wheel stepping; plain
                // text only reacts to Escape and Enter.
                if (_Type == FormatType.Digit || _Type == FormatType.DigitPos)
                {
                    PreviewKeyDown += DigitFilter;
                    MouseWheel += FloatingEditor_MouseWheel;
                }
                else if (_Type == FormatType.Time || _Type == FormatType.TimePos)
                {
                    PreviewKeyDown += TimeFilter;
                    MouseWheel += FloatingEditor_MouseWheel;
                }
                else
                    PreviewKeyDown += CharFilter;
                // Leaving the editor commits, the same as Enter.
                LostFocus += TextBox_Leave;
                PreviewMouseRightButtonUp += FloatingEditor_PreviewMouseRightButtonUp;
                PreviewMouseRightButtonDown += FloatingEditor_PreviewMouseRightButtonDown;
                Focus();

            }

            ~FloatingEditor()
            {
            }

            private void FloatingEditor_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
            {
                RightClicked = true;
            }

            /// <summary>
            /// A release is marked handled unless the press also landed on the editor, so a
            /// right-click that began elsewhere does not reach the TextBox.
            /// </summary>
            private void FloatingEditor_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
            {
                if (!RightClicked)
                    e.Handled = true;
            }

            /// <summary>
            /// One step per wheel event in the direction of the delta, whatever the delta's size.
            /// </summary>
            private void FloatingEditor_MouseWheel(object sender, MouseWheelEventArgs e)
            {
                IncreaseValue(e.Delta > 0 ? 1 : -1);
                e.Handled = true;
            }

            private void TextBox_Leave(object sender, EventArgs e)
            {
                Closing();
            }
            public void Close()
            {
                Closing();
            }
            /// <summary>
            /// Keys are judged by virtual-key code: 48–57 are the main-row digits and 96–105 the
            /// keypad digits. Backspace, Tab and the left and right arrows also pass, and any key
            /// with a modifier held is blocked. Escape cancels, Enter commits, and Up or Down steps
            /// the value.
            /// </summary>
            private void DigitFilter(object sender, KeyEventArgs e)
            {
                if (e.Key == Key.Escape)
                    Closing(true);
                if (e.Key == Key.Up || e.Key == Key.Down)
                    IncreaseValue(e.Key == Key.Up ? 1 : -1);
                char c = (char)KeyInterop.VirtualKeyFromKey(e.Key);
                if ((c < 48 || c > 57) && (c < 96 || c > 105) && (e.Key != Key.Back) && (e.Key != Key.Tab) && (e.Key != Key.Right) && (e.Key != Key.Left))
                    e.Handled = true;
                if (e.KeyboardDevice.Modifiers != 0)
                    e.Handled = true;
                if (e.Key == Key.Return)
                    Closing();
            }
            private void TimeFilter(object sender, KeyEventArgs e)
            {
                if (e.Key == Key.Escape)
                    Closing(true);
                if (e.Key == Key.Up || e.Key == Key.Down)
                    IncreaseValue(e.Key == Key.Up ? 1 : -1);
                char c = (char)KeyInterop.VirtualKeyFromKey(e.Key);
                // Adds to the digit rule the period key (190), the key at 186 only with Shift
                // held, and the minus key (189) only for signed Time; Shift blocks the digit
                // row's symbols.
                if (c >= 48 && c <= 57 && (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
                    e.Handled = true;
                if ((c < 48 || c > 58) && (c < 96 || c > 105) && c != 190 && !(c == 186 && (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift) && !(_Type == FormatType.Time && c == 189) && (e.Key != Key.Back) && (e.Key != Key.Tab) && (e.Key != Key.Right) && (e.Key != Key.Left))
                    e.Handled = true;
                if (e.Key == Key.Return)
                    Closing();
            }
            private void CharFilter(object sender, KeyEventArgs e)
            {
                if (e.Key == Key.Escape)
                    Closing(true);
                if (e.Key == Key.Return)
                    Closing();
            }
            /// <summary>
            /// Parses the text, adds val and writes it back, clamping at zero for the Pos formats.
            /// Unparsable digits leave the text unchanged, while an unparsable time counts as frame
            /// 0 because TimeToFrame returns 0. At 60 fps, "00:00:02.59" is 179 frames, and plus 1
            /// gives 180, shown as "00:00:03.00".
            /// </summary>
            private void IncreaseValue(int val)
            {
                if (_Type == FormatType.DigitPos || _Type == FormatType.Digit)
                {
                    try
                    {
                        long newValue = Convert.ToInt64(Text) + val;
                        if (newValue < 0 && _Type == FormatType.DigitPos) newValue = 0;
                        Text = newValue.ToString();
                    }
                    catch { return; }
                }
                else if (_Type == FormatType.TimePos || _Type == FormatType.Time)
                {
                    try
                    {
                        long newValue = TimeToFrame(Text, _FrameRate) + val;
                        if (newValue < 0 && _Type == FormatType.TimePos) newValue = 0;
                        Text = FrameToTime(newValue, _FrameRate);
                    }
                    catch { return; }
                }
            }
            private void Closing(bool Cancel = false)
            {
                // Unsubscribed first because hiding and removing the editor takes its focus away,
                // which would otherwise call Closing a second time.
                LostFocus -= TextBox_Leave;
                if (Cancel)
                {
                    Text = _InitText;
                }
                if (_target != null)
                {
                    _target.Visibility = Visibility.Visible;
                }
                Visibility = Visibility.Hidden;
                if (!Cancel && ProcessCompleted != null) ProcessCompleted(_target, null);

                // Grid derives from Panel, so this removes the editor from either kind of parent
                // the constructor used.
                if (_target.Parent is Panel)
                {
                    Panel parent = (Panel)_target.Parent;
                    parent.Children.Remove(this);
                }
            }

        }
    }
}
