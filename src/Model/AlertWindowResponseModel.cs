/*
 * Prompt-run results, each row holding the prompt, the refined text, the model and when it was
 * created, gathered under one identifier.
 */
using System.Collections.Generic;

namespace FendaNo.Model
{
    public class AlertWindowResponseModel
    {
        public int PromptID { get; set; }
        public string PromptType { get; set; }
        public string PromptText { get; set; }
        public string RefineText { get; set; }
        public string GPTModel { get; set; }
        public string CreatedDateTime { get; set; }
    }

    public class AlertWindowResponseGroupModel
    {
        public string UniqueGUID { get; set; }
        /// <summary>
        /// The list starts empty rather than null, so callers can add to it or loop over it
        /// directly.
        /// </summary>
        public List<AlertWindowResponseModel> objAlertList { get; set; } = new List<AlertWindowResponseModel>();
    }
}
