/*
 * Builds an archived snapshot of a vault password. UpdateData copies the archive record's text,
 * encrypted fields and timestamps, but takes the id from the live account. The entry then builds
 * search terms, returns credentials and reports usage like a live entry.
 */
using System.Security.Cryptography;
using System.Text.Json;
using static Telreria.Consts;

namespace Telreria.Unencrypted;

public class UnencryptedArchiveVaultPassword : UnencryptedVaultPassword
{
    public DateTime DateCreated { get; set; }
    public DateTime DateArchived { get; set; }

    public override void UpdateSearchHash()
    {
        // Null and empty parts are dropped before trimming, so Name " Bank ", Site null and
        // Description "" give ["bank"]. A whitespace-only part still passes the filter and becomes
        // an empty term.
        var parts = new List<string> { Name, Site, Description }.Where(part => part != string.Empty && part != null);
        SearchHash = parts.Select(part => part.Trim().ToLower()).ToList();
    }

    public override string[] GetCredential(GetWhat getWhat)
    {
        // The result is always a two-slot array of user name then password, with "" in the slot
        // that was not asked for.
        switch (getWhat)
        {
            case GetWhat.UserName:
                return new string[] { this.UserName, "" };
            case GetWhat.Password:
                return new string[] { "", this.Password };
            case GetWhat.Both:
                return new string[] { this.UserName, this.Password };
            case GetWhat.OTP:
                // The OTP code goes in the first slot, where a user name would go.
                return new string[] { OTPCode, "" };
        }
        // Reached for any GetWhat value not matched above.
        throw new Exception("Called GetCredential with no credentialType.");
    }


    public UnencryptedArchiveVaultPassword() { }
    public void UpdateData(RESTData.VaultPasswordArchive tp, UnencryptedVaultPassword originalAccount)
    {
        this.DateCreated = tp.CreatedDateTime.ToLocalTime();
        this.DateArchived = tp.ArchivedDateTime.ToLocalTime();
        this.Name = tp.Name;
        this.Site = tp.Site;
        this.Description = tp.Description;
        this.EncryptedUserName = tp.EncryptedUserName;
        this.EncryptedPassword = tp.EncryptedPassword;
        this.EncryptedSecondFactor = tp.EncryptedSecondFactor;

        this.VaultId = tp.VaultId;
            
        // The entry counts as shared when the account's vault key store holds a key under this
        // entry's key name and id.
        if (UnencryptedAccount.VaultKeys.HasKey(VaultKeyName, VaultKeyId))
            this.IsShared = true;
        else
            this.IsShared = false;

        // The id comes from the live account, not the archive record, so PostUsage reports against
        // the original password.
        this.VaultPasswordId = originalAccount.VaultPasswordId;
    }

    public UnencryptedArchiveVaultPassword(RESTData.VaultPasswordArchive tp, UnencryptedVaultPassword originalAccount)
    {
        UpdateData(tp, originalAccount);
    }

    public static IEnumerable<UnencryptedArchiveVaultPassword> FromRestData(UnencryptedVaultPassword originalAccount, IEnumerable<RESTData.VaultPasswordArchive> ais)
    {
        return from ai in ais select new UnencryptedArchiveVaultPassword(ai, originalAccount);
    }

    public override void PostUsage(string usageType)
    {
        // Appends "history" to the usage type, so "copy" is posted as "copyhistory".
        UnencryptedAccount.CentralHost.tech.PostVaultPasswordUsageSigned(VaultPasswordId, usageType + "history", UnencryptedAccount.MainKeys.RSAWrapper);
    }
}
