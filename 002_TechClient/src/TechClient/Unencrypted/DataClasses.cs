using RESTData;
using Telreria.TechClient;
using static Telreria.Consts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Documents;
using Telreria.Unencrypted;
using System.Runtime.InteropServices;
using System.Windows;
using System.ComponentModel;
using System.Windows.Controls;

namespace TechClient.Unencrypted
{
    /// <summary>
    /// This class is used to work with a fully decrypted ManagedAccount as defined by the REST Api.
    /// </summary>
    public class UnencryptedManagedAccount : UnencryptedAccount
    {
        public int DomainId { get; set; }
        /// <summary> Decrypted DomainName. </summary>
        public string DomainName { get; set; } = string.Empty;
        /// <summary> Decrypted MachineName. </summary>
        public string MachineName { get; set; } = string.Empty;
        /// <summary> Decrypted FriendlyName. </summary>
        public string FriendlyName { get; set; } = string.Empty;
        /// <summary> Decrypted RmmName. </summary>
        public string RmmName { get; set; } = string.Empty;
        public string AccountType { get; set; }
        public string Status { get; set; }
        public string AgentType { get; set; }
        public string AccountLeaf {get;set;}
        public Guid AgentGuid { get; set; }
        private string? normalizedUserName = null;
        public string NormalizedUserName 
        {
            get
            {
                // Computed once on first read and then cached; changing UserName, AccountType or
                // MachineName afterwards does not refresh it, so later GetCredential results keep
                // the first value until UpdateData clears it on a refresh from the server.
                if (normalizedUserName == null)
                {
                    normalizedUserName = NormalizeAccountInfoUsername(UserName, AccountType, MachineName);
                }
                return normalizedUserName;
            }
        }

        /// <summary>
        /// Used to set the cached item used in search text searches.
        /// </summary>
        public override void UpdateSearchHash()
        {
            // Empty and null parts are dropped before Trim and ToLower, so a null field never
            // throws here and the search list can be shorter than four entries.
            var sih = new List<string>() { DomainName, FriendlyName, MachineName, RmmName }
              .Where(part => part != string.Empty && part != null)
              .Select(part => part.Trim().ToLower());

            SearchHash = sih.ToList();
        }

        /// <summary>
        /// Returns a credential of the desired type.
        /// </summary>
        /// <param name="getWhat"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public override string[] GetCredential(GetWhat getWhat)
        {
            // Every branch returns a two-element array of user name then password (or OTP code in
            // the first slot); callers can index 0 and 1 without checking length.
            switch (getWhat)
            {
                case GetWhat.Both:
                    return new string[2] { NormalizedUserName, Password };
                case GetWhat.BothNoDomain:
                    // Strips only a trailing "@suffix" and a leading "MachineName\" prefix, so a
                    // prefix naming any other machine or domain is kept.
                    return new string[2] { StripDomainFromUsername(), Password };
                case GetWhat.BothUPN:
                    // Built from MachineName, not DomainName. For user "bob" on machine "PC1" this
                    // gives "bob@PC1".
                    return new string[2] { GetUPNUsername(), Password };
                case GetWhat.BothSAM:
                    // For user "PC1\bob" on machine "PC1" the stripped name is "bob", so this
                    // gives "PC1\bob" again rather than doubling the prefix.
                    return new string[2] { GetSAMUsername(), Password };
                case GetWhat.UserName:
                    return new string[2] { NormalizedUserName, "" };
                case GetWhat.UserNameUPN:
                    return new string[2] { GetUPNUsername(), "" };
                case GetWhat.UserNameSAM:
                    return new string[2] { GetSAMUsername(), "" };
                case GetWhat.UserNameNoDomain:
                    return new string[2] { StripDomainFromUsername(), "" };
                case GetWhat.Password:
                    return new string[2] { "", Password };
                case GetWhat.OTP:
                    return new string[2] { OTPCode, "" };

                default:
                    // Thrown for any GetWhat value not listed above, so a newly added enum member
                    // needs its own case here.
                    throw new Exception("Called GetCredential with no credentialType.");
            }
        }

        /// <summary>
        /// Empty constructor.
        /// </summary>
        public UnencryptedManagedAccount() { }

        /// <summary>
        /// Copy constructor.
        /// </summary>
        /// <param name="src"></param>
        public UnencryptedManagedAccount(UnencryptedManagedAccount src)
        {
            // Unlike the AccountInfo path, this copies DomainId and IsHidden but not IsPolling or
            // TimesPolled, and the cached normalized name starts empty again.
            DomainId = src.DomainId;
            IsHidden = src.IsHidden;
            LastChanged = src.LastChanged;
            EncryptedUserName = src.EncryptedUserName;
            EncryptedPassword = src.EncryptedPassword;
            EncryptedSecondFactor = src.EncryptedSecondFactor;
            AccountLeaf = src.AccountLeaf;
            DomainName = src.DomainName;
            MachineName = src.MachineName;
            FriendlyName = src.FriendlyName;
            RmmName = src.RmmName;
            AccountType = src.AccountType;
            Status = src.Status;
            AgentType = src.AgentType;
            AgentGuid = src.AgentGuid;
        }

        public void UpdateData(AccountInfo src)
        {
            // The server timestamp is converted to local time here; code that writes LastChanged
            // back should expect local time, not UTC.
            LastChanged = src.CreatedDateTime.ToLocalTime();
            EncryptedUserName = src.EncryptedUserName;
            EncryptedPassword = src.EncryptedPassword;
            EncryptedSecondFactor = src.EncryptedSecondFactor;
            AccountLeaf = src.AccountLeaf;
            DomainName = src.DomainName;
            MachineName = src.MachineName;
            FriendlyName = src.FriendlyName;
            RmmName = src.RmmName;
            AccountType = src.AccountType;
            Status = src.Status;
            AgentType = src.AgentType;
            // AgentGuid is filled from the source's DomainGuid; no AgentGuid is read from
            // AccountInfo.
            AgentGuid = src.DomainGuid;
            normalizedUserName = null;
        }

        /// <summary>
        /// Copy constructor with AccountInfo, which is a partial copy of ManagedAccount
        /// </summary>
        /// <param name="src"></param>
        public UnencryptedManagedAccount(AccountInfo src)
        {
            // DomainId and IsHidden are set only at construction, so a later UpdateData call
            // leaves them unchanged.
            DomainId = src.DomainId;
            IsHidden = src.IsHidden;
            UpdateData(src);
        }

        /// <summary>
        /// Return IEnum of Decrypted Objects from REST Data version.
        /// </summary>
        public static IEnumerable<UnencryptedManagedAccount> FromRestData(IEnumerable<AccountInfo> ais)
        {
            // Deferred LINQ: a new object is built each time the result is enumerated, so
            // enumerating twice gives two separate sets of instances.
            return ais.Select(ai=> new UnencryptedManagedAccount(ai));
        }

        /// <summary>
        /// Given a username and acount type, return the expected version of the username.  
        /// 
        /// What counts as a username varies by rule and should
        /// ideally also be handled in the core, but this should get us most of the way there.
        /// </summary>
        /// <param name="UserName"></param>
        /// <param name="AccountType"></param>
        public static string NormalizeAccountInfoUsername(string UserName, string AccountType, string MachineName = "")
        {
            // The machine prefix is added only when MachineName and AccountType are both
            // non-empty, AccountType contains the local-machine marker, and the name has no "\" or
            // "@". A null UserName throws once the first three checks pass. Example: "admin" with
            // machine "PC1" becomes "PC1\admin", while "PC1\admin" and "admin@x" are returned as
            // they are.
            if(
                (string.IsNullOrEmpty(MachineName) == false) && 
                (string.IsNullOrEmpty(AccountType) == false)&&
                (AccountType.Contains(Telreria.Consts.AccountType.LocalMachine))&&
                (UserName.Contains(@"\") == false) &&
                (UserName.Contains("@") == false)
            )
            {
                return MachineName + @"\" + UserName;
            }
            else
            {
                return UserName;
            }
        }

        public static string StripDomainFromUsername(string UserName, string MachineName = "")
        {
            string r = UserName;

            // The text after the first "@" is dropped, so "bob@corp" becomes "bob". An empty name
            // before the "@" gives an empty string.
            if (r.Contains("@"))
            {
                r = r.Substring(0, r.IndexOf('@'));
            }

            // With the default empty MachineName this tests for a leading "\" only, so a name like
            // "DOM\bob" keeps its prefix.
            if (r.StartsWith(MachineName + @"\"))
            {
                r = r.Substring((MachineName + @"\").Length);
            }

            return r;
        }

        /// <summary>
        /// Return username without any domain information if that information can be detected
        /// from the username string.  Used in GetCredential()
        /// </summary>
        /// <returns></returns>
        public string StripDomainFromUsername()
        {
            return StripDomainFromUsername(NormalizedUserName, MachineName);
        }

        public string GetSAMUsername()
        {
            // An empty MachineName gives a name starting with a bare "\".
            return MachineName + @"\" + StripDomainFromUsername();
        }

        public string GetUPNUsername()
        {
            return StripDomainFromUsername() + "@" + MachineName;
        }
        public bool IsPolling { get; set; }
        public int TimesPolled { get; set; }
        public override void PostUsage(string usageType) { } // the older screens post usage through CentralHost themselves
    }

    /// <summary>
    /// This class is used to work with a fully decrypted TechPassword as returned by the REST Api
    /// </summary>
    public class UnencryptedTechAccount : UnencryptedAccount
    {
        public int TechPasswordId { get; set; }
        /// <summary> Decrypted Name. </summary>
        public string Name { get; set; } = "";
        /// <summary> Decrypted Description. </summary>
        public string Description { get; set; } = "";
        /// <summary> Decrypted Site. </summary>
        public string Site { get; set; } = "";
        /// <summary> Decrypted Guid.  Not persisted locally and thus not reset on load. </summary>
        public string Guid { get; set; } = "";
        /// <summary> Set by the edit dialog when OK finds a field changed. </summary>
        public bool Changed;

        /// <summary>
        /// Null means the value is not yet computed. UpdateData resets it, but editing Site does
        /// not, so set IsSiteURI explicitly after editing Site.
        /// </summary>
        private bool? isSiteURI = null;
        public bool IsSiteURI
        {
            get
            {
                if (isSiteURI == null)
                {
                    isSiteURI = IsURIValid(Site);
                }
                return isSiteURI.Value;
            }
            set
            {
                isSiteURI = value;
            }
        }

        /// <summary>
        /// Used to set the cached item used in search text searches.
        /// </summary>
        public override void UpdateSearchHash()
        {
            var sih = new List<string>() { Name, Site, Description }
                .Where(part => part != string.Empty && part != null )
                .Select(part => part.Trim().ToLower() );

            SearchHash = sih.ToList();
        }

        /// <summary>
        /// Empty constructor for serializing
        /// </summary>
        public UnencryptedTechAccount()
        {

        }

        /// <summary>
        /// Copy Constructor for this class.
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

        /// <summary>
        /// TechPasswordId and Guid are not touched, so an existing local object keeps its identity
        /// across refreshes.
        /// </summary>
        public void UpdateData(TechPassword tp)
        {
            LastChanged = tp.CreatedDateTime.ToLocalTime();
            EncryptedUserName = tp.EncryptedUserName;
            EncryptedPassword = tp.EncryptedPassword;
            EncryptedSecondFactor = tp.EncryptedSecondFactor;
            Name = tp.Name;
            Description = tp.Description;
            Site = tp.Site;
            isSiteURI = null;
        }

        /// <summary>
        /// Constructor based on TechPassword object
        /// </summary>
        /// <param name="tp"></param>
        public UnencryptedTechAccount(TechPassword tp)
        {
            TechPasswordId = tp.TechPasswordId;
            UpdateData(tp);
        }

        /// <summary>
        /// The three secrets are re-encrypted from the decrypted values with the "Tech" key, so
        /// MainWindow.Keys must be loaded before this is called. Guid is not carried over.
        /// </summary>
        public TechPassword ToRESTDataTechPassword()
        {
            var tp = new TechPassword()
            {
                CreatedDateTime = this.LastChanged,
                Description = this.Description,
                Name = this.Name,
                EncryptedPassword = MainKeys.EncryptS(this.Password, "Tech",""),
                EncryptedUserName = MainKeys.EncryptS(this.UserName, "Tech", ""),
                EncryptedSecondFactor = MainKeys.EncryptS(this.SecondFactor, "Tech", ""),
                Site = this.Site,
                TechPasswordId = this.TechPasswordId
            };
            return tp;
        }

        /// <summary>
        /// Return collection from RESTData Version
        /// </summary>
        public static IEnumerable<UnencryptedTechAccount> FromRestData(IEnumerable<TechPassword> ais)
        {
            return ais.Select(ai => new UnencryptedTechAccount(ai));
        }

        public override void PostUsage(string usageType) { } // the older screens post usage through CentralHost themselves
        public override string[] GetCredential(GetWhat getWhat) => GetCredential(getWhat.ToString());

        /// <summary>
        /// Return selected data for one credential type.
        /// </summary>
        /// <param name="credentialType"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public string[] GetCredential(string credentialType)
        {
            switch (credentialType)
            {
                case "UserName":
                    return new string[2] { this.UserName, "" };
                case "Password":
                    return new string[2] { "", this.Password };
                case "Both":
                    return new string[2] { this.UserName, this.Password };
                case "OTP":
                    return new string[2] { this.OTPCode, "" };

                default:
                    throw new Exception("Called GetCredential with no credentialType.");
            }
        }

    }

    public class TestGuid
    {
        public Guid GuidReal { get; set; }
        public string GuidStringy { get; set; }

        public TestGuid() { }
    }

    public class UnencryptedVaultPassword : UnencryptedAccount
    {
        public int VaultPasswordId { get; set; }
        public int VaultId { get; set; }
        public string VaultName { get; set; }
        public string VaultKeyName 
        {
            get
            {
                // The key name is derived only from VaultId, for example VaultId 12 gives
                // "Vault12". The key id below gives "12".
                return string.Format($"Vault{VaultId}");
            }
        }
        public string VaultKeyId
        {
            get
            {
                return string.Format($"{VaultId}");
            }
        }
        public bool IsShared { get; set; }
        /// <summary>
        /// Unshared vaults return an empty string instead of attempting decryption, so a credential
        /// whose key is absent shows as blank rather than failing.
        /// </summary>
        protected override string TryDecrypt(string value)
        {
            if (!IsShared)
            {
                return "";
            }
            else
            {
                return VaultKeys.TryDecryptS(value, VaultKeyName, VaultKeyId, "Error Decrypting");
            }
        }

        /// <summary>
        /// When the vault key is not shared, the user is told and an empty ciphertext is returned,
        /// so the stored field is overwritten with an empty value.
        /// </summary>
        protected override string TryEncrypt(string value)
        {
            if (IsShared)
            {
                return VaultKeys.EncryptS(value, VaultKeyName, VaultKeyId);
            }
            else
            {
                MainWindow.ShowMessageBox($"Can't encrypt with Vault {VaultId}; the key for that vault is not shared.");
                return "";
            }
        }

        public string AccountLeaf { get; set; }
        public Guid VaultCredentialGuid { get; set; }

        /// <summary> Decrypted Name. </summary>
        public string Name { get; set; } = "";
        /// <summary> Decrypted Description. </summary>
        public string Description { get; set; } = "";
        /// <summary> Decrypted Site. </summary>
        public string Site { get; set; } = "";

        private bool? isSiteURI = null;
        public bool IsSiteURI
        {
            get
            {
                if (isSiteURI == null)
                {
                    isSiteURI = IsURIValid(Site);
                }
                return isSiteURI.Value;
            }
            set
            {
                isSiteURI = value;
            }
        }


        /// <summary>
        /// Used to set the cached item used in search text searches.
        /// </summary>
        public override void UpdateSearchHash()
        {
            var sih = new List<string>() { Name, Site, Description }
                .Where(part => part != string.Empty && part != null)
                .Select(part => part.Trim().ToLower());

            SearchHash = sih.ToList();
        }

        public override void PostUsage(string usageType) { } // the older screens post usage through CentralHost themselves
        public override string[] GetCredential(GetWhat getWhat) => GetCredential(getWhat.ToString());

        /// <summary>
        /// Returns a credential of the desired type.
        /// </summary>
        /// <param name="credentialType"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public string[] GetCredential(string credentialType)
        {
            switch (credentialType)
            {
                case "UserName":
                    return new string[2] { this.UserName, "" };
                case "Password":
                    return new string[2] { "", this.Password };
                case "Both":
                    return new string[2] { this.UserName, this.Password };
                case "OTP":
                    return new string[2] { this.OTPCode, "" };

                default:
                    throw new Exception("Called GetCredential with no credentialType.");
            }
        }

        /// <summary>
        /// Empty constructor for serializing
        /// </summary>
        public UnencryptedVaultPassword()
        {

        }

        /// <summary>
        /// Copy Constructor for this class.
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

        public void UpdateData(VaultPassword ai)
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
            // IsShared reflects the key store at the time of this call. It must run after VaultId
            // is assigned above, because the key name and id are derived from it.
            IsShared = VaultKeys.HasKey(VaultKeyName, VaultKeyId);
        }

        /// <summary>
        /// Constructor based on VaultPassword object
        /// </summary>
        /// <param name="ai"></param>
        public UnencryptedVaultPassword(VaultPassword ai)
        {
            // VaultPasswordId is set only at construction and is not refreshed by UpdateData.
            VaultPasswordId = ai.VaultPasswordId;
            UpdateData(ai);
        }

        /// <summary>
        /// Passes the existing ciphertext through without re-encrypting it. VaultId, VaultName and
        /// the credential GUID are not included.
        /// </summary>
        public VaultPassword ToRESTDataVaultPassword()
        {
            var tp = new VaultPassword()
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
            return tp;
        }

        /// <summary>
        /// Return collection from RESTData Version
        /// </summary>
        public static IEnumerable<UnencryptedVaultPassword> FromRestData(IEnumerable<VaultPassword> eads)
        {
            return eads.Select(ead => new UnencryptedVaultPassword(ead));
        }
    }

    public class VaultData
    {
        public bool IsKeyDecryptable = false;
        public Vault Vault {get;set;}

        public string EncryptedPrivateKey
        {
            get
            {
                return Vault.EncryptedPrivateKey;
            }
        }

        public bool IsShared
        {
            get
            {
                // A vault counts as shared whenever it carries any encrypted private key, whether
                // or not this client can decrypt it; see TestDecryptable for that check.
                return (!string.IsNullOrEmpty(Vault.EncryptedPrivateKey));
            }
        }

        public string SelectionDescripton
        {
            get
            {
                // A null description is shown as "Description Empty". A null Name is concatenated
                // as an empty string.
                return Vault.Name + " (" + (Vault.Description ?? "Description Empty") + ")";
            }
        }

        /// <summary>
        /// The decrypted result is thrown away; only whether decryption throws is used. Any
        /// exception, for any reason, is reported as false.
        /// </summary>
        public static bool TestDecryptable(KeysAES techKeys, string EncryptedPrivateKey)
        {
            if (string.IsNullOrEmpty(EncryptedPrivateKey)) 
            {
                return false;
            }
            try
            {
                techKeys.DecryptS(EncryptedPrivateKey, "Tech", "");
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// This class is used to work with a fully decrypted TechPasswordArchive 
    /// as defined by the REST Api.
    /// </summary>
    public class UnencryptedArchiveTechPassword : UnencryptedAccount
    {
        /// <summary> Decrypted Name. </summary>
        public string Name { get; set; } = "";
        /// <summary> Decrypted Site. </summary>
        public string Site { get; set; } 
        /// <summary> Decrypted Description. </summary>
        public string Description { get; set; }

        /// <summary> Decrypted DateTimeCreated. </summary>
        public DateTime DateCreated { get; set; }

        /// <summary> Decrypted DateTimeArchived. </summary>
        public DateTime DateArchived { get; set; }

        public override void PostUsage(string usageType) { } // the older screens post usage through CentralHost themselves
        public override string[] GetCredential(GetWhat getWhat) => GetCredential(getWhat.ToString());

        /// <summary>
        /// Returns a credential of the desired type.
        /// </summary>
        /// <param name="credentialType"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public string[] GetCredential(string credentialType)
        {
            switch (credentialType)
            {
                case "UserName":
                    return new string[2] { this.UserName, "" };
                case "Password":
                    return new string[2] { "", this.Password };
                case "Both":
                    return new string[2] { this.UserName, this.Password };
                case "OTP":
                    return new string[2] { this.OTPCode, "" };

                default:
                    throw new Exception("Called GetCredential with no credentialType.");
            }
        }

        /// <summary>
        /// Constructor for deserialization
        /// </summary>
        public UnencryptedArchiveTechPassword()
        {

        }

        /// <summary>
        /// Given an TechPasswordArchive object, unload it into this fully decrypted object.
        /// </summary>
        /// <param name="tp"></param>
        public void UpdateData(TechPasswordArchive tp)
        {
            DateCreated = tp.CreatedDateTime.ToLocalTime();
            DateArchived = tp.ArchivedDateTime.ToLocalTime();
            Name = tp.Name;
            Site = tp.Site;
            Description = tp.Description;
            EncryptedUserName = tp.EncryptedUserName;
            EncryptedPassword = tp.EncryptedPassword;
            EncryptedSecondFactor = tp.EncryptedSecondFactor;
        }

        /// <summary>
        /// Construct an Unencrypted AccountInfo from the REST Data
        /// </summary>
        /// <param name="tp"></param>
        public UnencryptedArchiveTechPassword(TechPasswordArchive tp)
        {
            UpdateData(tp);
        }

        /// <summary>
        /// Return collection from RESTData Version
        /// </summary>
        public static IEnumerable<UnencryptedArchiveTechPassword> FromRestData(IEnumerable<TechPasswordArchive> ais)
        {
            return ais.Select(ai => new UnencryptedArchiveTechPassword(ai));
        }

        /// <summary>
        /// Used to set the cached item used in search text searches.
        /// </summary>
        public override void UpdateSearchHash()
        {
            var sih = new List<string>() { Name, Site, Description }
                .Where(part => part != string.Empty && part != null)
                .Select(part => part.Trim().ToLower());

            SearchHash = sih.ToList();
        }
    }

    /// <summary>
    /// This class is used to work with a fully decrypted ArchiveAccountInfo as returned by the REST Api
    /// </summary>
    public class UnencryptedArchiveAccountInfo : UnencryptedManagedAccount
    {
        /// <summary> Decrypted DateTimeCreated. </summary>
        public DateTime DateCreated { get; set; }

        /// <summary> Decrypted DateTimeArchived. </summary>
        public DateTime DateArchived { get; set; }

        /// <summary>
        /// Update the fields in this class from the data in an ArchiveAccountInfo object
        /// </summary>
        /// <param name="ai"></param>
        public void UpdateData(ArchiveAccountInfo ai)
        {
            DateCreated = ai.CreatedDateTime.ToLocalTime();
            DateArchived = ai.ArchivedDateTime.ToLocalTime();
            // LastChanged takes the creation time. DomainId, AccountType and the other account
            // fields are not set here, so NormalizedUserName never adds a machine prefix for
            // archived items.
            LastChanged = ai.CreatedDateTime.ToLocalTime();
            EncryptedUserName = ai.EncryptedUserName;
            EncryptedPassword = ai.EncryptedPassword;
            EncryptedSecondFactor = ai.EncryptedSecondFactor;
            DomainName = ai.DomainName;
            MachineName = ai.MachineName;
            FriendlyName = ai.FriendlyName;
            RmmName = ai.RmmName;
        }

        public UnencryptedArchiveAccountInfo()
        {

        }

        /// <summary>
        /// Construct an Unencrypted AccountInfo from the REST Data
        /// </summary>
        /// <param name="tp"></param>
        public UnencryptedArchiveAccountInfo(ArchiveAccountInfo tp)
        {
            UpdateData(tp);
        }

        /// <summary>
        /// Return collection from RESTData Version
        /// </summary>
        public static IEnumerable<UnencryptedArchiveAccountInfo> FromRestData(IEnumerable<ArchiveAccountInfo> ais)
        {
            return ais.Select(ai => new UnencryptedArchiveAccountInfo(ai));
        }
    }

    public class UnencryptedArchiveVaultPassword : UnencryptedAccount
    {
        /// <summary> Decrypted Name. </summary>
        public string Name { get; set; }
        /// <summary> Decrypted Site. </summary>
        public string Site { get; set; }
        /// <summary> Decrypted Description. </summary>
        public string Description { get; set; }

        /// <summary> Decrypted DateTimeCreated. </summary>
        public DateTime DateCreated { get; set; }

        /// <summary> Decrypted DateTimeArchived. </summary>
        public DateTime DateArchived { get; set; }


        public int VaultId { get; set; }
        public string VaultName { get; set; }
        public string VaultKeyName
        {
            get
            {
                return string.Format($"Vault{VaultId}");
            }
        }
        public string VaultKeyId
        {
            get
            {
                return string.Format($"{VaultId}");
            }
        }
        public bool IsShared { get; set; }
        protected override string TryDecrypt(string value)
        {
            if (!IsShared)
            {
                return "";
            }
            else
            {
                return VaultKeys.TryDecryptS(value, VaultKeyName, VaultKeyId, "Error Decrypting");
            }
        }

        /// <summary>
        /// Mirrors TryEncrypt in the shared vault class: it returns an empty string and shows a
        /// message when the vault key is not held.
        /// </summary>
        private string TrySet(string value)
        {
            if (IsShared)
            {
                return VaultKeys.EncryptS(value, VaultKeyName, VaultKeyId);
            }
            else
            {
                MainWindow.ShowMessageBox($"Can't encrypt with Vault {VaultId}; the key for that vault is not shared.");
                return "";
            }
        }

        /// <summary>
        /// These properties hide the base members instead of overriding them, so code that reaches
        /// the object through an UnencryptedAccount reference uses the base versions.
        /// </summary>
        public string UserName 
        { 
            get
            {
                return TryDecrypt(EncryptedUserName);
            }
            set
            {
                this.EncryptedUserName = TrySet(value);
            }
        }
        public string Password
        {
            get
            {
                return TryDecrypt(EncryptedPassword);
            }
            set
            {
                this.EncryptedPassword = TrySet(value);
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
                this.EncryptedSecondFactor = TrySet(value);
            }
        }

        /// <summary>
        /// Used to set the cached item used in search text searches.
        /// </summary>
        public override void UpdateSearchHash()
        {
            var sih = new List<string>() { Name, Site, Description }
                .Where(part => part != string.Empty && part != null)
                .Select(part => part.Trim().ToLower());

            SearchHash = sih.ToList();
        }

        public override void PostUsage(string usageType) { } // the older screens post usage through CentralHost themselves
        public override string[] GetCredential(GetWhat getWhat) => GetCredential(getWhat.ToString());

        /// <summary>
        /// Returns a credential of the desired type.
        /// </summary>
        /// <param name="credentialType"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public string[] GetCredential(string credentialType)
        {
            switch (credentialType)
            {
                case "UserName":
                    return new string[2] { this.UserName, "" };
                case "Password":
                    return new string[2] { "", this.Password };
                case "Both":
                    return new string[2] { this.UserName, this.Password };
                case "OTP":
                    return new string[2] { this.OTPCode, "" };

                default:
                    throw new Exception("Called GetCredential with no credentialType.");
            }
        }

        /// <summary>
        /// Empty constructor for serializing
        /// </summary>
        public UnencryptedArchiveVaultPassword()
        {

        }

        /// <summary>
        /// Given a VaultPasswordArchive object, unload it into this fully decrypted object.
        /// </summary>
        /// <param name="tp"></param>
        public void UpdateData(VaultPasswordArchive tp)
        {
            DateCreated = tp.CreatedDateTime.ToLocalTime();
            DateArchived = tp.ArchivedDateTime.ToLocalTime();
            Name = tp.Name;
            Site = tp.Site;
            Description = tp.Description;
            EncryptedUserName = tp.EncryptedUserName;
            EncryptedPassword = tp.EncryptedPassword;
            EncryptedSecondFactor = tp.EncryptedSecondFactor;
            VaultId = tp.VaultId;

            // Must follow the VaultId assignment because the key lookup uses the derived name and
            // id.
            if (VaultKeys.HasKey(VaultKeyName, VaultKeyId))
            {
                IsShared = true;
            }
            else
            {
                IsShared = false;
            }
        }

        /// <summary>
        /// Construct an Unencrypted VaultPasswordArchive from the REST Data
        /// </summary>
        /// <param name="tp"></param>
        public UnencryptedArchiveVaultPassword(VaultPasswordArchive tp)
        {
            UpdateData(tp);
        }

        /// <summary>
        /// Return collection from RESTData Version
        /// </summary>
        public static IEnumerable<UnencryptedArchiveVaultPassword> FromRestData(IEnumerable<VaultPasswordArchive> ais)
        {
            return ais.Select(ai => new UnencryptedArchiveVaultPassword(ai));
        }
    }

    public class VaultCredentialData : Telreria.DataRow
    {
        public string Name { get; set; }
        public string Site { get; set; }
        public string Description { get; set; }
        public DateTime CreatedDateTime { get; set; }
        public string AccountLeaf { get; set; }
        public VaultCredentialData(VaultPassword p)
        {
            Name = p.Name;
            Site = p.Site;
            Description = p.Description;
            CreatedDateTime = p.CreatedDateTime.ToLocalTime();
            AccountLeaf = p.AccountLeaf;
        }
    }

    public class VaultShareMessageRow : Telreria.DataRow
    {
        public VaultShareRequestMessage Original;
        public string ShareByManagerEmail { get; set; }
        public string VaultName { get; set; }
        public string Description { get; set; }
        public string TechEmail { get; set; }
        public string TechUserName { get; set; }
        public DateTime ShareRequestDateTime { get; set; }
        public List<VaultCredentialData> VaultCredentials { get; set; }
        public string VaultKeyName
        {
            get
            {
                // Dereferences Original, which stays null after the parameterless constructor, so
                // these properties then throw.
                return string.Format($"Vault{Original.Vault.VaultId}");
            }
        }
        public string VaultKeyId
        {
            get
            {
                return string.Format($"{Original.Vault.VaultId}");
            }
        }
        public VaultShareMessageRow()
        {
            
        }

        public VaultShareMessageRow(VaultShareRequestMessage vsrm)
        {
            Original = vsrm;
            ShareByManagerEmail = vsrm.Request.ShareByManagerEmail;
            ShareRequestDateTime = vsrm.Request.ShareRequestDateTime.ToLocalTime();
            VaultName = vsrm.Vault.Name;
            Description = vsrm.Vault.Description;
            TechEmail = vsrm.Tech.Email;
            TechUserName = vsrm.Tech.Name;
            // A null Credentials list on the message throws here.
            VaultCredentials = vsrm.Credentials.Select(c => new VaultCredentialData(c)).ToList();
        }

        public static IEnumerable<VaultShareMessageRow> FromRestData(IEnumerable<VaultShareRequestMessage> ais)
        {
            return ais.Select(ai => new VaultShareMessageRow(ai));
        }
    }

}
