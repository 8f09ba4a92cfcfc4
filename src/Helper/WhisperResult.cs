/*
 * Holds the outcome of one transcription run: a success flag, raw and refined text, two timing
 * values, and, on failure, a typed reason and message.
 */
using NAudio.CoreAudioApi;
using System.Net.Http;
using System.Windows;
using System.Windows.Forms.VisualStyles;
using FendaNo;
using FendaNo.Helper;
using FendaNo.Model;
using static System.Windows.Forms.VisualStyles.VisualStyleElement.Window;
using MessageBox = System.Windows.MessageBox;

namespace FendaNo.Helper
{
    public class WhisperResult
    {
        public bool IsSuccess { get; set; }
        /// <summary>
        /// Both text fields start as empty strings, so a failed result still gives non-null text.
        /// </summary>
        public string RawText { get; set; } = "";
        public string RefinedText { get; set; } = "";
        public double WhisperTime { get; set; }
        public double CompletionTime { get; set; }

        public clsHelper.WhisperFailureType FailureType { get; set; }
        public string ErrorMessage { get; set; }
    }
}
