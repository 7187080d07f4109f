namespace Telreria.TechClient
{
    /// <summary>
    /// The identity the desktop shares with the phone when pairing.
    /// </summary>
    public class UserData
    {
        public string ClientGuid { get; set; } = "";
        public string Host { get; set; } = "";
        public string TechName { get; set; } = "";
        public string FirstName { get; set; } = "";
        public string LastName { get; set; } = "";
        public string Email { get; set; } = "";
        public string Phone { get; set; } = "";
        public string PrivateKey { get; set; } = "";
        public string PublicKey { get; set; } = "";
    }
}
