/*
 * Specializes the generic password tree view model to unencrypted vault passwords.
 */
using Telreria.Unencrypted;

namespace Telreria.TechClient;

public class VaultPasswordsViewModel : PasswordsTreeViewModel<UnencryptedVaultPassword>
{
    public VaultPasswordsViewModel()
    {
    }
}
