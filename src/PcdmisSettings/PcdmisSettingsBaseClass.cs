using System.Collections.Generic;
using System.IO;
using System.Threading;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace PcdmisSettings
{
    /// <summary>
    /// base class holding the cached user, system and default settings
    /// </summary>
    public class PcdmisSettingsBase
    {
        /// <summary>
        /// user settings
        /// </summary>
        protected static List<Setting> userSettingsList;

        /// <summary>
        /// system settings
        /// </summary>
        protected static List<Setting> systemSettingsList;

        /// <summary>
        /// default settings
        /// </summary>
        protected static List<Setting> defaultSettingsList;

        /// <summary>
        /// user settings updated or not
        /// </summary>
        protected static bool userSettingsUpdated = false;

        /// <summary>
        /// system settings updated or not
        /// </summary>
        protected static bool systemSettingsUpdated = false;

        /// <summary>
        /// protects writing of the user settings file
        /// </summary>
        private static ReaderWriterLockSlim userSettingslock_ = new ReaderWriterLockSlim();

        /// <summary>
        /// protects writing of the system settings file
        /// </summary>
        private static ReaderWriterLockSlim systemSettingslock_ = new ReaderWriterLockSlim();

        /// <summary>
        /// constructor.
        /// It sets up the json serializer settings for the derived classes
        /// </summary>
        protected PcdmisSettingsBase()
        {
            // Each new reader rebuilds the shared serializer settings. The static save methods use
            // whichever settings object was built last.
            PcdmisSettingsManager.SetJsonSettings();
        }

        /// <summary>
        /// saves the updated settings (using async method)
        /// </summary>
        public static void SaveUpdatedSettingsAsync()
        {
            // The two files are saved on separate tasks under separate locks, so they may finish
            // in either order. This method returns before either file is written.
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                SaveUserSettingsFile();
            });

            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                SaveSystemSettingsFile();
            });
        }

        /// <summary>
        /// saves the updated settings in sync manner
        /// </summary>
        public static void SaveUpdatedSettings()
        {
            // Runs on the calling thread and saves the user file first, then the system file.
            SaveUserSettingsFile();
            SaveSystemSettingsFile();
        }

        /// <summary>
        /// saves the user settings file
        /// </summary>
        protected static void SaveUserSettingsFile()
        {
            try
            {
                userSettingslock_.EnterWriteLock();
                try
                {
                    // Nothing is written unless a change is flagged and the list was loaded, so an
                    // unloaded cache never overwrites the file.
                    if (userSettingsUpdated && userSettingsList != null)
                    {
                        // The flag is cleared before writing. Any exception below reaches the
                        // outer catch, which sets the flag back to true so a later save tries
                        // again.
                        userSettingsUpdated = false;
                        JsonSerializerSettings serializerSettings = PcdmisSettingsManager.GetSerializerSettings();
                        string colData = JsonConvert.SerializeObject(userSettingsList, serializerSettings);
                        // The whole file is replaced with the indented JSON of the list.
                        System.IO.File.WriteAllText(PcdmisSettingsManager.UserSettingFileName, colData);
                    }
                }
                finally
                {
                    userSettingslock_.ExitWriteLock();
                }
            }
            catch { userSettingsUpdated = true; }
        }

        /// <summary>
        /// save system settings file
        /// </summary>
        protected static void SaveSystemSettingsFile()
        {
            try
            {
                systemSettingslock_.EnterWriteLock();
                try
                {
                    if (systemSettingsUpdated && systemSettingsList != null)
                    {
                        // Same order as the user file: clear the flag first, and let the outer
                        // catch restore it if anything fails.
                        systemSettingsUpdated = false;
                        JsonSerializerSettings serializerSettings = PcdmisSettingsManager.GetSerializerSettings();
                        string colData = JsonConvert.SerializeObject(systemSettingsList, serializerSettings);
                        System.IO.File.WriteAllText(PcdmisSettingsManager.SystemSettingFileName, colData);
                    }
                }
                finally
                {
                    systemSettingslock_.ExitWriteLock();
                }
            }
            catch { systemSettingsUpdated = true; }
        }
    }
}
