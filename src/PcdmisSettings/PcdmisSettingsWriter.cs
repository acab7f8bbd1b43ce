using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.IO;

namespace PcdmisSettings
{
    /// <summary>
    /// This class manages writing to PC-DMIS config files, searching the config files and updating values in the config files.
    /// No exception shall be thrown as errors are handled locally. 
    /// Each method only updates/writes to config files ONLY if executed successfully, else no change is made to the config file.
    /// NOTE: Use PcdmisSettingsManager only if handling single settings is required, else use PcdmisSetting class for better performance.
    /// e.g. For Read a single setting use ReadSetting(SearchKey, out string outValue) instead of using PcdmisSetting class which reads all the settings at once
    /// </summary>
    public class PcdmisSettingsWriter : PcdmisSettingsBase
    {

        #region WriteToJsonFile
        /// <summary>
        /// This will add the setting in the json config file using given filename (full path is required along with filename).
        /// If the file doesn't exist, it will create new file and write the setting.
        /// If filename = UserSettings.json then setting will be added/written in User section in memory , then applied to config file ONLY when main PC-DMIS or MST or CAT is closed, this will avoid any performance overhead.
        /// If filename = SystemSettings.json then setting will be added/written in System section in memory, then applied to config file ONLY when main PC-DMIS or MST or CAT is closed, this will avoid any performance overhead.
        /// If filename = DefaultSettings.json then setting will be added/written to file.
        /// </summary>
        public void WriteToJsonFile(string jsonFileName, Setting setting)
        {
            try
            {

                // Only the file name is compared. Any path ending in the user or system file name
                // goes to the shared in-memory list. Every other name is read and rewritten on
                // disk at once.
                string filename = Path.GetFileName(jsonFileName);

                if (filename.Equals(Path.GetFileName(PcdmisSettingsManager.UserSettingFileName)))
                {
                    // Load from disk only when nothing is held yet. An empty list with its updated
                    // flag set was emptied on purpose and must not be refilled from the file, or a
                    // clear or delete would be undone.
                    if (userSettingsList == null || (userSettingsList.Count == 0 && !userSettingsUpdated))
                    {
                        if (File.Exists(jsonFileName))
                        {
                            string jsonText = File.ReadAllText(jsonFileName);

                            // An empty file leaves the list unset, and the null check below then
                            // replaces it with a new list.
                            if (jsonText.Length > 0)
                            {
                                userSettingsList = JsonConvert.DeserializeObject<List<Setting>>(jsonText, PcdmisSettingsManager.GetSerializerSettings());
                            }
                        }
                        if (userSettingsList == null)
                        {
                            userSettingsList = new List<Setting>();
                        }
                    }
                    if (userSettingsList != null)
                    {
                        // Appends without checking SearchKey, so two calls for one key store two
                        // entries. Use UpdateSetting to replace an existing entry.
                        userSettingsList.Add(setting);
                        // Marks the list as changed, so the load condition above no longer reloads
                        // the file over it.
                        userSettingsUpdated = true;
                    }
                }
                else if (filename.Equals(Path.GetFileName(PcdmisSettingsManager.SystemSettingFileName)))
                {
                    // Same load rule as the user branch, applied to the system list and its flag.
                    if (systemSettingsList == null || (systemSettingsList.Count == 0 && !systemSettingsUpdated))
                    {
                        if (File.Exists(jsonFileName))
                        {
                            string jsonText = File.ReadAllText(jsonFileName);

                            if (jsonText.Length > 0)
                            {
                                systemSettingsList = JsonConvert.DeserializeObject<List<Setting>>(jsonText, PcdmisSettingsManager.GetSerializerSettings());
                            }
                        }
                        if (systemSettingsList == null)
                        {
                            systemSettingsList = new List<Setting>();
                        }
                    }
                    if (systemSettingsList != null)
                    {
                        systemSettingsList.Add(setting);
                        systemSettingsUpdated = true;
                    }
                }
                else
                {
                    // Any other file is read, extended and written back in one call, with no
                    // in-memory copy kept.
                    List<Setting> settings = null;
                    string jsonText;
                    JsonSerializerSettings serializerSettings = PcdmisSettingsManager.GetSerializerSettings();
                    if (File.Exists(jsonFileName))
                    {
                        jsonText = File.ReadAllText(jsonFileName);
                        settings = new List<Setting>();
                        if (jsonText.Length > 0)
                        {
                            settings = JsonConvert.DeserializeObject<List<Setting>>(jsonText, serializerSettings);
                        }
                    }
                    // A missing or empty file, or text that deserialises to null, ends with a new
                    // list holding only the given setting.
                    if (settings == null)
                    {
                        settings = new List<Setting>();
                    }
                    settings.Add(setting);
                    jsonText = JsonConvert.SerializeObject(settings, serializerSettings);
                    // Writes the whole list back and replaces the file; the setting is not
                    // appended to the existing text.
                    File.WriteAllText(jsonFileName, jsonText);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Adds the setting to the in-memory user list only when no entry has the same SearchKey.
        /// An existing entry is left unchanged, values included. Nothing is written to disk here.
        /// </summary>
        public void WriteUserSettingIfNotExist(Setting setting)
        {
            try
            {
                string jsonFileName = PcdmisSettingsManager.UserSettingFileName;


                if (userSettingsList == null || (userSettingsList.Count == 0 && !userSettingsUpdated))
                {
                    if (File.Exists(jsonFileName))
                    {
                        string jsonText = File.ReadAllText(jsonFileName);

                        if (jsonText.Length > 0)
                        {
                            userSettingsList = JsonConvert.DeserializeObject<List<Setting>>(jsonText, PcdmisSettingsManager.GetSerializerSettings());
                        }
                    }
                }
                if (userSettingsList != null)
                {
                    // The match ignores case with the invariant culture, so "OptionsUnits" and
                    // "optionsunits" are the same key. Every stored entry needs a non-null
                    // SearchKey, otherwise this throws and the catch leaves the list unchanged.
                    Setting foundSetting = userSettingsList.Find(x => x.SearchKey.Equals(setting.SearchKey, StringComparison.InvariantCultureIgnoreCase));
                    if (foundSetting == null)
                    {
                        userSettingsList.Add(setting);
                        userSettingsUpdated = true;
                    }
                    else
                    {
                        return;
                    }
                }
                else
                {
                    // With no file or an empty file, start a new list holding just this setting.
                    userSettingsList = new List<Setting>();
                    userSettingsList.Add(setting);
                    userSettingsUpdated = true;
                }
            }
            catch
            {
            }
        }
        #endregion


        #region UpdateSetting
        /// <summary>
        /// This method will update setting if it exists in the json config file else will add a new setting using given filename (full path is required along with filename)
        /// If found, then the corresponding setting value will be updated.
        /// If not found, new setting will be added in the json config file and the corresponding setting value will be updated.
        /// If filename = SystemSettings.json then setting will be updated/added in the System section in memory, then applied PC-DMIS config file ONLY when main Application is closed, this will avoid any performance overhead.
        /// If filename = UserSettings.json then setting will be updated/added in the User section in memory, then applied PC-DMIS config file ONLY when main Application is closed, this will avoid any performance overhead.
        /// If filename = DefaultSettings.json then setting will be updated/added in the file.
        /// </summary>
        public void UpdateSetting(string jsonFileName, Setting setting)
        {
            try
            {
                string filename = Path.GetFileName(jsonFileName);

                if (filename.Equals(Path.GetFileName(PcdmisSettingsManager.UserSettingFileName)))
                {
                    if (userSettingsList == null || (userSettingsList.Count == 0 && !userSettingsUpdated))
                    {
                        if (File.Exists(jsonFileName))
                        {
                            string jsonText = File.ReadAllText(jsonFileName);

                            if (jsonText.Length > 0)
                            {
                                userSettingsList = JsonConvert.DeserializeObject<List<Setting>>(jsonText, PcdmisSettingsManager.GetSerializerSettings());
                            }
                        }
                    }
                    // A matching entry keeps all its fields except DefaultValues. That field takes
                    // the caller's array reference, not a copy, so later edits to that array show
                    // in the list.
                    if (userSettingsList != null && userSettingsList.Count > 0)
                    {
                        Setting foundSetting = userSettingsList.Find(x => x.SearchKey.Equals(setting.SearchKey, StringComparison.InvariantCultureIgnoreCase));
                        if (foundSetting != null)
                        {
                            foundSetting.DefaultValues = setting.DefaultValues;
                        }
                        else
                        {
                            userSettingsList.Add(setting);
                        }

                    }
                    else
                    {
                        // A null or empty list is replaced by a new one; an empty list has nothing
                        // to lose.
                        userSettingsList = new List<Setting>();
                        userSettingsList.Add(setting);
                    }
                    // Set on every path, even when the found entry already held the same values.
                    userSettingsUpdated = true;
                }
                else if (filename.Equals(Path.GetFileName(PcdmisSettingsManager.SystemSettingFileName)))
                {
                    if (systemSettingsList == null || (systemSettingsList.Count == 0 && !systemSettingsUpdated))
                    {
                        if (File.Exists(jsonFileName))
                        {
                            string jsonText = File.ReadAllText(jsonFileName);

                            if (jsonText.Length > 0)
                            {
                                systemSettingsList = JsonConvert.DeserializeObject<List<Setting>>(jsonText, PcdmisSettingsManager.GetSerializerSettings());
                            }
                        }
                    }
                    if (systemSettingsList != null && systemSettingsList.Count > 0)
                    {
                        Setting foundSetting = systemSettingsList.Find(x => x.SearchKey.Equals(setting.SearchKey, StringComparison.InvariantCultureIgnoreCase));
                        if (foundSetting != null)
                        {
                            foundSetting.DefaultValues = setting.DefaultValues;
                        }
                        else
                        {
                            systemSettingsList.Add(setting);
                        }
                    }
                    else
                    {
                        systemSettingsList = new List<Setting>();
                        systemSettingsList.Add(setting);
                    }
                    systemSettingsUpdated = true;

                }
                else
                {
                    // Starts empty so that a missing file still yields a list to add to.
                    List<Setting> settings = new List<Setting>();
                    string jsonText = string.Empty;
                    JsonSerializerSettings serializerSettings = PcdmisSettingsManager.GetSerializerSettings();
                    if (File.Exists(jsonFileName))
                    {
                        jsonText = File.ReadAllText(jsonFileName);
                        if (jsonText.Length > 0)
                        {
                            settings = JsonConvert.DeserializeObject<List<Setting>>(jsonText, serializerSettings);
                        }
                    }
                    // If the file text deserialises to null, the else branch builds a fresh list,
                    // and the file ends up holding only this setting.
                    if (settings != null && settings.Count > 0)
                    {
                        Setting foundSetting = settings.Find(x => x.SearchKey.Equals(setting.SearchKey, StringComparison.InvariantCultureIgnoreCase));
                        if (foundSetting != null)
                        {
                            foundSetting.DefaultValues = setting.DefaultValues;
                        }
                        else
                        {
                            settings.Add(setting);
                        }

                    }
                    else
                    {
                        settings = new List<Setting>();
                        settings.Add(setting);
                    }

                    // The file is rewritten in full on every call, even when only one value
                    // changed.
                    jsonText = JsonConvert.SerializeObject(settings, serializerSettings);
                    File.WriteAllText(jsonFileName, jsonText);
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same as UpdateSetting for the user file, without a path. It replaces DefaultValues of a
        /// matching entry or adds the setting, in memory only.
        /// </summary>
        public void UpdateUserSetting(Setting setting)
        {
            try
            {
                string jsonFileName = PcdmisSettingsManager.UserSettingFileName;


                if (userSettingsList == null || (userSettingsList.Count == 0 && !userSettingsUpdated))
                {
                    if (File.Exists(jsonFileName))
                    {
                        string jsonText = File.ReadAllText(jsonFileName);

                        if (jsonText.Length > 0)
                        {
                            userSettingsList = JsonConvert.DeserializeObject<List<Setting>>(jsonText, PcdmisSettingsManager.GetSerializerSettings());
                        }
                    }
                }
                if (userSettingsList != null && userSettingsList.Count > 0)
                {
                    Setting foundSetting = userSettingsList.Find(x => x.SearchKey.Equals(setting.SearchKey, StringComparison.InvariantCultureIgnoreCase));
                    if (foundSetting != null)
                    {
                        foundSetting.DefaultValues = setting.DefaultValues;
                    }
                    else
                    {
                        userSettingsList.Add(setting);
                    }

                }
                else
                {
                    userSettingsList = new List<Setting>();
                    userSettingsList.Add(setting);
                }

                userSettingsUpdated = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same as UpdateUserSetting, applied to the system list and its flag.
        /// </summary>
        public void UpdateSystemSetting(Setting setting)
        {
            try
            {
                string jsonFileName = PcdmisSettingsManager.SystemSettingFileName;

                if (systemSettingsList == null || (systemSettingsList.Count == 0 && !systemSettingsUpdated))
                {
                    if (File.Exists(jsonFileName))
                    {
                        string jsonText = File.ReadAllText(jsonFileName);

                        if (jsonText.Length > 0)
                        {
                            systemSettingsList = JsonConvert.DeserializeObject<List<Setting>>(jsonText, PcdmisSettingsManager.GetSerializerSettings());
                        }
                    }
                }
                if (systemSettingsList != null && systemSettingsList.Count > 0)
                {
                    Setting foundSetting = systemSettingsList.Find(x => x.SearchKey.Equals(setting.SearchKey, StringComparison.InvariantCultureIgnoreCase));
                    if (foundSetting != null)
                    {
                        foundSetting.DefaultValues = setting.DefaultValues;
                    }
                    else
                    {
                        systemSettingsList.Add(setting);
                    }

                }
                else
                {
                    systemSettingsList = new List<Setting>();
                    systemSettingsList.Add(setting);
                }

                systemSettingsUpdated = true;
            }
            catch
            {
            }
        }
        #endregion


        #region DeleteSetting
        /// <summary>
        /// This method will remove setting having matching search key from the json config file using given filename (full path is required along with filename)
        /// If filename = SystemSettings.json then setting will be removed in the System section in memory, then applied to config file ONLY when main PC-DMIS or MST or CAT is closed, this will avoid any performance overhead.
        /// If filename = UserSettings.json then setting will be removed in the User section in memory, then applied to config file ONLY when main PC-DMIS or MST or CAT is closed, this will avoid any performance overhead.
        /// If filename = DefaultSettings.json then setting will be removed from the file (Use with Caution).
        /// </summary>
        public bool DeleteSetting(string jsonFileName, string searchKey)
        {
            try
            {
                bool isDeleted = false;
                string filename = Path.GetFileName(jsonFileName);

                if (filename.Equals(Path.GetFileName(PcdmisSettingsManager.UserSettingFileName)))
                {
                    if (userSettingsList == null || (userSettingsList.Count == 0 && !userSettingsUpdated))
                    {
                        if (File.Exists(jsonFileName))
                        {
                            string jsonText = File.ReadAllText(jsonFileName);

                            if (jsonText.Length > 0)
                            {
                                userSettingsList = JsonConvert.DeserializeObject<List<Setting>>(jsonText, PcdmisSettingsManager.GetSerializerSettings());
                            }
                        }
                    }
                    if (userSettingsList != null && userSettingsList.Count > 0)
                    {
                        // Find gives null when no key matches, and List.Remove(null) then returns
                        // false. So isDeleted reports whether an entry was really removed. Only
                        // the first match goes if the list holds duplicates.
                        isDeleted = userSettingsList.Remove(userSettingsList.Find(x => x.SearchKey.Equals(searchKey, StringComparison.InvariantCultureIgnoreCase)));
                        // Set even when nothing matched.
                        userSettingsUpdated = true;
                    }
                }
                else if (filename.Equals(Path.GetFileName(PcdmisSettingsManager.SystemSettingFileName)))
                {
                    if (systemSettingsList == null || (systemSettingsList.Count == 0 && !systemSettingsUpdated))
                    {
                        if (File.Exists(jsonFileName))
                        {
                            string jsonText = File.ReadAllText(jsonFileName);

                            if (jsonText.Length > 0)
                            {
                                systemSettingsList = JsonConvert.DeserializeObject<List<Setting>>(jsonText, PcdmisSettingsManager.GetSerializerSettings());
                            }
                        }
                    }
                    if (systemSettingsList != null && systemSettingsList.Count > 0)
                    {
                        isDeleted = systemSettingsList.Remove(systemSettingsList.Find(x => x.SearchKey.Equals(searchKey, StringComparison.InvariantCultureIgnoreCase)));
                        systemSettingsUpdated = true;
                    }
                }
                else
                {
                    // Unlike the user and system branches, the file here is rewritten even when no
                    // entry matched.
                    if (File.Exists(jsonFileName))
                    {
                        string jsonText = File.ReadAllText(jsonFileName);

                        JsonSerializerSettings serializerSettings = PcdmisSettingsManager.GetSerializerSettings();

                        List<Setting> settings = JsonConvert.DeserializeObject<List<Setting>>(jsonText, serializerSettings);
                        if (settings != null && settings.Count > 0)
                        {
                            isDeleted = settings.Remove(settings.Find(x => x.SearchKey.Equals(searchKey, StringComparison.InvariantCultureIgnoreCase)));
                        }
                        jsonText = JsonConvert.SerializeObject(settings, serializerSettings);
                        File.WriteAllText(jsonFileName, jsonText);
                    }

                }

                // False also covers a missing file, an empty list and any exception.
                return isDeleted;
            }
            catch
            {
                return false;
            }
        }
        #endregion


        #region WriteToJsonFile
        /// <summary>
        /// This method will write the given list of settings to configfile.
        /// NOTE:It will replace the file if already exists with new list
        /// </summary>
        public void WriteDefaultValuesToJsonFile(string jsonFileName, List<Setting> settings)
        {
            // There is no try block here, so I/O and serialisation exceptions reach the caller.
            // The file is replaced with exactly the given list, and a null list is written as JSON
            // null.
            JsonSerializerSettings serializerSettings = PcdmisSettingsManager.GetSerializerSettings();

            string jsonText = JsonConvert.SerializeObject(settings, serializerSettings);
            File.WriteAllText(jsonFileName, jsonText);
        }
        #endregion


        /// <summary>
        /// This method will clear all settings of the config file using given filename (full path is required along with filename)
        /// If filename = SystemSettings.json then settings will be removed in the System section in memory, then applied to config file ONLY when main PC-DMIS or MST or CAT is closed, this will avoid any performance overhead.
        /// If filename = UserSettings.json then settings will be removed in the User section in memory, then applied to config file ONLY when main application is closed, this will avoid any performance overhead.
        /// </summary>
        public void DeleteSettings(string jsonFileName)
        {
            try
            {
                string filename = Path.GetFileName(jsonFileName);

                if (filename.Equals(Path.GetFileName(PcdmisSettingsManager.UserSettingFileName)))
                {
                    if (userSettingsList == null || (userSettingsList.Count == 0 && !userSettingsUpdated))
                    {
                        if (File.Exists(jsonFileName))
                        {
                            string jsonText = File.ReadAllText(jsonFileName);

                            if (jsonText.Length > 0)
                            {
                                userSettingsList = JsonConvert.DeserializeObject<List<Setting>>(jsonText, PcdmisSettingsManager.GetSerializerSettings());
                            }
                        }
                    }
                    // Clearing keeps the list empty with the flag set, rather than setting it to
                    // null. Later calls then treat it as deliberately emptied and do not reload
                    // the file.
                    if (userSettingsList != null && userSettingsList.Count > 0)
                    {
                        userSettingsList.Clear();
                        userSettingsUpdated = true;
                    }
                }
                else if (filename.Equals(Path.GetFileName(PcdmisSettingsManager.SystemSettingFileName)))
                {
                    if (systemSettingsList == null || (systemSettingsList.Count == 0 && !systemSettingsUpdated))
                    {
                        if (File.Exists(jsonFileName))
                        {
                            string jsonText = File.ReadAllText(jsonFileName);

                            if (jsonText.Length > 0)
                            {
                                systemSettingsList = JsonConvert.DeserializeObject<List<Setting>>(jsonText, PcdmisSettingsManager.GetSerializerSettings());
                            }
                        }
                    }
                    if (systemSettingsList != null && systemSettingsList.Count > 0)
                    {
                        systemSettingsList.Clear();
                        systemSettingsUpdated = true;
                    }
                }
                else
                {
                    if (File.Exists(jsonFileName))
                    {
                        string jsonText = File.ReadAllText(jsonFileName);

                        JsonSerializerSettings serializerSettings = PcdmisSettingsManager.GetSerializerSettings();

                        List<Setting> settings = JsonConvert.DeserializeObject<List<Setting>>(jsonText, serializerSettings);
                        // The file is written only when it had entries, and the result is an empty
                        // JSON array. A missing or already empty file is left as it is.
                        if (settings != null && settings.Count > 0)
                        {
                            settings.Clear();
                            jsonText = JsonConvert.SerializeObject(settings, serializerSettings);
                            File.WriteAllText(jsonFileName, jsonText);
                        }
                    }
                }

            }
            catch
            {
            }
        }

    }

}
