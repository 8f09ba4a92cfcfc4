/*
 * Shows a prompt read-only: the constructor fills the name and text boxes, locks both against
 * editing and keeps the prompt id, and clicking the close element closes the window.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using FendaNo.Helper;
using FendaNo.Model;

namespace FendaNo
{
    /// <summary>
    /// Interaction logic for frmpromptpreview.xaml
    /// </summary>
    public partial class frmPromptPreview : Window
    {
        public int strPromptId = 0;
        public frmPromptPreview(string prmptName, string prmptText, int prmptId)
        {
            InitializeComponent();
            txtPromptName.Text = prmptName;
            txtPromptText.Text = prmptText;
            // Both boxes are locked after their text is assigned, so they still show the given
            // values but the user cannot change them.
            txtPromptName.IsReadOnly = true;
            txtPromptText.IsReadOnly = true;
            strPromptId = prmptId; 
        }

        public event Action CloseRequested;
        private void Close_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }

        private void txtPromptName_Scroll(object sender, ScrollEventArgs e)
        {

        }
    }
}
