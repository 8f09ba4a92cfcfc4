/*
 * Code-behind for a first-run setup wizard window that steps through five pages: mic check,
 * languages, shortcut test, shortcut preview and a use-anywhere intro. The constructor sizes the
 * window, sets shared static wizard flags, hooks key and reposition handlers, builds the page
 * array and a stopped 100 ms timer. Window_Load then fills the UI, starts a muted, looping
 * onboarding video and starts mic-level monitoring for the current page. A shared frmRecord
 * overlay is shown and pinned only while page index 3 is current and is hidden on every other
 * page. OnClosed disposes the cached taskbar icons, stops monitoring and the video, and unhooks
 * the key handlers.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Oauth2.v2;
using Google.Apis.Oauth2.v2.Data;
using Google.Apis.Services;
using Microsoft.Win32;
using NAudio.Wave;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using FendaNo.Helper;
using static FendaNo.clsHelper;

namespace FendaNo
{
    public partial class frmSetupWizard : Window
    {
        /// <summary>
        /// Native SendMessage, used only to send WM_SETICON with the cached big and small icon
        /// handles to this window's HWND.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// For WM_SETICON, wParam chooses which slot is set: ICON_SMALL (0) for the caption and
        /// small views, ICON_BIG (1) for the taskbar and Alt+Tab size.
        /// </summary>
        const int WM_SETICON = 0x80;
        const int ICON_SMALL = 0;
        const int ICON_BIG = 1;

        /// <summary>
        /// Hooked in the constructor, so the video's rounded clip is rebuilt whenever its host
        /// changes size.
        /// </summary>
        private void OnboardingVideoClipHost_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ApplyOnboardingVideoRoundClip();
        }

        /// <summary>
        /// Forces the header mic icon to be visible and fully opaque. The packed StartMicIcon.png
        /// is loaded only when no source is set, so a source assigned in markup is kept. Failures
        /// are logged at debug level and never reach the caller.
        /// </summary>
        private void EnsureHeaderMicIconVisible()
        {
            if (WizardHeaderMicIcon == null)
                return;
            try
            {
                WizardHeaderMicIcon.Visibility = System.Windows.Visibility.Visible;
                WizardHeaderMicIcon.Opacity = 1.0;
                if (WizardHeaderMicIcon.Source == null)
                    WizardHeaderMicIcon.Source = new BitmapImage(new Uri("pack://application:,,,/Resources/StartMicIcon.png"));
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("EnsureHeaderMicIconVisible failed.", ex, MessageDisplayLevel.Debug);
            }
        }

        private void WizardLeftHeroClipHost_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Only a Grid sender gets clipped; any other sender is ignored.
            if (!(sender is Grid host))
                return;

            double w = host.ActualWidth;
            double h = host.ActualHeight;
            // Skips the pass before layout has given a real size, so a zero-sized clip never hides
            // the panel; a later SizeChanged applies it.
            if (w <= 1 || h <= 1)
                return;

            const double maxR = 22.0;
            // Each radius is capped at 22 and at half its own side, so the corners never overlap.
            // For example, a 300 by 30 host gets rx 22 and ry 15.
            double rx = Math.Min(maxR, w / 2.0);
            double ry = Math.Min(maxR, h / 2.0);
            host.Clip = new RectangleGeometry(new Rect(0, 0, w, h), rx, ry);
        }

        /// <summary>
        /// The clip is set on the video element but sized from its host. A single radius comes from
        /// the smaller side: 400 by 200 gives min(22, 100) = 22, and 40 by 30 gives 15.
        /// </summary>
        private void ApplyOnboardingVideoRoundClip()
        {
            if (OnboardingHeroVideo == null || OnboardingVideoClipHost == null)
                return;

            double w = OnboardingVideoClipHost.ActualWidth;
            double h = OnboardingVideoClipHost.ActualHeight;
            if (w <= 1 || h <= 1)
                return;

            const double maxR = 22.0;
            double r = Math.Min(maxR, Math.Min(w, h) / 2.0);
            OnboardingHeroVideo.Clip = new RectangleGeometry(new Rect(0, 0, w, h), r, r);
        }

        private void SetupOnboardingHeroVideo()
        {
            try
            {
                if (OnboardingHeroVideo == null)
                    return;

                string baseDir = AppDomain.CurrentDomain.BaseDirectory;
                // Paths are checked in this order: Resources beside the executable, Resources one
                // folder up, then the executable folder itself. The first file that exists wins.
                string[] candidates =
                {
                    Path.Combine(baseDir, "Resources", "ONBOARD 2.mp4"),
                    Path.GetFullPath(Path.Combine(baseDir, "..", "Resources", "ONBOARD 2.mp4")),
                    Path.Combine(baseDir, "ONBOARD 2.mp4")
                };

                foreach (string path in candidates)
                {
                    if (File.Exists(path))
                    {
                        string fullPath = Path.GetFullPath(path);
                        // UriBuilder with the file scheme and an empty host turns the absolute
                        // path into a file URI. This also escapes the space in the file name.
                        UriBuilder fileUri = new UriBuilder
                        {
                            Scheme = Uri.UriSchemeFile,
                            Host = "",
                            Path = fullPath
                        };
                        OnboardingHeroVideo.Source = fileUri.Uri;
                        // Muted before playback starts; MediaOpened and Loaded set it to zero
                        // again.
                        OnboardingHeroVideo.Volume = 0;
                        // Play is queued at Loaded priority so it runs after the element has been
                        // laid out. A failure is only logged.
                        Dispatcher.BeginInvoke(new Action(() =>
                        {
                            try
                            {
                                OnboardingHeroVideo.Play();
                            }
                            catch (Exception playEx)
                            {
                                ExceptionLogger.Log("OnboardingHeroVideo.Play deferred failed.", playEx, MessageDisplayLevel.Debug);
                            }
                        }), DispatcherPriority.Loaded);
                        ExceptionLogger.Log("Onboarding video source: " + fullPath, null, MessageDisplayLevel.Info);
                        // Returning on the first match means the warning below is logged only when
                        // no candidate file exists.
                        return;
                    }
                }

                ExceptionLogger.Log(
                    "Onboarding video file not found (expected Resources\\ONBOARD 2.mp4 next to app).",
                    null,
                    MessageDisplayLevel.Warning);
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("SetupOnboardingHeroVideo failed.", ex, MessageDisplayLevel.Debug);
            }
        }

        /// <summary>
        /// On Loaded the clip is applied again, and playback is retried if SetupOnboardingHeroVideo
        /// already set a source. Play errors are swallowed.
        /// </summary>
        private void OnboardingHeroVideo_Loaded(object sender, RoutedEventArgs e)
        {
            ApplyOnboardingVideoRoundClip();
            if (OnboardingHeroVideo?.Source != null)
            {
                OnboardingHeroVideo.Volume = 0;
                try { OnboardingHeroVideo.Play(); } catch { }
            }
        }

        /// <summary>
        /// Only logs the playback error; the video area is left as it is and no other source is
        /// tried.
        /// </summary>
        private void OnboardingHeroVideo_MediaFailed(object sender, System.Windows.ExceptionRoutedEventArgs e)
        {
            ExceptionLogger.Log(
                "Onboarding video playback failed (codec / format).",
                e.ErrorException,
                MessageDisplayLevel.Warning);
        }

        /// <summary>
        /// Mutes the element again and queues the clip at Loaded priority, because the natural size
        /// is only known now. It logs duration and dimensions and warns when there is no video
        /// track or the width is zero. Play is called in every case.
        /// </summary>
        private void OnboardingHeroVideo_MediaOpened(object sender, RoutedEventArgs e)
        {
            if (!(sender is MediaElement me))
                return;
            me.Volume = 0;
            Dispatcher.BeginInvoke(new Action(ApplyOnboardingVideoRoundClip), DispatcherPriority.Loaded);
            try
            {
                ExceptionLogger.Log(
                    $"Onboarding video opened: duration={me.NaturalDuration}, " +
                    $"size={me.NaturalVideoWidth}x{me.NaturalVideoHeight}, hasVideo={me.HasVideo}",
                    null,
                    MessageDisplayLevel.Info);
                if (!me.HasVideo || me.NaturalVideoWidth <= 0)
                {
                    ExceptionLogger.Log(
                        "Onboarding MP4 opened but reports no video track — re-encode as H.264/AAC (avoid HEVC-only) or install codec extensions.",
                        null,
                        MessageDisplayLevel.Warning);
                }
            }
            catch { }

            me.Play();
        }

        /// <summary>
        /// Loops the clip by rewinding to zero and playing again each time playback ends.
        /// </summary>
        private void OnboardingHeroVideo_MediaEnded(object sender, RoutedEventArgs e)
        {
            if (!(sender is MediaElement me))
                return;
            me.Position = TimeSpan.Zero;
            me.Play();
        }

        public frmSetupWizard()
        {
            InitializeComponent();
            // Requests a 1080 by 780 window fitted to the screen work area.
            FitWindowToWorkArea(this, 1080, 780);

            if (OnboardingVideoClipHost != null)
                OnboardingVideoClipHost.SizeChanged += OnboardingVideoClipHost_SizeChanged;

            clsHelper.isSetupWizardOpen = true;
            clsHelper.wizardTestHotkeyName = "QuickRecording";
            // Preview key handlers receive keys before child controls do; they are removed again
            // in OnClosed.
            PreviewKeyDown += Wizard_TestPreviewKeyDown;
            PreviewKeyUp += Wizard_TestPreviewKeyUp;
            // Moving or resizing the window, or resizing the MicRecording border, repositions the
            // overlay so it stays pinned to that border.
            LocationChanged += (_, _) => PositionOverlayOnMicRecordingBorder();
            SizeChanged += (_, _) => PositionOverlayOnMicRecordingBorder();
            if (MicRecording != null)
                MicRecording.SizeChanged += (_, _) => PositionOverlayOnMicRecordingBorder();
            ExceptionLogger.Log("Setup Wizard Initialized", null, MessageDisplayLevel.Info);
            frmRecord.EnsureMixpanel();
            // Records the onboarding start with the assembly version, which can be null. The
            // null-conditional call skips tracking when no Mixpanel client exists.
            frmRecord.Mixpanel?.TrackOnboardingStartedAsync(System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString());
            // This sets only the WPF icon; the native taskbar icons are sent later by
            // ApplyWizardTaskbarIcon.
            this.Icon = new BitmapImage(new Uri("pack://application:,,,/Resources/favicon.ico"));
            // SourceInitialized is the first point where the native HWND exists, so the
            // window-style change must wait for it.
            this.SourceInitialized += FrmSetupWizard_SourceInitialized;
            // The order here gives currentPageIndex its meaning and must match WizardStepNames.
            // Index 3 is ShortcutPreview, the page SyncOverlayVisibilityForWizardPage handles
            // differently.
            pages = new UIElement[] { MicCheck, ChooseLanguages, ShortcutTest, ShortcutPreview, UseAnywhereIntro };
            InitializeMicLevelBars();
            UpdateUI();
            // System.Timers.Timer raises Elapsed on a thread-pool thread, not the UI thread. It
            // repeats every 100 ms once Enabled is set and starts disabled here.
            timer = new System.Timers.Timer(100);
            timer.Elapsed += Timer_Tick;
            timer.AutoReset = true;
            timer.Enabled = false;
            stopwatch = new Stopwatch();
        }

        /// <summary>
        /// Each step has its own try block, so a failure in one step does not skip the others. The
        /// video is stopped, closed and given a null source so the media is released.
        /// </summary>
        private void ReleaseWizardHeavyResources()
        {
            try
            {
                StopMicLevelMonitoring();
            }
            catch
            {
            }

            try
            {
                _micDeviceWatchTimer?.Stop();
            }
            catch
            {
            }

            try
            {
                if (OnboardingHeroVideo != null)
                {
                    OnboardingHeroVideo.Stop();
                    OnboardingHeroVideo.Close();
                    OnboardingHeroVideo.Source = null;
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("ReleaseWizardHeavyResources failed.", ex, MessageDisplayLevel.Debug);
            }
        }

        /// <summary>
        /// Makes the wizard a standalone top-level window with its own taskbar button. It clears
        /// the owner, adds WS_EX_APPWINDOW and removes WS_EX_TOOLWINDOW. Errors are logged at debug
        /// level.
        /// </summary>
        private void FrmSetupWizard_SourceInitialized(object sender, EventArgs e)
        {
            try
            {
                IntPtr hwnd = new WindowInteropHelper(this).Handle;
                if (hwnd == IntPtr.Zero)
                    return;

                const int GWL_EXSTYLE = -20;
                const int WS_EX_TOOLWINDOW = 0x00000080;
                const int WS_EX_APPWINDOW = 0x00040000;
                const int GWL_HWNDPARENT = -8;

                // Setting GWL_HWNDPARENT to 0 through SetWindowLong removes the window's owner; an
                // owned window does not get its own taskbar button.
                SetWindowLong(hwnd, GWL_HWNDPARENT, 0);
                int exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
                exStyle |= WS_EX_APPWINDOW;
                exStyle &= ~WS_EX_TOOLWINDOW;
                SetWindowLong(hwnd, GWL_EXSTYLE, exStyle);
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("FrmSetupWizard_SourceInitialized appwindow-style failed.", ex, MessageDisplayLevel.Debug);
            }
        }

        /// <summary>
        /// These are the 32-bit GetWindowLong and SetWindowLong entry points, taking int style
        /// values.
        /// </summary>
        [DllImport("user32.dll")]
        static extern int GetWindowLong(IntPtr hWnd, int nIndex);

        [DllImport("user32.dll")]
        static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

        /// <summary>
        /// Stops DragMove when the user presses on a button, slider, text box, etc. (routed events from children
        /// can still reach the window handler — CaptureMouse on the chrome does not redirect child hit-testing.)
        /// </summary>
        private static bool IsNonDragInteractiveSource(DependencyObject src)
        {
            // Walks up the visual tree from the clicked element. If the element or any ancestor is
            // a button, text box, combo box, slider or scroll viewer, the press is treated as a
            // control click and no drag starts.
            for (; src != null; src = VisualTreeHelper.GetParent(src))
            {
                if (src is ButtonBase or TextBoxBase or System.Windows.Controls.ComboBox or Slider or ScrollViewer)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Builds the big and small icons once from the packed favicon at the system icon sizes and
        /// caches them; later calls only resend WM_SETICON. If the handle is not ready or the
        /// resource is missing, the method returns without sending.
        /// </summary>
        private void ApplyWizardTaskbarIcon()
        {
            try
            {
                IntPtr hwnd = new WindowInteropHelper(this).Handle;
                if (hwnd == IntPtr.Zero)
                    return;

                if (_taskbarIconBig == null)
                {
                    var resInfo = System.Windows.Application.GetResourceStream(
                        new Uri("pack://application:,,,/Resources/favicon.ico"));
                    if (resInfo?.Stream == null)
                        return;
                    using (resInfo.Stream)
                    {
                        // The source icon is disposed once the two sized copies exist; the copies
                        // are disposed in OnClosed.
                        using var source = new Icon(resInfo.Stream);
                        _taskbarIconBig = new Icon(source, System.Windows.Forms.SystemInformation.IconSize);
                        _taskbarIconSmall = new Icon(source, System.Windows.Forms.SystemInformation.SmallIconSize);
                    }
                }

                SendMessage(hwnd, WM_SETICON, (IntPtr)ICON_BIG, _taskbarIconBig.Handle);
                SendMessage(hwnd, WM_SETICON, (IntPtr)ICON_SMALL, _taskbarIconSmall.Handle);
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("ApplyWizardTaskbarIcon failed.", ex, MessageDisplayLevel.Debug);
            }
        }

        /// <summary>
        /// Icons are disposed first, then media and monitoring are released, then the overlay is
        /// untracked and the key handlers removed. Each step swallows its own errors so
        /// base.OnClosed always runs.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            try
            {
                _taskbarIconBig?.Dispose();
                _taskbarIconSmall?.Dispose();
            }
            catch
            {
            }

            ReleaseWizardHeavyResources();

            try { UntrackOverlayForBorder(); } catch { }
            try
            {
                PreviewKeyDown -= Wizard_TestPreviewKeyDown;
                PreviewKeyUp -= Wizard_TestPreviewKeyUp;
            }
            catch
            {
            }

            base.OnClosed(e);
        }

        /// <summary>
        /// Only a left-button press outside the interactive controls starts DragMove.
        /// </summary>
        private void Window_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.ChangedButton != System.Windows.Input.MouseButton.Left)
                return;
            if (e.OriginalSource is DependencyObject src && IsNonDragInteractiveSource(src))
                return;
            DragMove();
        }

        private void Window_Load(object sender, RoutedEventArgs e)
        {
            try
            {
                ExceptionLogger.Log("Setup Wizard Loading UI Elements", null, MessageDisplayLevel.Info);
                // _isInitializing stays true while the controls are filled in and is cleared
                // before mic monitoring is refreshed.
                _isInitializing = true;
                txtAppVersion.Text = "Ver." + clsHelper.defaultAppVersion;
                Activate();
                // Setting Topmost to true and then to false brings the window to the front without
                // leaving it always on top.
                Topmost = true;
                Topmost = false;
                // Queued at Background priority so the icon is sent after loading has finished and
                // the HWND is ready.
                Dispatcher.BeginInvoke(new Action(ApplyWizardTaskbarIcon), DispatcherPriority.Background);
                LoadUserImage();
                EnsureHeaderMicIconVisible();
                UpdateButtonStyles();
                // The first step is marked complete before the step checkboxes are drawn.
                stepCompleted[0] = true;
                UpdateStepCheckboxes();
                // Only the exact values "Translate" and "Transcribe" change the mode UI; any other
                // value leaves it as it is.
                if (clsHelper.defaultAPIToggle == "Translate")
                    ApplyTranscribeTranslatorUI("Translate");
                else if (clsHelper.defaultAPIToggle == "Transcribe")
                    ApplyTranscribeTranslatorUI("Transcribe");
                LoadWizardMicrophoneList();
                SetupOnboardingHeroVideo();
                InitializeWizardLanguagesPage();
                clsHelper.AnimatePopup(MainBorder);
                _isInitializing = false;
                RefreshMicLevelMonitoringForCurrentPage();
                ExceptionLogger.Log("Setup Wizard Loaded Successfully", null, MessageDisplayLevel.Info);
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("Error in Setup Wizard Load." + ex.Message, MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log("Error in Setup Wizard Load.", ex, MessageDisplayLevel.Error);
                // The inner exception is logged when there is one; otherwise the full outer
                // exception is logged.
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "SetupWizardLoad", ex.InnerException?.ToString() ?? ex.ToString(), "Error in Setup Wizard Load.");
            }
        }

        /// <summary>
        /// defaultUserImage is either an http or https URL, matched case-insensitively, or Base64
        /// image data. OnLoad caching reads the whole stream at EndInit, which lets the
        /// MemoryStream be disposed at once. Invalid Base64 throws FormatException, which the catch
        /// reports.
        /// </summary>
        private void LoadUserImage()
        {
            try
            {
                BitmapImage image = new BitmapImage();
                if (clsHelper.defaultUserImage.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    image.BeginInit();
                    image.UriSource = new Uri(clsHelper.defaultUserImage, UriKind.Absolute);
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.EndInit();
                }
                else
                {
                    using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(clsHelper.defaultUserImage)))
                    {
                        image.BeginInit();
                        image.StreamSource = ms;
                        image.CacheOption = BitmapCacheOption.OnLoad;
                        image.EndInit();
                    }
                }
                picImage.Source = image;
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("An unexpected error while loading user profile image." + ex.Message, MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log("Error loading user profile image.", ex, MessageDisplayLevel.Error);
            }
        }

        /// <summary>
        /// Uses an open frmRecord window if there is one, otherwise the prewarmed instance. If
        /// neither exists, nothing happens.
        /// </summary>
        private void ResetOverlayTestRecording()
        {
            try
            {
                frmRecord overlay = System.Windows.Application.Current.Windows.OfType<frmRecord>().FirstOrDefault() ?? frmRecord.PrewarmedInstance;
                overlay?.ResetWizardTestRecording();
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("ResetOverlayTestRecording failed", ex, MessageDisplayLevel.Warning);
            }
        }

        private void SyncOverlayVisibilityForWizardPage()
        {
            try
            {
                frmRecord overlay = System.Windows.Application.Current.Windows.OfType<frmRecord>().FirstOrDefault() ?? frmRecord.PrewarmedInstance;
                if (overlay == null)
                    return;

                // On page 3 the overlay's position is saved once before it is pinned, and only
                // when Left is above -30000. The overlay is then shown, tracked, and positioned at
                // Loaded priority after layout. On every other page it is untracked and hidden.
                if (currentPageIndex == 3)
                {
                    if (!_overlayPrePinPosition.HasValue && overlay.Left > -30000)
                        _overlayPrePinPosition = new System.Windows.Point(overlay.Left, overlay.Top);
                    overlay.ShowQuickRecordingIconForWizard();
                    TrackOverlayForBorder(overlay);
                    Dispatcher.BeginInvoke(new Action(PositionOverlayOnMicRecordingBorder), DispatcherPriority.Loaded);
                }
                else
                {
                    UntrackOverlayForBorder();
                    overlay.HideForWizard();
                }
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("SyncOverlayVisibilityForWizardPage failed", ex, MessageDisplayLevel.Warning);
            }
        }

        /// <summary>
        /// The literal 50 matches BarCount, one smoothed height per bar; the two must be changed
        /// together.
        /// </summary>
        private double[] smoothedHeights = new double[50];
        private const int BarCount = 50;
        private const double BarWidth = 4;
        private const double BarSpacing = 2;
        /// <summary>
        /// Level meter settings: 28 bars, an 8-unit idle height, 3 red caps when idle, and a 480 ms
        /// hold after speech.
        /// </summary>
        private const int MicLevelBarCount = 28;
        private const double MicLevelBarIdleHeight = 8;
        private const int MicLevelIdleRedCapCount = 3;
        private const double MicLevelSpeechHoldMs = 480;
        /// <summary>
        /// One Border per level bar; the array length is fixed by MicLevelBarCount.
        /// </summary>
        private readonly System.Windows.Controls.Border[] _micLevelBorders = new System.Windows.Controls.Border[MicLevelBarCount];
        private WaveInEvent _micMonitorWaveIn;
        private NAudio.CoreAudioApi.WasapiCapture _micMonitorWasapi;
        private DateTime _lastMicActivityUtc = DateTime.MinValue;
        private double _micLevelSmoothed;
        private int _lastMicDeviceCount = -1;
        /// <summary>
        /// Marked volatile so every read fetches the current count rather than a cached value.
        /// </summary>
        private volatile int _micMonitorBufferEvents;
        private int _lastSeenMicBufferEvents = -1;
        private int _micMeterFallbackWaveInIndex = 0;
        private DispatcherTimer _micMeterFallbackTimer;
        private DispatcherTimer _micDeviceWatchTimer;
        private int _micStallTicks;

        private string _lastShortcutGlowSig;
        private readonly List<WizardLanguageOption> _wizardLangCatalog = new List<WizardLanguageOption>();
        private readonly List<WizardLanguageOption> _wizardActiveLanguages = new List<WizardLanguageOption>();
        private readonly ObservableCollection<WizardLanguageOption> _wizardFilteredPickList = new ObservableCollection<WizardLanguageOption>();
        private readonly Dictionary<string, Border> _wizardShortcutChipGlowTargets = new Dictionary<string, Border>(StringComparer.OrdinalIgnoreCase);

        private int _lastRecordingHotkeyGatePageIndex = int.MinValue;
        private string inputFilePath = "";

        /// <summary>
        /// Shared static working paths. The MP3 path comes from swapping the WAV extension, so
        /// chunk.wav becomes chunk.mp3 in the same folder.
        /// </summary>
        private static string _strTemFolder = Path.GetTempPath() + "\\SYTABEXRecording";
        private static string audioFilePath = Path.Combine(_strTemFolder, "chunk.wav");
        private static string mp3FilePath = Path.ChangeExtension(audioFilePath, ".mp3");
        public static bool IsSpellingGrammarSettingComplete = false;

        private int currentPageIndex = 0;
        private UIElement[] pages;
        private int _lastTrackedWizardPage = -1;

        /// <summary>
        /// Has six completion flags while pages holds five elements; index 0 is set to true in
        /// Window_Load.
        /// </summary>
        private bool[] stepCompleted = new bool[6];
        public bool strTranscriber = false;
        public bool strTranslator = false;
        private RecordingState RecStatus = RecordingState.Idle;
        private WaveFileWriter waveWriter;
        private System.Timers.Timer timer;
        private TimeSpan elapsedOffset = TimeSpan.Zero;
        private Stopwatch stopwatch;
        private CancellationTokenSource cts;
        private bool _isInitializing;
        private Icon _taskbarIconBig;
        private Icon _taskbarIconSmall;
        private readonly HashSet<System.Windows.Input.Key> _wizardTestPressedKeys = new System.Collections.Generic.HashSet<System.Windows.Input.Key>();

        private const double PlanLineMinutesPerEmail = 1.5;
        private frmRecord _wizardOverlayTracked;
        private System.Windows.Point? _overlayPrePinPosition;
        private bool _repinningOverlay;
        private IWaveIn recordingCapture;
        private List<float> audioRmsList = new List<float>();

        /// <summary>Analytics names of the pages of pages[], in order.</summary>
        private static readonly string[] WizardStepNames = { "mic_check", "choose_languages", "shortcut_test", "shortcut_preview", "use_anywhere" };

        /// <summary>
        /// Returns the analytics name for a valid index. Any index out of range falls back to
        /// "page_" plus the number, so 7 gives "page_7" and -1 gives "page_-1".
        /// </summary>
        private static string WizardStepName(int index)
        {
            if (index >= 0 && index < WizardStepNames.Length)
                return WizardStepNames[index];
            return "page_" + index;
        }

        /// <summary>Assembly version for analytics.</summary>
        private static string OnboardingVersion()
        {
            // Returns null when the assembly name has no version.
            return System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString();
        }
    }
}
