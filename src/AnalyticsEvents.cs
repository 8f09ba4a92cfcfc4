/*
 * Holds the fixed set of analytics event names as lowercase snake_case strings, so code that
 * records an event can use a named constant instead of repeating the literal.
 */
namespace FendaNo;

/// <summary>
/// Canonical analytics event names.
/// </summary>
public static class AnalyticsEvents
{
    /// <summary>
    /// Each value is the exact string recorded for the event. Renaming a constant does no harm, but
    /// editing its string starts a new event name and splits that event's history in any report
    /// keyed on it.
    /// </summary>
    public const string AppInstalled = "app_installed";
    public const string AppOpened = "app_opened";
    public const string FirstAppOpened = "first_app_opened";
    public const string MicrophonePermissionGranted = "microphone_permission_granted";
    public const string HotkeyPressed = "hotkey_pressed";
    public const string FirstDictationCompleted = "first_dictation_completed";
    public const string DictationStarted = "dictation_started";
    public const string DictationCompleted = "dictation_completed";
    public const string PromptUsed = "prompt_used";
    public const string TranslationUsed = "translation_used";
    public const string PersonalDictionaryUsed = "personal_dictionary_used";
    public const string PaywallViewed = "paywall_viewed";
    public const string UpgradeClicked = "upgrade_clicked";
    public const string SubscriptionStarted = "subscription_started";
    public const string AccountCreated = "account_created";

    /// <summary>
    /// Several of these are close in meaning to earlier ones, such as the upgrade, purchase and
    /// subscription events. Every string in the class is still distinct, so each names a separate
    /// event rather than an alias.
    /// </summary>
    public const string OnboardingStarted = "onboarding_started";
    public const string OnboardingStepViewed = "onboarding_step_viewed";
    public const string OnboardingStepCompleted = "onboarding_step_completed";
    public const string OnboardingCompleted = "onboarding_completed";
    public const string MicrophonePermissionDenied = "microphone_permission_denied";
    public const string SecondDictationStarted = "second_dictation_started";
    public const string SecondDictationCompleted = "second_dictation_completed";
    public const string FirstTextInserted = "first_text_inserted";
    public const string SecondTextInserted = "second_text_inserted";
    public const string TextDeliveryCompleted = "text_delivery_completed";
    public const string FreeLimitReached = "free_limit_reached";
    public const string UpgradeCompleted = "upgrade_completed";
    public const string SubscriptionRenewed = "subscription_renewed";
    public const string SubscriptionCancelled = "subscription_cancelled";
    public const string TranscriptionFailed = "transcription_failed";
    public const string AiRewriteFailed = "ai_rewrite_failed";
    public const string PageViewed = "page_viewed";
    public const string ScreenViewed = "screen_viewed";
    public const string OnboardingStepSkipped = "onboarding_step_skipped";
    public const string HotkeyRegistered = "hotkey_registered";
    public const string DictationCancelled = "dictation_cancelled";
    public const string DictationPromptApplied = "dictation_prompt_applied";
    public const string SubscriptionCtaClicked = "subscription_cta_clicked";
    public const string PurchaseCompleted = "purchase_completed";
    public const string CheckoutFailed = "checkout_failed";
    public const string SubscriptionActivated = "subscription_activated";

    /// <summary>
    /// Because these are const, their values are copied into each calling assembly at compile time.
    /// A changed string therefore takes effect in another assembly only after that assembly is
    /// rebuilt.
    /// </summary>
    public const string SpellingSuggestionAction = "spelling_suggestion_action";
}
