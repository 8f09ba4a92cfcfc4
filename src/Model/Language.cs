/*
 * A language entry; DisplayText gives the name with its short code in brackets, while ToString
 * gives only the name.
 */
namespace FendaNo.Model
{
    public class Language
    {
        public int Id { get; set; }
        public string LangDisplay { get; set; }
        public string LangShort { get; set; }

        public string DisplayText => $"{LangDisplay} ({LangShort})";
        public override string ToString() => LangDisplay;
    }
}
