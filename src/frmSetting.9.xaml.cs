using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Principal;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using static FendaNo.frmSetting;
using static FendaNo.UserInfo_v2;
using Newtonsoft.Json;
using System.Windows.Documents;
using System.ComponentModel;
using System.Windows.Media;
using WinForms = System.Windows.Forms;
using Microsoft.Identity.Client;

namespace FendaNo
{
    public partial class frmSetting : Window
    {   
        #region Layout
        internal Border MainBorder = new Border();
        internal Grid RootGrid = new Grid();
        internal StackPanel picRefrainContainer = new StackPanel();
        internal Image btnLoader = new Image();
        internal RotateTransform LoaderRotate = new RotateTransform();
        internal Button btnWhatsApp = new Button();
        internal Image picImage = new Image();
        private Border brdrMinimise = new Border();
        internal Image Minimise = new Image();
        private Border brdrClose = new Border();
        internal Image Close = new Image();
        internal Grid LeftSideButtonPanel = new Grid();
        internal Image picSidebarImage = new Image();
        internal TextBlock lblSidebarProfileName = new TextBlock();
        internal TextBlock lblSidebarProfileMail = new TextBlock();
        internal ToggleButton btnCustomPrompt = new ToggleButton();
        internal TextBlock txtCustomPrompt = new TextBlock();
        internal ToggleButton btnSpecialWords = new ToggleButton();
        internal TextBlock txtSpecialWords = new TextBlock();
        internal ToggleButton btnAudioTranscribe = new ToggleButton();
        internal TextBlock txtAudioTranscribe = new TextBlock();
        internal ToggleButton btnHotKeys = new ToggleButton();
        internal TextBlock txtHotKeys = new TextBlock();
        internal ToggleButton btnOtherSettings = new ToggleButton();
        internal TextBlock txtOtherSettings = new TextBlock();
        internal Border brdrDeveloperMode = new Border();
        internal ToggleButton btnDeveloperMode = new ToggleButton();
        internal TextBlock txtDeveloperMode = new TextBlock();
        internal ToggleButton btnSubscription = new ToggleButton();
        internal TextBlock txtSubscription = new TextBlock();
        internal Border brdrSubscriptionType = new Border();
        internal TextBlock lblSubscriptionplan = new TextBlock();
        internal ToggleButton btnAccountSettings = new ToggleButton();
        internal TextBlock txtAccountSettings = new TextBlock();
        internal ToggleButton btnWizardSetup = new ToggleButton();
        internal TextBlock txtWizardSetup = new TextBlock();
        internal Border SidebarFreePlanCard = new Border();
        internal Run txtSidebarFreeRemaining = new Run();
        internal Run txtSidebarFreeTotal = new Run();
        private Hyperlink lnkSidebarUpgrade = new Hyperlink();
        private Button btnSidebarUpgrade = new Button();
        internal Border SidebarTrialCard = new Border();
        internal TextBlock txtSidebarTrialText = new TextBlock();
        internal ProgressBar SidebarTrialProgress = new ProgressBar();
        private Button btnSidebarKeepPro = new Button();
        internal Border UpdateLable = new Border();
        internal Image RestartImage = new Image();
        private TextBlock lblUpdate = new TextBlock();
        private TextBlock lblRestart = new TextBlock();
        internal Image UpdateClose = new Image();
        internal Grid MainContentGrid = new Grid();
        internal Border LoadingOverlay = new Border();
        internal Button btnRetry = new Button();
        internal Grid CustomPrompt = new Grid();
        internal TextBox txtSearchPrompt = new TextBox();
        internal Button btnClearSearchPrompt = new Button();
        internal Button btnAddPromptFromSearch = new Button();
        internal ListBox lstDefaultPrompts = new ListBox();
        internal ListBox lstUserPrompts = new ListBox();
        internal Border PromptConfirmationOverlay = new Border();
        internal ScaleTransform PromptScaleTransform = new ScaleTransform();
        internal TranslateTransform PromptTranslateTransform = new TranslateTransform();
        internal Border PromptConfirmationPanel = new Border();
        internal TextBlock txtHeaderName = new TextBlock();
        internal TextBlock txtPromptDelete = new TextBlock();
        private Button btnCancelPromptDelete = new Button();
        private Button btnConfirmPromptDelete = new Button();
        internal Border DefaultPromptConfirmationOverlay = new Border();
        internal ScaleTransform DefaultPromptScaleTransform = new ScaleTransform();
        internal TranslateTransform DefaultPromptTranslateTransform = new TranslateTransform();
        internal Border DefaultPromptConfirmationPanel = new Border();
        internal TextBlock txtDefaultPromptHeaderName = new TextBlock();
        internal TextBlock txtDefaultPromptDelete = new TextBlock();
        private Button btnCancelDefaultPrompt = new Button();
        private Button btnConfirmDefaultPromptDelete = new Button();
        internal Border CustomPromptProOverlay = new Border();
        internal ScaleTransform CustomPromptProScaleTransform = new ScaleTransform();
        internal TranslateTransform CustomPromptProTranslateTransform = new TranslateTransform();
        private Button btnCustomPromptProNotNow = new Button();
        private Button btnCustomPromptProSeePlans = new Button();
        internal Grid DeveloperMode = new Grid();
        internal ComboBox cboLogSelector = new ComboBox();
        internal Grid tabSystemPrompt = new Grid();
        internal Button imgRestoreSystemPrompt = new Button();
        internal TextBox txtSystemPrompt = new TextBox();
        internal TextBlock lblNote = new TextBlock();
        internal Button btnCancelSystemPrompt = new Button();
        internal Button btnSaveSystemPrompt = new Button();
        internal Button btnResetAudioProcessing = new Button();
        internal RadioButton chkFileBased = new RadioButton();
        internal RadioButton chkWebSocketBased = new RadioButton();
        internal StackPanel pnlFileBasedOptions = new StackPanel();
        internal TextBlock lblWhisperTemperature = new TextBlock();
        private Button btnDecreaseWhisperTemperature = new Button();
        internal TextBox txtWisperRecordingTime = new TextBox();
        private Button btnIncreaseWhisperTemperature = new Button();
        internal TextBlock lblGPTTemperature = new TextBlock();
        private Button btnDecreaseGPTTemperature = new Button();
        internal TextBox txtGPTRecordingTime = new TextBox();
        private Button btnIncreaseGPTTemperature = new Button();
        internal ToggleButton tglLocalBlankDetectionFile = new ToggleButton();
        internal StackPanel pnlWebSocketOptions = new StackPanel();
        internal TextBlock lblRealtimeSttPromptPreview = new TextBlock();
        internal Button btnEditRealtimeSttPrompt = new Button();
        internal RadioButton rbRtPromptDynamic = new RadioButton();
        internal RadioButton rbRtPromptManual = new RadioButton();
        internal StackPanel pnlRtDynamicOptions = new StackPanel();
        internal ToggleButton tglRtCountryEnabled = new ToggleButton();
        internal StackPanel pnlRtSpelling = new StackPanel();
        internal RadioButton rbRtSpellAuto = new RadioButton();
        internal RadioButton rbRtSpellUS = new RadioButton();
        internal RadioButton rbRtSpellGB = new RadioButton();
        internal RadioButton rbRtSpellCA = new RadioButton();
        internal RadioButton rbRtSpellAU = new RadioButton();
        internal TextBlock lblRtCountryInfo = new TextBlock();
        internal ToggleButton tglRtRawAudio = new ToggleButton();
        internal ToggleButton tglRtCompareAudio = new ToggleButton();
        internal RadioButton rbRtNoiseOff = new RadioButton();
        internal RadioButton rbRtNoiseNear = new RadioButton();
        internal RadioButton rbRtNoiseFar = new RadioButton();
        internal RadioButton rbRtRate8 = new RadioButton();
        internal RadioButton rbRtRate16 = new RadioButton();
        internal RadioButton rbRtRate24 = new RadioButton();
        internal RadioButton rbRtRate48 = new RadioButton();
        private Button btnDecreaseRtChunk = new Button();
        internal TextBox txtRtChunkDuration = new TextBox();
        private Button btnIncreaseRtChunk = new Button();
        internal Border brdrWsTailDelaySeparator = new Border();
        internal Grid grdWsTailDelay = new Grid();
        private Button btnDecreaseWsTailDelay = new Button();
        internal TextBox txtWsTailDelay = new TextBox();
        private Button btnIncreaseWsTailDelay = new Button();
        internal ToggleButton tglRtParallelStart = new ToggleButton();
        internal ToggleButton tglRtFirstWordRetry = new ToggleButton();
        internal Grid grdRtFirstWordTimeout = new Grid();
        private Button btnDecreaseRtFirstWord = new Button();
        internal TextBox txtRtFirstWordTimeout = new TextBox();
        private Button btnIncreaseRtFirstWord = new Button();
        internal ToggleButton tglRtKeepRetry = new ToggleButton();
        internal ToggleButton tglRtRaceRetry = new ToggleButton();
        internal ToggleButton tglUseFormattedTranscript = new ToggleButton();
        internal ToggleButton tglLocalBlankDetectionWs = new ToggleButton();
        internal RadioButton rbContentSystem = new RadioButton();
        internal RadioButton rbContentUser = new RadioButton();
        internal TextBlock lblClearTimerRecording = new TextBlock();
        private Button btnDecreaseRecordingTime = new Button();
        internal TextBox txtRecordingTime = new TextBox();
        private Button btnIncreaseRecordingTime = new Button();
        internal ToggleButton tglShowSpellingSuggestions = new ToggleButton();
        internal RadioButton chkFullOn = new RadioButton();
        internal RadioButton chkPartiallyOn = new RadioButton();
        internal RadioButton chkOff = new RadioButton();
        private Button btnDecreaseQuickRecordingTime = new Button();
        internal TextBox txtQuickRecordingTime = new TextBox();
        private Button btnIncreaseQuickRecordingTime = new Button();
        internal TextBlock lblQuickRecordingTimer = new TextBlock();
        internal TextBlock lblWhisperTemp = new TextBlock();
        internal TextBlock lblChatTemp = new TextBlock();
        internal Button btnAPIToggle = new Button();
        internal TabItem tabLogsItem = new TabItem();
        internal ucApiHistory ApiHistoryView = new ucApiHistory();
        internal ucWsHistory WsHistoryView = new ucWsHistory();
        internal ucAppConfig AppConfigView = new ucAppConfig();
        internal RichTextBox txtLogViewer = new RichTextBox();
        internal Grid SpecialWordDictionary = new Grid();
        internal TextBox txtSearchSpecialWord = new TextBox();
        internal Button btnAddFromSearch = new Button();
        internal Button btnClearSearch = new Button();
        internal Image imgClearSearch = new Image();
        internal Button btnDeleteSpecialWord = new Button();
        internal Image imgSpecialWordsDelete = new Image();
        internal ScrollViewer WordScrollViewer = new ScrollViewer();
        internal WrapPanel WordTagPanel = new WrapPanel();
        internal Button btnLoadMore = new Button();
        internal TextBox txtAddSpecialWord = new TextBox();
        private Button btnSaveSpecialDictionary = new Button();
        internal Border ConfirmationOverlay = new Border();
        internal ScaleTransform ScaleTransform = new ScaleTransform();
        internal TranslateTransform TranslateTransform = new TranslateTransform();
        internal Border ConfirmationPanel = new Border();
        internal TextBlock txtDelete = new TextBlock();
        private Button btnCancelDelete = new Button();
        private Button btnConfirmDelete = new Button();
        internal Grid AudioTranscribeMode = new Grid();
        internal Border brdrTranscriber = new Border();
        internal Image imgTranscriber = new Image();
        internal Button lblTranscribeTry = new Button();
        internal Button btnTranscriber = new Button();
        internal Border brdrTranslator = new Border();
        internal Image imgTranslator = new Image();
        internal Button lblTranslatorTry = new Button();
        internal Button btnTranslator = new Button();
        internal Grid HotKetRegistration = new Grid();
        internal TextBox txtHotkeyStartRecord = new TextBox();
        internal Button btnStartRecordCancel = new Button();
        internal TextBox txtHotkeyPauseRecord = new TextBox();
        internal Button btnPauseRecordCancel = new Button();
        internal TextBox txtHotkeyRestartRecord = new TextBox();
        internal Button btnPauseRestartRecord = new Button();
        internal TextBox txtHotkeyCopyResult = new TextBox();
        internal Button btnCopyResultCancel = new Button();
        internal TextBox txtHotkeyCopyOrgText = new TextBox();
        internal Button btnCopyOrgTextCancel = new Button();
        internal TextBox txtHotkeyCancelAction = new TextBox();
        internal Button btnCancelActionCancel = new Button();
        internal TextBox txtHotkeyQuickRecording = new TextBox();
        internal Button btnQuickRecording = new Button();
        internal Button btnRestore = new Button();
        internal Grid OtherSettings = new Grid();
        internal CheckBox chkPlaySound = new CheckBox();
        internal Slider volumeSlider = new Slider();
        internal TextBlock VolumePercentage = new TextBlock();
        internal CheckBox chkAutoCopy = new CheckBox();
        internal CheckBox chkWindowStartup = new CheckBox();
        internal CheckBox chkDesktopPin = new CheckBox();
        internal CheckBox chkShowAlertWindow = new CheckBox();
        internal ToggleButton tglExpressmode = new ToggleButton();
        internal Border grdDeveloperMode = new Border();
        internal ToggleButton tglDevleopermode = new ToggleButton();
        internal ComboBox cboAudioDevice = new ComboBox();
        internal ComboBox cboSpeakerConfig = new ComboBox();
        internal TextBlock lblAutoCloseRecordingTitle = new TextBlock();
        internal TextBox txtRecordingAutoClose = new TextBox();
        private Button btnIncreaseRecordingAutoClose = new Button();
        private Button btnDecreaseRecordingAutoClose = new Button();
        internal TextBlock lblAutoCloseAlertWindow = new TextBlock();
        internal TextBox txtAlertAutoClose = new TextBox();
        private Button btnIncreaseAlertAutoClose = new Button();
        private Button btnDecreaseAlertAutoClose = new Button();
        private Button btnSendMail = new Button();
        internal Grid FreeSubscriptionAccountSummary = new Grid();
        internal Border CheckoutWaitBanner = new Border();
        internal TextBlock CheckoutSpinIcon = new TextBlock();
        internal TextBlock txtCheckoutWaitTitle = new TextBlock();
        internal TextBlock txtCheckoutWaitSub = new TextBlock();
        internal Button btnCheckoutRefresh = new Button();
        internal TextBlock txtCheckoutRefresh = new TextBlock();
        internal Button btnCheckoutReopen = new Button();
        internal TextBlock txtCheckoutReopen = new TextBlock();
        internal Button btnCheckoutCancel = new Button();
        internal Run txtFreePlanRemainingMinutes = new Run();
        internal Run txtFreePlanTotalMinute = new Run();
        internal ProgressBar FreePlanprogressBar = new ProgressBar();
        internal Run txtFreePlanResetDate = new Run();
        private Hyperlink lnkFreePlanUpgrade = new Hyperlink();
        private Hyperlink lnkViewAllUsage = new Hyperlink();
        internal TextBlock txtFreePlanMonthlyTimeSaved = new TextBlock();
        internal TextBlock txtFreePlanUsedMinutes = new TextBlock();
        internal RadioButton rbMonthly = new RadioButton();
        internal RadioButton rbAnnual = new RadioButton();
        internal TextBlock txtProPrice = new TextBlock();
        internal Border brdProDiscount = new Border();
        private Button btnFreePlanUpgrade = new Button();
        internal Grid ProSubscriptionAccountSummary = new Grid();
        internal Run txtProPlanPrice = new Run();
        internal Run txtProPlanResetDate = new Run();
        private Button btnExploreWebsite = new Button();
        private Button btnUpgradeAnnual = new Button();
        private Button btnProGoToDashboard = new Button();
        private Button btnProViewAllUsage = new Button();
        internal TextBlock txtProPlanMonthlyTimeSaved = new TextBlock();
        internal TextBlock txtProPlanPromptsUsed = new TextBlock();
        internal TextBlock txtProPlanTotalWords = new TextBlock();
        internal TextBlock txtProPlanWeeklyTimeSaved = new TextBlock();
        internal TextBlock txtProPlanUsedMinutes = new TextBlock();
        internal TextBlock txtProPlanUsed = new TextBlock();
        internal TextBlock txtProPlanDailyTimeSaved = new TextBlock();
        internal TextBlock txtCurrentStreakInDays = new TextBlock();
        internal Button btnGoToDashboard = new Button();
        internal Grid Profile = new Grid();
        internal TextBlock lblProfileName = new TextBlock();
        internal TextBlock lblProfileMail = new TextBlock();
        internal Image imgProfile = new Image();
        private Button btnProfileLogOut = new Button();
        internal Grid WizardSetup = new Grid();
        private Button btnSetupWizard = new Button();
        internal Grid AccountSettings = new Grid();
        internal TextBox txtFirstName = new TextBox();
        internal TextBox txtLastName = new TextBox();
        internal TextBlock txtAccountEmail = new TextBlock();
        private Button btnAccountSubscription = new Button();
        internal TextBlock txtAccountSubscription = new TextBlock();
        internal TextBlock txtAppVersion = new TextBlock();
        internal Button btnLogout = new Button();
        internal Button btnDeleteAccount = new Button();
        internal Grid UsagePage = new Grid();
        internal Button UsageBackButton = new Button();
        internal TextBlock txtUsageTimeSaved = new TextBlock();
        internal TextBlock txtUsageTimeSavedPeriod = new TextBlock();
        internal ComboBox cboUsagePeriod = new ComboBox();
        internal ProgressBar UsageProgressBar = new ProgressBar();
        internal TextBlock txtUsageRemaining = new TextBlock();
        internal TextBlock txtUsageTotal = new TextBlock();
        internal Run txtUsageUsed = new Run();
        internal Run txtUsageResetDate = new Run();
        internal TextBlock txtUsageWords = new TextBlock();
        internal TextBlock txtUsageWordsTrend = new TextBlock();
        internal TextBlock txtUsageMinutes = new TextBlock();
        internal TextBlock txtUsageMinutesPeriod = new TextBlock();
        internal TextBlock txtUsageStreak = new TextBlock();
        internal TextBlock txtUsageStreakNote = new TextBlock();
        internal Grid ProUsagePage = new Grid();
        internal Button ProUsageBackButton = new Button();
        internal TextBlock txtProUsageTimeSaved = new TextBlock();
        internal TextBlock txtProUsageTimeSavedPeriod = new TextBlock();
        internal ComboBox cboProUsagePeriod = new ComboBox();
        internal ProgressBar ProUsageProgressBar = new ProgressBar();
        internal TextBlock txtProUsageRemaining = new TextBlock();
        internal TextBlock txtProUsageTotal = new TextBlock();
        internal Run txtProUsageUsed = new Run();
        internal Run txtProUsageResetDate = new Run();
        internal TextBlock txtProUsageWords = new TextBlock();
        internal TextBlock txtProUsageWordsTrend = new TextBlock();
        internal TextBlock txtProUsageMinutes = new TextBlock();
        internal TextBlock txtProUsageMinutesPeriod = new TextBlock();
        internal TextBlock txtProUsageStreak = new TextBlock();
        internal TextBlock txtProUsageStreakNote = new TextBlock();
        internal Border ResetAudioConfirmOverlay = new Border();
        internal ScaleTransform ResetAudioScaleTransform = new ScaleTransform();
        internal TranslateTransform ResetAudioTranslateTransform = new TranslateTransform();
        private Button btnResetAudioCancel = new Button();
        private Button btnResetAudioConfirm = new Button();
        internal Border TrialWelcomeOverlay = new Border();
        internal ScaleTransform TrialWelcomeScaleTransform = new ScaleTransform();
        internal TranslateTransform TrialWelcomeTranslateTransform = new TranslateTransform();
        internal TextBlock txtTrialWelcomeTitle = new TextBlock();
        internal TextBlock txtTrialWelcomeBody = new TextBlock();
        private Button btnTrialWelcomeSeePlans = new Button();
        private Button btnTrialWelcomeStart = new Button();

        private void InitializeLayout()
        {
            Loaded += Window_Load;
            Activated += frmSetting_Activated;
            MouseDown += Window_MouseDown;

            btnWhatsApp.Click += btnWhatsApp_Click;
            brdrMinimise.MouseLeftButtonDown += Minimise_MouseLeftButtonDown;
            Minimise.MouseLeftButtonDown += Minimise_MouseLeftButtonDown;
            brdrClose.MouseLeftButtonDown += Close_MouseLeftButtonDown;
            Close.MouseLeftButtonDown += Close_MouseLeftButtonDown;
            btnCustomPrompt.Click += btnCustomPrompt_Click;
            btnSpecialWords.Click += btnSpecialWords_Click;
            btnAudioTranscribe.Click += btnAudioTranscribe_Click;
            btnHotKeys.Click += btnHotKeys_Click;
            btnOtherSettings.Click += btnOtherSettings_Click;
            btnDeveloperMode.Click += btnDeveloperMode_Click;
            btnSubscription.Click += btnSubscription_Click;
            btnAccountSettings.Click += btnAccountSettings_Click;
            btnWizardSetup.Click += btnWizardSetup_Click;
            lnkSidebarUpgrade.Click += btnSidebarUpgrade_Click;
            btnSidebarUpgrade.Click += btnSidebarUpgrade_Click;
            btnSidebarKeepPro.Click += btnSidebarKeepPro_Click;
            RestartImage.MouseLeftButtonDown += btnRestartImage_Click;
            lblUpdate.MouseLeftButtonDown += btnUpdate_Click;
            lblRestart.MouseLeftButtonDown += btnRestart_Click;
            UpdateClose.MouseLeftButtonDown += btnUpdateClose_Click;
            btnRetry.Click += btnRetry_Click;

            txtSearchPrompt.TextChanged += txtPromptSearchSpecialWord_TextChanged;
            btnClearSearchPrompt.Click += btnPromptClearSearch_Click;
            btnAddPromptFromSearch.Click += btnAddPromptFromSearch_Click;
            lstDefaultPrompts.PreviewMouseLeftButtonDown += PromptItem_MouseDown;
            lstDefaultPrompts.MouseMove += PromptItem_MouseMove;
            lstDefaultPrompts.Drop += PromptItem_Drop;
            lstDefaultPrompts.MouseLeftButtonUp += PromptItem_MouseUp;
            lstUserPrompts.PreviewMouseLeftButtonDown += PromptItem_MouseDown;
            lstUserPrompts.PreviewMouseMove += PromptItem_MouseMove;
            lstUserPrompts.Drop += PromptItem_Drop;
            lstUserPrompts.DragOver += PromptItem_DragOver;
            PromptConfirmationOverlay.MouseDown += ConfirmationOverlay_MouseDown;
            btnCancelPromptDelete.Click += CancelPromptDelete_Click;
            btnConfirmPromptDelete.Click += ConfirmPromptDelete_Click;
            DefaultPromptConfirmationOverlay.MouseDown += ConfirmationOverlay_MouseDown;
            btnCancelDefaultPrompt.Click += CancelDefaultPrompt_Click;
            btnConfirmDefaultPromptDelete.Click += ConfirmDefaultPromptDelete_Click;
            CustomPromptProOverlay.MouseDown += CustomPromptProOverlay_MouseDown;
            btnCustomPromptProNotNow.Click += btnCustomPromptProNotNow_Click;
            btnCustomPromptProSeePlans.Click += btnCustomPromptProSeePlans_Click;

            cboLogSelector.SelectionChanged += cboLogSelector_SelectionChanged;
            imgRestoreSystemPrompt.Click += imgRestoreSystemPrompt_Click;
            btnCancelSystemPrompt.Click += btnCancelSystemPrompt_Click;
            btnSaveSystemPrompt.Click += btnSaveSystemPrompt_Click;
            btnResetAudioProcessing.Click += btnResetAudioProcessing_Click;
            chkFileBased.Checked += chkFileBased_Checked;
            chkWebSocketBased.Checked += chkWebSocketBased_Checked;
            btnDecreaseWhisperTemperature.Click += Decrease_WhisperTemperature_Click;
            txtWisperRecordingTime.PreviewTextInput += OnlyAllowNumeric;
            txtWisperRecordingTime.PreviewKeyDown += PreventSpaceKey;
            txtWisperRecordingTime.TextChanged += txtWisperRecordingTime_TextChanged;
            btnIncreaseWhisperTemperature.Click += Increase_WhisperTemperature_Click;
            btnDecreaseGPTTemperature.Click += Decrease_GPTTemperature_Click;
            txtGPTRecordingTime.PreviewTextInput += OnlyAllowNumeric;
            txtGPTRecordingTime.PreviewKeyDown += PreventSpaceKey;
            txtGPTRecordingTime.TextChanged += txtGPTTemeperature_TextChanged;
            btnIncreaseGPTTemperature.Click += Increase_GPTTemperature_Click;
            tglLocalBlankDetectionFile.Click += tglLocalBlankDetectionFile_Click;
            btnEditRealtimeSttPrompt.Click += btnEditRealtimeSttPrompt_Click;
            rbRtPromptDynamic.Checked += RtPromptMode_Checked;
            rbRtPromptManual.Checked += RtPromptMode_Checked;
            tglRtCountryEnabled.Click += tglRtCountryEnabled_Click;
            rbRtSpellAuto.Checked += RtSpelling_Checked;
            rbRtSpellUS.Checked += RtSpelling_Checked;
            rbRtSpellGB.Checked += RtSpelling_Checked;
            rbRtSpellCA.Checked += RtSpelling_Checked;
            rbRtSpellAU.Checked += RtSpelling_Checked;
            tglRtRawAudio.Click += tglRtRawAudio_Click;
            tglRtCompareAudio.Click += tglRtCompareAudio_Click;
            rbRtNoiseOff.Checked += RtNoise_Checked;
            rbRtNoiseNear.Checked += RtNoise_Checked;
            rbRtNoiseFar.Checked += RtNoise_Checked;
            rbRtRate8.Checked += RtSampleRate_Checked;
            rbRtRate16.Checked += RtSampleRate_Checked;
            rbRtRate24.Checked += RtSampleRate_Checked;
            rbRtRate48.Checked += RtSampleRate_Checked;
            btnDecreaseRtChunk.Click += Decrease_RtChunk_Click;
            txtRtChunkDuration.PreviewTextInput += OnlyAllowNumeric;
            txtRtChunkDuration.PreviewKeyDown += PreventSpaceKey;
            txtRtChunkDuration.LostFocus += txtRtChunkDuration_LostFocus;
            btnIncreaseRtChunk.Click += Increase_RtChunk_Click;
            btnDecreaseWsTailDelay.Click += Decrease_WsTailDelay_Click;
            txtWsTailDelay.PreviewTextInput += OnlyAllowNumeric;
            txtWsTailDelay.PreviewKeyDown += PreventSpaceKey;
            txtWsTailDelay.TextChanged += txtWsTailDelay_TextChanged;
            btnIncreaseWsTailDelay.Click += Increase_WsTailDelay_Click;
            tglRtParallelStart.Click += tglRtParallelStart_Click;
            tglRtFirstWordRetry.Click += tglRtFirstWordRetry_Click;
            btnDecreaseRtFirstWord.Click += Decrease_RtFirstWord_Click;
            txtRtFirstWordTimeout.PreviewTextInput += OnlyAllowNumeric;
            txtRtFirstWordTimeout.PreviewKeyDown += PreventSpaceKey;
            txtRtFirstWordTimeout.LostFocus += txtRtFirstWordTimeout_LostFocus;
            btnIncreaseRtFirstWord.Click += Increase_RtFirstWord_Click;
            tglRtKeepRetry.Click += tglRtKeepRetry_Click;
            tglRtRaceRetry.Click += tglRtRaceRetry_Click;
            tglUseFormattedTranscript.Click += tglUseFormattedTranscript_Click;
            tglLocalBlankDetectionWs.Click += tglLocalBlankDetectionWs_Click;
            rbContentSystem.Checked += ContentHandlingMode_Checked;
            rbContentUser.Checked += ContentHandlingMode_Checked;
            btnDecreaseRecordingTime.Click += Decrease_RecordingTime_Click;
            txtRecordingTime.PreviewTextInput += OnlyAllowNumeric;
            txtRecordingTime.PreviewKeyDown += PreventSpaceKey;
            txtRecordingTime.TextChanged += txtRecordingTime_TextChanged;
            btnIncreaseRecordingTime.Click += Increase_RecordingTime_Click;
            tglShowSpellingSuggestions.Click += tglShowSpellingSuggestions_Click;
            chkFullOn.Checked += RadioButton_Checked;
            chkPartiallyOn.Checked += RadioButton_Checked;
            chkOff.Checked += RadioButton_Checked;
            btnDecreaseQuickRecordingTime.Click += Decrease_QuickRecordingTime_Click;
            txtQuickRecordingTime.PreviewTextInput += OnlyAllowNumeric;
            txtQuickRecordingTime.PreviewKeyDown += PreventSpaceKey;
            txtQuickRecordingTime.TextChanged += txtQuickRecordingTime_TextChanged;
            btnIncreaseQuickRecordingTime.Click += Increase_QuickRecordingTime_Click;
            btnAPIToggle.Click += APIToggleRole_Click;

            txtSearchSpecialWord.TextChanged += txtSearchSpecialWord_TextChanged;
            txtSearchSpecialWord.KeyDown += txtAddSpecialWord_KeyDown;
            btnAddFromSearch.Click += btnAddFromSearch_Click;
            btnClearSearch.Click += btnClearSearch_Click;
            btnClearSearch.ToolTipOpening += PromptItem_ToolTipOpening;
            btnDeleteSpecialWord.Click += imgSpecialWordsDelete_Click;
            imgSpecialWordsDelete.ToolTipOpening += PromptItem_ToolTipOpening;
            WordScrollViewer.ScrollChanged += WordScrollViewer_ScrollChanged;
            btnLoadMore.Click += btnLoadMore_Click;
            txtAddSpecialWord.KeyDown += txtAddSpecialWord_KeyDown;
            btnSaveSpecialDictionary.Click += btnSaveSpecialDictionary_Click;
            ConfirmationOverlay.MouseDown += ConfirmationOverlay_MouseDown;
            btnCancelDelete.Click += CancelDelete_Click;
            btnConfirmDelete.Click += ConfirmDelete_Click;

            brdrTranscriber.PreviewMouseLeftButtonDown += brdrTranscriber_Click;
            lblTranscribeTry.Click += lblTranscribeTry_Click;
            btnTranscriber.Click += btnTranscriber_Click;
            brdrTranslator.PreviewMouseLeftButtonDown += brdrTranslator_Click;
            lblTranslatorTry.Click += lblTranslatorTry_Click;
            btnTranslator.Click += btnTranslator_Click;

            txtHotkeyStartRecord.PreviewKeyDown += txtHotkeyStartRecord_PreviewKeyDown;
            btnStartRecordCancel.Click += btnStartRecordCancel_Click;
            txtHotkeyPauseRecord.PreviewKeyDown += txtHotkeyPauseRecord_PreviewKeyDown;
            btnPauseRecordCancel.Click += btnPauseRecordCancel_Click;
            txtHotkeyRestartRecord.PreviewKeyDown += txtHotkeyRestartRecord_PreviewKeyDown;
            btnPauseRestartRecord.Click += btnPauseRestartRecord_Click;
            txtHotkeyCopyResult.PreviewKeyDown += txtHotkeyCopyResult_PreviewKeyDown;
            btnCopyResultCancel.Click += btnCopyResultCancel_Click;
            txtHotkeyCopyOrgText.PreviewKeyDown += txtHotkeyCopyOrgText_PreviewKeyDown;
            btnCopyOrgTextCancel.Click += btnCopyOrgTextCancel_Click;
            txtHotkeyCancelAction.PreviewKeyDown += txtHotkeyCancelAction_PreviewKeyDown;
            btnCancelActionCancel.Click += btnCancelActionCancel_Click;
            txtHotkeyQuickRecording.PreviewKeyDown += txtHotkeyQuickRecording_PreviewKeyDown;
            btnQuickRecording.Click += btnQuickRecording_Click;
            btnRestore.Click += btnRestore_Click;

            chkPlaySound.Checked += chkPlaySound_Checked;
            chkPlaySound.Unchecked += chkPlaySound_Checked;
            volumeSlider.ValueChanged += VolumeSlider_ValueChanged;
            volumeSlider.PreviewMouseLeftButtonUp += VolumeSlider_PreviewMouseLeftButtonUp;
            chkAutoCopy.Checked += chkAutoCopy_Checked;
            chkAutoCopy.Unchecked += chkAutoCopy_Checked;
            chkWindowStartup.Checked += chkWindowStartup_Checked;
            chkWindowStartup.Unchecked += chkWindowStartup_Checked;
            chkDesktopPin.Checked += chkDesktopPin_Checked;
            chkDesktopPin.Unchecked += chkDesktopPin_Checked;
            chkShowAlertWindow.Checked += chkShowAlertWindow_Checked;
            chkShowAlertWindow.Unchecked += chkShowAlertWindow_Checked;
            tglExpressmode.Click += tblExpressmode_Click;
            tglDevleopermode.Click += tglDeveloperMode_Click;
            cboAudioDevice.PreviewMouseLeftButtonDown += ComboBox_PreviewMouseLeftButtonDown;
            cboAudioDevice.DropDownOpened += cboAudioDevice_DropDownOpened;
            cboAudioDevice.SelectionChanged += cboAudioDevice_SelectionChanged;
            cboSpeakerConfig.PreviewMouseLeftButtonDown += ComboBox_PreviewMouseLeftButtonDown;
            cboSpeakerConfig.SelectionChanged += cboSpeakerConfig_SelectionChanged;
            txtRecordingAutoClose.PreviewTextInput += OnlyAllowNumeric;
            txtRecordingAutoClose.PreviewKeyDown += PreventSpaceKey;
            txtRecordingAutoClose.TextChanged += AutoCloseRecording_TextChanged;
            btnIncreaseRecordingAutoClose.Click += Increase_RecordingAutoClose_Click;
            btnDecreaseRecordingAutoClose.Click += Decrease_RecordingAutoClose_Click;
            txtAlertAutoClose.PreviewTextInput += OnlyAllowNumeric;
            txtAlertAutoClose.PreviewKeyDown += PreventSpaceKey;
            txtAlertAutoClose.TextChanged += AutoCloseAlert_TextChanged;
            btnIncreaseAlertAutoClose.Click += Increase_AlertAutoClose_Click;
            btnDecreaseAlertAutoClose.Click += Decrease_AlertAutoClose_Click;
            btnSendMail.Click += btnSendMail_Click;

            btnCheckoutRefresh.Click += btnCheckoutRefresh_Click;
            btnCheckoutReopen.Click += btnCheckoutReopen_Click;
            btnCheckoutCancel.Click += btnCheckoutCancel_Click;
            lnkFreePlanUpgrade.Click += btnFreePlanUpgrade_Click;
            lnkViewAllUsage.Click += btnViewAllUsage_Click;
            rbMonthly.Checked += rbMonthly_Checked;
            rbAnnual.Checked += rbAnnual_Checked;
            btnFreePlanUpgrade.Click += btnFreePlanUpgrade_Click;
            btnExploreWebsite.Click += btnExploreWebsite_Click;
            btnUpgradeAnnual.Click += btnUpgradeAnnual_Click;
            btnProGoToDashboard.Click += btnGoToDashboard_Click;
            btnProViewAllUsage.Click += btnViewAllUsage_Click;
            btnGoToDashboard.Click += btnGoToDashboard_Click;
            btnProfileLogOut.Click += btnUserLogOut_Click;
            btnSetupWizard.Click += btnSetupWizard_Click;
            btnAccountSubscription.Click += btnAccountSubscription_Click;
            btnLogout.Click += btnUserLogOut_Click;
            btnDeleteAccount.Click += btnDeleteAccount_Click;
            UsageBackButton.Click += btnUsageBack_Click;
            cboUsagePeriod.SelectionChanged += cboUsagePeriod_SelectionChanged;
            ProUsageBackButton.Click += btnProUsageBack_Click;
            cboProUsagePeriod.SelectionChanged += cboProUsagePeriod_SelectionChanged;

            ResetAudioConfirmOverlay.MouseDown += ResetAudioConfirmOverlay_MouseDown;
            btnResetAudioCancel.Click += btnResetAudioCancel_Click;
            btnResetAudioConfirm.Click += btnResetAudioConfirm_Click;
            TrialWelcomeOverlay.MouseDown += TrialWelcomeOverlay_MouseDown;
            btnTrialWelcomeSeePlans.Click += btnTrialWelcomeSeePlans_Click;
            btnTrialWelcomeStart.Click += btnTrialWelcomeStart_Click;
        }
        #endregion

        private async void APIToggleRole_Click(object sender, RoutedEventArgs e)
        {
            bool HasSystemRole = Usersettings._HasSystemRole;
            bool DoApply = false;
            string Message;
            if (HasSystemRole)
            {
                Message = Flow.GetRes("ApiModeSwitchToUserRoleMessage");
                DoApply = ShowAlert(Flow.GetRes("ApiModeSwitchToUserRoleTitleMessage"), Message,true,true);
            }
            else
            {
                Message = Flow.GetRes("ApiModeSwitchToSystemRoleMessage");
                DoApply=ShowAlert(Flow.GetRes("ApiModeSwitchToSystemRoleTitleMessage"), Message, true,true);
                if (!DoApply) return;
            }

            if (DoApply)
            {
                Usersettings._HasSystemRole = !HasSystemRole;
                ucLog ProcesingUserView = (ucLog)((Border)InputView.Children[0]).Child;
                // Mark that logs were manually changed
                PromptPanel.SetAutoSwitchedTo(null); // Clear auto-switch flag since this was manual
                await ProcesingUserView.LoadInputDataAsync(VoiceRecordLocalFile);
                await ChatComplete.CreateModelAsync();
                btnAPIToggle.ToolTip = Flow.GetRes("SwitchToUserMessage");
       
            }
            else
            { 
                if (sender is ToggleButton toggle) toggle.IsChecked = true; 
            }
        }

        public void UpdateLogSelectorItems()
        {
            string currentText = cboLogSelector.Text ?? string.Empty;

            cboLogSelector.Items.Clear();
            groupWordCache[-1] = Flow.GetRes("allWords");

            // Check if we have direct access to PromptHistory
            if (_promptHistoryService != null)
            {
                _promptHistoryService.UpdateRecentPrompts();
                var recentPrompts = _promptHistoryService.GetRecentPrompts();
                
                foreach (var prompt in recentPrompts)
                {
                    ComboBoxItem item = new ComboBoxItem
                    {
                        Tag = prompt.Id,
                        Content = prompt.DisplayName,
                        Foreground = prompt.DisplayName.Contains("Default") ? Brushes.Cyan : Brushes.White
                    };
                    groupWordCache[prompt.Id] = prompt.DisplayName;
                    cboLogSelector.Items.Add(item);
                }
                
                cboLogSelector.SelectedIndex = 0;
            }
            else
            {
                // Fallback to reflection if PromptHistory is not available
                var chatCompleteInstance = ChatComplete.Instance;
                var getRecentPromptsMethod = chatCompleteInstance?.GetType().GetMethod("GetRecentPrompts");
                var updateRecentPromptsMethod = chatCompleteInstance?.GetType().GetMethod("UpdateRecentPrompts");
                
                if (updateRecentPromptsMethod != null)
                {
                    updateRecentPromptsMethod.Invoke(null, null);
                }
                
                if (getRecentPromptsMethod != null)
                {
                    var result = getRecentPromptsMethod.Invoke(null, null) as System.Collections.IEnumerable;
                    if (result != null)
                    {
                        bool hasItems = false;
                        foreach (var item in result)
                        {
                            dynamic dynItem = item;
                            int id = dynItem.Id;
                            string displayName = dynItem.DisplayName;
                            
                            ComboBoxItem comboItem = new ComboBoxItem
                            {
                                Tag = id,
                                Content = displayName,
                                Foreground = displayName.Contains("Default") ? Brushes.Cyan : Brushes.White
                            };
                            groupWordCache[id] = displayName;
                            cboLogSelector.Items.Add(comboItem);
                            hasItems = true;
                        }
                        
                        if (hasItems)
                        {
                            cboLogSelector.SelectedIndex = 0;
                        }
                    }
                }
            }

            // Add a spacer item so the "+ New Prompt..." footer is always visible (not hidden behind the dropdown border)
            if (cboLogSelector.Items.Count > 0)
            {
                cboLogSelector.Items.Add(new ComboBoxItem
                {
                    IsEnabled = false,
                    IsHitTestVisible = false,
                    Background = Brushes.Transparent,
                    Padding = new Thickness(0),
                    MinHeight = 22,
                    MaxHeight = 22
                });
            }

            // Add special items
            ComboBoxItem userItem = new ComboBoxItem
            {
                Tag = -2,
                Content = "+ New User Prompt...",
                FontStyle = FontStyles.Italic,
                Foreground = Brushes.LightGreen,
                Margin = new Thickness(5, 5, 0, 0),
                Background = new SolidColorBrush(Colors.Transparent)
            };
            groupWordCache[-2] = "+ New User Prompt...";
            cboLogSelector.Items.Add(userItem);

            if (!string.IsNullOrWhiteSpace(currentText))
            {
                cboLogSelector.Text = currentText;
            }
        }
        private void cboLogSelector_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isInitialLoad && cboLogSelector.SelectedItem is ComboBoxItem selectedItem)
            {
                cboLogSelector.ToolTip = groupWordCache[(int)selectedItem.Tag];
                if ((int)selectedItem.Tag == -1)
                {
                    cboLogSelector.SelectedIndex = 0;
                }
                
                if ((int)selectedItem.Tag != -2)
                {
                    modeTransitionActive = true;
                    DisplayControls((int)selectedItem.Tag);
                }
                else
                {
                    DisplayControls((int)selectedItem.Tag);
                }
                UpdatePromptIconHint();
                _ = LoadSidebarProfileAsync();
            }
            else
            {
                UpdatePromptIconHint();
            }
        }
        private async void imgRestoreSystemPrompt_Click(object sender, RoutedEventArgs e)
        {
            if (cboLogSelector.SelectedItem is ComboBoxItem selectedItem)
            {
                if (ShowAlert(Flow.GetRes("RestoreDefaultPromptTitle"), Flow.GetRes("RestoreDefaultPromptMessage"),true))
                {
                    int tag = (int)selectedItem.Tag;
                    
                    switch (tag)
                    {   
                        
                        case -2002:
                            // GPT system prompt: remove custom (id -1) and default (ID 8) rows so GetLogTextById(8) resolves embedded/GPT seed only — not DB ID 3.
                            ChatComplete.DeleteSpecialWordTextByID(-1);
                            ChatComplete.DeleteSpecialWordTextByID(8);
                            System.Diagnostics.Debug.WriteLine("GPT system prompt: deleted users ID -1 and users ID 8 (restore to default prompt; ID 3 kept as fallback only)");
                            break;

                        default:
                            System.Diagnostics.Debug.WriteLine($"No specific restore logic for tag: {tag}");
                            break;
                    }
                    
                    await RefreshPromptDependentAppearanceAsync();
                }
            }
            else
            {
                ShowAlert(Flow.GetRes("Alert"), Flow.GetRes("RestoreDefaultPromptSelectFirst"));
            }
        }

        #region Prompt editor dialog

        private async void btnSaveSystemPrompt_Click(object sender, RoutedEventArgs e)
        {
            if (txtSystemPrompt.IsReadOnly == false && cboLogSelector.SelectedItem is ComboBoxItem selectedItem && !string.IsNullOrWhiteSpace(txtSystemPrompt.Text))
            {
                int tag = (int)selectedItem.Tag;
                string? newPromptText = txtSystemPrompt.Text.Trim();

                // Check for merge incompatibility
                var (chkResult, systemPromptID) = ChatComplete.GetComboBoxIdWithCategory(newPromptText);
                
                switch (chkResult)
                {
                    case PromptBlockType.Default:
                        // If no tag, do normal save
                        break;
                    case PromptBlockType.RealtimeDefault:
                        // If no tag, throw warnings
                        ShowAlert(Flow.GetRes("Alert"), Flow.GetRes("RealtimeDefaultPromptWarn"));
                        return;
                    case PromptBlockType.CorrectionDefault:
                        // If no tag, throw warnings
                        ShowAlert(Flow.GetRes("Alert"), Flow.GetRes("CorrectionDefaultPromptWarn"));
                        return;
                    case PromptBlockType.GptDefault:
                        ShowAlert(Flow.GetRes("Alert"), Flow.GetRes("SystemPromptSaveDefaultEntryWarn"));
                        return;
                    case PromptBlockType.DefaultWithTag:
                        // Successfully switched to existing prompt
                        UpdatePromptText(newPromptText, systemPromptID, isUpdate: false); // No save needed
                        return;
                    default:
                        ShowPromptConflictError(chkResult);
                        return;
                }

                // If tag=null && not realtime/GPT default, regular save/update
                int promptId;

                if (tag == -2000)
                {
                    var result = ChatComplete.AddToLogText(newPromptText);
                    promptId = result.labelId;
                    // Update current prompt ID in the Instance
                    ChatComplete.Instance.CurrentPromptId = promptId;
                    // Clear auto-switch flag if any (manual selection)
                    PromptPanel.SetAutoSwitchedTo(null);
                    
                }
                else if (tag == -2001)
                {
                    // SQLite-based approach: create a new row for custom STT prompt
                    var (success, newDisplayText) = ChatComplete.CreateNewCustomSTTPrompt(newPromptText);
                    if (success && !string.IsNullOrEmpty(newDisplayText))
                    {
                        txtSystemPrompt.Text = newDisplayText;
                        UpdatePromptText(newDisplayText);
                        RefreshPromptHistory();
                        
                        // Update the combobox to show the newly created prompt using the public method
                        var createdItem = cboLogSelector.Items.OfType<ComboBoxItem>()
                            .FirstOrDefault(item => (int?)item.Tag == ChatComplete.Instance.CurrentPromptId);
                        if (createdItem != null)
                        {
                            cboLogSelector.SelectedItem = createdItem;
                            PromptPanel.SetAutoSwitchedTo(null);
                            ShowAlert(Flow.GetRes("Success"), Flow.GetRes("NewSTTCustomPromptCreated"));
                        }
                        return; // Exit early to avoid further processing
                    }
                    else 
                    {
                        // If creation failed, report the error
                        ShowAlert(Flow.GetRes("Error"), string.Format(Flow.GetRes("FailedToCreateNewSTTCustomPrompt"), newDisplayText));
                        return;
                    }
                }
                else if (tag == -2002)
                {
                    // SQLite-based approach: create a new row for custom GPT prompt
                    var (success,newDisplayText) = ChatComplete.CreateNewCustomGPTPrompt(newPromptText);
                    if (success && !string.IsNullOrEmpty(newDisplayText))
                    {
                        txtSystemPrompt.Text = newDisplayText;
                        UpdatePromptText(null); // Pass null to re-detect prompt name
                        RefreshPromptHistory();
                        
                        var createdItem = cboLogSelector.Items.OfType<ComboBoxItem>()
                            .FirstOrDefault(item => (int?)item.Tag == ChatComplete.Instance.CurrentPromptId);
                        if (createdItem != null)
                        {
                            cboLogSelector.SelectedItem = createdItem;
                            PromptPanel.SetAutoSwitchedTo(null);
                            ShowAlert(Flow.GetRes("Success"), Flow.GetRes("NewGPTCustomPromptCreated"));
                        }
                        return; // Exit early to avoid further processing
                    }
                    else
                    {
                        // If creation failed, report the error
                        ShowAlert(Flow.GetRes("Error"), string.Format(Flow.GetRes("FailedToCreateNewGPTCustomPrompt"), newDisplayText));
                        return;
                    }
                }
                else if (tag == -1)
                {
                    ChatComplete.UpdateLogTextInSQlite(1, newPromptText); // Update the current prompt's log text
                    promptId = -1; // Use -1 for custom prompts
                }
                else if (tag >= 0)
                {
                    // Update existing SQLite custom prompt
                    ChatComplete.UpdateLogTextInSQlite(tag, newPromptText);
                    promptId = tag;
                    // Update current prompt ID in the Instance
                    ChatComplete.Instance.CurrentPromptId = tag;
                    // Clear auto-switch flag if any (manual selection)
                    PromptPanel.SetAutoSwitchedTo(null);
                    
                }
                else
                {
                    // Default prompt - no save needed
                    UpdatePromptText(newPromptText);
                    return;
                }
                
                // Refresh UI after saving
                UpdatePromptText(newPromptText, promptId, isUpdate: false);
                RefreshPromptHistory();
                
                ShowAlert("Success", "Prompt saved successfully!");
            }
            else
            {
                ShowAlert("Alert", "Please select a prompt and enter text to save.");
            }
        }

        private void btnCancelSystemPrompt_Click(object sender, RoutedEventArgs e)
        {
            _ = AttemptClosePromptDialogAsync();
        }

        private bool _isClosingPromptDialog = false;

        private async Task AttemptClosePromptDialogAsync()
        {
            if (_isClosingPromptDialog) return;
            if (txtSystemPrompt.IsReadOnly)
            {
                await ClosePromptDialog();
                return;
            }

            if (cboLogSelector.SelectedItem is not ComboBoxItem selectedItem)
            {
                await ClosePromptDialog();
                return;
            }

            int tag = (int)selectedItem.Tag;
            string newPromptText = (txtSystemPrompt.Text ?? "").Trim();

            string oldPromptText = "";
            int? fixedTargetId = null;

            switch (tag)
            {
                case -1: // User custom prompt
                    oldPromptText = ChatComplete.Instance.logText;
                    fixedTargetId = 1;
                    break;
                case -2000:
                case -2001:
                case -2002:
                    oldPromptText = "";
                    break;
                default:
                    if (tag >= 0)
                    {
                        oldPromptText = ChatComplete.GetLogTextById(tag);
                    }
                    else
                    {
                        oldPromptText = ChatComplete.Instance.logText;
                    }
                    break;
            }

            if (newPromptText == oldPromptText)
            {
                await ClosePromptDialog();
                return;
            }

            var (chkResult, checkId) = ChatComplete.GetComboBoxIdWithCategory(newPromptText);
            var targetId = fixedTargetId ?? checkId;
            var existingText = targetId > 0 ? ChatComplete.GetLogTextById(targetId) : "";

            if (!string.IsNullOrEmpty(existingText) && existingText == newPromptText)
            {
                bool confirmed = ShowAlert(
                     Flow.GetRes("UnsavedPromptConfirmTitle"),
                     Flow.GetRes("UnsavedPromptConfirmMessage")
                 );
                if (confirmed)
                {
                    modeTransitionActive = true;
                    // Suppress dirty state before repainting the combobox; otherwise
                    // SelectionChanged restores the unsaved caret text into txtSystemPrompt.
                    txtSystemPrompt.Text = Flow.GetRes("SelectTextPrompt");
                    foreach (ComboBoxItem item in cboLogSelector.Items)
                    {
                        if ((int?)item.Tag == targetId)
                        {
                            _isInitialLoad = true;
                            cboLogSelector.SelectedItem = item;
                            _isInitialLoad = false;
                            DisplayControls(targetId);
                            break;
                        }
                    }

                    await ClosePromptDialog();
                    return;
                }

                return;
            }

            _isClosingPromptDialog = true;
            try
            {
                bool confirmed = ShowAlert(
                      Flow.GetRes("UnsavedPromptConfirmTitle"),
                      Flow.GetRes("UnsavedPromptConfirmMessage")
                  );
                if (confirmed)
                {
                    await ClosePromptDialog();
                    return;
                }
            }
            finally
            {
                _isClosingPromptDialog = false;
            }
        }

        #endregion

        #region Prompt drag-and-drop reordering
        private void PromptItem_MouseDown(object sender, MouseButtonEventArgs e)
        {
            lstUserPrompts.SelectedIndex = -1;
            lstDefaultPrompts.SelectedIndex = -1;
            
            // 사이드바가 접혀있으면 드래그 차단 (백업 체크)
            if (promptControl?.PromptListPanel?.IsSidebarCollapsed == true)
            {
                _isPromptDragging = false;
                return;
            }
            
            var listBox = sender as ListBox;
            if (listBox != null)
            {
                // list available area checking
                var result = WinForms.Control.MouseButtons == WinForms.MouseButtons.Left;

                if (!result)
                {
                    _isPromptDragging = false;
                    return;
                }
            }

            if (_doingPromptDrop) return;
            _isPromptDragging = false;
            _promptDragSourceIndex = -1;
            _currentDragSource = sender as ListBox;
            
            // Check if mouse is near the bottom edge (resize zone)
            if (sender is ListBox lb)
            {
                var mousePos = e.GetPosition(lb);
                if (mousePos.Y > lb.MaxHeight)
                {
                    _isPromptDragging = false;     
                    return; // Don't initiate drag, let resize happen
                }
            }
            
            int idx = HitTestPromptList(lstUserPrompts, e.GetPosition(lstUserPrompts));
            bool fromDefault = false;
            if (idx < 0)
            {
                idx = HitTestPromptList(lstDefaultPrompts, e.GetPosition(lstDefaultPrompts));
                fromDefault = idx >= 0;
            }

            
            // In separate lists: User tab = user prompts only; Default tab = default prompts only.
            if (idx >= 0)
            {
                if (fromDefault && !_promptDefaultsListVisible) return;
                if (!fromDefault && _promptDefaultsListVisible) return;
            }
            
            
            _isPromptDragging = false;

            var list = _currentDragSource;
            if (list == null) return;

            if (idx >= 0)
            {
                _promptDragSourceIndex = idx;
                _promptDragStartPoint = e.GetPosition(list);
                _isPromptDragging = true;
            }

            _promptSwapTransitioning.Clear();
            _promptSwapDetails.Clear();
            if (lstUserPrompts != null) lstUserPrompts.ItemContainerGenerator.StatusChanged -= PromptItemGenerator_StatusChanged;
            if (lstDefaultPrompts != null) lstDefaultPrompts.ItemContainerGenerator.StatusChanged -= PromptItemGenerator_StatusChanged;
            list.ItemContainerGenerator.StatusChanged += PromptItemGenerator_StatusChanged;
        }

        private void PromptItem_MouseUp(object sender, MouseButtonEventArgs e)
        {
            var listBox = sender as ListBox;
            if (listBox != null)
            {
                var result = WinForms.Control.MouseButtons == WinForms.MouseButtons.Left;

                if (result )
                {
                    return;
                }
            }

            _suppressDeleteConfirmOnce = false;
            _isPromptDragging = false;
            
            _promptSwapTransitioning.Clear();
            FinishDragCleanup(restoreFromSlots: !_doingPromptDrop);

            if (!_doingPromptDrop)
            {
                var clickedList = sender as ListBox;
                var clickedPoint = e.GetPosition(clickedList);
                var clickedIndex = HitTestPromptList(clickedList, clickedPoint);

                // ✅ Allow click ONLY if index is valid
                if (clickedIndex >= 0)
                {
                    if (clickedList == lstUserPrompts)
                    {
                        lstUserPrompts.SelectedIndex = clickedIndex;
                    }
                    else if (clickedList == lstDefaultPrompts)
                    {
                        // 기본 → 사용자 등 탭이 바뀌기 전에 클릭 순간의 탭 상태로 스냅샷해 두고,
                        // 선택 시에는 이 스냅샷을 쓴다. (이후 Loaded에서 CollectData 호출로
                        // 외부 ItemsSource 리스너가 덮어쓰는 경합을 우회)
                        _promptClickSnapshotDefaults = _promptDefaultsListVisible;
                        _promptClickSnapshotIndex = clickedIndex;
                        lstDefaultPrompts.SelectedIndex = clickedIndex;
                    }
                }
            }
        }

        private void PromptItem_MouseMove(object sender, MouseEventArgs e)
        {
            if (!_isPromptDragging || e.LeftButton != MouseButtonState.Pressed) return;
            var list = _currentDragSource;
            if (list == null || _promptDragSourceIndex < 0) return;

            var screenPos = e.GetPosition(list);
            if (Math.Abs(screenPos.X - _promptDragStartPoint.X) < 10 &&
                Math.Abs(screenPos.Y - _promptDragStartPoint.Y) < 10) return;

            try
            {
                if (_dragIconCache.Count == 0)
                    _dragIconCache = IconList.GetIconImageCache();

                var dragData = new DataObject();
                dragData.SetData(PromptDragFormat, _promptDragSourceIndex);
                DragDrop.DoDragDrop(list, dragData, DragDropEffects.Move);
                
                UpdatePromptSlidingPositions();
                
                FinishDragCleanup(restoreFromSlots: !_doingPromptDrop);
            }
            catch
            {
                _isPromptDragging = false;
                FinishDragCleanup(restoreFromSlots: true);
            }
        }

        private async void PromptItem_Drop(object sender, DragEventArgs e)
        {
            _suppressDeleteConfirmOnce = true;
            _promptDropNotificationPending = false;
            _isPromptDragging = false;

            var returnState = true;
            var targetList = sender as ListBox;
            if (!e.Data.GetDataPresent(PromptDragFormat) ||
                !DataFormats.GetDataFormat(PromptDragFormat).Name.Equals(e.Data.GetFormats()[0]) ||
                _doingPromptDrop || _promptDragSourceIndex < 0 || targetList == null)
            {
                FinishDragCleanup();
                return;
            }

            _doingPromptDrop = true;
            FinishDragCleanup(restoreFromSlots: false);
            UpdateLayout();

            int sourceIndex = _promptDragSourceIndex;
            int targetIndex = _promptSwapCurrentTargetIndex >= 0
                ? _promptSwapCurrentTargetIndex
                : HitTestPromptListForSwapLane(targetList, e.GetPosition(targetList), sourceIndex);

            if (targetIndex < 0 || targetIndex >= targetList.Items.Count)
            {
                _doingPromptDrop = false;
                return;
            }

            var expectedItem = PromptItemAtSourceAnchor(targetList, sourceIndex) ?? targetList.Items[sourceIndex];
            var dragAnchorContainer = PromptItemContainerAnchor(targetList, sourceIndex);
            bool wasUserList = targetList == lstUserPrompts;
            
            try
            {
                if (sourceIndex != targetIndex)
                {
                    string targetCategory = GetPromptCategoryType(targetList, sourceIndex);
                    string draggedCategory = GetPromptCategoryType(targetList, targetIndex);

                    if (_promptReorderList == null || !ReferenceEquals(_promptReorderList, targetList))
                    {
                        _promptReorderList = targetList;
                        _promptReorderTrackedItem = ResolvePromptListItem(targetList, sourceIndex);
                    }

                    bool orderChanged = await ReorderPromptsInternal(
                        targetList,
                        sourceIndex,
                        targetIndex,
                        expectedItem,
                        dragAnchorContainer,
                        sourceIndex,
                        targetCategory,
                        draggedCategory);

                    InvalidatePromptItemLayouts();

                    if (orderChanged)
                    {
                        if (wasUserList)
                        {
                            _promptListDisplaySorted = _allPromptList.OrderByDescending(i => i.TimeSavedSeconds).ToList();
                        }
                        else
                        {
                            _defaultListDisplaySorted = _defaultPromptList.OrderByDescending(i => i.TimeSavedSeconds).ToList();
                        }
                    }

                    SetCurrentPromptOrder();
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex.ToString());
                returnState = false;
            }
            finally
            {
                InvalidatePromptItemLayouts();

                _promptReorderState.Clear();

                var listAnchorContainer = WinForms.Control.MouseButtons == WinForms.MouseButtons.Left;

                if (listAnchorContainer || !returnState)
                {
                    // Event did not take; reload the list unconditionally
                    // (the blanket refresh below only runs when the event succeeded).
                    ReloadPromptLists(true);
                }

                if (returnState)
                {
                    // 👇 Force-refresh the lists (regardless of whether any order changed)
                    var listboxToSort = wasUserList ? lstUserPrompts : lstDefaultPrompts;
                    var preservedSelectedId = GetPromptIdForPromptListIndex(targetList, -1);
                    var sourceId = GetPromptIdForPromptListIndex(targetList, sourceIndex);
                    var selectionShouldFollowSource = preservedSelectedId.HasValue && preservedSelectedId.Value == sourceId;
                    if (selectionShouldFollowSource && targetList.Items.Count > 0)
                        preservedSelectedId = PromptIsDefault(targetList.Items[Math.Max(targetIndex - 1, 0)] as PromptControl)
                            ? null
                            : GetPromptIdForPromptListIndex(targetList, Math.Max(targetIndex - 1, 0));
                    RefreshPromptListUI(
                        listboxToSort,
                        _promptListDisplaySorted,
                        _defaultListDisplaySorted,
                        _promptListHasMore,
                        _promptListTotalCount,
                        preservedSelectedId,
                        PromptIdToRestoreAfterPromptListFocus);

                    // Delay the success notification so the UI can settle first
                    _promptDropNotificationPending = true;
                    await Task.Delay(150);

                    // Show the success notification
                    if (_promptDropNotificationPending)
                    {
                        _promptDropNotificationPending = false;
                        ShowAlert(
                            _successTitle,
                            wasUserList
                                ? Flow.GetRes("UserPromptMoveSuccess")
                                : Flow.GetRes("DefaultPromptMoveSuccess")
                        );
                    }

                }

                _isPromptDragging = false;
                _doingPromptDrop = false;
                RemovePromptReorderListStatusHandler();
            }

            e.Handled = true;
        }
        #endregion

        #region Button Click
        private async void btnAddPromptFromSearch_Click(object sender, RoutedEventArgs e)
        {
            btnSaveSpecialDictionary.Content = Flow.GetRes("CreateNewPreset");
            var txtAddPromptText = txtSearchPrompt.Text;
            _ = ShowPromptDialog(txtAddPromptText);
        }

        private async void btnAddPrompt_Click(object sender, RoutedEventArgs e)
        {
            btnSaveSpecialDictionary.Content = Flow.GetRes("CreateNewPreset");
            _ = ShowPromptDialog();
        }

        private void btnRestore_Click(object sender, RoutedEventArgs e)
        {   
            if (ShowAlert(Flow.GetRes("ReinstallTitle"), Flow.GetRes("ReinstallMessage")))
            {
                ChatComplete._isAPIHandlingInitialized = false;
#if (!STORE)
                ShellHelper.RestartApplication("/fromrestore c:/");
#else
            ShellHelper.RestartApplication();
#endif
            }
        }

        #region "Audio Process"
        private void btnResetAudioProcessing_Click(object sender, RoutedEventArgs e)
        {
            ResetAudioConfirmOverlay.Visibility = Visibility.Visible;
            _ = OpenResetAudioDialog();
        }

        private async void btnResetAudioConfirm_Click(object sender, RoutedEventArgs e)
        {
            await CloseResetAudioDialog();
            
            // Reset Whisper Temperature to default (0.0)
            Usersettings._WhisperTemperature = 0.0;
            if (lblWhisperTemperature != null)
                lblWhisperTemperature.Text = "0";

            // Reset Whisper Language to default (Auto)
            Usersettings._WhisperLanguage = "auto";
            cboSpeakerConfig.SelectedIndex = 0;
            
            // Reset Whisper Response Delay to default (0)
            Usersettings._WhisperResponseDelay = 0;
            if (txtWisperRecordingTime != null) txtWisperRecordingTime.Text = "0";

            // Reset GPT Temperature to default (0.2)
            Usersettings._GPTTemperature = 0.2;
            if (lblGPTTemperature != null)
                lblGPTTemperature.Text = "0.2";
            
                        
            // Reset Whisper Input Max to default (500)
            Usersettings._WhisperMaxToken = 500;
            if (lblChatTemp != null) lblChatTemp.Text = "500";

            if (string.Equals(Usersettings._WhisperApiBaseUrl?.Trim().TrimEnd('/'),
                    UserSettings.DefaultWhisperApiBaseUrl,
                    StringComparison.OrdinalIgnoreCase))
            {
                Usersettings._WhisperApi = UserSettings.DefaultWhisperApiModelName;
                Usersettings._ModelType = UserSettings.DefaultModelType;
                SelectWhisperModelInList(UserSettings.DefaultWhisperApiModelName);
                System.Diagnostics.Debug.WriteLine("🔧 Settings reset: STT model / model type set to cloud defaults");
            }

            Usersettings._LastUsedMode = "TranscribeOnly";
            Usersettings._LastUsedMode = "StreamingMode";

            // Reset Logic Tags
            logFlags = FlagState.Hint; 
            
            var itemHint = cboFlags.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag?.ToString() == nameof(FlagState.Hint));
            if (itemHint != null) cboFlags.SelectedItem = itemHint;

            var itemPriority = cboPriority.Items.OfType<ComboBoxItem>().FirstOrDefault(i => i.Tag?.ToString() == nameof(PriorityState.Balanced));
            if (itemPriority != null) cboPriority.SelectedItem = itemPriority;

            // Reset WebSocket Settings to default (Match AudioProcess.cs defaults)
            tglRtParallelStart.IsChecked = true;
            tglRtKeepRetry.IsChecked = false;
            tglRtRaceRetry.IsChecked = false; 
            tglRtKeepRetry.IsEnabled = true;
            tglRtRaceRetry.IsEnabled = true;
            tglRtFirstWordRetry.IsChecked = true;

            txtRtFirstWordTimeout.Text = "0.8";
            _wsFirstLetterTimeoutSec = 0.8;

            if (txtWsTailDelay != null) txtWsTailDelay.Text = "0";
            if (txtRtChunkDuration != null) txtRtChunkDuration.Text = "200";

            // WebSocket defaults: 16kHz sample rate, Close-talking noise mode
            rbRtRate16.IsChecked = true;
            Usersettings._WsSampleRate = USER_SETTINGS_WS_SAMPLE_RATE_16K;
            
            rbRtNoiseNear.IsChecked = true;
            Usersettings._WsNoiseReduction = USER_SETTINGS_WS_NOISE_NEAR_FIELD;

            rbRtPromptDynamic.IsChecked = true;
            Usersettings._RealtimeSttPromptMode = UserSettings.RtPromptDynamicMode;

            tglRtCountryEnabled.IsChecked = false;
            rbRtSpellAuto.IsChecked = true;
            Usersettings._RtCountryOptionEnabled = false;
            Usersettings._Country = "Auto";
            _ = Dispatcher.BeginInvoke(() => UpdateRightPanelLayout());

            // Reset blank detection and transcript formatting options
            tglLocalBlankDetectionFile.IsChecked = false;
            Usersettings._LocalBlankDetectionFile = false;
            tglLocalBlankDetectionWs.IsChecked = true;
            Usersettings._LocalBlankDetectionWs = true;
            tglUseFormattedTranscript.IsChecked = false;
            Usersettings._UseFormattedTranscript = false;
            Usersettings._NarationFormattingEnabled = false;

            _ = LoadSidebarProfileAsync();
        }

        private void btnResetAudioCancel_Click(object sender, RoutedEventArgs e)
        {
            _ = CloseResetAudioDialog();
        }
        #endregion
        #endregion
        #region End Button Click

        #region Value handling common function
        private void tglSubtractButton_Click(object sender, RoutedEventArgs e)
        {
            var currentState = ((ToggleButton)sender).IsChecked;
            if (currentState == null) return;
            var tabButtons = new[]
            {
                btnCustomPrompt, btnSpecialWords, btnAudioTranscribe,
                btnHotKeys, btnOtherSettings, btnDeveloperMode,
                btnSubscription, btnAccountSettings, btnWizardSetup
            };

            foreach (var button in tabButtons)
            {
                button.IsChecked = button == sender ? currentState : false;
            }
        }
        #endregion

        #endregion

        private void ProtectFromSubitution___Delete()
        {
            if (ShowAlert(Flow.GetRes("Alert"), Flow.GetRes("ProtectFromSubitution")))
            {
                base.Close();
            }
        }

        private void frmSetting_Closed(object sender, System.EventArgs e)
        {
            ResourceLoader.RemoveAssembylyResource();
            ChatComplete.frmSettingClosed();
        }

        #region UI initialize function
        private void DisplayInputPanel()
        {
            DisplayText("txtLogHeader", Flow.GetRes("txtLogHeader"));
            DisplayText("txtLog", Flow.GetRes("txtLog"));
            UpdateResetAudioCaption();
        }

        
        #endregion UI initialize function

        bool _wsSampleRateTextSelectOnClickPending;

        private void ResetWsSampleRateToolbarTextboxLayoutState(TextBox txt)
        {
            if (txt == null) return;
            _wsSampleRateTextSelectOnClickPending = false;
            txt.Focusable = true;
            txt.Foreground = Brushes.White;
            txt.FontSize = 25;
            txt.Width = 40;
            txt.Height = 24;
            txt.HorizontalContentAlignment = HorizontalAlignment.Center;
            txt.VerticalContentAlignment = VerticalAlignment.Center;
            txt.Margin = new Thickness(0);
        }

        private void txtRtSampleRate_IsKeyboardFocusWithinChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is bool kbdFocused && !kbdFocused)
                ResetWsSampleRateToolbarTextboxLayoutState(sender as TextBox);
        }

        private void txtRtSampleRate_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not TextBox txt || !_wsSampleRateTextSelectOnClickPending) return;
            _wsSampleRateTextSelectOnClickPending = false;
            _ = Dispatcher.BeginInvoke(new Action(() =>
            {
                txt.Focus();
                txt.SelectAll();
            }));
        }

        private void txtUsePromptShortcutHint_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is TextBox txt)
                txt.Focus();
        }

        #region Audio Recording 
        public void HandleRecordingStarted()
        {
            if (Usersettings._ConnectionMethod == ConnectionType.Websocket)
            {
                this.Dispatcher.BeginInvoke(() =>
                {
                    HotKeyToolbar.HorizontalAlignment = HorizontalAlignment.Center;
                    HotKeyToolbar.VerticalAlignment = VerticalAlignment.Bottom;
                    HotKeyToolbar.Margin = new Thickness(0, 0, 0, 0);
                });
            }
            else
            {
                // Preserve prior anchor and restore layout for HTTP API mode
                if (_wasWebSocketMode)
                {
                    HotKeyToolbar.HorizontalAlignment = _hasPrevHalign ? _prevHalign : System.Windows.HorizontalAlignment.Center;
                    HotKeyToolbar.VerticalAlignment = _hasPrevValign ? _prevValign : System.Windows.VerticalAlignment.Bottom;
                    HotKeyToolbar.Margin = _hasPrevMargin ? _prevMargin : HotKeyToolbar.Margin;
                    _wasWebSocketMode = false;
                }

                _pendingRunningQueueEvents = null;
                PromptControl?.SetRunningSting(Flow.GetRes("ProcessText"));
                PromptControl?.RunProcessing();
                System.Diagnostics.Debug.WriteLine("HTTP API mode UI started");
            }
        }

        public void HandleRecordingStopped()
        {
            if (Usersettings._ConnectionMethod == ConnectionType.Websocket)
            {
                this.Dispatcher.BeginInvoke(() =>
                {
                    HotKeyToolbar.HorizontalAlignment = HorizontalAlignment.Center;
                    HotKeyToolbar.VerticalAlignment = VerticalAlignment.Bottom;
                    HotKeyToolbar.Margin = new Thickness(0, 0, 0, 0);
                });
            }
            else
            {
                // Preserve prior anchor and restore layout for HTTP API mode
                if (_wasWebSocketMode)
                {
                    HotKeyToolbar.HorizontalAlignment = _hasPrevHalign ? _prevHalign : HotKeyToolbar.HorizontalAlignment;
                    HotKeyToolbar.VerticalAlignment = _hasPrevValign ? _prevValign : HotKeyToolbar.VerticalAlignment;
                    HotKeyToolbar.Margin = _hasPrevMargin ? _prevMargin : HotKeyToolbar.Margin;
                    _wasWebSocketMode = false;
                }

                PromptControl?.StopRunningAnimation();
                _pendingRunningQueueEvents = null;
                System.Diagnostics.Debug.WriteLine("HTTP API mode UI stopped");
            }
        }

        public async void HandleRecordingPaused()
        {
            PromptControl.PauseAnimation(Flow.GetRes("ProcessText"));
        }
        #endregion

        #region Handling Control (Button) 
        public void OpenPromptHistory()
        {
            _ = OpenContentHandlingTaskPanel();
        }

        void DeactivationMode()
        {
            //Deactivate mic recording
            System.Windows.Clipboard.SetText("");

            MicrophoneRecorder.AppTranscribeToggle = 0;
        }

        #endregion
        #region Hotkeys
        // Trigger Record module (For button click logic, use RestartRecording_Click() method)
        public async Task btnRestart_Click_For_HotKey()
        {
            //Alert messages the program is busy and ignores button inputs
            if (_WebSocketDeveloperActionInProgress || _wsButtonModeSwapInProgress) return;
            if (Usersettings._ConnectionMethod == ConnectionType.Websocket)
            {
                recorderControl.UpdateStatusLabel("");

                // If playback is ongoing, ignore pause/resume control.
                if (PromptControl?.IsRunning == true)
                    return;

                if (recorderControl._MicrophoneRecorder != null && recorderControl._MicrophoneRecorder.isAnotherAppUsingMicrophone)
                {
                    ShowAlert(Flow.GetRes("Alert"), Flow.GetRes("ANOTHER_APP_AUDIO_PROCESSING"));
                    return;
                }
                _ = btnOperatePress(2);
            }
            else
            {
                if (_restartSafetyLocked || _wasWebSocketMode) return;
                _restartSafetyLocked = true;
                try
                {
                    if (await recorderControl.PauseRecordingAsync() == true)
                        btnOperatePress(3);
                    else
                        btnOperatePress(1);
                }
                finally { _restartSafetyLocked = false; }
            }
        }

        #endregion

        #region User information
        private async Task<UserInfo_v2.UserInfoDto?> GetUserInfoAsync2()
        {
            try
            {
                var username = UserInfo_v2.GetSubscriptionUsername();
                var language = Usersettings._Language == "ja" ? "en" : Usersettings._Language;

                // Primary: GET subscription status
                var url1 = $"{API_BASE_URL}/api/subscription/status?username={Uri.EscapeDataString(username)}&tokenAmount=200000&language={Uri.EscapeDataString(language)}";
                var json1 = await UserInfo_v2.HttpGetWithTokenOnlyAsync(url1);
                Debug.WriteLine($"[GetSubscriptionStatus] {json1}");

                var dto = JsonConvert.DeserializeObject<UserInfoDto>(json1);
                if (dto == null) return null;

                if (dto.PendingCheckoutPurchase != null)
                {
                    m_PendingCheckoutPurchase = dto.PendingCheckoutPurchase;
                    isPendingPlan = dto.EffectiveIsPendingPlan();
                    Debug.WriteLine("✅ PendingCheckoutPurchase loaded");
                }
                else
                {
                    isPendingPlan = false;
                    Debug.WriteLine("❌ PendingCheckoutPurchase is NULL → Raw JSON contains 'pendingCheckoutPurchase'? "
                        + json1.Contains("pendingCheckoutPurchase"));
                }

              

                if (_apiSubscriptionByEmail?.Success==true)
                {
                    apiPendingPlan = (_apiSubscriptionByEmail).IsPendingPlan();
                }

                // Fallback: GET user purchase data when UserInfo has no plan
                var hasUserInfoPlan = dto.UserInfo?.isEnterprise == true
                    || dto.UserInfo?.isPro == true
                    || dto.UserInfo?.IsFreeUser == true
                    || dto.UserInfo?.freeTrial == true;

                if (!hasUserInfoPlan)
                {
                    var url2 = $"{API_BASE_URL}/get_user_info_v2?username={Uri.EscapeDataString(username)}";
                    var json2 = await UserInfo_v2.HttpGetWithTokenOnlyAsync(url2);
                    Debug.WriteLine($"[GetUserPurchaseData] {json2}");

                    var usage = JsonConvert.DeserializeObject<UserUsageResponse>(json2);
                    if (usage != null)
                    {
                        dto.UsageInfo ??= new UserUsageResponse();
                        if (usage.IsProUser || usage.isEnterpriseUser)
                        {
                            dto.UsageInfo.IsProUser = usage.IsProUser || usage.isEnterpriseUser;
                            if (!string.IsNullOrWhiteSpace(usage.subscriptionStartDate))
                                dto.UsageInfo.subscriptionStartDate = usage.subscriptionStartDate;
                            if (!string.IsNullOrWhiteSpace(usage.subscriptionEndDate))
                                dto.UsageInfo.subscriptionEndDate = usage.subscriptionEndDate;
                            if (!string.IsNullOrWhiteSpace(usage.purchaseDate))
                                dto.UsageInfo.purchaseDate = usage.purchaseDate;
                        }
                        Usersettings._IsTrialAvailable = dto.UsageInfo.IsFreeUser && !dto.UsageInfo.IsProUser && !dto.UsageInfo.isEnterpriseUser;
                        Usersettings._IsExpired = dto.UsageInfo.IsFreeUser;
                    }
                }
                else
                {
                    Usersettings._IsTrialAvailable = dto.UserInfo!.IsFreeUser && !dto.UserInfo.isPro && !dto.UserInfo.isEnterprise;
                    Usersettings._IsExpired = dto.UserInfo.IsFreeUser;
                }

                return dto;
            }
            catch (HttpRequestException ex)
            {
                Flow.ShowAlertBox("Limit Time Exceeded",
                   Flow.GetRes("ApiLimitExceeded"));
                return null;
            }
            catch (Exception ex)
            {
                OpenAILog.Write(ex.Message + " GetUserInfoAsync2");
                return null;
            }
        }

        public async Task<(bool showUpgrade, bool disableSviewTtsFeat)> InitializeUserInfo()
        {
            var dto = await GetUserInfoAsync2();
            if (dto == null) return (true, true);

            ChatComplete.UserPurchaseData = dto.UsageInfo;
            return (ChatComplete.UserPurchaseData.IsFreeUser, ChatComplete.UserPurchaseData.IsFreeUser);
        }

        private string MakePaymentURL()
        {
            string serial = WindowsIdentity.GetCurrent().User?.ToString();
            string url;
            if (ChatComplete.UserPurchaseData.IsProUser == true)
            {
                url = "https://vendor.example/pricing-manage";
            }
            else
            {
                url = "https://vendor.example/pricing";
                if (Usersettings._Language == "ja")
                {
                    url = "https://vendor.example/ja/pricing/matsuri";
                }
            }

            url = RemoveCheckoutQueryParams(url);

#if (STORE)
            return  url;
#else

            string encodedEmail = Uri.EscapeDataString(Usersettings._loginEmail); // = encodeURIComponent
            return $"{url}?username={encodedEmail}&id={serial}";
#endif
        }

        private string RemoveCheckoutQueryParams(string url)
        {
            if (string.IsNullOrEmpty(url))
                return url;

            var marker = "?checkout=";

            var index = url.IndexOf(marker);

            if (index >= 0)
            {
                return url.Substring(0, index);
            }

            return url;
        }

        private string MakeRedirectPaypalPortalURL()
        {
#if (STORE)
            return Usersettings._Language == "ja" ? "https://vendor.example/ja/paypal_account" : "https://vendor.example/payment/paypal";
#else
            return null;
#endif
        }

        public async Task SubscriptPayment()
        {
            switch (ChatComplete.UserPurchaseData?.PriceId)
            {
                case null:// Free version, redirect to purchase page
                    Flow.ExecuteURL(MakePaymentURL());
                    break;
                default://redirect to portal
                    string url = MakeRedirectPaypalPortalURL();
                    if (url == null)
                    {
                        Flow.ShowAlertBox("Alert", Flow.GetRes("AlertTitle"));
                    }
                    else
                    {
                        Flow.ExecuteURL(url);
                    }
                    break;
            }
        }

        public void SubscriptRedirect()
        {
            TriggerRedirectToPayment(true);
        }

        private void SetSubscriptionMetadataFromUserInfo(UserInfoDto? userInfo)
        {
            if (userInfo == null)
                return;

            var (headerText, planType) = UserInfoSettingsUtility.DetermineSubscriptionHeader(userInfo);
            UpdateSubscriptionVisuals(planType, headerText);
            _ = LoadSidebarProfileAsync();
        }

        /// <summary>True when the current user has an active Pro or Enterprise plan (from latest UserInfo fetch).</summary>
        private bool IsCurrentUserBillingPaidSubscription()
        {
            var ui = ChatComplete.UserPurchaseData;
            if (ui == null)
                return false;
            return ui.IsProUser
                || ui.isEnterpriseUser
                || ui.display_plan_type == SubMarketplacePlanType.Pro
                || ui.display_plan_type == SubMarketplacePlanType.Enterprise;
        }

        #endregion
        #region Subscription page state flags

        /// <summary>Tolerance applied before reflecting sudden external state changes on the page (absorbs transient delays).</summary>
        private const int AccountExternalStateSettleTransitionMs = 2500;

        private bool IsCheckoutViewActive() => accountCheckoutViewActive;

        /// <summary>True when an external-change alert should be shown to the user (not a transition during self-initiated processing).</summary>
        private bool ShouldNotifyAccountStateChange()
        {
            if (IsCheckoutViewActive()) return false;
            if (alertReauthenticationInProgress || suppressExternalStateAlert) return false;
            if ((DateTime.Now - accountInLocalTransitionUtc).TotalMilliseconds < AccountExternalStateSettleTransitionMs)
                return false;
            return true;
        }

        /// <summary>Returns whether an external change should be accepted into the page (brief grace right after local handling).</summary>
        private bool ShouldAcceptExternalStateChange()
        {
            return ShouldNotifyAccountStateChange();
        }

        /// <summary>
        /// The page must be re-rendered or force-restored because of an external state change:
        /// sudden plan change (AccountFreeSub setting, not checkout), or re-login (email/user mismatch).
        /// </summary>
        private bool AccountExternalStateRequiresUiReset()
        {
            var ui = ChatComplete.UserPurchaseData;
            if (ui == null) return false;

            if (_subPageIsLoggedIn != null && (bool)_subPageIsLoggedIn != UserInfo_v2.IsFirebaseLoggedIn())
                return true;

            if (_subPageUser != null && !string.Equals(_subPageUser, UserInfo_v2.GetSubscriptionUsername(), StringComparison.OrdinalIgnoreCase))
                return true;
            if (_subPageEmail != null && !string.Equals(_subPageEmail.Trim(), (Usersettings._loginEmail ?? "").Trim(), StringComparison.OrdinalIgnoreCase))
                return true;

            var sub = Usersettings._AccountFreeSub;
            if (string.IsNullOrWhiteSpace(sub) || !_subPagePlanType.HasValue) return false;

            SubMarketplacePlanType expected;
            if (ui.isEnterpriseUser || ui.display_plan_type == SubMarketplacePlanType.Enterprise) expected = SubMarketplacePlanType.Enterprise;
            else if (ui.IsProUser || ui.isProTrialPaid || ui.display_plan_type == SubMarketplacePlanType.Pro) expected = SubMarketplacePlanType.Pro;
            else if (ui.IsFreeUser) expected = SubMarketplacePlanType.Trial;
            else return false;

            // When cancellation is in effect (AccountFreeSub=True) the entitlement is still Pro/Enterprise,
            // so it is suppressed for the paid entitlement comparison.
            if (expected == SubMarketplacePlanType.Pro && sub == UserSettings.ACCOUNT_FREE_SUB_PRO_DOWNGRADED)
                return false;

            return _subPagePlanType.Value != expected;
        }

        #endregion
        #region AccountSettings
        private string _AutoCloseTimerStart => Flow.GetRes("AutoCloseTimerStart");
        private string _AlertCloseTimerStart => Flow.GetRes("AlertCloseTimerStart");
        private string _AutoCloseTimerVoice => Flow.GetRes("AutoCloseTimerVoice");
        private string _AutoCloseTimerSec => Flow.GetRes("AutoCloseTimerSec");
        private string _AutoCloseRecordingPopup => Flow.GetRes("AutoCloseRecordingPopup");
        private string _AutoCloseAlertPopup => Flow.GetRes("AutoCloseAlertPopup");
        private string _QuickAuto_Copy => Flow.GetRes("QuickAuto_Copy");
        private string _QuickAuto_AlertClose => Flow.GetRes("QuickAuto_AlertClose");
        private string _QuickAuto_All => Flow.GetRes("QuickAuto_All");
        private string _QuickAuto_Platform => Flow.GetRes("QuickAuto_Platform");
        #endregion
    }
}
