namespace Telreria.TechClient {

    /// <summary>
    /// Fixes the shared password-list behaviour to unencrypted technician accounts.
    /// </summary>
    public class TechPasswordsViewModel : PasswordsViewModel<Unencrypted.UnencryptedTechAccount> {

        public TechPasswordsViewModel() {
            // A tech can always add a password of their own.
            ShowAddCredential = true;
        }

    }

}
