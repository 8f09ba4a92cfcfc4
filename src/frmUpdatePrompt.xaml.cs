/*
 * Shows a modal prompt that a new version is ready, listing whichever of UpdateChecker's four
 * release-note strings are not blank. Ask returns true only when the user picks the update button.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using FendaNo.Helper;

namespace FendaNo
{
    public partial class frmUpdatePrompt : Window
    {
        public frmUpdatePrompt()
        {
            InitializeComponent();
            txtVersion.Text = $"TelnoRo AI {UpdateChecker.LatestVersion} is ready to install.";

            // Blank entries are dropped, so the notes panel is only made visible when at least one
            // note remains.
            var items = new[] { UpdateChecker.Feature, UpdateChecker.Feature1,
                                UpdateChecker.BugFix,  UpdateChecker.BugFix1 }
                        .Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
            if (items.Count > 0)
            {
                lstWhatsNew.ItemsSource = items;
                pnlWhatsNew.Visibility = Visibility.Visible;
            }
        }

        public static bool Ask(Window owner)
        {
            var w = new frmUpdatePrompt();
            // WPF throws if Owner is a window that has not been shown, so unseen owners are
            // skipped.
            if (owner != null && owner.IsVisible) w.Owner = owner;
            // ShowDialog returns a nullable bool, so any result other than true, such as closing
            // the window, counts as declining.
            return w.ShowDialog() == true;
        }

        private void BtnUpdate_Click(object sender, RoutedEventArgs e) => DialogResult = true;
        private void BtnLater_Click(object sender, RoutedEventArgs e)  => DialogResult = false;

        private void Card_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws when the left button is no longer pressed, so a very quick click is
            // ignored.
            try { DragMove(); } catch (InvalidOperationException) { }
        }
    }
}
