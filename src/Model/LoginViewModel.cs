/*
 * Holds the signed-in user's profile, tokens, language choices, prompt ids and texts, and
 * transcription settings as one flat record. Strings default to empty, and ids, counts and flags
 * default to 0 or false, so an unset field reads as blank or zero rather than null.
 */
namespace FendaNo.Model
{
    public class LoginViewModel
    {
        public int UserId { get; set; }
        public string FirstName { get; set; } = string.Empty;
        public string LastName { get; set; } = string.Empty;
        public string UserType { get; set; } = string.Empty;
        public string EmailId { get; set; } = string.Empty;
        public string ContactNo1 { get; set; } = string.Empty;
        public string ContactNo2 { get; set; } = string.Empty;
        public string RefreshToken { get; set; } = string.Empty;
        public bool DeveloperModeStatus { get; set; } = false;
        public int MaxNoteAllowed { get; set; } = 0;
        public string AuthProviderImg { get; set; } = string.Empty;
        public string AudioRecLang { get; set; } = string.Empty;
        public string AudioRecLangCode { get; set; } = string.Empty;
        public string TextConvLang { get; set; } = string.Empty;
        public string TextConvLangCode { get; set; } = string.Empty;
        /// <summary>
        /// As a bool, false stands for option 0 and true for option 1 in the note beside it.
        /// </summary>
        public bool ExpressMode { get; set; } = false; //0-default option,1-Strictly Transcribed Text Only in Notepad
        /// <summary>
        /// For example "alpha|beta" holds two words, and the empty default holds none, so split
        /// results must allow for an empty string.
        /// </summary>
        public string SpecialWords { get; set; } = string.Empty; //It contains | seperated special words.
        /// <summary>
        /// Each prompt id below starts at 0, so a value of 0 cannot tell "not set" apart from an id
        /// that really is 0.
        /// </summary>
        public int SpecialWordSysPromptId { get; set; } = 0;
        public int UserSpecialWordPromptId { get; set; } = 0;
        public int UserSpellCheckPromptId { get; set; } = 0;
        public int SpellCheckSysPromptId { get; set; } = 0;
        public int SysPromptId { get; set; } = 0;
        public int UserSysPromptId { get; set; } = 0;
        public int DefaultPromptId { get; set; } = 0;
        /// <summary>
        /// These texts pair with the user prompt ids above and also default to empty.
        /// </summary>
        public string UserSpecialWordPromptText { get; set; } = string.Empty;
        public string UserSpellCheckPromptText { get; set; } = string.Empty;
        public string UserSysPromptText { get; set; } = string.Empty;
        public string PromptTitle { get; set; } = string.Empty;
        public string PromptText { get; set; } = string.Empty;
        public string GPTModel { get; set; } = string.Empty;
        public string AudioConvAPI { get; set; } = string.Empty;
        public string WhisperModel { get; set; } = string.Empty;
        public bool SpellingCheck { get; set; } = false;
        public string ExcludedWords { get; set; } = string.Empty;
        public string ServerToken { get; set; } = string.Empty;
        public bool CustomPromptToUse { get; set; } = false;
        public string CurrencySymbol { get; set; } = string.Empty;
        /// <summary>
        /// The two temperatures have no initializer and so start at 0.
        /// </summary>
        public float WhisperTemperature { get; set; }
        public float ChatCompTemperature { get; set; }
        public string SpecialWordsPrompt { get; set; } = string.Empty;
        /// <summary>
        /// The field is an int rather than a bool, so only the values 0 and 1 have the meanings the
        /// note gives.
        /// </summary>
        public int DiscardAudioLessFiveSec { get; set; } = 0; //0: default (original behavior), 1: Discard audio less than 5 seconds
        public string OtherInfo { get; set; } = string.Empty; //It will contain extra info (AI Model, OS version, Recording device, speaker device etc)
        /// <summary>
        /// ValidateLic starts as false, like every other flag here.
        /// </summary>
        public bool ValidateLic { get; set; } = false;
    }
}
