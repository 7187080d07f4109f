/*
 * Client-side models that hold account and password data in readable form for display.
 * UnencryptedAccountInfo copies a server AccountInfo, decrypts the user name once through the
 * owning MainWindow's Keys, and decrypts the password again on every read; UpdateData refreshes
 * the copy in place. The client and tech password classes raise a Changed flag whenever a text
 * property is assigned. The tech variant stores its password only in encrypted form, so its
 * MainWindow must be set before that password is read or written. AccountInfoColumn pairs a grid
 * column with a name and a comparison over account rows.
 */
using System;
using System.Collections.Generic;
using Telreria;
using Telreria.RESTData;

namespace TechClient
{
    public class UnencryptedAccountInfo
    {
        public MainWindow MainWindow; // Needed to decrypt password.

        /// <summary>
        /// Placeholder row: the three name fields show a fixed message, and the empty
        /// EncryptedPassword makes Password return "" without touching MainWindow.
        /// </summary>
        public UnencryptedAccountInfo()
        {
            DomainName = "Nothing to show";
            MachineName = "Nothing to show";
            RmmName = "Nothing to show";
            UserName = "";
            EncryptedPassword = "";
            LastChanged = DateTime.MinValue;
        }

        public UnencryptedAccountInfo(Telreria.RESTData.AccountInfo ai, MainWindow mainWindow)
        {
            // Must be assigned before DecryptUsername runs on the next line, because decryption
            // goes through MainWindow.Keys.
            MainWindow = mainWindow;
            // Decrypts first, then prefixes the machine name for local-machine accounts.
            UserName = NormalizeAccountInfoUsername( DecryptUsername(ai.EncryptedUserName), ai);
            EncryptedPassword = ai.EncryptedPassword;
            DomainName = ai.DomainName;
            MachineName = ai.MachineName;
            RmmName = ai.RmmName;
            FriendlyName = ai.FriendlyName;
            DomainId = ai.DomainId;
            AccountType = ai.AccountType;
            // The timestamp is converted to local time here and again in UpdateData.
            LastChanged = ai.CreatedDateTime.ToLocalTime();
            Status = ai.Status;
            AgentType = ai.AgentType;
            IsHidden = ai.IsHidden;
        }

        public string UserName { get; set; }
        public string EncryptedPassword { get; set; }
        public string DomainName { get; set; } = "";
        public string MachineName { get; set; } = "";
        public string FriendlyName { get; set; } = "";
        public string RmmName { get; set; } = "";
        public int DomainId { get; set; }
        public bool IsHidden { get; set; }
        public string AccountType { get; set; }
        public string Status { get; set; }
        public string AgentType { get; set; }
        public DateTime LastChanged { get; set; }
        public bool IsPolling { get; set; }
        public int TimesPolled { get; set; }
        public string Password
        {
            get
            {
                // Decrypts on every read rather than caching the result. Null or empty input gives
                // "" without calling Keys, and a null MainWindow gives null.
                var result = EncryptedPassword == null || EncryptedPassword == "" ? "" : MainWindow?.Keys.TryDecryptS(EncryptedPassword);
                return result;
            }
        }

        /// <summary>
        /// Search keys built from the four name fields: null and empty values are dropped, and the
        /// rest are trimmed and lowercased, so " PC01 " becomes "pc01".
        /// </summary>
        public List<string> SearchHash =>
            new List<string>() { DomainName, FriendlyName,  MachineName, RmmName }
                .FindAll(part => part != string.Empty && part != null)
                .ConvertAll(part => part.Trim().ToLower());

        /// <summary>
        /// Reading Details triggers a fresh decryption through Password.
        /// </summary>
        public string Details => UserName + "    " + Password;

        private string DecryptUsername(string EncryptedUserName)
        {
            var result = MainWindow?.Keys.TryDecryptS(EncryptedUserName);
            return result;
        }

        private static string NormalizeAccountInfoUsername(string UserName, AccountInfo ai)
        {
            // Only account types containing the LocalMachine constant are qualified, and only when
            // the name has no domain separator.
            if (
                ai.AccountType != null &&
                ai.AccountType.Contains(Consts.AccountType.LocalMachine) &&
                !UserName.Contains("\\") &&
                !UserName.Contains("@")
               )
            {
                // With MachineName "PC01" and user "admin", the result is "PC01\admin";
                // "DOM\admin" and "admin@dom" are returned unchanged.
                return ai.MachineName + "\\" + UserName;
            }
            return UserName;
        }

        /// <summary>
        /// Refreshes the same fields as the constructor except DomainId and IsHidden. MainWindow,
        /// IsPolling and TimesPolled keep their current values.
        /// </summary>
        public void UpdateData(Telreria.RESTData.AccountInfo ai)
        {
            UserName = NormalizeAccountInfoUsername( DecryptUsername(ai.EncryptedUserName), ai);
            EncryptedPassword = ai.EncryptedPassword;
            DomainName = ai.DomainName;
            MachineName = ai.MachineName;
            FriendlyName = ai.FriendlyName;
            RmmName = ai.RmmName;
            AccountType = ai.AccountType;
            Status = ai.Status;
            AgentType = ai.AgentType;
            LastChanged = ai.CreatedDateTime.ToLocalTime();
        }
    }

    class UnencryptedArchiveTechPassword
    {
        public UnencryptedArchiveTechPassword()
        {
        }

        public string UserName { get; set; }
        public string Password { get; set; }
        public string Site { get; set; }
        public string Description { get; set; }
        public DateTime DateCreated { get; set; }
        public DateTime DateArchived { get; set; }
        public string Details => UserName + "    " + Password;
    }

    class UnencryptedArchiveAccountInfo
    {
        public UnencryptedArchiveAccountInfo()
        {
        }

        public string UserName { get; set; }
        public string Password { get; set; }
        public DateTime DateCreated { get; set; }
        public DateTime DateArchived { get; set; }
        public string Details => UserName + "    " + Password;
    }

    class UnencryptedClientPassword
    {
        /// <summary>
        /// Set by every string property setter, even when the new value equals the old.
        /// ClientPasswordId and LastChanged do not set it, and nothing here clears it.
        /// </summary>
        public bool Changed;
        private string userName = "";//Not null
        private string password = "";//Not null
        private string name = "";//Not null
        private string description = "";//Not null
        private string site = "";//Not null

        public UnencryptedClientPassword()
        {
        }

        public int ClientPasswordId { get; set; }

        public string UserName
        {
            get => this.userName;
            set
            {
                Changed = true;
                this.userName = value;
            }
        }

        public string Password
        {
            get => this.password;
            set
            {
                Changed = true;
                this.password = value;
            }
        }

        public DateTime LastChanged { get; set; }

        public string Name
        {
            get => this.name;
            set
            {
                Changed = true;
                this.name = value;
            }
        }

        public string Description
        {
            get => this.description;
            set
            {
                Changed = true;
                this.description = value;
            }
        }

        public string Site
        {
            get => this.site;
            set
            {
                Changed = true;
                this.site = value;
            }
        }
        public string Details => UserName + "    " + Password;

    }

    public class UnencryptedTechPassword
    {
        public bool Changed;
        public MainWindow MainWindow; // Needed to decrypt password.
        private string userName = "";//Not null
        private string name = "";//Not null
        private string description = "";//Not null
        private string site = "";//Not null

        public UnencryptedTechPassword()
        {
        }

        public bool IsHidden { get; set; }
        public int TechPasswordId { get; set; }

        public string UserName
        {
            get => this.userName;
            set
            {
                Changed = true;
                this.userName = value;
            }
        }

        /// <summary>
        /// Assigning this directly stores ciphertext without setting Changed.
        /// </summary>
        public string EncryptedPassword { get; set; }

        public string Password
        {
            get
            {
                if (EncryptedPassword == null || EncryptedPassword == "")
                {
                    return "";
                }

                // Requires MainWindow for any non-empty ciphertext and uses the same "Tech"
                // arguments as the setter, so the value decrypts back to what was set.
                return MainWindow.Keys.DecryptS(EncryptedPassword, "Tech", "");
            }
            set
            {
                Changed = true;
                // The plain text is not kept; only its encrypted form is stored.
                this.EncryptedPassword = MainWindow.Keys.EncryptS(value, "Tech", "");
            }
        }

        public DateTime LastChanged { get; set; }

        public string Name
        {
            get => this.name;
            set
            {
                Changed = true;
                this.name = value;
            }
        }

        public string Description
        {
            get => this.description;
            set
            {
                Changed = true;
                this.description = value;
            }
        }

        public string Site
        {
            get => this.site;
            set
            {
                Changed = true;
                this.site = value;
            }
        }
        public string Details => UserName + "    " + Password;
    }

    public class AccountInfoColumn
    {
        public System.Windows.Controls.DataGridColumn column;
        public string name;
        /// <summary>
        /// Takes two account rows and returns an int ordering them for sorting by this column.
        /// </summary>
        public Func<UnencryptedAccountInfo, UnencryptedAccountInfo, int> comparator;
    }
}
