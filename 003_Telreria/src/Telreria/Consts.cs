/*
 * Static defaults that both clients read. They cover the central host address and self-hosting
 * flags, the window title and a warning text, the folder layout under TelreriaSoftwarePath, and
 * time and length settings. They also include string constants for usage types, account states and
 * types, button captions, branding files, option names and mobile routes. The fields that are not
 * const can be changed at run time, and every path is a computed property, so each path reflects
 * TelreriaSoftwarePath at the moment it is read.
 */
namespace Telreria
{
    /// <summary>
    /// Names, paths and settings shared by the desktop and the mobile clients.
    /// </summary>
    public static class Consts
    {
        public static string Version = "1.0.0";

        /// <summary>
        /// The central host every client talks to. The desktop's "host" argument or the
        /// CentralHostAddress option replaces it at start.
        /// </summary>
        public static string CentralHostAddress = "https://ch001.centralhost.example/";
        public static bool CommandLineSetCentralHost = false;
        public static bool SelfHosted = false;
        public static Guid SelfHostGuid = Guid.Empty;

        public static string MainWindowTitle = "TechClient";
        public static string NonDefaultLanguageWithoutMappingUsedWarning =
            "The keyboard language is not the default and no key mapping is set up; check the characters sent, or set up Input Mapping in Settings.";

        /// <summary>
        /// The folder holding the keys, options, logs and caches; a host may point it elsewhere
        /// before the first use.
        /// </summary>
        public static string TelreriaSoftwarePath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "/TelreriaSoftware";
        /// <summary>
        /// Each path is built on every read. If TelreriaSoftwarePath is D, PathForLeafCacheFile is
        /// D/Cache/leafs.cache, and changing D moves every file below it.
        /// </summary>
        public static string PathForLogs => Path.Combine(TelreriaSoftwarePath, "Logs");
        public static string PathForCache => Path.Combine(TelreriaSoftwarePath, "Cache");
        public static string PathForUserdata => Path.Combine(TelreriaSoftwarePath, "Userdata");
        public static string PathForLeafCacheFile => Path.Combine(PathForCache, "leafs.cache");
        public static string PathForManagedLeafCacheFile => Path.Combine(PathForCache, "managedleafs.cache");
        public static string PathForManagedPasswordCacheFile => Path.Combine(PathForCache, "managed.cache");
        public static string PathForTechPasswordCacheFile => Path.Combine(PathForCache, "tech.cache");
        public static string PathForVaultCacheFile => Path.Combine(PathForCache, "vaults.cache");
        public static string PathForVaultLeafCacheFile => Path.Combine(PathForCache, "vaultleafs.cache");
        public static string PathForVaultPasswordCacheFile => Path.Combine(PathForCache, "vaultpasswords.cache");
        public static string PathForWindowListLog => Path.Combine(PathForLogs, "windowlist.log");

        /// <summary>
        /// These settings are not const, so they can be reassigned at run time and later readers
        /// see the new value.
        /// </summary>
        public static int RefreshMinutes = 15;
        public static int TechPasswordMaxDays = 90;
        /// <summary>
        /// OneTimeShareControl passes this as the clear time for a share copied to the clipboard.
        /// </summary>
        public static int ClipboardClearSeconds = 30;
        /// <summary>
        /// Milliseconds a status message stays before it is cleared.
        /// </summary>
        public static int MessageClearTimeout = 5000;
        /// <summary>
        /// Failed sign-in attempts allowed before a one-minute wait.
        /// </summary>
        public static int AuthorizationThrottle = 5;
        /// <summary>
        /// Lengths are in bytes: 20 bytes is 160 bits, or 32 Base32 characters, and the minimum of
        /// 10 bytes is 80 bits, or 16 characters.
        /// </summary>
        public static int OTPByteLengthDefault = 20;
        public static int TOTPByteLengthMin = 10;

        /// <summary>
        /// "" and "yes" (any case) both mean yes.
        /// </summary>
        public static bool IsStringYesOrEmpty(string? value)
        {
            // Null also counts as yes. The match is exact apart from case, so " yes" or "y" gives
            // false.
            return string.IsNullOrEmpty(value) || value.Equals("yes", StringComparison.OrdinalIgnoreCase);
        }

        public enum GetWhat { Both, BothNoDomain, BothSAM, BothUPN, UserName, UserNameUPN, UserNameSAM, UserNameNoDomain, Password, OTP }

        /// <summary>
        /// How a credential was used; sent as the last segment of the usage address.
        /// </summary>
        public static class UsageType
        {
            /// <summary>
            /// Each value is used as it stands as an address segment, so each one is lower case and
            /// contains no slash.
            /// </summary>
            public const string View = "view";
            public const string ViewTry = "tryview";
            public const string ViewPass = "viewpass";
            public const string SendBoth = "sendboth";
            public const string SendUser = "senduser";
            public const string SendPass = "sendpass";
            public const string SendOTP = "sendotp";
            public const string CopyUser = "copyuser";
            public const string CopyPass = "copypass";
            public const string CopyOTP = "copyotp";
            public const string CopyOTPSecret = "copyotpsecret";
        }

        public static class AccountStatus
        {
            public const string enable = "enable";
            public const string jit_enable = "jit.enable";
            public const string jit_enabling = "jit.enabling";
            public const string jit_disable = "jit.disable";
            public const string jit_disabling = "jit.disabling";
        }

        public static class AgentType
        {
            public const string JIT = "JIT";
            public const string Managed = "Managed";
        }

        public static class AccountType
        {
            public const string AzureAD = "AzureAD";
            public const string Domain = "Domain";
            public const string LocalMachine = "LocalMachine";
            public const string SharedAzureAD = "SharedAzureAD";
            public const string SharedDomain = "SharedDomain";
            public const string SharedLocalMachine = "SharedLocalMachine";

            /// <summary>
            /// Personal types give P and shared types give L, followed by A, D or L for Azure AD,
            /// domain or local machine, so SharedDomain gives LD. The match is exact and
            /// case-sensitive, so "domain" gives ??.
            /// </summary>
            public static string AccountTypeToCode(string accountType)
            {
                switch (accountType)
                {
                    case AzureAD: return "PA";
                    case Domain: return "PD";
                    case LocalMachine: return "PL";
                    case SharedAzureAD: return "LA";
                    case SharedDomain: return "LD";
                    case SharedLocalMachine: return "LL";
                    default: return "??";
                }
            }

            /// <summary>
            /// Unknown types come back unchanged, so a new type still shows by its raw name; null
            /// falls to the default and returns null.
            /// </summary>
            public static string AccountTypeToDescription(string accountType)
            {
                switch (accountType)
                {
                    case AzureAD: return "Personal Azure AD";
                    case Domain: return "Personal Domain";
                    case LocalMachine: return "Personal Local Machine";
                    case SharedAzureAD: return "Shared Azure AD";
                    case SharedDomain: return "Shared Domain";
                    case SharedLocalMachine: return "Shared Local Machine";
                    default: return accountType;
                }
            }
        }

        /// <summary>
        /// Send buttons show the Cancel text while a send is pending.
        /// </summary>
        public static class ButtonText
        {
            /// <summary>
            /// Each Send caption has a Cancel counterpart with the same suffix.
            /// </summary>
            public const string SendBoth = "Send Both";
            public const string SendUserName = "Send UserName";
            public const string SendPassword = "Send Password";
            public const string SendOTP = "Send OTP";
            public const string CancelBoth = "Cancel Both";
            public const string CancelUserName = "Cancel UserName";
            public const string CancelPassword = "Cancel Password";
            public const string CancelOTP = "Cancel OTP";
        }

        public static class Branding
        {
            /// <summary>
            /// Computed from TelreriaSoftwarePath like the other paths; the banner and icon paths
            /// carry no extension.
            /// </summary>
            public static string BrandingPath => Path.Combine(TelreriaSoftwarePath, "Branding");
            public static string BannerPathNoExt => Path.Combine(BrandingPath, "banner");
            public static string IconPathNoExt => Path.Combine(BrandingPath, "icon");
            /// <summary>
            /// These defaults are relative paths; given to ImageWing, they resolve against the
            /// application's pack root.
            /// </summary>
            public const string BannerDefault = "Resources/banner.png";
            public const string IconDefault = "Resources/icon.png";
        }

        /// <summary>
        /// Names of the central host options the clients read.
        /// </summary>
        public static class Options
        {
            public const string ShowMobileTab = "ShowMobileTab";
            public const string UserPasswordTab = "UserPasswordTab";
            public const string VaultPasswordTab = "VaultPasswordTab";
        }

        /// <summary>
        /// Mobile shell tab and page routes.
        /// </summary>
        public static class Tab
        {
            public const string Managed = "Managed";
        }

        public static class PageRoute
        {
            public const string Setup = "Setup";
            public const string ManagedDetails = "ManagedDetails";
        }
    }
}
