/*
 * Tests the client-side account layer without a server: recording of unreachable-host errors, the
 * login forms and one-time codes of managed accounts, the rebuilding of vault keys from cached
 * vault data, and the preparation of tech entries for upload. The accounts decrypt through the
 * static UnencryptedAccount.MainKeys and VaultKeys, so each test sets these before building any
 * account. The Files collection keeps these static settings, and Consts.CentralHostAddress, from
 * being changed by other tests running at the same time.
 */
using RESTData;
using Telreria;
using Telreria.TechClient;
using Telreria.Unencrypted;

namespace Tests.Core;

[Collection("Files")]
public class AccountsTests : IDisposable
{
    private readonly TempFolder folder = new();

    public void Dispose() => folder.Dispose();

    private static RSA NewKey()
    {
        var rsa = new RSA();
        rsa.CreateKey(2048);
        return rsa;
    }

    [Fact]
    public void AnUnreachableHostIsRecordedNotThrown()
    {
        // An address the test expects nothing to answer at.
        Consts.CentralHostAddress = "http://127.0.0.1:9/";
        var host = new CentralHost(Guid.NewGuid().ToString());

        // GetOptions turns the failure into an empty result and records the exception, its time
        // and the request path. CheckConnection(true) throws instead and leaves the static
        // RESTClient.connected false.
        Assert.Empty(host.tech.GetOptions());
        Assert.True(host.HasLastException());
        host.GetLastException(out Exception? ex, out DateTime when, out string where);
        Assert.NotNull(ex);
        Assert.Contains("/tech/options/all", where);
        Assert.ThrowsAny<Exception>(() => host.CheckConnection(true));
        Assert.False(RESTClient.connected);
    }

    [Fact]
    public void ManagedAccountsGiveEachLoginForm()
    {
        var techKeys = new KeysAES { IsVault = true };
        techKeys.AddKey(NewKey(), "Tech", "");
        // FromRestData decrypts through MainKeys, so the ring has to be assigned before the
        // account is built.
        UnencryptedAccount.MainKeys = techKeys;
        var info = new AccountInfo
        {
            DomainId = 4, MachineName = "PC1", AccountType = Consts.AccountType.LocalMachine, AgentType = Consts.AgentType.JIT,
            Status = Consts.AccountStatus.jit_enabling, EncryptedUserName = techKeys.EncryptS("admin"), EncryptedPassword = techKeys.EncryptS("pw"),
            EncryptedSecondFactor = techKeys.EncryptS("otpauth://totp/x?secret=GEZDGNBVGY3TQOJQ")
        };

        var account = UnencryptedManagedAccount.FromRestData(new[] { info }).Single();

        // A LocalMachine login is prefixed with its machine, giving "PC1\admin". The UPN form puts
        // the machine after "@", and UserNameNoDomain drops it.
        Assert.Equal(new[] { "PC1\\admin", "pw" }, account.GetCredential(Consts.GetWhat.Both));
        Assert.Equal("admin@PC1", account.GetCredential(Consts.GetWhat.UserNameUPN)[0]);
        Assert.Equal("admin", account.GetCredential(Consts.GetWhat.UserNameNoDomain)[0]);
        // The jit_enabling status reads as "Requested", and a LocalMachine account with a JIT
        // agent gives the short description "PL-J".
        Assert.Equal("Requested", account.JITStatus);
        Assert.Equal("PL-J", account.AccountShortDescription);
        // A name that already carries a backslash prefix is returned as it is, rather than getting
        // the machine name added.
        Assert.Equal("dom\\admin", UnencryptedManagedAccount.NormalizeAccountInfoUsername("dom\\admin", Consts.AccountType.LocalMachine, "PC1"));
        Assert.NotNull(account.OTPAuth);

        // A refresh from the server brings a renamed login and another second factor.
        const string otp = "otpauth://totp/x?secret=JBFHX9CSUMMI2IFV";
        info.EncryptedUserName = techKeys.EncryptS("root");
        info.EncryptedSecondFactor = techKeys.EncryptS(otp);
        // UpdateData decrypts the changed fields again, so both the login name and the code follow
        // the refreshed info.
        account.UpdateData(info);
        Assert.Equal("PC1\\root", account.GetCredential(Consts.GetWhat.UserName)[0]);
        Assert.Equal(OTPAuth.TryCreateAuth(otp)!.ComputeCode(), account.OTPCode);
    }

    [Fact]
    public void CachedVaultsRebuildTheVaultKeysThatOpenTheirCredentials()
    {
        RSA techKey = NewKey(), vaultKey = NewKey();
        var techKeys = new KeysAES { IsVault = true };
        techKeys.AddKey(techKey, "Tech", "");
        var vaultKeys = new KeysAES { IsVault = true };
        UnencryptedAccount.MainKeys = techKeys;
        UnencryptedAccount.VaultKeys = vaultKeys;
        // The vault's private key is encrypted to the tech's public key, so only the tech ring can
        // open it.
        var shared = new VaultData { Vault = new Vault { VaultId = 7, Name = "Ops", EncryptedPrivateKey = new RSA { PublicKey = techKey.PublicKey }.EncryptS(vaultKey.PrivateKey) } };
        var notShared = new VaultData { Vault = new Vault { VaultId = 8, Name = "HR" } };

        Consts.CentralHostAddress = "http://127.0.0.1:9/";
        // Only vault 7 carries an encrypted key, so the refresh puts a key into vaultKeys for that
        // vault alone. Vault 8 stays closed.
        new CentralHost("").RefreshVaultKeysFromData(new List<VaultData> { shared, notShared }, techKeys, vaultKeys);

        var credential = new UnencryptedVaultPassword(new VaultPassword { VaultId = 7, EncryptedPassword = new RSA { PublicKey = vaultKey.PublicKey }.EncryptS("vault pw") });
        var closed = new UnencryptedVaultPassword(new VaultPassword { VaultId = 8, EncryptedPassword = "x" });
        Assert.True(credential.IsShared);
        Assert.Equal("vault pw", credential.Password);
        Assert.False(closed.IsShared);
        // A credential whose vault has no key reports itself as not shared and reads as an empty
        // password instead of throwing.
        Assert.Equal("", closed.Password);
        Assert.True(VaultData.TestDecryptable(techKeys, shared.EncryptedPrivateKey!));
        Assert.False(VaultData.TestDecryptable(techKeys, ""));
    }

    [Fact]
    public void TechEntriesAreReencryptedForUpload()
    {
        var oldKey = NewKey();
        var techKeys = new KeysAES { IsVault = true };
        techKeys.AddKey(oldKey, "Tech", "");
        UnencryptedAccount.MainKeys = techKeys;
        // A CreatedDateTime 400 days back makes IsOld true, and the Site value counts as a URI.
        var entry = new UnencryptedTechAccount(new TechPassword { TechPasswordId = 3, Name = "Router", Site = "router.example.test", EncryptedPassword = oldKey.EncryptS("old pw"), EncryptedUserName = oldKey.EncryptS("root"), EncryptedSecondFactor = oldKey.EncryptS(""), CreatedDateTime = DateTime.Now.AddDays(-400) });
        // After a second key joins the ring, the upload below must still open with the ring's
        // PrivateKey.
        techKeys.AddKey(NewKey(), "Tech", "");

        TechPassword upload = entry.ToRESTDataTechPassword();

        Assert.True(entry.IsOld);
        Assert.True(entry.IsSiteURI);
        // The search match accepts a prefix: "rout" matches the name "Router".
        Assert.True(entry.SearchHashMatchesText("rout"));
        Assert.Equal("old pw", new RSA { PrivateKey = techKeys.PrivateKey }.DecryptS(upload.EncryptedPassword));
    }
}
