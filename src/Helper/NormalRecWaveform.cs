/*
 * Draws a small animated bar meter for voice recording inside a WPF StackPanel. The constructor
 * sizes the panel, precomputes a per-bar envelope and a gradient brush, and places a private
 * BarsVisual that shares one heights array with the outer class. Feed stores a smoothed level,
 * Start hooks CompositionTarget.Rendering so OnRendering recomputes every bar height each frame
 * and asks for a redraw, and Stop unhooks the handler and clears the bars.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FendaNo.Helper
{
    public sealed class NormalRecWaveform
    {
        /// <summary>
        /// Renders the shared heights array as vertically centered rounded bars; hit testing is off
        /// so input passes to whatever lies beneath.
        /// </summary>
        private sealed class BarsVisual : FrameworkElement
        {
            private readonly float[] _heights;
            private readonly Brush _brush;

            public BarsVisual(float[] heights, Brush brush)
            {
                _heights = heights;
                _brush = brush;
                IsHitTestVisible = false;
            }

            protected override void OnRender(DrawingContext dc)
            {
                double W = ActualWidth;
                double H = ActualHeight;
                if (W <= 0 || H <= 0) return;

                int n = _heights.Length;
                // Bar and gap widths are fractions of one unit; with 14 bars the unit is
                // 14×0.85+13×0.5=18.4, so at W=56 each bar is about 2.59 wide and each gap about
                // 1.52.
                double unit = n * BarWidthFraction + (n - 1) * GapFraction;
                double total = W / unit;
                double barW = total * BarWidthFraction;
                double gap = total * GapFraction;
                double span = n * barW + (n - 1) * gap;
                // Because total is W divided by the full unit count, span works out to W and left
                // stays at zero apart from rounding.
                double left = (W - span) / 2;
                double minH = H * BarMinFraction;
                // Heights map 0..1 onto minH..H−2; at H=36 and v=0.5 a bar is 2.88+31.12×0.5≈18.4
                // tall with y≈8.8, and a radius of half the bar width fully rounds its ends.
                double maxH = H - 2;
                double r = barW / 2;

                for (int i = 0; i < n; i++)
                {
                    float v = _heights[i];
                    if (v < 0) v = 0; else if (v > 1) v = 1;
                    double h = minH + (maxH - minH) * v;
                    double x = left + i * (barW + gap);
                    double y = (H - h) / 2;
                    dc.DrawRoundedRectangle(_brush, null, new Rect(x, y, barW, h), r, r);
                }
            }
        }

        private readonly int BarCount;
        private const double RmsRef = 7000;
        private const double VoiceCeiling = 0.82;
        private const double LevelGamma = 0.55;
        private const double IdleBaseline = 0.08;
        private const double SmoothAlpha = 0.28;
        private const double DecayIdleMs = 200.0;
        private const double WaveStepPer16ms = 0.18;
        private const double WaveSpacing = 0.55;
        private const double WaveDepth = 0.45;
        private const double EnvelopeMin = 0.55;
        private const double BarWidthFraction = 0.85;
        private const double GapFraction = 0.50;
        private const double BarMinFraction = 0.08;
        private static readonly double Tau = Math.PI * 2;

        private static readonly Color StartColor = Color.FromRgb(0x3A, 0xB1, 0xF6);
        private static readonly Color EndColor = Color.FromRgb(0x40, 0x7B, 0xFF);

        private readonly StackPanel _host;
        private readonly BarsVisual _visual;
        private readonly float[] _heights;
        private readonly float[] _envelope;

        /// <summary>
        /// Written by Feed and read by OnRendering; volatile so each read sees the latest write.
        /// </summary>
        private volatile float _level;
        private float _emaLevel;
        private long _lastFeedMs;
        private double _wavePhase;
        private bool _running;
        private TimeSpan _lastFrame;

        public NormalRecWaveform(StackPanel host, double targetWidth, int barCount = 14)
        {
            _host = host;
            // Widths under 20 fall back to 56, and fewer than 2 bars become 2, which also keeps
            // mid above zero in the envelope loop.
            if (targetWidth < 20) targetWidth = 56;
            _host.Width = targetWidth;
            BarCount = barCount < 2 ? 2 : barCount;
            _heights = new float[BarCount];
            _envelope = new float[BarCount];

            // The envelope is a parabola from EnvelopeMin at the ends to 1 in the middle; with 14
            // bars mid=6.5, so bar 0 gets 0.55 and bar 6 about 0.997.
            double mid = (BarCount - 1) / 2.0;
            for (int i = 0; i < BarCount; i++)
            {
                double d = Math.Abs(i - mid) / mid;
                _envelope[i] = (float)(EnvelopeMin + (1.0 - EnvelopeMin) * (1.0 - d * d));
            }

            // Absolute mapping over the whole width gives one continuous gradient across all bars
            // instead of repeating it inside each bar.
            var grad = new LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 0),
                EndPoint = new System.Windows.Point(targetWidth, 0),
                MappingMode = BrushMappingMode.Absolute
            };
            grad.GradientStops.Add(new GradientStop(StartColor, 0));
            grad.GradientStops.Add(new GradientStop(EndColor, 1));
            grad.Freeze();

            double h = double.IsNaN(host.Height) ? 36 : host.Height;
            _visual = new BarsVisual(_heights, grad)
            {
                Width = targetWidth,
                Height = h
            };
            // Any previous children are removed, so the panel holds only the meter.
            _host.Children.Clear();
            _host.Children.Add(_visual);
        }

        public void Feed(float rms)
        {
            // Exponential smoothing with weight 0.35: starting from 0, a steady input of 0.1 gives
            // 0.035, then 0.0578.
            _emaLevel += (rms - _emaLevel) * 0.35f;
            _level = _emaLevel;
            _lastFeedMs = Environment.TickCount64;
        }

        public void Start()
        {
            if (_host is null || _running) return;
            _running = true;
            _host.Visibility = Visibility.Visible;
            _lastFrame = TimeSpan.Zero;
            _wavePhase = 0;
            _level = 0;
            _emaLevel = 0;
            _lastFeedMs = 0;

            Array.Clear(_heights, 0, _heights.Length);
            _visual.InvalidateVisual();

            CompositionTarget.Rendering += OnRendering;
        }

        public void Stop(bool hide)
        {
            // Only a running meter unsubscribes, but bars and visibility are reset on every call,
            // so Stop can be called repeatedly.
            if (_running)
            {
                CompositionTarget.Rendering -= OnRendering;
                _running = false;
            }
            Array.Clear(_heights, 0, _heights.Length);
            _level = 0;
            _visual?.InvalidateVisual();
            if (_host is not null)
                _host.Visibility = hide ? Visibility.Collapsed : Visibility.Visible;
        }

        private void OnRendering(object? sender, EventArgs e)
        {
            var renderingArgs = e as System.Windows.Media.RenderingEventArgs;
            var now = renderingArgs?.RenderingTime ?? TimeSpan.Zero;
            // Rendering can fire more than once per frame with the same RenderingTime, so a zero
            // or negative delta is skipped; long pauses are capped at 100 ms, keeping scale at
            // most 6.25.
            double dtMs = _lastFrame == TimeSpan.Zero ? 16.0 : (now - _lastFrame).TotalMilliseconds;
            _lastFrame = now;
            if (dtMs <= 0) return;
            if (dtMs > 100) dtMs = 100;
            double scale = dtMs / 16.0;

            // Levels are scaled to the 16-bit range, and a level older than 200 ms counts as
            // silence, leaving bars at the idle baseline of 0.08.
            double rmsNow = (_lastFeedMs != 0 && (Environment.TickCount64 - _lastFeedMs) < DecayIdleMs)
                ? _level * 32768.0
                : 0;

            double norm = Math.Min(1.0, Math.Max(0.0, rmsNow / RmsRef));
            // Example: level 0.1 gives rmsNow 3276.8, norm≈0.468, voice≈0.468^0.55×0.82≈0.54 and
            // target≈0.08+0.54×0.92≈0.58.
            float voice = (float)(Math.Pow(norm, LevelGamma) * VoiceCeiling);
            float target = (float)(IdleBaseline + voice * (1.0 - IdleBaseline));

            // Phase advances 0.18 rad per 16 ms and wraps at 2π to stay bounded.
            _wavePhase = (_wavePhase + WaveStepPer16ms * scale) % Tau;

            // Smoothing adapts to frame length: at scale 1 it is 0.28, at scale 2 it is
            // 1−0.72²≈0.48, the same as two 16 ms steps.
            float smooth = (float)(1.0 - Math.Pow(1.0 - SmoothAlpha, scale));
            for (int i = 0; i < BarCount; i++)
            {
                // Neighboring bars are 0.55 rad apart on a traveling sine, and the wave factor
                // 1−0.45+0.45·wv ranges from 0.55 to 1.
                float wv = (float)((Math.Sin(_wavePhase + i * WaveSpacing) + 1.0) * 0.5);
                float destRaw = target * _envelope[i] * (float)(1.0 - WaveDepth + WaveDepth * wv);
                float dest = Math.Min(1f, Math.Max(0f, destRaw));
                _heights[i] += (dest - _heights[i]) * smooth;
            }

            _visual.InvalidateVisual();
        }
    }
}
