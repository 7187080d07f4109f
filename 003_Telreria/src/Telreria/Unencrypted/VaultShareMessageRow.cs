/*
 * Flattens REST vault share request messages into row objects. Request, vault and tech details
 * become flat properties, and each credential becomes a VaultCredentialData. The original message
 * is kept so the vault key name and id can be derived from it.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Telreria.Unencrypted

{
    /// <summary>
    /// Copies only descriptive fields and AccountLeaf from the REST record. The creation time is
    /// shifted to local time.
    /// </summary>
    public class VaultCredentialData : DataRow
    {

        public string Name { get; set; }
        public string Site { get; set; }
        public string Description { get; set; }
        public DateTime CreatedDateTime { get; set; }
        public string AccountLeaf { get; set; }

        public VaultCredentialData(RESTData.VaultPassword p)
        {
            this.Name = p.Name;
            this.Site = p.Site;
            this.Description = p.Description;
            this.CreatedDateTime = p.CreatedDateTime.ToLocalTime();
            this.AccountLeaf = p.AccountLeaf;
        }
    }

    public class VaultShareMessageRow : DataRow
    {
        /// <summary>
        /// Kept so VaultKeyName and VaultKeyId can read the vault id later.
        /// </summary>
        public RESTData.VaultShareRequestMessage Original;

        public VaultShareMessageRow(RESTData.VaultShareRequestMessage vsrm)
        {
            this.Original = vsrm;
            this.ShareByManagerEmail = vsrm.Request.ShareByManagerEmail;
            this.VaultName = vsrm.Vault.Name;
            this.Description = vsrm.Vault.Description;
            this.TechEmail = vsrm.Tech.Email;
            this.TechUserName = vsrm.Tech.Name;
            this.ShareRequestDateTime = vsrm.Request.ShareRequestDateTime.ToLocalTime();
            // ToList builds the credential rows once here, not on each read.
            this.VaultCredentials = vsrm.Credentials.Select(c => new VaultCredentialData(c)).ToList();
        }

        public string ShareByManagerEmail { get; set; }
        public string VaultName { get; set; }
        public string Description { get; set; }
        public string TechEmail { get; set; }
        public string TechUserName { get; set; }
        public DateTime ShareRequestDateTime { get; set; }
        public List<VaultCredentialData> VaultCredentials { get; set; }

        /// <summary>
        /// For vault id 42, these give "Vault42" and "42".
        /// </summary>
        public string VaultKeyName { get { return $"Vault{Original.Vault.VaultId}"; } }
        public string VaultKeyId { get { return $"{Original.Vault.VaultId}"; } }

        /// <summary>
        /// The query is deferred, so rows are rebuilt each time the result is enumerated.
        /// </summary>
        public static IEnumerable<VaultShareMessageRow> FromRestData(IEnumerable<RESTData.VaultShareRequestMessage> ais)
        {
            return from ai in ais select new VaultShareMessageRow(ai);
        }
    }
}
