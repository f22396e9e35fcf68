/*
 * Builds a thumbnail for a captured group of deck settings. It loads an icon chosen by the capture
 * type and copies it into a 92 by 76 System.Drawing bitmap. It dims that bitmap, draws one marker
 * row per setting and converts the result back into a WPF image for iThumb. All of this runs once
 * during construction. Each marker's position comes from where its value falls between the deck's
 * MinValue and MaxValue, and its color from comparing the value with DefaultValue. Strobe captures
 * also get text labels, an optional color swatch and a small waveform, all read from fixed slots
 * of the settings array.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace MilkDropUI
{
    /// <summary>
    /// Interaction logic for SettingCapture.xaml
    /// </summary>
    public partial class SettingCapture : UserControl
    {
        /// <summary>
        /// Selects both the icon and which rows DrawLines shows. None and AnimationSpeed have no
        /// case of their own, so they get the question icon and the default row list.
        /// </summary>
        public enum Types
        {
            None,
            Time,
            Color,
            Strobe,
            Audio,
            AnimationSpeed,
        }

        private Types _type;

        public Types Type
        {
            get { return _type; }
        }

        private DeckInfo.cDeckInfo _cDeck;

        public DeckInfo.cDeckInfo Deck
        {
            get { return _cDeck; }
        }

        /// <summary>
        /// Indexed by the numeric value of a DeckInfo.cDeckInfo.Effects member, and the strobe
        /// drawing also reads slots 35, 36, 41 and 42 directly. It holds a copy made in _Init, or
        /// stays null when no settings were given.
        /// </summary>
        public double[] SettingsTarget;

        /// <summary>
        /// Takes the type, deck and settings of another capture, and _Init makes a fresh copy of
        /// the settings array.
        /// </summary>
        public SettingCapture(SettingCapture Clone)
        {
            _Init(Clone.Type, Clone.Deck, Clone.SettingsTarget);
        }

        public SettingCapture(Types type, DeckInfo.cDeckInfo cDeck, double[] settingsTarget)
        {
            _Init(type, cDeck, settingsTarget);
        }

        /// <summary>
        /// InitializeComponent must run first because the last step assigns iThumb, which the XAML
        /// creates. With a null settings array the method stops after storing type and deck,
        /// leaving SettingsTarget null and no image shown.
        /// </summary>
        private void _Init(Types type, DeckInfo.cDeckInfo cDeck, double[] settingsTarget)
        {
            InitializeComponent();

            _type = type;
            _cDeck = cDeck;

            if (settingsTarget == null)
                return;

            // The copy keeps the values as captured even if the caller later reuses its array.
            SettingsTarget = new double[settingsTarget.Length];
            settingsTarget.CopyTo(SettingsTarget, 0);

            string filename = "pack://application:,,,/NestDrop;component/image/QuestionSmall.png";

            switch (_type)
            {
                case Types.Time:
                    filename = "pack://application:,,,/NestDrop;component/image/TimeSettings.png";
                    break;
                case Types.Color:
                    filename = "pack://application:,,,/NestDrop;component/image/ColorSettings.png";
                    break;
                case Types.Strobe:
                    filename = "pack://application:,,,/NestDrop;component/image/StrobeSettings.png";
                    break;
                case Types.Audio:
                    filename = "pack://application:,,,/NestDrop;component/image/AudioSettings.png";
                    break;
            }

            // The icon is decoded only as a pixel source; markers are drawn on the System.Drawing
            // copy, which is then converted back for display.
            BitmapImage bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(filename, UriKind.Absolute);
            bmp.EndInit();

            using Bitmap thumb = BitmapSourceToBitmap(bmp);
            DrawLines(thumb);
            iThumb.Source = ConvertBitmapToSource(thumb);
        }

        /// <summary>
        /// Sizes are in pixels of the 92-pixel-wide bitmap from BitmapSourceToBitmap. A marker is
        /// 24 wide (x ± LineCropX) with an 8-wide white center (x ± LineCropY), and rows sit 6
        /// apart. LineAreaW is the travel of a marker's center: 92 - (12 + 6) * 2 = 56, from x = 18
        /// at the minimum to x = 74 at the maximum.
        /// </summary>
        public void DrawLines(Bitmap bmp)
        {
            float LineWidth = 6.0f;
            float LineHeight = LineWidth;
            float LineY = LineHeight;
            float LineCropX = LineWidth * 2.0f;
            float LineCropY = LineWidth - 2.0f;
            float LineAreaW = bmp.Width - (LineCropX + LineWidth) * 2.0f;
            // Each entry is cast to DeckInfo.cDeckInfo.Effects and also used as the SettingsTarget
            // index, giving one row per entry in list order. Time keeps this list but starts four
            // rows lower.
            int[] Effects = { 0, 1, 2, 3, 5, 6, 7, 8, 9, 10 };
            switch (_type)
            {
                case Types.Time:
                    LineY = LineHeight * 4.0f;
                    break;
                case Types.Color:
                    Effects = new int[] { 21, 22, 14, 15, 16, 17, 18, 20, 29, 11, 12, 13, 30, 31, 32, 33 };
                    LineY = LineHeight;
                    break;
                case Types.Strobe:
                    Effects = new int[] { 37, 39, 40 };
                    LineY = LineHeight;
                    break;
                case Types.Audio:
                    Effects = new int[] { 24, 25, 26 };
                    LineY = LineHeight * 4.0f;
                    break;
            }

            using Pen gPen = new Pen(Color.FromArgb(0, 128, 0), LineWidth);
            using Pen rPen = new Pen(Color.Red, LineWidth);
            using Pen grayPen = new Pen(Color.Gray, LineWidth);
            using Pen wPen = new Pen(Color.White, LineCropY);
            using Pen bgPen = new Pen(Color.FromArgb(0, 0, 0), LineWidth);
            using SolidBrush bgBrush = new SolidBrush(Color.FromArgb(128, 0, 0, 0));

            using (Graphics g = Graphics.FromImage(bmp))
            {
                // A black border and then a half-transparent black fill dim the icon so the
                // markers stand out.
                g.DrawRectangle(bgPen, 0, 0, bmp.Width, bmp.Height);
                g.FillRectangle(bgBrush, 0, 0, bmp.Width, bmp.Height);
                {
                    double v;
                    double Default;
                    double min;
                    double max;

                    float lY;
                    float x = 0;

                    for (int i = 0; i < Effects.Length; i++)
                    {
                        v = 1.0;
                        Default = 1.0;
                        x = 0;

                        // Row i sits at y = LineY + 6 * i. For Color, row 0 is at y = 6 and row 3
                        // at y = 24. Strobe rows move 21 pixels further down to leave room for the
                        // effect label.
                        lY = LineHeight * i + LineY;

                        if (Type == Types.Strobe)
                            lY += LineWidth * 3.5f;

                        // For these entries the slot just before their own index holds a second
                        // value. It is placed using the range and default of the named effect and
                        // drawn on the same row, before the row's own marker.
                        if (Effects[i] == (int)DeckInfo.cDeckInfo.Effects.cLumaKeyMax)
                        {
                            v = Math.Round(SettingsTarget[Effects[i] - 1], 2);
                            Default = Math.Round(_cDeck.DefaultValue(DeckInfo.cDeckInfo.Effects.cLumaKeyMin), 2);
                            min = _cDeck.MinValue(DeckInfo.cDeckInfo.Effects.cLumaKeyMin);
                            max = _cDeck.MaxValue(DeckInfo.cDeckInfo.Effects.cLumaKeyMin);
                            x = LineAreaW * (float)((v - min) / (max - min)) + LineCropX + LineWidth;
                        }
                        else if (Effects[i] == (int)DeckInfo.cDeckInfo.Effects.cChromaKeySmooth)
                        {
                            v = Math.Round(SettingsTarget[Effects[i] - 1], 2);
                            Default = Math.Round(_cDeck.DefaultValue(DeckInfo.cDeckInfo.Effects.cChromaKeySim), 2);
                            min = _cDeck.MinValue(DeckInfo.cDeckInfo.Effects.cChromaKeySim);
                            max = _cDeck.MaxValue(DeckInfo.cDeckInfo.Effects.cChromaKeySim);
                            x = LineAreaW * (float)((v - min) / (max - min)) + LineCropX + LineWidth;
                        }
                        else if (Effects[i] == (int)DeckInfo.cDeckInfo.Effects.cStrobeEffectSpanMax)
                        {
                            v = Math.Round(SettingsTarget[Effects[i] - 1], 2);
                            Default = Math.Round(_cDeck.DefaultValue(DeckInfo.cDeckInfo.Effects.cStrobeEffectSpanMin), 2);
                            min = _cDeck.MinValue(DeckInfo.cDeckInfo.Effects.cStrobeEffectSpanMin);
                            max = _cDeck.MaxValue(DeckInfo.cDeckInfo.Effects.cStrobeEffectSpanMin);
                            x = LineAreaW * (float)((v - min) / (max - min)) + LineCropX + LineWidth;
                        }

                        // x stays 0 unless a branch above set it, so other rows skip this extra
                        // marker.
                        if (x > 0)
                        {
                            // Values are rounded to two decimals before comparing, so a difference
                            // under 0.005 still counts as the default and draws gray. Lower than
                            // the default draws green and higher draws red.
                            g.DrawLine(v == Default ? grayPen : v < Default ? gPen : rPen,
                                x - LineCropX, lY, x + LineCropX, lY);

                            g.DrawLine(wPen, x - LineCropY, lY, x + LineCropY, lY);
                        }

                        // Speed is placed on a cube-root scale of value / 30: a value of 30 maps
                        // to 1.0 and 240 maps to 2.0.
                        if (Effects[i] == (int)DeckInfo.cDeckInfo.Effects.cStrobeSpeed)
                        {
                            v = Math.Round(SettingsTarget[Effects[i]], 2);
                            Default = Math.Round(_cDeck.DefaultValue((DeckInfo.cDeckInfo.Effects)Effects[i]), 2);
                            min = _cDeck.MinValue(DeckInfo.cDeckInfo.Effects.cStrobeSpeed);
                            max = _cDeck.MaxValue(DeckInfo.cDeckInfo.Effects.cStrobeSpeed);
                            v = Math.Round(Math.Pow(v / 30.0, 1 / 3.0), 2);
                            min = Math.Round(Math.Pow(min / 30.0, 1 / 3.0), 2);
                            max = Math.Round(Math.Pow(max / 30.0, 1 / 3.0), 2);
                        }
                        else
                        {
                            v = Math.Round(SettingsTarget[Effects[i]], 2);
                            Default = Math.Round(_cDeck.DefaultValue((DeckInfo.cDeckInfo.Effects)Effects[i]), 2);
                            min = _cDeck.MinValue((DeckInfo.cDeckInfo.Effects)Effects[i]);
                            max = _cDeck.MaxValue((DeckInfo.cDeckInfo.Effects)Effects[i]);
                        }

                        // Effect 0 always draws gray, since its default is set to its own value.
                        if (Effects[i] == (int)DeckInfo.cDeckInfo.Effects.cTransitTime)
                            Default = v;

                        // With min 0, max 1 and v 0.25, x = 56 * 0.25 + 18 = 32. The colored
                        // marker then spans 20 to 44 and the white center 28 to 36.
                        x = LineAreaW * (float)((v - min) / (max - min)) + LineCropX + LineWidth;
                        g.DrawLine(v == Default ? grayPen : v < Default ? gPen : rPen,
                            x - LineCropX, lY, x + LineCropX, lY);

                        g.DrawLine(wPen, x - LineCropY, lY, x + LineCropY, lY);
                    }
                }

                // Slot 35 picks the effect name from EffectListAb and slot 42 the trigger name
                // from TriggerListAb. Each double is truncated to an int index.
                if (Type == Types.Strobe)
                {
                    using SolidBrush tBrush = new SolidBrush(Color.Beige);
                    using Font font = new Font("Segoe UI", 18, System.Drawing.FontStyle.Bold);
                    string text = _cDeck.Strobe.EffectListAb[(int)SettingsTarget[(int)DeckInfo.cDeckInfo.Effects.cStrobeEffect]];
                    g.DrawString(text, font, tBrush, 0, -6);

                    // For effect 9, slot 36 holds a packed RGB value: bits 16-23 are red, 8-15
                    // green and 0-7 blue, with alpha forced to 255, so 0xFF8000 gives orange. The
                    // swatch is 30 by 18 at x = 60.
                    if (SettingsTarget[(int)DeckInfo.cDeckInfo.Effects.cStrobeEffect] == (int)Nest.cStrobe.Effects.Color)
                    {
                        uint rgb = (uint)SettingsTarget[(int)DeckInfo.cDeckInfo.Effects.cStrobeColor];
                        System.Drawing.Color swatchColor = System.Drawing.Color.FromArgb(255, (byte)(rgb >> 16), (byte)(rgb >> 8), (byte)(rgb));
                        using SolidBrush swatchBrush = new SolidBrush(swatchColor);
                        g.FillRectangle(swatchBrush, LineWidth * 10, 2, LineWidth * 5, LineWidth * 3);
                    }

                    text = _cDeck.Strobe.TriggerListAb[(int)SettingsTarget[(int)DeckInfo.cDeckInfo.Effects.cTriggerSource]];
                    g.DrawString(text, font, tBrush, 0, 42);

                    PointF[] pwf = new PointF[] { };
                    // Slot 41 selects the waveform. Each shape is built in a 20 by 20 box with y
                    // growing downward.
                    switch ((int)SettingsTarget[(int)DeckInfo.cDeckInfo.Effects.cStrobeRamp])
                    {
                        case 0:
                            pwf = new PointF[] { new PointF(0 + 0.0f, 0 + 20.0f), new PointF(0 + 0.0f, 0 + 0.0f), new PointF(0 + 10.0f, 0 + 0.0f), new PointF(0 + 10.0f, 0 + 20.0f), new PointF(0 + 20.0f, 0 + 20.0f), new PointF(0 + 20.0f, 0 + 00.0f) };
                            break;
                        case 1:
                            pwf = new PointF[] { new PointF(0 + 0.0f, 0 + 20.0f), new PointF(0 + 10.0f, 0 + 0.0f), new PointF(0 + 20.0f, 0 + 20.0f) };
                            break;
                        case 2:
                            // This case samples one sine period at 18-degree steps. The loop below
                            // maps -1..1 onto 0..20, so the positive half is drawn below the
                            // midline.
                            pwf = new PointF[] { new PointF(0 + 0.0f, 0 + 0.0f), new PointF(0 + 1.0f, 0 + +0.30901700f), new PointF(0 + 2.0f, +0.58778524f), new PointF(0 + 3.0f, 0 + +0.80901700f), new PointF(0 + 4.0f, 0 + +0.95105654f), new PointF(0 + 5.0f, 0 + 1.0f), new PointF(0 + 6.0f, 0 + +0.95105654f), new PointF(0 + 7.0f, 0 + +0.80901700f), new PointF(0 + 8.0f, 0 + +0.58778524f), new PointF(0 + 9.0f, 0 + +0.30901700f), new PointF(0 + 10.0f, 0 + 0), new PointF(0 + 11.0f, 0 + -0.30901700f), new PointF(0 + 12.0f, 0 + -0.58778524f), new PointF(0 + 13.0f, 0 + -0.80901700f), new PointF(0 + 14.0f, 0 + -0.95105654f), new PointF(0 + 15.0f, 0 + -1.0f), new PointF(0 + 16.0f, 0 + -0.95105654f), new PointF(0 + 17.0f, 0 + -0.80901700f), new PointF(0 + 18.0f, 0 + -0.58778524f), new PointF(0 + 19.0f, 0 + -0.30901700f), new PointF(0 + 20.0f, 0 + 0) };
                            for (int i = 0; i < pwf.Length; i++)
                            {
                                pwf[i].Y *= 10.0f;
                                pwf[i].Y += 10.0f;
                            }
                            break;
                    }
                    // Every shape is shifted by 68 in x and 48 in y and drawn with the 4-pixel
                    // white pen.
                    for (int i = 0; i < pwf.Length; i++)
                    {
                        pwf[i].X += 8.0f + LineWidth * 10;
                        pwf[i].Y += LineWidth * 8;
                    }
                    g.DrawLines(wPen, pwf);
                }
            }
        }

        /// <summary>
        /// Copies the WPF pixels into an unmanaged buffer and wraps that buffer as a 32-bit ARGB
        /// bitmap. It then returns a resized 92 by 76 copy that owns its own pixels, which lets the
        /// buffer be freed in finally. Stride is width times whole bytes per pixel, so 100 pixels
        /// at 32 bits give 400 bytes per row.
        /// </summary>
        public static Bitmap BitmapSourceToBitmap(BitmapSource source)
        {
            int width = source.PixelWidth;
            int height = source.PixelHeight;
            int stride = width * ((source.Format.BitsPerPixel + 7) / 8);
            IntPtr ptr = IntPtr.Zero;
            try
            {
                ptr = Marshal.AllocHGlobal(height * stride);
                source.CopyPixels(new Int32Rect(0, 0, width, height), ptr, height * stride, stride);
                using (var btm = new Bitmap(width, height, stride, System.Drawing.Imaging.PixelFormat.Format32bppArgb, ptr))
                {
                    return new Bitmap(btm, 92, 76);
                }
            }
            finally
            {
                if (ptr != IntPtr.Zero)
                    Marshal.FreeHGlobal(ptr);
            }
        }

        /// <summary>
        /// Round-trips through an in-memory BMP so WPF can decode the drawn bitmap. The stream is
        /// rewound because Save leaves its position at the end.
        /// </summary>
        public BitmapImage ConvertBitmapToSource(Bitmap src)
        {
            MemoryStream ms = new MemoryStream();
            src.Save(ms, System.Drawing.Imaging.ImageFormat.Bmp);
            BitmapImage image = new BitmapImage();
            image.BeginInit();
            ms.Seek(0, SeekOrigin.Begin);
            image.StreamSource = ms;
            image.EndInit();
            return image;
        }
    }
}
