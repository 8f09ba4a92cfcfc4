/*
 * Shows one saved note in a user control. The constructor keeps the note, and the load handler
 * docks the hosting window to the right edge of the work area, then fills in the title,
 * description and favourite icon from that note.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using FendaNo.Model;
using FendaNo.Helper;

namespace FendaNo.Control
{
    /// <summary>
    /// Interaction logic for ucSavedNotes.xaml
    /// </summary>
    public partial class ucSavedNotes : UserControl
    {
        NotesModel objSavedNoteList;
        bool IsFavourite = false;
        public ucSavedNotes(NotesModel _notesList)
        {
            InitializeComponent();
            objSavedNoteList = _notesList;
        }

        private void ucSavedNotes_Load(object sender, EventArgs e)
        {
            var workingArea = SystemParameters.WorkArea;
            var window = Window.GetWindow(this);
            if (window != null)
            {
                // Position window at right edge of screen
                window.Top = 0;
                window.Height = workingArea.Height;
                // The right edge is placed at the work-area width, so a 400-wide window on a
                // 1920-wide work area gets Left = 1920 - 400 = 1520.
                window.Left = workingArea.Width - window.Width;
                
            }
            DisplayCurrentText();
        }

        #region "Private Methods"
        private void DisplayCurrentText()
        {
            NotesModel objNotes = objSavedNoteList;
            lblNoteTitle.Text = objNotes.NoteTitle;
            lblNoteDesc.Text = objNotes.NoteDesc;
            // Picks one of two packed images depending on the note's favourite flag.
            picFavourite.Source = new BitmapImage(new Uri(objNotes.IsFavourite ? "pack://application:,,,/Assets/Heart.png" : "pack://application:,,,/Assets/icons8-heart-32.png"));
        }


        #endregion
    }
}
