/*
 * Stores a technician's identity and a ring of RSA key pairs in files under the Telreria software
 * folder, each named TechIdentityClient.<name>.pp and encrypted with the passphrase PP through
 * CryptoEngineAES256. The ring is read from the KeyRing file on first use and kept newest first.
 * It is written back after changes unless IsVault is set, in which case it lives only in memory.
 * The CompanyName record doubles as the passphrase check: it holds PP itself, optionally followed
 * by a braced removal code and a one-time code secret, and VerifyPP matches it against PP and
 * TOTP. Load reads the identity and folds the separate key files into the ring before Verify
 * checks everything, while Save validates first and then writes. Export and Import move all of it
 * through one password-encrypted text file, with fallbacks for older formats.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Telreria.TechClient
{
    /// <summary>
    /// The tech's key ring and identity, kept in files encrypted with the passphrase (PP). A ring
    /// made with IsVault holds vault keys in memory only and never touches those files.
    /// </summary>
    public class KeysAES
    {
        /// <summary>
        /// PP is the AES key for every .pp file read or written by this instance, so assigning a
        /// new value without ChangePP leaves existing files readable only under the old one.
        /// </summary>
        public string PP { get; set; } = "";
        /// <summary>
        /// The code the user entered. VerifyPP compares it with the removal code ignoring case, and
        /// otherwise checks it as a time-based one-time code.
        /// </summary>
        public string TOTP = "";


        /// <summary>
        /// Identity fields, each saved to its own .pp file by Save and read back by Load. Verify
        /// rewrites ClientGuid into the standard dashed form.
        /// </summary>
        public string ClientGuid = "";
        public string TechName = "";
        public string FirstName = "";
        public string LastName = "";
        public string Email = "";
        public string Phone = "";
        /// <summary>
        /// Init-only, so vault mode is fixed when the instance is created and cannot be switched
        /// midway between in-memory and on-disk rings.
        /// </summary>
        public bool IsVault { get; init; } = false;

        /// <summary>
        /// Shows a message to the user; the program that owns the keys sets it.
        /// </summary>
        public static Action<string> AlertUser = (msg) => { };

        public KeysAES()
        {
        }

        /// <summary>
        /// Used for both sides of the verification window, so VerifyPP accepts the current time
        /// step plus two before and two after it: five steps in all.
        /// </summary>
        private const int TOTP_Limit = 2;

        /// <summary>
        /// The JSON shape of one ring entry. The RSA object itself is not serialised; its key
        /// strings travel through Private and Public instead.
        /// </summary>
        public class KeyStorage
        {
            [JsonIgnore]
            public RSA Key;

            public string Private
            {
                get
                {
                    return Key.PrivateKey;
                }
                set
                {
                    // The RSA is created on the first set, so the deserializer can fill Private
                    // and Public in either order and both land on the same object.
                    if (Key == null) Key = new RSA();
                    Key.PrivateKey = value;
                }
            }

            public string Public
            {
                get
                {
                    return Key.PublicKey;
                }
                set
                {
                    if (Key == null) Key = new RSA();
                    Key.PublicKey = value;
                }
            }

            public string Name { get; set; }
            public string Id { get; set; }

            /// <summary>
            /// Constant and get-only, so it is written into the JSON but never read back.
            /// </summary>
            public string KeyType
            {
                get
                {
                    return "RSA";
                }
            }

            /// <summary>
            /// The sort key of the ring: LoadKeyFile and Import sort on it in descending order, so
            /// index 0 is the newest entry.
            /// </summary>
            public DateTime AcquiredDateTime { get; set; }
#pragma warning disable IDE1006 // Naming Styles
        }
#pragma warning restore IDE1006 // Naming Styles

        /// <summary>
        /// Null means the ring has not been read yet. Each accessor calls LoadKeyFile first, and
        /// GetKey relies on the list staying newest first.
        /// </summary>
        private List<KeyStorage> KeyStore = null;

        #region multi-key

        /// <summary>
        /// Both properties re-read and decrypt the CompanyName record on every access rather than
        /// caching it.
        /// </summary>
        public string TOTPSecret
        {
            get
            {
                string removalCode;
                return GetTOTPSecret(out removalCode);
            }
        }
        public string TOTPRemovalCode
        {
            get
            {
                string removalcode;
                GetTOTPSecret(out removalcode);
                return removalcode;
            }
        }

        /// <summary>
        /// The newest Tech key's strings; "" while no key is loaded or the ring can't be read.
        /// </summary>
        public string PrivateKey
        {
            get
            {
                // Falls back to "" when RSA is null, which is what HasPrivateKey and Verify test
                // for.
                return RSA?.PrivateKey ?? "";
            }
        }

        public string PublicKey
        {
            get
            {
                return RSA?.PublicKey ?? "";
            }
        }

        public RSA? RSA
        {
            get
            {
                try
                {
                    // GetKey matches on Name or Id, so this picks the first entry named "Tech" or
                    // carrying an empty Id. Any exception while loading the ring becomes null.
                    return GetKey("Tech", "")?.Key;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        public SimpleRSAWrapper RSAWrapper
        {
            get
            {
                // With no key loaded it wraps an empty RSA rather than returning null.
                return new SimpleRSAWrapper(RSA ?? new RSA());
            }
        }

        public bool HasPrivateKey()
        {
            return PrivateKey != "";
        }

        /// <summary>
        /// The ring is loaded first so the duplicate check sees stored entries. A duplicate means
        /// the same Name, Id and private key. Pass SaveToDisk false to keep the change in memory
        /// until Save writes the ring.
        /// </summary>
        public void AddKey(RSA key, string Name, string Id, bool SaveToDisk = true)
        {
            if (KeyStore == null) LoadKeyFile();

            // Load passes strings read from files that may be missing, which come back as "", so
            // this keeps a blank pair out of the ring.
            if (key.PrivateKey == "") return;//nothing to add.

            foreach (var rsa in KeyStore)
            {
                if (rsa.Name == Name && rsa.Id == Id && rsa.Key.PrivateKey == key.PrivateKey)
                {
                    return;//key pair already exists.
                }
            }

            // Inserting at index 0 with the current time keeps the newest-first order that GetKey
            // and DecryptS depend on, without a re-sort.
            KeyStore.Insert(0, new KeyStorage() { Name = Name, Id = Id, Key = key, AcquiredDateTime = DateTime.Now });

            if (SaveToDisk) SaveKeyFile();
        }
        /// <summary>
        /// Tries every matching key in order and returns the first decryption that does not throw.
        /// Throws when none succeed.
        /// </summary>
        public string DecryptS(string enc_text, string Name = "Tech", string Id = "")
        {
            // GetKeys preserves ring order, so the newest key is tried first and older keys are
            // tried after it.
            foreach (var key in GetKeys(Name, Id))
            {
                try
                {
                    return key.DecryptS(enc_text, true);
                }
                catch (Exception)
                {
                }
            }
            throw new System.Security.Cryptography.CryptographicException($"No key '{Name}' or '{Id}' decrypts the text.");
        }
        /// <summary>
        /// As DecryptS, but gives defaultReturn instead of throwing.
        /// </summary>
        public string TryDecryptS(string enc_text, string Name = "Tech", string Id = "", string defaultReturn = "Error Decrypting")
        {
            try
            {
                return DecryptS(enc_text, Name, Id);
            }
            catch (Exception)
            {
                return defaultReturn;
            }
        }
        /// <summary>
        /// Encrypts to the newest matching key.
        /// </summary>
        public string EncryptS(string plain_text, string Name = "Tech", string Id = "")
        {
            // Encryption uses only the single newest match, while DecryptS will still try older
            // ones.
            RSA key = GetKey(Name, Id)?.Key ?? throw new InvalidOperationException($"No key '{Name}' or '{Id}' to encrypt with.");
            return key.EncryptS(plain_text);
        }
        public List<RSA> GetKeys(string Name, string Id)
        {

            if (KeyStore == null) LoadKeyFile();

            // The match is Name OR Id. With the defaults ("Tech", "") an entry such as Name
            // "Vault", Id "" is also picked, because its Id is empty.
            var keys = new List<RSA>(KeyStore.Count);

            foreach (var rsa in KeyStore)
            {
                if (rsa.Name == Name || rsa.Id == Id)
                {
                    keys.Add(rsa.Key);
                }
            }
            return keys;
        }
        /// <summary>
        /// The newest entry matching on Name or Id, or null when none does.
        /// </summary>
        public KeyStorage? GetKey(string Name, string Id)
        {
            if (KeyStore == null) LoadKeyFile();

            // Because the list is kept newest first, FirstOrDefault gives the most recently
            // acquired match.
            return KeyStore.FirstOrDefault(rsa => rsa.Name == Name || rsa.Id == Id);
        }
        public bool HasKey(string Name, string Id)
        {
            return GetKey(Name, Id) != null;
        }
        public void ClearKeyRing()
        {
            // Discards all in-memory entries and, outside vault mode, overwrites the KeyRing file
            // with an empty list.
            KeyStore = new List<KeyStorage>();
            SaveKeyFile();
        }

        #region key file storage
        private void SaveKeyFile()
        {
            if (IsVault) return;
            // Each entry is written with its Private, Public, Name, Id, KeyType and
            // AcquiredDateTime.
            var encKeys = JsonConvert.SerializeObject(KeyStore, Formatting.Indented);

            SaveValue(encKeys, "KeyRing");
        }
        public void LoadKeyFile()
        {
            // A vault ring always starts empty here. Calling LoadKeyFile again therefore also
            // clears any keys added to it.
            if (IsVault)
            {
                KeyStore = new List<KeyStorage>();
                return;
            }
            // LoadValue returns "" when the folder or file is missing. A null result from
            // deserialising it is replaced by an empty list on the next line.
            var encKeys = LoadValue("KeyRing", false);

            KeyStore = JsonConvert.DeserializeObject<List<KeyStorage>>(encKeys);
            if (KeyStore == null) KeyStore = new List<KeyStorage>();
            // Entries without a private key are dropped, so each remaining entry can decrypt.
            KeyStore.RemoveAll(x => x.Private == "");
            // The negated comparison sorts in descending order: entries acquired at 9:00 and 10:00
            // come out with 10:00 first.
            KeyStore.Sort((x, y) => -x.AcquiredDateTime.CompareTo(y.AcquiredDateTime));
        }

        /// <summary>
        /// Appends the other instance's entries without a duplicate check. The list elements are
        /// references, so both instances then share the same KeyStorage objects. A ring never
        /// loaded (nothing imported) adds nothing.
        /// </summary>
        public void CopyKeyStore(KeysAES keys)
        {
            // Creates the list without reading the KeyRing file, so later accessors will not load
            // from disk for this instance.
            if (KeyStore == null) KeyStore = new List<KeyStorage>();
            if (keys.KeyStore != null) KeyStore.AddRange(keys.KeyStore);
        }
        #endregion

        #endregion


        #region verify
        /// <summary>
        /// Checks the entered PP and TOTP. The removal code passes too; with applyRemovalCode the
        /// record is then rewritten without the one-time code. Any exception, including one from
        /// reading the record, counts as a failed check.
        /// </summary>
        public bool VerifyPP(bool applyRemovalCode)
        {
            var retOk = false;

            try
            {
                // The record is decrypted with the PP under test. Whatever that throws for a wrong
                // passphrase is caught below as a failure.
                var cs = LoadValue("CompanyName", false);

                // An exact match means no one-time code is configured, so the passphrase alone
                // passes.
                if (cs == PP)
                {
                    retOk = true;
                }
                else if (cs.StartsWith(PP))
                {
                    var secret = GetTOTPSecret(out string removalcode);
                    // The removal code is checked before the one-time code, so it still works when
                    // the stored secret cannot be decoded.
                    if(!string.IsNullOrEmpty(removalcode) && TOTP.ToLower() == removalcode.ToLower())
                    {
                        // Rewrites the record as PP alone, dropping both the secret and the
                        // removal code, so later sign-ins need only the passphrase.
                        if (applyRemovalCode) SavePP(false, "");
                        return true;
                    }

                    // Base32 decoding of a malformed secret throws, and the catch turns that into
                    // false.
                    var totp = new OtpNet.Totp(OtpNet.Base32Encoding.ToBytes(secret));
                    long timeStepMatched;
                    retOk = totp.VerifyTotp(TOTP, out timeStepMatched, new OtpNet.VerificationWindow(TOTP_Limit, TOTP_Limit));
                }
            }
            catch (Exception )
            {
                retOk = false;
            }

            return retOk;
        }
        public bool TOTPRequired
        {
            get
            {
                // Empty exactly when the record equals PP or does not start with it.
                var secret = GetTOTPSecret(out string removalcode);
                return secret != "";
            }
        }

        /// <summary>
        /// Parses the record as PP, then an optional {removal code}, then the secret. Example with
        /// PP "pass" and record "pass{AB12}ABCDEFGH": the remainder "{AB12}ABCDEFGH" has "}" at
        /// index 5, giving RemovalCode "AB12" and secret "ABCDEFGH".
        /// </summary>
        public string GetTOTPSecret(out string RemovalCode)
        {
            RemovalCode = "";
            string secret = "";

            var cs = LoadValue("CompanyName", false);

            if (cs != PP)
            {
                if (cs.StartsWith(PP))
                {
                    secret = cs.Substring(PP.Length);
                    if(secret.StartsWith("{"))
                    {
                        var end = secret.IndexOf("}");
                        // Without a closing brace the whole remainder, including the "{", is
                        // returned as the secret with an empty removal code.
                        if (end < 0)
                            return secret;
                        RemovalCode = secret.Substring(1, end-1);
                        secret = secret.Substring(end+1);
                    }
                }
            }
            return secret;
        }
        #endregion

        #region sign-in
        /// <summary>
        /// A bare instance with only PP and TOTP set. Its ring is not read until a key accessor
        /// needs it.
        /// </summary>
        public static KeysAES CreateTempKeys(string pp, string totp)
        {
            return new KeysAES() { PP = pp, TOTP = totp };
        }

        /// <summary>
        /// Whether the passphrase opens the passphrase record, without the one-time code.
        /// </summary>
        public bool TempAuthPassOnly(string pp)
        {
            // Stores the passphrase on this instance as a side effect, so later calls use it.
            PP = pp;
            try
            {
                var cs = LoadValue("CompanyName", false);
                // StartsWith lets the passphrase pass whether or not a one-time code is configured
                // after it in the record.
                return cs != "" && cs.StartsWith(pp);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool PPHasTOTP(string pp)
        {
            // Also leaves PP set on the instance for later calls.
            PP = pp;
            return TOTPRequired;
        }

        /// <summary>
        /// Checks a one-time code, or the removal code, against the record PP opens.
        /// </summary>
        public bool VerifyTOTPOnly(string code)
        {
            TOTP = code;
            // Passes false, so a correct removal code is accepted but the one-time code is not
            // removed from the record.
            return VerifyPP(false);
        }

        public static bool CheckAuth(string password, string secondFactorCode)
        {
            return CreateTempKeys(password, secondFactorCode).VerifyPP(false);
        }

        public static bool CheckAuth(AuthResult authResult)
        {
            // Null parts become "", which can only pass if the record allows it.
            return CheckAuth(authResult.Password ?? "", authResult.SecondFactorCode ?? "");
        }

        public static bool VerifyPPIsUsable(string pp)
        {
            // Checks only the strength and round trip of the candidate. No file is read.
            return CreateTempKeys(pp, "").VerifyPPIsUsable(false);
        }

        public void RemoveTOTP()
        {
            // Goes through SavePP, so nothing is written when the current PP is not usable.
            SavePP(false, "");
        }

        public static void CreateTelreriaDirectory()
        {
            Directory.CreateDirectory(TelreriaSoftwarePath);
        }

        /// <summary>
        /// Where the phone keeps its random passphrase (its secure storage); the app sets both.
        /// </summary>
        public static Func<Task<string?>> ReadStoredPP { get; set; } = () => Task.FromResult<string?>(null);
        /// <summary>
        /// The defaults store nothing, so GetPPAndLogin fails until the app replaces both.
        /// </summary>
        public static Func<string, Task> WriteStoredPP { get; set; } = pp => Task.CompletedTask;

        /// <summary>
        /// The phone's sign-in: the stored passphrase opens the saved identity.
        /// </summary>
        public async Task<bool> GetPPAndLogin()
        {
            // With no stored passphrase, PP becomes "" and no file is read.
            PP = await ReadStoredPP() ?? "";
            try
            {
                // Exceptions from Load, such as a record that will not decrypt, count as a failed
                // sign-in.
                return PP != "" && Load();
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The phone's pairing: a new random passphrase, a fresh ring holding only the shared key
        /// (a ring saved under an older passphrase is not read), and the identity saved under it.
        /// </summary>
        public async Task<bool> SetRandomPPAndSave(UserData ud)
        {
            // 32 random bytes become a 64-character hex passphrase.
            PP = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
            // Replacing the list up front stops AddKey from calling LoadKeyFile, which would try
            // to read an existing ring under the new passphrase.
            KeyStore = new List<KeyStorage>();
            // The pair stays in memory here. Save writes the ring once Verify has passed.
            AddKey(new RSA() { PrivateKey = ud.PrivateKey, PublicKey = ud.PublicKey }, "Tech", "", false);
            ClientGuid = ud.ClientGuid;
            TechName = ud.TechName;
            FirstName = ud.FirstName;
            LastName = ud.LastName;
            Email = ud.Email;
            Phone = ud.Phone;
            // Everything is written under the new passphrase before it is stored, so a failed Save
            // leaves the stored passphrase unchanged.
            if (!Save(false)) return false;
            await WriteStoredPP(PP);
            return true;
        }
        #endregion

        #region files

        public bool KeysExist()
        {
            var RoamingPath = TelreriaSoftwarePath;

            // Either the separate encrypted key file or the ring file counts as an existing
            // identity.
            var full_path = RoamingPath + "/TechIdentityClient." + "PrivateKey" + ".pp";
            var ring_path = RoamingPath + "/TechIdentityClient." + "KeyRing" + ".pp";

            return File.Exists(full_path) || File.Exists(ring_path);
        }
        public bool KeysExistOld()
        {
            var RoamingPath = TelreriaSoftwarePath;
            // The unencrypted file, without the .pp suffix, that LoadOld reads.
            var full_path = RoamingPath + "/TechIdentityClient." + "PrivateKey";
            return File.Exists(full_path);
        }

        public void DeleteOld()
        {
            var RoamingPath = TelreriaSoftwarePath;
            
            // Removes the four plain-text files LoadOld reads. File.Delete does not treat an
            // absent file as an error.
            File.Delete(RoamingPath + "/TechIdentityClient." + "PrivateKey");
            File.Delete(RoamingPath + "/TechIdentityClient." + "PublicKey");
            File.Delete(RoamingPath + "/TechIdentityClient." + "ClientGuid");
            File.Delete(RoamingPath + "/TechIdentityClient." + "TechName");
        }

        public bool SavePP(bool ShowMessages, string totpsecret, string RemovalCode = null)
        {
            if (!VerifyPPIsUsable(ShowMessages)) return false;
            // The layout is PP + "{removal}" + secret. For example PP "pass", removal "AB12" and
            // secret "ABCDEFGH" give "pass{AB12}ABCDEFGH". With an empty secret and no removal
            // code the record is PP alone, meaning no one-time code.
            SaveValue(PP 
                + (RemovalCode != null && RemovalCode != "" ? "{" + RemovalCode + "}" : "") 
                +totpsecret, "CompanyName");
            return true;
        }

        /// <summary>
        /// Re-writes every ".pp" file under the new passphrase: the passphrase record keeps its
        /// removal code and one-time code secret, and older separate key files stay readable.
        /// </summary>
        public bool ChangePP(string newPP, bool ShowMessages)
        {
            // The new passphrase is validated before any file is touched.
            if (!CreateTempKeys(newPP, "").VerifyPPIsUsable(ShowMessages)) return false;
            var files = Directory.GetFiles(TelreriaSoftwarePath, "TechIdentityClient.*.pp");
            // ToList forces every file to be decrypted under the old PP before any is rewritten,
            // so a decryption failure throws with nothing changed.
            var values = files.Select(f => CryptoEngineAES256.Decrypt(File.ReadAllText(f), PP)).ToList();
            var oldPP = PP;
            PP = newPP;
            for (int i = 0; i < files.Length; i++)
            {
                // The range strips the prefix and suffix: "TechIdentityClient.KeyRing.pp" gives
                // "KeyRing".
                var name = Path.GetFileName(files[i])["TechIdentityClient.".Length..^".pp".Length];
                // The passphrase record begins with the old PP, so only that prefix is swapped:
                // "old{AB12}ABCDEFGH" becomes "new{AB12}ABCDEFGH".
                SaveValue(name == "CompanyName" ? newPP + values[i].Substring(oldPP.Length) : values[i], name);
            }
            // Writes the identity and ring once more under the new PP, and returns Verify's
            // verdict.
            return Save(ShowMessages);
        }

        public bool Save(bool ShowMessages)
        {
            // Nothing is written unless the key pair, ClientGuid, names and passphrase all pass.
            if (!Verify(ShowMessages)) return false;

            SaveValue(ClientGuid, "ClientGuid");
            SaveValue(TechName, "TechName");
            SaveValue(FirstName, "FirstName");
            SaveValue(LastName, "LastName");
            // The host address comes from Consts rather than from this instance, so each Save
            // records the current central host.
            SaveValue(Consts.CentralHostAddress, "Host");
            SaveValue(Email, "Email");
            SaveValue(Phone, "Phone");

            // The key pair is stored only inside the ring; Save writes no separate PrivateKey or
            // PublicKey files.
            SaveKeyFile();

            return true;
        }
        public static string TelreriaSoftwarePath 
        { 
            get
            {
                return Consts.TelreriaSoftwarePath;
            }
        }
        public string LoadValue(string Name, bool ShowMessages)
        {
            var RoamingPath = TelreriaSoftwarePath;
            
            var full_path = RoamingPath + "/TechIdentityClient." + Name + ".pp";
            // A missing folder or file yields "" rather than an exception, and the user is alerted
            // only when ShowMessages is set.
            if (!Directory.Exists(RoamingPath))
            {
                if (ShowMessages) AlertUser("Directory missing : " + RoamingPath);
                return "";
            }
            if (!File.Exists(full_path))
            {
                if (ShowMessages) AlertUser(Name + " file missing : " + full_path);
                return "";
            }

            using StreamReader sr = new StreamReader(full_path);
            // Decrypted with the current PP, so it must be set before any load.
            var Value = CryptoEngineAES256.Decrypt(sr.ReadToEnd(), PP);
            sr.Close();
            return Value;
        }
        public string LoadOldValue(string Name, bool ShowMessages)
        {
            var RoamingPath = TelreriaSoftwarePath;
                
            // The older layout: plain-text files without the .pp suffix, read with no decryption.
            var full_path = RoamingPath + "/TechIdentityClient." + Name;
            if (!Directory.Exists(RoamingPath))
            {
                if (ShowMessages) AlertUser("Directory missing : " + RoamingPath);
                return "";
            }
            if (!File.Exists(full_path))
            {
                if (ShowMessages) AlertUser(Name + " file missing : " + full_path);
                return "";
            }

            StreamReader sr = new StreamReader(full_path);
            var Value = sr.ReadToEnd();
            sr.Close();
            return Value;
        }
        public void SaveValue(String Value, string Name)
        {
            var RoamingPath = TelreriaSoftwarePath;
            
            var full_path = RoamingPath + "/TechIdentityClient." + Name + ".pp";
            if (!Directory.Exists(RoamingPath))
            {
                Directory.CreateDirectory(RoamingPath);
            }

            // append false overwrites any earlier content of the file.
            StreamWriter sr = new StreamWriter(full_path, false);
            // Each value is encrypted separately with PP.
            sr.Write(CryptoEngineAES256.Encrypt(Value, PP));
            sr.Flush();
            sr.Close();
        }
        public bool Verify(bool ShowMessages = true)
        {
            // The pair tested is the newest ring entry found by the RSA property.
            var keys = new RSA();
            keys.PrivateKey = PrivateKey;
            keys.PublicKey = PublicKey;

            if (keys.PrivateKey == "" || keys.PublicKey == "")
            {
                if (ShowMessages) AlertUser("Private/public key pair not loaded or they are blank.");
                return false;
            }
            var test = "This is a key test";
            // A round trip through the pair proves the private key matches the public key, not
            // merely that both are present.
            var encTest = keys.EncryptS(test);

            if (keys.DecryptS(encTest, false ) != test)
            {
                if (ShowMessages) AlertUser("Private/public key pair do not match. Generating new keys should fix this.");
                return false;
            }

            // Every non-hex character is removed before parsing.
            // "{12345678-9abc-def0-1234-56789abcdef0}" becomes 32 hex digits, which Guid accepts.
            ClientGuid = Regex.Replace(ClientGuid, "[^A-Fa-f0-9]", string.Empty);
            if (!Guid.TryParse(ClientGuid, out var clientguid))
            {
                if (ShowMessages) AlertUser("ClientGuid is not valid. Please put in a valid ClientGuid.");
                return false;
            }
            // Guid.ToString gives the dashed lower-case form, so ClientGuid is stored in one shape
            // whatever was typed.
            ClientGuid = new Guid(ClientGuid).ToString(); //force proper format

            // Email and Phone are not required; only TechName, LastName and FirstName are, checked
            // in that order.
            if (TechName == "")
            {
                if (ShowMessages) AlertUser("TechName can not be blank. Please put in a valid TechName.");
                return false;
            }
            if (LastName == "")
            {
                if (ShowMessages) AlertUser("LastName can not be blank. Please put in a valid LastName.");
                return false;
            }
            if (FirstName == "")
            {
                if (ShowMessages) AlertUser("FirstName can not be blank. Please put in a valid FirstName.");
                return false;
            }

            // The passphrase is checked only when one is set, so an instance with PP "" can still
            // pass Verify.
            if (PP != "")
                if (!VerifyPPIsUsable(ShowMessages))
                    return false;

            return true;
        }

        /// <summary>
        /// A passphrase is usable when it is long enough and survives a round trip.
        /// </summary>
        public bool VerifyPPIsUsable(bool ShowMessages)
        {
            if (!CryptoEngineAES256.KeyCheck(PP, out string reason))
            {
                // KeyCheck supplies the reason text shown after "PassPhrase ".
                if (ShowMessages) AlertUser("PassPhrase " + reason);
                return false;
            }
            try
            {
                var testString = "this is a test string";
                // A round trip under PP has to give back the same string.
                var enc = CryptoEngineAES256.Encrypt(testString, PP);
                var decstring = CryptoEngineAES256.Decrypt(enc, PP);
                if(testString != decstring)
                {
                    if (ShowMessages) AlertUser("PassPhrase failure.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                if (ShowMessages) AlertUser("PassPhrase failure." + ex.Message);
                return false;
            }

            return true;
        }

        public bool Load(bool ShowMessages = false)
        {
            // Reloads the ring from disk, discarding any in-memory entries first.
            LoadKeyFile();

            // The separate key files of the older layout. Missing ones read as "", and AddKey then
            // skips the blank pair.
            var pri = LoadValue("PrivateKey", ShowMessages);
            var pub = LoadValue("PublicKey", ShowMessages);

            // A pair found in those files is inserted as the newest entry and the ring is saved,
            // even if Verify fails afterwards.
            AddKey(new RSA()
            {
                PrivateKey = pri,
                PublicKey = pub
            }, "Tech", ""
           , true);

            ClientGuid = LoadValue("ClientGuid", ShowMessages);
            TechName = LoadValue("TechName", ShowMessages);
            FirstName = LoadValue("FirstName", ShowMessages);
            LastName = LoadValue("LastName", ShowMessages);
            // Email and Phone are read without alerts, because neither is required.
            Email = LoadValue("Email", false);
            Phone = LoadValue("Phone", false);

            return Verify(ShowMessages);
        }

        public bool LoadOld(bool ShowMessages)
        {
            // The ring is read under the current PP, and the plain-text pair is then saved into it
            // encrypted.
            LoadKeyFile();

            var pri = LoadOldValue("PrivateKey", ShowMessages);
            var pub = LoadOldValue("PublicKey", ShowMessages);

            AddKey(new RSA()
            {
                PrivateKey = pri,
                PublicKey = pub
            }, "Tech", ""
           , true);

            // Only ClientGuid and TechName exist in the plain-text layout. FirstName and LastName
            // keep their current values, and Verify requires both to be non-empty.
            ClientGuid = LoadOldValue("ClientGuid", ShowMessages);
            TechName = LoadOldValue("TechName", ShowMessages);

            return Verify(ShowMessages);

        }

        public void Export(string path, string password)
        {
            // Each label line is followed by its value line, the format Import parses.
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("ClientGuid");
            sb.AppendLine(ClientGuid);
            sb.AppendLine("TechName");
            sb.AppendLine(TechName);
            sb.AppendLine("FirstName");
            sb.AppendLine(FirstName);
            sb.AppendLine("LastName");
            sb.AppendLine(LastName);
            sb.AppendLine("Email");
            sb.AppendLine(Email);
            sb.AppendLine("Phone");
            sb.AppendLine(Phone);
            // The newest Tech pair is exported separately as well as inside the ring.
            sb.AppendLine("PrivateKey");
            sb.AppendLine(PrivateKey);
            sb.AppendLine("PublicKey");
            sb.AppendLine(PublicKey);
            sb.AppendLine("KeyStore");
            // Serialised without indenting so the ring fits on one line, which Import reads as a
            // single value.
            sb.AppendLine(JsonConvert.SerializeObject(KeyStore));

            // Encrypted with the given password, not PP.
            string enc = CryptoEngineAES256.Encrypt(sb.ToString(), password);
            File.WriteAllText(path, enc);
        }

        /// <summary>
        /// Splitting on "\n" and "\r" with empty entries removed handles both line-ending styles.
        /// It also drops blank lines, so each label must be followed by a non-empty value or the
        /// next label is read as its value. With allowOldHash a file from an older version,
        /// encrypted with CryptoEngine, is read too. The keys stay in memory until Save.
        /// </summary>
        public bool Import(string path, string password, bool allowOldHash = false)
        {
            try
            {
                string decrypted;
                try
                {
                    decrypted = CryptoEngineAES256.Decrypt(File.ReadAllText(path), password);
                }
                catch (Exception) when (allowOldHash)
                {
                    decrypted = CryptoEngine.Decrypt(File.ReadAllText(path), password);
                }
                var content = decrypted.
                    Split(new string[] { "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);

                var pri = "";
                var pub = "";

                for (int i = 0; i < content.Length; i++)
                {
                    switch (content[i])
                    {
                        case "ClientGuid":
                            // ++i consumes the value line so the loop does not treat it as a
                            // label. A label on the last line sets nothing.
                            if (++i < content.Length) ClientGuid = content[i];
                            break;
                        case "TechName":
                            if (++i < content.Length) TechName = content[i];
                            break;
                        case "FirstName":
                            if (++i < content.Length) FirstName = content[i];
                            break;
                        case "LastName":
                            if (++i < content.Length) LastName = content[i];
                            break;
                        case "Email":
                            if (++i < content.Length) Email = content[i];
                            break;
                        case "Phone":
                            if (++i < content.Length) Phone = content[i];
                            break;
                        case "PrivateKey":
                            if (++i < content.Length) pri = content[i];
                            break;
                        case "PublicKey":
                            if (++i < content.Length) pub = content[i];
                            break;
                        case "KeyStore":
                            if (++i < content.Length)
                            {
                                var ks = content[i];
                                // The imported ring replaces the in-memory ring entirely.
                                KeyStore = JsonConvert.DeserializeObject<List<KeyStorage>>(ks);
                                if (KeyStore == null) KeyStore = new List<KeyStorage>();
                                KeyStore.RemoveAll(x => x.Private == "");
                                KeyStore.Sort((x, y) => -x.AcquiredDateTime.CompareTo(y.AcquiredDateTime));
                            }
                            break;
                    }
                }

                // Runs after the loop, so the separate pair is checked against the imported ring.
                // Since Export takes it from the ring, it is usually a duplicate and skipped.
                AddKey(new RSA()
                {
                    PrivateKey = pri,
                    PublicKey = pub
                }, "Tech", ""
                           , false);
            }
            catch (Exception )
            {
                // Any failure, including a wrong password, falls back to the plain-text reader,
                // whose own exceptions reach the caller.
                return Import_old(path);
            }

            return true;
        }
        /// <summary>
        /// Reads the unencrypted export format. It returns true if at least one label was found,
        /// and only then adds the Tech pair, in memory.
        /// </summary>
        public bool Import_old(string path)
        {
            StreamReader sr = null;
            try
            {
                var pri = "";
                var pub = "";
                var ret = false;
                sr = new StreamReader(path);
                while (!sr.EndOfStream)
                {
                    // Each recognised label takes the next line as its value. At end of stream
                    // ReadLine returns null, which is then stored.
                    var line = sr.ReadLine();
                    switch (line)
                    {
                        case "ClientGuid":
                            ClientGuid = sr.ReadLine();
                            ret = true;
                            break;
                        case "TechName":
                            TechName = sr.ReadLine();
                            ret = true;
                            break;
                        case "FirstName":
                            FirstName = sr.ReadLine();
                            ret = true;
                            break;
                        case "LastName":
                            LastName = sr.ReadLine();
                            ret = true;
                            break;
                        case "PrivateKey":
                            pri = sr.ReadLine();
                            ret = true;
                            break;
                        case "PublicKey":
                            pub = sr.ReadLine();
                            ret = true;
                            break;
                        case "KeyStore":
                            var ks = sr.ReadLine();
                            // Processed like Import's ring line: null becomes an empty list, blank
                            // private keys are dropped, and the newest entry is placed first.
                            KeyStore = JsonConvert.DeserializeObject<List<KeyStorage>>(ks);
                            if (KeyStore == null) KeyStore = new List<KeyStorage>();
                            KeyStore.RemoveAll(x => x.Private == "");
                            KeyStore.Sort((x, y) => -x.AcquiredDateTime.CompareTo(y.AcquiredDateTime));
                            ret = true;
                            break;
                    }
                }
                if (ret)
                {
                    AddKey(new RSA()
                    {
                        PrivateKey = pri,
                        PublicKey = pub
                    }, "Tech", ""
                   , false);
                    return ret;
                }
            }
            finally
            {
                // The reader is closed whether the parse succeeds or throws.
                if (sr != null) sr.Close();
            }
            return false;
        }
        #endregion //files
    }
}
