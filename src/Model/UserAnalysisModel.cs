/*
 * Usage figures for one run: device, API and model used, audio length and size, word counts, and
 * prompt and completion token counts.
 */
namespace FendaNo.Model
{
    public class UserAnalysisModel
    {
        public string DeviceType { get; set; }
        public string APIUsed { get; set; }
        public string GPTModelUsed { get; set; }
        public double AudioSecondUsed { get; set; }
        public double AudioSizeUsedKb { get; set; }
        public int AudioOutputWordCount { get; set; }
        public int WordUsed { get; set; }
        public int OutputWordCount { get; set; }
        public int TotalWordCount { get; set; }
        public int PromptTokenUsed { get; set; }
        public int CompletionTokenUsed { get; set; }
    }
}
