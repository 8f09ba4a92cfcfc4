/*
 * Collects a free-text issue description from the user and submits it to the API together with
 * today's log file. On Save, the handler shows a loader and looks up today's log path, and it
 * stops with a warning if there is none. Otherwise it starts a background task that sends the text
 * and path, reports the outcome through messages and the exception logger, and deletes the log
 * file when the send returns a result. The window closes right after that task is started, without
 * waiting for it to finish, so the outcome messages appear after the dialog is gone.
 */
using Microsoft.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using FendaNo.Helper;

namespace FendaNo
{
    /// <summary>
    /// Interaction logic for frmReportAnIssue.xaml
    /// </summary>
    public partial class frmReportAnIssue : Window
    {
        public frmReportAnIssue()
        {
            InitializeComponent();
            // Starts with an empty box and gives it keyboard focus so the user can type at once.
            txtReportIssueText.Text = string.Empty;
            txtReportIssueText.Focus();
        }

        private void btnCancelReportIssue_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private async void btnSaveReportIssue_Click(object sender, RoutedEventArgs e)
        {
            btnLoader.Visibility = Visibility.Visible;
            try
            {
                string logFilePath = clsHelper.GetTodayLogFilePath();
                // Read on the UI thread into a plain string because WPF controls can only be
                // accessed from their own thread, and the background task below needs the text.
                string txtIssueRemark = txtReportIssueText.Text;

                // A null or empty path means no log exists for today. There is no finally block,
                // so every exit from this method must hide the loader itself.
                if (string.IsNullOrEmpty(logFilePath))
                {
                    clsHelper.ShowMessage("Today's log file not found.", clsHelper.MessageDisplayLevel.Warning, 5);
                    btnLoader.Visibility = Visibility.Collapsed;
                    return;
                }
                Task.Run(async () =>
                {
                    try
                    {
                        // The report is always sent with the fixed type "Issue".
                        var isResult = await APIHelper.ReportAnIssue("Issue", txtIssueRemark, logFilePath);
                        // Any non-null result counts as success; its content is not inspected.
                        if (isResult != null)
                        {
                            clsHelper.ShowMessage("Thank you for reporting an issue.", clsHelper.MessageDisplayLevel.Warning, 5);
                            ExceptionLogger.Log("Your issue and log details have been submitted to Developer successfully", null, clsHelper.MessageDisplayLevel.Info);
                            ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "btnSaveReportIssue_Click", "Your issue and log details have been submitted to Developer successfully", "Your issue and log details have been submitted to Developer successfully.");
                            // The log is removed only after a successful send, so a failed attempt
                            // leaves it in place for another try.
                            if (File.Exists(logFilePath))
                            {
                                File.Delete(logFilePath);
                            }
                        }
                        else
                        {
                            clsHelper.ShowMessage("Failed to submit the issue. Please try again later.", clsHelper.MessageDisplayLevel.Warning, 5);
                            ExceptionLogger.Log("Failed to submit the issue. Please try again later", null, clsHelper.MessageDisplayLevel.Info);
                            ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "btnSaveReportIssue_Click", "Failed to submit the issue. Please try again latery", "Failed to submit the issue. Please try again later.");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Nothing awaits or observes this task, so errors thrown while sending are
                        // only reported here.
                        clsHelper.ShowMessage("Failed to submit the issue. Please try again later." + ex.Message, clsHelper.MessageDisplayLevel.Warning, 5);
                        ExceptionLogger.Log("Issue submission failed.", ex, clsHelper.MessageDisplayLevel.Error);
                        ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "btnSaveReportIssue_Click", ex.ToString(), "Issue submission failed");
                    }
                });
                // Runs as soon as the work is queued, not when it completes.
                this.Close();
                btnLoader.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                // This outer catch handles failures that happen before the task starts, for
                // example while resolving the log path.
                clsHelper.ShowMessage("Failed to submit the issue. Please try again later." + ex.Message, clsHelper.MessageDisplayLevel.Warning, 5);
                ExceptionLogger.Log("Failed to submit the issue. Please try again later", null, clsHelper.MessageDisplayLevel.Info);
                // Logs the inner exception's text if there is one, otherwise the message, followed
                // by the stack trace.
                ExceptionLogger.LogData(clsHelper.defaultUserId, clsHelper.defaultDeviceType, clsHelper.defaultDeviceModel, "btnSaveReportIssue_Click", (ex.InnerException?.ToString() ?? ex.Message) + "\nStackTrace:\n" + ex.StackTrace, "Failed to submit the issue. Please try again later.");
            }
        }

        private void Close_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }
    }
}
