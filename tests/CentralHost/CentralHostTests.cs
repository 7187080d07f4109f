/*
 * Each test runs the core client against a server started in this process. The constructor copies
 * the shipped seed into a temporary folder with its change delay set to zero, starts the server on
 * that copy and points the static Consts.CentralHostAddress at it, so every Host built afterwards
 * talks to that server. Register creates a tech with a fresh key ring and posts its key info. Each
 * test then calls tech and vault endpoints signed with that ring and decrypts what comes back to
 * check it. Dispose stops the server and deletes the folder after every test.
 */
using CentralHostServer;
using Microsoft.AspNetCore.Builder;
using RESTData;
using Telreria;
using Telreria.TechClient;
using Tests.Core;
using Host = Telreria.TechClient.CentralHost;

namespace Tests.Server;

/// <summary>
/// The core CentralHost client against the stand-in server, started in this process with the
/// shipped seed and changes carried out at once.
/// </summary>
[Collection("Files")]
public class CentralHostTests : IDisposable
{
    /// <summary>
    /// The client GUID that every host built by Register is given. The mobile test hands the
    /// lowercased form to a host that was built without one.
    /// </summary>
    private const string Company = "6F1C2A3E-8B4D-4E5F-9A7B-1C2D3E4F5A6B";
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, seed copy and
    /// server.
    /// </summary>
    private readonly TempFolder folder = new();
    private readonly WebApplication server;

    public CentralHostTests()
    {
        string seed = Path.Combine(folder.Path, "seed.json");
        // The Replace only matches the exact text "ChangeSeconds": 2. If the shipped seed spaces
        // or values it differently, the delay stays and the tests that expect changes at once
        // would see the old state.
        File.WriteAllText(seed, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")).Replace("\"ChangeSeconds\": 2", "\"ChangeSeconds\": 0"));
        server = CentralHostServer.Server.Start(seed);
        // The address is a static shared by every test that sets it, so it has to be set after the
        // server is started and before any Host is constructed.
        Consts.CentralHostAddress = CentralHostServer.Server.Address(server);
    }

    public void Dispose()
    {
        // Stops the server synchronously, because Dispose cannot await. The temporary folder
        // holding the seed copy is removed only after the server is down.
        server.StopAsync().GetAwaiter().GetResult();
        ((IDisposable)server).Dispose();
        folder.Dispose();
    }

    /// <summary>
    /// Builds a ring holding one new 2048-bit key under the name "Tech" with an empty id; KeysTests
    /// shows that a ring with IsVault set writes no files.
    /// </summary>
    private static KeysAES NewKeys()
    {
        var rsa = new RSA();
        rsa.CreateKey(2048);
        var keys = new KeysAES { IsVault = true };
        keys.AddKey(rsa, "Tech", "");
        return keys;
    }

    /// <summary>
    /// Registers a tech under the shared company GUID and asserts the post succeeds. It returns the
    /// host together with the ring whose RSAWrapper signs that tech's later requests.
    /// </summary>
    private static (Host, KeysAES) Register(string name)
    {
        KeysAES keys = NewKeys();
        var host = new Host(Company, keys.PublicKey);
        Assert.True(host.tech.PostKeyInfo(keys.PublicKey, name, "First", "Last", name + "@example.com", "").Success);
        return (host, keys);
    }

    [Fact]
    public void ATakenNameIsRefusedAndAKeyChangeReencryptsManagedCredentials()
    {
        var (host, keys) = Register("alice");
        // A different key asking for "Alice" is refused because "alice" is taken, which shows the
        // name check ignores case. The owner's own key may re-post with the new casing.
        Assert.StartsWith("name already in use", host.tech.PostKeyInfo(NewKeys().PublicKey, "Alice", "", "", "", "").Message);
        Assert.True(host.tech.PostKeyInfo(keys.PublicKey, "Alice", "", "", "", "").Success);

        var (bobsHost, _) = Register("bob");
        KeysAES bobsNewKeys = NewKeys();
        // Whether a tech may swap its key comes from the seed: bob's PostKeyInfo2 is refused,
        // while alice's below is accepted.
        Assert.Equal("key change not allowed", bobsHost.tech.PostKeyInfo2(bobsNewKeys.RSAWrapper, bobsNewKeys.PublicKey, "bob", "", "", "", "").Message);

        KeysAES newKeys = NewKeys();
        Assert.True(host.tech.PostKeyInfo2(newKeys.RSAWrapper, newKeys.PublicKey, "alice", "First", "Last", "alice@example.com", "").Success);

        // After the swap, signing with the old key fails, and the managed credentials of domain 1
        // now decrypt with the new key, so the server re-encrypted them.
        Assert.ThrowsAny<Exception>(() => host.GetManagedAccountInfoList(keys.PublicKey, keys.RSAWrapper));
        AccountInfo account = host.GetManagedAccountInfoList(newKeys.PublicKey, newKeys.RSAWrapper).First(a => a.DomainId == 1);
        Assert.Equal("admin", newKeys.DecryptS(account.EncryptedUserName));
    }

    [Fact]
    public void TechPasswordsKeepTheirHistoryAndCanBeDeleted()
    {
        var (host, keys) = Register("alice");
        Assert.True(host.tech.PostTechPassword(new TechPassword { Name = "Mail", EncryptedPassword = keys.EncryptS("one") }, keys.RSAWrapper).Success);
        // A new tech starts with no tech passwords, so Single returns the entry just posted, now
        // carrying the server-assigned TechPasswordId that the update needs.
        TechPassword saved = host.GetTechPasswordList(keys.PublicKey, keys.RSAWrapper).Single();

        saved.EncryptedPassword = keys.EncryptS("two");
        // Posting with an existing id replaces the value, and the previous ciphertext moves to the
        // archive list checked below.
        Assert.True(host.tech.PostTechPassword(saved, keys.RSAWrapper).Success);

        Assert.Equal("two", keys.DecryptS(host.tech.GetTechPasswordList(keys.RSAWrapper).Single().EncryptedPassword));
        Assert.Equal("one", keys.DecryptS(host.tech.GetArchiveTechPasswordInfoList(saved.TechPasswordId, keys.RSAWrapper).Single().EncryptedPassword));
        Assert.True(host.tech.DeleteTechPassword(saved.TechPasswordId, keys.RSAWrapper).Success);
        Assert.Empty(host.tech.GetTechPasswordList(keys.RSAWrapper));
    }

    [Fact]
    public void ManagedAccountsCarryOutJitHidingSecondFactorAndForcedRotation()
    {
        var (host, keys) = Register("alice");
        SimpleRSAWrapper w = keys.RSAWrapper;

        // Account 1 comes from the seed and is open to alice. Account 2 is not, so forcing its
        // rotation fails.
        Assert.True(host.tech.PostAccountRequest(1, Consts.AccountStatus.jit_enable, w).Success);
        Assert.True(host.tech.PostAccountIsHidden(1, true, w).Success);
        Assert.True(host.tech.PostAccountInfoSecondFactor(1, keys.EncryptS("otp"), w).Success);
        Assert.True(host.tech.ForcePasswordRotation(w, 1).Success);
        Assert.False(host.tech.ForcePasswordRotation(w, 2).Success);
        Assert.True(host.tech.PostAccountUsageSigned(1, "view mobile", w).Success);

        AccountInfo account = host.tech.GetAccountInfo(1, w).Single();
        Assert.Equal(Consts.AccountStatus.jit_enable, account.Status);
        Assert.True(account.IsHidden);
        Assert.Equal("otp", keys.DecryptS(account.EncryptedSecondFactor));
        // Because the seed's change delay was zeroed, the rotation has already run by the time of
        // this read: the request flag is cleared, the seeded password has been replaced and it now
        // sits in the archive.
        Assert.False(account.ForcePasswordRotationRequest);
        Assert.NotEqual("Correct-Horse-7", keys.DecryptS(account.EncryptedPassword));
        Assert.Equal("Correct-Horse-7", keys.DecryptS(host.tech.GetArchiveManagedPasswordInfoList(1, w).Single().EncryptedPassword));
    }

    [Fact]
    public void VaultMembersOpenTheVaultAndItsCredentialsKeepTheirHistory()
    {
        var (host, keys) = Register("alice");
        // An empty vault ring that RefreshVaults fills with the key of each vault shared with
        // alice. The seed shares exactly one, which is why Single is used.
        var vaultKeys = new KeysAES { IsVault = true };
        Assert.True(host.RefreshVaults(keys, vaultKeys).Single().IsShared);
        VaultPassword seeded = host.GetVaultPasswordList(keys, vaultKeys).Single();
        // Vault credentials open with the vault key named "Vault1" with id "1", not with the
        // tech's own key.
        Assert.Equal("Switch-Pass-3", vaultKeys.DecryptS(seeded.EncryptedPassword, "Vault1", "1"));

        seeded.EncryptedPassword = vaultKeys.EncryptS("changed", "Vault1", "1");
        // The second argument is the vault id. An entry with an existing id is updated, and an
        // entry without one, like "Firewall", is added.
        Assert.True(host.vault.UpdateCredential(seeded, 1, keys.RSAWrapper).Success);
        Assert.True(host.vault.UpdateCredential(new VaultPassword { Name = "Firewall", EncryptedPassword = vaultKeys.EncryptS("fw", "Vault1", "1") }, 1, keys.RSAWrapper).Success);

        List<VaultPassword> credentials = host.GetVaultPasswordList(keys, vaultKeys);
        // Sorting makes the comparison independent of the order in which the server lists the
        // credentials.
        Assert.Equal(new[] { "changed", "fw" }, credentials.Select(c => vaultKeys.DecryptS(c.EncryptedPassword, "Vault1", "1")).Order());
        Assert.Equal("Switch-Pass-3", vaultKeys.DecryptS(host.tech.GetArchiveVaultPasswordInfoList(seeded.VaultPasswordId, keys.RSAWrapper).Single().EncryptedPassword, "Vault1", "1"));
    }

    [Fact]
    public void AShareRequestIsDeniedOrTheVaultKeySentToTheRequester()
    {
        var (alice, aliceKeys) = Register("alice");
        var (bob, bobKeys) = Register("bob");
        var aliceVaults = new KeysAES { IsVault = true };
        alice.RefreshVaults(aliceKeys, aliceVaults);
        // Bob is not a vault member, so his refresh reports no share, his write is refused and he
        // sees no share requests.
        Assert.False(bob.RefreshVaults(bobKeys, new KeysAES { IsVault = true }).Single().IsShared);
        Assert.False(bob.vault.UpdateCredential(new VaultPassword { Name = "x" }, 1, bobKeys.RSAWrapper).Success);
        Assert.Empty(bob.vault.GetShareRequestMessages(bobKeys.RSAWrapper));

        VaultShareRequestMessage message = alice.vault.GetShareRequestMessages(aliceKeys.RSAWrapper).Single();
        Assert.Equal("bob", message.Tech!.Name);
        // Denying removes the request from alice's list. The key can still be sent afterwards, so
        // a denial does not block a later share.
        Assert.True(alice.vault.DenyVaultShareRequest(message.Request!.VaultShareRequestId, aliceKeys.RSAWrapper).Success);
        Assert.Empty(alice.vault.GetShareRequestMessages(aliceKeys.RSAWrapper));

        // Alice sends her copy of the vault private key, addressed to the public key carried in
        // bob's request and signed with her RSA. Bob's next refresh then holds the key.
        Assert.True(alice.vault.SendVaultPrivateKey(1, message.Tech.PublicKey, aliceVaults.GetKey("Vault1", "1")!.Key, aliceKeys.RSA!).Success);
        var bobVaults = new KeysAES { IsVault = true };
        Assert.True(bob.RefreshVaults(bobKeys, bobVaults).Single().IsShared);
        Assert.True(bobVaults.HasKey("Vault1", "1"));
    }

    [Fact]
    public void OptionsNameEveryOptionAndTheBrandingImageAndFoldersAreServed()
    {
        var (host, keys) = Register("alice");
        Dictionary<string, string> options = host.tech.GetOptions();
        // The Banner option names the image file, and the test checks only the first four bytes of
        // what GetBrandingImage returns.
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, host.GetBrandingImage(options["Banner"])!.Take(4));
        Assert.Contains(host.tech.GetLeafsAccounts(keys.RSAWrapper), l => l.Path == "Customers.Example.Servers");
        Assert.Contains(host.tech.GetLeafsVaults(keys.RSAWrapper), l => l.Path == "Network.Switches");
    }

    [Fact]
    public void AMobileShareResponseIsFetchedOnceThenNotFound()
    {
        var (desktop, keys) = Register("alice");
        Assert.True(desktop.tech.PutMobileShareResponse(new MobileShareResponse { Name = "pairing1", UserData = "encrypted" }, keys.RSAWrapper).Success);

        // A host with no public key, as on the phone. It fetches the response by name, using only
        // the company GUID in lowercase.
        var phone = new Host("");
        phone.ClientGuid = Company.ToLower();
        Assert.Equal("encrypted", phone.tech.GetMobileShareResponse("pairing1").UserData);
        // The first fetch consumes the response, so a second fetch of the same name fails with
        // NotFound.
        Assert.Contains("NotFound", Assert.ThrowsAny<Exception>(() => phone.tech.GetMobileShareResponse("pairing1")).Message);
    }

    [Fact]
    public void AOneTimeShareIsAcceptedWhenEncryptedToTheServersKey()
    {
        var (host, keys) = Register("alice");
        // The client encrypts the share itself before posting, and the server accepts it.
        Assert.True(host.tech.PostOneTimeShare(keys.RSAWrapper, "user", "pw", "", "bob@example.com", "Tech", "Mail", Guid.NewGuid()).Success);
    }

    [Fact]
    public void AnMfaResetIsApprovedOnlyForTheSeededTechUntilMfaIsSet()
    {
        var (alice, aliceKeys) = Register("alice");
        var (bob, bobKeys) = Register("bob");
        // The seed allows an MFA reset for bob but not for alice. Once bob reports MFA as set, the
        // reset is no longer allowed.
        Assert.Equal("false", alice.tech.GetAllowMFAReset(aliceKeys.RSAWrapper).Data);
        Assert.Equal("true", bob.tech.GetAllowMFAReset(bobKeys.RSAWrapper).Data);
        Assert.True(bob.tech.PostMFASet(bobKeys.RSAWrapper).Success);
        Assert.Equal("false", bob.tech.GetAllowMFAReset(bobKeys.RSAWrapper).Data);
    }

    [Fact]
    public async Task AListFetchedWhileTheServerIsDownThrows()
    {
        var (host, keys) = Register("alice");
        Assert.Empty(await host.tech.GetTechPasswordListAsync(keys.RSAWrapper));

        // The test stops the server itself, and Dispose stops it again afterwards.
        await server.StopAsync();

        // Unlike GetOptions in AccountsTests, which records the failure and returns an empty
        // result, this async list call throws.
        await Assert.ThrowsAnyAsync<Exception>(() => host.tech.GetTechPasswordListAsync(keys.RSAWrapper));
    }

    [Fact]
    public void ASignatureThatDoesNotVerifyIsRefused()
    {
        var (host, keys) = Register("alice");
        KeysAES other = NewKeys();
        // Signing with a key that was never registered is refused with Unauthorized. The refused
        // post stores nothing, as the empty list under the real key shows.
        Assert.Contains("Unauthorized", Assert.ThrowsAny<Exception>(() => host.tech.GetTechPasswordList(other.RSAWrapper)).Message);
        Assert.ThrowsAny<Exception>(() => host.tech.PostTechPassword(new TechPassword { Name = "x" }, other.RSAWrapper));
        Assert.Empty(host.tech.GetTechPasswordList(keys.RSAWrapper));
    }
}
