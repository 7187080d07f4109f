/*
 * Closes the generic PasswordsViewModel over UnencryptedArchiveVaultPassword items and adds no
 * members of its own.
 */
using Telreria.Unencrypted;

namespace Telreria.TechClient
{
	public class VaultPasswordHistoryViewModel: PasswordsViewModel<UnencryptedArchiveVaultPassword>
	{
	}
}
