/*
 * Holds a technician's identity (key pair, client GUID, names) and an optional TOTP requirement,
 * and persists them under the TelreriaSoftware folder in the user profile. Each value goes to its
 * own TechIdentityClient.<Name>.pp file, encrypted by CryptoEngine with PP as the key, so PP must
 * be set before any LoadValue or SaveValue call. Load and Save both run Verify, which checks the
 * RSA pair, normalizes ClientGuid and requires the names. The value stored under CompanyName is
 * PP, optionally followed by a base32 TOTP secret, and VerifyPP and GetTOTPSecret read it. Typed
 * options live separately in options.json, loaded on first access, while LoadOld and DeleteOld
 * handle unencrypted files without the .pp suffix.
 */
using OtpNet;
using Telreria;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace TechClient
{
    public class Keys
    {
        public String PP { get; set; } = "";
        public String TOTP = "";
        public String PrivateKey = "";
        public String PublicKey = "";
        public String ClientGuid = "";
        public String TechName = "";
        public String FirstName = "";
        public String LastName = "";

        /// <summary>
        /// Shape of options.json: three dictionaries keyed by option name, one per value type, so
        /// the same name can hold a string, an int and a double independently.
        /// </summary>
        class OptionsAll
        {
            public Dictionary<String, String> OptionString = new Dictionary<string, string>();
            public Dictionary<String, int> OptionInt = new Dictionary<string, int>();
            public Dictionary<String, double> OptionDouble = new Dictionary<String, double>();
        }

        /// <summary>
        /// Null until the first get or set call runs LoadOptions.
        /// </summary>
        private OptionsAll Options;

        public Keys()
        {
        }

        public String TOTPSecret {  get { return GetTOTPSecret(); } }

        /// <summary>
        /// Reads options.json only while Options is still null, so later changes to the file are
        /// not picked up. A missing file, or JSON that deserializes to null, leaves an empty
        /// OptionsAll.
        /// </summary>
        private void LoadOptions()
        {
            if (Options == null)
            {
                String filename = TelreriaSoftwarePath + "\\options.json";
                if (File.Exists(filename))
                {
                    String json = File.ReadAllText(filename);
                    Options = JsonConvert.DeserializeObject<OptionsAll>(json);
                }
            }
            if (Options == null)
            {
                Options = new OptionsAll();
            }
        }

        /// <summary>
        /// Overwrites options.json with the whole in-memory option set, indented.
        /// </summary>
        public void SaveOptions()
        {
            File.WriteAllText(TelreriaSoftwarePath + "\\options.json", JsonConvert.SerializeObject(Options, Formatting.Indented));
        }

        /// <summary>
        /// A missing name returns "" here and 0 from GetOptionInt and GetOptionDouble, so a stored
        /// empty or zero value looks the same as an absent one.
        /// </summary>
        public String GetOptionString(String name)
        {
            LoadOptions();
            if (Options.OptionString.ContainsKey(name))
            {
                return Options.OptionString[name];
            }
            return "";
        } 

        public int GetOptionInt(String name)
        {
            LoadOptions();
            if (Options.OptionInt.ContainsKey(name))
            {
                return Options.OptionInt[name];
            }
            return 0;
        }

        public double GetOptionDouble(String name)
        {
            LoadOptions();
            if (Options.OptionDouble.ContainsKey(name))
            {
                return Options.OptionDouble[name];
            }
            return 0;
        }


        /// <summary>
        /// Adds or overwrites the entry. With save_now false, the change lives only in memory until
        /// SaveOptions runs.
        /// </summary>
        public void SetOptionString(String name, String value, bool save_now = false)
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
            if (save_now)
            {
                SaveOptions();
            }
        }

        public void SetOptionInt(String name, int value, bool save_now = false)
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
            if (save_now)
            {
                SaveOptions();
            }
        }

        public void SetOptionDouble(String name, double value, bool save_now = false)
        {
            LoadOptions();
            if (Options.OptionDouble.ContainsKey(name))
            {
                Options.OptionDouble[name] = value;
            }
            else {
                Options.OptionDouble.Add(name, value);
            }
            if (save_now)
            {
                SaveOptions();
            }
        }





        /// <summary>
        /// Decrypts the CompanyName value with PP and compares it to PP. An exact match means no
        /// TOTP is set and passes. If the value merely starts with PP, the rest is a base32 TOTP
        /// secret, and TOTP is checked allowing one time step on each side of the current one. Any
        /// other value, or any exception, gives false.
        /// </summary>
        public Boolean VerifyPP()
        {
            Boolean result = false;
            try
            {
                var existingpp = LoadValue("CompanyName", false);
                if (existingpp == PP)
                {
                    result = true;
                }
                else if (existingpp.StartsWith(PP))
                {
                    // For example, PP "abc" with stored value "abcXYZ" gives the secret "XYZ",
                    // which is decoded as base32.
                    var base32 = existingpp.Substring(PP.Length);

                    var totp = new OtpNet.Totp(Base32Encoding.ToBytes(base32));
                    result = totp.VerifyTotp(TOTP, out long timeStepMatched, new OtpNet.VerificationWindow(1, 1));                    
                }
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// True when the CompanyName value holds a secret after PP; it reads and decrypts the file
        /// on every access.
        /// </summary>
        public Boolean TOTPRequired
        {
            get
            {
                return GetTOTPSecret() != "";
            }
        }

        /// <summary>
        /// Returns the part of the CompanyName value after PP. It returns "" when the value equals
        /// PP, does not start with it, or the file is missing. Unlike VerifyPP, nothing here
        /// catches exceptions.
        /// </summary>
        public String GetTOTPSecret()
        {
            var result = "";
            var existingpp = LoadValue("CompanyName", false);
            if (existingpp != PP)
            {
                if (existingpp.StartsWith(PP))
                {
                    result = existingpp.Substring(PP.Length);
                }
            }
            return result;
        }



        /// <summary>
        /// Checks for the encrypted private key file with the .pp suffix; KeysExistOld checks for
        /// the unsuffixed file instead.
        /// </summary>
        public Boolean KeysExist()
        {
            String telreriaPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "/TelreriaSoftware";
            return File.Exists(telreriaPath + "/TechIdentityClient.PrivateKey.pp");
        }
        public Boolean KeysExistOld()
        {
            String telreriaPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "/TelreriaSoftware";
            return File.Exists(telreriaPath + "/TechIdentityClient.PrivateKey");
        }




        /// <summary>
        /// Removes the four unsuffixed files. File.Delete does nothing for a file that is absent,
        /// but it needs the folder to exist.
        /// </summary>
        public void DeleteOld()
        {
            String telreriaPath = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "/TelreriaSoftware";
            File.Delete(telreriaPath + "/TechIdentityClient.PrivateKey");
            File.Delete(telreriaPath + "/TechIdentityClient.PublicKey");
            File.Delete(telreriaPath + "/TechIdentityClient.ClientGuid");
            File.Delete(telreriaPath + "/TechIdentityClient.TechName");
        }
        /// <summary>
        /// Runs Verify first, so the identity must be valid too. It then writes PP followed by
        /// totpsecret under CompanyName, encrypted with PP itself, which VerifyPP later checks. An
        /// empty totpsecret means no TOTP is required.
        /// </summary>
        public Boolean SavePP(Boolean ShowMessages, String totpsecret)
        {
            if (!Verify(ShowMessages))
            {
                return false;
            }
            SaveValue(PP + totpsecret, "CompanyName");
            return true;
        }
                
        /// <summary>
        /// Writes only after Verify passes, so the stored ClientGuid is the normalized form Verify
        /// produces. Each value goes to a separate file and is overwritten in turn.
        /// </summary>
        public Boolean Save(Boolean ShowMessages)
        {
            if (!Verify(ShowMessages))
            {
                return false;
            }

            SaveValue(PrivateKey, "PrivateKey");
            SaveValue(PublicKey, "PublicKey");
            SaveValue(ClientGuid, "ClientGuid");
            SaveValue(TechName, "TechName");
            SaveValue(FirstName, "FirstName");
            SaveValue(LastName, "LastName");
            SaveValue(LastName, "Host");
            return true;
        }

        private String TelreriaSoftwarePath
        {
            get
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "/TelreriaSoftware";
            }
        }

        /// <summary>
        /// A missing folder or file returns "", with a message box when ShowMessages is set, and
        /// Verify later rejects "" for the required fields. Otherwise the whole file content is
        /// decrypted with the current PP.
        /// </summary>
        public String LoadValue(String Name, Boolean ShowMessages)
        {
            String FilePath = TelreriaSoftwarePath + "/TechIdentityClient." + Name + ".pp";
            if (!Directory.Exists(TelreriaSoftwarePath))
            {
                if (ShowMessages)
                {
                    MessageBox.Show("Directory missing : " + TelreriaSoftwarePath);
                }
                return "";
            }
            if (!File.Exists(FilePath))
            {
                if (ShowMessages)
                {
                    MessageBox.Show(Name + " file missing : " + FilePath);
                }
                return "";
            }

            using StreamReader sr = new StreamReader(FilePath);

            String Value = CryptoEngine.Decrypt(sr.ReadToEnd(), PP);

            sr.Close();
            return Value;
        }

        /// <summary>
        /// Same lookups as LoadValue, but on the unsuffixed file, whose text is returned as-is
        /// without decryption.
        /// </summary>
        public String LoadOldValue(String Name, Boolean ShowMessages)
        {
            String FilePath = TelreriaSoftwarePath + "/TechIdentityClient." + Name;
            if (!Directory.Exists(TelreriaSoftwarePath))
            {
                if (ShowMessages)
                {
                    MessageBox.Show("Directory missing : " + TelreriaSoftwarePath);
                }
                return "";
            }
            if (!File.Exists(FilePath))
            {
                if (ShowMessages)
                {
                    MessageBox.Show(Name + " file missing : " + FilePath);
                }
                return "";
            }

            StreamReader sr = new StreamReader(FilePath);

            String Value = sr.ReadToEnd();

            sr.Close();
            return Value;
        }


        /// <summary>
        /// Creates the folder if needed, then replaces the file content with the value encrypted
        /// under the current PP.
        /// </summary>
        public void SaveValue(String Value, String Name)
        {
            String FilePath = TelreriaSoftwarePath + "/TechIdentityClient." + Name + ".pp";
            if (!Directory.Exists(TelreriaSoftwarePath))
            {
                Directory.CreateDirectory(TelreriaSoftwarePath);
            }


            StreamWriter sw = new StreamWriter(FilePath, false);
            sw.Write(CryptoEngine.Encrypt(Value, PP));
            sw.Flush();
            sw.Close();
        }

        /// <summary>
        /// Checks in this order: both keys non-empty, the RSA round trip, ClientGuid, TechName,
        /// LastName, FirstName, and then PP when it is not empty. The first failure returns false
        /// and shows its message if ShowMessages is set. ClientGuid is rewritten as a side effect,
        /// even when a later check fails.
        /// </summary>
        public Boolean Verify(Boolean ShowMessages)
        {
            RSA RSA = new RSA();

            RSA.PrivateKey = PrivateKey;
            RSA.PublicKey = PublicKey;

            if (RSA.PrivateKey == "" || RSA.PublicKey == "")
            {
                if (ShowMessages)
                {
                    MessageBox.Show("Private/public key pair not loaded or they are blank.");
                }
                return false;
            }

            // The pair counts as matching only if this fixed text comes back unchanged after
            // EncryptS followed by DecryptS.
            String test = "This is a key test";
            String AZ = RSA.EncryptS(test);
            String ZA = RSA.DecryptS(AZ);


            if (ZA != test)
            {
                if (ShowMessages)
                {
                    MessageBox.Show("Private/public key pair do not match. Generating new keys should fix this.");
                }
                return false;
            }

            // Strips every non-hex character, so TryParse succeeds only when exactly 32 hex digits
            // remain. For example, "{0A1B2C3D-4E5F-6071-8293-A4B5C6D7E8F9}" becomes
            // "0A1B2C3D4E5F60718293A4B5C6D7E8F9". The following step then rewrites it as
            // "0a1b2c3d-4e5f-6071-8293-a4b5c6d7e8f9".
            ClientGuid = Regex.Replace(ClientGuid, "[^A-Fa-f0-9]", string.Empty);
            System.Guid guid;
            if (!Guid.TryParse(ClientGuid, out guid))
            {
                if (ShowMessages)
                {
                    MessageBox.Show("ClientGuid is not valid. Please put in a valid ClientGuid.");
                }
                return false;
            }

            ClientGuid = new Guid(ClientGuid).ToString();

            if (TechName == "")
            {
                if (ShowMessages)
                {
                    MessageBox.Show("TechName can not be blank. Please put in a valid TechName.");
                }
                return false;
            }


            if (LastName == "")
            {
                if (ShowMessages)
                {
                    MessageBox.Show("LastName can not be blank. Please put in a valid LastName.");
                }
                return false;
            }


            if (FirstName == "")
            {
                if (ShowMessages)
                {
                    MessageBox.Show("FirstName can not be blank. Please put in a valid FirstName.");
                }
                return false;
            }


            // An empty PP skips the passphrase check.
            if (PP != "" && !VerifyPPIsUsable(ShowMessages))
            {

                return false;
            }

            return true;
        }


        /// <summary>
        /// Encrypts and then decrypts a fixed text with PP; a mismatch or any exception returns
        /// false.
        /// </summary>
        public Boolean VerifyPPIsUsable(Boolean ShowMessages)
        {
            try
            {
                String TestString = "this is a test string";
                String TestStringA = CryptoEngine.Decrypt(CryptoEngine.Encrypt(TestString, PP), PP);
                if (TestString != TestStringA)
                {
                    if (ShowMessages)
                    {
                        MessageBox.Show("PassPhrase failure.");
                    }
                    return false;
                }
            }
            catch (Exception ex)
            {
                if (ShowMessages)
                {
                    MessageBox.Show("PassPhrase failure." + ex.Message);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Each missing file leaves its field as "" and may show its own message; Verify then
        /// decides the result. PP must already be set, since every value is decrypted with it.
        /// </summary>
        public Boolean Load(Boolean ShowMessages)
        {
            PrivateKey = LoadValue("PrivateKey", ShowMessages);
            PublicKey = LoadValue("PublicKey", ShowMessages);
            ClientGuid = LoadValue("ClientGuid", ShowMessages);
            TechName = LoadValue("TechName", ShowMessages);
            FirstName = LoadValue("FirstName", ShowMessages);
            LastName = LoadValue("LastName", ShowMessages);
            return Verify(ShowMessages);
        }


        /// <summary>
        /// Reads the unsuffixed files, which hold only four values. FirstName and LastName keep
        /// whatever they held before, and Verify requires them to be non-empty.
        /// </summary>
        public Boolean LoadOld(Boolean ShowMessages)
        {
            PrivateKey = LoadOldValue("PrivateKey", ShowMessages);
            PublicKey = LoadOldValue("PublicKey", ShowMessages);
            ClientGuid = LoadOldValue("ClientGuid", ShowMessages);
            TechName = LoadOldValue("TechName", ShowMessages);
            return Verify(ShowMessages);
        }




        /// <summary>
        /// Writes name/value line pairs in plain text, overwriting the file; Import reads this
        /// format back.
        /// </summary>
        public void Export(String path)
        {
            StreamWriter sw = new StreamWriter(path, false);
            sw.WriteLine("ClientGuid");
            sw.WriteLine(ClientGuid);
            sw.WriteLine("TechName");
            sw.WriteLine(TechName);
            sw.WriteLine("FirstName");
            sw.WriteLine(FirstName);
            sw.WriteLine("LastName");
            sw.WriteLine(LastName);
            sw.WriteLine("PrivateKey");
            sw.WriteLine(PrivateKey);
            sw.WriteLine("PublicKey");
            sw.WriteLine(PublicKey);

            sw.Flush();
            sw.Close();
        }

        /// <summary>
        /// Reads a name line and, for a known name, takes the next line as its value. Unknown lines
        /// are skipped one at a time, and fields absent from the file keep their current values. A
        /// known name on the last line reads null as its value, and nothing is verified here.
        /// </summary>
        public void Import(String path)
        {
            StreamReader sr = null;
            try
            {
                sr = new StreamReader(path);
                while (!sr.EndOfStream)
                {
                    string name = sr.ReadLine();
                    if (name == "ClientGuid")
                    {
                        ClientGuid = sr.ReadLine();
                    }
                    else if (name == "TechName")
                    {
                        TechName = sr.ReadLine();
                    }
                    else if (name == "FirstName")
                    {
                        FirstName = sr.ReadLine();
                    }
                    else if (name == "LastName")
                    {
                        LastName = sr.ReadLine();
                    }
                    else if (name == "PrivateKey")
                    {
                        PrivateKey = sr.ReadLine();
                    }
                    else if (name == "PublicKey")
                    {
                        PublicKey = sr.ReadLine();
                    }
                }
            }

            finally
            {
                if (sr != null)
                {
                    sr.Close();
                }
            }
        }
    }
}
