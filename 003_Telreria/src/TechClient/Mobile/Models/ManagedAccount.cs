/*
 * Holds one managed account as the mobile client shows it, with credentials already decrypted by
 * the store, and derives display text from AgentType and Status. IsJIT compares AgentType to the
 * JIT agent type. IsEnabled, JITStatus and JITEnableLabel read Status, whose JIT values begin with
 * "jit.". The two description properties combine these with the AccountType lookups in Consts.
 */
using Telreria;
using System;
using Xamarin.Forms;

namespace TechClient.Mobile.Models
{
    public class ManagedAccount
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string SecondFactor { get; set; }
        public string DomainName { get; set; }
        public string FriendlyName { get; set; }
        public string MachineName { get; set; }
        public string RMMName { get; set; }
        public DateTime LastChanged { get; set; }
        public Guid DomainGuid { get; set; }
        public int DomainId { get; set; }
        public string ManagedAccountId { get; set; }
        public string AccountType { get; set; }
        public string Status { get; set; }
        /// <summary>
        /// Defaults to the managed agent type, so IsJIT is false until a store copies AgentType
        /// from the server record.
        /// </summary>
        public string AgentType { get; set; } = Consts.AgentType.Managed;
        public bool IsHidden { get; set; }
        public bool IsJIT { get {return AgentType == Consts.AgentType.JIT; } }
        public bool IsEnabled
        {
            get
            {
                // A JIT account counts as enabled at the JIT enable status. Any account, JIT or
                // not, also counts as enabled at the plain enable status.
                return ((IsJIT && Status == Consts.AccountStatus.jit_enable) || (Status == Consts.AccountStatus.enable));
            }
        }
        public string JITStatus
        {
            get
            {
                // Only statuses with the "jit." prefix get a label, and any other status gives an
                // empty string. Within the prefix, enable maps to Enabled and enabling maps to
                // Requested. Every other "jit." status, disabling included, maps to Disabled.
                if (Status.StartsWith("jit."))
                {
                    if (Status == Consts.AccountStatus.jit_enable)
                    {
                        return "Enabled";
                    }
                    else if (Status == Consts.AccountStatus.jit_enabling)
                    {
                        return "Requested";
                    }
                    else 
                    {
                        return "Disabled";
                    }
                }
                return "";
            }
        }
        public string JITEnableLabel
        {
            get
            {
                // When the JIT account is disabled or being disabled, the action to offer is
                // Enable. Every other "jit." status, enabled or being enabled, offers Disable.
                if (Status.StartsWith("jit."))
                {
                    if ((Status == Consts.AccountStatus.jit_disable) || (Status == Consts.AccountStatus.jit_disabling))
                    {
                        return "Enable";
                    }
                    else
                    {
                        return "Disable";
                    }
                }
                return "";
            }
        }
        public string AccountShortDescription
        {
            get
            {
                // Appends J for a JIT account or a space otherwise, so both cases add exactly one
                // character after the type code.
                return Consts.AccountType.AccountTypeToCode(AccountType) + (IsJIT?"J":" ");
            }
        }
        public string AccountDescription
        {
            get
            {
                // A JIT account in the enabling status reads "JIT Requested " followed by the type
                // description. A non-JIT account gets only the type description.
                return (IsJIT?"JIT " + JITStatus + " ":"") + Consts.AccountType.AccountTypeToDescription(AccountType);
            }
        }
    }
}
