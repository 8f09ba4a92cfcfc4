namespace FendaNo.Model
{
    /// <summary>Body of User/Authenticate: the profile a sign-in provider returned.</summary>
    public class SignUpModel
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string EmailId { get; set; }
        public string AuthProvider { get; set; }
        public string AuthProviderId { get; set; }
        public string AuthProviderImg { get; set; }
        public string DeviceType { get; set; }
        public string DeviceModel { get; set; }
    }
}
