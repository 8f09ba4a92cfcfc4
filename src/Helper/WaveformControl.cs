using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace FendaNo.Helper
{
    public class WaveformControl : System.Windows.FrameworkElement
    {
        private const int MaxBars = 50;
        private readonly System.Collections.Generic.LinkedList<double> amplitudes = new System.Collections.Generic.LinkedList<double>();

        private double previousAmplitude = 0;
        // Target amplitude set by AddAmplitude, read by the rendering loop
        private volatile float currentRmsTarget = 0f;
        private bool isAnimating = false;

        // Fixed timestep accumulator (milliseconds)
        private double accumulatedTimeMs = 0.0;
        private const double TickIntervalMs = 25.0;

        // Track the total elapsed time from CompositionTarget.Rendering
        private System.TimeSpan lastFrameTime = System.TimeSpan.Zero;

        public WaveformControl()
        {
            // Initialize all bars to 0 for a completely flat start
            for (int i = 0; i < MaxBars; i++)
            {
                amplitudes.AddLast(0);
            }

            Loaded += (s, e) => StartAnimation();
            Unloaded += (s, e) => StopAnimation();
        }

        private void StartAnimation()
        {
            if (isAnimating) return;
            isAnimating = true;
            lastFrameTime = System.TimeSpan.Zero;
            accumulatedTimeMs = 0.0;
            CompositionTarget.Rendering += OnRendering;
        }

        private void StopAnimation()
        {
            if (!isAnimating) return;
            isAnimating = false;
            CompositionTarget.Rendering -= OnRendering;
        }

        private void OnRendering(object sender, System.EventArgs e)
        {
            if (!isAnimating) return;

            // Get the precise total time elapsed since start of composition
            RenderingEventArgs? renderArgs = e as RenderingEventArgs;
            System.TimeSpan totalElapsed = renderArgs?.RenderingTime ?? System.TimeSpan.Zero;

            // The first frame only records a time base; without this, the delta would be measured
            // from zero and jump ahead.
            if (lastFrameTime == System.TimeSpan.Zero)
            {
                lastFrameTime = totalElapsed;
                return;
            }

            var deltaTime = totalElapsed - lastFrameTime;
            lastFrameTime = totalElapsed;

            double deltaMs = deltaTime.TotalMilliseconds;
            if (deltaMs <= 0) return;

            // Cap at 100ms to prevent massive fast-forwarding if the app hangs/freezes
            if (deltaMs > 100) deltaMs = 100;

            accumulatedTimeMs += deltaMs;

            // Consume accumulated time using a fixed 25ms timestep
            while (accumulatedTimeMs >= TickIntervalMs)
            {
                accumulatedTimeMs -= TickIntervalMs;

                // Exponential moving average to smooth out audio peaks
                double currentAmplitude = (previousAmplitude * 0.85) + (currentRmsTarget * 0.15);
                previousAmplitude = currentAmplitude;

                // Scale to a 0..1 bar height; values below the gate render empty.
                double scaled = currentAmplitude * 16384.0;
                // Display gate: a smoothed value of 400/16384 ≈ 0.0244 or less draws as empty;
                // above it, 2.5/23169.7 scaling maps a scaled value of 9268 to a full bar.
                double level = scaled < 400.0 ? 0.0 : scaled * 2.5 / 23169.7;
                level = Math.Min(1.0, level);

                // Add to list and remove oldest
                if (amplitudes.Count >= MaxBars)
                {
                    amplitudes.RemoveFirst();
                }
                amplitudes.AddLast(level);
            }

            InvalidateVisual();
        }

        public void AddAmplitude(double amplitude)
        {
            // Just update the target amplitude, the rendering loop handles the UI smoothing
            currentRmsTarget = (float)(amplitude / 5000.0);
        }

        public void Clear()
        {
            amplitudes.Clear();
            for (int i = 0; i < MaxBars; i++)
            {
                amplitudes.AddLast(0);
            }
            previousAmplitude = 0;
            currentRmsTarget = 0;
            accumulatedTimeMs = 0.0; // Reset sub-pixel offset
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext dc)
        {
            var width = ActualWidth;
            var height = ActualHeight;
            if (width <= 0 || height <= 0) return;

            var centerY = height / 2;
            int barCount = amplitudes.Count;
            if (barCount == 0) return;

            // Calculate spacing for guaranteed 100% edge-to-edge fluid fit
            double spacing = width / barCount;
            double barWidth = spacing * 0.8; // 20% gap between bars

            // Create static brush and pen
            var brush = new SolidColorBrush(Color.FromRgb(0, 122, 255));
            brush.Freeze();

            var pen = new Pen(brush, barWidth)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
            pen.Freeze();

            // Calculate smooth sub-pixel scroll progress (0.0 to 1.0)
            double scrollProgress = Math.Max(0, Math.Min(1.0, accumulatedTimeMs / 25.0));
            double scrollOffset = scrollProgress * spacing;

            // Start rendering from the right (most recent)
            // Shift start x by the scroll offset so bars move smoothly left
            double currentX = width - (spacing / 2) - scrollOffset;

            // Iterate from Last (newest) to First (oldest)
            for (var node = amplitudes.Last; node != null; node = node.Previous)
            {
                double amp = node.Value;

                // Map amplitude to half-height: center to full height / 2
                double halfH = Math.Max(amp * height, 0.1) / 2.0;

                double top = centerY - halfH;
                double bottom = centerY + halfH;

                // Draw the vertical pill bar
                dc.DrawLine(pen, new Point(currentX, top), new Point(currentX, bottom));

                // Move left by fixed spacing per bar
                currentX -= spacing;

                // If the bar is off-screen to the left, stop drawing to save CPU
                if (currentX < 0) break;
            }
        }
    }
}
