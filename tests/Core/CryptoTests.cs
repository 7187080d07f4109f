/*
 * Tests RSA encryption of long text, RSA signatures, the two password-based engines and the
 * password generator. One static key, generated once, is shared by the tests, which touch no files
 * and set no shared options.
 */
using Telreria;

namespace Tests.Core;

public class CryptoTests
{
    private static readonly RSA Key = CreateKey();

    private static RSA CreateKey()
    {
        var rsa = new RSA();
        rsa.CreateKey(2048);
        return rsa;
    }

    [Fact]
    public void LongTextEncryptsToThePublicKeyAndDecryptsWithThePrivateOne()
    {
        // 200 copies of a 50-character sentence give 10,000 characters, far beyond the 256 bytes
        // of a single 2048-bit RSA block, so EncryptS has to split the text across blocks.
        string text = string.Concat(Enumerable.Repeat("a vault private key is longer than one RSA block. ", 200));
        var publicOnly = new RSA { PublicKey = Key.PublicKey };

        string encrypted = publicOnly.EncryptS(text);

        Assert.Equal(text, Key.DecryptS(encrypted));
        // The public key can be derived again from the private key alone.
        Assert.Equal(Key.PublicKey, new RSA { PrivateKey = Key.PrivateKey }.PublicKeyFromPrivateKey());
        // With false, decrypting under the wrong key returns an empty string. With the default it
        // throws.
        Assert.Equal("", CreateKey().DecryptS(encrypted, false));
        Assert.ThrowsAny<Exception>(() => CreateKey().DecryptS(encrypted));
    }

    [Fact]
    public void ASignatureVerifiesAndAChangedTextDoesNot()
    {
        string signature = new SimpleRSAWrapper(Key).Sign("2026 - 12 - 13 10:00:00 *** /tech/leafs");
        var publicOnly = new RSA { PublicKey = Key.PublicKey };

        Assert.True(publicOnly.Verify("2026 - 12 - 13 10:00:00 *** /tech/leafs", signature));
        // Changing a single character of the signed text makes verification fail.
        Assert.False(publicOnly.Verify("2026 - 12 - 13 10:00:01 *** /tech/leafs", signature));
    }

    [Fact]
    public void PasswordEncryptionNeedsThePassword()
    {
        string encrypted = CryptoEngineAES256.Encrypt("user data", "mobile share key");

        Assert.Equal("user data", CryptoEngineAES256.Decrypt(encrypted, "mobile share key"));
        // A wrong password makes the AES-256 decrypt throw rather than return garbage.
        Assert.ThrowsAny<Exception>(() => CryptoEngineAES256.Decrypt(encrypted, "other key"));
        Assert.Equal("old file", CryptoEngine.Decrypt(CryptoEngine.Encrypt("old file", "old password"), "old password"));
        // Eight characters repeat into three equal DES keys; "ä" and "ö" take two bytes each.
        Assert.Equal("old file", CryptoEngine.Decrypt(CryptoEngine.Encrypt("old file", "8 chars!"), "8 chars!"));
        Assert.Equal("old file", CryptoEngine.Decrypt(CryptoEngine.Encrypt("old file", "pässwört-1"), "pässwört-1"));
    }

    [Fact]
    public void GeneratedPasswordsUseOnlyTheChosenCharacters()
    {
        // With only numbers allowed, each of the 40 characters is a digit.
        string password = new PasswordGenerator(new RESTData.PasswordCriteria { Length = 40, IncludeNumbers = true }).CreatePassword();

        Assert.Equal(40, password.Length);
        Assert.All(password, c => Assert.True(char.IsDigit(c)));
        Assert.Equal(16, PasswordGenerator.SuggestRandomPassword(16).Length);
    }
}
