/*
 * Drives the mobile client through a Phone object that taps, types, scans and reads its screen as
 * text, against a central host built from the seed file with its ChangeSeconds value set to 0.
 * Desktop registers a tech and creates a mobile share request whose JSON is the QR text; Pair
 * scans it and waits for the managed accounts list to fill. A new Phone on the same folder starts
 * from the keys and host the previous phone saved, which is how the restart, offline and
 * re-pairing cases are run. Consts.CentralHostAddress and the app view model are static, so these
 * tests run one at a time in the Files collection.
 */
using Microsoft.AspNetCore.Builder;
using MobileHost;
using RESTData;
using Telreria;
using Telreria.TechClient;
using Telreria.TechClient.Mobile;
using Telreria.TechClient.Mobile.Views;
using Tests.Core;
using Host = Telreria.TechClient.CentralHost;

namespace Tests.Mobile;

/// <summary>
/// The mobile client as the phone runs it (examples/MobileHost), against the stand-in central
/// host; the tests do the desktop's part of pairing.
/// </summary>
[Collection("Files")]
public class MobileTests : IDisposable
{
    private const string Company = "6f1c2a3e-8b4d-4e5f-9a7b-1c2d3e4f5a6b";
    private const string Otp = "otpauth://totp/Example:me?secret=JBFHX9CSUMMI2IFV&issuer=Example";
    private readonly TempFolder folder = new();
    private WebApplication? server;
    /// <summary>
    /// Empty until the first start; later starts reuse it so a restarted server answers at the
    /// address the paired phone saved.
    /// </summary>
    private string address = "";

    /// <summary>
    /// Every test starts with the seed unchanged apart from the ChangeSeconds edit.
    /// </summary>
    public MobileTests() => StartServer(seed => seed);

    /// <summary>
    /// A restarted server keeps the address the phone has kept.
    /// </summary>
    private void StartServer(Func<string, string> changeSeed)
    {
        string seed = Path.Combine(folder.Path, "seed.json");
        // The ChangeSeconds edit is a plain text replace and is applied before changeSeed; if the
        // seed's spacing differs, the text is left as it is.
        File.WriteAllText(seed, changeSeed(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "seed.json")).Replace("\"ChangeSeconds\": 2", "\"ChangeSeconds\": 0")));
        // On the first start, port 0 lets the system pick a free port; on restarts the saved
        // address is passed back so the port stays the same.
        server = CentralHostServer.Server.Build(new[] { "--urls", address == "" ? "http://127.0.0.1:0" : address, "--seed", seed });
        // Waits until the server is listening, so Address can read the bound port.
        server.StartAsync().GetAwaiter().GetResult();
        address = CentralHostServer.Server.Address(server) + "/";
    }

    private void StopServer()
    {
        server?.StopAsync().GetAwaiter().GetResult();
        ((IDisposable?)server)?.Dispose();
        // Set to null so a later Dispose does not stop the same server twice.
        server = null;
    }

    public void Dispose()
    {
        StopServer();
        folder.Dispose();
    }

    /// <summary>
    /// The desktop's part: a registered tech's keys left for the phone; the text of the QR code.
    /// </summary>
    private (string Qr, KeysAES Keys, Host Host) Desktop(string name)
    {
        // Host calls go to the test server while the desktop part runs.
        Consts.CentralHostAddress = address;
        var rsa = new RSA();
        rsa.CreateKey(2048);
        var keys = new KeysAES { IsVault = true, ClientGuid = Company, TechName = name, FirstName = "First", LastName = "Last" };
        keys.AddKey(rsa, "Tech", "");
        var host = new Host(Company, keys.PublicKey);
        Assert.True(host.tech.PostKeyInfo(keys.PublicKey, name, "First", "Last", "", "").Success);
        // Throws unless the tech was registered first, which is why PostKeyInfo comes before it.
        MobileShareRequestKey key = host.PutMobileShare(keys)!;
        // The address is moved away from the server, so any later use of the right one must come
        // from the QR code the phone scanned.
        Consts.CentralHostAddress = "http://127.0.0.1:9/";
        return (JSON.Serialize(key), keys, host);
    }

    private Phone Pair(Phone phone, string qr)
    {
        phone.Tap("Scan Setup QR Code");
        phone.Scan(qr);
        // Waits for rows as well as the page, since the tests read the rows that come from the
        // server.
        Assert.True(phone.WaitFor(() => phone.Page is ManagedAccountsPage && Rows(phone).Length > 0), phone.Screen());
        return phone;
    }

    private static void TapAfter(Phone phone, string label, string target)
    {
        // Skips to the line that exactly equals label, then takes the first line from there that
        // ends with target and taps the number in its leading brackets: "(7) [icon_copy_black]"
        // taps "7". If either line is missing, First throws.
        string line = phone.Screen().Split(Environment.NewLine).SkipWhile(l => l != label).First(l => l.EndsWith(target));
        phone.Tap(line.Split(')')[0].TrimStart('('));
    }

    /// <summary>
    /// List rows are the screen lines that start with "- ".
    /// </summary>
    private static string[] Rows(Phone phone) =>
        phone.Screen().Split(Environment.NewLine).Where(l => l.StartsWith("- ")).ToArray();

    /// <summary>
    /// Rows of the same age come in no fixed order, so a row is picked by its text.
    /// </summary>
    private static void Select(Phone phone, string row) =>
        phone.Select(Array.FindIndex(Rows(phone), r => r.Contains(row)) + 1);

    /// <summary>
    /// The second Phone starts without pairing, shows the list, and restores
    /// Consts.CentralHostAddress from the saved host even though Desktop pointed it elsewhere.
    /// </summary>
    [Fact]
    public void PairingFromAQrTextKeepsKeysAndHostAndLogsInAgainAfterARestart()
    {
        Pair(new Phone(folder.Path), Desktop("alice").Qr);

        var restarted = new Phone(folder.Path);
        Assert.True(restarted.WaitFor(() => restarted.Page is ManagedAccountsPage), restarted.Screen());
        // "(4)" is the number the screen gives the Vaults tab.
        Assert.Contains("(4) Vaults", restarted.Screen());
        Assert.Equal(address, Consts.CentralHostAddress);
    }

    [Fact]
    public void LeavingTheAppLocksItAndLoginOpensItAgain()
    {
        Phone phone = Pair(new Phone(folder.Path), Desktop("alice").Qr);
        // Activate(false) takes the app away; it then shows only the About tab until Login is
        // tapped.
        phone.Activate(false);
        // ReplaceLineEndings gives the expected text the platform newline that Screen uses.
        Assert.StartsWith("== About ==\r\ntabs: (1) [About]\r\n".ReplaceLineEndings(), phone.Screen());

        phone.Tap("Login");
        Assert.True(phone.WaitFor(() => phone.Page is ManagedAccountsPage));
    }

    [Fact]
    public void ManagedListSearchesAndDetailsCopyShowTheCodeAndOpenAgain()
    {
        Phone phone = Pair(new Phone(folder.Path), Desktop("alice").Qr);
        // The seed has two managed accounts; typing filters them by text, and clearing the search
        // brings both back.
        Assert.Equal(2, Rows(phone).Length);
        phone.Type("desk");
        Assert.Single(Rows(phone), r => r.Contains("Front desk"));
        phone.Type("");
        Assert.Equal(2, Rows(phone).Length);

        Select(phone, "Front desk");
        // The copy button after "Password:" puts the decrypted password on the clipboard; the
        // current TOTP code is then computed here from the same otpauth text.
        TapAfter(phone, "Password:", "[icon_copy_black]");
        Assert.Equal("Battery-Staple-9", phone.Clipboard);
        Assert.True(phone.WaitFor(() => phone.Screen().Contains(OTPAuth.TryCreateAuth(Otp)!.ComputeCode())));

        // The ">" on the localadmin line opens a Password page; two Backs return through the
        // details to the list, and row 1 opens again.
        TapAfter(phone, "localadmin", ">");
        Assert.StartsWith("== Password ==", phone.Screen());
        Assert.Contains("- (5) Batte", phone.Screen());
        phone.Back();
        Assert.Contains("localadmin", phone.Screen());
        phone.Back();
        phone.Select(1);
        Assert.StartsWith("== Managed Account ==", phone.Screen());
    }

    [Fact]
    public void JitToggleAsksTheServerAndShowsTheNewStatus()
    {
        Phone phone = Pair(new Phone(folder.Path), Desktop("alice").Qr);
        Select(phone, "Domain admin");
        // Enable shows Requested at once, then Enabled within 30 seconds, after which the button
        // reads Disable.
        phone.Tap("Enable");
        Assert.Contains("Requested", phone.Screen());
        Assert.True(phone.WaitFor(() => phone.Screen().Contains("Enabled"), 30000));
        Assert.Contains("[Disable]", phone.Screen());

        phone.Tap("Disable");
        phone.Back();
        // After Disable and Back, the list page must still be showing after a 16-second wait.
        Thread.Sleep(16000);
        Assert.True(phone.Page is ManagedAccountsPage, phone.Screen());
    }

    [Fact]
    public void TechPasswordsListSearchRefreshAndDetails()
    {
        var (qr, keys, host) = Desktop("alice");
        // A tech password with an otpauth second factor is posted before pairing, so the first
        // list has one row.
        Assert.True(host.tech.PostTechPassword(new TechPassword { Name = "Mail", Site = "mail.example.com", EncryptedUserName = keys.EncryptS("me"), EncryptedPassword = keys.EncryptS("Mail-Pass-1"), EncryptedSecondFactor = keys.EncryptS(Otp) }, keys.RSAWrapper).Success);
        Phone phone = Pair(new Phone(folder.Path), qr);
        phone.Tap("User Passwords");
        Assert.True(phone.WaitFor(() => Rows(phone).Length == 1), phone.Screen());

        // A second password posted after pairing shows only after Refresh.
        Assert.True(host.tech.PostTechPassword(new TechPassword { Name = "Bank", EncryptedPassword = keys.EncryptS("Bank-Pass-2") }, keys.RSAWrapper).Success);
        phone.Tap("Refresh");
        Assert.True(phone.WaitFor(() => Rows(phone).Length == 2), phone.Screen());
        phone.Type("mail");
        Assert.Single(Rows(phone));

        phone.Select(1);
        TapAfter(phone, "Password:", "[icon_copy_black]");
        Assert.Equal("Mail-Pass-1", phone.Clipboard);
        Assert.True(phone.WaitFor(() => phone.Screen().Contains(OTPAuth.TryCreateAuth(Otp)!.ComputeCode())));
    }

    [Fact]
    public void VaultListSearchAndDetailsOfASharedVault()
    {
        var (qr, keys, host) = Desktop("alice");
        var vaultKeys = new KeysAES { IsVault = true };
        host.RefreshVaults(keys, vaultKeys);
        // The fields are encrypted with the vault key named "Vault1", "1", which RefreshVaults put
        // into vaultKeys.
        Assert.True(host.vault.UpdateCredential(new VaultPassword { Name = "Firewall", EncryptedUserName = vaultKeys.EncryptS("fwadmin", "Vault1", "1"), EncryptedPassword = vaultKeys.EncryptS("Firewall-Pass-4", "Vault1", "1"), EncryptedSecondFactor = vaultKeys.EncryptS(Otp, "Vault1", "1") }, 1, keys.RSAWrapper).Success);
        Phone phone = Pair(new Phone(folder.Path), qr);
        phone.Tap("Vaults");
        // The seed's vault row plus the new Firewall one.
        Assert.Equal(2, Rows(phone).Length);
        // Typing "fire" leaves Firewall as row 1.
        phone.Type("fire");

        phone.Select(1);
        Assert.Contains("fwadmin", phone.Screen());
        TapAfter(phone, "Password:", "[icon_copy_black]");
        Assert.Equal("Firewall-Pass-4", phone.Clipboard);
        Assert.True(phone.WaitFor(() => phone.Screen().Contains(OTPAuth.TryCreateAuth(Otp)!.ComputeCode())));
    }

    [Fact]
    public void WithTheServerDownTheCachedListsAreShown()
    {
        Phone phone = Pair(new Phone(folder.Path), Desktop("alice").Qr);
        // Vaults is opened while the server still runs; the offline phone later shows that list.
        phone.Tap("Vaults");
        StopServer();

        // A new phone on the same folder with the server stopped must still show both lists and
        // their details.
        var offline = new Phone(folder.Path);
        Assert.True(offline.WaitFor(() => offline.Page is ManagedAccountsPage), offline.Screen());
        Assert.Equal(2, Rows(offline).Length);
        Select(offline, "Front desk");
        // The TOTP code is computed from the stored second factor, so it shows while offline.
        Assert.True(offline.WaitFor(() => offline.Screen().Contains(OTPAuth.TryCreateAuth(Otp)!.ComputeCode())), offline.Screen());
        offline.Back();
        offline.Tap("Vaults");
        Assert.Contains("Core switch", offline.Screen());
        offline.Select(1);
        Assert.Contains("netadmin", offline.Screen());
    }

    [Fact]
    public void PairingAgainReplacesTheKeysOfAnotherPassphrase()
    {
        Phone phone = Pair(new Phone(folder.Path), Desktop("alice").Qr);
        // With the app locked, scanning again asks whether to replace the current keys, and Yes
        // agrees; Bob's request is created only after that.
        phone.Activate(false);
        phone.Tap("Scan Setup QR Code");
        phone.Tap("Yes");
        var (qr, bobsKeys, _) = Desktop("bob");
        phone.Scan(qr);
        Assert.True(phone.WaitFor(() => phone.Page is ManagedAccountsPage), phone.Screen());

        var restarted = new Phone(folder.Path);
        Assert.True(restarted.WaitFor(() => restarted.Page is ManagedAccountsPage), restarted.Screen());
        // The restarted phone holds Bob's public key, so Alice's keys were replaced.
        Assert.Equal(bobsKeys.PublicKey, App.AppViewModel.Keys.PublicKey);
    }

    [Fact]
    public void AnExpiredQrCodeIsReported()
    {
        var phone = new Phone(folder.Path);
        phone.Tap("Scan Setup QR Code");
        // The share points at the live server, but no share with this name and key exists there,
        // so the phone reports it.
        phone.Scan(JSON.Serialize(new MobileShareRequestKey { ClientGuid = Guid.Parse(Company), Host = address, Name = "gone", MobileShareKey = "k" }));
        Assert.Contains("Request not found; please restart the process on the desktop.", phone.Screen());
    }

    [Fact]
    public void TheOrganisationsOptionsHideTabsOrTheWholeClient()
    {
        StopServer();
        // The server is restarted at the same address with the user-password tab turned off in the
        // seed.
        StartServer(seed => seed.Replace("\"UserPasswordTab\": \"yes\"", "\"UserPasswordTab\": \"no\""));
        Phone phone = Pair(new Phone(folder.Path), Desktop("alice").Qr);
        Assert.DoesNotContain("User Passwords", phone.Screen());

        StopServer();
        // With the mobile tab turned off, the already-paired phone is refused at start and shows
        // no managed list.
        StartServer(seed => seed.Replace("\"ShowMobileTab\": \"yes\"", "\"ShowMobileTab\": \"no\""));
        var refused = new Phone(folder.Path);
        Assert.True(refused.WaitFor(() => refused.Screen().Contains("Your organization does not allow the Mobile Client.")));
        Assert.DoesNotContain("Managed", refused.Screen());
    }
}
