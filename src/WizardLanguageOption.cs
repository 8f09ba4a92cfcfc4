namespace FendaNo
{
    /// <summary>A language the setup wizard offers: its code, its name and its flag.</summary>
    public class WizardLanguageOption
    {
        public WizardLanguageOption(string code, string displayName, string flag)
        {
            Code = code;
            DisplayName = displayName;
            Flag = flag;
        }

        public string Code { get; }
        public string DisplayName { get; }
        public string Flag { get; }
    }
}
