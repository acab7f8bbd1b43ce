/*
 * Reads and writes application settings for one selected version, choosing the storage by the year
 * parsed from that version: below the cutoff in the check, values live under version-specific
 * registry keys; at or above it, they come from three JSON files whose contents are cached in
 * lists inherited from PcdmisSettingsBase. The public constructor fixes the version and file paths
 * in static state shared by every instance, so constructing a handler for a different version
 * first saves and clears the cached lists. GetValue and SetValue then route each request by
 * category (CURRENT_USER or LOCAL_MACHINE); JSON writes change the cached lists, mark them updated
 * and request a save, and the finalizer saves again.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;

namespace PcdmisSettings
{
    public class SettingsHandler : PcdmisSettingsBase
    {
        #region DataMember
        private const string companyName = "Hexagon";
        private const string applicationName = "PC-DMIS";
        private const string pcdmisRegistryKeyFromLocalMachine = "SOFTWARE\\WOW6432Node\\Hexagon\\PC-DMIS\\";
        private const string pcdmisRegistryKeyFromCurrentUser = "SOFTWARE\\Hexagon\\PC-DMIS\\";
        /// <summary>
        /// Static, so the last version passed to any constructor applies to all instances; it
        /// starts null, so the first constructor call with a non-null version takes the
        /// version-change path.
        /// </summary>
        private static string _pcdmisVersion;
        /// <summary>
        /// Year parsed from the first four characters of the version; it stays 0 until a version
        /// parses, which selects the registry path in GetValue and SetValue.
        /// </summary>
        private static int _versionYear;
        /// <summary>
        /// Category codes accepted by GetValue and SetValue; any other value makes both of them
        /// return false.
        /// </summary>
        public const int CURRENT_USER = 0x01;
        public const int LOCAL_MACHINE = 0x02;
        private PcdmisSettingsReader _reader = new PcdmisSettingsReader();
        private PcdmisSettingsWriter _writer = new PcdmisSettingsWriter();
        #endregion


        #region Methods
        /// <summary>
        /// Hidden so outside code can only create a handler through the constructor that takes a
        /// version.
        /// </summary>
        private SettingsHandler() { }

        /// <summary>
        /// When an instance is collected, pending JSON changes are saved if the current version
        /// uses JSON storage; with several instances this runs once per collected instance.
        /// </summary>
        ~SettingsHandler()
        {

            if (_versionYear >= 2022)
            {

                PcdmisSettingsBase.SaveUpdatedSettings();
            }
        }

        public SettingsHandler(string pcdmisVersion)
        {
            try
            {
                // Only a change of version resets state; passing the same version again keeps the
                // cached lists and paths.
                if (pcdmisVersion != _pcdmisVersion)
                {
                    // Pending edits belong to the old version's files, so they are saved before
                    // the paths change, and the lists and flags are reset so the lazy loaders
                    // reread from the new version's files.
                    if (_versionYear >= 2022)
                    {
                        PcdmisSettingsBase.SaveUpdatedSettings();

                        if (userSettingsList != null)
                        {
                            userSettingsList.Clear();
                            userSettingsUpdated = false;
                        }
                        if (systemSettingsList != null)
                        {
                            systemSettingsList.Clear();
                            systemSettingsUpdated = false;
                        }
                        if (defaultSettingsList != null)
                        {
                            defaultSettingsList.Clear();
                        }
                    }

                    _pcdmisVersion = pcdmisVersion;
                    // For example, "9999 R1" gives a year of 9999; a string shorter than four
                    // characters or not starting with four digits throws, and the catch leaves the
                    // year and file paths as before while _pcdmisVersion already holds the new
                    // string.
                    _versionYear = int.Parse(_pcdmisVersion.Substring(0, 4));
                    // System and default files sit under the machine-wide common application data
                    // folder and the user file under the per-user local application data folder,
                    // each inside a folder named after the version.
                    PcdmisSettingsManager.SystemSettingFileName = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) +
                        "\\" + companyName + "\\" + applicationName + "\\" + _pcdmisVersion + "\\SystemSettings.json";
                    PcdmisSettingsManager.UserSettingFileName = Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData) +
                        "\\" + companyName + "\\" + applicationName + "\\" + _pcdmisVersion + "\\UserSettings.json";
                    PcdmisSettingsManager.DefaultSettingFileName = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) +
                        "\\" + companyName + "\\" + applicationName + "\\" + _pcdmisVersion + "\\DefaultSettings.json";
                }
            }
            catch
            {
            }
        }

        public bool GetValue(int settingCategory, string section, string entryName, ref string outValue)
        {
            try
            {
                if (!(_versionYear >= 2022))
                {
                    // On the registry path the version is appended as its own subkey below the
                    // base key, and the section is then opened beneath it read-only.
                    string versionNo = "\\" + _pcdmisVersion;
                    if (settingCategory == CURRENT_USER)
                    {

                        RegistryKey hkcu = Registry.CurrentUser;
                        // Any missing key or value falls through to return false, leaving outValue
                        // unchanged.
                        RegistryKey software = hkcu.OpenSubKey(pcdmisRegistryKeyFromCurrentUser + versionNo, writable: false);
                        if (software != null)
                        {
                            RegistryKey pcdmisKey = software.OpenSubKey(section, writable: false);
                            if (pcdmisKey != null)
                            {
                                object value = pcdmisKey.GetValue(entryName);
                                if (value != null)
                                {
                                    outValue = value.ToString();
                                    return true;
                                }
                            }
                        }
                    }
                    else if (settingCategory == LOCAL_MACHINE)
                    {
                        RegistryKey hklm = Registry.LocalMachine;
                        // Machine keys are looked up under WOW6432Node, the 32-bit view of
                        // HKEY_LOCAL_MACHINE on 64-bit Windows.
                        RegistryKey software = hklm.OpenSubKey(pcdmisRegistryKeyFromLocalMachine + versionNo, writable: false);
                        if (software != null)
                        {
                            RegistryKey pcdmisKey = software.OpenSubKey(section, writable: false);
                            if (pcdmisKey != null)
                            {
                                object value = pcdmisKey.GetValue(entryName);
                                if (value != null)
                                {
                                    outValue = value.ToString();
                                    return true;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // JSON settings are keyed by section and entry joined with no separator, e.g.
                    // section "Opts" and entry "Mode" give "OptsMode".
                    string searchKey = section + entryName;
                    if (settingCategory == CURRENT_USER)
                    {
                        return _reader.ReadUserSetting(searchKey, ref outValue);
                    }
                    else if (settingCategory == LOCAL_MACHINE)
                    {
                        return _reader.ReadSystemSetting(searchKey, ref outValue);
                    }
                }


                return false;
            }
            catch
            {
                return false;
            }
        }

        public bool SetValue(int settingCategory, string section, string entryName, string inValue)
        {
            try
            {
                if (!(_versionYear >= 2022))
                {

                    string versionNo = "\\" + _pcdmisVersion;
                    if (settingCategory == CURRENT_USER)
                    {
                        RegistryKey hkcu = Registry.CurrentUser;
                        RegistryKey software = hkcu.OpenSubKey(pcdmisRegistryKeyFromCurrentUser + versionNo, writable: true);
                        if (software != null)
                        {
                            // Keys are opened, not created, so the write succeeds only when the
                            // version and section keys already exist; inValue is stored as a
                            // string value.
                            RegistryKey pcdmisKey = software.OpenSubKey(section, writable: true);
                            if (pcdmisKey != null)
                            {
                                pcdmisKey.SetValue(entryName, inValue);
                                return true;
                            }
                        }
                    }
                    else if (settingCategory == LOCAL_MACHINE)
                    {
                        RegistryKey hklm = Registry.LocalMachine;
                        RegistryKey software = hklm.OpenSubKey(pcdmisRegistryKeyFromLocalMachine + versionNo, writable: true);
                        if (software != null)
                        {
                            RegistryKey pcdmisKey = software.OpenSubKey(section, writable: true);
                            if (pcdmisKey != null)
                            {
                                pcdmisKey.SetValue(entryName, inValue);
                                return true;
                            }
                        }

                    }

                    return false;
                }
                else
                {
                    string searchKey = section + entryName;
                    if (settingCategory == CURRENT_USER)
                    {
                        // The returned object is the one inside the cached list, so changing its
                        // DefaultValues edits the cache directly; every slot receives the same
                        // inValue, e.g. ["1","2"] becomes ["5","5"] for inValue "5".
                        Setting foundSetting = GetUserSettingObj(searchKey);
                        if (foundSetting != null)
                        {
                            for (int counter = 0; counter < foundSetting.DefaultValues.Length; counter++)
                            {
                                foundSetting.DefaultValues[counter] = inValue;
                            }
                            PcdmisSettingsBase.userSettingsUpdated = true;
                        }
                        else
                        {
                            // A key not yet in the user list is taken from the default settings;
                            // it is copied first so the cached default stays unchanged, then added
                            // to the user list through the writer.
                            foundSetting = GetDefaultSettingsObj(searchKey);
                            if (foundSetting != null)
                            {
                                Setting setting = new Setting();
                                setting.Copy(foundSetting);
                                for (int counter = 0; counter < setting.DefaultValues.Length; counter++)
                                {
                                    setting.DefaultValues[counter] = inValue;
                                }
                                _writer.UpdateUserSetting(setting);
                            }
                        }

                        // foundSetting is non-null here whenever either lookup succeeded, so a key
                        // missing from both the user and default lists returns false and requests
                        // no save.
                        if (foundSetting != null)
                        {
                            // The change is already in the cached list when this save is
                            // requested.
                            PcdmisSettingsBase.SaveUpdatedSettingsAsync();
                            return true;
                        }
                    }
                    else if (settingCategory == LOCAL_MACHINE)
                    {
                        // Same flow as the user branch, applied to the system list, its updated
                        // flag and UpdateSystemSetting.
                        Setting foundSetting = GetSystemSettingObj(searchKey);
                        if (foundSetting != null)
                        {
                            for (int counter = 0; counter < foundSetting.DefaultValues.Length; counter++)
                            {
                                foundSetting.DefaultValues[counter] = inValue;
                            }
                            systemSettingsUpdated = true;
                        }
                        else
                        {
                            foundSetting = GetDefaultSettingsObj(searchKey);
                            if (foundSetting != null)
                            {
                                Setting setting = new Setting();
                                setting.Copy(foundSetting);
                                for (int counter = 0; counter < setting.DefaultValues.Length; counter++)
                                {
                                    setting.DefaultValues[counter] = inValue;
                                }
                                _writer.UpdateSystemSetting(setting);
                            }
                        }

                        if (foundSetting != null)
                        {
                            PcdmisSettingsBase.SaveUpdatedSettingsAsync();
                            return true;
                        }
                    }
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Lazily loads the system file into the shared list and returns the matching object itself
        /// rather than a copy; null when the file is missing or empty, when no setting has the key,
        /// or on any error.
        /// </summary>
        private Setting GetSystemSettingObj(string searchKey)
        {
            try
            {
                string jsonFileName = PcdmisSettingsManager.SystemSettingFileName;

                // The file is reread only when the list is absent, or when it is empty and not
                // marked updated, so a list emptied in memory by deletions is not refilled from
                // disk.
                if (systemSettingsList == null || (systemSettingsList.Count == 0 && !systemSettingsUpdated))
                {
                    if (System.IO.File.Exists(jsonFileName))
                    {
                        string jsonText = System.IO.File.ReadAllText(jsonFileName);

                        if (jsonText.Length > 0)
                        {
                            systemSettingsList = JsonConvert.DeserializeObject<System.Collections.Generic.List<Setting>>(jsonText, PcdmisSettingsManager.GetSerializerSettings());
                        }
                    }
                    if (systemSettingsList == null)
                    {
                        return null;
                    }
                }
                Setting foundSetting = systemSettingsList.Find(x => x.SearchKey.Equals(searchKey, StringComparison.InvariantCultureIgnoreCase));
                if (foundSetting != null)
                {
                    return foundSetting;
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        private Setting GetDefaultSettingsObj(string searchKey)
        {
            try
            {
                string jsonFileName = PcdmisSettingsManager.DefaultSettingFileName;

                // Defaults have no updated flag, so an empty list triggers a reread of the file on
                // every call.
                if (defaultSettingsList == null || defaultSettingsList.Count == 0)
                {
                    if (System.IO.File.Exists(jsonFileName))
                    {
                        string jsonText = System.IO.File.ReadAllText(jsonFileName);

                        if (jsonText.Length > 0)
                        {
                            defaultSettingsList = JsonConvert.DeserializeObject<System.Collections.Generic.List<Setting>>(jsonText, PcdmisSettingsManager.GetSerializerSettings());
                        }
                    }
                    if (defaultSettingsList == null)
                    {
                        return null;
                    }
                }
                Setting foundSetting = defaultSettingsList.Find(x => x.SearchKey.Equals(searchKey, StringComparison.InvariantCultureIgnoreCase));
                if (foundSetting != null)
                {
                    return foundSetting;
                }

                return null;
            }
            catch
            {
                return null;
            }
        }

        private Setting GetUserSettingObj(string searchKey)
        {
            try
            {
                string jsonFileName = PcdmisSettingsManager.UserSettingFileName;

                // Same load rule as the system list: an emptied user list that is marked updated
                // is kept rather than reloaded.
                if (userSettingsList == null || (userSettingsList.Count == 0 && !userSettingsUpdated))
                {
                    if (System.IO.File.Exists(jsonFileName))
                    {
                        string jsonText = System.IO.File.ReadAllText(jsonFileName);

                        if (jsonText.Length > 0)
                        {
                            userSettingsList = JsonConvert.DeserializeObject<System.Collections.Generic.List<Setting>>(jsonText, PcdmisSettingsManager.GetSerializerSettings());
                        }
                    }
                    if (userSettingsList == null)
                    {
                        return null;
                    }
                }
                Setting foundSetting = userSettingsList.Find(x => x.SearchKey.Equals(searchKey, StringComparison.InvariantCultureIgnoreCase));
                if (foundSetting != null)
                {
                    return foundSetting;
                }

                return null;
            }
            catch
            {
                return null;
            }
        }
        #endregion
    }

}
