// Stands in for the central host server, which is not in this repository: what it holds, kept
// in memory. The seed file gives what only an organisation's side creates (companies, options,
// branding images, folders, managed accounts, vaults, share requests, approved MFA resets); the
// rest comes from the clients' requests.
using RESTData;
using Telreria;

namespace CentralHostServer;

public class Seed
{
    public List<Company> Companies { get; set; } = new();

    /// <summary>
    /// Reads the seed and readies it: vaults get a key pair when they have none, and vault
    /// credentials seeded in plaintext are encrypted to their vault's key.
    /// </summary>
    public static Seed Load(string path)
    {
        Seed seed = JSON.Deserialize<Seed>(File.ReadAllText(path)) ?? new Seed();
        foreach (StoredVault vault in seed.Companies.SelectMany(c => c.Vaults))
        {
            vault.PrivateKey = vault.PrivateKey == "" ? NewKey().PrivateKey : vault.PrivateKey;
            var key = new RSA { PublicKey = new RSA { PrivateKey = vault.PrivateKey }.PublicKeyFromPrivateKey() };
            foreach (VaultCredential vc in vault.Credentials)
            {
                vc.VaultId = vault.VaultId;
                vc.VaultName = vault.Name;
                vc.VaultPasswordId = vc.VaultPasswordId == 0 ? seed.NextId() : vc.VaultPasswordId;
                vc.VaultPasswordGuid = vc.VaultPasswordGuid == Guid.Empty ? Guid.NewGuid() : vc.VaultPasswordGuid;
                vc.CreatedDateTime = vc.CreatedDateTime == default ? DateTime.UtcNow : vc.CreatedDateTime;
                vc.EncryptedUserName = key.EncryptS(vc.UserName);
                vc.EncryptedPassword = key.EncryptS(vc.Password);
                vc.EncryptedSecondFactor = key.EncryptS(vc.SecondFactor);
                vc.UserName = vc.Password = vc.SecondFactor = "";
            }
        }
        foreach (ManagedAccount a in seed.Companies.SelectMany(c => c.Accounts))
        {
            a.CreatedDateTime = a.CreatedDateTime == default ? DateTime.UtcNow : a.CreatedDateTime;
        }
        foreach (ShareRequest r in seed.Companies.SelectMany(c => c.ShareRequests))
        {
            r.VaultShareRequestId = r.VaultShareRequestId == 0 ? seed.NextId() : r.VaultShareRequestId;
            r.ShareRequestDateTime = r.ShareRequestDateTime == default ? DateTime.UtcNow : r.ShareRequestDateTime;
        }
        return seed;
    }

    private int lastId = 1000;
    public int NextId() => ++lastId;

    /// <summary>
    /// The server's key for one-time shares: clients encrypt what they share to it.
    /// </summary>
    public RSA OneTimeShareKey { get; } = NewKey();

    private static RSA NewKey()
    {
        var rsa = new RSA();
        rsa.CreateKey(2048);
        return rsa;
    }

    /// <summary>
    /// A copy of an object as another type that has the same property names.
    /// </summary>
    public static T Copy<T>(object o) => JSON.Deserialize<T>(JSON.Serialize(o))!;

    public static bool Same(string? a, string? b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}

public class Company
{
    public string ClientGuid { get; set; } = "";
    /// <summary>
    /// Seconds before a requested JIT change or forced password rotation is carried out.
    /// </summary>
    public int ChangeSeconds { get; set; } = 2;
    public Dictionary<string, string> Options { get; set; } = new();
    /// <summary>
    /// Branding images by the option value that names them ("p.banner.hash.ext"), base64.
    /// </summary>
    public Dictionary<string, string> Images { get; set; } = new();
    public List<string> AccountFolders { get; set; } = new();
    public List<string> VaultFolders { get; set; } = new();
    public List<ManagedAccount> Accounts { get; set; } = new();
    public List<StoredVault> Vaults { get; set; } = new();
    public List<ShareRequest> ShareRequests { get; set; } = new();
    /// <summary>
    /// Names of the techs whose MFA reset is approved.
    /// </summary>
    public List<string> MFAResets { get; set; } = new();
    /// <summary>
    /// Names of the techs a manager has put in the "Allow Key Change" state: they may change
    /// their key without signing with the old one.
    /// </summary>
    public List<string> KeyChanges { get; set; } = new();

    public List<TechAccount> Techs { get; set; } = new();
    public List<MobileShareRequest> MobileShareRequests { get; set; } = new();
    public List<MobileShareResponse> MobileShareResponses { get; set; } = new();
    public List<OneTimeShare> OneTimeShares { get; set; } = new();
    public List<string> Usage { get; set; } = new();
    public List<Holding> Holdings { get; set; } = new();

    public TechAccount? Tech(string? name) => Techs.FirstOrDefault(t => Seed.Same(t.Name, name));
}

/// <summary>
/// A registered tech with the tech passwords it keeps here, as the client encrypted them.
/// </summary>
public class TechAccount : Tech
{
    public List<TechPassword> Passwords { get; set; } = new();
    public Dictionary<int, List<TechPasswordArchive>> History { get; set; } = new();
}

/// <summary>
/// A key change waiting for its challenge to be answered.
/// </summary>
public class Holding
{
    public int Id { get; set; }
    public string TechName { get; set; } = "";
    public Tech NewInfo { get; set; } = new();
    public string Challenge { get; set; } = "";
}

/// <summary>
/// A managed account with its credentials in plaintext; each tech gets them encrypted to its key.
/// </summary>
public class ManagedAccount : AccountInfo
{
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";
    public string SecondFactor { get; set; } = "";
    public List<ArchivedAccount> History { get; set; } = new();
    public List<string> HiddenFor { get; set; } = new();
    /// <summary>
    /// Second factors techs set themselves, encrypted by the tech, by tech name.
    /// </summary>
    public Dictionary<string, string> TechSecondFactors { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public DateTime ChangeAt { get; set; }

    /// <summary>
    /// Carries out a requested change once its time has come.
    /// </summary>
    public void Settle()
    {
        if (DateTime.UtcNow < ChangeAt) return;
        if (Status == Consts.AccountStatus.jit_enabling) Status = Consts.AccountStatus.jit_enable;
        if (Status == Consts.AccountStatus.jit_disabling) Status = Consts.AccountStatus.jit_disable;
        if (ForcePasswordRotationRequest)
        {
            ArchivedAccount old = Seed.Copy<ArchivedAccount>(this);
            old.ArchivedDateTime = DateTime.UtcNow;
            History.Add(old);
            Password = PasswordGenerator.SuggestRandomPassword(16);
            CreatedDateTime = DateTime.UtcNow;
            ForcePasswordRotationRequest = false;
        }
    }

    public AccountInfo For(TechAccount tech)
    {
        var key = new RSA { PublicKey = tech.PublicKey };
        AccountInfo ai = Seed.Copy<AccountInfo>(this);
        ai.IsHidden = HiddenFor.Any(n => Seed.Same(n, tech.Name));
        ai.EncryptedUserName = key.EncryptS(UserName);
        ai.EncryptedPassword = key.EncryptS(Password);
        ai.EncryptedSecondFactor = TechSecondFactors.TryGetValue(tech.Name, out string? own) ? own : key.EncryptS(SecondFactor);
        return ai;
    }
}

public class ArchivedAccount : ArchiveAccountInfo
{
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";
    public string SecondFactor { get; set; } = "";

    public ArchiveAccountInfo For(TechAccount tech)
    {
        var key = new RSA { PublicKey = tech.PublicKey };
        ArchiveAccountInfo a = Seed.Copy<ArchiveAccountInfo>(this);
        a.EncryptedUserName = key.EncryptS(UserName);
        a.EncryptedPassword = key.EncryptS(Password);
        a.EncryptedSecondFactor = key.EncryptS(SecondFactor);
        return a;
    }
}

/// <summary>
/// A vault with its key pair; members named in the seed get its private key encrypted to their
/// own key, others get the copy a member sent them.
/// </summary>
public class StoredVault : Vault
{
    public string PrivateKey { get; set; } = "";
    public List<string> Members { get; set; } = new();
    public Dictionary<string, string> SentKeys { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<VaultCredential> Credentials { get; set; } = new();

    public bool Opens(TechAccount tech) => Members.Any(n => Seed.Same(n, tech.Name)) || SentKeys.ContainsKey(tech.Name);

    public string? KeyFor(TechAccount tech)
    {
        if (Members.Any(n => Seed.Same(n, tech.Name))) return new RSA { PublicKey = tech.PublicKey }.EncryptS(PrivateKey);
        return SentKeys.TryGetValue(tech.Name, out string? sent) ? sent : null;
    }

    public Vault For(TechAccount tech)
    {
        Vault v = Seed.Copy<Vault>(this);
        v.EncryptedPrivateKey = KeyFor(tech);
        return v;
    }
}

/// <summary>
/// A vault credential as clients send it, encrypted to the vault key. A seed gives it in
/// plaintext, which Seed.Load encrypts and clears.
/// </summary>
public class VaultCredential : VaultPassword
{
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";
    public string SecondFactor { get; set; } = "";
    public List<VaultPasswordArchive> History { get; set; } = new();
}

/// <summary>
/// A tech's request, made through the organisation, for the key of a vault.
/// </summary>
public class ShareRequest : VaultShareRequest
{
    public int VaultId { get; set; }
    public string TechName { get; set; } = "";
}
