/*
 * One saved note: its category by id and name, title, body, model, prompt, favourite flag, and its
 * update time kept as text.
 */
namespace FendaNo.Model
{
    public class NotesModel
    {
        public long Id { get; set; }
        public int RefIDNoteCategory { get; set; }
        public string NoteCategory { get; set; }
        public string NoteTitle { get; set; }
        public string NoteDesc { get; set; }
        public string GPTModel { get; set; }
        public string PromptText { get; set; }
        public bool IsFavourite { get; set; }
        public string UpdateOn { get; set; }
    }
}
