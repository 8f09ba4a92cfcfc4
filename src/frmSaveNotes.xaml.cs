/*
 * Shows a window where a user saves a piece of text as a note. The constructor fills the
 * description from the passed-in data and starts loading categories from the API. Picking a
 * category and toggling the heart set public fields, and the save handler reads them. The save
 * handler then posts the note and, on a 200 response, adds the returned note to the shared list in
 * clsHelper.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using FendaNo.Model;
using FendaNo.Helper;
using System.Text.Json;
using FendaNo.Control;

namespace FendaNo
{
    /// <summary>
    /// Interaction logic for frmSaveNotes.xaml
    /// </summary>
    public partial class frmSaveNotes : Window
    {
        /// <summary>
        /// Holds the chosen category's name. It is set only by the combo's selection handler, so it
        /// stays "" and RefIDNoteCategory stays 0 if the user never picks a category.
        /// </summary>
        public string objNoteCategory = "";
        /// <summary>
        /// Static, so every open instance shares this list, and each BindNotesCategory call
        /// replaces it.
        /// </summary>
        public static List<NoteCategoryModel> objNotesCategoryList;
        AlertWindowResponseModel userDataToSave;
        public int RefIDNoteCategory;
        public bool IsFavourite;
        /// <summary>
        /// BindNotesCategory is not awaited, so the combo fills after the constructor returns. Its
        /// errors are caught inside it and shown as a toast.
        /// </summary>
        public frmSaveNotes(AlertWindowResponseModel dataToSave)
        {
            InitializeComponent();
            userDataToSave = dataToSave;
            DisplayUserSaveData();
            _ = BindNotesCategory();
        }
        private void DisplayUserSaveData()
        {
            if (userDataToSave != null)
            {
                txtNoteDescription.Text = userDataToSave.RefineText;
            }
        }
        public async Task BindNotesCategory()
        {
            // The list is reset before the fetch, so it is empty rather than null when the call
            // fails or returns no Data. The selection handler can then still call Find on it.
            objNotesCategoryList = new List<NoteCategoryModel>();
            try
            {
                var data = await APIHelper.NoteCategoryList();
                if (data.Data != null)
                {
                    // Data is turned back into JSON text and parsed as a category list. The combo
                    // shows NoteType and uses Id as its selected value.
                    objNotesCategoryList = JsonSerializer.Deserialize<List<NoteCategoryModel>>(data.Data.ToString());
                    cboNoteCategory.ItemsSource = objNotesCategoryList;
                    cboNoteCategory.DisplayMemberPath = "NoteType";
                    cboNoteCategory.SelectedValuePath = "Id";
                }
            }
            catch (Exception ex)
            {
                ucToastMessage.ShowToast(ex.Message, 5, clsHelper.MessageDisplayLevel.Error);
            }
        }
        private async void btnSavePrompt_Click(object sender, EventArgs e)
        {
            // The model, prompt and description come from the data given to the constructor.
            // UpdateOn is local time formatted as year, abbreviated month name, day, and 12-hour
            // time with AM/PM.
            NotesModel obJSaveNotes = new NotesModel
            {
                Id = 0,
                RefIDNoteCategory = RefIDNoteCategory,
                NoteCategory = objNoteCategory,
                NoteTitle = txtNoteTitle.Text,
                NoteDesc = txtNoteDescription.Text,
                GPTModel = userDataToSave.GPTModel,
                PromptText = userDataToSave.PromptType,
                IsFavourite = IsFavourite,
                UpdateOn = DateTime.Now.ToString("yyyy-MMM-dd hh:mm tt")
            };

            var result = await APIHelper.SaveUserNotes(obJSaveNotes);
            // Only status 200 counts as success. On any other outcome a warning is shown and the
            // window stays open, so the user can try again.
            if (result != null && result.StatusCode == 200)
            {
                clsHelper.ShowMessage(result.Message, clsHelper.MessageDisplayLevel.Info, 5);

                // The saved note is added to the shared list only if that list already exists.
                NotesModel newnote = JsonSerializer.Deserialize<NotesModel>(result.Data.ToString());
                if (clsHelper.objSavedNotesModelList != null)
                {
                    clsHelper.objSavedNotesModelList.Add(newnote);
                }
                this.Close();
            }
            else
            {
                // Reached also when result is null, which shows an empty message.
                clsHelper.ShowMessage(result?.Message, clsHelper.MessageDisplayLevel.Warning, 5);
            }
        }

        /// <summary>
        /// Each click flips IsFavourite and swaps the heart image to match. The save handler reads
        /// the flag.
        /// </summary>
        private void picFavourite_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (!IsFavourite)
            {
                picFavourite.Source = new BitmapImage(new Uri("pack://application:,,,/Assets/Heart.png"));
                IsFavourite = true;
            }
            else
            {
                picFavourite.Source = new BitmapImage(new Uri("pack://application:,,,/Assets/icons8-heart-32.png"));
                IsFavourite = false;
            }
        }
        /// <summary>
        /// The placeholder text is cleared on focus and put back when the box is left blank.
        /// Whatever the box holds at save time is sent as the title, placeholder included.
        /// </summary>
        private void txtNoteTitle_GotFocus(object sender, RoutedEventArgs e)
        {
            if (txtNoteTitle.Text == "Note title here")
            {
                txtNoteTitle.Text = "";
            }
        }

        private void txtNoteTitle_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtNoteTitle.Text))
            {
                txtNoteTitle.Text = "Note title here";
            }
        }
        /// <summary>
        /// The same placeholder handling as the title. This box usually starts with the text passed
        /// in through the constructor instead.
        /// </summary>
        private void txtNoteDescription_GotFocus(object sender, RoutedEventArgs e)
        {
            if (txtNoteDescription.Text == "Note description here")
            {
                txtNoteDescription.Text = "";
            }
        }

        private void txtNoteDescription_LostFocus(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtNoteDescription.Text))
            {
                txtNoteDescription.Text = "Note description here";
            }
        }

        private void cboNoteCategory_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The match is made by NoteType, so the first category with that name wins. A null
            // selection leaves the earlier values unchanged.
            var selectedOption = objNotesCategoryList.Find(x => x.NoteType == (cboNoteCategory.SelectedItem as NoteCategoryModel)?.NoteType);
            if (selectedOption != null)
            {
                RefIDNoteCategory = selectedOption.Id;
                objNoteCategory = selectedOption.NoteType;
            }
        }

        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

        }

        /// <summary>
        /// Closes the window without saving.
        /// </summary>
        private void Close_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }
    }
}
