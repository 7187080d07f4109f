/*
 * Tests that options persist, that one-time codes come from both otpauth URIs and bare secrets,
 * that techir links round-trip, and that user names are validated. Options written by one instance
 * and saved are read back by a new instance.
 */
using OtpNet;
using Telreria;
using Telreria.TechClient;

namespace Tests.Core;

[Collection("Files")]
public class OptionsAndLinksTests : IDisposable
{
    private readonly TempFolder folder = new();

    public void Dispose() => folder.Dispose();

    [Fact]
    public void OptionsSurviveAReload()
    {
        var options = new Options(true);
        options.SetOption("List_SortColumn", "Name");
        options.SetOption("SendDelay", 7);
        options.SetOption("List_TreeViewWidth", 120.5);
        // The CentralHostOption prefix plus "ForceMFA" is read back below as
        // "CentralHost.ForceMFA". IsOptionEqual compares "Force" with "force" as equal, and
        // GetAllCentralHostOptions lists the name with the prefix removed.
        options.SetOptionString(Options.CentralHostOption + "ForceMFA", "Force");
        options.Save();

        var reloaded = new Options(true);
        Assert.Equal("Name", reloaded.GetOptionString("List_SortColumn"));
        Assert.Equal(7, reloaded.GetOptionInt("SendDelay"));
        Assert.Equal(120.5, reloaded.GetOptionDouble("List_TreeViewWidth"));
        Assert.True(reloaded.IsOptionEqual("CentralHost.ForceMFA", "force"));
        Assert.Equal(new[] { "ForceMFA" }, reloaded.GetAllCentralHostOptions());

        reloaded.DeleteOption("SendDelay");
        Assert.False(reloaded.HasOption("SendDelay"));
        // A missing option reads as an empty string, not as null.
        Assert.Equal("", reloaded.GetOptionString("missing"));
    }

    [Fact]
    public void AnOtpUriAndABareSecretBothGiveCodes()
    {
        string secret = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
        string expected = new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp();

        OTPAuth? fromUri = OTPAuth.TryCreateAuth($"otpauth://totp/Site:ann?secret={secret}&issuer=Site");
        // A bare secret is accepted in lowercase and gives the same code as the URI form.
        OTPAuth? fromSecret = OTPAuth.TryCreateAuth(secret.ToLower());

        Assert.NotNull(fromUri);
        Assert.Equal(expected, fromUri!.ComputeCode());
        Assert.Equal(expected, fromSecret!.ComputeCode());
        Assert.True(fromUri.IsTOTP);
        // A remaining time between 1 and 30 seconds matches a 30-second period for a URI that
        // names none.
        Assert.InRange(fromUri.RemainingSeconds, 1, 30);
        // digits=8 makes the HOTP code eight characters long.
        Assert.Equal(8, OTPAuth.TryCreateAuth($"otpauth://hotp/x?secret={secret}&digits=8&counter=3")!.ComputeCode().Length);
        // Text that is not base32, a URI without a secret and an empty string are all rejected.
        Assert.False(OTPAuth.ValidateOTPUri("not base32 !"));
        Assert.False(OTPAuth.ValidateOTPUri("otpauth://totp/x?issuer=nosecret"));
        Assert.False(OTPAuth.ValidateOTPUri(""));
    }

    [Fact]
    public void ATechirLinkParses()
    {
        Guid id = Guid.NewGuid();
        // The generated link parses back to the same type and GUID.
        string link = TechClientURI.GenerateTCURI(TechClientURI.URIGuidTypes.Vault, id);

        Assert.True(TechClientURI.IsTechIDManagerURI(link));
        Assert.True(TechClientURI.IsForTechClient(link));
        Dictionary<string, string> query = TechClientURI.ParseQueryFromWhole(link);
        Assert.Equal(TechClientURI.URIGuidTypes.Vault, query["type"]);
        Assert.Equal(id, Guid.Parse(query["guid"]));
        // A techir link for another tool name is not for the tech client, and an https link is no
        // techir link at all.
        Assert.False(TechClientURI.IsForTechClient("techir://othertool?type=agent"));
        Assert.False(TechClientURI.IsTechIDManagerURI("https://example.test"));
    }

    [Fact]
    public void UserNamesAreLettersDigitsAndDots()
    {
        Assert.True(ActiveDirectoryUtility.IsValidActiveDirectoryName("ann.lee2"));
        // A space or an empty name fails the check.
        Assert.False(ActiveDirectoryUtility.IsValidActiveDirectoryName("ann lee"));
        Assert.False(ActiveDirectoryUtility.IsValidActiveDirectoryName(""));
    }
}
