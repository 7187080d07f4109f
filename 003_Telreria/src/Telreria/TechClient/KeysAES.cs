using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;

namespace Telreria.TechClient
{
    public class Keys
    {
        public string PP { get; set; } = "";
        public string TOTP = "";


        public string ClientGuid = "";
        public string TechName = "";
        public string FirstName = "";
        public string LastName = "";

        public Keys()
        {
        }

        /// <summary>
        /// Number of TOTP time steps tolerated on each side of the current step in VerifyPP.
        /// </summary>
        private const int TOTP_Limit = 2;

        /// <summary>
        /// JSON shape of one key ring entry. Only the key strings, Name, Id, KeyType and
        /// AcquiredDateTime are serialized; the RSA object itself is rebuilt from the strings.
        /// </summary>
        class KeyStorage
        {
            [JsonIgnore]
            public RSA Key;

            public string Private
            {
                // Key is only created by the setters, so reading this before either key string is
                // set throws NullReferenceException.
                get
                {
                    return Key.PrivateKey;
                }
                set
                {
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

            public string KeyType
            {
                get
                {
                    return "RSA";
                }
            }

            public DateTime AcquiredDateTime { get; set; }
#pragma warning disable IDE1006 // Naming Styles
        }
#pragma warning restore IDE1006 // Naming Styles

        private List<KeyStorage> KeyStore = null;

        #region multi-key

        /// <summary>
        /// Re-reads and decrypts the passphrase record on every access.
        /// </summary>
        public string TOTPSecret
        {
            get
            {
                string tmp;
                return GetTOTPSecret(out tmp);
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

        public string PrivateKey
        {
            get
            {
                return GetKey("Tech", "").PrivateKey;
            }
        }

        public string PublicKey
        {
            get
            {
                return GetKey("Tech", "").PublicKey;
            }
        }

        /// <summary>
        /// New keys go to the front so the list stays newest first, matching the sort in
        /// LoadKeyFile. A pair counts as a duplicate only if name, id and private key all match.
        /// Saving with SaveToDisk needs PP set, because the ring is encrypted with it.
        /// </summary>
        public void AddKey(RSA key, string Name, string Id, bool SaveToDisk = true)
        {
            if (KeyStore == null) LoadKeyFile();

            // An empty private key is never stored. A null private key would not be caught here.
            if (key.PrivateKey == "") return;//nothing to add.

            foreach (var RSA in KeyStore)
            {
                if (RSA.Name == Name && RSA.Id == Id && RSA.Key.PrivateKey == key.PrivateKey)
                {
                    return;//key pair already exists.
                }
            }

            KeyStore.Insert(0, new KeyStorage() { Name = Name, Id = Id, Key = key, AcquiredDateTime = DateTime.Now });

            if (SaveToDisk) SaveKeyFile();
        }
        /// <summary>
        /// Tries every matching key in order and returns the first decryption that does not throw.
        /// The fixed text "Error Decrypting" is returned when none succeed, so callers cannot tell
        /// it apart from a real plaintext with that value.
        /// </summary>
        public string DecryptS(string enc_text, string Name = "Tech", string Id = "")
        {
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
            return "Error Decrypting";
        }
        /// <summary>
        /// An entry matches on Name or on Id. A call with Id "" therefore also returns every entry
        /// stored with an empty Id, whatever its name. The order follows KeyStore, which is newest
        /// first.
        /// </summary>
        public List<RSA> GetKeys(string Name, string Id)
        {

            if (KeyStore == null) LoadKeyFile();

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
        /// First() throws InvalidOperationException when no key matches. PrivateKey, PublicKey and
        /// Verify all depend on a "Tech" key existing.
        /// </summary>
        public RSA GetKey(string Name, string Id)
        {
            return GetKeys(Name, Id).First();
        }

        #region key file storage
        private void SaveKeyFile()
        {
            var encKeys = JsonConvert.SerializeObject(KeyStore, Formatting.Indented);

            SaveValue(encKeys, "KeyRing");
        }
        /// <summary>
        /// The ring is decrypted with the current PP, so PP must be set first. Entries with an
        /// empty private key are dropped, and the rest are ordered newest first by
        /// AcquiredDateTime.
        /// </summary>
        public void LoadKeyFile()
        {
            var encKeys = LoadValue("KeyRing", false);

            KeyStore = JsonConvert.DeserializeObject<List<KeyStorage>>(encKeys);
            if (KeyStore == null) KeyStore = new List<KeyStorage>();
            KeyStore.RemoveAll(x => x.Private == "");
            KeyStore.Sort((x, y) => -x.AcquiredDateTime.CompareTo(y.AcquiredDateTime));
        }

        /// <summary>
        /// Appends the other instance's entries without a duplicate check. The list elements are
        /// references, so both instances then share the same KeyStorage objects.
        /// </summary>
        public void CopyKeyStore(Keys keys)
        {
            if (KeyStore == null) KeyStore = new List<KeyStorage>();
            KeyStore.AddRange(keys.KeyStore);
        }
        #endregion

        #endregion

        #region options
        class OptionsAll
        {
            public Dictionary<string , string> OptionString = new Dictionary<string, string>();
            public Dictionary<string, int> OptionInt = new Dictionary<string, int>();
            public Dictionary<string, double> OptionDouble = new Dictionary<string, double>();
        }

        OptionsAll Options = null;

        /// <summary>
        /// Loads once per instance. A missing file or one that deserializes to null leaves an empty
        /// set of options.
        /// </summary>
        private void LoadOptions()
        {
            if(Options == null)
            {
                var optionfilepath = TelreriaSoftwarePath + @"\options.json";
                if(File.Exists(optionfilepath))
                {
                    var content = File.ReadAllText(optionfilepath);

                    Options= JsonConvert.DeserializeObject<OptionsAll>(content);
                }
            }
            if (Options == null) Options = new OptionsAll();
        }

        public void SaveOptions()
        {
            File.WriteAllText(TelreriaSoftwarePath + @"\options.json", JsonConvert.SerializeObject(Options, Formatting.Indented));
        }

        /// <summary>
        /// Missing names return "", and the numeric getters return 0, so a stored empty or zero
        /// value cannot be told apart from an absent one.
        /// </summary>
        public string GetOptionString(string name)
        {
            LoadOptions();
            if(Options.OptionString.ContainsKey(name))
            {
                return Options.OptionString[name];
            }
            return "";
            
        }
        public int GetOptionInt(string name)
        {
            LoadOptions();
            if (Options.OptionInt.ContainsKey(name))
            {
                return Options.OptionInt[name];
            }
            return 0;
        }

        public double GetOptionDouble(string name)
        {
            LoadOptions();
            if (Options.OptionDouble.ContainsKey(name))
            {
                return Options.OptionDouble[name];
            }
            return 0;
        }

        /// <summary>
        /// Changes stay in memory until save_now is true or SaveOptions is called.
        /// </summary>
        public void SetOptionString(string name, string value, bool save_now = false )
        {
            LoadOptions();
            if (Options.OptionString.ContainsKey(name))
            {
                Options.OptionString[name] = value;
            }
            else
            {
                Options.OptionString.Add(name, value);
            }
            if(save_now) SaveOptions();
        }
        public void SetOptionInt(string name, int value, bool save_now = false)
        {
            LoadOptions();
            if (Options.OptionInt.ContainsKey(name))
            {

                Options.OptionInt[name] = value;
            }
            else
            {
                Options.OptionInt.Add(name, value);
            }
            if (save_now) SaveOptions();
        }

        public void SetOptionDouble(string name, double value, bool save_now = false)
        {
            LoadOptions();
            if (Options.OptionDouble.ContainsKey(name))
            {
                Options.OptionDouble[name] = value;
            }
            else
            {
                Options.OptionDouble.Add(name, value);
            }
            if (save_now) SaveOptions();
        }
        #endregion

        #region verify
        /// <summary>
        /// Call this on a Keys instance holding the entered PP and TOTP. RealKeys is the instance
        /// whose record gets rewritten when the removal code is used. Any exception, including one
        /// from reading the record, counts as a failed check.
        /// </summary>
        public bool VerifyPP(Keys RealKeys)
        {
            var retOk = false;

            try
            {
                var cs = LoadValue("CompanyName", false);

                // An exact match means no one-time code is configured, so the passphrase alone is
                // enough.
                if (cs == PP)
                {
                    retOk = true;
                }
                else if (cs.StartsWith(PP))
                {
                    var secret = GetTOTPSecret(out string removalcode);
                    // The removal code is compared without regard to case. On a match the record
                    // is rewritten as the bare passphrase, which turns off the one-time code from
                    // then on.
                    if(!string.IsNullOrEmpty(removalcode) && TOTP.ToLower() == removalcode.ToLower())
                    {
                        RealKeys.SavePP(false, "");
                        return true;
                    }

                    var totp = new OtpNet.Totp(OtpNet.Base32Encoding.ToBytes(secret));
                    long timeStepMatched;
                    // The window accepts TOTP_Limit time steps before and after the current one.
                    // With the usual 30-second step, that allows a clock drift of about one minute
                    // either way.
                    retOk = totp.VerifyTotp(TOTP, out timeStepMatched, new OtpNet.VerificationWindow(TOTP_Limit, TOTP_Limit));
                }
            }
            catch (Exception )
            {
                retOk = false;
            }

            return retOk;
        }
        public bool TOPTRequired
        {
            get
            {
                var secret = GetTOTPSecret(out string removalcode);
                return secret != "";
            }
        }

        /// <summary>
        /// The stored passphrase record is the passphrase, then an optional "{removal code}", then
        /// the TOTP secret. For example, PP "abc", removal code "R1" and secret "JBSW" are stored
        /// as "abc{R1}JBSW". A record equal to PP means no one-time code is set, and this returns
        /// "".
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
                    // The removal code sits between the first "{" and the first "}" after the
                    // passphrase. With no closing brace, the whole remainder, including the "{",
                    // is returned as the secret.
                    if(secret.StartsWith("{"))
                    {
                        var end = secret.IndexOf("}");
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

        #region files

        /// <summary>
        /// True when either the encrypted private key file or the encrypted key ring is present.
        /// </summary>
        public bool KeysExist()
        {
            var RoamingPath = Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile) + "/TelreriaSoftware";

            var full_path = RoamingPath + "/TechIdentityClient." + "PrivateKey" + ".pp";
            var ring_path = RoamingPath + "/TechIdentityClient." + "KeyRing" + ".pp";

            return File.Exists(full_path) || File.Exists(ring_path);
        }
        public bool KeysExistOld()
        {
            var RoamingPath = Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile) + "/TelreriaSoftware";
            var full_path = RoamingPath + "/TechIdentityClient." + "PrivateKey";
            return File.Exists(full_path);
        }

        public void DeleteOld()
        {
            var RoamingPath = Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile) + "/TelreriaSoftware";
            
            File.Delete(RoamingPath + "/TechIdentityClient." + "PrivateKey");
            File.Delete(RoamingPath + "/TechIdentityClient." + "PublicKey");
            File.Delete(RoamingPath + "/TechIdentityClient." + "ClientGuid");
            File.Delete(RoamingPath + "/TechIdentityClient." + "TechName");
        }

        /// <summary>
        /// This writes the record that GetTOTPSecret and VerifyPP parse. The braces are added only
        /// for a non-empty removal code. It refuses to write if PP cannot round-trip through
        /// CryptoEngine.
        /// </summary>
        public bool SavePP(bool ShowMessages, string totpsecret, string RemovalCode = null)
        {
            if (!VerifyPPIsUsable(ShowMessages)) return false;
            SaveValue(PP 
                + (RemovalCode != null && RemovalCode != "" ? "{" + RemovalCode + "}" : "") 
                +totpsecret, "CompanyName");
            return true;
        }

        public bool Save(bool ShowMessages)
        {
            if (!Verify(ShowMessages)) return false;

            SaveValue(ClientGuid, "ClientGuid");
            SaveValue(TechName, "TechName");
            SaveValue(FirstName, "FirstName");
            SaveValue(LastName, "LastName");
            SaveValue(LastName, "Host");

            SaveKeyFile();

            return true;
        }
        public static string TelreriaSoftwarePath 
        { 
            get
            {
                var RoamingPath = Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile) + "/TelreriaSoftware";
                return RoamingPath;
            }
        }
        /// <summary>
        /// Every ".pp" file is decrypted with the current PP. A missing folder or file yields ""
        /// instead of an exception.
        /// </summary>
        public string LoadValue(string Name, bool ShowMessages)
        {
            var RoamingPath = TelreriaSoftwarePath;
            
            var full_path = RoamingPath + "/TechIdentityClient." + Name + ".pp";
            if (!Directory.Exists(RoamingPath))
            {
                if (ShowMessages) MessageBox.Show("Directory missing : " + RoamingPath);
                return "";
            }
            if (!File.Exists(full_path))
            {
                if (ShowMessages) MessageBox.Show(Name + " file missing : " + full_path);
                return "";
            }

            StreamReader sr = new StreamReader(full_path);
            var Value = CryptoEngine.Decrypt(sr.ReadToEnd(), PP);
            sr.Close();
            return Value;
        }
        public string LoadOldValue(string Name, bool ShowMessages)
        {
            var RoamingPath = TelreriaSoftwarePath;
                
            var full_path = RoamingPath + "/TechIdentityClient." + Name;
            if (!Directory.Exists(RoamingPath))
            {
                if (ShowMessages) MessageBox.Show("Directory missing : " + RoamingPath);
                return "";
            }
            if (!File.Exists(full_path))
            {
                if (ShowMessages) MessageBox.Show(Name + " file missing : " + full_path);
                return "";
            }

            StreamReader sr = new StreamReader(full_path);
            var Value = sr.ReadToEnd();
            sr.Close();
            return Value;
        }
        /// <summary>
        /// Overwrites the file each time, creating the folder if needed. The content is encrypted
        /// with the current PP, so changing PP before saving re-keys only the files written
        /// afterwards.
        /// </summary>
        public void SaveValue(String Value, string Name)
        {
            var RoamingPath = TelreriaSoftwarePath;
            
            var full_path = RoamingPath + "/TechIdentityClient." + Name + ".pp";
            if (!Directory.Exists(RoamingPath))
            {
                Directory.CreateDirectory(RoamingPath);
            }

            StreamWriter sr = new StreamWriter(full_path, false);
            sr.Write(CryptoEngine.Encrypt(Value, PP));
            sr.Flush();
            sr.Close();
        }
        /// <summary>
        /// Besides checking, this normalizes ClientGuid in place, so a successful call can change
        /// the field.
        /// </summary>
        public bool Verify(bool ShowMessages)
        {
            var keys = new RSA();
            keys.PrivateKey = PrivateKey;
            keys.PublicKey = PublicKey;

            if (keys.PrivateKey == "" || keys.PublicKey == "")
            {
                if (ShowMessages) MessageBox.Show("Private/public key pair not loaded or they are blank.");
                return false;
            }
            // A round trip proves the public and private halves belong together.
            var test = ("This is a key test");
            var encTest = keys.EncryptS(test);

            if (keys.DecryptS(encTest, false ) != test)
            {
                if (ShowMessages) MessageBox.Show("Private/public key pair do not match. Generating new keys should fix this.");
                return false;
            }

            // Everything except hex digits is removed before parsing, so only a 32-digit value
            // parses. For example "{0A1B...}" with dashes becomes bare hex, and it is then
            // rewritten in the dashed "D" format.
            ClientGuid = Regex.Replace(ClientGuid, "[^A-Fa-f0-9]", string.Empty);
            if (!Guid.TryParse(ClientGuid, out var clientguid))
            {
                if (ShowMessages) MessageBox.Show("ClientGuid is not valid. Please put in a valid ClientGuid.");
                return false;
            }
            ClientGuid = new Guid(ClientGuid).ToString(); //force proper format

            if (TechName == "")
            {
                if (ShowMessages) MessageBox.Show("TechName can not be blank. Please put in a valid TechName.");
                return false;
            }
            if (LastName == "")
            {
                if (ShowMessages) MessageBox.Show("LastName can not be blank. Please put in a valid LastName.");
                return false;
            }
            if (FirstName == "")
            {
                if (ShowMessages) MessageBox.Show("FirstName can not be blank. Please put in a valid FirstName.");
                return false;
            }

            // An empty PP skips the passphrase check.
            if (PP != "")
                if (!VerifyPPIsUsable(ShowMessages))
                    return false;

            return true;
        }

        public bool VerifyPPIsUsable(bool ShowMessages)
        {
            try
            {
                var testString = "this is a test string";
                var enc = CryptoEngine.Encrypt(testString, PP);
                var decstring = CryptoEngine.Decrypt(enc, PP);
                if(testString != decstring)
                {
                    if (ShowMessages) MessageBox.Show("PassPhrase failure.");
                    return false;
                }
            }
            catch (Exception ex)
            {
                if (ShowMessages) MessageBox.Show("PassPhrase failure." + ex.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// The saved ring is loaded first, so the separately stored Tech pair is merged into it
        /// rather than replacing it. AddKey then saves the ring again.
        /// </summary>
        public bool Load(bool ShowMessages)
        {
            LoadKeyFile();

            var pri = LoadValue("PrivateKey", ShowMessages);
            var pub = LoadValue("PublicKey", ShowMessages);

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

            return Verify(ShowMessages);
        }

        /// <summary>
        /// Reads the unencrypted files that have no ".pp" extension. Only the key pair, ClientGuid
        /// and TechName exist there, so the name checks in Verify fail unless FirstName and
        /// LastName were already set.
        /// </summary>
        public bool LoadOld(bool ShowMessages)
        {
            LoadKeyFile();

            var pri = LoadOldValue("PrivateKey", ShowMessages);
            var pub = LoadOldValue("PublicKey", ShowMessages);

            AddKey(new RSA()
            {
                PrivateKey = pri,
                PublicKey = pub
            }, "Tech", ""
           , true);

            ClientGuid = LoadOldValue("ClientGuid", ShowMessages);
            TechName = LoadOldValue("TechName", ShowMessages);

            return Verify(ShowMessages);

        }

        /// <summary>
        /// Line-based format: each label line is followed by its value. KeyStore is serialized
        /// without indentation so its JSON stays on a single line.
        /// </summary>
        public void Export(string path, string password)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("ClientGuid");
            sb.AppendLine(ClientGuid);
            sb.AppendLine("TechName");
            sb.AppendLine(TechName);
            sb.AppendLine("FirstName");
            sb.AppendLine(FirstName);
            sb.AppendLine("LastName");
            sb.AppendLine(LastName);
            sb.AppendLine("PrivateKey");
            sb.AppendLine(PrivateKey);
            sb.AppendLine("PublicKey");
            sb.AppendLine(PublicKey);
            sb.AppendLine("KeyStore");
            sb.AppendLine(JsonConvert.SerializeObject(KeyStore));

            string enc = CryptoEngine.Encrypt(sb.ToString(), password);
            File.WriteAllText(path, enc);
        }

        /// <summary>
        /// Splitting on "\n" and "\r" with empty entries removed handles both line-ending styles.
        /// It also drops blank lines, so each label must be followed by a non-empty value or the
        /// next label is read as its value.
        /// </summary>
        public bool Import(string path, string password)
        {
            try
            {
                var content = CryptoEngine.Decrypt(File.ReadAllText(path), password).
                    Split(new string[] { "\n", "\r" }, StringSplitOptions.RemoveEmptyEntries);

                var pri = "";
                var pub = "";

                for (int i = 0; i < content.Length; i++)
                {
                    switch (content[i])
                    {
                        case "ClientGuid":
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
                        case "PrivateKey":
                            if (++i < content.Length) pri = content[i];
                            break;
                        case "PublicKey":
                            if (++i < content.Length) pub = content[i];
                            break;
                        case "KeyStore":
                            // The ++i moves past the value line so the loop resumes at the next
                            // label. The bounds check covers a label on the last line.
                            if (++i < content.Length)
                            {
                                var ks = content[i];
                                KeyStore = JsonConvert.DeserializeObject<List<KeyStorage>>(ks);
                                if (KeyStore == null) KeyStore = new List<KeyStorage>();
                                KeyStore.RemoveAll(x => x.Private == "");
                                KeyStore.Sort((x, y) => -x.AcquiredDateTime.CompareTo(y.AcquiredDateTime));
                            }
                            break;
                    }
                }

                AddKey(new RSA()
                {
                    PrivateKey = pri,
                    PublicKey = pub
                }, "Tech", ""
                           , true);
            }
            catch (Exception )
            {
                return Import_old(path);
            }

            return true;
        }
        /// <summary>
        /// Reads the unencrypted export format. It returns true if at least one label was found,
        /// and only then adds the Tech pair.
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
                   , true);
                    return ret;
                }
            }
            finally
            {
                if (sr != null) sr.Close();
            }
            return false;
        }
        #endregion //files
    }
}
