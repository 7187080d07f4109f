using Telreria.Unencrypted;
using TelreriaBasicData;

namespace Telreria.TechClient
{
	public class VaultPasswordHistoryViewModel: PasswordsViewModel<UnencryptedArchiveVaultPassword>
	{
	}
}
