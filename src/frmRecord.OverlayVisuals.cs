using System;
using System.Runtime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using FendaNo.Control;
using FendaNo.Helper;
using WinForms = System.Windows.Forms;

namespace FendaNo
{
    public partial class frmRecord
    {
        public void StopMicIconAnimation()
        {
            // Both storyboards are stopped only if they exist. Each is stopped against the same
            // object it was begun on (the pulse storyboard on the window), and WPF needs that
            // match for Stop to take effect. Unlike StopPulseAnimation, this leaves
            // _pulseStoryboard assigned.
            _micIconStoryboard?.Stop(MicIconAnim);
            _pulseStoryboard?.Stop(this);
            // Stopping removes the animated opacity. The explicit 1 then leaves the icon fully
            // opaque instead of at its base value.
            MicIconAnim.Opacity = 1;
        }

        /// <summary>
        /// The early return means the 126 bitmaps are decoded once per window. Every later call
        /// reuses the same storyboard.
        /// </summary>
        private void BuildMiciconLoaderAnimation()
        {
            if (_micIconLoaderStoryboard != null) return;

            _micIconLoaderStoryboard = new Storyboard();

            // 126 frames at 60 fps gives 126 / 60 = 2.1 seconds per loop.
            int frameCount = 126;
            double fps = 60.0;
            double durationSec = frameCount / fps;

            var anim = new ObjectAnimationUsingKeyFrames
            {
                Duration = TimeSpan.FromSeconds(durationSec)
            };

            for (int i = 1; i <= frameCount; i++)
            {
                // Frame i loads image number i + 1 padded to three digits, so i = 1 reads
                // image_002.png and i = 126 reads image_127.png. The pack URI resolves to
                // resources compiled into the application.
                string uri = $"pack://application:,,,/Assets/AnimLoader/image_{i + 1:D3}.png";

                var bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(uri, UriKind.Absolute);
                // OnLoad decodes the whole image during EndInit. Freeze then makes the bitmap
                // immutable, so the key frames can hold it without change tracking.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();

                // Key time is i / 60 seconds. The first frame appears at about 0.0167 s and the
                // last at 126 / 60 = 2.1 s, which equals Duration, so the final bitmap shows
                // exactly as each loop ends and repeats.
                anim.KeyFrames.Add(new DiscreteObjectKeyFrame(bmp, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(i / fps))));
            }

            // The animation drives the Image.Source of MicIconLoaderAnim. Discrete key frames swap
            // the bitmap at each key time with no interpolation between frames.
            Storyboard.SetTarget(anim, MicIconLoaderAnim);
            Storyboard.SetTargetProperty(anim, new PropertyPath(Image.SourceProperty));
            _micIconLoaderStoryboard.Children.Add(anim);
            // With RepeatBehavior Forever, the loop only ends through StopLoaderAnimation.
            _micIconLoaderStoryboard.RepeatBehavior = RepeatBehavior.Forever;
            _micIconLoaderStoryboard.FillBehavior = FillBehavior.HoldEnd;
        }
        private void StartLoaderAnimation()
        {
            // Stopping first restarts the loop from frame one rather than beginning a second run
            // over the first.
            StopLoaderAnimation();
            if (_micIconLoaderStoryboard == null) BuildMiciconLoaderAnimation();
            // The storyboard is begun as controllable against MicIconLoaderAnim. WPF lets Stop act
            // only on a controllable storyboard given that same containing object, which is what
            // StopLoaderAnimation passes.
            _micIconLoaderStoryboard.Begin(MicIconLoaderAnim, true);
        }
        private void StopLoaderAnimation()
        {
            // The null-conditional call does nothing when the loader was never built.
            _micIconLoaderStoryboard?.Stop(MicIconLoaderAnim);
        }

        // Build the normal-mode waveform component once. The bar count is 25% of
        // the row's measured footprint width, with a floor of 14.
        private void InitializeNormalRecWaveform()
        {
            if (NormalRecWaveformHost == null) return;
            // Footprint = recording timer + restart button.
            double footprint = MeasureFootprint(lblTimer) + MeasureFootprint(btnRestart);
            // Example: a timer 60 wide plus a restart button 32 wide gives 92 × 0.25 = 23 bars. A
            // footprint of 40 gives 10, which is raised to the floor of 14.
            int targetBars = Math.Max(14, (int)Math.Round(footprint * 0.25));
            _normalWave = new NormalRecWaveform(NormalRecWaveformHost, footprint, targetBars);
        }

        private static double MeasureFootprint(FrameworkElement fe)
        {
            if (fe == null) return 0;
            // Measuring against infinite space yields the element's natural width, whatever slot
            // it currently has. A collapsed element measures as zero, so the footprint can be 0,
            // which sends the bar count to its floor.
            fe.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return fe.DesiredSize.Width;
        }

        /// <summary>
        /// Both wrappers do nothing when no host was found and no waveform instance was created.
        /// </summary>
        private void StartNormalWaveform() => _normalWave?.Start();
        private void StopNormalWaveform(bool hide) => _normalWave?.Stop(hide);

        // ══════════════════════════════════════════════════════════════════════
        // QUICKREC WAVEFORM
        // ══════════════════════════════════════════════════════════════════════
        // Reuses NormalRecWaveform with fixed quickrec geometry, so both modes
        // share a single waveform implementation.
        private void InitializeQuickWaveform()
        {
            if (QuickRecWaveformHost == null) return;
            // Fixed footprint and bar count for the quickrec pill.
            _quickWave = new NormalRecWaveform(QuickRecWaveformHost, 56, 14);
        }
        private void StartQuickWaveform()
        {
            // Re-apply the pill's child order before the bars start.
            ApplyQuickPillEdgeOrder();
            // The null-conditional call skips starting when InitializeQuickWaveform found no host.
            _quickWave?.Start();
        }
        private void StopQuickWaveform(bool hide = true) => _quickWave?.Stop(hide);

        /// <summary>
        /// Returns true when the pill's horizontal centre, converted to device pixels, lies to the
        /// right of the midpoint of the chosen screen's working area. Any exception along the way
        /// yields false.
        /// </summary>
        private bool IsDockedNearRightEdge()
        {
            try
            {
                var dpi = VisualTreeHelper.GetDpi(this);
                // Left, Top and the actual sizes are in device-independent units, while screen
                // bounds are in device pixels, so each is multiplied by the DPI scale. Math.Max(1,
                // …) keeps the rectangle non-empty before the window has been measured.
                var pillRect = new System.Drawing.Rectangle(
                    (int)(Left * dpi.DpiScaleX), (int)(Top * dpi.DpiScaleY),
                    (int)(Math.Max(1, ActualWidth) * dpi.DpiScaleX),
                    (int)(Math.Max(1, ActualHeight) * dpi.DpiScaleY));
                var screen = GetBestScreenForWindow(pillRect);
                double centerX = Left + ActualWidth / 2.0;
                double screenRightThird = screen.WorkingArea.Left + screen.WorkingArea.Width / 2.0;
                // Example: at scale 1.5, Left 1000 and ActualWidth 200 give a centre of 1100,
                // which is 1650 px. A working area starting at 0 and 2560 wide has its midpoint at
                // 1280, so the result is true.
                return centerX * dpi.DpiScaleX > screenRightThird;
            }
            catch { return false; }
        }

        private void ApplyQuickPillEdgeOrder()
        {
            try
            {
                if (MicIconAnimContainer == null || QuickRecWaveformHost == null || MicIconAnim == null) return;
                // Clearing first detaches every child. A WPF element can have only one parent
                // panel, and adding one that is still attached would throw.
                MicIconAnimContainer.Children.Clear();
                // Order: waveform, divider, balance indicator, then the mic icon.
                MicIconAnimContainer.Children.Add(QuickRecWaveformHost);
                MicIconAnimContainer.Children.Add(QuickBalanceDivider);
                MicIconAnimContainer.Children.Add(BalanceQuick);
                MicIconAnimContainer.Children.Add(MicIconAnim);
            }
            catch { }
        }

        private void StartPulseAnimation()
        {
            // Stopping first keeps two pulse storyboards from driving the same rotation and
            // opacity at once.
            StopPulseAnimation();
            var root = new Storyboard { RepeatBehavior = RepeatBehavior.Forever };
            _pulseStoryboard = root;

            // The rotation makes one full turn every 3 seconds and repeats on its own clock,
            // independently of the fade.
            var rot = new DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = TimeSpan.FromSeconds(3),
                RepeatBehavior = RepeatBehavior.Forever
            };
            Storyboard.SetTarget(rot, OverlayRotate);
            Storyboard.SetTargetProperty(rot, new PropertyPath(RotateTransform.AngleProperty));
            root.Children.Add(rot);

            // Opacity climbs from 0.1 to 1.0 over 0.8 s, and AutoReverse brings it back down. One
            // full pulse therefore lasts 1.6 s, with the sine curve easing both ends.
            var fade = new DoubleAnimation
            {
                From = 0.1,
                To = 1.0,
                Duration = TimeSpan.FromSeconds(0.8),
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            Storyboard.SetTarget(fade, PulseBorderAnimation);
            // The string property path is resolved against the targeted element,
            // PulseBorderAnimation.
            Storyboard.SetTargetProperty(fade, new PropertyPath("Opacity"));
            root.Children.Add(fade);

            // The storyboard is controllable on the window, matching the Stop(this) calls in
            // StopPulseAnimation and StopMicIconAnimation.
            root.Begin(this, true);
        }

        private void StopPulseAnimation()
        {
            _pulseStoryboard?.Stop(this);
            // Clearing the field makes a second stop a no-op and lets the next start build a fresh
            // storyboard.
            _pulseStoryboard = null;
        }

        private void UpdateOverlayUI(clsHelper.RecordingState recState)
        {
            // This log is written on the calling thread, before any state change or dispatch.
            ExceptionLogger.Log($"[OverlayUI] Requested State: {recState}", null, clsHelper.MessageDisplayLevel.Info);

            // Processing start accrues clip usage and re-arms the watchdog.
            if (recState == clsHelper.RecordingState.Processing)
            {
                // This block runs for every Processing request, before the Fail guard and off the
                // dispatcher. Each call therefore accrues usage and re-arms the watchdog, even
                // when the state is already Processing.
                clsHelper.AccrueClipUsage();
                _processingCancelled = false; // fresh processing operation
                ArmProcessingWatchdog();
            }

            // The previous state is captured before it is overwritten, because the Fail guard
            // below compares against it.
            clsHelper.RecordingState oldState = recordingState;
            recordingState = recState; // commit eagerly so any re-entrancy sees the truth

            // Idempotency guard: a repeated Fail would chime twice and toggle the
            // visibility stack again, so the redundant repeat is dropped.
            if (recState == clsHelper.RecordingState.Fail && oldState == clsHelper.RecordingState.Fail)
            {
                ExceptionLogger.Log("[OverlayUI] Redundant Fail re-entry skipped (prevents double chime + flicker).", null, clsHelper.MessageDisplayLevel.Info);
                // Returning here happens before any dispatch, so a repeated Fail changes nothing
                // on screen and the committed state stays Fail.
                return;
            }

            // Invoke blocks the caller until the lambda finishes. When called on the UI thread,
            // the lambda runs inline.
            Dispatcher.Invoke(() =>
            {
                // This log runs on the UI thread, so its order relative to the earlier log shows
                // when dispatch took place.
                ExceptionLogger.Log($"[OverlayUI] Dispatcher invoked. Current State: {recState}", null, clsHelper.MessageDisplayLevel.Info);

                // ── tooltip ──────────────────────────────────────────────────
                // Close the quickrec tooltip on any state other than Idle.
                if (recState != clsHelper.RecordingState.Idle)
                    CloseTooltip(GridQuickRecMic);

                // ── 1. Hide all interactive elements first ───────────────────
                CollapseAndResetElement(GridQuickRecMic);
                // CollapseAndResetElement hides each element first so every branch below only has to
                // show what it needs.
                CollapseAndResetElement(GridQuickRecExpandTray);

                // The expanded tray is kept for the states that show it anyway, so
                // it is not toggled off and on again within one update.
                if (!(recState == clsHelper.RecordingState.Recording || recState == clsHelper.RecordingState.Pause
                      || recState == clsHelper.RecordingState.NormalMode || recState == clsHelper.RecordingState.OptionsYesNo))
                    CollapseAndResetElement(GridNormalRecExpandedTray);

                // The loader grid, pulse border, both mic icons, every tray button and the timer
                // all start hidden on each update. The branches below then set only what their
                // state shows.
                CollapseAndResetElement(GridMiciconLoaderAnimation);
                CollapseAndResetElement(PulseBorderAnimation);
                CollapseAndResetElement(MicIcon);
                CollapseAndResetElement(MicHoverIcon);
                CollapseAndResetElement(btnStartMic);
                CollapseAndResetElement(btnStop);
                CollapseAndResetElement(btnPrompt);
                CollapseAndResetElement(btnCancel);
                CollapseAndResetElement(btnOptions);
                CollapseAndResetElement(btnPause);
                CollapseAndResetElement(btnResume);
                CollapseAndResetElement(btnRestart);
                CollapseAndResetElement(btnUploadFile);
                CollapseAndResetElement(lblTimer);
                CollapseAndResetElement(btnLoader);

                // ── 2. Enable interactives for the active state ──────────────
                if (recState == clsHelper.RecordingState.Idle)
                {
                    // For Idle, these three were already collapsed by the reset pass; they are set
                    // again explicitly here.
                    GridNormalRecExpandedTray.Visibility = Visibility.Collapsed;
                    GridMiciconLoaderAnimation.Visibility = Visibility.Collapsed;
                    GridQuickRecExpandTray.Visibility = Visibility.Collapsed;

                    GridQuickRecMic.Visibility = Visibility.Visible;
                    MicHoverIcon.Visibility = Visibility.Visible;

                    MicIcon.Visibility = Visibility.Collapsed;
                    MicIcon.IsHitTestVisible = true;
                    // Passing null to BeginAnimation removes any animation on Opacity. Without it,
                    // a running or held animated value would override the local 1.0 set on the
                    // next line.
                    MicHoverIcon.BeginAnimation(UIElement.OpacityProperty, null);
                    MicHoverIcon.Opacity = 1.0;
                    MicHoverIcon.IsHitTestVisible = true;
                }
                else if (recState == clsHelper.RecordingState.NormalMode)
                {
                    // NormalMode shows the tray with start, prompt, cancel and options;
                    // pause/resume/restart stay disabled until recording starts.
                    GridNormalRecExpandedTray.Visibility = Visibility.Visible;
                    PulseBorderAnimation.Visibility = Visibility.Collapsed;
                    GridMiciconLoaderAnimation.Visibility = Visibility.Collapsed;

                    btnStartMic.Visibility = Visibility.Visible;
                    btnLoader.Visibility = Visibility.Collapsed;
                    btnStop.Visibility = Visibility.Collapsed;
                    btnPrompt.Visibility = Visibility.Visible;
                    lblTimer.Visibility = Visibility.Collapsed;
                    btnResume.Visibility = Visibility.Collapsed;
                    btnPause.Visibility = Visibility.Visible;
                    btnRestart.Visibility = Visibility.Collapsed;
                    btnUploadFile.Visibility = Visibility.Collapsed;
                    btnCancel.Visibility = Visibility.Visible;

                    btnOptions.Visibility = Visibility.Visible;

                    btnPause.IsEnabled = false;
                    btnResume.IsEnabled = false;
                    btnRestart.IsEnabled = false;
                }
                else if (recState == clsHelper.RecordingState.Recording)
                {
                    GridMiciconLoaderAnimation.Visibility = Visibility.Collapsed;
                    GridNormalRecExpandedTray.Visibility = Visibility.Visible;
                    PulseBorderAnimation.Visibility = Visibility.Collapsed;

                    btnStartMic.Visibility = Visibility.Collapsed;
                    btnLoader.Visibility = Visibility.Collapsed;
                    btnStop.Visibility = Visibility.Visible;
                    btnPrompt.Visibility = Visibility.Visible;
                    lblTimer.Visibility = Visibility.Collapsed;
                    btnResume.Visibility = Visibility.Collapsed;
                    btnPause.Visibility = Visibility.Visible;
                    btnRestart.Visibility = Visibility.Collapsed;
                    btnUploadFile.Visibility = Visibility.Collapsed;
                    btnCancel.Visibility = Visibility.Visible;

                    btnOptions.Visibility = Visibility.Visible;
                }
                else if (recState == clsHelper.RecordingState.Processing)
                {
                    GridNormalRecExpandedTray.Visibility = Visibility.Collapsed;
                    // In Processing, only the loader grid becomes visible; every tray button below
                    // is collapsed.
                    GridMiciconLoaderAnimation.Visibility = Visibility.Visible;
                    PulseBorderAnimation.Visibility = Visibility.Collapsed;

                    // The frame loop restarts from the beginning each time Processing is entered.
                    StartLoaderAnimation();

                    // Loader tooltip, shown once layout has run; any state change
                    // closes it again.
                    Dispatcher.BeginInvoke(
                        () => ShowTooltip("Processing audio", MicIconLoaderAnimContainer, 3, false),
                        DispatcherPriority.Loaded);

                    btnStartMic.Visibility = Visibility.Collapsed;
                    btnLoader.Visibility = Visibility.Collapsed;
                    btnStop.Visibility = Visibility.Collapsed;
                    btnPrompt.Visibility = Visibility.Collapsed;
                    lblTimer.Visibility = Visibility.Collapsed;
                    btnResume.Visibility = Visibility.Collapsed;
                    btnPause.Visibility = Visibility.Collapsed;
                    btnRestart.Visibility = Visibility.Collapsed;
                    btnUploadFile.Visibility = Visibility.Collapsed;
                    btnCancel.Visibility = Visibility.Collapsed;

                    btnOptions.Visibility = Visibility.Collapsed;

                    // Only position for Processing when NOT in FirstRun Position step
                    if (clsHelper.defaultPinToRight)
                    {
                        // With pin-to-right on, the pill moves to the right edge. This call passes
                        // false as its second argument, while the Idle/Fail snap later passes
                        // true, true.
                        AdjustMicPositionToRight(true, false);
                    }
                    else
                    {
                        AdjustOverlaySize();
                        // The saved position is restored unless the setup wizard is open on page
                        // index 3. For example, wizard closed restores; open on page 2 restores;
                        // open on page 3 keeps the current spot.
                        if (!clsHelper.isSetupWizardOpen || clsHelper.setupWizardCurrentPageIndex != 3)
                        {
                            Left = lastWindowPosition.X;
                            Top = lastWindowPosition.Y;
                        }
                    }
                }
                else if (recState == clsHelper.RecordingState.Pause)
                {
                    // Pause matches Recording, except that resume is shown in place of pause.
                    GridNormalRecExpandedTray.Visibility = Visibility.Visible;
                    PulseBorderAnimation.Visibility = Visibility.Collapsed;
                    GridMiciconLoaderAnimation.Visibility = Visibility.Collapsed;

                    btnStartMic.Visibility = Visibility.Collapsed;
                    btnLoader.Visibility = Visibility.Collapsed;
                    btnStop.Visibility = Visibility.Visible;
                    btnPrompt.Visibility = Visibility.Visible;
                    lblTimer.Visibility = Visibility.Collapsed;
                    btnResume.Visibility = Visibility.Visible;
                    btnPause.Visibility = Visibility.Collapsed;
                    btnRestart.Visibility = Visibility.Collapsed;
                    btnUploadFile.Visibility = Visibility.Collapsed;
                    btnCancel.Visibility = Visibility.Visible;

                    btnOptions.Visibility = Visibility.Visible;
                }
                else if (recState == clsHelper.RecordingState.Fail)
                {
                    // The fail sound is gated by the record-start sound setting, so turning that
                    // setting off also silences it. The guard above limits it to one play per
                    // entry into Fail.
                    if (clsHelper.defaultRecordStartSound)
                        AudioManager.Play("fail");

                    GridNormalRecExpandedTray.Visibility = Visibility.Visible;
                    PulseBorderAnimation.Visibility = Visibility.Collapsed;
                    GridMiciconLoaderAnimation.Visibility = Visibility.Collapsed;

                    // Fail keeps the tray up with start and upload available.
                    btnStartMic.Visibility = Visibility.Visible;
                    btnLoader.Visibility = Visibility.Collapsed;
                    btnStop.Visibility = Visibility.Collapsed;
                    btnPrompt.Visibility = Visibility.Visible;
                    lblTimer.Visibility = Visibility.Collapsed;
                    btnResume.Visibility = Visibility.Collapsed;
                    btnPause.Visibility = Visibility.Collapsed;
                    btnRestart.Visibility = Visibility.Collapsed;
                    // Among these states, only Fail shows the upload button.
                    btnUploadFile.Visibility = Visibility.Visible;
                    btnCancel.Visibility = Visibility.Visible;

                    btnOptions.Visibility = Visibility.Visible;
                }
                else if (recState == clsHelper.RecordingState.OptionsYesNo)
                {
                    // OptionsYesNo never sets btnLoader, so it stays collapsed from the reset
                    // pass.
                    GridNormalRecExpandedTray.Visibility = Visibility.Visible;
                    PulseBorderAnimation.Visibility = Visibility.Collapsed;
                    GridMiciconLoaderAnimation.Visibility = Visibility.Collapsed;

                    btnStartMic.Visibility = Visibility.Visible;
                    btnStop.Visibility = Visibility.Collapsed;
                    btnPrompt.Visibility = Visibility.Visible;
                    lblTimer.Visibility = Visibility.Collapsed;
                    btnResume.Visibility = Visibility.Collapsed;
                    btnPause.Visibility = Visibility.Visible;
                    btnRestart.Visibility = Visibility.Collapsed;
                    btnUploadFile.Visibility = Visibility.Collapsed;
                    btnCancel.Visibility = Visibility.Visible;

                    btnOptions.Visibility = Visibility.Visible;
                }

                // The normal-mode waveform only animates while the mic is live
                // (Recording); tray states flat-line it, all others hide it.
                if (recState == clsHelper.RecordingState.Recording)
                    StartNormalWaveform();
                else if (recState == clsHelper.RecordingState.Pause || recState == clsHelper.RecordingState.NormalMode
                         || recState == clsHelper.RecordingState.Fail || recState == clsHelper.RecordingState.OptionsYesNo)
                    StopNormalWaveform(false);
                else
                    StopNormalWaveform(true); // Idle, Processing etc.

                // ── 3. Post-UI adjustments ───────────────────────────────────
                AdjustOverlaySize();

                // On Idle or Fail the pill snaps back: to the right edge when
                // pin-to-right is on, otherwise to the saved anchor. Other states
                // stay where the pill currently is.
                if ((recordingState == clsHelper.RecordingState.Idle || recordingState == clsHelper.RecordingState.Fail)
                    && clsHelper.defaultPinToRight)
                {
                    // The condition reads the committed recordingState field, not the captured
                    // recState. The two match unless another call replaced the field before this
                    // lambda ran.
                    AdjustMicPositionToRight(true, true);
                }
                else if (recordingState == clsHelper.RecordingState.Idle || recordingState == clsHelper.RecordingState.Fail)
                {
                    // defaultPinToRight is off: pin to the saved anchor (lastWindowPosition).
                    if (!clsHelper.isSetupWizardOpen || clsHelper.setupWizardCurrentPageIndex != 3)
                    {
                        // This is the same wizard exception as in Processing: an open wizard on
                        // page index 3 leaves the pill where it is.
                        Left = lastWindowPosition.X;
                        Top = lastWindowPosition.Y;
                    }
                }

                // After the final layout change, check whether the mouse sits in a
                // snap zone.
                CheckAndHandleSnapZone();
                // Keep the overlay on screen after the layout changes.
                EnsureWindowWithinScreen();
                // Re-assert topmost once layout has settled.
                Dispatcher.BeginInvoke(new Action(ReassertTopmost), DispatcherPriority.Background);

            }, DispatcherPriority.Normal);
            // Because Invoke is synchronous, this runs only after the UI update has returned. The
            // redundant-Fail path returns earlier and never reaches it.
            ExceptionLogger.Log("[OverlayUI] Final UI adjustments applied", null, clsHelper.MessageDisplayLevel.Info);
        }
    }
}
