/*
 * Setup data: a list of languages, a list of model options, and several single settings, each
 * stored as a ParamValueModel with a stored value, a display value and a default flag.
 */
using System.Collections.Generic;

namespace FendaNo.Model
{
    public class ParamValueModel
    {
        public int Id { get; set; }
        public string SetupValue { get; set; }
        public string DisplayValue { get; set; }
        public bool IsDefault { get; set; }
    }
    /// <summary>
    /// Has the same shape as Language but without the display helpers.
    /// </summary>
    public class LanguageModel {
        public int Id { get; set; }
        public string LangDisplay { get; set; }
        public string LangShort { get; set; }
    }
    public class SetupModel
    {
        /// <summary>
        /// The constructor fills both lists and each single setting except PromptTextSuffix, which
        /// starts as null until something assigns it.
        /// </summary>
        public SetupModel()
        {
            Languages = new List<LanguageModel>();
            GPTModels = new List<ParamValueModel>();

            WhisperModel = new ParamValueModel();
            APIKey = new ParamValueModel();
            PromptTextPrefix = new ParamValueModel();
            PromptForNoteTitle = new ParamValueModel();
            WhisperTemperature = new ParamValueModel();
            ChatCompTemperature = new ParamValueModel();
        }
        public List<LanguageModel> Languages { get; set; }

        public List<ParamValueModel> GPTModels { get; set; }

        public ParamValueModel WhisperModel { get; set; }

        public ParamValueModel APIKey { get; set; }

        public ParamValueModel PromptTextPrefix { get; set; }
        /// <summary>
        /// Readers of PromptTextSuffix must allow for null, because the constructor does not create
        /// it.
        /// </summary>
        public ParamValueModel PromptTextSuffix { get; set; }

        public ParamValueModel PromptForNoteTitle { get; set; }

        public ParamValueModel WhisperTemperature { get; set; }

        public ParamValueModel ChatCompTemperature { get; set; }
    }
}
