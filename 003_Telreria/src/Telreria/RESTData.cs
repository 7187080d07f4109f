/*
 * Plain data-transfer classes with public get/set properties and no behaviour beyond their
 * defaults, serialized by property name. Non-nullable strings start as "" and Credentials as an
 * empty list, so a field missing from the JSON keeps those values rather than becoming null. Ints
 * start at 0, Guids at Guid.Empty, DateTimes at DateTime.MinValue and bools at false.
 */
namespace RESTData
{
    /// <summary>
    /// The objects the central host and the clients exchange as JSON; property names are the wire
    /// names.
    /// </summary>
    public class SimpleReturn
    {
        /// <summary>
        /// Success is false unless the sender set it, so a deserialized empty object reads as a
        /// failure.
        /// </summary>
        public bool Success { get; set; }
        public string? Message { get; set; }
        public string? Data { get; set; }
    }

    /// <summary>
    /// The value a call returns when the server gave no answer.
    /// </summary>
    public class SimpleDefault : SimpleReturn
    {
        /// <summary>
        /// Leaves Success false and Message and Data null, the same as the base defaults.
        /// </summary>
        public SimpleDefault() { }
        /// <summary>
        /// Puts the reason for the missing answer in Message; Data stays null.
        /// </summary>
        public SimpleDefault(string message)
        {
            Success = false;
            Message = message;
        }
    }

    /// <summary>
    /// Identifies a tech by name and contact fields together with a public key string; every field
    /// defaults to empty text.
    /// </summary>
    public class Tech
    {
        public string Name { get; set; } = "";
        public string FirstName { get; set; } = "";
        public string LastName { get; set; } = "";
        public string Email { get; set; } = "";
        public string Phone { get; set; } = "";
        public string PublicKey { get; set; } = "";
    }

    public class TechKeyHolding
    {
        public int TechKeyHoldingId { get; set; }
        public string EncryptedTechChallenge { get; set; } = "";
    }

    /// <summary>
    /// Shares TechKeyHoldingId with TechKeyHolding but holds TechChallenge as plain text instead of
    /// EncryptedTechChallenge.
    /// </summary>
    public class TechKeyAnswer
    {
        public int TechKeyHoldingId { get; set; }
        public string TechChallenge { get; set; } = "";
    }

    /// <summary>
    /// Describes one managed account: the numeric and Guid identifiers of its domain, display
    /// names, status text, and three credential fields held only as encrypted strings.
    /// </summary>
    public class AccountInfo
    {
        public int DomainId { get; set; }
        public Guid DomainGuid { get; set; }
        public int TechId { get; set; }
        public string DomainName { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string FriendlyName { get; set; } = "";
        public string RmmName { get; set; } = "";
        public string AccountType { get; set; } = "";
        public string Status { get; set; } = "";
        public string AgentType { get; set; } = "";
        public string AccountLeaf { get; set; } = "";
        public bool IsHidden { get; set; }
        public string EncryptedUserName { get; set; } = "";
        public string EncryptedPassword { get; set; } = "";
        public string EncryptedSecondFactor { get; set; } = "";
        public DateTime CreatedDateTime { get; set; }
        /// <summary>
        /// ForcePasswordRotationRequest and CanForcePasswordRotationRequest are independent flags,
        /// and nothing here ties one to the other.
        /// </summary>
        public bool ForcePasswordRotationRequest { get; set; }
        public bool CanForcePasswordRotationRequest { get; set; }
    }

    /// <summary>
    /// Carries the credential and name fields of AccountInfo plus ArchivedDateTime, but none of its
    /// ids, status or flags.
    /// </summary>
    public class ArchiveAccountInfo
    {
        public DateTime CreatedDateTime { get; set; }
        public DateTime ArchivedDateTime { get; set; }
        public string EncryptedUserName { get; set; } = "";
        public string EncryptedPassword { get; set; } = "";
        public string EncryptedSecondFactor { get; set; } = "";
        public string DomainName { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string FriendlyName { get; set; } = "";
        public string RmmName { get; set; } = "";
    }

    /// <summary>
    /// Holds an int id and a Guid side by side, together with name, description and site text and
    /// three encrypted credential fields.
    /// </summary>
    public class TechPassword
    {
        public int TechPasswordId { get; set; }
        public Guid TechPasswordGuid { get; set; }
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Site { get; set; } = "";
        public string EncryptedUserName { get; set; } = "";
        public string EncryptedPassword { get; set; } = "";
        public string EncryptedSecondFactor { get; set; } = "";
        public DateTime CreatedDateTime { get; set; }
    }

    /// <summary>
    /// The archive form of TechPassword: it drops both ids and adds ArchivedDateTime.
    /// </summary>
    public class TechPasswordArchive
    {
        public DateTime CreatedDateTime { get; set; }
        public DateTime ArchivedDateTime { get; set; }
        public string Name { get; set; } = "";
        public string Site { get; set; } = "";
        public string Description { get; set; } = "";
        public string EncryptedUserName { get; set; } = "";
        public string EncryptedPassword { get; set; } = "";
        public string EncryptedSecondFactor { get; set; } = "";
    }

    /// <summary>
    /// Carries the owning vault's id and name alongside its own id, Guid and credential fields.
    /// </summary>
    public class VaultPassword
    {
        public int VaultPasswordId { get; set; }
        public Guid VaultPasswordGuid { get; set; }
        public int VaultId { get; set; }
        public string VaultName { get; set; } = "";
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Site { get; set; } = "";
        public string AccountLeaf { get; set; } = "";
        public string EncryptedUserName { get; set; } = "";
        public string EncryptedPassword { get; set; } = "";
        public string EncryptedSecondFactor { get; set; } = "";
        public DateTime CreatedDateTime { get; set; }
    }

    /// <summary>
    /// Unlike the other archive classes it keeps VaultId, so archived entries can still be grouped
    /// by vault.
    /// </summary>
    public class VaultPasswordArchive
    {
        public DateTime CreatedDateTime { get; set; }
        public DateTime ArchivedDateTime { get; set; }
        public int VaultId { get; set; }
        public string Name { get; set; } = "";
        public string Site { get; set; } = "";
        public string Description { get; set; } = "";
        public string EncryptedUserName { get; set; } = "";
        public string EncryptedPassword { get; set; } = "";
        public string EncryptedSecondFactor { get; set; } = "";
    }

    public class Vault
    {
        public int VaultId { get; set; }
        public string Name { get; set; } = "";
        /// <summary>
        /// Description and EncryptedPrivateKey are nullable, so they can come back null, while Name
        /// defaults to empty text.
        /// </summary>
        public string? Description { get; set; }
        /// <summary>
        /// The vault's private key encrypted to the calling tech's public key; empty when the vault
        /// is not shared with that tech.
        /// </summary>
        public string? EncryptedPrivateKey { get; set; }
    }

    /// <summary>
    /// Pairs a vault id with one tech's public key and an encrypted vault key string.
    /// </summary>
    public class VaultShareKey
    {
        public int VaultId { get; set; }
        public string TechPublicKey { get; set; } = "";
        public string EncryptedVaultKey { get; set; } = "";
    }

    public class VaultShareRequest
    {
        public int VaultShareRequestId { get; set; }
        public string ShareByManagerEmail { get; set; } = "";
        public DateTime ShareRequestDateTime { get; set; }
    }

    /// <summary>
    /// Bundles a share request with the vault, the tech and the vault's credentials. Request, Vault
    /// and Tech are nullable and may be absent, while Credentials starts as an empty list.
    /// </summary>
    public class VaultShareRequestMessage
    {
        public VaultShareRequest? Request { get; set; }
        public Vault? Vault { get; set; }
        public Tech? Tech { get; set; }
        public List<VaultPassword> Credentials { get; set; } = new();
    }

    public class AccountLeaf
    {
        public string Path { get; set; } = "";
    }

    /// <summary>
    /// Mixes PascalCase and snake_case properties; renaming any of them changes the JSON field
    /// names.
    /// </summary>
    public class SignedRandomData
    {
        public DateTime CreatedDateTime { get; set; }
        public int int_data { get; set; }
        public string DataToSign { get; set; } = "";
        public string string_data { get; set; } = "";
        public DateTime datetime_data { get; set; }
    }

    public class MobileShareRequest
    {
        public Guid ClientGuid { get; set; }
        public string Name { get; set; } = "";
        public DateTime CreatedDateTime { get; set; }
    }

    public class MobileShareResponse
    {
        /// <summary>
        /// The name the phone asks for the response by (MSRName header).
        /// </summary>
        public string Name { get; set; } = "";
        public string UserData { get; set; } = "";
    }

    /// <summary>
    /// What the desktop shows as a QR code for the phone to scan.
    /// </summary>
    public class MobileShareRequestKey
    {
        /// <summary>
        /// Has the same ClientGuid and Name fields as MobileShareRequest, plus the host and a key
        /// string.
        /// </summary>
        public Guid ClientGuid { get; set; }
        public string Host { get; set; } = "";
        public string Name { get; set; } = "";
        public string MobileShareKey { get; set; } = "";
    }

    public class OneTimeShare
    {
        public Guid CredentialGuid { get; set; }
        public string CredentialName { get; set; } = "";
        public string CredentialType { get; set; } = "";
        public string LocalEncryptedUserName { get; set; } = "";
        public string LocalEncryptedPassword { get; set; } = "";
        public string LocalEncryptedSecondFactor { get; set; } = "";
        public string ShareToUserName { get; set; } = "";
    }

    /// <summary>
    /// All flags default to false, so a fresh criteria handed to PasswordGenerator yields an empty
    /// character pool; Length defaults to 0.
    /// </summary>
    public class PasswordCriteria
    {
        public int Length { get; set; }
        public bool IncludeDashes { get; set; }
        public bool IncludeLowerCase { get; set; }
        public bool IncludeNumbers { get; set; }
        public bool IncludeSimilarCharacters { get; set; }
        public bool IncludeSymbols { get; set; }
        public bool IncludeUpperCase { get; set; }
    }
}
