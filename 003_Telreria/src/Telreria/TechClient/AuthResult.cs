namespace Telreria.TechClient
{
    /// <summary>
    /// What a passphrase prompt hands back; Verified when the prompt itself checked it.
    /// </summary>
    public class AuthResult
    {
        public string? Password { get; set; }
        public string? SecondFactorCode { get; set; }
        public bool Verified { get; set; }
    }
}
