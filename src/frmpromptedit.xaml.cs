/*
 * Creates or edits a user's custom prompt: the constructor fills the title and text boxes and
 * records the mode and prompt id, and the save handler checks both fields, builds a
 * UserPromptViewModel and awaits APIHelper.SaveUserPrompt. A 200 status shows the server message
 * and closes the window, while any other result shows the message and leaves it open.
 * CloseRequested fires once a save has been attempted.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FendaNo.Helper;
using FendaNo.Model;

namespace FendaNo
{
    /// <summary>
    /// Interaction logic for frmpromptedit.xaml
    /// </summary>
    public partial class frmPromptEdit : Window
    {
        /// <summary>
        /// True means a new prompt (logged as NEW); false means an edit of the prompt identified by
        /// strPromptId.
        /// </summary>
        public bool strPromptMode = false;
        public int strPromptId = 0;
        /// <summary>
        /// Focus goes to the title box after both boxes are filled, so the user can start typing
        /// the title straight away.
        /// </summary>
        public frmPromptEdit(bool strPrompt, string prmptTitle, string prmptText, int prmptId)
        {
            InitializeComponent();
            ExceptionLogger.Log(
                $"\n[PROMPT-FLOW] ▶ Prompt edit dialog opened (mode={(strPrompt ? "NEW" : "EDIT")}, id={prmptId})",
                null, clsHelper.MessageDisplayLevel.Info);
            strPromptMode = strPrompt;
            txtPromptName.Text = prmptTitle;
            txtPromptText.Text = prmptText;
            strPromptId = prmptId;
            txtPromptName.Focus();
        }
        /// <summary>
        /// Raised after any save attempt that passes validation, whether it succeeded, failed or
        /// threw; cancel and the close click never raise it.
        /// </summary>
        public event Action CloseRequested;
        private void Close_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }

        private void btnPromptCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
         
        private async void btnPromptSave_Click(object sender, RoutedEventArgs e)
        {
            // The title is checked before the text, so if both are blank only the title message
            // shows and focus moves to the title box.
            if (string.IsNullOrWhiteSpace(txtPromptName.Text))
            {
                clsHelper.ShowMessage("Enter the custom prompt title!");
                ExceptionLogger.Log("Enter the custom prompt title!", null, clsHelper.MessageDisplayLevel.Warning);
                txtPromptName.Focus();
                return;

            }
            if (string.IsNullOrWhiteSpace(txtPromptText.Text))
            {
                clsHelper.ShowMessage("Enter the custom prompt text!");
                ExceptionLogger.Log("Enter the custom prompt text!", null, clsHelper.MessageDisplayLevel.Warning);
                txtPromptText.Focus();
                return;
            }
            // Id 0 marks a new record: in new mode with prmptId 7 the request still carries Id 0,
            // while edit mode sends 7. The display text is the same trimmed prompt text.
            UserPromptViewModel objprompt = new UserPromptViewModel()
            {
                Id = strPromptMode ? 0 : strPromptId,
                SysPromptId = 0,
                PromptTitle = txtPromptName.Text.Trim(),
                PromptText = txtPromptText.Text.Trim(),
                PromptDispText = txtPromptText.Text.Trim(),
                GPTModel = clsHelper.defaultPromptModel,
                IsDefaultPrompt = false,
                IsSystemGenerated = false,
                DefaultMarkAcrossDevice = false,
                IsActive = true,
                LastModifyDate = "",
            };
            try
            {
                ExceptionLogger.Log(
                    $"\n[PROMPT-FLOW] ▶ Saving prompt to server (mode={(strPromptMode ? "NEW" : "UPDATE")}, title='{objprompt.PromptTitle}')",
                    null, clsHelper.MessageDisplayLevel.Info);
                var response = await APIHelper.SaveUserPrompt(objprompt);
                // Only status 200 counts as success; any other code keeps the dialog open so the
                // user can retry.
                if (response != null && response.StatusCode == 200)
                {
                    ExceptionLogger.Log(
                        "[PROMPT-FLOW] ✅ Prompt saved successfully",
                        null, clsHelper.MessageDisplayLevel.Info);
                    clsHelper.ShowMessage(response.Message, clsHelper.MessageDisplayLevel.Info);
                    this.Close();
                }
                else
                {
                    ExceptionLogger.Log(
                        "[PROMPT-FLOW] ❌ Save returned non-200: " + response?.Message,
                        null, clsHelper.MessageDisplayLevel.Warning);
                    clsHelper.ShowMessage(response.Message);
                }
            }
            catch (Exception ex)
            {
                clsHelper.ShowMessage("An unexpected error occure while saving new prompt: " + ex.Message);
                ExceptionLogger.Log(
                    "[PROMPT-FLOW] ❌ Prompt save threw exception",
                    ex, clsHelper.MessageDisplayLevel.Error);

            }
            CloseRequested?.Invoke();

        }

    }
}
