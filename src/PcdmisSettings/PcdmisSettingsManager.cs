namespace PcdmisSettings
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;

    /// <summary>
    /// Static holder for the settings file paths and the JSON settings shared by every settings
    /// class. Every value stays null until it is assigned.
    /// </summary>
    public class PcdmisSettingsManager
    {
        #region Private Members
        /// <summary>
        /// serializer seettings for json parsing
        /// </summary>
        private static JsonSerializerSettings serializerSettings;

        /// <summary>
        /// hidden settings file
        /// </summary>
        private static string hiddenSettingFileName;

        #region File Names
        /// <summary>
        /// user setting file
        /// </summary>
        private static string userSettingFileName;

        /// <summary>
        /// system settings file
        /// </summary>
        private static string systemSettingFileName;

        /// <summary>
        /// default settings file
        /// </summary>
        private static string defaultSettingFileName;
        #endregion File Names
        #endregion Private Members

        /// <summary>
        /// Gets or sets hidden settings file name
        /// </summary>
        public static string HiddenSettingFileName
        {
            get
            {
                return PcdmisSettingsManager.hiddenSettingFileName;
            }
            set
            {
                PcdmisSettingsManager.hiddenSettingFileName = value;
            }
        }

        /// <summary>
        /// Gets or sets user setting file name
        /// </summary>
        public static string UserSettingFileName
        {
            get
            {
                // The readers and the save method use this path. When routing a requested file to
                // the user cache, readers compare only its file-name part, not the folder.
                return PcdmisSettingsManager.userSettingFileName;
            }
            set
            {
                PcdmisSettingsManager.userSettingFileName = value;
            }
        }

        /// <summary>
        /// Gets or sets system settings file name
        /// </summary>
        public static string SystemSettingFileName
        {
            get
            {
                return PcdmisSettingsManager.systemSettingFileName;
            }
            set
            {
                PcdmisSettingsManager.systemSettingFileName = value;
            }
        }

        /// <summary>
        /// Gets or sets default settings file name
        /// </summary>
        public static string DefaultSettingFileName
        {
            get
            {
                return PcdmisSettingsManager.defaultSettingFileName;
            }
            set
            {
                PcdmisSettingsManager.defaultSettingFileName = value;
            }
        }
        /// <summary>
        /// sets json settings
        /// </summary>
        public static void SetJsonSettings()
        {
            // A fresh object replaces the old one on every call, so constructing many readers does
            // not stack duplicate converters.
            PcdmisSettingsManager.serializerSettings = new JsonSerializerSettings
            {
                Formatting = Formatting.Indented // For making output prettier
            };

            // Enums are written and read as their names rather than as numbers. Reading uses the
            // same settings, so the files keep enums as text.
            PcdmisSettingsManager.serializerSettings.Converters.Add( new StringEnumConverter() );
        }

        /// <summary>
        /// returns serializer settings for json
        /// </summary>
        /// <returns>json serializer settings</returns>
        public static JsonSerializerSettings GetSerializerSettings()
        {
            // Returns null until SetJsonSettings has run, which happens when the first settings
            // reader is constructed.
            return PcdmisSettingsManager.serializerSettings;
        }
    }
}
