/*
 * Tests that the desktop's key store, KeysAES, saves, loads and re-encrypts its files under a
 * passphrase, and that the keys it hands to CentralHost and the shared Unencrypted classes reach
 * vault data and a paired phone. Each test gets its own TempFolder, which points
 * Consts.TelreriaSoftwarePath at an empty folder, so files from one test never reach another. The
 * Files collection runs the tests one at a time because that path and Consts.CentralHostAddress
 * are static. Tests that call the host run StartServer first, which stores the running server's
 * address in Consts.CentralHostAddress.
 */
using Microsoft.AspNetCore.Builder;
using MobileHost;
using OtpNet;
using RESTData;
using Telreria;
using Telreria.TechClient;
using Telreria.TechClient.Mobile.Views;
using Telreria.Unencrypted;
using Tests.Core;
using Host = Telreria.TechClient.CentralHost;

namespace Tests.Desktop;

/// <summary>
/// The desktop's jobs below its windows: its key store, its options, and what it hands the shared
/// classes and the phone, against the stand-in central host.
/// </summary>
[Collection("Files")]
public class DesktopJobsTests : IDisposable
{
    private const string Company = "6f1c2a3e-8b4d-4e5f-9a7b-1c2d3e4f5a6b";
    private const string PP = "correct horse";
    private readonly TempFolder folder = new();
    private WebApplication? server;

    /// <summary>
    /// Stops the server only if this test started one, then deletes the test's folder, which also
    /// holds the server's copy of the seed.
    /// </summary>
    public void Dispose()
    {
        server?.StopAsync().GetAwaiter().GetResult();
        ((IDisposable?)server)?.Dispose();
        folder.Dispose();
    }

    private void StartServer()
    {
        string seed = Path.Combine(folder.Path, "seed.json");
        // Each test's server starts from a fresh copy of the built seed.json, and that copy is
        // deleted with the folder.
        File.WriteAllText(seed, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")));
        server = CentralHostServer.Server.Start(seed);
        // The trailing slash is part of the stored address, and msrk.Host is later compared with
        // this exact string.
        Consts.CentralHostAddress = CentralHostServer.Server.Address(server) + "/";
    }

    private static RSA NewKey()
    {
        var rsa = new RSA();
        // Each call makes a new 2048-bit pair, so no two techs in a test share a key.
        rsa.CreateKey(2048);
        return rsa;
    }

    /// <summary>
    /// What the setup wizard leaves MainWindow to save: the wizard's fields and key.
    /// </summary>
    private static KeysAES WizardKeys(string name, RSA key)
    {
        var keys = new KeysAES { PP = PP, ClientGuid = Company, TechName = name, FirstName = "Ann", LastName = "Lee", Email = name + "@example.com" };
        keys.AddKey(key, "Tech", "", false);
        return keys;
    }

    /// <summary>
    /// Runs once with a new key and once with a key read back from an exported file; both must end
    /// in the same saved login.
    /// </summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void FirstRunSavesNothingUntilTheUploadThenLogsIn(bool imported)
    {
        var setupKeys = new KeysAES { PP = PP };
        RSA key = NewKey();
        if (imported)
        {
            // A file an older version exported: the key pair without a key ring.
            string file = Path.Combine(folder.Path, "export.txt");
            // The export uses its own password, different from PP, so Import is shown to decrypt
            // with the password it is given.
            File.WriteAllText(file, CryptoEngineAES256.Encrypt($"ClientGuid\n{Company}\nTechName\nann\nPrivateKey\n{key.PrivateKey}\nPublicKey\n{key.PublicKey}\n", "export password"));
            Assert.True(setupKeys.Import(file, "export password"));
            // The key is rebuilt from what Import read, so the login check below compares against
            // the imported pair.
            key = new RSA { PrivateKey = setupKeys.PrivateKey, PublicKey = setupKeys.PublicKey };
        }
        KeysAES keys = WizardKeys("ann", key);
        keys.CopyKeyStore(setupKeys);
        // CopyKeyStore alone writes nothing: no key files exist yet in the test folder.
        Assert.False(keys.KeysExist());

        // With an empty second argument to SavePP, CheckAuth then accepts the passphrase with an
        // empty code.
        Assert.True(keys.SavePP(false, "") && keys.Save(true));
        Assert.True(KeysAES.CheckAuth(PP, ""));
        // A new object given only the passphrase must load the same public key from disk.
        var login = new KeysAES { PP = PP };
        Assert.True(login.Load());
        Assert.Equal(key.PublicKey, login.PublicKey);
    }

    [Fact]
    public void APassphraseChangeRewritesEveryKeyFileAndKeepsTheOneTimeCode()
    {
        // A random 20-byte secret in Base32, saved by SavePP; the code made from it must still
        // work after the change.
        string secret = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
        KeysAES keys = WizardKeys("ann", NewKey());
        // The third argument is a second code that CheckAuth also accepts in place of the TOTP
        // code, as the last checks show.
        Assert.True(keys.SavePP(false, secret, "remove1234") && keys.Save(false));
        // The separate key files an older version wrote.
        keys.SaveValue(keys.PrivateKey, "PrivateKey");
        keys.SaveValue(keys.PublicKey, "PublicKey");
        string code = new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp();

        // ChangePP refuses "short" and accepts "battery staple"; the checks below follow the
        // accepted change.
        Assert.False(keys.ChangePP("short", false));
        Assert.True(keys.ChangePP("battery staple", false));

        // After the change the old passphrase fails even with a valid code, and the new one fails
        // without a code but passes with the TOTP code or the saved second code.
        Assert.False(KeysAES.CheckAuth(PP, code));
        Assert.False(KeysAES.CheckAuth("battery staple", ""));
        Assert.True(KeysAES.CheckAuth("battery staple", code));
        Assert.True(KeysAES.CheckAuth("battery staple", "remove1234"));
        var login = new KeysAES { PP = "battery staple" };
        Assert.True(login.Load());
        Assert.Equal(keys.PrivateKey, login.PrivateKey);
        Assert.Equal("ann@example.com", login.Email);
    }

    [Fact]
    public void VaultKeysOpenVaultRowsAndLeaveTheSavedTechRing()
    {
        StartServer();
        KeysAES keys = WizardKeys("alice", NewKey());
        Assert.True(keys.SavePP(false, "") && keys.Save(false));
        var host = new Host(Company, keys.PublicKey);
        // The tech is registered with PostKeyInfo before any host call made with its key.
        Assert.True(host.tech.PostKeyInfo(keys.PublicKey, "alice", "Ann", "Lee", "", "").Success);

        // As MainWindow hands them to the shared classes.
        var vaultKeys = new KeysAES { IsVault = true };
        // Static fields on UnencryptedAccount carry the keys and host to the shared classes.
        UnencryptedAccount.MainKeys = keys;
        UnencryptedAccount.VaultKeys = vaultKeys;
        UnencryptedAccount.CentralHost = host;
        // RefreshVaults fills vaultKeys from the host; the seed gives exactly one vault, and it is
        // shared.
        Assert.True(host.RefreshVaults(keys, vaultKeys).Single().IsShared);
        var row = UnencryptedVaultPassword.FromRestData(host.GetVaultPasswordList(keys, vaultKeys)).Single();
        Assert.Equal("Switch-Pass-3", row.Password);

        // Loading the saved key ring again shows the vault key went only to vaultKeys: there is no
        // "Vault1"/"1" key on disk, and the tech key is unchanged.
        var login = new KeysAES { PP = PP };
        Assert.True(login.Load());
        Assert.False(login.HasKey("Vault1", "1"));
        Assert.Equal(keys.PrivateKey, login.PrivateKey);
    }

    [Fact]
    public void ThePairingQrCodeSetsUpThePhone()
    {
        StartServer();
        KeysAES keys = WizardKeys("alice", NewKey());
        var host = new Host(Company, keys.PublicKey);
        // Before PostKeyInfo, PutMobileShare throws.
        Assert.ThrowsAny<Exception>(() => host.PutMobileShare(keys));
        Assert.True(host.tech.PostKeyInfo(keys.PublicKey, "alice", "Ann", "Lee", "", "").Success);

        MobileShareRequestKey msrk = host.PutMobileShare(keys)!;
        Assert.Equal(Consts.CentralHostAddress, msrk.Host);

        // The phone keeps its files in a subfolder of the test folder.
        var phone = new Phone(Path.Combine(folder.Path, "phone"));
        phone.Tap("Scan Setup QR Code");
        // The QR code's text is the JSON of the share request.
        phone.Scan(JSON.Serialize(msrk));
        Assert.True(phone.WaitFor(() => phone.Page is ManagedAccountsPage), phone.Screen());
        // After pairing, the static app view model holds the tech's key pair from the desktop.
        Assert.Equal(keys.PublicKey, Telreria.TechClient.Mobile.App.AppViewModel.Keys.PublicKey);
    }
}
