/*
 * Describes one configuration setting: where it lives (Section and Entry), a SearchKey used for
 * case-insensitive lookups, descriptive metadata, limits and a DefaultValues array that holds its
 * stored value or values. Copy duplicates every property into an existing instance and gives it
 * its own DefaultValues array, so callers can build a modified setting from a cached one without
 * changing the cached one.
 */
namespace PcdmisSettings
{
    /// <summary>
    /// This class defines all the properties of PC-DMIS Setting.
    /// </summary>
    public class Setting
    {
        public string Section { get; set; }
        public string Entry { get; set; }
        public string SearchKey { get; set; }
        public string GuidEntry { get; set; }
        public string Description { get; set; }
        public string DisplayValue { get; set; }
        public DataTypes DataType { get; set; }
        public AccessLevel AccessLevel { get; set; }
        public Group Group { get; set; }
        public bool IsEnabled { get; set; }
        public string Units { get; set; }
        public string OriginalValue { get; set; }
        public string MaxAllowedValue { get; set; }
        public string MinAllowedValue { get; set; }
        /// <summary>
        /// Holds the setting's stored values; SettingsHandler.SetValue overwrites every element
        /// with the same string.
        /// </summary>
        public string[] DefaultValues { get; set; }

        /// <summary>
        /// Overwrites all fields of this instance from inputSetting; strings and enum values are
        /// shared as they are, since neither can be changed in place.
        /// </summary>
        internal void Copy(Setting inputSetting)
        {
            this.Section = inputSetting.Section;
            this.Entry = inputSetting.Entry;
            this.SearchKey = inputSetting.SearchKey;
            this.GuidEntry = inputSetting.GuidEntry;
            this.Description = inputSetting.Description;
            this.DisplayValue = inputSetting.DisplayValue;
            this.DataType = inputSetting.DataType;
            this.AccessLevel = inputSetting.AccessLevel;
            this.Group = inputSetting.Group;
            this.IsEnabled = inputSetting.IsEnabled;
            this.Units = inputSetting.Units;
            this.OriginalValue = inputSetting.OriginalValue;
            this.MaxAllowedValue = inputSetting.MaxAllowedValue;
            this.MinAllowedValue = inputSetting.MinAllowedValue;
            // The array is rebuilt element by element so that writing into this.DefaultValues
            // never alters inputSetting's array; if inputSetting.DefaultValues is null, reading
            // Length throws.
            int size = inputSetting.DefaultValues.Length;
            this.DefaultValues = new string[size];
            for (int counter = 0; counter < this.DefaultValues.Length; counter++)
            {
                this.DefaultValues[counter] = inputSetting.DefaultValues[counter];
            }
        }
    }

    public enum AccessLevel
    {
        Administrator = 0x00,
        User = 0x01,
    }

    public enum DataTypes
    {
        Integer = 0x00,
        Boolean = 0x01,
        String = 0x02,
        DWord = 0x03,
        Double = 0x04,
        Position = 0x05,
        ColorRef = 0x06,
        Byte = 0x07,
        CString = 0x08,
        Cpoint3 = 0x09,
        Binary = 0x0A,
        Word = 0x0B,
    };

    public enum Group
    {
        User = 0x00,
        Machine = 0x01,
    }


}
