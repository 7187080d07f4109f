// Stands in for the central host server, which is not in this repository: the REST server that
// the clients' CentralHost class talks to. It answers the endpoints that class calls, from an
// in-memory store started from a seed file (see Data.cs).
using System.Globalization;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Newtonsoft.Json;
using RESTData;
using Telreria;

namespace CentralHostServer;

public static class Server
{
    /// <summary>
    /// The format of the Time header of time-signed requests.
    /// </summary>
    public const string TimeFormat = "yyyy - MM - dd HH:mm:ss";

    /// <summary>
    /// Arguments: --urls http://127.0.0.1:PORT and --seed PATH (default: seed.json beside the program).
    /// </summary>
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>
    /// Starts the server in this process on 127.0.0.1 with a free port; Address tells which.
    /// </summary>
    public static WebApplication Start(string seedPath)
    {
        WebApplication app = Build(new[] { "--urls", "http://127.0.0.1:0", "--seed", seedPath });
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    }

    public static string Address(WebApplication app) =>
        app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();

    public static WebApplication Build(string[] args)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
        builder.Logging.AddFilter("Microsoft", LogLevel.Warning).AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
        WebApplication app = builder.Build();
        Seed seed = Seed.Load(app.Configuration["seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
        new Routes(app, seed).Map();
        return app;
    }

    /// <summary>
    /// Time-signed: the signature is over Time + " *** " + the path in lower case, and the time
    /// is within five minutes of the clock /management/time reads. Body-signed: over the body.
    /// The Signature header may come twice; one value that verifies is enough.
    /// </summary>
    public static bool Verified(HttpRequest request, string body, string publicKey)
    {
        string signed = body;
        if (body == "")
        {
            string time = request.Headers["Time"].ToString();
            if (!DateTime.TryParseExact(time, TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime at)
                || Math.Abs((at - DateTime.UtcNow).TotalMinutes) > 5)
            {
                return false;
            }
            signed = time + " *** " + request.Path.Value!.ToLower();
        }
        var key = new RSA { PublicKey = publicKey };
        return request.Headers["Signature"].SelectMany(s => (s ?? "").Split(',')).Any(s => key.Verify(signed, s.Trim()));
    }
}

/// <summary>
/// One request as a handler sees it: the company named by the ClientGuid header, the tech whose
/// registered key is in the TechPublicKey header, and the body text.
/// </summary>
public record Call(HttpContext Http, Company Company, TechAccount? Tech, string Body)
{
    public TechAccount Me => Tech!;
    public int Int(string name) => int.Parse(Str(name));
    public string Str(string name) => (string)Http.Request.RouteValues[name]!;
    public T Read<T>() where T : new() => JSON.TryDeserialize(Body, new T());
}

public class Routes(WebApplication app, Seed seed)
{
    private static SimpleReturn Ok(string? data = null) => new() { Success = true, Data = data };
    private static SimpleReturn Fail(string message) => new() { Success = false, Message = message };

    /// <summary>
    /// Answers with the handler's object as JSON, or its IResult. An unknown company gets 404; a
    /// signed call from an unknown key or with a signature that does not verify gets 401.
    /// </summary>
    private void Map(string method, string pattern, Func<Call, object?> handler, bool signed = true)
    {
        app.MapMethods(pattern, new[] { method }, async (HttpContext http) =>
        {
            string body = await new StreamReader(http.Request.Body).ReadToEndAsync();
            lock (seed)
            {
                Company? company = seed.Companies.FirstOrDefault(c => Seed.Same(c.ClientGuid, http.Request.Headers["ClientGuid"].ToString()));
                if (company == null) return Results.NotFound();
                TechAccount? tech = company.Techs.FirstOrDefault(t => t.PublicKey == http.Request.Headers["TechPublicKey"].ToString());
                if (signed && (tech == null || !Server.Verified(http.Request, body, tech.PublicKey))) return Results.Unauthorized();
                object? result = handler(new Call(http, company, tech, body));
                return result as IResult ?? Results.Text(JSON.Serialize(result), "application/json");
            }
        });
    }

    private static ManagedAccount? Account(Call c, int id)
    {
        ManagedAccount? a = c.Company.Accounts.FirstOrDefault(x => x.DomainId == id);
        a?.Settle();
        return a;
    }

    private static StoredVault? VaultOf(Company co, int id) => co.Vaults.FirstOrDefault(v => v.VaultId == id);

    private static List<AccountLeaf> Leafs(IEnumerable<string> paths) =>
        paths.Where(p => p != "").Distinct().Select(p => new AccountLeaf { Path = p }).ToList();

    private static IEnumerable<string> AccountPaths(Company co) => co.AccountFolders.Concat(co.Accounts.Select(a => a.AccountLeaf));

    private static IEnumerable<string> VaultPaths(Company co) =>
        co.VaultFolders.Concat(co.Vaults.SelectMany(v => v.Credentials).Select(vc => vc.AccountLeaf));

    public void Map()
    {
        app.MapGet("/management/time", () => Results.Text(DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss")));

        // Techs: registration, and a key change proved by a challenge encrypted to the new key.
        Map("PUT", "/tech/info", c =>
        {
            Tech t = c.Read<Tech>();
            // The same name with its own key comes from keys imported on a second computer.
            if (c.Company.Tech(t.Name) is TechAccount taken) return taken.PublicKey == t.PublicKey ? Ok() : Fail("name already in use");
            c.Company.Techs.Add(Seed.Copy<TechAccount>(t));
            return Ok();
        }, signed: false);
        Map("PUT", "/tech/info2/holding", c =>
        {
            Tech t = c.Read<Tech>();
            TechAccount? tech = c.Tech ?? c.Company.Tech(t.Name);
            if (tech == null) return Fail("unknown tech");
            // The answer proves only that the caller holds the key in the body: a new key needs
            // a manager's "Allow Key Change".
            if (tech.PublicKey != t.PublicKey && !c.Company.KeyChanges.Any(n => Seed.Same(n, tech.Name))) return Fail("key change not allowed");
            if (c.Company.Tech(t.Name) is TechAccount other && other != tech) return Fail("name already in use");
            var h = new Holding { Id = seed.NextId(), TechName = tech.Name, NewInfo = t, Challenge = PasswordGenerator.SuggestRandomPassword(32) };
            c.Company.Holdings.Add(h);
            return new TechKeyHolding { TechKeyHoldingId = h.Id, EncryptedTechChallenge = new RSA { PublicKey = t.PublicKey }.EncryptS(h.Challenge) };
        }, signed: false);
        Map("PUT", "/tech/info2", c =>
        {
            TechKeyAnswer answer = c.Read<TechKeyAnswer>();
            Holding? h = c.Company.Holdings.FirstOrDefault(x => x.Id == answer.TechKeyHoldingId);
            TechAccount? tech = c.Company.Tech(h?.TechName);
            if (h == null || tech == null) return Fail("no key change waiting");
            c.Company.Holdings.Remove(h);
            if (h.Challenge != answer.TechChallenge) return Fail("challenge not answered");
            JsonConvert.PopulateObject(JSON.Serialize(h.NewInfo), tech);
            c.Company.KeyChanges.RemoveAll(n => Seed.Same(n, tech.Name));
            return Ok();
        }, signed: false);
        Map("GET", "/tech/mfareset", c => Ok(c.Company.MFAResets.Any(n => Seed.Same(n, c.Me.Name)) ? "true" : "false"));
        Map("GET", "/tech/mfaset", c =>
        {
            c.Company.MFAResets.RemoveAll(n => Seed.Same(n, c.Me.Name));
            return Ok();
        });

        // Company options, branding images and folders.
        Map("GET", "/tech/options/all", c =>
        {
            var all = new Dictionary<string, string>(c.Company.Options);
            foreach (string name in Telreria.TechClient.Options.OptionNames) all.TryAdd(name, "");
            return all;
        }, signed: false);
        Map("GET", "/tech/image/{name}", c => c.Company.Images.TryGetValue(c.Str("name"), out string? image)
            ? Results.Bytes(Convert.FromBase64String(image), "application/octet-stream") : Results.NotFound(), signed: false);
        Map("GET", "/tech/leafs", c => Leafs(AccountPaths(c.Company).Concat(VaultPaths(c.Company))));
        Map("GET", "/tech/leafs/accounts", c => Leafs(AccountPaths(c.Company)));
        Map("GET", "/tech/leafs/vaults", c => Leafs(VaultPaths(c.Company)));

        // Usage of a credential, recorded.
        foreach (string kind in new[] { "account", "techpassword", "vault" })
        {
            Map("PUT", $"/tech/{kind}/{{id:int}}/used/{{how}}", c =>
            {
                string use = $"{DateTime.UtcNow:u} {c.Me.Name} {kind} {c.Int("id")} {c.Str("how")}";
                c.Company.Usage.Add(use);
                app.Logger.LogInformation("Used: {use}", use);
                return Ok();
            });
        }

        // Managed accounts, encrypted to the calling tech's key.
        Map("GET", "/tech/account_info/list", c => c.Company.Accounts.Select(a => { a.Settle(); return a.For(c.Me); }).ToList());
        Map("GET", "/tech/account_info/{id:int}", c =>
            Account(c, c.Int("id")) is ManagedAccount a ? new List<AccountInfo> { a.For(c.Me) } : new List<AccountInfo>());
        Map("GET", "/tech/account_info/history/{id:int}", c =>
            (Account(c, c.Int("id"))?.History ?? new()).Select(h => h.For(c.Me)).ToList());
        Map("GET", "/tech/account_info/history/{id:int}/{start:int}/{end:int}", c =>
            (Account(c, c.Int("id"))?.History ?? new())
            .Where(h => h.ArchivedDateTime >= DateTime.UtcNow.AddDays(-c.Int("start")) && h.ArchivedDateTime <= DateTime.UtcNow.AddDays(-c.Int("end")))
            .Select(h => h.For(c.Me)).ToList());
        Map("PUT", "/tech/account_info/secondfactor", c =>
        {
            AccountInfo ai = c.Read<AccountInfo>();
            ManagedAccount? a = Account(c, ai.DomainId);
            if (a == null) return Fail("no such account");
            a.TechSecondFactors[c.Me.Name] = ai.EncryptedSecondFactor;
            return Ok();
        });
        Map("PUT", "/tech/account/jitrequest/{id:int}", c =>
        {
            ManagedAccount? a = Account(c, c.Int("id"));
            if (a == null || a.AgentType != Consts.AgentType.JIT) return Fail("not a JIT account");
            a.Status = c.Read<AccountInfo>().Status == Consts.AccountStatus.jit_enable ? Consts.AccountStatus.jit_enabling : Consts.AccountStatus.jit_disabling;
            a.ChangeAt = DateTime.UtcNow.AddSeconds(c.Company.ChangeSeconds);
            return Ok();
        });
        Map("PUT", "/tech/account/{id:int}/ishidden", c =>
        {
            ManagedAccount? a = Account(c, c.Int("id"));
            if (a == null) return Fail("no such account");
            a.HiddenFor.RemoveAll(n => Seed.Same(n, c.Me.Name));
            if (c.Read<SignedRandomData>().int_data == 1) a.HiddenFor.Add(c.Me.Name);
            return Ok();
        });
        Map("GET", "/tech/forcepasswordrotation/{id:int}", c =>
        {
            ManagedAccount? a = Account(c, c.Int("id"));
            if (a == null || !a.CanForcePasswordRotationRequest) return Fail("password rotation cannot be forced for this account");
            a.ForcePasswordRotationRequest = true;
            a.ChangeAt = DateTime.UtcNow.AddSeconds(c.Company.ChangeSeconds);
            return Ok();
        });

        // Tech passwords, kept as the client encrypted them; a change archives the previous one.
        Map("GET", "/tech/techpassword", c => c.Me.Passwords);
        Map("GET", "/tech/techpassword/history/{id:int}", c => c.Me.History.GetValueOrDefault(c.Int("id")) ?? new());
        Map("PUT", "/tech/techpassword/{id:int}", c =>
        {
            TechPassword tp = c.Read<TechPassword>();
            TechPassword? old = c.Me.Passwords.FirstOrDefault(p => p.TechPasswordId == c.Int("id"));
            if (c.Int("id") != 0 && old == null) return Fail("no such tech password");
            if (old != null)
            {
                TechPasswordArchive archived = Seed.Copy<TechPasswordArchive>(old);
                archived.ArchivedDateTime = DateTime.UtcNow;
                if (!c.Me.History.TryGetValue(old.TechPasswordId, out var history)) c.Me.History[old.TechPasswordId] = history = new();
                history.Add(archived);
                c.Me.Passwords.Remove(old);
                tp.TechPasswordGuid = old.TechPasswordGuid;
            }
            tp.TechPasswordId = old?.TechPasswordId ?? seed.NextId();
            tp.TechPasswordGuid = tp.TechPasswordGuid == Guid.Empty ? Guid.NewGuid() : tp.TechPasswordGuid;
            tp.CreatedDateTime = DateTime.UtcNow;
            c.Me.Passwords.Add(tp);
            return Ok(tp.TechPasswordId.ToString());
        });
        Map("PUT", "/tech/techpassword/delete/{id:int}", c =>
            c.Me.Passwords.RemoveAll(p => p.TechPasswordId == c.Int("id")) > 0 ? Ok() : Fail("no such tech password"));

        // Vaults: each tech gets the vault key encrypted to its own key when it may open the vault.
        Map("GET", "/tech/vault/listall", c => c.Company.Vaults.Select(v => v.For(c.Me)).ToList());
        Map("GET", "/tech/vault/allclientcredentials", c =>
            c.Company.Vaults.SelectMany(v => v.Credentials).Select(Seed.Copy<VaultPassword>).ToList());
        Map("GET", "/tech/vaultpassword/history/{id:int}", c =>
            c.Company.Vaults.SelectMany(v => v.Credentials).FirstOrDefault(vc => vc.VaultPasswordId == c.Int("id"))?.History ?? new());
        Map("PUT", "/tech/vault/{vaultId:int}/{id:int}", c =>
        {
            StoredVault? v = VaultOf(c.Company, c.Int("vaultId"));
            if (v == null || !v.Opens(c.Me)) return Fail("vault not shared with this tech");
            VaultCredential? old = v.Credentials.FirstOrDefault(x => x.VaultPasswordId == c.Int("id"));
            if (c.Int("id") != 0 && old == null) return Fail("no such vault credential");
            VaultCredential vc = Seed.Copy<VaultCredential>(c.Read<VaultPassword>());
            if (old != null)
            {
                VaultPasswordArchive archived = Seed.Copy<VaultPasswordArchive>(old);
                archived.ArchivedDateTime = DateTime.UtcNow;
                vc.History = old.History;
                vc.History.Add(archived);
                vc.VaultPasswordGuid = old.VaultPasswordGuid;
                v.Credentials.Remove(old);
            }
            vc.VaultPasswordId = old?.VaultPasswordId ?? seed.NextId();
            vc.VaultPasswordGuid = vc.VaultPasswordGuid == Guid.Empty ? Guid.NewGuid() : vc.VaultPasswordGuid;
            vc.VaultId = v.VaultId;
            vc.VaultName = v.Name;
            vc.CreatedDateTime = DateTime.UtcNow;
            v.Credentials.Add(vc);
            return Ok(vc.VaultPasswordId.ToString());
        });

        // Vault share requests: a tech who opens the vault sends its key to the requester, or denies.
        Map("GET", "/tech/vault/sharerequestmessages", c => c.Company.ShareRequests
            .Select(r => (r, v: VaultOf(c.Company, r.VaultId), t: c.Company.Tech(r.TechName)))
            .Where(x => x.v != null && x.t != null && x.v.Opens(c.Me))
            .Select(x => new VaultShareRequestMessage
            {
                Request = Seed.Copy<VaultShareRequest>(x.r),
                Vault = Seed.Copy<Vault>(x.v!),
                Tech = Seed.Copy<Tech>(x.t!),
                Credentials = x.v!.Credentials.Select(Seed.Copy<VaultPassword>).ToList()
            }).ToList());
        Map("PUT", "/tech/vault/{vaultId:int}/tech", c =>
        {
            VaultShareKey key = c.Read<VaultShareKey>();
            StoredVault? v = VaultOf(c.Company, c.Int("vaultId"));
            TechAccount? to = c.Company.Techs.FirstOrDefault(t => t.PublicKey == key.TechPublicKey);
            if (v == null || to == null || !v.Opens(c.Me)) return Fail("the vault key cannot be sent to that tech");
            v.SentKeys[to.Name] = key.EncryptedVaultKey;
            c.Company.ShareRequests.RemoveAll(r => r.VaultId == v.VaultId && Seed.Same(r.TechName, to.Name));
            return Ok();
        });
        Map("DELETE", "/tech/vault/sharerequest/{id:int}", c =>
        {
            ShareRequest? r = c.Company.ShareRequests.FirstOrDefault(x => x.VaultShareRequestId == c.Int("id"));
            if (r == null || VaultOf(c.Company, r.VaultId)?.Opens(c.Me) != true) return Fail("no such share request");
            c.Company.ShareRequests.Remove(r);
            return Ok();
        });

        // Mobile pairing: the desktop leaves the keys under a name, the phone fetches them once.
        Map("PUT", "/tech/mobilesharerequest", c =>
        {
            c.Company.MobileShareRequests.Add(c.Read<MobileShareRequest>());
            return Ok();
        }, signed: false);
        Map("GET", "/tech/mobilesharerequest", c =>
        {
            MobileShareRequest? r = c.Company.MobileShareRequests.LastOrDefault();
            if (r != null) c.Company.MobileShareRequests.Remove(r);
            return r ?? new MobileShareRequest();
        });
        Map("PUT", "/tech/mobileshareresponse", c =>
        {
            MobileShareResponse r = c.Read<MobileShareResponse>();
            c.Company.MobileShareResponses.RemoveAll(x => x.Name == r.Name);
            c.Company.MobileShareResponses.Add(r);
            return Ok();
        });
        Map("GET", "/tech/mobileshareresponse", c =>
        {
            MobileShareResponse? r = c.Company.MobileShareResponses.FirstOrDefault(x => x.Name == c.Http.Request.Headers["MSRName"].ToString());
            if (r == null) return Results.NotFound();
            c.Company.MobileShareResponses.Remove(r);
            return r;
        }, signed: false);

        // One-time shares: encrypted to the server's key, which must read them to pass them on.
        Map("GET", "/tech/onetimesharekey", c => Results.Text(seed.OneTimeShareKey.PublicKey), signed: false);
        Map("PUT", "/tech/onetimeshare", c =>
        {
            OneTimeShare share = c.Read<OneTimeShare>();
            try
            {
                foreach (string enc in new[] { share.LocalEncryptedUserName, share.LocalEncryptedPassword, share.LocalEncryptedSecondFactor })
                {
                    seed.OneTimeShareKey.DecryptS(enc);
                }
            }
            catch (Exception)
            {
                return Fail("the shared credential cannot be read");
            }
            c.Company.OneTimeShares.Add(share);
            return Ok();
        });
    }
}
