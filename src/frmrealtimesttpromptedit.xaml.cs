using System;
using System.Windows;
using System.Windows.Input;
using FendaNo.Helper;

namespace FendaNo
{
    /// <summary>
    /// Multiline editor for the OpenAI Realtime native transcription "prompt".
    /// An empty prompt is replaced by the factory default so that an empty
    /// string is never saved.
    /// </summary>
    public partial class frmRealtimeSttPromptEdit : Window
    {
        public string SavedPrompt { get; private set; } = string.Empty;
        public bool WasSaved { get; private set; }

        public frmRealtimeSttPromptEdit(string currentPrompt)
        {
            InitializeComponent();
            txtPrompt.Text = currentPrompt ?? string.Empty;
            txtPrompt.Focus();
            txtPrompt.SelectAll();
        }

        /// <summary>
        /// The window has no title bar, so a press anywhere except inside the text box drags it.
        /// This keeps text selection in the box working.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            if (e.ButtonState == MouseButtonState.Pressed &&
                !(e.OriginalSource is System.Windows.Controls.TextBox))
            {
                // DragMove can throw if the button is no longer pressed by the time it runs. That
                // failure is ignored.
                try { DragMove(); } catch { /* drag is best-effort */ }
            }
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            WasSaved = false;
            Close();
        }

        private void btnSave_Click(object sender, RoutedEventArgs e)
        {
            // Trimming first means whitespace-only input also falls back to the default.
            var text = (txtPrompt.Text ?? string.Empty).Trim();

            // Empty input — fall back to the factory default rather than
            // saving an empty prompt.
            SavedPrompt = string.IsNullOrEmpty(text)
                ? "Transcribe speech verbatim. Preserve exact wording. Do not summarise, rephrase, or normalise."
                : text;

            // Callers read WasSaved and SavedPrompt after the dialog closes. Cancel leaves
            // SavedPrompt as an empty string.
            WasSaved = true;
            Close();
        }
    }
}
