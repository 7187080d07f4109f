/*
 * Holds settings in three case-insensitive dictionaries, one each for text, whole numbers and
 * decimals, which are written to disk together as one JSON object. Every getter and setter first
 * calls LoadOptions, which reads the file only while nothing is cached, and Load clears the cache
 * to force a fresh read. Setters change only memory unless asked to save, and SaveOptions rewrites
 * the whole cache. Central host options are plain text entries whose names carry the prefix.
 */
using Newtonsoft.Json;

namespace Telreria.TechClient
{
    /// <summary>
    /// The local settings, kept as plain JSON in options.json beside the keys. Central host
    /// options are cached here under the CentralHostOption prefix.
    /// </summary>
    public class Options : Telreria.Keys
    {
        /// <summary>
        /// GetAllCentralHostOptions filters by this prefix and strips it, so "CentralHost.Banner"
        /// comes back as "Banner".
        /// </summary>
        public static string CentralHostOption = "CentralHost.";

        /// <summary>
        /// The options the central host sets for every tech of the company.
        /// </summary>
        public static IEnumerable<string> OptionNames = new[]
        {
            "UserPasswordTab", "VaultPasswordTab", "ShowMobileTab", "IdleLockMinutes", "ForceMFA",
            "AllowOneTimeShare", "AllowExportKeys", "AccentColor", "Banner", "Icon"
        };

        /// <summary>
        /// When loadNow is false nothing is read here, and the first getter or setter loads the
        /// file instead.
        /// </summary>
        public Options(bool loadNow)
        {
            if (loadNow) Load();
        }

        /// <summary>
        /// Reads options.json again, dropping unsaved changes.
        /// </summary>
        public void Load()
        {
            // Clearing the cache is what makes LoadOptions read the file again rather than keep
            // the current dictionaries.
            All = null;
            LoadOptions();
        }

        public void Save()
        {
            SaveOptions();
        }

        /// <summary>
        /// Names match without regard to case ("bannerPath" is "BannerPath"); reading options.json
        /// fills these same dictionaries.
        /// </summary>
        class OptionsAll
        {
            public Dictionary<string , string> OptionString = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, int> OptionInt = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            public Dictionary<string, double> OptionDouble = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
        }

        OptionsAll All = null;

        /// <summary>
        /// Reads the file only when nothing is cached. A missing file, or JSON that deserializes to
        /// null, leaves an empty set, so callers never see All as null.
        /// </summary>
        private void LoadOptions()
        {
            if(All == null)
            {
                var optionfilepath = KeysAES.TelreriaSoftwarePath + "/options.json";
                if(File.Exists(optionfilepath))
                {
                    var content = File.ReadAllText(optionfilepath);

                    All= JsonConvert.DeserializeObject<OptionsAll>(content);
                }
            }
            if (All == null) All = new OptionsAll();
        }

        public void SaveOptions()
        {
            // Creates the folder first so the first save on a new install can write, and all three
            // kinds are rewritten every time.
            Directory.CreateDirectory(KeysAES.TelreriaSoftwarePath);
            File.WriteAllText(KeysAES.TelreriaSoftwarePath + "/options.json", JsonConvert.SerializeObject(All, Formatting.Indented));
        }

        public override string GetOptionString(string name)
        {
            LoadOptions();
            if(All.OptionString.ContainsKey(name))
            {
                return All.OptionString[name];
            }
            // A missing name reads as empty text rather than null, so HasOption is the way to tell
            // unset from empty. The int and double getters return 0 in the same case.
            return "";
            
        }
        public int GetOptionInt(string name)
        {
            LoadOptions();
            if (All.OptionInt.ContainsKey(name))
            {
                return All.OptionInt[name];
            }
            return 0;
        }

        public double GetOptionDouble(string name)
        {
            LoadOptions();
            if (All.OptionDouble.ContainsKey(name))
            {
                return All.OptionDouble[name];
            }
            return 0;
        }

        /// <summary>
        /// Adds or overwrites. Because the comparer ignores case, a name keeps the spelling from
        /// its first insertion.
        /// </summary>
        public override void SetOptionString(string name, string value, bool save_now = false )
        {
            LoadOptions();
            if (All.OptionString.ContainsKey(name))
            {
                All.OptionString[name] = value;
            }
            else
            {
                All.OptionString.Add(name, value);
            }
            // Without save_now the change stays in memory until Save is called, and a Load before
            // then discards it.
            if(save_now) SaveOptions();
        }
        public void SetOptionInt(string name, int value, bool save_now = false)
        {
            LoadOptions();
            if (All.OptionInt.ContainsKey(name))
            {

                All.OptionInt[name] = value;
            }
            else
            {
                All.OptionInt.Add(name, value);
            }
            if (save_now) SaveOptions();
        }

        public void SetOptionDouble(string name, double value, bool save_now = false)
        {
            LoadOptions();
            if (All.OptionDouble.ContainsKey(name))
            {
                All.OptionDouble[name] = value;
            }
            else
            {
                All.OptionDouble.Add(name, value);
            }
            if (save_now) SaveOptions();
        }

        /// <summary>
        /// The overloads choose the dictionary by the value's C# type. So SetOption("X", 5) lands
        /// among the whole numbers, and GetOptionString("X") still returns empty text.
        /// </summary>
        public void SetOption(string name, string value, bool persist = false)
        {
            SetOptionString(name, value, persist);
        }

        public void SetOption(string name, int value, bool persist = false)
        {
            SetOptionInt(name, value, persist);
        }

        public void SetOption(string name, double value, bool persist = false)
        {
            SetOptionDouble(name, value, persist);
        }

        /// <summary>
        /// True if the name is in any of the three sets. The same name can sit in more than one
        /// set.
        /// </summary>
        public bool HasOption(string name)
        {
            LoadOptions();
            return All.OptionString.ContainsKey(name) || All.OptionInt.ContainsKey(name) || All.OptionDouble.ContainsKey(name);
        }

        /// <summary>
        /// Removes the name from all three sets; like the setters, this does not save.
        /// </summary>
        public void DeleteOption(string name)
        {
            LoadOptions();
            All.OptionString.Remove(name);
            All.OptionInt.Remove(name);
            All.OptionDouble.Remove(name);
        }

        /// <summary>
        /// Compares a text option without regard to case.
        /// </summary>
        public bool IsOptionEqual(string name, string value)
        {
            // A missing option compares as empty text, so IsOptionEqual(name, "") is true for an
            // unset name.
            return string.Equals(GetOptionString(name), value, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Names of the cached central host options, without the prefix.
        /// </summary>
        public IEnumerable<string> GetAllCentralHostOptions()
        {
            LoadOptions();
            // ToList takes a snapshot of the names, so later changes to the cache do not alter the
            // returned list.
            return All.OptionString.Keys.Where(k => k.StartsWith(CentralHostOption)).Select(k => k.Substring(CentralHostOption.Length)).ToList();
        }
    }
}
