/*
 * Tests how a tech identity is saved and opened. SaveNewTech writes the passphrase record through
 * SavePP, optionally with a TOTP secret and a removal code, and then the key ring through Save.
 * The static CheckAuth, CreateTempKeys and new rings that are given only the passphrase read back
 * what was saved. Vault rings, export and import, and the passphrase length check are tested
 * alongside.
 */
using OtpNet;
using Telreria;
using Telreria.TechClient;

namespace Tests.Core;

[Collection("Files")]
public class KeysTests : IDisposable
{
    private readonly TempFolder folder = new();
    private const string PP = "correct horse";

    public void Dispose() => folder.Dispose();

    private static RSA NewKey()
    {
        var rsa = new RSA();
        rsa.CreateKey(2048);
        return rsa;
    }

    private static KeysAES SaveNewTech(string totpSecret = "", string? removalCode = null)
    {
        // PP is the passphrase the saved files are locked with, and every check in these tests
        // uses it.
        var keys = new KeysAES { PP = PP, ClientGuid = Guid.NewGuid().ToString(), TechName = "tech.one", FirstName = "Ann", LastName = "Lee", Email = "ann@example.test", Phone = "555" };
        keys.AddKey(NewKey(), "Tech", "");
        // SavePP comes first and writes the passphrase record with the optional TOTP secret and
        // removal code; Save then writes the key ring itself.
        Assert.True(keys.SavePP(false, totpSecret, removalCode));
        Assert.True(keys.Save(false));
        return keys;
    }

    [Fact]
    public void SavedIdentityLogsInWithItsPassphraseOnly()
    {
        KeysAES saved = SaveNewTech();

        Assert.True(saved.KeysExist());
        Assert.True(KeysAES.CheckAuth(PP, ""));
        Assert.False(KeysAES.CheckAuth("wrong horse", ""));
        // A temporary ring built from the saved state still refuses a wrong passphrase.
        Assert.False(KeysAES.CreateTempKeys("", "").TempAuthPassOnly("wrong horse"));

        var loaded = new KeysAES { PP = PP };
        Assert.True(loaded.Load());
        Assert.Equal(saved.PublicKey, loaded.PublicKey);
        Assert.Equal(saved.ClientGuid, loaded.ClientGuid);
        Assert.Equal("ann@example.test", loaded.Email);
        Assert.Equal("a secret", loaded.DecryptS(saved.EncryptS("a secret")));
    }

    [Fact]
    public void OneTimeCodeIsCheckedAndTheRemovalCodeTurnsItOff()
    {
        string secret = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
        SaveNewTech(secret, "remove1234");
        string code = new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp();

        var keys = KeysAES.CreateTempKeys("", "");
        Assert.True(keys.TempAuthPassOnly(PP));
        Assert.True(keys.PPHasTOTP(PP));
        Assert.Equal(secret, keys.TOTPSecret);
        Assert.True(keys.VerifyTOTPOnly(code));
        // The wrong code is chosen so that it can never equal the real one.
        Assert.False(keys.VerifyTOTPOnly("000000" == code ? "111111" : "000000"));
        // Once a TOTP secret is saved, the passphrase alone no longer passes.
        Assert.False(KeysAES.CheckAuth(PP, ""));
        Assert.True(KeysAES.CheckAuth(PP, code));

        // Checking the removal code alone leaves the one-time code in place; applying it removes it.
        Assert.True(KeysAES.CheckAuth(PP, "REMOVE1234"));
        // TOTPRequired is still true after CheckAuth accepted the removal code. VerifyPP(true)
        // then accepts the lowercase code and clears both the requirement and the stored code.
        Assert.True(new KeysAES { PP = PP }.TOTPRequired);
        Assert.True(new KeysAES { PP = PP, TOTP = "remove1234" }.VerifyPP(true));
        var after = new KeysAES { PP = PP };
        Assert.False(after.TOTPRequired);
        Assert.Equal("", after.TOTPRemovalCode);
    }

    [Fact]
    public void KeysAreChosenByNameOrIdAndAFailedDecryptThrows()
    {
        var vaults = new KeysAES { IsVault = true };
        vaults.AddKey(NewKey(), "Vault1", "1");
        vaults.AddKey(NewKey(), "Vault2", "2");

        string forVault1 = vaults.EncryptS("vault one text", "Vault1", "1");
        Assert.Equal("vault one text", vaults.DecryptS(forVault1, "Vault1", "1"));
        // An empty name still finds the key by its id "1".
        Assert.Equal("vault one text", vaults.DecryptS(forVault1, "", "1"));
        Assert.Throws<System.Security.Cryptography.CryptographicException>(() => vaults.DecryptS(forVault1, "Vault2", "2"));
        // TryDecryptS returns the text "Error Decrypting" where DecryptS throws.
        Assert.Equal("Error Decrypting", vaults.TryDecryptS(forVault1, "Vault2", "2"));
        Assert.True(vaults.HasKey("Vault2", "2"));
        Assert.False(vaults.HasKey("Vault3", "3"));

        // A vault ring lives in memory only.
        vaults.ClearKeyRing();
        Assert.False(vaults.HasKey("Vault1", "1"));
        // Clearing empties the ring, and the test's folder holds no files from it.
        Assert.Empty(Directory.GetFiles(folder.Path));
    }

    [Fact]
    public void ExportedKeysImportWithTheirPasswordOnly()
    {
        KeysAES saved = SaveNewTech();
        string file = Path.Combine(folder.Path, "export.keys");
        // The export is locked with its own password, separate from the passphrase.
        saved.Export(file, "export password");

        var wrong = new KeysAES { PP = PP };
        Assert.False(wrong.Import(file, "not the password"));

        // The importing ring's passphrase differs from the saved one, so the import depends only
        // on the export password.
        var imported = new KeysAES { PP = "another passphrase" };
        Assert.True(imported.Import(file, "export password"));
        Assert.Equal(saved.PrivateKey, imported.PrivateKey);
        Assert.Equal(saved.TechName, imported.TechName);
        Assert.Equal(saved.Phone, imported.Phone);
    }

    [Fact]
    public void APassphraseMustBeLongEnough()
    {
        // "short" has 5 characters and fails, "long enough" has 11 and passes, and the 7-character
        // key fails KeyCheck with a reason.
        Assert.False(KeysAES.VerifyPPIsUsable("short"));
        Assert.True(KeysAES.VerifyPPIsUsable("long enough"));
        Assert.False(CryptoEngineAES256.KeyCheck("1234567", out string reason));
        Assert.NotEqual("", reason);
    }
}
