/*
 * CentralHost is a client for the tech API, and its nested Tech and Vault classes turn each
 * operation into an endpoint path and a default reply, then hand them to the host's Get, Put,
 * Delete and Post helpers. Each signed helper follows the same order: clear the recorded
 * exception, sign, send, remove the signature, throw any exception the call recorded, and then
 * deserialize the reply, falling back to the given default. The signature, the time and the
 * ClientGuid, TechPublicKey and MSRName values are kept in the shared nvc collection, so a call
 * that sets one leaves it in place for later calls until it is removed. Host time is fetched once
 * and then moved forward with the local clock. Vault refreshes also rebuild a vault key ring by
 * decrypting each shared vault's private key with the tech's keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading.Tasks;
using RESTData;
using Telreria.Unencrypted;

namespace Telreria.TechClient;

/// <summary>
/// Interface to the Techclient API
/// </summary>
public class CentralHost : RESTClient
{
  public Tech tech;
  public Vault vault;

  /// <summary>
  /// Stored in nvc rather than in a field; the setter removes the old entry before adding, so only
  /// one ClientGuid value is held, and the getter returns an empty string when none is set.
  /// </summary>
  public string ClientGuid
  {
    get
    {
      return nvc.Get("ClientGuid") ?? "";
    }
    set
    {
      nvc.Remove("ClientGuid");
      nvc.Add("ClientGuid", value);
    }
  }

  /// <summary>
  /// Kept in nvc like ClientGuid. Several wrappers below overwrite it before a signed call, so it
  /// always holds the key of the tech making the last such call.
  /// </summary>
  public string TechPublicKey
  {
    get
    {
      return nvc.Get("TechPublicKey") ?? "";
    }
    set
    {
      nvc.Remove("TechPublicKey");
      nvc.Add("TechPublicKey", value);
    }
  }

  /// <summary>
  /// CH_Time holds the host time read on the first GetTime call, and DS_Time holds the local time
  /// at that moment. MinValue in CH_Time means the host time has not been fetched yet.
  /// </summary>
  private DateTime CH_Time = DateTime.MinValue;
  private DateTime DS_Time = DateTime.MinValue;


  /// <param name="clientGuid">The client guid that is passed in the request (header).</param>
  /// <param name="techPublicKey">The passed in public key is used as the authentication mechanism when using the Tech API functions found in this
  ///  constructor.</param>
  /// <see cref="RESTClient"/>
  public CentralHost(string clientGuid, string techPublicKey = "", Action<string, BasicLogger.LogLevels>? loggingFunction = null) : base(true)
  {
    if (loggingFunction != null)
    {
      LoggingFunction = loggingFunction;
    }
    // The host address is chosen from the client guid before Setup, so every later relative path
    // is sent to that host.
    string hostname = GetHostAddress(clientGuid, "");
    Setup(hostname, 10d);
    // The guid is upper-cased once here. Setting ClientGuid later, as PutMobileShareRequest does,
    // stores the value unchanged.
    ClientGuid = clientGuid.ToUpper();
    TechPublicKey = techPublicKey;
    nvc.Add("TechClientVersion", Consts.Version);
    // Tech and Vault hold this instance and send all of their requests through its helpers, so
    // they share its nvc headers and its time cache.
    tech = new Tech(this);
    vault = new Vault(this);
  }

  public class Vault
  {
    private CentralHost centralHost;

    public Vault(CentralHost centralHostIn)
    {
      centralHost = centralHostIn;
    }

    /// <summary>
    /// Gives another tech access to a vault. The vault's private key is encrypted under the
    /// receiving tech's public key, and the request is signed with the sending tech's keys. Because
    /// the body object is serialized and not empty, PutAuthed signs the JSON body itself.
    /// </summary>
    public SimpleReturn SendVaultPrivateKey(int VaultId, string forTechPublicKey, RSA vaultKey, RSA techKey)
    {
      RSA techPublicKey = new RSA { PublicKey = forTechPublicKey };
      return centralHost.PutAuthedObject(new SimpleRSAWrapper(techKey),
        $"/tech/vault/{VaultId}/tech",
        new VaultShareKey()
        {
          VaultId = VaultId,
          TechPublicKey = forTechPublicKey,
          EncryptedVaultKey = techPublicKey.EncryptS(vaultKey.PrivateKey)
        },
        new SimpleDefault("Request failed; default return."));
    }

    public SimpleReturn DenyVaultShareRequest(int VaultShareRequestId, SimpleRSAWrapper keys)
    {
      return centralHost.DeleteAuthedObject(keys, $"/tech/vault/sharerequest/{VaultShareRequestId}",
        new SimpleDefault("Request failed; default return."));
    }

    public List<VaultPassword> GetAllClientCredentials(SimpleRSAWrapper keys)
    {
      return (centralHost.GetAuthedObject(keys, "/tech/vault/allclientcredentials", new List<VaultPassword>()));
    }

    public async Task<List<VaultPassword>> GetAllClientCredentialsAsync(SimpleRSAWrapper keys)
    {
      return (await centralHost.AsyncGetAuthedObject(keys, "/tech/vault/allclientcredentials",
        new List<VaultPassword>()));
    }

    /// <summary>
    /// Passes already-serialized JSON, which selects the string overload of PutAuthedObject; the
    /// body is signed as is.
    /// </summary>
    public SimpleReturn UpdateCredential(VaultPassword newVaultPassword, int VaultId, SimpleRSAWrapper techKey)
    {
      SimpleReturn result = centralHost.PutAuthedObject(techKey, $"/tech/vault/{VaultId}/{newVaultPassword.VaultPasswordId}",
        JSON.Serialize(newVaultPassword),
        new SimpleDefault("Request failed; default return."));
      return result;
    }

    public List<RESTData.Vault> GetVaultListAll(SimpleRSAWrapper keys)
    {
      List<RESTData.Vault> result = centralHost.GetAuthedObject(keys, "/tech/vault/listall", new List<RESTData.Vault>());
      return result;
    }

    public async Task<List<RESTData.Vault>> GetVaultListAllAsync(SimpleRSAWrapper keys)
    {
      List<RESTData.Vault> result = await centralHost.AsyncGetAuthedObject(keys, "/tech/vault/listall", new List<RESTData.Vault>());
      return result;
    }

    public List<VaultShareRequestMessage> GetShareRequestMessages(SimpleRSAWrapper keys)
    {
      return (centralHost.GetAuthedObject(keys, "/tech/vault/sharerequestmessages",
        new List<VaultShareRequestMessage>()));
    }
  }

  /// <summary>
  /// The format puts spaces around the hyphens. The same string is both signed and sent as Time, so
  /// changing the format changes the signed text.
  /// </summary>
  public string GetTimeStr()
  {
    return GetTime().ToString("yyyy - MM - dd HH:mm:ss");
  }

  /// <summary>
  /// The first call asks /management/time and caches it; later calls make no request. Example: the
  /// host reports 10:00:00 while the local clock reads 09:58:00; five minutes later the local clock
  /// reads 10:03:00, diff is five minutes, and 10:05:00 is returned. The cache is never refreshed,
  /// so later drift of the local clock carries into every signed time.
  /// </summary>
  public DateTime GetTime()
  {
    if (CH_Time == DateTime.MinValue)
    {
      string ctime = Get("/management/time");
      CH_Time = DateTime.Parse(ctime);
      DS_Time = DateTime.Now;
      return CH_Time;
    }

    TimeSpan diff = DateTime.Now - DS_Time;

    return CH_Time + diff;
  }

  /// <summary>
  /// Used when a request has no body. The signed text is the time, then " *** ", then the endpoint
  /// in lower case, so "/tech/Leafs" and "/tech/leafs" produce the same signature. The same time
  /// string goes into Time so the two can be matched.
  /// </summary>
  public void SignTheTime(string endpoint, SimpleRSAWrapper keys)
  {
    string strTime = GetTimeStr();
    string signature = keys.Sign(strTime + " *** " + endpoint.ToLower());
    nvc.Remove("Signature");
    nvc.Add("Signature", signature);
    nvc.Remove("Time");
    nvc.Add("Time", strTime);
  }

  /// <summary>
  /// The signature covers only the body text and no Time entry is set. It is attached both to the
  /// content headers, when content is given, and to nvc.
  /// </summary>
  public void SignData(string data, SimpleRSAWrapper keys, HttpContent? content)
  {
    // The result is discarded. Its only effect is that, on first use, it fetches and caches the
    // host time.
    GetTimeStr();
    string signature = keys.Sign(data);
    if (content != null)
    {
      content.Headers.Add("Signature", signature);
    }

    nvc.Remove("Signature");
    nvc.Add("Signature", signature);
  }

  /// <summary>
  /// Every signed helper calls this after sending, so a signature left in nvc is not carried into
  /// the next call.
  /// </summary>
  public void RemoveSignature()
  {
    nvc.Remove("Signature");
    nvc.Remove("Time");
  }

  /// <summary>
  /// Sets TechPublicKey before the signed request and clears the recorded exception, then throws if
  /// the call recorded one. The same wrapper pattern is used by the methods that follow.
  /// </summary>
  public List<AccountInfo> GetManagedAccountInfoList(string techPublicKey, SimpleRSAWrapper keys)
  {
    TechPublicKey = techPublicKey;
    ClearLastException();
    List<AccountInfo> result = tech.GetAccountInfoList(keys);
    ThrowIfLastException();
    return result;
  }

  public List<TechPassword> GetTechPasswordList(string techPublicKey, SimpleRSAWrapper keys)
  {
    TechPublicKey = techPublicKey;
    ClearLastException();
    List<TechPassword> result = tech.GetTechPasswordList(keys);
    ThrowIfLastException();
    return result;
  }

  /// <summary>
  /// The vault list is fetched with the tech's own keys. Each vault is marked with whether its
  /// private key can be decrypted by those keys, and the vault key ring is then rebuilt from the
  /// same list.
  /// </summary>
  public List<VaultData> RefreshVaults(KeysAES techKeys,  KeysAES vaultKeys)
  {
    TechPublicKey = techKeys.PublicKey;
    ClearLastException();
    List<RESTData.Vault> vaultList = vault.GetVaultListAll(techKeys.RSAWrapper);
    ThrowIfLastException();
    List<VaultData> vaults = vaultList.Select
      ( v=> new VaultData(){Vault = v, IsKeyDecryptable = VaultData.TestDecryptable(techKeys, v.EncryptedPrivateKey) }  ).ToList();
    RefreshVaultKeysFromData(vaults, techKeys, vaultKeys);
    return vaults;
  }

  /// <summary>
  /// Rebuilds the vault key ring from vaults already listed, such as the cached ones, without
  /// asking the server.
  /// </summary>
  public void RefreshVaultKeysFromData(List<VaultData> vaults, KeysAES techKeys, KeysAES vaultKeys)
  {
    // The ring is emptied first, so keys of vaults that are no longer listed or no longer shared
    // do not remain.
    vaultKeys.ClearKeyRing();

    foreach (VaultData v in vaults)
    {
      if (v.IsShared)
      {
        if (v.Vault != null)
        {
          try
          {
            
            // A null EncryptedPrivateKey is passed as an empty string. Any decryption failure goes
            // to the catch below, which logs it at Debug and moves on to the next vault, so one
            // bad key does not stop the others from loading.
            RSA vaultKey = new RSA() { PrivateKey = techKeys.DecryptS(v.Vault.EncryptedPrivateKey??"", "Tech", "") };
            vaultKey.PublicKey = vaultKey.PublicKeyFromPrivateKey();
            // Each key is added under the name Vault{id} with the vault id as its second value;
            // vault 7 is stored as "Vault7" and "7".
            vaultKeys.AddKey(vaultKey, $"Vault{v.Vault.VaultId}", $"{v.Vault.VaultId}");
            
          }
          catch (Exception ex)
          {
            LoggingFunction?.Invoke("Failed to decrypt and load vault key: '" + ex.Message + "'.", BasicLogger.LogLevels.Debug );
          }
        }
        else
        {
          LoggingFunction?.Invoke("Error: Vault shared but null? '" + JSON.Serialize(v) + "'", BasicLogger.LogLevels.Error );
        }
      }
    }
  }

  /// <summary>
  /// Works like RefreshVaults, but it tests and decrypts with the static
  /// UnencryptedAccount.MainKeys and fills UnencryptedAccount.VaultKeys instead of taking keys as
  /// parameters. It does not set TechPublicKey.
  /// </summary>
  public async Task<List<VaultData>> RefreshVaultsAsync(SimpleRSAWrapper keys)
  {
    ClearLastException();
    List<RESTData.Vault> vaultList = await vault.GetVaultListAllAsync(keys);
    ThrowIfLastException();
    List<VaultData> vaults = vaultList.Select
      (v => new VaultData() { Vault = v, IsKeyDecryptable = VaultData.TestDecryptable(UnencryptedAccount.MainKeys, v.EncryptedPrivateKey) }).ToList();

    UnencryptedAccount.VaultKeys.ClearKeyRing();
    
    foreach (VaultData v in vaults)
    {
      if (v.IsShared)
      {
        try
        {
          RSA vaultKey = new RSA() { PrivateKey = UnencryptedAccount.MainKeys.DecryptS(v.Vault.EncryptedPrivateKey, "Tech", "") };
          vaultKey.PublicKey = vaultKey.PublicKeyFromPrivateKey();
          UnencryptedAccount.VaultKeys.AddKey(vaultKey, $"Vault{v.Vault.VaultId}", $"{v.Vault.VaultId}");
        }
        catch (Exception ex)
        {
          LoggingFunction?.Invoke("Failed to decrypt and load vault key: '" + ex.Message + "'.", BasicLogger.LogLevels.Debug );
        }
      }
    }
    return vaults;
  }


  public List<VaultPassword> GetVaultPasswordList(KeysAES techKeys,  KeysAES vaultKeys)
  {
    TechPublicKey = techKeys.PublicKey;

    ClearLastException();
    List<VaultPassword> vaultCreds = vault.GetAllClientCredentials(techKeys.RSAWrapper);
    ThrowIfLastException();
    return vaultCreds;
  }

  public async Task<List<VaultPassword>> GetVaultPasswordListAsync(SimpleRSAWrapper keys)
  {
    TechPublicKey = UnencryptedAccount.MainKeys.PublicKey;
    ClearLastException();
    List<VaultPassword> vaultCreds = await vault.GetAllClientCredentialsAsync(keys);
    ThrowIfLastException();
    return vaultCreds;
  }

  /// <summary>
  /// The desktop's part of pairing a phone: the tech's keys, as UserData encrypted under a new
  /// random MobileShareKey, are left here under a new name. The phone scans the returned request
  /// key (one QR code) and fetches them by that name. Like the other signed calls it throws when
  /// the host can't be reached or refuses the signature; null when it answers without success.
  /// </summary>
  public MobileShareRequestKey? PutMobileShare(KeysAES keys)
  {
    // Name is a new GUID string that the phone later uses to fetch the response, and
    // MobileShareKey is a 32-character random password that is not sent in the response.
    var msrk = new MobileShareRequestKey { ClientGuid = Guid.Parse(keys.ClientGuid), Host = Consts.CentralHostAddress,
      Name = Guid.NewGuid().ToString(), MobileShareKey = PasswordGenerator.SuggestRandomPassword(32) };
    var ud = new UserData { ClientGuid = keys.ClientGuid, Host = msrk.Host, TechName = keys.TechName, FirstName = keys.FirstName,
      LastName = keys.LastName, Email = keys.Email, Phone = keys.Phone, PrivateKey = keys.PrivateKey, PublicKey = keys.PublicKey };
    var msr = new MobileShareResponse { Name = msrk.Name, UserData = CryptoEngineAES256.Encrypt(JSON.Serialize(ud), msrk.MobileShareKey) };
    return tech.PutMobileShareResponse(msr, keys.RSAWrapper).Success ? msrk : null;
  }

  /// <summary>
  /// Throws when the server can't be reached. Without force, a client already known to be
  /// on-line does not ask again.
  /// </summary>
  public void CheckConnection(bool force = false)
  {
    // connected comes from the base client. Once it is set, only force makes a request; the time
    // read here is not stored in the time cache.
    if (connected && !force)
    {
      return;
    }
    ClearLastException();
    Get("/management/time");
    ThrowIfLastException();
  }

  public byte[] GetBrandingImage(String path)
  {
    return GetBytes($"tech/image/{path}", compression: true);
  }

  /// <summary>
  /// Signs and sends like PutAuthed but goes through SendConnected with a chosen HTTP method.
  /// Unlike the other helpers it neither clears nor rethrows the recorded exception.
  /// </summary>
  public string Send(SimpleRSAWrapper keys, string address, string jsonContent, HttpMethod? method = null)
  {
    HttpContent? content = null;
    if (String.IsNullOrEmpty(jsonContent))
    {
      SignTheTime(address, keys);
    }
    else
    {
      content = new StringContent(jsonContent, Encoding.UTF8, "application/json");
      SignData(jsonContent, keys, content);
    }

    string ret = SendConnected(address, content, null,  method);
    RemoveSignature();
    return ret;
  }

  public T GetAuthedObject<T>(SimpleRSAWrapper keys, string address, T defaultValue)
  {
    return JSON.TryDeserialize(GetAuthed(keys, address), defaultValue);
  }

  /// <summary>
  /// The signature is removed before ThrowIfLastException, so it is cleared from nvc even when the
  /// call then throws.
  /// </summary>
  public string GetAuthed(SimpleRSAWrapper keys, string address)
  {
    ClearLastException();
    SignTheTime(address, keys);
    string ret = Get(address);
    RemoveSignature();
    ThrowIfLastException();
    return ret;
  }

  public T GetObjectUnsigned<T>(string address, T defaultValue)
  {
    return JSON.TryDeserialize(GetUnsigned(address), defaultValue);
  }

  /// <summary>
  /// Removes any leftover signature first, so an unsigned request does not carry one from an
  /// earlier call.
  /// </summary>
  public string GetUnsigned(string address)
  {
    ClearLastException();
    RemoveSignature();
    string ret = Get(address);
    ThrowIfLastException();
    return ret;
  }

  public async Task<T> AsyncGetAuthedObject<T>(SimpleRSAWrapper keys, string address, T defaultValue)
  {
    return JSON.TryDeserialize(await AsyncGetAuthed(keys, address), defaultValue);

  }

  /// <summary>
  /// Like GetAuthed, this clears the recorded exception first and throws one recorded by this call.
  /// </summary>
  public async Task<string> AsyncGetAuthed(SimpleRSAWrapper keys, string address)
  {
    ClearLastException();
    SignTheTime(address, keys);
    string ret = await AsyncGet(address);
    RemoveSignature();
    ThrowIfLastException();
    return ret;
  }

  public T DeleteAuthedObject<T>(SimpleRSAWrapper keys, string address, T defaultValue)
  {
    return JSON.TryDeserialize(DeleteAuthed(keys, address), defaultValue);
  }

  public string DeleteAuthed(SimpleRSAWrapper keys, string address)
  {
    ClearLastException();
    SignTheTime(address, keys);
    string ret = Delete(address);
    RemoveSignature();
    ThrowIfLastException();
    return ret;
  }

  /// <summary>
  /// The object is serialized first. A serialized object is not empty text, so the body is signed
  /// rather than the time.
  /// </summary>
  public T PutAuthedObject<T>(SimpleRSAWrapper keys, string address, object objContent, T defaultValue)
  {
    string json = JSON.Serialize(objContent);
    string response =  PutAuthed(keys, address, json);
    return JSON.TryDeserialize(response, defaultValue);
  }

  public T PutAuthedObject<T>(SimpleRSAWrapper keys, string address, string jsonContent, T defaultValue)
  {
    return JSON.TryDeserialize(PutAuthed(keys, address, jsonContent), defaultValue);
  }

  /// <summary>
  /// An empty or null body is signed as time plus endpoint and is sent with no content. Otherwise
  /// the JSON body is signed and sent as UTF-8 application/json.
  /// </summary>
  public string PutAuthed(SimpleRSAWrapper keys, string address, string jsonContent)
  {
    ClearLastException();
    HttpContent? content = null;
    if (String.IsNullOrEmpty(jsonContent))
    {
      SignTheTime(address, keys);
    }
    else
    {
      content = new StringContent(jsonContent, Encoding.UTF8, "application/json");
      SignData(jsonContent, keys, content);
    }

    string ret = Put(address, content);
    RemoveSignature();
    ThrowIfLastException();
    return ret;
  }

  public T PostAuthedObject<T>(SimpleRSAWrapper keys, string address, object objContent, T defaultValue)
  {
    string json = JSON.Serialize(objContent);
    string response =  PostAuthed(keys, address, json);
    return JSON.TryDeserialize(response, defaultValue);
  }

  public T PostAuthedObject<T>(SimpleRSAWrapper keys, string address, string jsonContent, T defaultValue)
  {
    return JSON.TryDeserialize(PostAuthed(keys, address, jsonContent), defaultValue);
  }

  /// <summary>
  /// Same sign, send, remove and throw order as PutAuthed, using POST.
  /// </summary>
  public string PostAuthed(SimpleRSAWrapper keys, string address, string jsonContent)
  {
    ClearLastException();
    HttpContent? content = null;
    if (String.IsNullOrEmpty(jsonContent))
    {
      SignTheTime(address, keys);
    }
    else
    {
      content = new StringContent(jsonContent, Encoding.UTF8, "application/json");
      SignData(jsonContent, keys, content);
    }

    string ret = Post(address, content);
    RemoveSignature();
    ThrowIfLastException();
    return ret;
  }


  public class Tech
  {
    private CentralHost centralHost;

    public Tech(CentralHost centralHostIn)
    {
      centralHost = centralHostIn;
    }

    /// <summary>
    /// The Tech methods only build paths and defaults. Signing and exception handling happen in the
    /// host helpers.
    /// </summary>
    public List<AccountInfo> GetAccountInfoList(SimpleRSAWrapper keys)
    {
      return centralHost.GetAuthedObject(keys, "/tech/account_info/list", new List<AccountInfo>());
    }

    public async Task<List<AccountInfo>> GetAccountInfoListAsync(SimpleRSAWrapper keys)
    {
      return await centralHost.AsyncGetAuthedObject(keys, "/tech/account_info/list", new List<AccountInfo>());
    }

    public List<AccountInfo> GetAccountInfo(int DomainId, SimpleRSAWrapper keys)
    {
      return (centralHost.GetAuthedObject(keys, String.Format("/tech/account_info/{0}", DomainId), new List<AccountInfo>()));
    }

    public async Task<List<AccountInfo>> GetAccountInfoAsync(int DomainId, SimpleRSAWrapper keys)
    {
      return (await centralHost.AsyncGetAuthedObject(keys, $"/tech/account_info/{DomainId}",
        new List<AccountInfo>()));
    }

    public SimpleReturn PostAccountUsageSigned(int DomainId, string how, SimpleRSAWrapper keys)
    {
      try
      {
        // Casting null to string? selects the string overload, so PutAuthed sees an empty body and
        // signs the time and endpoint. Any exception, including one rethrown by
        // ThrowIfLastException, is turned into a SimpleDefault carrying its message, so this
        // method returns instead of throwing.
        return centralHost.PutAuthedObject(keys, String.Format("/tech/account/{0}/used/{1}", DomainId, how), (string?)null,
          new SimpleDefault("PostAccountUsage request failed to get a response."));
      }
      catch (Exception ex)
      {
        return new SimpleDefault(ex.Message);
      }
    }

    public SimpleReturn PostTechPasswordUsageSigned(int TechPasswordId, string how,  SimpleRSAWrapper keys)
    {
      try
      {
        return centralHost.PutAuthedObject(keys, $"/tech/techpassword/{TechPasswordId}/used/{how}", (string?)null,
          new SimpleDefault("PostTechPasswordUsageSigned request failed to get a response."));
      }
      catch (Exception ex)
      {
        return new SimpleDefault(ex.Message);
      }
    }

    public SimpleReturn PostVaultPasswordUsageSigned(int VaultPasswordId, string how, SimpleRSAWrapper keys)
    {
      try
      {
        return centralHost.PutAuthedObject(keys, $"/tech/vault/{VaultPasswordId}/used/{how}", (string?)null,
          new SimpleDefault("PostVaultPasswordUsage request failed to get a response."));
      }
      catch (Exception ex)
      {
        return new SimpleDefault(ex.Message);
      }
    }

    public SimpleReturn PostAccountInfoSecondFactor(int DomainId, string EncryptedSecondFactor, SimpleRSAWrapper keys)
    {
      AccountInfo ai = new AccountInfo()
      {
        DomainId = DomainId,
        EncryptedSecondFactor = EncryptedSecondFactor,
        CreatedDateTime = DateTime.Now
      };

      // The AccountInfo object is serialized and its JSON body is signed. CreatedDateTime is set
      // from the local clock, not from the host time.
      SimpleReturn result = centralHost.PutAuthedObject(keys, "/tech/account_info/secondfactor", ai,
        new SimpleDefault("PostAccountInfoSecondFactor request failed to get a response."));

      return result;
    }

    public List<ArchiveAccountInfo> GetArchiveManagedPasswordInfoList(int DomainId, SimpleRSAWrapper keys)
    {
      return (centralHost.GetAuthedObject(keys, String.Format("/tech/account_info/history/{0}", DomainId), new List<ArchiveAccountInfo>()));
    }


    public List<TechPasswordArchive> GetArchiveTechPasswordInfoList(int TechPasswordId, SimpleRSAWrapper keys)
    {
      return (centralHost.GetAuthedObject(keys, $"/tech/techpassword/history/{TechPasswordId}", new List<TechPasswordArchive>()));
    }

    /// <summary>
    /// StartDaysAgo and EndDaysAgo are placed into the path unchanged, with no range check.
    /// </summary>
    public List<ArchiveAccountInfo> GetArchiveManagedPasswordInfoList(int DomainId, int StartDaysAgo, int EndDaysAgo, SimpleRSAWrapper keys)
    {
      return (centralHost.GetAuthedObject(keys, $"/tech/account_info/history/{DomainId}/{StartDaysAgo}/{EndDaysAgo}", new List<ArchiveAccountInfo>()));
    }

    public List<VaultPasswordArchive> GetArchiveVaultPasswordInfoList(int VaultPasswordId, SimpleRSAWrapper keys)
    {
      return (centralHost.GetAuthedObject(keys, $"/tech/vaultpassword/history/{VaultPasswordId}", new List<VaultPasswordArchive>()));
    }

    /// <summary>
    /// Sent without a signature and without clearing or rethrowing the recorded exception. The
    /// reply is parsed with the host's Deserialize, falling back to the given SimpleDefault.
    /// </summary>
    public SimpleReturn PostKeyInfo(string PublicKey, string Name, string FirstName, string LastName, string Email, string phone)
    {
      RESTData.Tech t = new RESTData.Tech()
      {
        Name = Name,
        FirstName = FirstName,
        LastName = LastName,
        Email = Email,
        Phone = phone,
        PublicKey = PublicKey
      };

      HttpContent content = new StringContent(JSON.Serialize(t), Encoding.UTF8, "application/json");
      string response = centralHost.Put("/tech/info", content);
      return centralHost.Deserialize(response, new SimpleDefault("Failed to get a response from CentralHost in PostKeyInfo."));

    }

    /// <summary>
    /// A two-step upload. First the tech info is left in a holding record; the host answers with a
    /// challenge encrypted for this key. The challenge is then decrypted with keys and sent back
    /// with the holding id. Both requests are unsigned.
    /// </summary>
    public SimpleReturn PostKeyInfo2(SimpleRSAWrapper keys, string PublicKey, string Name, string FirstName, string LastName, string Email, string phone)
    {
      RESTData.Tech t = new RESTData.Tech()
      {
        Name = Name,
        FirstName = FirstName,
        LastName = LastName,
        Email = Email,
        Phone = phone,
        PublicKey = PublicKey
      };

      HttpContent content = new StringContent(JSON.Serialize(t), Encoding.UTF8, "application/json");
      // The first reply is read as a TechKeyHolding. If it cannot be parsed, the empty default is
      // used, which has no challenge and takes the refusal branch.
      string response = centralHost.Put("/tech/info2/holding", content);
      TechKeyHolding keyHolding = centralHost.Deserialize(response, new TechKeyHolding());
      // A refusal holds no challenge; its answer, with the host's reason, is given back.
      if (String.IsNullOrEmpty(keyHolding.EncryptedTechChallenge))
      {
        return centralHost.Deserialize(response, new SimpleDefault("PostKeyInfo2 failed to get a response."));
      }

      //*** Decrypt the challenge
      content = new StringContent(JSON.Serialize(new TechKeyAnswer()
      {
        TechChallenge = keys.DecryptS(keyHolding.EncryptedTechChallenge), TechKeyHoldingId = keyHolding.TechKeyHoldingId
      }), Encoding.UTF8, "application/json");
      response = centralHost.Put("/tech/info2", content);
      SimpleReturn ret = centralHost.Deserialize(response, new SimpleDefault("PostKeyInfo2 failed to get a response."));
      return ret;
    }

    public async Task<List<TechPassword>> GetTechPasswordListAsync(SimpleRSAWrapper keys)
    {
      return await centralHost.AsyncGetAuthedObject(keys, "/tech/techpassword", new List<TechPassword>());
    }

    public List<TechPassword> GetTechPasswordList(SimpleRSAWrapper keys)
    {
      return (centralHost.GetAuthedObject(keys, "/tech/techpassword", new List<TechPassword>()));
    }

    /// <summary>
    /// If the host returns no options (an empty dictionary, which includes any failure swallowed by
    /// GetOptions), the values stored locally under the CentralHostOption prefix are returned and
    /// nothing is saved. Otherwise the host list becomes the local copy.
    /// </summary>
    public Dictionary<string, string> GetOptionsCached( ref Options options)
    {
      Dictionary<string, string> clientOptionsResult = GetOptions();
      if (clientOptionsResult.Count == 0)
      {
        clientOptionsResult.Clear();
        foreach (string option in Options.OptionNames)
        {
          clientOptionsResult.Add(option, options.GetOptionString(Options.CentralHostOption + option));
        }
      }
      else
      {
        // Example: OptionNames are A and B, the host returns A and C, and D is stored locally. B
        // is added as an empty string and logged, D is deleted, and A, B and C are stored before a
        // single Save.
        foreach (string option in Options.OptionNames)
        {
          if (!clientOptionsResult.ContainsKey(option))
          {
            clientOptionsResult.Add(option, string.Empty);
            LoggingFunction?.Invoke("CentralHost did not return the option '" + option + "'.", BasicLogger.LogLevels.Debug);
          }
        }

        foreach (string name in options.GetAllCentralHostOptions())
        {
          if (!clientOptionsResult.ContainsKey(name))
          {
            options.DeleteOption(Options.CentralHostOption + name );
          }
        }
        foreach (var kvp in clientOptionsResult)
        {
          // The false argument is passed on each write, and Save is then called once after the
          // loop.
          options.SetOptionString(Options.CentralHostOption + kvp.Key, kvp.Value, false);
        }
        options.Save();

      }

      return clientOptionsResult;
    }

    /// <summary>
    /// Unsigned request. Any exception is logged at Debug and an empty dictionary is returned,
    /// which GetOptionsCached reads as a signal to use the local copy.
    /// </summary>
    public Dictionary<string, string> GetOptions()
    {
      Dictionary<string, string> ret = new Dictionary<string, string>();
      try
      {
        ret = centralHost.GetObjectUnsigned("/tech/options/all", new Dictionary<string, string>());
      }
      catch (Exception ex)
      {
        LoggingFunction?.Invoke("Exception loading client options from CH: " + ex.Message , BasicLogger.LogLevels.Debug);
      }

      return ret;
    }

    public SimpleReturn PostTechPassword(TechPassword t, SimpleRSAWrapper keys)
    {
      SimpleReturn result = centralHost.PutAuthedObject(keys, $"/tech/techpassword/{t.TechPasswordId}", t,
        new SimpleDefault("PostTechPassword failed to get a response."));

      return result;
    }

    /// <summary>
    /// Deletion is a signed PUT to a delete path. The body holds only the id and the local time.
    /// </summary>
    public SimpleReturn DeleteTechPassword(int TechPasswordId, SimpleRSAWrapper keys)
    {
      SimpleReturn result = centralHost.PutAuthedObject(keys, $"/tech/techpassword/delete/{TechPasswordId}",
        new TechPassword { TechPasswordId = TechPasswordId, CreatedDateTime = DateTime.Now },
        new SimpleDefault("DeleteTechPassword failed to get a response."));

      return result;
    }

    public SimpleReturn PostAccountRequest(int DomainId, string Status, SimpleRSAWrapper keys)
    {
      AccountInfo accountInfo = new AccountInfo()
      {
        DomainId = DomainId,
        Status = Status,
        CreatedDateTime = DateTime.Now
      };

      SimpleReturn result = centralHost.PutAuthedObject(keys,
        $"/tech/account/jitrequest/{DomainId}",
        accountInfo,
        new SimpleDefault("PostAccountRequest failed to get a response."));
      return result;
    }

    public SimpleReturn PostAccountIsHidden(int DomainId, bool isHidden,  SimpleRSAWrapper keys)
    {
      // DataToSign is a new 16-character random value, so each signed body differs even when the
      // domain and the flag repeat. int_data carries the flag as 1 or 0, and the domain id travels
      // as text.
      SignedRandomData sRand = new SignedRandomData();

      sRand.CreatedDateTime = DateTime.Now;
      sRand.int_data = isHidden ? 1 : 0;
      sRand.DataToSign = PasswordGenerator.SuggestRandomPassword(16);
      sRand.string_data = DomainId.ToString();
      sRand.datetime_data = DateTime.Now;

      SimpleReturn result = centralHost.PutAuthedObject(keys,
        $"/tech/account/{DomainId}/ishidden",
        sRand,
        new SimpleDefault("PostAccountIsHidden failed to get a response."));
      return result;

    }

    /// <summary>
    /// Results are sorted by Path. Any exception yields an empty list, so callers cannot tell a
    /// failed request from having no leafs. The next two variants behave the same way for their own
    /// paths.
    /// </summary>
    public List<AccountLeaf> GetLeafs(SimpleRSAWrapper keys)
    {
      try
      {
        return centralHost.GetAuthedObject(keys, "/tech/leafs", new List<AccountLeaf>()).OrderBy(leaf => leaf.Path).ToList();
      }
      catch (Exception ex)
      {
        return new List<AccountLeaf>();
      }
    }

    public List<AccountLeaf> GetLeafsAccounts(SimpleRSAWrapper keys)
    {
      try
      {
        return centralHost.GetAuthedObject(keys, "/tech/leafs/accounts", new List<AccountLeaf>()).OrderBy(leaf => leaf.Path).ToList();
      }
      catch (Exception ex)
      {
        return new List<AccountLeaf>();
      }
    }
    public List<AccountLeaf> GetLeafsVaults(SimpleRSAWrapper keys)
    {
      try
      {
        return centralHost.GetAuthedObject(keys, "/tech/leafs/vaults", new List<AccountLeaf>()).OrderBy(leaf => leaf.Path).ToList();
      }
      catch (Exception ex)
      {
        return new List<AccountLeaf>();
      }
    }

    /// <summary>
    /// The async variant awaits the request first, then sorts, and swallows exceptions the same
    /// way.
    /// </summary>
    public async Task<List<AccountLeaf>> GetLeafsAsync(SimpleRSAWrapper keys)
    {
      try
      {
        return (await centralHost.AsyncGetAuthedObject(keys, "/tech/leafs", new List<AccountLeaf>())).OrderBy(leaf => leaf.Path)
          .ToList();
      }
      catch (Exception ex)
      {
        return new List<AccountLeaf>();
      }
    }

    /// <summary>
    /// Changes the host's ClientGuid to the request's guid before the unsigned PUT. The new value
    /// stays in place for every later call on this instance.
    /// </summary>
    public SimpleReturn PutMobileShareRequest(MobileShareRequest msr)
    {
      centralHost.ClientGuid = msr.ClientGuid.ToString();
      string response = centralHost.Put($"/tech/mobilesharerequest", new StringContent(JSON.Serialize(msr), Encoding.UTF8, "application/json"));

      return centralHost.Deserialize(response, new SimpleDefault("PutMobileShareRequest failed to get a response."));
    }

    public MobileShareRequest GetMobileShareRequest(SimpleRSAWrapper keys)
    {
      return centralHost.GetAuthedObject(keys, $"/tech/mobilesharerequest", new MobileShareRequest());
    }

    public SimpleReturn PutMobileShareResponse(MobileShareResponse msr, SimpleRSAWrapper keys)
    {
      SimpleReturn result = centralHost.PutAuthedObject(keys, $"/tech/mobileshareresponse", msr, new SimpleDefault("PutMobileShareResponse failed to get a response."));
      return result;
    }

    /// <summary>
    /// MSRName is added to nvc only for this request. The finally block removes it even when the
    /// request or the parse throws.
    /// </summary>
    public MobileShareResponse GetMobileShareResponse(string MSRName)
    {
      centralHost.nvc.Add("MSRName", MSRName);
      try
      {
        return centralHost.GetObjectUnsigned($"/tech/mobileshareresponse", new MobileShareResponse());
      }
      finally
      {
        centralHost.nvc.Remove("MSRName");
      }
    }

    public SimpleReturn GetAllowMFAReset(SimpleRSAWrapper keys)
    {
      SimpleReturn result = centralHost.GetAuthedObject(keys, $"/tech/mfareset", new SimpleDefault("GetAllowMFAReset request failed to get a response."));
      return result;
    }

    public SimpleReturn PostMFASet(SimpleRSAWrapper keys)
    {
      SimpleReturn result = centralHost.GetAuthedObject(keys, $"/tech/mfaset", new SimpleDefault("PostMFASet request failed to get a response."));
      return result;
    }

    public SimpleReturn ForcePasswordRotation(SimpleRSAWrapper keys, int DomainId)
    {
      SimpleReturn result = centralHost.GetAuthedObject(keys, $"/tech/forcepasswordrotation/{DomainId}", new SimpleDefault("PostMFASet request failed to get a response."));
      return result;
    }

    /// <summary>
    /// The one-time-share public key is fetched unsigned. Username, password and second factor are
    /// each encrypted with it before the object is serialized.
    /// </summary>
    public SimpleReturn PostOneTimeShare(SimpleRSAWrapper keys, string username, string password, string secondfactor, string shareToUserName, string credentialType, string credentialName, Guid credentialGuid)
    {
      string publicKey = centralHost.Get("/tech/onetimesharekey");
      RSA r = new RSA()
      {
        PublicKey = publicKey,
      };

      OneTimeShare s = new OneTimeShare()
      {
        CredentialGuid = credentialGuid,
        CredentialName = credentialName,
        CredentialType = credentialType,
        LocalEncryptedPassword = r.EncryptS(password),
        LocalEncryptedSecondFactor = r.EncryptS(secondfactor),
        LocalEncryptedUserName = r.EncryptS(username),
        ShareToUserName = shareToUserName,
      };

      string msg = JSON.Serialize(s);
      HttpContent content = new StringContent(msg, Encoding.UTF8, "application/json");

      #pragma warning disable CS8602
      content.Headers.Add("Signature", keys.Sign(msg ));
      #pragma warning restore CS8602

      string response = centralHost.Put("/tech/onetimeshare", content);
      return centralHost.Deserialize(response, new SimpleDefault("PostAccountIsHidden failed to get a response."));
    }
  }
}
