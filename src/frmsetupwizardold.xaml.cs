/*
 * Runs a four-page onboarding window (mode choice with a trial recording, prompt tone,
 * special-word dictionary, finish), sliding one page out and the next in as the user moves through
 * it. currentPageIndex, pages and stepCompleted drive the step indicator, the Previous button and
 * the Next button, whose "Finish" text switches Next_Click into hiding the window and bringing up
 * a frmRecord window. A trial recording goes from a "try" click through RestartRecording,
 * StartRecording and StartWaveInRecording, which writes microphone buffers to a temp WAV and feeds
 * the waveform. StopRecording, from the stop button or the 60-second timer cap, sets the
 * Processing state that lets the RecordingStopped handler run TranscribeAndPaste and animate the
 * returned text. Dictionary words live in allWords, are drawn 40 tags at a time, and every add or
 * remove sends the whole comma-joined list to the server.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Diagnostics;
using NAudio.Wave;
using NAudio.Lame;
using FendaNo.Helper;

namespace FendaNo
{
    public partial class frmSetupWizardOld : Window
    {
        /// <summary>
        /// Static, so every wizard instance records into the same temp subfolder; each trial
        /// overwrites the previous chunk.wav rather than creating a new file.
        /// </summary>
        private static string _strTemFolder = Path.GetTempPath() + "\\SYTABEXRecording";
        private static string audioFilePath = Path.Combine(_strTemFolder, "chunk.wav");
        /// <summary>
        /// Same folder and base name as the WAV with a .mp3 extension, so each MP3 conversion also
        /// overwrites the last one.
        /// </summary>
        private static string mp3FilePath = Path.ChangeExtension(audioFilePath, ".mp3");
        /// <summary>
        /// Static and public: UpdateButtonStyles reads it at load, so a new wizard instance in the
        /// same process starts with the yes/no highlight left by the last choice.
        /// </summary>
        public static bool IsSpellingGrammarSettingComplete = false;

        /// <summary>
        /// Index into pages and stepCompleted; Next and Previous keep it between 0 and pages.Length
        /// - 1.
        /// </summary>
        private int currentPageIndex = 0;
        private UIElement[] pages;
        private double[] smoothedHeights = new double[BarCount];
        private const int BarCount = 50;
        private const double BarWidth = 4;
        private const double BarSpacing = 2;

        /// <summary>
        /// Both views filter localPromptList each time they are read, so they only refresh on
        /// screen when the bindings are rebuilt (DataContext set to null and back to this); a null
        /// list yields an empty sequence instead of throwing.
        /// </summary>
        public IEnumerable<Model.UserPromptViewModel> DefaultPrompts => localPromptList?.Where(p => p.IsDefaultPrompt) ?? Enumerable.Empty<Model.UserPromptViewModel>();
        public IEnumerable<Model.UserPromptViewModel> UserPrompts => localPromptList?.Where(p => !p.IsDefaultPrompt) ?? Enumerable.Empty<Model.UserPromptViewModel>();
        private ObservableCollection<Model.UserPromptViewModel> localPromptList = new ObservableCollection<Model.UserPromptViewModel>();

        /// <summary>
        /// Flags read and cleared by UpdateTranscribeTranslator: each one applies its mode once and
        /// is then reset to false.
        /// </summary>
        public bool strTranscriber;
        public bool strTranslator;
        private string inputFilePath = "";
        /// <summary>
        /// Set to Recording by StartRecording and to Processing by StopRecording;
        /// WaveIn_RecordingStopped only transcribes while it is Processing.
        /// </summary>
        private clsHelper.RecordingState RecStatus;

        /// <summary>
        /// A System.Timers.Timer raises Elapsed on a thread-pool thread, which is why Timer_Tick
        /// marshals all its work onto the UI dispatcher.
        /// </summary>
        private System.Timers.Timer timer;
        private Stopwatch stopwatch;
        /// <summary>
        /// Replaced with a new source on each transcription; its token is handed to the
        /// transcription call.
        /// </summary>
        private CancellationTokenSource cts;
        /// <summary>
        /// One flag per page, indexed the same way as pages; UpdateStepCheckboxes turns each flag
        /// into a checkmark or a step number.
        /// </summary>
        private bool[] stepCompleted = new bool[4]; // Track state for 4 steps
        /// <summary>
        /// While true, the mode button handlers return at once, so the mode highlight applied
        /// during Window_Load is not sent back to the server.
        /// </summary>
        private bool _isInitializing = false; // Suppress save events during Window_Load initialization
        /// <summary>
        /// Added to the stopwatch time only for display; StartRecording sets it to one second, so
        /// after 4.2 s of recording the label already reads 00:05.
        /// </summary>
        private TimeSpan elapsedOffset = TimeSpan.Zero;

        private WaveInEvent waveIn;
        private WaveFileWriter waveWriter;
        /// <summary>
        /// One RMS value per captured buffer; cleared when a new capture starts and when the UI is
        /// reset after transcription.
        /// </summary>
        private List<float> audioRmsList = new List<float>();

        /// <summary>
        /// allWords is the full sorted dictionary, filteredWords the subset matching the search
        /// box, and currentIndex how many of filteredWords already have tags in WordTagPanel.
        /// </summary>
        private List<string> allWords = new List<string>();
        private string[] filteredWords = Array.Empty<string>();
        private int currentIndex = 0;
        /// <summary>
        /// Serves as the number of tags added per batch and also as the capture buffer length in
        /// milliseconds in StartWaveInRecording.
        /// </summary>
        private const int BatchSize = 40;

        /// <summary>
        /// Builds the page list and the recording timer; UpdateUI runs before the window shows, so
        /// the Previous button starts hidden on page 0.
        /// </summary>
        public frmSetupWizardOld()
        {
            InitializeComponent();
            ExceptionLogger.Log("Setup Wizard Initialized", null, clsHelper.MessageDisplayLevel.Info);

            Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/NotifyIcon.ico"));
            // Order matters: position i here must match stepCompleted[i] and the i-th step
            // indicator, and the last entry is the page that turns Next into Finish.
            pages = new UIElement[] { AudioTranscribe, PromptToneSelection, SpecialWordDictionary, Done };
            UpdateUI();

            // Ticks every 100 ms to refresh the timer label, but stays disabled until
            // StartRecording starts it.
            timer = new System.Timers.Timer(100);
            timer.Elapsed += Timer_Tick;
            timer.AutoReset = true;
            timer.Enabled = false;
            stopwatch = new Stopwatch();
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // WPF's DragMove requires the left button to be held, so other buttons are filtered
            // out before calling it.
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        private void Window_Load(object sender, RoutedEventArgs e)
        {
            try
            {
                ExceptionLogger.Log("\n━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━\n[SETUP-FLOW] ▶ STEP 1: SETUP WIZARD OPENED (first-time onboarding)\n━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━", null, clsHelper.MessageDisplayLevel.Info);
                // Raised before any control state is set and lowered after the saved mode is
                // applied, so the button handlers skip saving while the window sets itself up.
                _isInitializing = true;
                txtAppVersion.Text = "Ver." + clsHelper.defaultAppVersion;
                LoadUserImage();
                UpdateButtonStyles();
                ExceptionLogger.Log("\n[SETUP-FLOW] ▶ STEP 2: Loading prompts + special-word dictionary", null, clsHelper.MessageDisplayLevel.Info);
                LoadPrompts();
                // LoadSpecialWords is async void and parses the word list on a worker thread, so
                // the tags may appear after this method has already returned.
                LoadSpecialWords();
                // On first load, mark the intro (index 0) as done and reflect in UI
                stepCompleted[0] = true;
                UpdateStepCheckboxes();
                // Only the two known toggle values highlight a card; any other stored value leaves
                // both cards unselected.
                if (clsHelper.defaultAPIToggle == "Translate")
                    ApplyTranscribeTranslatorUI("Translate");
                else if (clsHelper.defaultAPIToggle == "Transcribe")
                    ApplyTranscribeTranslatorUI("Transcribe");
                clsHelper.AnimatePopup(MainBorder);
                _isInitializing = false;
                ExceptionLogger.Log($"[SETUP-FLOW] Wizard ready (mode={clsHelper.defaultAPIToggle})", null, clsHelper.MessageDisplayLevel.Info);
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("Error in Setup Wizard Load." + ex.Message, clsHelper.MessageDisplayLevel.Error,5);
                ExceptionLogger.Log("[SETUP-FLOW] ❌ Error in Setup Wizard Load", ex, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "SetupWizardLoad", ex.InnerException?.ToString() ?? ex.ToString(), "Error in Setup Wizard Load.");
            }
        }

        /// <summary>
        /// The profile image is stored either as an http(s) URL or as a Base64 string; invalid
        /// Base64 or a null value throws and ends up in the catch, which shows and logs the error
        /// without failing the window load.
        /// </summary>
        private void LoadUserImage()
        {
            try
            {
                var image = new System.Windows.Media.Imaging.BitmapImage();

                if (clsHelper.defaultUserImage.StartsWith("http", StringComparison.OrdinalIgnoreCase))
                {
                    image.BeginInit();
                    image.UriSource = new Uri(clsHelper.defaultUserImage, UriKind.Absolute);
                    // For a URL the bitmap downloads the image itself; OnLoad keeps the decoded
                    // result in memory once it arrives.
                    image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                    image.EndInit();
                }
                else
                {
                    byte[] imageBytes = Convert.FromBase64String(clsHelper.defaultUserImage);
                    using (var ms = new MemoryStream(imageBytes))
                    {
                        image.BeginInit();
                        image.StreamSource = ms;
                        // OnLoad makes EndInit read the whole stream right away, which is what
                        // allows the MemoryStream to be disposed when the using block ends.
                        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        image.EndInit();
                    }
                }
                picImage.Source = image;
            }
            catch(Exception ex)
            {
                clsHelper.ShowMessage("An unexpected error while loading user profile image."+ ex.Message, clsHelper.MessageDisplayLevel.Error,5);
                ExceptionLogger.Log("Error loading user profile image.", ex, clsHelper.MessageDisplayLevel.Error);
            }
        }

        private void Next_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Finish is taken only when both the index is on the last page and the button text
                // was set to "Finish" by UpdateUI; otherwise the click advances a page.
                if (currentPageIndex == pages.Length - 1 && btnNext.Content.ToString() == "Finish")
                {
                    ExceptionLogger.Log("\n[SETUP-FLOW] ▶ STEP FINISH: Wizard complete — closing and opening main window", null, clsHelper.MessageDisplayLevel.Info);
                    // The writer is disposed first so its handle on the WAV is released; a handle
                    // still held elsewhere makes the delete throw IOException, which only raises a
                    // toast.
                    if (waveWriter != null)
                    {
                        waveWriter?.Dispose();
                        waveWriter = null;
                    }
                    if (File.Exists(audioFilePath))
                    {
                        try
                        {
                            File.Delete(audioFilePath);
                        }
                        catch (IOException)
                        {
                            Control.ucToastMessage.ShowToast("File is in use. Please try again later.",5, clsHelper.MessageDisplayLevel.Warning);
                        }
                    }
                    stepCompleted[stepCompleted.Length - 1] = true;

                    // Hide, not Close, so the Closed handler and its microphone and word-list
                    // cleanup do not run on this path.
                    Hide();
                    clsHelper.isSetupWizardOpen = false;

                    // If already open, bring it to front
                    var existing = Application.Current.Windows.OfType<frmRecord>().FirstOrDefault();

                    if (existing != null)
                    {
                        existing.Show();
                        existing.Topmost = true;
                        ExceptionLogger.Log("[SETUP-FLOW] Returned to existing frmRecord window", null, clsHelper.MessageDisplayLevel.Info);
                    }
                    else
                    {
                        // Or restore if closed
                        frmRecord mainRecord = new frmRecord();
                        mainRecord.Show();
                        mainRecord.Topmost = true;
                        ExceptionLogger.Log("[SETUP-FLOW] Opened new frmRecord window", null, clsHelper.MessageDisplayLevel.Info);
                    }
                    ExceptionLogger.Log("\n━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━\n[SETUP-FLOW] ✅ SETUP WIZARD COMPLETE\n━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━━\n", null, clsHelper.MessageDisplayLevel.Info);
                   
                }
                else
                {
                    // Mark current page as complete
                    stepCompleted[currentPageIndex] = true;
                    UpdateStepCheckboxes();
                    // Example from page 0: step 0 is checked, pages 0 to 1 slide, the index
                    // becomes 1, step 1 is checked as well, and UpdateUI shows Previous; reaching
                    // index 3 turns the button into Finish.
                    int oldIndex = currentPageIndex;
                    int newIndex = currentPageIndex + 1;
                    SlideToPage(oldIndex, newIndex, forward: true);
                    currentPageIndex++;
                    // The page being moved to is checked as soon as it appears, so the indicator
                    // marks the page on screen as done and not only the pages already left.
                    stepCompleted[currentPageIndex] = true;
                    UpdateStepCheckboxes();
                    UpdateUI();
                    ExceptionLogger.Log($"\n[SETUP-FLOW] ▶ STEP NEXT: Advanced from page {oldIndex+1} → {newIndex+1}", null, clsHelper.MessageDisplayLevel.Info);
                }
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("Error occurred in Next_Click Button." + ex.Message, clsHelper.MessageDisplayLevel.Error,5);
                ExceptionLogger.Log("[SETUP-FLOW] ❌ Next_Click failed", ex, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "Next_ClickButton", ex.InnerException?.ToString() ?? ex.ToString(), "Error occurred in Next_Click.");
            }
        }

        private void Previous_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // On page 0 the click does nothing, so the index never goes below zero.
                if (currentPageIndex > 0)
                {
                    int oldIndex = currentPageIndex;
                    int newIndex = currentPageIndex - 1;
                    // Unchecks the page being left, so going back from page 3 to page 2 removes
                    // step 3's checkmark while step 2 stays checked.
                    stepCompleted[oldIndex] = false;
                    // Decremented before UpdateStepCheckboxes so the connector colours already
                    // match the page being returned to.
                    currentPageIndex--;
                    UpdateStepCheckboxes();
                    // Slide out the old page (left to right)
                    SlideToPage(oldIndex, newIndex, forward: false);

                    UpdateUI();
                    ExceptionLogger.Log($"\n[SETUP-FLOW] ▶ STEP BACK: Returned from page {oldIndex+1} → {newIndex+1}", null, clsHelper.MessageDisplayLevel.Info);
                }
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("Error occurred in Previous_Click Button."+ex.Message, clsHelper.MessageDisplayLevel.Error,5);
                ExceptionLogger.Log("[SETUP-FLOW] ❌ Previous_Click failed", ex, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "Previous_ClickButton", ex.InnerException?.ToString() ?? ex.ToString(), "Error occurred in Previous_Click.");
            }
        }

        /// <summary>
        /// Sends each of the four flags to its own ellipse, checkmark and labels, then colours the
        /// connectors by page: on page 1, connectors 1 and 2 are blue and connector 3 is gray.
        /// </summary>
        private void UpdateStepCheckboxes()
        {
            // Step 1
            UpdateStepVisual(EllipseStep1, CheckStep1, stepCompleted[0],TextStep1,txtStep1);

            // Step 2
            UpdateStepVisual(EllipseStep2, CheckStep2, stepCompleted[1],TextStep2,txtStep2);

            // Step 3
            UpdateStepVisual(EllipseStep3, CheckStep3, stepCompleted[2],TextStep3,txtStep3);

            // Step 4
            UpdateStepVisual(EllipseStep4, CheckStep4, stepCompleted[3],TextStep4,txtStep4);

            // The index never drops below zero, so this connector is always blue.
            Connector1.Fill = currentPageIndex >= 0 ? Brushes.DodgerBlue : Brushes.Gray;
            Connector2.Fill = currentPageIndex >= 1 ? Brushes.DodgerBlue : Brushes.Gray;
            Connector3.Fill = currentPageIndex >= 2 ? Brushes.DodgerBlue : Brushes.Gray;
        }

        /// <summary>
        /// A complete step shows the gradient ellipse and the checkmark in place of textblock and
        /// turns textColor white; an incomplete step removes the style, shows textblock again and
        /// turns textColor gray.
        /// </summary>
        private void UpdateStepVisual(System.Windows.Shapes.Ellipse ellipse, Image checkmark, bool isComplete, TextBlock textColor,TextBlock textblock)
        {
            if (isComplete)
            {
                // A locally set Fill outranks a style setter in WPF, so the local value is cleared
                // first to let the gradient style's fill show.
                ellipse.ClearValue(System.Windows.Shapes.Ellipse.FillProperty);
                ellipse.Style = (Style)FindResource("GradientEllipseStyle");
                checkmark.Visibility = Visibility.Visible;
                textblock.Visibility = Visibility.Hidden;
                textColor.Foreground = Brushes.White;
            }
            else
            {
                ellipse.Style = null;
                checkmark.Visibility = Visibility.Hidden;
                textblock.Visibility = Visibility.Visible;
                textColor.Foreground = Brushes.Gray;
            }
        }

        /// <summary>
        /// Animates both pages in one storyboard over 300 ms with cubic ease-in-out: forward moves
        /// the old page to the left and brings the new one in from the right, backward does the
        /// opposite. With a 600 px panel going forward, the old page moves 0 to -600 and the new
        /// page 600 to 0. When the animation ends, the old page is hidden and both transforms are
        /// removed so the pages rest at their layout positions.
        /// </summary>
        private void SlideToPage(int fromIndex, int toIndex, bool forward)
        {
            var fromPage = pages[fromIndex];
            var toPage = pages[toIndex];

            // The slide distance is the panel's laid-out width; a width of 0 means the pages do
            // not visibly move and only swap when the storyboard completes.
            double panelWidth = RightPanel.ActualWidth;

            double enterX, exitX;

            if (forward)
            {
                exitX = -panelWidth; // Current moves left
                enterX = panelWidth;  // Next starts from right
            }
            else
            {
                exitX = panelWidth;  // Current moves right
                enterX = -panelWidth; // Previous starts from left
            }

            double visibleX = 0;

            // Setup initial positions
            fromPage.RenderTransform = new TranslateTransform { X = visibleX };
            // Each call gives both pages a new TranslateTransform; the property path below only
            // resolves because a TranslateTransform has been assigned as RenderTransform here.
            toPage.RenderTransform = new TranslateTransform { X = enterX };
            // The incoming page is made visible before the animation starts so it can be seen
            // sliding in from off-screen.
            toPage.Visibility = Visibility.Visible;

            var sb = new System.Windows.Media.Animation.Storyboard();

            // Animate "from" page sliding out
            var exitAnim = new System.Windows.Media.Animation.DoubleAnimation(visibleX, exitX, TimeSpan.FromMilliseconds(300))
            {
                EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut }
            };
            System.Windows.Media.Animation.Storyboard.SetTarget(exitAnim, fromPage);
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(exitAnim, new PropertyPath("RenderTransform.(TranslateTransform.X)"));

            // Animate "to" page sliding in
            var enterAnim = new System.Windows.Media.Animation.DoubleAnimation(enterX, visibleX, TimeSpan.FromMilliseconds(300))
            {
                EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut }
            };
            System.Windows.Media.Animation.Storyboard.SetTarget(enterAnim, toPage);
            System.Windows.Media.Animation.Storyboard.SetTargetProperty(enterAnim, new PropertyPath("RenderTransform.(TranslateTransform.X)"));

            // Add animations
            sb.Children.Add(exitAnim);
            sb.Children.Add(enterAnim);

            // On completion of animation
            sb.Completed += (s, e) =>
            {
                // Hiding the old page at the end, not the start, keeps it on screen while it
                // slides out.
                fromPage.Visibility = Visibility.Hidden;
                fromPage.RenderTransform = null;
                toPage.RenderTransform = null;
            };

            sb.Begin();
        }

        /// <summary>
        /// Hides Previous on page 0 and sets the Next button text; the "Finish" text on the last
        /// page is what Next_Click checks to end the wizard, and that page's step is checked at the
        /// same time.
        /// </summary>
        private void UpdateUI()
        {
            btnPrevious.Visibility = currentPageIndex == 0 ? Visibility.Hidden : Visibility.Visible;

            if (currentPageIndex == pages.Length - 1)
            {
                btnNext.Content = "Finish";
                stepCompleted[currentPageIndex] = true;
                UpdateStepCheckboxes();
            }
            else
            {
                btnNext.Content = "Next";
            }
        }

        private void Close_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The window closes only after the close animation calls back; closing raises the
            // window's Closed event, and frmRecord is then reused or created and set
            // always-on-top.
            clsHelper.AnimatePopupClose(MainBorder, () =>
            {
                Close();
                clsHelper.isSetupWizardOpen = false;
                // If already open, bring it to front
                Application.Current.Dispatcher.Invoke(() =>
                {
                    var existing = Application.Current.Windows
                        .OfType<frmRecord>()
                        .FirstOrDefault();

                    if (existing != null)
                    {
                        existing.Show();
                        existing.SetWindowAlwaysOnTop();
                    }
                    else
                    {
                        // Or restore if closed
                        frmRecord mainRecord = new frmRecord();
                        mainRecord.Show();
                        mainRecord.SetWindowAlwaysOnTop();
                    }
                });
            });
        }

        /// <summary>
        /// Sends the current clsHelper.defaultAPIToggle to the server and reloads prompt settings
        /// only when a non-null result comes back. The inner catch shows, logs and records any
        /// failure; the outer catch is reached only if that handling itself throws.
        /// </summary>
        private async Task SaveTranscribeTranslatorPreferenceAsync()
        {
            try
            {
                try
                {
                    var result = await Helper.APIHelper.UpdateAudioTranscribeAPIToUse(clsHelper.defaultAPIToggle);
                    if (result != null)
                    {
                        await clsHelper.LoadPromptSettings();
                    }
                }
                catch (Exception ex)
                {
                    clsHelper.ShowMessage("Error occurred while save user preferenece Transcibe/Translate." + ex.Message, clsHelper.MessageDisplayLevel.Error,5);
                    ExceptionLogger.Log("Error occurred while save user preferenece Transcibe/Translate.", ex, clsHelper.MessageDisplayLevel.Error);
                    ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "UpdateTranscribeTranslator", ex.InnerException?.ToString() ?? ex.ToString(), "Error occurred while save user preferenece Transcibe/Translate.");
                }
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("Error occurred while saving user preference." + ex.Message, clsHelper.MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log("Error saving Transcribe/Translate preference.", ex, clsHelper.MessageDisplayLevel.Error);
            }
        }

        /// <summary>
        /// Hides the trial controls and clears old output, then highlights the chosen card with the
        /// gradient brush, shows its "try" label and swaps in the blue icon, and resets the other
        /// card to white and dark gray. Writing clsHelper.defaultAPIToggle here is what the later
        /// save sends. A mode string other than the two known values only resets the trial area.
        /// </summary>
        private void ApplyTranscribeTranslatorUI(string mode)
        {
            btnRecording.Visibility = Visibility.Hidden;
            btnRefinedText.Visibility = Visibility.Hidden;
            txtRefinedOutput.Text = "";

            if (mode == "Transcribe")
            {
                clsHelper.defaultAPIToggle = "Transcribe";
                btnTranscriber.Foreground = (Brush)this.FindResource("GoogleGradientBrush");
                btnTranscriber.BorderBrush = (Brush)this.FindResource("GoogleGradientBrush");
                brdrTranscriber.BorderBrush = (Brush)this.FindResource("GoogleGradientBrush");
                lblTranscribeTry.Visibility = Visibility.Visible;
                imgTranscriber.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/BlueTranscribe.png"));

                lblTranslatorTry.Visibility = Visibility.Hidden;
                btnTranslator.Foreground = Brushes.White;
                btnTranslator.BorderBrush = new SolidColorBrush(Color.FromRgb(34, 34, 34));
                brdrTranslator.BorderBrush = new SolidColorBrush(Color.FromRgb(46, 46, 46));
                imgTranslator.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Translator.png"));
            }
            else if (mode == "Translate")
            {
                clsHelper.defaultAPIToggle = "Translate";
                btnTranslator.Foreground = (Brush)this.FindResource("GoogleGradientBrush");
                btnTranslator.BorderBrush = (Brush)this.FindResource("GoogleGradientBrush");
                brdrTranslator.BorderBrush = (Brush)this.FindResource("GoogleGradientBrush");
                lblTranslatorTry.Visibility = Visibility.Visible;
                imgTranslator.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/BlueTranslator.png"));

                lblTranscribeTry.Visibility = Visibility.Hidden;
                btnTranscriber.Foreground = Brushes.White;
                btnTranscriber.BorderBrush = new SolidColorBrush(Color.FromRgb(34, 34, 34));
                brdrTranscriber.BorderBrush = new SolidColorBrush(Color.FromRgb(46, 46, 46));
                imgTranscriber.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Transcriber.png"));
            }
        }

        /// <summary>
        /// Applies whichever of the two public flags is set and then clears it; if both are set,
        /// Translate wins because its block runs second. Besides the UI, each branch sets the
        /// transcription model name in clsHelper. The server update runs afterwards, but its result
        /// is not checked and prompt settings are not reloaded, unlike
        /// SaveTranscribeTranslatorPreferenceAsync.
        /// </summary>
        private async void UpdateTranscribeTranslator()
        {
            ExceptionLogger.Log($"\n[SETUP-FLOW] ▶ Mode switch — strTranscriber={strTranscriber}, strTranslator={strTranslator}", null, clsHelper.MessageDisplayLevel.Info);
            btnRecording.Visibility = Visibility.Hidden;
            btnRefinedText.Visibility = Visibility.Hidden;
            txtRefinedOutput.Text = "";

            if (strTranscriber)
            {
                clsHelper.defaultAPIToggle = "Transcribe";
                clsHelper.defaultwhisperModel = "gpt-4o-mini-transcribe";
                btnTranscriber.Foreground = (Brush)this.FindResource("GoogleGradientBrush");
                btnTranscriber.BorderBrush = (Brush)this.FindResource("GoogleGradientBrush");
                brdrTranscriber.BorderBrush = (Brush)this.FindResource("GoogleGradientBrush");
                lblTranscribeTry.Visibility = Visibility.Visible;
                imgTranscriber.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/BlueTranscribe.png"));
                strTranscriber = false;

                lblTranslatorTry.Visibility = Visibility.Hidden;
                btnTranslator.Foreground = Brushes.White;
                btnTranslator.BorderBrush = new SolidColorBrush(Color.FromRgb(34, 34, 34));
                brdrTranslator.BorderBrush = new SolidColorBrush(Color.FromRgb(46, 46, 46));
                imgTranslator.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Translator.png"));
            }

            if (strTranslator)
            {
                clsHelper.defaultAPIToggle = "Translate";
                clsHelper.defaultwhisperModel = "whisper-1";
                btnTranslator.Foreground = (Brush)this.FindResource("GoogleGradientBrush");
                btnTranslator.BorderBrush = (Brush)this.FindResource("GoogleGradientBrush");
                brdrTranslator.BorderBrush = (Brush)this.FindResource("GoogleGradientBrush");
                lblTranslatorTry.Visibility = Visibility.Visible;
                imgTranslator.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/BlueTranslator.png"));
                strTranslator = false;

                lblTranscribeTry.Visibility = Visibility.Hidden;
                btnTranscriber.Foreground = Brushes.White;
                btnTranscriber.BorderBrush = new SolidColorBrush(Color.FromRgb(34, 34, 34));
                brdrTranscriber.BorderBrush = new SolidColorBrush(Color.FromRgb(46, 46, 46));
                imgTranscriber.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/Resources/Transcriber.png"));
            }

            try
            {
                var result = await Helper.APIHelper.UpdateAudioTranscribeAPIToUse(clsHelper.defaultAPIToggle);
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("Error occurred while save user preferenece Transcibe/Translate." + ex.Message, clsHelper.MessageDisplayLevel.Error,5);
                ExceptionLogger.Log("Error occurred while save user preferenece Transcibe/Translate.", ex, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "UpdateTranscribeTranslator", ex.InnerException?.ToString() ?? ex.ToString(), "Error occurred while save user preferenece Transcibe/Translate.");
            }
        }

        private async void btnTranslator_Click(object sender, RoutedEventArgs e)
        {
            // Skipped during Window_Load so the saved mode applied at startup is not sent back to
            // the server.
            if (_isInitializing) return;
            ApplyTranscribeTranslatorUI("Translate");
            await SaveTranscribeTranslatorPreferenceAsync();
        }

        private async void btnTranscriber_Click(object sender, RoutedEventArgs e)
        {
            if (_isInitializing) return;
            ApplyTranscribeTranslatorUI("Transcribe");
            await SaveTranscribeTranslatorPreferenceAsync();
        }

        /// <summary>
        /// Places the trial recording and result controls in grid rows 5 and 6 under the translator
        /// card (the transcriber's handler uses rows 2 and 3), clears any earlier result, and then
        /// starts a new recording.
        /// </summary>
        private void lblTranslatorTry_Click(object sender, RoutedEventArgs e)
        {
            // Set Grid Row
            Grid.SetRow(btnRecording, 5);
            Grid.SetRow(btnRefinedText, 6);

            btnRecording.Visibility = Visibility.Visible;
            btnRefinedText.Visibility = Visibility.Hidden;
            txtRefinedOutput.Text = "";
            brdrTranslator.Margin = new Thickness(0, 8, 0, 12);
            brdrTranscriber.Margin = new Thickness(0, 8, 0, 12);

            // RestartRecording releases any capture still open before StartRecording opens a new
            // one, so two devices never write to the same WAV.
            RestartRecording();
            StartRecording();
        }

        private void lblTranscribeTry_Click(object sender, RoutedEventArgs e)
        {
            Grid.SetRow(btnRecording, 2);
            Grid.SetRow(btnRefinedText, 3);

            btnRecording.Visibility = Visibility.Visible;
            btnRefinedText.Visibility = Visibility.Hidden;
            txtRefinedOutput.Text = "";
            brdrTranslator.Margin = new Thickness(0, 8, 0, 12);
            brdrTranscriber.Margin = new Thickness(0, 8, 0, 12);

            RestartRecording();
            StartRecording();
        }

        /// <summary>
        /// Puts the stop button back in place of the loader, releases the microphone and WAV
        /// writer, stops the timer and zeroes the stopwatch and label. RecStatus is left unchanged
        /// here.
        /// </summary>
        private void RestartRecording()
        {
            try
            {
                ExceptionLogger.Log("Restarting Recording...", null, clsHelper.MessageDisplayLevel.Info);
                btnStopRecording.Visibility = Visibility.Visible;
                btnLoader.Visibility = Visibility.Hidden;

                waveIn?.StopRecording();
                waveIn?.Dispose();
                waveIn = null;

                waveWriter?.Dispose();
                waveWriter = null;

                timer.Stop(); // Stop the timer
                stopwatch.Reset(); // Reset stopwatch

                txtRecordingTimer.Text = "00:00"; // Reset display text
                ExceptionLogger.Log("Recording Restarted Successfully", null, clsHelper.MessageDisplayLevel.Info);
            }
            catch(Exception ex)
            {
                clsHelper.ShowMessage("Recording restart failed: " + ex.Message, clsHelper.MessageDisplayLevel.Error,5);
                ExceptionLogger.Log("Error occurred while restart recording.", ex, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "RestartRecording", ex.InnerException?.ToString() ?? ex.ToString(), "Error occurred while restart recording.");
            }
        }

        /// <summary>
        /// async void, so callers cannot await it; errors are caught and shown here.
        /// </summary>
        private async void StartRecording()
        {
            try
            {
                ExceptionLogger.Log("StartRecording triggered.", null, clsHelper.MessageDisplayLevel.Info);
                if (clsHelper.defaultRecordStartSound)
                {
                    Helper.AudioManager.Play("start");
                }

                // Display-only offset: the label runs one second ahead of the stopwatch for the
                // whole recording.
                elapsedOffset = TimeSpan.FromSeconds(1);
                // Set before the device starts so that a later StopRecording can move it to
                // Processing, the only state the stop handler transcribes in.
                RecStatus = clsHelper.RecordingState.Recording;
                // Lets the dispatcher render the button changes before timing starts and the
                // microphone is opened.
                await Dispatcher.Yield(DispatcherPriority.Render);
                stopwatch.Restart();
                timer.Start();
                try
                {
                    StartWaveInRecording();
                }
                catch (Exception ex)
                {
                    clsHelper.ShowMessage("Recording start failed: " + ex.Message, clsHelper.MessageDisplayLevel.Error,5);
                    ExceptionLogger.Log("Error occurred while Start Recording.", ex, clsHelper.MessageDisplayLevel.Error);
                }
            }
            catch(Exception ex)
            {
                clsHelper.ShowMessage("Error occurred while Start Recording."+ex.Message, clsHelper.MessageDisplayLevel.Error,5);
                ExceptionLogger.Log("Error occurred while Start Recording.", ex, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "StartRecording", ex.InnerException?.ToString() ?? ex.ToString(), "Error occurred while Start Recording.");
            }
        }

        /// <summary>
        /// Sets Processing before stopping the device because the RecordingStopped handler checks
        /// that state to decide whether to transcribe. Disposing the WAV writer completes the WAV
        /// file before conversion reads it. The window is dimmed to 0.95 opacity and the loader
        /// replaces the stop button until the result is shown.
        /// </summary>
        private void StopRecording()
        {
            try
            {
                ExceptionLogger.Log("StopRecording triggered.", null, clsHelper.MessageDisplayLevel.Info);
                this.Opacity = 0.95;
                RecStatus = clsHelper.RecordingState.Processing;
                btnStopRecording.Visibility = Visibility.Hidden;
                btnLoader.Visibility = Visibility.Visible;
                if (clsHelper.defaultRecordStartSound)
                {   
                    Helper.AudioManager.Play("stop");
                }
                if (waveIn != null)
                {
                    waveIn.StopRecording();
                    waveIn.Dispose();
                    waveIn = null;
                }
                waveWriter?.Dispose();
                waveWriter = null;
                stopwatch.Stop();
                timer.Stop();
            }
            catch(Exception ex)
            {
                clsHelper.ShowMessage("Failed to stop recording: " + ex.Message, clsHelper.MessageDisplayLevel.Error,5);
                ExceptionLogger.Log("Failed to stop recording.", ex, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "StopRecording", ex.InnerException?.ToString() ?? ex.ToString(), "StopRecording: Failed to stop recording.");
            }
        }

        /// <summary>
        /// Opens the microphone and streams its buffers into a new WAV. DisposeWaveIn runs first so
        /// a previous device and its handlers are detached; a failed delete of the old WAV is
        /// ignored and the new writer then replaces it.
        /// </summary>
        public void StartWaveInRecording()
        {
            try
            {
                DisposeWaveIn();

                if (!Directory.Exists(_strTemFolder))
                    Directory.CreateDirectory(_strTemFolder);

                if (File.Exists(audioFilePath))
                {
                    try { File.Delete(audioFilePath); } catch { }
                }

                waveformControl.Clear();
                audioRmsList.Clear();

                // An out-of-range index falls back to device 0: a stored "3" on a machine with two
                // input devices records from device 0. A non-numeric value throws and lands in the
                // catch below.
                int deviceIndex = Convert.ToInt32(clsHelper.defaultAudioDevice);
                if (deviceIndex < 0 || deviceIndex >= WaveIn.DeviceCount)
                    deviceIndex = 0;

                // 44.1 kHz, 16-bit, mono is 88,200 bytes per second, so each 40 ms buffer holds
                // about 3,528 bytes, or 1,764 samples.
                WaveFormat waveFormat = new WaveFormat(44100, 16, 1);

                waveIn = new WaveInEvent()
                {
                    DeviceNumber = deviceIndex,
                    WaveFormat = waveFormat,
                    BufferMilliseconds = BatchSize
                };

                // The writer exists before the handlers are attached and recording starts, so the
                // first buffer already has a file to go into.
                waveWriter = new WaveFileWriter(audioFilePath, waveIn.WaveFormat);
                ExceptionLogger.Log("WAV Writer Created: " + audioFilePath, null, clsHelper.MessageDisplayLevel.Info);

                waveIn.DataAvailable += waveIn_DataAvailable;
                waveIn.RecordingStopped += WaveIn_RecordingStopped;

                waveIn.StartRecording();
                ExceptionLogger.Log("Microphone Recording Started", null, clsHelper.MessageDisplayLevel.Info);
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("An error occurred while starting the recording: "+ ex.Message, clsHelper.MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log("StartWaveInRecording: Failed to initialize or start microphone recording", ex, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "StartWaveInRecording", ex.InnerException?.ToString() ?? ex.ToString(), "StartWaveInRecording: Failed to initialize or start microphone recording");
            }
        }

        /// <summary>
        /// WaveInEvent raises this on its capture thread. Each buffer is appended to the WAV and
        /// reduced to one RMS value over its 16-bit samples. Example: every sample at 3277 gives
        /// 0.1 after scaling, so rms is 0.1 and the waveform gets an amplitude of 500. The waveform
        /// update goes through Dispatcher.Invoke because the control belongs to the UI thread.
        /// </summary>
        private void waveIn_DataAvailable(object sender, WaveInEventArgs e)
        {
            try
            {
                waveWriter?.Write(e.Buffer, 0, e.BytesRecorded);
                // Two bytes per sample for 16-bit mono; BitConverter reads them in the machine's
                // byte order, which matches the device's little-endian PCM on Windows.
                int samples = e.BytesRecorded / 2;
                float sumSquares = 0;
                for (int i = 0; i < samples; i++)
                {
                    // Dividing by 32768 maps the Int16 range to -1.0 up to just under 1.0.
                    float sample = BitConverter.ToInt16(e.Buffer, i * 2) / 32768f;
                    sumSquares += sample * sample;
                }

                float rms = (float)Math.Sqrt(sumSquares / samples);
                // Scales rms by 5000 into the range the waveform control draws.
                double amplitude = rms * 50 * 100;
                Dispatcher.Invoke(() => {
                    waveformControl.AddAmplitude(amplitude);
                });

                audioRmsList.Add(rms);
            }
            catch(Exception ex)
            {
                clsHelper.ShowMessage("An error occurred while recording the audio: " + ex.Message, clsHelper.MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log("waveIn_DataAvailable: Failed to initialize or start microphone recording", ex, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "waveIn_DataAvailable", ex.InnerException?.ToString() ?? ex.ToString(), "waveIn_DataAvailable: An error occurred while recording the audio");
            }
        }

        /// <summary>
        /// Detaches both handlers before disposing the device so it can no longer call into this
        /// window, then disposes the writer; both fields are nulled so repeated calls do nothing.
        /// </summary>
        private void DisposeWaveIn()
        {
            try
            {
                ExceptionLogger.Log("Disposing microphone streams...", null, clsHelper.MessageDisplayLevel.Debug);

                if (waveIn != null)
                {
                    waveIn.DataAvailable -= waveIn_DataAvailable;
                    waveIn.RecordingStopped -= WaveIn_RecordingStopped;
                    waveIn.Dispose();
                    waveIn = null;
                }

                waveWriter?.Dispose();
                waveWriter = null;

                ExceptionLogger.Log("Dispose completed", null, clsHelper.MessageDisplayLevel.Debug);
            }
            catch(Exception ex)
            {
                clsHelper.ShowMessage("An error occurred while releasing audio resources: " + ex.Message, clsHelper.MessageDisplayLevel.Error, 5);
                ExceptionLogger.Log("An error occurred while releasing audio resources.", null, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "DisposeWaveIn", ex.InnerException?.ToString() ?? ex.ToString(), "DisposeWaveIn: An error occurred while releasing audio resources.");
            }
        }

        /// <summary>
        /// async void event handler. Releasing the device and writer first closes the WAV before it
        /// is converted. Only the Processing state set by StopRecording leads to transcription;
        /// stops from RestartRecording or DisposeWaveIn in any other state end here.
        /// </summary>
        private async void WaveIn_RecordingStopped(object sender, StoppedEventArgs e)
        {
            DisposeWaveIn();
            ExceptionLogger.Log("RecordingStopped event fired", null, clsHelper.MessageDisplayLevel.Info);
            if (RecStatus == clsHelper.RecordingState.Processing)
            {
                try
                {
                    ExceptionLogger.Log("Sending for transcription", null, clsHelper.MessageDisplayLevel.Info);
                    txtRefinedOutput.Text = string.Empty;
                    this.Opacity = 1;
                    string refinedText = await TranscribeAndPaste();

                    btnRecording.Visibility = Visibility.Hidden;
                    btnRefinedText.Visibility = Visibility.Visible;

                    // TranscribeAndPaste returns an empty string for every filtered or failed
                    // case, so all of them show the same retry message.
                    if (string.IsNullOrEmpty(refinedText))
                    {
                        Dispatcher.Invoke(() => AnimateTextDisplay("We couldn't detect any voice. Please record again."));
                        ExceptionLogger.Log("No speech detected", null, clsHelper.MessageDisplayLevel.Warning);
                        return;
                    }

                    Dispatcher.Invoke(() => AnimateTextDisplay(refinedText));
                    ExceptionLogger.Log("Transcription done successfully", null, clsHelper.MessageDisplayLevel.Info);
                }
                catch (Exception ex)
                {
                    clsHelper.ShowMessage($"An unexpected error occurred while processing your recording: {ex.InnerException}", clsHelper.MessageDisplayLevel.Error, 5);
                    ExceptionLogger.Log("WaveIn_RecordingStopped: Error occurred while transcribing the recorded audio.", ex, clsHelper.MessageDisplayLevel.Error);
                    ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "DisposeWaveIn", ex.InnerException?.ToString() ?? ex.ToString(), "WaveIn_RecordingStopped: Error occurred while transcribing the recorded audio.");
                }
            }
        }

        /// <summary>
        /// Counts buffers whose RMS is above 0.005 and reports silence when they are under 10% of
        /// all buffers: with 50 buffers, 4 loud ones gives 0.08 and true, while 5 gives exactly 0.1
        /// and false. A null or empty list counts as silent.
        /// </summary>
        private bool IsMostlySilent(List<float> rmsList)
        {
            if (rmsList == null || rmsList.Count == 0) return true;

            int silentCount = rmsList.Count(rms => rms > 0.005f);
            return ((float)silentCount / rmsList.Count) < 0.1f;
        }

        /// <summary>
        /// Adds one space-separated word every 80 ms and scrolls to the end each time, so a 10-word
        /// result takes about 0.8 s to appear; only then are the stop button and loader restored.
        /// </summary>
        private async void AnimateTextDisplay(string text)
        {
            txtRefinedOutput.Text = "";
            scrollTextOutput.Visibility = Visibility.Visible;

            string[] words = text.Split(' ');

            foreach (string word in words)
            {
                txtRefinedOutput.Text += word + " ";
                await Task.Delay(80);
                scrollTextOutput.ScrollToEnd();
            }
            btnStopRecording.Visibility = Visibility.Visible;
            btnLoader.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Turns the last recording into text. The WAV is converted to MP3 when it holds sound;
        /// otherwise the WAV itself is sent. A missing or tiny file, a transcript that matches the
        /// dictionary or a prompt phrase, an excluded phrase, or a blank result all reset the UI
        /// and return an empty string. Exceptions are caught here too and also give an empty
        /// string. Only text that passes every filter is returned, and it is returned as received.
        /// </summary>
        public async Task<string> TranscribeAndPaste()
        {
            try
            {
                ExceptionLogger.Log($"TranscribeAndPaste() – Started transcription process...", null, clsHelper.MessageDisplayLevel.Info);

                // Clears the shared raw and refined text so nothing from an earlier recording is
                // read if this run fails.
                clsHelper.rowText = "";
                clsHelper.refineText = "";
                ExceptionLogger.Log("Resetting previous transcription values.", null, clsHelper.MessageDisplayLevel.Debug);

                OpenAIManager _objHelOpenAI = new OpenAIManager();

                cts = new CancellationTokenSource();

                try
                {
                    ExceptionLogger.Log("Starting WAV to MP3 conversion...", null, clsHelper.MessageDisplayLevel.Debug);

                    (bool success, bool hasSound) = await ConvertWavToMp3(audioFilePath, mp3FilePath);
                    ExceptionLogger.Log($"MP3 Conversion Completed | Success: {success}, HasSound: {hasSound}, Duration: {clsHelper.mp3AudioProcess}s", null, clsHelper.MessageDisplayLevel.Info);

                    // A silent or failed conversion returns Success false, so the WAV path is used
                    // and then rejected or sent by the checks that follow.
                    inputFilePath = success ? mp3FilePath : audioFilePath;

                    // At 88,200 bytes per second of audio, 1000 bytes is about a hundredth of a
                    // second, so anything smaller is treated as no recording at all.
                    if (!File.Exists(inputFilePath) || new FileInfo(inputFilePath).Length < 1000)
                    {
                        ExceptionLogger.Log("Input file not found after conversion: " + inputFilePath, null, clsHelper.MessageDisplayLevel.Error);
                        DeleteOutputFileIfExists();
                        return string.Empty;
                    }

                    // In developer mode the MP3's size is displayed; ChekFilesize returns silently
                    // when that file does not exist.
                    if (clsHelper.defaultSystemPrmptDeveloperMode)
                    {
                        ChekFilesize(mp3FilePath);
                    }
                }
                catch (Exception ex)
                {
                    clsHelper.ShowMessage("An error occurred during MP3 conversion: " + ex.Message, clsHelper.MessageDisplayLevel.Debug, 5);
                    ExceptionLogger.Log("An error occurred during MP3 conversion.", ex, clsHelper.MessageDisplayLevel.Error);
                }

                ExceptionLogger.Log("Starting Whisper transcription...", null, clsHelper.MessageDisplayLevel.Info);
                // The dictionary words go along with the audio as a hint, and the token from the
                // new cts allows the call to be cancelled.
                clsHelper.rowText = await _objHelOpenAI.AudioToText(inputFilePath, cts.Token, clsHelper.defaultSpecialWords);
                ExceptionLogger.Log("Whisper output received (raw): " + clsHelper.rowText, null, clsHelper.MessageDisplayLevel.Info);

                // The lowercased, trimmed copy is used only for the exclusion checks; the return
                // value keeps the original text.
                string textLower = clsHelper.rowText.ToLower().Trim();

                bool matchDictionary = clsHelper.CheckDictionaryMatchPercent(clsHelper.rowText);
                ExceptionLogger.Log($"Dictionary Check Result: {matchDictionary}", null, clsHelper.MessageDisplayLevel.Debug);

                // When the dictionary check matches, the quick-recording flag is cleared and the
                // transcript is dropped.
                if (matchDictionary)
                {
                    clsHelper._IsQuickRecording = false;
                    ResetUIAfterTranscription();
                    return string.Empty;
                }

                bool promptMatch = clsHelper.CheckPromptMatchPercent(clsHelper.rowText);
                ExceptionLogger.Log($"Prompt Phrase Check: {promptMatch}", null, clsHelper.MessageDisplayLevel.Debug);

                if (promptMatch)
                {
                    clsHelper._IsQuickRecording = false;
                    ResetUIAfterTranscription();
                    return string.Empty;
                }

                // Exclusion words come from a comma-separated setting, lowercased and trimmed; the
                // whole transcript must equal one entry, so the entry "thanks" drops "Thanks" but
                // not "thanks a lot". The two fixed phrases match as substrings, and blank text is
                // dropped too.
                if (clsHelper.defaultExcludeWords.ToLower()
                            .Split(',', StringSplitOptions.RemoveEmptyEntries)
                            .Select(s => s.Trim())
                            .ToArray()
                            .Contains(textLower) ||
                    textLower.Contains("it seems like your message might be incomplete. could you please provide more context") ||
                    textLower.Contains("how can i assist you today?") ||
                    string.IsNullOrWhiteSpace(textLower))
                {
                    ResetUIAfterTranscription();
                    return string.Empty;
                }

                ExceptionLogger.Log("Transcription Passed All Filters ✔ Returning Text", null, clsHelper.MessageDisplayLevel.Info);
                return clsHelper.rowText;
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("An error occurred during transcription" + ex.Message, clsHelper.MessageDisplayLevel.Debug, 5);
                ExceptionLogger.Log("An error occurred during transcription", null, clsHelper.MessageDisplayLevel.Error);
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "TranscribeAndPaste", ex.InnerException?.ToString() ?? ex.ToString(), "TranscribeAndPaste: An error occurred during transcription.");
                ResetUIAfterTranscription();
                return string.Empty;
            }
        }

        /// <summary>
        /// Runs with no await, so it finishes on the caller's thread and returns an already
        /// completed task. It reads one second of mono float samples at a time and stops at the
        /// first sample above the threshold; with no such sample it returns (false, false) and
        /// writes no MP3. Otherwise it rewinds and encodes the whole file at a 160 kbps average bit
        /// rate. Any exception also yields (false, false), which makes the caller fall back to the
        /// WAV.
        /// </summary>
        private async Task<(bool Success, bool HasSound)> ConvertWavToMp3(string wavFilePath, string mp3FilePath)
        {
            try
            {
                using (var reader = new AudioFileReader(wavFilePath))
                {
                    float[] buffer = new float[reader.WaveFormat.SampleRate];
                    int sampleCount;
                    bool hasSound = false;

                    while ((sampleCount = reader.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        for (int i = 0; i < sampleCount; i++)
                        {
                            // 0.0001 is about 3.3 in 16-bit units, so a sample of magnitude 4 or
                            // more counts as sound.
                            if (Math.Abs(buffer[i]) > 0.0001f)
                            {
                                hasSound = true;
                                break;
                            }
                        }

                        if (hasSound) break;
                    }

                    if (!hasSound)
                    {
                        return (false, false);
                    }

                    // The silence scan consumed part of the stream, so the reader is rewound
                    // before encoding starts from the first sample.
                    reader.Position = 0;

                    using (var writer = new LameMP3FileWriter(mp3FilePath, reader.WaveFormat, LAMEPreset.ABR_160))
                    {
                        reader.CopyTo(writer);
                    }

                    return (true, true);
                }
            }
            catch (Exception)
            {
                return (false, false);
            }
        }

        /// <summary>
        /// Puts the trial area back to idle: full opacity, empty waveform and RMS list, stop button
        /// shown, result buttons and loader hidden.
        /// </summary>
        private void ResetUIAfterTranscription()
        {
            this.Opacity = 1.0;
            waveformControl.Clear();
            audioRmsList.Clear();
            btnStopRecording.Visibility = Visibility.Visible;
            btnRecording.Visibility = Visibility.Hidden;
            btnRefinedText.Visibility = Visibility.Hidden;
            btnLoader.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Deletes whichever file inputFilePath points to, WAV or MP3; a failed delete is only
        /// logged.
        /// </summary>
        private void DeleteOutputFileIfExists()
        {
            if (File.Exists(inputFilePath))
            {
                try { File.Delete(inputFilePath); }
                catch (Exception ex) { ExceptionLogger.Log("Failed to delete output file.", ex, clsHelper.MessageDisplayLevel.Error); }
            }
        }

        /// <summary>
        /// Reports the file size in KB (bytes / 1024), with 25000 KB as the large-file limit:
        /// 2,560,000 bytes shows as 2500.00 KB and stays under it.
        /// </summary>
        private void ChekFilesize(string mp3File)
        {
            FileInfo fileInfo = new FileInfo(mp3File);
            if (!fileInfo.Exists) return;
            double originalSizeKB = fileInfo.Length / 1024.0;
            if (originalSizeKB > 25000)
            {
                clsHelper.ShowMessage($"File size is too large ({originalSizeKB:F2} KB). Please upload a smaller file.", clsHelper.MessageDisplayLevel.Debug, 5);
                ExceptionLogger.Log($"File size is too large ({originalSizeKB:F2} KB). Please upload a smaller file.", null, clsHelper.MessageDisplayLevel.Error);
            }
            else
            {
                clsHelper.ShowMessage($"File size:({originalSizeKB:F2} KB)", clsHelper.MessageDisplayLevel.Debug, 5);
                ExceptionLogger.Log($"File size:({originalSizeKB:F2} KB)", null, clsHelper.MessageDisplayLevel.Error);
            }
        }

        private bool IsNetworkError(string text)
        {
            return text.Contains("φ3φ") || text.Contains("φ4φ");
        }

        /// <summary>
        /// Runs on a thread-pool thread every 100 ms, so everything is marshalled to the UI thread;
        /// the inner Invoke calls already run on that thread and execute inline.
        /// </summary>
        private void Timer_Tick(object sender, System.Timers.ElapsedEventArgs e)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Caps a trial at 60 s; StopRecording halts the stopwatch and the timer, so the
                // label stops updating after the cap.
                if (stopwatch.Elapsed >= TimeSpan.FromSeconds(60))
                {
                    // Stop recording logic
                    Dispatcher.Invoke(() => StopRecording());
                }

                if (stopwatch.IsRunning)
                {
                    Dispatcher.Invoke(() => UpdateTimerLabel());
                }
            });
        }

        /// <summary>
        /// Example: 59.5 s elapsed plus the 1 s offset is 60.5 s, which formats as "01:00" from the
        /// Minutes and Seconds parts; the 60 s cap keeps the hours part at zero.
        /// </summary>
        private void UpdateTimerLabel()
        {
            TimeSpan elapsed = stopwatch.Elapsed + elapsedOffset;
            string formatted = $"{elapsed.Minutes:00}:{elapsed.Seconds:00}";

            // A direct set is only allowed on the label's own thread; from any other thread the
            // update is marshalled first.
            if (txtRecordingTimer.Dispatcher.CheckAccess())
            {
                txtRecordingTimer.Text = formatted;
            }
            else
            {
                txtRecordingTimer.Dispatcher.Invoke(() =>
                {
                    txtRecordingTimer.Text = formatted;
                });
            }
        }

        private void btnStopRecording_Click(object sender, MouseButtonEventArgs e)
        {
            StopRecording();
        }

        /// <summary>
        /// The setting is saved in the background without waiting, and the buttons are restyled
        /// from the local flag whatever the save returns.
        /// </summary>
        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            IsSpellingGrammarSettingComplete = true;
            SaveSettingAsync();
            UpdateButtonStyles();
        }

        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            IsSpellingGrammarSettingComplete = false;
            SaveSettingAsync();
            UpdateButtonStyles();
        }

        /// <summary>
        /// The selected button gets the lighter gray and the other the darker one; both keep white
        /// text.
        /// </summary>
        private void UpdateButtonStyles()
        {
            if (IsSpellingGrammarSettingComplete)
            {
                btnYes.Background = new SolidColorBrush(Color.FromRgb(38, 41, 42));
                btnYes.Foreground = Brushes.White;
                btnNo.Background = new SolidColorBrush(Color.FromRgb(25, 25, 25));
                btnNo.Foreground = Brushes.White;
            }
            else
            {
                btnNo.Background = new SolidColorBrush(Color.FromRgb(38, 41, 42));
                btnNo.Foreground = Brushes.White;
                btnYes.Background = new SolidColorBrush(Color.FromRgb(25, 25, 25));
                btnYes.Foreground = Brushes.White;
            }
        }

        /// <summary>
        /// Sends the flag as "True" or "False" under the key "SpellingCheck"; a null reply is
        /// logged as a warning, and exceptions are shown and logged instead of being rethrown.
        /// </summary>
        private async void SaveSettingAsync()
        {
            try
            {
                ExceptionLogger.Log($"\n[SETUP-FLOW] ▶ Saving spelling/grammar setting (value={IsSpellingGrammarSettingComplete})", null, clsHelper.MessageDisplayLevel.Info);
                var saveUserConfig = await Helper.APIHelper.SaveUserConfig(IsSpellingGrammarSettingComplete.ToString(), "SpellingCheck");
                if (saveUserConfig != null)
                    ExceptionLogger.Log("[SETUP-FLOW] Spelling/grammar setting saved", null, clsHelper.MessageDisplayLevel.Info);
                else
                    ExceptionLogger.Log("[SETUP-FLOW] Spelling/grammar save returned null response", null, clsHelper.MessageDisplayLevel.Warning);
            }
            catch (Exception ex)
            {
                ExceptionLogger.Log("[SETUP-FLOW] ❌ SaveSettingAsync failed", ex, clsHelper.MessageDisplayLevel.Warning);
                clsHelper.ShowMessage(ex.Message, clsHelper.MessageDisplayLevel.Warning, 5);
            }
        }

        /// <summary>
        /// Rebuilds the bound collection from the shared prompt list: each prompt starts collapsed,
        /// gets an accordion callback and its icon and edit flags, and is added in the shared
        /// list's order.
        /// </summary>
        private void LoadPrompts(bool isNewPromptAdded = false)
        {
            ExceptionLogger.Log("LoadPrompts() started", null, clsHelper.MessageDisplayLevel.Info);

            if (clsHelper.objUserPromptList == null)
            {
                clsHelper.objUserPromptList = new List<Model.UserPromptViewModel>();
            }

            if (localPromptList == null)
            {
                localPromptList = new ObservableCollection<Model.UserPromptViewModel>();
            }

            localPromptList.Clear();

            foreach (var prompt in clsHelper.objUserPromptList ?? new List<Model.UserPromptViewModel>())
            {
                prompt.IsExpanded = false;
                // The callback reads the localPromptList field when it runs, so after
                // RefreshPromptBinding replaces the collection it collapses prompts in the new
                // one.
                prompt.CollapseOthers = current =>
                {
                    foreach (var p in localPromptList)
                    {
                        if (p != current)
                            p.IsExpanded = false;
                    }
                };
                SetPromptIconAndFlags(prompt);
                localPromptList.Add(prompt);
            }

            this.DataContext = this;
            ExceptionLogger.Log("Prompts successfully loaded and UI updated", null, clsHelper.MessageDisplayLevel.Info);
        }

        /// <summary>
        /// Chooses the icon from the title; a prompt is editable only when SysPromptId is 0. For
        /// the named titles except "Transcript Only", ShowOnlyPreview is true when SysPromptId is
        /// non-zero; for any other title it is true when SysPromptId is 0, and "Transcript Only"
        /// leaves it unchanged.
        /// </summary>
        private void SetPromptIconAndFlags(Model.UserPromptViewModel prompt)
        {
            switch (prompt.PromptTitle)
            {
                case "Transcript Only":
                    prompt.IconPath = "pack://application:,,,/Resources/Prmpt_TranscriptOnly.png";
                    prompt.IsEditable = prompt.SysPromptId == 0;
                    break;

                case "Fix Grammar":
                    prompt.IconPath = "pack://application:,,,/Resources/Prmpt_FixGrammar.png";
                    prompt.IsEditable = prompt.SysPromptId == 0;
                    prompt.ShowOnlyPreview = prompt.SysPromptId != 0;
                    break;

                case "Format Text":
                    prompt.IconPath = "pack://application:,,,/Resources/Prmpt_FormatText.png";
                    prompt.IsEditable = prompt.SysPromptId == 0;
                    prompt.ShowOnlyPreview = prompt.SysPromptId != 0;
                    break;

                case "Ask GPT":
                    prompt.IconPath = "pack://application:,,,/Resources/Prmpt_AskGPT.png";
                    prompt.IsEditable = prompt.SysPromptId == 0;
                    prompt.ShowOnlyPreview = prompt.SysPromptId != 0;
                    break;

                case "Professional":
                    prompt.IconPath = "pack://application:,,,/Resources/Prmpt_Professional.png";
                    prompt.IsEditable = prompt.SysPromptId == 0;
                    prompt.ShowOnlyPreview = prompt.SysPromptId != 0;
                    break;

                case "Casual":
                    prompt.IconPath = "pack://application:,,,/Resources/Prmpt_Casual.png";
                    prompt.IsEditable = prompt.SysPromptId == 0;
                    prompt.ShowOnlyPreview = prompt.SysPromptId != 0;
                    break;

                case "Rephrase":
                    prompt.IconPath = "pack://application:,,,/Resources/Prmpt_Rephrase.png";
                    prompt.IsEditable = prompt.SysPromptId == 0;
                    prompt.ShowOnlyPreview = prompt.SysPromptId != 0;
                    break;

                case "Organize Thoughts":
                    prompt.IconPath = "pack://application:,,,/Resources/Prmpt_OrganizeThoughts.png";
                    prompt.IsEditable = prompt.SysPromptId == 0;
                    prompt.ShowOnlyPreview = prompt.SysPromptId != 0;
                    break;

                default:
                    prompt.IconPath = "pack://application:,,,/Resources/Prmpt_CheckSquare.png";
                    prompt.IsEditable = prompt.SysPromptId == 0;
                    prompt.ShowOnlyPreview = prompt.SysPromptId == 0;
                    break;
            }
            // Show and the DataContext reset run once per prompt, so eight prompts rebuild the
            // bindings eight times during one LoadPrompts.
            Show();
            this.DataContext = null;
            this.DataContext = this;
        }

        private void TogglePromptExpand(object sender, MouseButtonEventArgs e)
        {
            // Marking the event handled stops it from bubbling up to the prompt item's own mouse
            // handlers.
            e.Handled = true;
            var textBlock = sender as TextBlock;
            // The TextBlock's Tag must hold the prompt's int Id; any other value makes the cast
            // throw.
            int promptId = (int)textBlock.Tag;

            var prompt = clsHelper.objUserPromptList
                .FirstOrDefault(p => p.Id == promptId);

            if (prompt != null)
            {
                prompt.IsExpanded = !prompt.IsExpanded; // Toggle the expand
            }
        }

        /// <summary>
        /// Makes the clicked prompt the only default in the shared list and copies its id, title
        /// and text into the shared defaults. The server call is started without being awaited, so
        /// the catch here only sees exceptions thrown before that call returns its task.
        /// </summary>
        private void Prompt_Clicked(object sender, MouseButtonEventArgs e)
        {
            try
            {
                var border = sender as Border;
                int promptId = (int)border.Tag;

                var prompt = clsHelper.objUserPromptList.FirstOrDefault(p => p.Id == promptId);
                if (prompt != null)
                {
                    foreach (var p in clsHelper.objUserPromptList)
                        p.IsDefaultPrompt = false;

                    prompt.IsDefaultPrompt = true;
                    clsHelper.defaultPromptId = prompt.Id;
                    clsHelper.defaultPrompt = prompt.PromptTitle;
                    clsHelper.defaultPromptText = prompt.PromptText;
                    Helper.APIHelper.UserPromptMarkAsDefault(prompt.Id);
                }
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("Failed to save Prompt tone: " + ex.Message, clsHelper.MessageDisplayLevel.Debug, 5);
                ExceptionLogger.Log("Failed to save Prompt tone", ex, clsHelper.MessageDisplayLevel.Debug);
            }
        }

        private async void LoadSpecialWords()
        {
            try
            {
                ExceptionLogger.Log("LoadSpecialWords() called", null, clsHelper.MessageDisplayLevel.Info);

                // Parsing runs on a worker thread: split on commas, trim, drop blanks, remove
                // case-insensitive duplicates keeping the first, and sort. "beta, Alpha,,alpha"
                // becomes ["Alpha", "beta"]. A null word string throws there and surfaces at the
                // await, in the catch below.
                var strWords = await Task.Run(() =>
                    clsHelper.defaultSpecialWords
                        .Split(',')
                        .Select(w => w.Trim())
                        .Where(w => !string.IsNullOrEmpty(w))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(w => w, StringComparer.OrdinalIgnoreCase)
                        .ToList()
                );

                allWords = strWords;
                // A new load resets the search view to the full list and draws it from the first
                // batch; the code after the await runs back on the UI thread, where WordTagPanel
                // can be touched.
                filteredWords = allWords.ToArray();
                WordTagPanel.Children.Clear();
                currentIndex = 0;
                await LoadNextBatchAsync();

                ExceptionLogger.Log("Special dictionary loaded successfully", null, clsHelper.MessageDisplayLevel.Info);
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("Error while loading words: " + ex.Message, clsHelper.MessageDisplayLevel.Debug, 5);
                ExceptionLogger.Log("Error in LoadSpecialWords", ex, clsHelper.MessageDisplayLevel.Error);
            }
        }

        /// <summary>
        /// Adds up to 40 more tags from filteredWords, starting at currentIndex. With 95 words,
        /// successive calls leave 40, 80 and then 95 tags, and the third call hides Load More. When
        /// nothing is left the button is hidden and nothing is added.
        /// </summary>
        private async Task LoadNextBatchAsync()
        {
            int remaining = filteredWords.Length - currentIndex;

            if (remaining <= 0)
            {
                btnLoadMore.Visibility = Visibility.Collapsed;
                return;
            }

            int take = Math.Min(BatchSize, remaining);

            for (int i = currentIndex; i < currentIndex + take; i++)
            {
                var tag = CreateWordTag(filteredWords[i]);
                WordTagPanel.Children.Add(tag);
            }

            currentIndex += take;

            btnLoadMore.Visibility = currentIndex < filteredWords.Length
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Returns control to the dispatcher once so the new tags can lay out before the caller
            // continues.
            await Task.Yield();
        }

        private async void btnLoadMore_Click(object sender, RoutedEventArgs e)
        {
            // Disabled while a batch is added so repeated clicks cannot add the same range twice.
            btnLoadMore.IsEnabled = false; // Prevent spam click
            await LoadNextBatchAsync();
            btnLoadMore.IsEnabled = true;
        }

        private void WordScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Within 10 px of the bottom, Load More is shown again if undrawn words remain.
            if (e.VerticalOffset + e.ViewportHeight >= e.ExtentHeight - 10)
            {
                // Just show button again if more words remain
                btnLoadMore.Visibility = currentIndex < filteredWords.Length
                    ? Visibility.Visible
                    : Visibility.Collapsed;
            }
        }

        private async void txtSearchSpecialWord_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Filters by lowercase substring and redraws from the first batch; the Add button
            // appears only when the text is non-empty and is not already a word, compared without
            // case, so "Alp" shows it while "alpha" next to an existing "Alpha" does not.
            string input = txtSearchSpecialWord.Text.Trim().ToLower();

            filteredWords = string.IsNullOrEmpty(input)
                ? allWords.ToArray()
                : allWords.Where(w => w.ToLower().Contains(input)).ToArray();

            WordTagPanel.Children.Clear();
            currentIndex = 0;
            await LoadNextBatchAsync();

            bool existsInDict = allWords.Any(w => w.Equals(input, StringComparison.OrdinalIgnoreCase));
            btnAddFromSearch.Visibility = !string.IsNullOrEmpty(input) && !existsInDict
                ? Visibility.Visible
                : Visibility.Collapsed;
        }

        /// <summary>
        /// Synchronous form of the load that parses the same way but draws every word at once, with
        /// no batching, and leaves filteredWords and currentIndex as they were.
        /// </summary>
        private void LoadSpecialWords1()
        {
            try
            {
                ExceptionLogger.Log("LoadSpecialWords() called", null, clsHelper.MessageDisplayLevel.Info);

                var strWords = clsHelper.defaultSpecialWords
                        .Split(',')
                        .Select(w => w.Trim())
                        .Where(w => !string.IsNullOrEmpty(w))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(w => w, StringComparer.OrdinalIgnoreCase)
                        .ToList();

                allWords = strWords;

                WordTagPanel.Children.Clear();

                foreach (var word in allWords)
                {
                    Border tag = CreateWordTag(word);
                    WordTagPanel.Children.Add(tag);
                }
                ExceptionLogger.Log("Personal Dictionary successfully loaded and UI updated", null, clsHelper.MessageDisplayLevel.Info);
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("Error while loading words: " + ex.Message, clsHelper.MessageDisplayLevel.Debug, 5);
                ExceptionLogger.Log("Error in LoadSpecialWords", ex, clsHelper.MessageDisplayLevel.Error);
            }
        }

        /// <summary>
        /// Filters by hiding tags that are already drawn instead of rebuilding them; it relies on
        /// CreateWordTag putting the word's TextBlock first in the tag's StackPanel.
        /// </summary>
        private void txtSearchSpecialWord_TextChanged1(object sender, TextChangedEventArgs e)
        {
            string input = txtSearchSpecialWord.Text.Trim().ToLower();

            // 1. Check if the word already exists
            bool existsInDict = allWords.Any(w => w.Equals(input, StringComparison.OrdinalIgnoreCase));

            // 2. Toggle Add Button Visibility
            btnAddFromSearch.Visibility = !string.IsNullOrEmpty(input) && !existsInDict
                ? Visibility.Visible
                : Visibility.Collapsed;

            // 3. Filter visible tags
            foreach (var child in WordTagPanel.Children.OfType<Border>())
            {
                var tagText = (child.Child as StackPanel)?.Children[0] as TextBlock;
                if (tagText != null)
                {
                    child.Visibility = string.IsNullOrEmpty(input) || tagText.Text.ToLower().Contains(input)
                        ? Visibility.Visible
                        : Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// The search text may hold several comma-separated words; each one not already present,
        /// compared without case, is inserted in sorted position. Both text boxes are then cleared,
        /// and the list is saved only when at least one word was actually added.
        /// </summary>
        private async void btnAddFromSearch_Click(object sender, RoutedEventArgs e)
        {
            string input = txtSearchSpecialWord.Text.Trim();
            if (string.IsNullOrEmpty(input)) return;

            var Newwords = input
                .Split(',')
                .Select(w => w.Trim())
                .Where(w => !string.IsNullOrEmpty(w))
                .ToArray();

            bool anyNewWord = false;

            foreach (var word in Newwords)
            {
                bool exists = allWords.Contains(word, StringComparer.OrdinalIgnoreCase);
                if (!exists)
                {
                    InsertWordAlphabetically(word); // 🆕 Insert new non-duplicate
                    anyNewWord = true;
                }
            }

            txtAddSpecialWord.Clear();
            txtSearchSpecialWord.Clear();
                       

            if (anyNewWord)
            {
                // 🌐 Save all words to API after clears
                await SaveWordsToAPI();
            }
        }

        /// <summary>
        /// Empties the search text and makes every drawn tag visible again.
        /// </summary>
        private void btnClearSearch_Click(object sender, RoutedEventArgs e)
        {
            txtSearchSpecialWord.Text = "";
            foreach (var child in WordTagPanel.Children.OfType<Border>())
            {
                child.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Takes words from the add box, or from the search box when the add box is empty, and
        /// inserts only new ones; just the add box is cleared, and a save happens only if something
        /// was added.
        /// </summary>
        private async void btnSaveSpecialDictionary_Click(object sender, RoutedEventArgs e)
        {
            ExceptionLogger.Log("\n[SETUP-FLOW] ▶ Adding word(s) to special dictionary", null, clsHelper.MessageDisplayLevel.Info);
            string input = txtAddSpecialWord.Text.Trim();
            if (string.IsNullOrEmpty(input))
            {
                input = txtSearchSpecialWord.Text.Trim();
            }

            if (string.IsNullOrEmpty(input)) return;

            var Newwords = input
                .Split(',')
                .Select(w => w.Trim())
                .Where(w => !string.IsNullOrEmpty(w))
                .ToArray();

            bool anyNewWord = false;

            foreach (var word in Newwords)
            {
                bool exists = allWords.Contains(word, StringComparer.OrdinalIgnoreCase);
                if (!exists)
                {
                    InsertWordAlphabetically(word); // 🆕 Insert new non-duplicate
                    anyNewWord = true;
                }
            }

            txtAddSpecialWord.Clear();  
            
            if (anyNewWord)
            {
                // 🌐 Save all words to API after clears
                await SaveWordsToAPI();
            }
        }

        /// <summary>
        /// Removes duplicates and re-sorts allWords, then sends it as one comma-joined string with
        /// no spaces: ["Alpha", "beta"] is sent as "Alpha,beta". Only a non-null reply updates
        /// clsHelper.defaultSpecialWords, which transcription uses as its hint; after a null reply
        /// the local list keeps the change while the shared string keeps the old value.
        /// </summary>
        private async Task SaveWordsToAPI()
        {

            try
            {
                ExceptionLogger.Log("Personal Dictionary saved process started...", null, clsHelper.MessageDisplayLevel.Info);

                allWords = allWords
                   .Distinct(StringComparer.OrdinalIgnoreCase)
                   .OrderBy(w => w, StringComparer.OrdinalIgnoreCase)
                   .ToList();

                string wordsCSV = string.Join(",", allWords);

                var saveSpecialWord = await Helper.APIHelper.SaveSpecialWords(wordsCSV);

                if (saveSpecialWord != null)
                {
                    clsHelper.defaultSpecialWords = wordsCSV;
                    ExceptionLogger.Log("Personal Dictionary successfully saved", null, clsHelper.MessageDisplayLevel.Info);
                }
                else
                {
                    clsHelper.ShowMessage("Failed to save words. Try again!", clsHelper.MessageDisplayLevel.Debug, 5);
                    ExceptionLogger.Log("Failed to save words. Try again!", null, clsHelper.MessageDisplayLevel.Debug);
                }
            }
            catch(Exception ex)
            {
                clsHelper.ShowMessage("An unexpected error occurred while saving the words. " + ex.Message, clsHelper.MessageDisplayLevel.Debug, 5);
                ExceptionLogger.Log("Error in SaveWordsToAPI", ex, clsHelper.MessageDisplayLevel.Error);
            }

        }

        /// <summary>
        /// Trims the word and ignores it if it is blank or already present. It inserts before the
        /// first word that compares greater without case, the same ordering LoadSpecialWords sorts
        /// by, so adding "Beta" to ["Alpha", "delta"] gives index 1 and ["Alpha", "Beta", "delta"].
        /// </summary>
        private void InsertWordAlphabetically(string word)
        {
            word = word?.Trim();
            if (string.IsNullOrWhiteSpace(word)) return;
            if (allWords.Any(w => string.Equals(w, word, StringComparison.OrdinalIgnoreCase))) return;

            int insertIndex = allWords.FindIndex(w =>
                string.Compare(w, word, StringComparison.OrdinalIgnoreCase) > 0);

            if (insertIndex >= 0)
                allWords.Insert(insertIndex, word);
            else
                allWords.Add(word); // Insert at end if alphabetical order not found

            Border tag = CreateWordTag(word);

            // The panel reuses the list index, which matches only while the panel shows allWords
            // from its first entry; an index past the drawn tags appends the tag at the end.
            if (insertIndex >= 0 && insertIndex < WordTagPanel.Children.Count)
                WordTagPanel.Children.Insert(insertIndex, tag);
            else
                WordTagPanel.Children.Add(tag); // Add to end if insert index invalid
        }

        /// <summary>
        /// Builds a rounded tag of the word and a remove button; the text is the StackPanel's first
        /// child, which the tag filter depends on. The PoppinsRegular and FixButtonStyle resources
        /// must exist in application resources, or FindResource throws.
        /// </summary>
        private Border CreateWordTag(string word)
        {
            var tagBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(38, 41, 42)),
                CornerRadius = new CornerRadius(17),
                Margin = new Thickness(8, 0, 0, 8),
                Padding = new Thickness(15, 5, 6, 5),
                HorizontalAlignment = HorizontalAlignment.Left
            };

            var tagContent = new StackPanel { Orientation = Orientation.Horizontal };

            var tagText = new TextBlock
            {
                Text = word,
                FontSize = 14,
                FontFamily = (FontFamily)Application.Current.FindResource("PoppinsRegular"),
                Foreground = Brushes.White,
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            var deleteBtn = new Button
            {
                Content = "✕",
                FontSize = 10,
                FontFamily = (FontFamily)Application.Current.FindResource("PoppinsRegular"),
                FontWeight = FontWeights.Bold,
                Width = 20,
                Height = 20,
                Background = new SolidColorBrush(Color.FromRgb(64, 64, 64)),
                Margin = new Thickness(0),
                Padding = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                ToolTip = "Remove",
                Cursor = Cursors.Hand,
                Style = (Style)Application.Current.FindResource("FixButtonStyle")
            };

            // Captures this tag's word and border: removes every case-insensitive copy of the word
            // from allWords, removes the tag from the panel, then saves the reduced list.
            deleteBtn.Click += async (s, e) =>
            {
                allWords.RemoveAll(w => string.Equals(w, word, StringComparison.OrdinalIgnoreCase));
                WordTagPanel.Children.Remove(tagBorder);
                await SaveWordsToAPI();
            };

            tagContent.Children.Add(tagText);
            tagContent.Children.Add(deleteBtn);
            tagBorder.Child = tagContent;

            return tagBorder;
        }

        /// <summary>
        /// Clears every tag and word, then saves the now empty list to the server.
        /// </summary>
        private async void imgSpecialWordsDelete_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                WordTagPanel.Children.Clear();
                allWords.Clear();
                await SaveWordsToAPI();
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("An unexpected error occurred while deleting the words. " + ex.Message, clsHelper.MessageDisplayLevel.Debug, 5);
                ExceptionLogger.Log("Error in imgSpecialWordsDelete_Click", ex, clsHelper.MessageDisplayLevel.Error);
            }
        }

        private void txtAddSpecialWord_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Marking Enter handled keeps the box from treating the key itself; the save
                // handler reads both boxes before its first await, so clearing the search box
                // afterwards does not change which words are added.
                e.Handled = true;
                btnSaveSpecialDictionary_Click(sender, e);
                txtSearchSpecialWord.Text = string.Empty;
            }
        }
        /// <summary>
        /// Detaches its own handlers, drops the word list and tags, releases the microphone and WAV
        /// writer, and shows frmRecord again (if hidden) on top; a garbage collection is forced and
        /// pending finalizers are waited on before returning.
        /// </summary>
        private void frmSetupWizard_Closed(object sender, EventArgs e)
        {
            ExceptionLogger.Log("\n[SETUP-FLOW] ⏹ Setup wizard window closed — disposing resources", null, clsHelper.MessageDisplayLevel.Info);
            this.Loaded -= Window_Load;
            this.Closed -= frmSetupWizard_Closed;

            WordTagPanel.Children.Clear();
            allWords.Clear();
            DisposeWaveIn();
            clsHelper.isSetupWizardOpen = false;
            // Ensure frmRecord is visible and on top
            var existing = Application.Current.Windows.OfType<frmRecord>().FirstOrDefault();
            if (existing != null)
            {
                if (!existing.IsVisible)
                    existing.Show();
                existing.SetWindowAlwaysOnTop();
            }
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        private void btnDropDown_Click(object sender, RoutedEventArgs e)
        {
            var btn = sender as Button;
            if (btn != null)
            {
                // The button's DataContext is the bound prompt; anything else is ignored.
                var prompt = btn.DataContext as Model.UserPromptViewModel;
                if (prompt != null)
                    prompt.IsExpanded = !prompt.IsExpanded;
            }
        }
        private void btnDefaultDropdown_Click(object sender, RoutedEventArgs e)
        {
            
        }
        private void PromptItem_ToolTipOpening(object sender, ToolTipEventArgs e)
        {
           
        }
        /// <summary>
        /// Makes the clicked prompt the default: the local flags change before the server call, so
        /// the selection shows even if the server returns nothing. The shared default id, title and
        /// text change only when a reply arrives, and the bindings are refreshed in both cases.
        /// </summary>
        private async void PromptItem_MouseUp(object sender, MouseButtonEventArgs e)
        {
            var border = sender as Border;

            if (border != null)
            {
                var promptData = border.DataContext;
                var clickedPrompt = promptData as Model.UserPromptViewModel;

                if (clickedPrompt != null)
                {
                    try
                    {
                        // Clicking the prompt that is already the default does nothing and makes
                        // no server call.
                        if (clickedPrompt.IsDefaultPrompt) return; // Already selected

                        // ✅ 1. Update local state: set only the selected one as default
                        foreach (var item in clsHelper.objUserPromptList)
                            item.IsDefaultPrompt = false;


                        clickedPrompt.IsDefaultPrompt = true;

                        var API_Responce = await Helper.APIHelper.UserPromptMarkAsDefault(clickedPrompt.Id);
                        if (API_Responce != null)
                        {
                            clsHelper.defaultPromptText = clickedPrompt.PromptText;
                            clsHelper.defaultPromptId = clickedPrompt.Id;
                            // The " (Default Prompt)" suffix is removed, so "Casual (Default
                            // Prompt)" is stored as "Casual".
                            clsHelper.defaultPrompt = clickedPrompt.PromptTitle.Replace(" (Default Prompt)", "").Trim();
                            clsHelper.CurrentSettingPrmptLog();
                            clsHelper.ShowMessage($"{clsHelper.defaultPrompt} {API_Responce.Message}", clsHelper.MessageDisplayLevel.Error, 5);
                        }
                        else
                        {
                            clsHelper.ShowMessage("No response received from server while setting default prompt.", clsHelper.MessageDisplayLevel.Debug, 5);
                            ExceptionLogger.Log("UserPromptMarkAsDefault returned null.", null, clsHelper.MessageDisplayLevel.Error);
                        }

                        RefreshPromptBinding();

                        clsHelper.CurrentSettingPrmptLog();
                    }
                    catch (Exception ex)
                    {
                        clsHelper.ShowMessage("Error while saving default prompt: " + ex.Message, clsHelper.MessageDisplayLevel.Debug, 5);
                        ExceptionLogger.Log("Exception in PromptItem_MouseUp while saving default prompt.", ex, clsHelper.MessageDisplayLevel.Error);
                    }
                }
            }
        }

        /// <summary>
        /// A new collection built from the shared list, plus clearing DataContext and setting it
        /// back, forces every binding, including DefaultPrompts and UserPrompts, to read the
        /// prompts again.
        /// </summary>
        private void RefreshPromptBinding()
        {
            localPromptList = new ObservableCollection<Model.UserPromptViewModel>(clsHelper.objUserPromptList);
            DataContext = null;
            DataContext = this;
        }

        private void brdrTranslator_Click(object sender, MouseButtonEventArgs e)
        {
            // Clicks on the card border go through the button handler, so they get the same
            // startup guard and save; MouseButtonEventArgs derives from RoutedEventArgs, which is
            // why it can be passed on.
            btnTranslator_Click(sender, e);
        }

        private void brdrTranscriber_Click(object sender, MouseButtonEventArgs e)
        {
            btnTranscriber_Click(sender, e);
        }

    }
}
