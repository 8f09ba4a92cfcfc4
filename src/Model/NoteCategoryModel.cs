/*
 * One note category, with its name and its sort position.
 */
namespace FendaNo.Model
{
    public class NoteCategoryModel
    {
        public int Id { get; set; }
        public string NoteType { get; set; }
        public int OrdNo { get; set; }
    }
}
