namespace FendaNo.Model
{
    /// <summary>An audio device in the settings lists; Id -100 (microphone) or -1 (speaker) is the system default.</summary>
    public class ComboBoxItem
    {
        public ComboBoxItem(int id, string name)
        {
            Id = id;
            Name = name;
            DisplayName = name;
        }

        public int Id { get; }
        public string Name { get; }
        public string DisplayName { get; set; }
    }
}
