using System;
using System.Collections.Generic;
using System.IO;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace PcdmisSettings
{
    /// <summary>
    /// reader class that provides read methods for fetching user and system settings
    /// </summary>
    public class PcdmisSettingsReader : PcdmisSettingsBase
    {
        /// <summary>
        /// reads from required setting(default) json file
        /// </summary>
        /// <param name="jsonFileName">full path to json file name</param>
        /// <param name="searchKey">key to the required default value</param>
        /// <param name="index">position of the required value</param>
        /// <returns>default value of the setting or empty string</returns>
        public string ReadFromJsonFile(string jsonFileName, string searchKey, Int32 index)
        {
            try
            {
                // Routing compares only file names. A path in another folder that has the same
                // name as the user or system file is served from that cache once the cache is
                // loaded. It is read from disk only while the cache is still unloaded.
                string fileName = Path.GetFileName( jsonFileName );
                // The cache is loaded only when it is null, or empty with no pending save. An
                // empty list with a pending change is kept as the intended content and is not
                // reloaded from disk.
                if( fileName.Equals(  Path.GetFileName(PcdmisSettingsManager.UserSettingFileName) ) )
                {
                    //load it
                    if (userSettingsList == null ||  (userSettingsList.Count == 0 && !userSettingsUpdated))
                    {
                        //load it
                        if ( File.Exists( jsonFileName ) )
                        {
                            //read all the content
                            string json = File.ReadAllText( jsonFileName );
                            // A missing or zero-length file leaves the cache as it was. If it
                            // stays null, the method returns an empty string below.
                            if ( json.Length > 0 )
                            {
                                //get all settings from string content
                                userSettingsList = JsonConvert.DeserializeObject<List<Setting>>( json, PcdmisSettingsManager.GetSerializerSettings() );
                            }
                        }

                        //no point proceeding further
                        if ( userSettingsList == null )
                        {
                            // Still null here means there was no file, the file was empty, or the
                            // file held a JSON null.
                            return string.Empty;
                        }
                    }

                    //get default setting
                    Setting foundSetting = userSettingsList.Find( x => x.SearchKey.Equals(searchKey, StringComparison.InvariantCultureIgnoreCase) );
                    // The key match is case-insensitive under the invariant culture. Find returns
                    // the first match, so any later entry with the same key is never reached.
                    if ( foundSetting != null )
                    {
                        // The index is not range-checked. An index past the end of DefaultValues,
                        // or a null DefaultValues, throws, and the catch turns that into an empty
                        // string.
                        return foundSetting.DefaultValues[index];
                    }                    
                }
                else if( fileName.Equals(  Path.GetFileName( PcdmisSettingsManager.SystemSettingFileName ) ) )
                {
                    // Same load rule as the user cache: reload only when null, or empty with no
                    // pending save.
                    if ( systemSettingsList == null || (systemSettingsList.Count == 0 && !systemSettingsUpdated) )
                    {
                        //load it
                        if ( File.Exists( jsonFileName ) )
                        {
                            //read all the content
                            string json = File.ReadAllText( jsonFileName );
                            if ( json.Length > 0 )
                            {
                                //get all settings from string content
                                systemSettingsList = JsonConvert.DeserializeObject<List<Setting>>( json, PcdmisSettingsManager.GetSerializerSettings() );
                            }
                        }
                        //no point proceeding further
                        if ( systemSettingsList == null )
                        {
                            return string.Empty;
                        }
                    }

                    //get default setting
                    Setting foundSetting = systemSettingsList.Find( x => x.SearchKey.Equals(searchKey, StringComparison.InvariantCultureIgnoreCase) );
                    if ( foundSetting != null )
                    {
                        return foundSetting.DefaultValues[index];
                    }
                }
                else
                {
                    // Files other than the user and system files are parsed on every call and
                    // never cached.
                    if ( File.Exists( jsonFileName ) )
                    {
                        //read all the content
                        string json = File.ReadAllText( jsonFileName );
                        // A file holding only a JSON null gives a null list. Find then throws, and
                        // the catch returns an empty string.
                        if ( json.Length > 0 )
                        {
                            //get all settings from string content
                            List<Setting> settingsList = JsonConvert.DeserializeObject<List<Setting>>( json, PcdmisSettingsManager.GetSerializerSettings() );

                            //get default setting
                            Setting foundSetting = settingsList.Find( x => x.SearchKey.Equals(searchKey, StringComparison.InvariantCultureIgnoreCase) );
                            if ( foundSetting != null )
                            {
                                return foundSetting.DefaultValues[index];
                            }
                        }
                    }
                }
            }
            catch { }

            // An empty string covers a missing key, a missing file and any failure alike. Callers
            // cannot tell these apart from a stored empty value.
            return string.Empty;
        }

        #region Public Members
        /// <summary>
        /// reads user setting
        /// </summary>
        /// <param name="searchKey">key to the setting to be read</param>
        /// <param name="outValue">string to hold value of the setting</param>
        /// <param name="index">position of the required value</param>
        /// <returns>success/failure</returns>
        public bool ReadUserSetting(string searchKey, ref string outValue, Int32 index = 0)
        {
            // On a false return, outValue is left untouched, so the caller's prior value survives.
            try
            {
                string settingsFileName = PcdmisSettingsManager.UserSettingFileName;

                // Loading here fills the same shared cache that ReadFromJsonFile and SettingExists
                // use.
                if ( userSettingsList == null ||  (userSettingsList.Count == 0 && !userSettingsUpdated))
                {
                    //load it
                    if ( File.Exists( settingsFileName ) )
                    {
                        //read all the content
                        string json = File.ReadAllText( settingsFileName );
                        if ( json.Length > 0 )
                        {
                            //get all settings from string content
                            userSettingsList = JsonConvert.DeserializeObject<List<Setting>>( json, PcdmisSettingsManager.GetSerializerSettings() );
                        }
                    }

                    //no point proceeding further
                    if ( userSettingsList == null )
                    {
                        return false;
                    }
                }

                //get setting
                Setting foundSetting = userSettingsList.Find( x => x.SearchKey.Equals(searchKey, StringComparison.InvariantCultureIgnoreCase) );
                if ( foundSetting != null )
                {
                    // The index defaults to 0, the first value. An out-of-range index throws and
                    // is reported as false.
                    outValue = foundSetting.DefaultValues[index];
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// reads all user settings
        /// </summary>
        /// <returns>returns list of settings</returns>
        public List<Setting> ReadAllUserSettings()
        {
            try
            {
                string settingsFileName = PcdmisSettingsManager.UserSettingFileName;

                // Unlike the single-value read, a failed load does not return early. It falls
                // through to the null check below.
                if ( userSettingsList == null ||  (userSettingsList.Count == 0 && !userSettingsUpdated))
                {
                    //load it
                    if ( File.Exists( settingsFileName ) )
                    {
                        //read all the content
                        string json = File.ReadAllText( settingsFileName );
                        if (json.Length > 0 )
                        {
                            //get all settings from string content
                            userSettingsList = JsonConvert.DeserializeObject<List<Setting>>( json, PcdmisSettingsManager.GetSerializerSettings() );
                        }
                    }
                }

                if ( userSettingsList != null)
                {
                    // Returns the cached list instance itself, so changes made through it change
                    // the shared cache that the save method writes.
                    return userSettingsList;
                }
            }
            catch { }
            // The new empty list is not stored, so the next call tries to load the file again.
            return new List<Setting>();
        }

        /// <summary>
        /// reads system setting
        /// </summary>
        /// <param name="searchKey">key to the setting to be read</param>
        /// <param name="outValue">string to hold value of the setting</param>
        /// <param name="index">position of the required value</param>
        /// <returns>success/failure</returns>
        public bool ReadSystemSetting(string searchKey, ref string outValue, Int32 index = 0)
        {
            try
            {
                string settingsFileName = PcdmisSettingsManager.SystemSettingFileName;

                // Same load rule as the user cache, applied to the system cache.
                if ( systemSettingsList == null || (systemSettingsList.Count == 0 && !systemSettingsUpdated) )
                {
                    //load it
                    if ( File.Exists( settingsFileName ) )
                    {
                        //read all the content
                        string json = File.ReadAllText( settingsFileName );
                        if ( json.Length > 0 )
                        {
                            //get all settings from string content
                            systemSettingsList = JsonConvert.DeserializeObject<List<Setting>>( json, PcdmisSettingsManager.GetSerializerSettings() );
                        }
                    }
                    //no point proceeding further
                    if ( systemSettingsList == null )
                    {
                        return false;
                    }
                }

                
                //get setting
                Setting foundSetting = systemSettingsList.Find( x => x.SearchKey.Equals(searchKey, StringComparison.InvariantCultureIgnoreCase) );
                if ( foundSetting != null )
                {
                    // The index defaults to 0. An out-of-range index throws and is reported as
                    // false.
                    outValue = foundSetting.DefaultValues[index];
                    return true;
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// reads all system settings
        /// </summary>
        /// <returns>returns list of settings</returns>
        public List<Setting> ReadAllSystemSettings()
        {
            try
            {
                string settingsFileName = PcdmisSettingsManager.SystemSettingFileName;

                if ( systemSettingsList == null || (systemSettingsList.Count == 0 && !systemSettingsUpdated) )
                {
                    //load it
                    if ( File.Exists( settingsFileName ) )
                    {
                        //read all the content
                        string json = File.ReadAllText( settingsFileName );
                        if ( json.Length > 0 )
                        {
                            //get all settings from string content
                            systemSettingsList = JsonConvert.DeserializeObject<List<Setting>>( json, PcdmisSettingsManager.GetSerializerSettings() );
                        }
                    }
                }

                if ( systemSettingsList != null)
                {
                    // Returns the cached list instance itself, not a copy.
                    return systemSettingsList;
                }
            }
            catch { }
            // The new empty list is not cached, so a later call retries the load.
            return new List<Setting>();
        }

        /// <summary>
        /// reads all settings from the given json file
        /// </summary>
        /// <param name="jsonFileName">name of the file to read</param>
        /// <returns>list of all settings</returns>
        public List<Setting> ReadAllSettingsFromJsonFile(string jsonFileName)
        {
            try
            {
                // This never consults or fills either cache, even when the path names the user or
                // system file.
                if (File.Exists(jsonFileName))
                {
                    //read all the content
                    string json = File.ReadAllText(jsonFileName);
                    if (json.Length > 0)
                    {
                        //get all settings from string content
                        return JsonConvert.DeserializeObject<List<Setting>>(json, PcdmisSettingsManager.GetSerializerSettings());
                    }
                }
            }
            catch { }

            // Returns null, not an empty list, for a missing, empty or unreadable file. A file
            // holding a JSON null also yields null.
            return null;
        }

        /// <summary>
        /// checks if the given setting exists in the given json file or not
        /// </summary>
        /// <param name="jsonFileName">file to lookup</param>
        /// <param name="searchKey">key of the required setting</param>
        /// <returns>success/failure</returns>
        public bool SettingExists( string jsonFileName, string searchKey )
        {
            // Uses the same routing and cache-loading rules as ReadFromJsonFile, but reports only
            // whether the key is present.
            bool retVal = false;

            try
            {
                string fileName = Path.GetFileName( jsonFileName );
                // A user cache that is already loaded answers the lookup, whatever folder the
                // given path points to.
                if ( fileName.Equals(  Path.GetFileName( PcdmisSettingsManager.UserSettingFileName ) ) )
                {
                    //load it
                    if ( userSettingsList == null || (userSettingsList.Count == 0 && !userSettingsUpdated) )
                    {
                        //load it
                        if ( File.Exists( jsonFileName ) )
                        {
                            //read all the content
                            string json = File.ReadAllText( jsonFileName );
                            if ( json.Length > 0 )
                            {
                                //get all settings from string content
                                userSettingsList = JsonConvert.DeserializeObject<List<Setting>>( json, PcdmisSettingsManager.GetSerializerSettings() );
                            }
                        }

                        //no point proceeding further
                        if ( userSettingsList == null )
                        {
                            return retVal;
                        }
                    }

                    //get default setting
                    Setting foundSetting = userSettingsList.Find( x => x.SearchKey.Equals(searchKey, StringComparison.InvariantCultureIgnoreCase) );
                    if ( foundSetting != null )
                    {
                        return true;
                    }
                }
                else if ( fileName.Equals(  Path.GetFileName( PcdmisSettingsManager.SystemSettingFileName ) ) )
                {
                    //load it
                    if ( systemSettingsList == null || (systemSettingsList.Count == 0 && !systemSettingsUpdated) )
                    {
                        //load it
                        if ( File.Exists( jsonFileName ) )
                        {
                            //read all the content
                            string json = File.ReadAllText( jsonFileName );
                            if ( json.Length > 0 )
                            {
                                //get all settings from string content
                                systemSettingsList = JsonConvert.DeserializeObject<List<Setting>>( json, PcdmisSettingsManager.GetSerializerSettings() );
                            }
                        }
                        //no point proceeding further
                        if ( systemSettingsList == null )
                        {
                            return retVal;
                        }
                    }

                    //get default setting
                    Setting foundSetting = systemSettingsList.Find( x => x.SearchKey.Equals(searchKey, StringComparison.InvariantCultureIgnoreCase) );
                    if ( foundSetting != null )
                    {
                        return true;
                    }
                }
                else
                {
                    if ( File.Exists( jsonFileName ) )
                    {
                        //read all the content
                        string json = File.ReadAllText( jsonFileName );
                        if ( json.Length > 0 )
                        {
                            //get all settings from string content
                            List<Setting> settingsList = JsonConvert.DeserializeObject<List<Setting>>( json, PcdmisSettingsManager.GetSerializerSettings() );

                            //get default setting
                            Setting foundSetting = settingsList.Find( x => x.SearchKey.Equals(searchKey, StringComparison.InvariantCultureIgnoreCase) );
                            // Presence is enough. The entry's values are not checked, so an entry
                            // with no values still counts as existing.
                            if ( foundSetting != null )
                            {
                                retVal = true;
                            }
                        }
                    }
                }
            }
            catch { }

            // False covers both an absent key and any failure while reading or parsing.
            return retVal;
        }
#endregion Public Members
    }
}
