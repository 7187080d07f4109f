/*
 * Holds stored credentials in their encrypted form and decrypts the user name, password and second
 * factor only when they are read, through key sets held in static fields shared by every instance.
 * The abstract base keeps the ciphertext and lazily caches the decrypted user name, the parsed
 * one-time-password generator and a list of lowercase search terms. Each subclass picks its keys,
 * builds its search terms, answers credential requests and reports usage to the central host.
 * Subclasses for managed machine accounts, tech passwords, vault passwords and their archived
 * copies are filled from REST records by UpdateData, either directly or through constructors and
 * FromRestData. MainKeys, VaultKeys and CentralHost must be assigned before values are decrypted
 * or usage is posted, and vault keys must be loaded before a vault entry's UpdateData runs, since
 * that call fixes its shared flag.
 */
using System.Text.RegularExpressions;

namespace Telreria.Unencrypted
{
    /// <summary>
    /// Stores only ciphertext and derives plaintext on demand; subclasses supply search terms,
    /// credential answers and usage reporting, and may reroute encryption by overriding TryDecrypt
    /// and TryEncrypt.
    /// </summary>
    public abstract class UnencryptedAccount : DataRow
    {
        /// <summary>
        /// Assigning new ciphertext clears the cached plaintext user name, so the next UserName
        /// read decrypts the new value instead of returning the old one.
        /// </summary>
        public string EncryptedUserName { get; set { field = value; _UserName = null; } } = "";
        public string EncryptedPassword { get; set; } = "";
        /// <summary>
        /// Assigning new ciphertext clears the cached OTPAuth, so the next OTPAuth read parses the
        /// new secret.
        /// </summary>
        public string EncryptedSecondFactor { get; set { field = value; otpAuth = null; } } = "";
        private string? _UserName = null;
        private OTPAuth? otpAuth = null;
        /// <summary>
        /// Null until first read of SearchHash, which then asks the subclass's UpdateSearchHash to
        /// fill it through the SearchHash setter.
        /// </summary>
        private List<string>? searchHash = null;

        public abstract void UpdateSearchHash();
        public abstract void PostUsage(string usageType);
        public abstract string[] GetCredential(Consts.GetWhat getWhat);
        protected UnencryptedAccount() { }
        /// <summary>
        /// Defaults to a no-op, so alerts are dropped until the owning program assigns a handler;
        /// vault entries call it when they cannot encrypt.
        /// </summary>
        public static Action<string> AlertUser = (msg) => { };
        /// <summary>
        /// Set by the program that owns the keys, and again whenever it replaces them.
        /// </summary>
        public static Telreria.TechClient.KeysAES MainKeys = new Telreria.TechClient.KeysAES();
        /// <summary>
        /// Used only by UnencryptedVaultPassword, which selects a per-vault key by name and id;
        /// every other subclass goes through MainKeys.
        /// </summary>
        public static Telreria.TechClient.KeysAES VaultKeys = new Telreria.TechClient.KeysAES { IsVault = true };
        /// <summary>
        /// Always encrypts with MainKeys, whatever TryEncrypt a subclass overrides;
        /// ToRESTDataTechPassword relies on this to re-encrypt its fields.
        /// </summary>
        public string EncryptS(string enc_text, string Name = "Tech", string Id = "")
        {
            return MainKeys.EncryptS(enc_text, Name, Id);
        }
        public string TryDecryptS(string enc_text, string Name = "Tech", string Id = "", string defaultReturn = "Error Decrypting")
        {
            return MainKeys.TryDecryptS(enc_text, Name, Id, defaultReturn);
        }
        public static Telreria.TechClient.CentralHost? CentralHost { get; set; }
        public DateTime LastChanged { get; set; }

        /// <summary>
        /// The property getters and setters below call these two, so overriding them in a subclass
        /// switches every decrypt and encrypt of the user name, password and second factor to other
        /// keys.
        /// </summary>
        protected virtual string TryDecrypt(string value)
        {
            return MainKeys.TryDecryptS(value, "");
        }
        protected virtual string TryEncrypt(string value)
        {
            return EncryptS(value);
        }

        /// <summary>
        /// Reads and caches the decrypted user name; writes go through TryEncrypt and store only
        /// the ciphertext.
        /// </summary>
        public string UserName
        {
            get
            {
                if (_UserName == null)
                {
                    // decrypt once, store in decrypted UserName so we can search it.
                    // Need to set UserName to change it
                    // MUST NOT TRIGGER CHANGE
                    _UserName = TryDecrypt(EncryptedUserName);
                }
                return _UserName ?? "";
            }
            set
            {
                EncryptedUserName = TryEncrypt(value);
                _UserName = null; // in case it is being set, not created and set from encrypted.
            }
        }
        public string Password
        {
            get
            {
                // Decrypted on every read and never cached, so each access costs a decryption and
                // always reflects the current ciphertext and keys.
                return TryDecrypt(EncryptedPassword);
            }
            set
            {
                EncryptedPassword = TryEncrypt(value);
            }
        }
        public string SecondFactor
        {
            get
            {
                return TryDecrypt(EncryptedSecondFactor);
            }
            set
            {
                EncryptedSecondFactor = TryEncrypt(value);
                // Drops the cached OTPAuth so the next OTPAuth read rebuilds it from the new
                // secret, as assigning EncryptedSecondFactor does.
                otpAuth = null;
            }
        }
        public static bool IsURIValid(string uri)
        {
            try
            {
                if (new Regex("^([A-Za-z0-9-]{3,}:(\\/\\/)?)?([A-Za-z0-9-]+\\.)+([A-Za-z0-9]{2,})(:[0-9]{1,5})?(\\/\\S*)?$").IsMatch(uri))
                {
                    return true;
                }
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Built on first read from the decrypted second factor and cached. When the ciphertext is
        /// empty, decryption returns "Error Decrypting", or TryCreateAuth returns null, the getter
        /// returns null and nothing is cached, so the parse is tried again on the next read.
        /// </summary>
        public OTPAuth? OTPAuth
        {
            get
            {
                if (otpAuth == null && ! string.IsNullOrEmpty(EncryptedSecondFactor))
                {
                    var otpuri = TryDecrypt(this.EncryptedSecondFactor);
                    if (otpuri != null && otpuri != "Error Decrypting")
                    {
                        OTPAuth? otpauth = OTPAuth.TryCreateAuth(otpuri);
                        if (otpauth != null)
                        {
                            otpAuth = otpauth;
                        }
                    }
                }
                return otpAuth;
            }
        }
        /// <summary>
        /// Empty when no OTPAuth can be built, so callers get "" rather than an exception for
        /// accounts without a second factor.
        /// </summary>
        public string OTPCode
        {
            get { return OTPAuth?.ComputeCode() ?? ""; }
        }
        /// <summary>
        /// Zero when no OTPAuth can be built.
        /// </summary>
        public int OTPRemainingSeconds
        {
            get { return OTPAuth?.RemainingSeconds ?? 0; }
        }
        /// <summary>
        /// The getter fills the list on demand by calling UpdateSearchHash; the second null check
        /// keeps the getter from returning null if an override never assigns SearchHash.
        /// </summary>
        public List<string> SearchHash
        {
            get
            {
                if (searchHash == null)
                {
                    this.UpdateSearchHash();
                }
                if (searchHash == null)
                {
                    // this should never happen, but just in case.
                    searchHash = new List<string>();
                }
                return searchHash;
            }
            set
            {
                searchHash = value;
            }
        }
        /// <summary>
        /// True when there are no terms, or when any term is a case-insensitive substring of any
        /// search entry, or of the user name if includeUserName is set. For example, the terms
        /// ["srv"] match the entry "srv01.corp", while ["srv02"] do not.
        /// </summary>
        public bool SearchHashMatchesText(List<string> searchText, bool includeUserName = false)
        {
            return searchText.Count == 0 ||
                searchText.Any(sp =>
                    (includeUserName && UserName.Contains(sp, StringComparison.CurrentCultureIgnoreCase))
                    || SearchHash.Any(hp => hp.Contains(sp, StringComparison.CurrentCultureIgnoreCase)));
        }
        /// <summary>
        /// An empty string matches everything. Otherwise the text is trimmed and split on single
        /// spaces, so "a  b" gives an empty middle term, and because every string contains "", that
        /// term matches any account with at least one search entry, or any account when
        /// includeUserName is set.
        /// </summary>
        public bool SearchHashMatchesText(string searchText, bool includeUserName = false)
        {
            return searchText == String.Empty || SearchHashMatchesText(searchText.Trim().Split(' ').ToList(), includeUserName);
        }
        /// <summary>
        /// The reverse test: true when any term contains a search entry, or contains the user name
        /// if includeUserName is set. For example, the term "backup.corp.local" matches the entry
        /// "corp". With includeUserName set and an empty user name, every term matches, since every
        /// string contains "".
        /// </summary>
        public bool SearchTextMatchesHash(List<string> searchText, bool includeUserName = false)
        {
            return searchText.Count == 0 ||
                searchText.Any(sp =>
                    (includeUserName && sp.Contains(UserName, StringComparison.CurrentCultureIgnoreCase))
                    || SearchHash.Any(hp => sp.Contains(hp, StringComparison.CurrentCultureIgnoreCase)));
        }
        /// <summary>
        /// Splits the text in the same way as the string overload of SearchHashMatchesText, with
        /// the same results for empty and repeated-space input.
        /// </summary>
        public bool SearchTextMatchesHash(string searchText, bool includeUserName = false)
        {
            return searchText == String.Empty || SearchTextMatchesHash(searchText.Trim().Split(' ').ToList(), includeUserName);
        }
    }

    /// <summary>
    /// A managed machine or domain account; its user name may be shaped into machine-qualified, UPN
    /// or SAM form when a credential is requested.
    /// </summary>
    public class UnencryptedManagedAccount
    : UnencryptedAccount
    {
        public int DomainId { get; set; } = 0;
        public string DomainName { get; set; } = string.Empty;
        public string MachineName { get; set; } = string.Empty;
        public string FriendlyName { get; set; } = string.Empty;
        public string RmmName { get; set; } = string.Empty;
        public string AccountType { get; set; } = string.Empty;
        public string Status { get; set; } = string.Empty;
        public string AgentType { get; set; } = string.Empty;
        public Guid AgentGuid { get; set; } = Guid.Empty;
        public bool ForcePasswordRotationRequest { get; set; } = false;
        public bool CanForcePasswordRotationRequest { get; set; } = false;
        public string AccountLeaf { get; set; } = string.Empty;

        /// <summary>
        /// Cache for NormalizedUserName; only UpdateData clears it, so assigning UserName,
        /// AccountType or MachineName directly leaves the earlier value in place.
        /// </summary>
        private string? normalizedUserName = null;
        /// <summary>
        /// Cached on first read; UpdateData resets it, as UserName, AccountType or MachineName may
        /// change there.
        /// </summary>
        public string NormalizedUserName {
            get {
                if (normalizedUserName == null)
                {
                    normalizedUserName = NormalizeAccountInfoUsername(UserName, AccountType, MachineName);
                }
                return normalizedUserName;
            }
        }
        public override void UpdateSearchHash()
        {
            // Collects the non-empty domain, friendly, machine and RMM names, trimmed and
            // lowercased, as the terms that the SearchHash matchers look in.
            var parts = new List<string>() { DomainName, FriendlyName, MachineName, RmmName }.Where(part => part != string.Empty && part != null);
            SearchHash = parts.Select(part => part.Trim().ToLower()).ToList();
        }
        /// <summary>
        /// Returns a two-element array with the user name first and the password second, leaving ""
        /// in the slot that was not requested; any request kind not listed throws. For example,
        /// with user name "admin", an AccountType containing LocalMachine and machine "PC1": Both
        /// gives ["PC1\admin", password], BothNoDomain gives "admin", BothUPN gives "admin@PC1" and
        /// BothSAM gives "PC1\admin".
        /// </summary>
        public override string[] GetCredential(Consts.GetWhat getWhat)
        {
            switch (getWhat)
            {
                case Consts.GetWhat.Both: return [NormalizedUserName, Password];
                case Consts.GetWhat.BothNoDomain: return [StripDomainFromUsername(), Password];
                case Consts.GetWhat.BothUPN: return [GetUPNUsername(), Password];
                case Consts.GetWhat.BothSAM: return [GetSAMUsername(), Password];
                case Consts.GetWhat.UserName: return [NormalizedUserName, ""];
                case Consts.GetWhat.UserNameUPN: return [GetUPNUsername(), ""];
                case Consts.GetWhat.UserNameSAM: return [GetSAMUsername(), ""];
                case Consts.GetWhat.UserNameNoDomain: return [StripDomainFromUsername(), ""];
                case Consts.GetWhat.Password: return ["", Password];
                case Consts.GetWhat.OTP: return [OTPCode, ""];
            }
            throw new Exception("Called GetCredential with no credentialType.");
        }
        public UnencryptedManagedAccount() { }
        /// <summary>
        /// Copies the ciphertext rather than the plaintext, so the copy decrypts again on first
        /// read. IsPolling and TimesPolled are not copied and start at false and 0.
        /// </summary>
        public UnencryptedManagedAccount(UnencryptedManagedAccount src)
        {
            this.DomainId = src.DomainId;
            this.IsHidden = src.IsHidden;
            this.LastChanged = src.LastChanged;
            this.EncryptedUserName = src.EncryptedUserName;
            this.EncryptedPassword = src.EncryptedPassword;
            this.EncryptedSecondFactor = src.EncryptedSecondFactor;
            this.AccountLeaf = src.AccountLeaf;
            this.DomainName = src.DomainName;
            this.MachineName = src.MachineName;
            this.FriendlyName = src.FriendlyName;
            this.RmmName = src.RmmName;
            this.AccountType = src.AccountType;
            this.Status = src.Status;
            this.AgentType = src.AgentType;
            this.AgentGuid = src.AgentGuid;
            this.ForcePasswordRotationRequest = src.ForcePasswordRotationRequest;
            this.CanForcePasswordRotationRequest = src.CanForcePasswordRotationRequest;
        }
        /// <summary>
        /// Refreshes every field except DomainId and IsHidden, which only the constructor sets. The
        /// creation time is converted to local time, and AgentGuid takes the record's DomainGuid.
        /// Assigning the encrypted fields clears the base user-name and OTP caches. The cached
        /// search list is not cleared here, so a list built before this call keeps the earlier name
        /// fields until UpdateSearchHash runs again.
        /// </summary>
        public void UpdateData(RESTData.AccountInfo src)
        {
            this.LastChanged = src.CreatedDateTime.ToLocalTime();
            this.EncryptedUserName = src.EncryptedUserName;
            this.EncryptedPassword = src.EncryptedPassword;
            this.EncryptedSecondFactor = src.EncryptedSecondFactor;
            this.AccountLeaf = src.AccountLeaf;
            this.DomainName = src.DomainName;
            this.MachineName = src.MachineName;
            this.FriendlyName = src.FriendlyName;
            this.RmmName = src.RmmName;
            this.AccountType = src.AccountType;
            this.Status = src.Status;
            this.AgentType = src.AgentType;
            this.AgentGuid = src.DomainGuid;
            this.ForcePasswordRotationRequest = src.ForcePasswordRotationRequest;
            this.CanForcePasswordRotationRequest = src.CanForcePasswordRotationRequest;
            normalizedUserName = null;
        }
        /// <summary>
        /// Sets the two identity fields that UpdateData leaves untouched, then fills the rest
        /// through UpdateData.
        /// </summary>
        public UnencryptedManagedAccount(RESTData.AccountInfo src)
        {
            this.DomainId = src.DomainId;
            this.IsHidden = src.IsHidden;
            UpdateData(src);
        }
        /// <summary>
        /// The Select is lazy, so each enumeration of the result builds new account objects from
        /// the records.
        /// </summary>
        public static IEnumerable<UnencryptedManagedAccount> FromRestData(IEnumerable<RESTData.AccountInfo> ais) {
            return ais.Select(ai => new UnencryptedManagedAccount(ai));
        }
        /// <summary>
        /// Prefixes the machine name only for accounts whose type contains LocalMachine and whose
        /// name has neither a backslash nor an "@". For example, "admin" on machine "PC1" becomes
        /// "PC1\admin", while "CORP\admin", "admin@corp" or an empty machine name leave the name
        /// unchanged.
        /// </summary>
        public static string NormalizeAccountInfoUsername(string UserName, string AccountType, string MachineName = "")
        {
            if (!String.IsNullOrEmpty(MachineName) && !String.IsNullOrEmpty(AccountType) &&
                    AccountType.Contains(Consts.AccountType.LocalMachine) &&
                    !UserName.Contains("\\") && !UserName.Contains("@"))
            {
                return MachineName + "\\" + UserName;
            }
            return UserName;
        }
        /// <summary>
        /// Cuts at the first "@", then removes a leading "MachineName\" prefix. For example,
        /// "admin@PC1" becomes "admin", and "PC1\admin" with machine "PC1" becomes "admin", but
        /// "CORP\admin" with machine "PC1" is kept whole. With the default empty machine name, only
        /// a single leading backslash is removed.
        /// </summary>
        public static string StripDomainFromUsername(string UserName, string MachineName = "")
        {
            string tmpUserName = UserName;
            if (tmpUserName.Contains("@"))
            {
                tmpUserName = tmpUserName.Substring(0, tmpUserName.IndexOf("@"));
            }
            if (tmpUserName.StartsWith(MachineName + "\\"))
            {
                tmpUserName = tmpUserName.Substring((MachineName + "\\").Length);
            }
            return tmpUserName;
        }
        public string StripDomainFromUsername()
        {
            return StripDomainFromUsername(this.NormalizedUserName, this.MachineName);
        }
        /// <summary>
        /// Builds "MachineName\name" from the stripped name; for example, "PC1\admin" or
        /// "admin@PC1" on machine "PC1" both give "PC1\admin".
        /// </summary>
        public string GetSAMUsername()
        {
            return this.MachineName + "\\" + this.StripDomainFromUsername();
        }
        /// <summary>
        /// Builds "name@MachineName" from the stripped name, with the machine name serving as the
        /// suffix.
        /// </summary>
        public string GetUPNUsername()
        {
            return this.StripDomainFromUsername() + "@" + this.MachineName;
        }
        /// <summary>
        /// Reports usage by DomainId, signed with MainKeys' RSA wrapper; CentralHost must already
        /// be assigned.
        /// </summary>
        public override void PostUsage(string usageType)
        {
            CentralHost.tech.PostAccountUsageSigned(DomainId, usageType, MainKeys.RSAWrapper);
        }
        public bool IsPolling { get; set; } = false;
        public int TimesPolled { get; set; } = 0;
        public bool IsJIT { get { return this.AgentType == Consts.AgentType.JIT; } }
        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, this is true for a JIT account with status
        /// jit_enable, or for any account whose status is enable.
        /// </summary>
        public bool IsEnabled { get { return (this.IsJIT && this.Status == Consts.AccountStatus.jit_enable || this.Status == Consts.AccountStatus.enable); } }
        public string JITStatus
        {
            get
            {
                // Only statuses starting with "jit." get a label: jit_enable gives "Enabled",
                // jit_enabling gives "Requested", and any other "jit." status gives "Disabled".
                // The check uses Status alone, not IsJIT.
                if (this.Status.StartsWith("jit."))
                {
                    return this.Status == Consts.AccountStatus.jit_enable ? "Enabled" : this.Status == Consts.AccountStatus.jit_enabling ? "Requested" : "Disabled";
                }
                return "";
            }
        }
        public string JITEnableLabel
        {
            get
            {
                if (this.Status.StartsWith("jit."))
                {
                    // Offers "Enable" for jit_disable or jit_disabling and "Disable" for every
                    // other "jit." status, jit_enabling included.
                    return (this.Status == Consts.AccountStatus.jit_disable || this.Status == Consts.AccountStatus.jit_disabling) ? "Enable" : "Disable";
                }
                return "";
            }
        }
        public string AccountShortDescription
        {
            get
            {
                // Appends "-J" for JIT accounts and two spaces otherwise, the same width as "-J".
                return Consts.AccountType.AccountTypeToCode(AccountType) + (this.IsJIT ? "-J" : "  ");
            }
        }
        public string AccountDescription
        {
            get
            {
                // For a JIT account with status jit_enabling this gives "JIT Requested " followed
                // by the type description.
                return (this.IsJIT ? "JIT " + this.JITStatus + " " : "") + Consts.AccountType.AccountTypeToDescription(AccountType);
            }
        }
    }

    public class UnencryptedTechAccount : UnencryptedAccount
    {
        public int TechPasswordId { get; set; } = 0;
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Site { get; set; } = "";
        /// <summary>
        /// Kept as text; GuidAsGuid parses it and yields Guid.Empty for text that does not parse.
        /// </summary>
        public string Guid { get; set; } = System.Guid.Empty.ToString();
        public Guid GuidAsGuid
        {
            get
            {
                if (System.Guid.TryParse(Guid, out Guid parsed))
                {
                    return parsed;
                }
                return System.Guid.Empty;
            }
            set
            {
                Guid = value.ToString();
            }
        }
        /// <summary>
        /// Computed from Site on first read and then kept; assigning Site later, including through
        /// UpdateData, does not recompute it.
        /// </summary>
        private bool? isSiteURI = null;
        public bool IsSiteURI
        {
            get
            {
                // we stored it, cool. If no one asked before, it will not be stored
                // and it will be recomputed, which should not cause a problem, unless
                // major loss of encoding options
                if (! isSiteURI.HasValue)
                {
                    isSiteURI = Telreria.Unencrypted.UnencryptedAccount.IsURIValid(Site);
                }
                return isSiteURI.Value;
            }
            set
            {
                isSiteURI = value;
            }
        }

        /// <summary>
        /// Uses the trimmed, lowercased, non-empty name, site and description as search terms.
        /// </summary>
        public override void UpdateSearchHash()
        {
            var parts = new List<string>() { Name, Site, Description }.Where(part => part != string.Empty && part != null);
            SearchHash = parts.Select(part => part.Trim().ToLower()).ToList();
        }
        /// <summary>
        /// Answers only the four plain request kinds; the UPN, SAM and no-domain kinds throw here,
        /// since tech entries have no machine name.
        /// </summary>
        public override string[] GetCredential(Consts.GetWhat getWhat)
        {
            switch (getWhat)
            {
                case Consts.GetWhat.UserName: return [UserName, ""];
                case Consts.GetWhat.Password: return ["", Password];
                case Consts.GetWhat.Both: return [UserName, Password];
                case Consts.GetWhat.OTP: return [OTPCode, ""];
            }
            throw new Exception("Called GetCredential with no credentialType.");
        }
        public UnencryptedTechAccount() { }
        /// <summary>
        /// Copies ciphertext and identity fields; isSiteURI is not copied, so the copy computes it
        /// again from Site on first read.
        /// </summary>
        public UnencryptedTechAccount(UnencryptedTechAccount utp)
        {
            EncryptedUserName = utp.EncryptedUserName;
            EncryptedPassword = utp.EncryptedPassword;
            EncryptedSecondFactor = utp.EncryptedSecondFactor;
            Name = utp.Name;
            Site = utp.Site;
            Description = utp.Description;
            LastChanged = utp.LastChanged;
            TechPasswordId = utp.TechPasswordId;
            Guid = utp.Guid;
        }
        public void UpdateData(RESTData.TechPassword tp)
        {
            LastChanged = tp.CreatedDateTime.ToLocalTime();
            EncryptedUserName = tp.EncryptedUserName;
            EncryptedPassword = tp.EncryptedPassword;
            EncryptedSecondFactor = tp.EncryptedSecondFactor;
            Name = tp.Name;
            Description = tp.Description;
            Site = tp.Site;
            Guid = tp.TechPasswordGuid.ToString();
            // IsOld is true once the current time passes the creation time plus
            // TechPasswordMaxDays; for example, with a limit of 90 days, an entry created on day 0
            // becomes old after day 90.
            IsOld = 0 < DateTime.Now.CompareTo(tp.CreatedDateTime.AddDays(Consts.TechPasswordMaxDays));
        }
        /// <summary>
        /// Sets the id that UpdateData does not touch, then fills the rest.
        /// </summary>
        public UnencryptedTechAccount(RESTData.TechPassword tp)
        {
            TechPasswordId = tp.TechPasswordId;
            UpdateData(tp);
        }
        /// <summary>
        /// Reads each secret through TryDecrypt and encrypts it again with EncryptS under MainKeys,
        /// so the record carries fresh ciphertext rather than the stored strings.
        /// </summary>
        public RESTData.TechPassword ToRESTDataTechPassword()
        {
            return new RESTData.TechPassword
            {
                CreatedDateTime = this.LastChanged,
                Description = this.Description,
                Name = this.Name,
                EncryptedPassword = this.EncryptS(this.Password),
                EncryptedUserName = this.EncryptS(this.UserName),
                EncryptedSecondFactor = this.EncryptS(this.SecondFactor),
                Site = this.Site,
                TechPasswordId = this.TechPasswordId,
                TechPasswordGuid = this.GuidAsGuid
            };
        }

        /// <summary>
        /// Lazy, as the managed-account version is: each enumeration builds new objects.
        /// </summary>
        public static IEnumerable<UnencryptedTechAccount> FromRestData(IEnumerable<RESTData.TechPassword> ais)
        {
            return ais.Select(ai => new UnencryptedTechAccount(ai));
        }
        public override void PostUsage(string usageType)
        {
            CentralHost.tech.PostTechPasswordUsageSigned(TechPasswordId, usageType, MainKeys.RSAWrapper);
        }
    }

    public class UnencryptedVaultPassword
    : UnencryptedAccount
    {
        public int VaultPasswordId { get; set; } = 0;
        public int VaultId { get; set; } = 0;
        public string VaultName { get; set; } = "";
        /// <summary>
        /// Both names are derived from VaultId; for example, VaultId 7 gives the key name "Vault7"
        /// and the key id "7".
        /// </summary>
        public string VaultKeyName { get { return $"Vault{VaultId}"; } }
        public string VaultKeyId { get { return $"{VaultId}"; } }
        public bool IsShared { get; set; } = false;
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Site { get; set; } = "";
        public string AccountLeaf { get; set; } = "";
        public Guid VaultCredentialGuid { get; set; } = Guid.Empty;
        /// <summary>
        /// Computed from Site on first read and then kept, as in the tech account.
        /// </summary>
        private bool? isSiteURI = null;
        public bool IsSiteURI
        {
            get
            {
                // we stored it, cool. If no one asked before, it will not be stored
                // and it will be recomputed, which should not cause a problem, unless
                // major loss of encoding options
                if (!isSiteURI.HasValue)
                {
                    isSiteURI = UnencryptedAccount.IsURIValid(Site);
                }
                return isSiteURI.Value;
            }
            set
            {
                isSiteURI = value;
            }
        }
        /// <summary>
        /// When the vault key is not shared, every secret reads as "", so UserName, Password and
        /// SecondFactor all come back empty instead of failing.
        /// </summary>
        protected override string TryDecrypt(string value)
        {
            if (!IsShared)
            {
                return "";
            }
            return VaultKeys.TryDecryptS(value, VaultKeyName, VaultKeyId);
        }
        /// <summary>
        /// When the vault key is not shared, the user is alerted and "" is returned, so a setter
        /// such as Password then stores an empty ciphertext.
        /// </summary>
        protected override string TryEncrypt(string value)
        {
            if (IsShared)
            {
                return VaultKeys.EncryptS(value, VaultKeyName, VaultKeyId);
            }
            AlertUser?.Invoke($"Can't encrypt with Vault {VaultId}; the key for that vault is not shared.");
            return "";
        }
        public override void UpdateSearchHash()
        {
            var parts = new List<string>() { Name, Site, Description }.Where(part => part != string.Empty && part != null);
            SearchHash = parts.Select(part => part.Trim().ToLower()).ToList();
        }

        public override string[] GetCredential(Consts.GetWhat getWhat)
        {
            switch (getWhat)
            {
                case Consts.GetWhat.UserName: return [UserName, ""];
                case Consts.GetWhat.Password: return ["", Password];
                case Consts.GetWhat.Both: return [UserName, Password];
                case Consts.GetWhat.OTP: return [OTPCode, ""];
            }
            throw new Exception("Called GetCredential with no credentialType.");
        }
        public UnencryptedVaultPassword() { }
        /// <summary>
        /// Copies IsShared as it stands instead of checking VaultKeys again. VaultName is not among
        /// the copied fields and starts empty.
        /// </summary>
        public UnencryptedVaultPassword(UnencryptedVaultPassword utp)
        {
            VaultId = utp.VaultId;
            EncryptedUserName = utp.EncryptedUserName;
            EncryptedPassword = utp.EncryptedPassword;
            EncryptedSecondFactor = utp.EncryptedSecondFactor;
            Name = utp.Name;
            Site = utp.Site;
            Description = utp.Description;
            LastChanged = utp.LastChanged;
            VaultPasswordId = utp.VaultPasswordId;
            AccountLeaf = utp.AccountLeaf;
            IsShared = utp.IsShared;
            VaultCredentialGuid = utp.VaultCredentialGuid;
        }
        /// <summary>
        /// IsShared is computed last because VaultKeyName and VaultKeyId derive from VaultId;
        /// checking before VaultId is assigned would look up the previous vault's key. Decryption
        /// happens on later reads, so those reads use the flag set here.
        /// </summary>
        public void UpdateData(RESTData.VaultPassword ai)
        {
            LastChanged = ai.CreatedDateTime.ToLocalTime();
            EncryptedUserName = ai.EncryptedUserName;
            EncryptedPassword = ai.EncryptedPassword;
            EncryptedSecondFactor = ai.EncryptedSecondFactor;
            VaultCredentialGuid = ai.VaultPasswordGuid;
            AccountLeaf = ai.AccountLeaf;
            Name = ai.Name;
            Description = ai.Description;
            Site = ai.Site;
            VaultId = ai.VaultId;
            VaultName = ai.VaultName;
            IsShared = VaultKeys.HasKey(VaultKeyName, VaultKeyId);
        }
        /// <summary>
        /// Sets the id that UpdateData does not touch, then fills the rest.
        /// </summary>
        public UnencryptedVaultPassword(RESTData.VaultPassword ai)
        {
            VaultPasswordId = ai.VaultPasswordId;
            UpdateData(ai);
        }
        /// <summary>
        /// Passes the stored ciphertext through unchanged, unlike the tech-password version;
        /// VaultId and the credential guid are not among the fields set.
        /// </summary>
        public RESTData.VaultPassword ToRESTDataVaultPassword()
        {
            return new RESTData.VaultPassword()
            {
                CreatedDateTime = this.LastChanged,
                Description = this.Description,
                Name = this.Name,
                EncryptedPassword = this.EncryptedPassword,
                EncryptedUserName = this.EncryptedUserName,
                EncryptedSecondFactor = this.EncryptedSecondFactor,
                Site = this.Site,
                AccountLeaf = this.AccountLeaf,
                VaultPasswordId = this.VaultPasswordId
            };
        }
        public static IEnumerable<UnencryptedVaultPassword> FromRestData(IEnumerable<RESTData.VaultPassword> eads)
        {
            return eads.Select(ead => new UnencryptedVaultPassword(ead));
        }

        /// <summary>
        /// Reports usage by VaultPasswordId, signed with MainKeys even though the secrets use
        /// VaultKeys.
        /// </summary>
        public override void PostUsage(string usageType)
        {
            CentralHost.tech.PostVaultPasswordUsageSigned(VaultPasswordId, usageType, MainKeys.RSAWrapper);
        }
    }
    /// <summary>
    /// Wraps a REST vault record; the vault counts as shared when the record carries a non-empty
    /// encrypted private key.
    /// </summary>
    public class VaultData
    {
        public RESTData.Vault? Vault { get; set; } = null;
        public string? EncryptedPrivateKey { get { return Vault?.EncryptedPrivateKey; } }
        public bool IsShared { get { return !string.IsNullOrEmpty(Vault?.EncryptedPrivateKey); } }
        public string SelectionDescription
        {
            get
            {
                if (Vault == null)
                {
                    return "";
                }
                // A missing description is shown as "Description Empty"; a missing vault gives "".
                return $"{Vault.Name} ({Vault.Description ?? "Description Empty"})";
            }
        }
        public bool IsKeyDecryptable = false;
        /// <summary>
        /// Tries a full decryption and discards the result; an empty key gives false, and any
        /// exception thrown by DecryptS is turned into false.
        /// </summary>
        public static bool TestDecryptable(Telreria.TechClient.KeysAES techKeys, string EncryptedPrivateKey)
        {
            if (string.IsNullOrEmpty(EncryptedPrivateKey))
            {
                return false;
            }
            try
            {
                techKeys.DecryptS(EncryptedPrivateKey);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
    /// <summary>
    /// An archived copy of a managed account, filled from the archive record plus the live account
    /// it belongs to.
    /// </summary>
    public class UnencryptedArchiveAccountInfo : UnencryptedManagedAccount
    {
        public DateTime DateCreated { get; set; }
        public DateTime DateArchived { get; set; }
        /// <summary>
        /// Sets fewer fields than the inherited UpdateData: AccountType, Status and AgentType keep
        /// their defaults, so NormalizedUserName never adds the machine prefix, which needs an
        /// AccountType containing LocalMachine. DomainId comes from the live account, so usage is
        /// reported against it.
        /// </summary>
        public void UpdateData(RESTData.ArchiveAccountInfo ai, UnencryptedManagedAccount originalAccount)
        {
            DateCreated = ai.CreatedDateTime.ToLocalTime();
            DateArchived = ai.ArchivedDateTime.ToLocalTime();
            this.LastChanged = ai.CreatedDateTime.ToLocalTime();
            this.EncryptedUserName = ai.EncryptedUserName;
            this.EncryptedPassword = ai.EncryptedPassword;
            this.EncryptedSecondFactor = ai.EncryptedSecondFactor;
            this.DomainName = ai.DomainName;
            this.MachineName = ai.MachineName;
            this.FriendlyName = ai.FriendlyName;
            this.RmmName = ai.RmmName;
            this.DomainId = originalAccount.DomainId;
        }
        public UnencryptedArchiveAccountInfo() { }
        public UnencryptedArchiveAccountInfo(RESTData.ArchiveAccountInfo tp, UnencryptedManagedAccount originalAccount)
        {
            UpdateData(tp, originalAccount);
        }
        public static IEnumerable<UnencryptedArchiveAccountInfo> FromRestData(
            UnencryptedManagedAccount originalAccount,
            IEnumerable<RESTData.ArchiveAccountInfo> ais)
        {
            return ais.Select(ai => new UnencryptedArchiveAccountInfo(ai, originalAccount));
        }
        public override void PostUsage(string usageType)
        {
            // Reported against the live account's id, with "history" appended to the usage type,
            // so "X" becomes "Xhistory".
            CentralHost.tech.PostAccountUsageSigned(DomainId, usageType + "history", MainKeys.RSAWrapper);
        }
    }
    /// <summary>
    /// An archived copy of a tech password, tied to its live entry through TechPasswordId.
    /// </summary>
    public class UnencryptedArchiveTechPassword
    : UnencryptedTechAccount
    {
        public DateTime DateCreated { get; set; }
        public DateTime DateArchived { get; set; }

        public override string[] GetCredential(Consts.GetWhat getWhat)
        {
            switch (getWhat)
            {
                case Consts.GetWhat.UserName: return [UserName, ""];
                case Consts.GetWhat.Password: return ["", Password];
                case Consts.GetWhat.Both: return [UserName, Password];
                case Consts.GetWhat.OTP: return [OTPCode, ""];
            }
            throw new Exception("Called GetCredential with no credentialType.");
        }
        /// <summary>
        /// TechPasswordId comes from the live entry; Guid, LastChanged and IsOld are not set here
        /// and keep their defaults.
        /// </summary>
        public void UpdateData(RESTData.TechPasswordArchive tp, UnencryptedTechAccount originalAccount)
        {
            DateCreated = tp.CreatedDateTime.ToLocalTime();
            DateArchived = tp.ArchivedDateTime.ToLocalTime();
            Name = tp.Name;
            Site = tp.Site;
            Description = tp.Description;
            EncryptedUserName = tp.EncryptedUserName;
            EncryptedPassword = tp.EncryptedPassword;
            EncryptedSecondFactor = tp.EncryptedSecondFactor;
            TechPasswordId = originalAccount.TechPasswordId;
        }
        /// <summary>
        /// There is no parameterless constructor, so each instance needs an archive record and the
        /// live entry it belongs to.
        /// </summary>
        public UnencryptedArchiveTechPassword(RESTData.TechPasswordArchive tp, UnencryptedTechAccount originalAccount)
        {
            UpdateData(tp, originalAccount);
        }
        /// <summary>
        /// Lazy: each enumeration builds new archive objects that share the same live entry.
        /// </summary>
        public static IEnumerable<UnencryptedArchiveTechPassword> FromRestData(
            UnencryptedTechAccount originalAccount,
            IEnumerable<RESTData.TechPasswordArchive> ais)
        {
            return ais.Select(ai => new UnencryptedArchiveTechPassword(ai, originalAccount));
        }

        public override void UpdateSearchHash()
        {
            var parts = new List<string>() { Name, Site, Description }.Where(part => part != string.Empty && part != null);
            SearchHash = parts.Select(part => part.Trim().ToLower()).ToList();
        }

        public override void PostUsage(string usageType)
        {
            // Reported through the tech-password call, as the live entry is, with the suffix
            // "history".
            CentralHost.tech.PostTechPasswordUsageSigned(TechPasswordId, usageType + "history", MainKeys.RSAWrapper);
        }
    }
}
