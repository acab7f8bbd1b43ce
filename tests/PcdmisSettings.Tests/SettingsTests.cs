/*
 * Runs the settings library against JSON files in a fresh temporary folder for each test. The
 * constructor opens a handler of a new version and points the user, system and default file names
 * at that folder. Each test then writes files with the writer, drives the handler, reader or
 * writer, and checks the results with the reader. User and system settings pass through static
 * caches that reach disk only on SaveUpdatedSettings or SaveUpdatedSettingsAsync, while any other
 * path is read and written at once, so several tests check a file both before and after a save.
 * One test uses a 2019 version instead, whose handler is expected to work on registry keys the
 * test creates and deletes itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using Microsoft.Win32;
using Xunit;

// the settings caches are static: the tests run one at a time
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PcdmisSettings.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Static and incremented on each use, so every handler in the run gets a distinct version
        /// string, e.g. "2023 0", then "2023 1", across the separate instance xUnit creates for
        /// each test.
        /// </summary>
        private static int versionCounter;
        /// <summary>
        /// Fresh instances per test, but the caches they work through are static and shared with
        /// the handler.
        /// </summary>
        private readonly PcdmisSettingsReader reader = new PcdmisSettingsReader();
        private readonly PcdmisSettingsWriter writer = new PcdmisSettingsWriter();
        private readonly SettingsHandler handler;
        /// <summary>
        /// Replaced by every Open call; FileIn builds paths from its current value, so a path taken
        /// before a later Open still names the earlier folder.
        /// </summary>
        private string folder;

        public SettingsTests()
        {
            handler = Open("2023 " + versionCounter++);
        }

        /// <summary>
        /// a handler of a new version clears the caches; its files are pointed at a fresh folder
        /// </summary>
        private SettingsHandler Open(string version)
        {
            // Made before the file names move: the switch test expects this construction to save
            // pending changes, and they must land in the previous folder's files.
            SettingsHandler newHandler = new SettingsHandler(version);
            // handlers of earlier tests save in their finalizers: let them run before the files move
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // A new random folder means no file from another test is present, so reading a file
            // not yet written finds nothing there.
            folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(folder);
            // These static names are shared by every reader, writer and handler; they make the
            // three fixed names below act as user, system and default files, while any other name,
            // such as Other.json, is handled as a plain file.
            PcdmisSettingsManager.UserSettingFileName = FileIn("UserSettings.json");
            PcdmisSettingsManager.SystemSettingFileName = FileIn("SystemSettings.json");
            PcdmisSettingsManager.DefaultSettingFileName = FileIn("DefaultSettings.json");
            return newHandler;
        }

        private string FileIn(string name)
        {
            return Path.Combine(folder, name);
        }

        private static Setting NewSetting(string section, string entry, params string[] values)
        {
            // SearchKey joins section and entry with no separator, e.g. "Probe" and "Speed" give
            // "ProbeSpeed", the key that the reader and writer lookups match.
            return new Setting { Section = section, Entry = entry, SearchKey = section + entry, DataType = DataTypes.Double, DefaultValues = values };
        }

        private void WriteFile(string name, params Setting[] settings)
        {
            // Writes the whole list; the last test expects a second call on Other.json to replace
            // the earlier list rather than add to it.
            writer.WriteDefaultValuesToJsonFile(FileIn(name), new List<Setting>(settings));
        }

        /// <summary>
        /// Runs once for each category, paired with the file its saved values must reach.
        /// </summary>
        [Theory]
        [InlineData(SettingsHandler.CURRENT_USER, "UserSettings.json")]
        [InlineData(SettingsHandler.LOCAL_MACHINE, "SystemSettings.json")]
        public void HandlerSeedsANewSettingFromTheDefaultsAndSavesIt(int category, string fileName)
        {
            // Only the defaults file holds the setting, so the first SetValue is expected to
            // create it from there in the category's cache.
            WriteFile("DefaultSettings.json", NewSetting("Probe", "Speed", "1", "2"));
            string value = null;

            Assert.True(handler.SetValue(category, "Probe", "Speed", "5"));
            Assert.True(handler.GetValue(category, "Probe", "Speed", ref value));
            Assert.Equal("5", value);
            PcdmisSettingsBase.SaveUpdatedSettings();
            Setting saved = Assert.Single(reader.ReadAllSettingsFromJsonFile(FileIn(fileName)));
            // The defaults had two slots, "1" and "2"; both come back as "5", so a value set by
            // the handler fills every slot, not just the first.
            Assert.Equal(new[] { "5", "5" }, saved.DefaultValues);

            // Lower-case section and entry still reach the same setting: lookups ignore case.
            Assert.True(handler.SetValue(category, "probe", "speed", "7"));
            Assert.True(handler.GetValue(category, "Probe", "Speed", ref value));
            Assert.Equal("7", value);

            // A key in neither the category file nor the defaults can be neither set nor read.
            Assert.False(handler.SetValue(category, "Probe", "Missing", "1"));
            Assert.False(handler.GetValue(category, "Probe", "Missing", ref value));
        }

        [Fact]
        public void HandlerBefore2022UsesTheRegistry()
        {
            // A 2019 version, with the counter appended so the keys are new to this run.
            string version = "2019 " + versionCounter++;
            RegistryKey[] roots = { Registry.CurrentUser, Registry.LocalMachine };
            // Paired by index with roots and categories: the current-user key lies under SOFTWARE,
            // the local-machine key under WOW6432Node.
            string[] paths = { "SOFTWARE\\Hexagon\\PC-DMIS\\" + version, "SOFTWARE\\WOW6432Node\\Hexagon\\PC-DMIS\\" + version };
            int[] categories = { SettingsHandler.CURRENT_USER, SettingsHandler.LOCAL_MACHINE };
            try
            {
                for (int counter = 0; counter < roots.Length; counter++)
                {
                    // as the installer would; closed so that it is on disk before the handler opens it
                    RegistryKey key = roots[counter].CreateSubKey(paths[counter] + "\\Probe");
                    key.SetValue("Speed", "1");
                    key.Close();
                }
                // Made only after both keys exist.
                SettingsHandler oldHandler = new SettingsHandler(version);

                for (int counter = 0; counter < roots.Length; counter++)
                {
                    string value = null;
                    Assert.True(oldHandler.GetValue(categories[counter], "Probe", "Speed", ref value));
                    Assert.Equal("1", value);
                    Assert.True(oldHandler.SetValue(categories[counter], "Probe", "Speed", "3"));
                    Assert.True(oldHandler.GetValue(categories[counter], "Probe", "Speed", ref value));
                    Assert.Equal("3", value);
                    // An unknown section fails on set and an unknown entry fails on get, in both
                    // hives.
                    Assert.False(oldHandler.SetValue(categories[counter], "Missing", "Speed", "3"));
                    Assert.False(oldHandler.GetValue(categories[counter], "Probe", "Missing", ref value));
                }
            }
            finally
            {
                for (int counter = 0; counter < roots.Length; counter++)
                {
                    // With false, DeleteSubKeyTree does not throw when the key is absent, so
                    // cleanup still runs if creation stopped partway.
                    roots[counter].DeleteSubKeyTree(paths[counter], false);
                }
            }
        }

        [Fact]
        public void SwitchingVersionSavesThePendingChangeAndReadsTheNewFiles()
        {
            // Taken before Open moves the folder, so it keeps naming the first folder's user file.
            string oldUserFile = FileIn("UserSettings.json");
            // Goes only into the user cache; no file exists yet.
            writer.UpdateUserSetting(NewSetting("Probe", "Speed", "4"));

            SettingsHandler newHandler = Open("2024 " + versionCounter++);
            WriteFile("UserSettings.json", NewSetting("Probe", "Speed", "9"));

            // The old file holds "4" after the switch, so the pending change was saved under the
            // old names while the new handler was being made.
            Assert.Equal("4", reader.ReadAllSettingsFromJsonFile(oldUserFile)[0].DefaultValues[0]);
            string value = null;
            // The new handler gives "9" from the new folder, not the cached "4", so the switch
            // cleared the caches.
            Assert.True(newHandler.GetValue(SettingsHandler.CURRENT_USER, "Probe", "Speed", ref value));
            Assert.Equal("9", value);

            // a change that the switch cannot save does not hide the next version's file
            writer.UpdateUserSetting(NewSetting("Probe", "Speed", "5"));
            // A subfolder that does not exist, so the save made during the next switch cannot
            // write.
            PcdmisSettingsManager.UserSettingFileName = Path.Combine(folder, "Missing", "UserSettings.json");
            newHandler = Open("2024 " + versionCounter++);
            WriteFile("UserSettings.json", NewSetting("Probe", "Speed", "8"));
            // "8" from the new file, so neither the failed save nor its unsaved "5" is in the way.
            Assert.True(newHandler.GetValue(SettingsHandler.CURRENT_USER, "Probe", "Speed", ref value));
            Assert.Equal("8", value);
        }

        [Fact]
        public void ReaderReadsOneValueByKeyAndIndex()
        {
            // The same key with different values in each file shows which file a read came from.
            WriteFile("UserSettings.json", NewSetting("Probe", "Speed", "1", "2"));
            WriteFile("SystemSettings.json", NewSetting("Probe", "Speed", "3", "4"));
            WriteFile("Other.json", NewSetting("Probe", "Speed", "5", "6"));
            string value = null;

            // The index is zero-based into the values: 1 of {"1","2"} gives "2", and 2 is past the
            // end, so the read fails.
            Assert.True(reader.ReadUserSetting("PROBESPEED", ref value, 1));
            Assert.Equal("2", value);
            Assert.False(reader.ReadUserSetting("ProbeSpeed", ref value, 2));
            Assert.True(reader.ReadSystemSetting("probespeed", ref value, 1));
            Assert.Equal("4", value);
            Assert.False(reader.ReadSystemSetting("ProbeSpeed", ref value, 2));

            // ReadFromJsonFile reports an index past the end or an unknown key as an empty string,
            // not as false.
            Assert.Equal("1", reader.ReadFromJsonFile(FileIn("UserSettings.json"), "probeSpeed", 0));
            Assert.Equal("4", reader.ReadFromJsonFile(FileIn("SystemSettings.json"), "probeSpeed", 1));
            Assert.Equal("6", reader.ReadFromJsonFile(FileIn("Other.json"), "probeSpeed", 1));
            Assert.Equal(string.Empty, reader.ReadFromJsonFile(FileIn("Other.json"), "ProbeSpeed", 2));
            Assert.Equal(string.Empty, reader.ReadFromJsonFile(FileIn("Other.json"), "Missing", 0));
        }

        [Fact]
        public void ReaderReadsAllSettingsAndTellsWhichExist()
        {
            WriteFile("UserSettings.json", NewSetting("Probe", "Speed", "1"), NewSetting("Probe", "Touch", "2"));
            WriteFile("SystemSettings.json", NewSetting("Machine", "Port", "3"));
            WriteFile("Other.json", NewSetting("Probe", "Depth", "4"));

            Assert.Equal(2, reader.ReadAllUserSettings().Count);
            Assert.Equal("MachinePort", Assert.Single(reader.ReadAllSystemSettings()).SearchKey);
            Assert.Equal("ProbeDepth", Assert.Single(reader.ReadAllSettingsFromJsonFile(FileIn("Other.json"))).SearchKey);
            // A file that does not exist gives null, while a file emptied by DeleteSettings gives
            // an empty list.
            Assert.Null(reader.ReadAllSettingsFromJsonFile(FileIn("Missing.json")));

            // Looks only in the named file and matches the key without regard to case.
            Assert.True(reader.SettingExists(FileIn("UserSettings.json"), "probetouch"));
            Assert.False(reader.SettingExists(FileIn("UserSettings.json"), "MachinePort"));
            Assert.True(reader.SettingExists(FileIn("SystemSettings.json"), "MachinePort"));
            Assert.False(reader.SettingExists(FileIn("SystemSettings.json"), "ProbeSpeed"));
            Assert.True(reader.SettingExists(FileIn("Other.json"), "ProbeDepth"));
            Assert.False(reader.SettingExists(FileIn("Other.json"), "ProbeSpeed"));
        }

        [Fact]
        public void WriterAddsToTheCacheOrAtOnceToOtherFiles()
        {
            // For the user and system names the setting goes only to the cache; Other.json is
            // written at once, and the second write adds to it.
            writer.WriteToJsonFile(FileIn("UserSettings.json"), NewSetting("Probe", "Speed", "1"));
            writer.WriteToJsonFile(FileIn("SystemSettings.json"), NewSetting("Machine", "Port", "2"));
            writer.WriteToJsonFile(FileIn("Other.json"), NewSetting("Probe", "Depth", "3"));
            writer.WriteToJsonFile(FileIn("Other.json"), NewSetting("Probe", "Touch", "4"));

            // Neither cached file is on disk yet, but the next check still finds ProbeSpeed, so
            // SettingExists also looks in the cache.
            Assert.False(File.Exists(FileIn("UserSettings.json")));
            Assert.False(File.Exists(FileIn("SystemSettings.json")));
            Assert.Equal(2, reader.ReadAllSettingsFromJsonFile(FileIn("Other.json")).Count);
            Assert.True(reader.SettingExists(FileIn("UserSettings.json"), "ProbeSpeed"));

            // Adds ProbeTouch with "5"; the second call differs only in case, counts as the same
            // key, and is ignored, leaving two settings after the save.
            writer.WriteUserSettingIfNotExist(NewSetting("Probe", "Touch", "5"));
            writer.WriteUserSettingIfNotExist(NewSetting("probe", "touch", "6"));
            PcdmisSettingsBase.SaveUpdatedSettings();

            Assert.Equal(2, reader.ReadAllSettingsFromJsonFile(FileIn("UserSettings.json")).Count);
            Assert.Equal("5", reader.ReadFromJsonFile(FileIn("UserSettings.json"), "ProbeTouch", 0));
            // The same save also writes the system cache.
            Assert.Equal("2", reader.ReadFromJsonFile(FileIn("SystemSettings.json"), "MachinePort", 0));
        }

        [Fact]
        public void WriterUpdatesAPresentSettingAndAddsAnAbsentOne()
        {
            WriteFile("Other.json", NewSetting("Probe", "Speed", "1"));
            // On a plain file a present key is updated, matched here without case, and an absent
            // one is added.
            writer.UpdateSetting(FileIn("Other.json"), NewSetting("probe", "speed", "2"));
            writer.UpdateSetting(FileIn("Other.json"), NewSetting("Probe", "Touch", "3"));
            Assert.Equal("2", reader.ReadFromJsonFile(FileIn("Other.json"), "ProbeSpeed", 0));
            Assert.Equal("3", reader.ReadFromJsonFile(FileIn("Other.json"), "ProbeTouch", 0));

            foreach (string fileName in new[] { "UserSettings.json", "SystemSettings.json" })
            {
                WriteFile(fileName, NewSetting("Probe", "Speed", "1"));
                writer.UpdateSetting(FileIn(fileName), NewSetting("Probe", "Speed", "2"));
                writer.UpdateSetting(FileIn(fileName), NewSetting("Probe", "Touch", "3"));
            }
            // Updated settings keep their place and new ones are added at the end: user Speed 2,
            // Touch 3 then 4, Depth 5 gives {2,4,5}; system Speed 2 then 6, Touch 3, Depth 7 gives
            // {6,3,7}.
            writer.UpdateUserSetting(NewSetting("Probe", "Touch", "4"));
            writer.UpdateUserSetting(NewSetting("Probe", "Depth", "5"));
            writer.UpdateSystemSetting(NewSetting("Probe", "Speed", "6"));
            writer.UpdateSystemSetting(NewSetting("Probe", "Depth", "7"));
            PcdmisSettingsBase.SaveUpdatedSettings();

            List<Setting> user = reader.ReadAllSettingsFromJsonFile(FileIn("UserSettings.json"));
            Assert.Equal(new[] { "2", "4", "5" }, user.ConvertAll(x => x.DefaultValues[0]));
            List<Setting> system = reader.ReadAllSettingsFromJsonFile(FileIn("SystemSettings.json"));
            Assert.Equal(new[] { "6", "3", "7" }, system.ConvertAll(x => x.DefaultValues[0]));
        }

        [Fact]
        public void WriterDeletesOneSettingOrAll()
        {
            foreach (string fileName in new[] { "UserSettings.json", "SystemSettings.json", "Other.json" })
            {
                WriteFile(fileName, NewSetting("Probe", "Speed", "1"), NewSetting("Probe", "Touch", "2"), NewSetting("Probe", "Depth", "3"));
                // True only on the first call; once removed the key is gone, whatever its case.
                Assert.True(writer.DeleteSetting(FileIn(fileName), "probespeed"));
                Assert.False(writer.DeleteSetting(FileIn(fileName), "ProbeSpeed"));
                Assert.False(reader.SettingExists(FileIn(fileName), "ProbeSpeed"));
                Assert.True(reader.SettingExists(FileIn(fileName), "ProbeTouch"));
            }
            writer.DeleteSettings(FileIn("Other.json"));
            // The file is left holding an empty list, not removed.
            Assert.Empty(reader.ReadAllSettingsFromJsonFile(FileIn("Other.json")));

            writer.DeleteSettings(FileIn("UserSettings.json"));
            writer.DeleteSettings(FileIn("SystemSettings.json"));
            // the emptied caches are pending: the files, not yet saved, must not fill them again
            Assert.False(reader.SettingExists(FileIn("UserSettings.json"), "ProbeTouch"));
            // The emptied system cache no longer holds ProbeTouch, so the delete finds nothing.
            Assert.False(writer.DeleteSetting(FileIn("SystemSettings.json"), "ProbeTouch"));
            writer.UpdateUserSetting(NewSetting("Probe", "Port", "4"));
            writer.UpdateSystemSetting(NewSetting("Probe", "Port", "5"));
            // Only the ProbePort added after the clearing is saved.
            PcdmisSettingsBase.SaveUpdatedSettings();
            Assert.Equal("ProbePort", Assert.Single(reader.ReadAllSettingsFromJsonFile(FileIn("UserSettings.json"))).SearchKey);
            Assert.Equal("ProbePort", Assert.Single(reader.ReadAllSettingsFromJsonFile(FileIn("SystemSettings.json"))).SearchKey);
        }

        [Fact]
        public void WholeListsAreWrittenIndentedAndSavedAsync()
        {
            WriteFile("Other.json", NewSetting("Probe", "Speed", "1"));
            WriteFile("Other.json", NewSetting("Probe", "Touch", "2"));
            string text = File.ReadAllText(FileIn("Other.json"));
            // The JSON is indented by four spaces; line endings are made uniform first so the
            // check works on any platform.
            Assert.Contains("\n    \"DataType\": \"Double\",", text.Replace("\r\n", "\n"));
            Assert.Equal("ProbeTouch", Assert.Single(reader.ReadAllSettingsFromJsonFile(FileIn("Other.json"))).SearchKey);

            writer.UpdateUserSetting(NewSetting("Probe", "Speed", "3"));
            writer.UpdateSystemSetting(NewSetting("Machine", "Port", "4"));
            PcdmisSettingsBase.SaveUpdatedSettingsAsync();
            List<Setting> user = null, system = null;
            // Polls every 50 ms, up to 100 tries, about five seconds, until both files can be
            // read, so the check does not depend on when the async save ends.
            for (int wait = 0; wait < 100 && (user == null || system == null); wait++)
            {
                Thread.Sleep(50);
                user = reader.ReadAllSettingsFromJsonFile(FileIn("UserSettings.json"));
                system = reader.ReadAllSettingsFromJsonFile(FileIn("SystemSettings.json"));
            }
            Assert.Equal("3", Assert.Single(user).DefaultValues[0]);
            Assert.Equal("4", Assert.Single(system).DefaultValues[0]);

            // a save that fails leaves the changes pending for the next one
            writer.UpdateUserSetting(NewSetting("Probe", "Speed", "5"));
            writer.UpdateSystemSetting(NewSetting("Machine", "Port", "6"));
            // Both files now point into a folder that does not exist, so this save cannot write
            // them; the test expects no exception from it.
            PcdmisSettingsManager.UserSettingFileName = Path.Combine(folder, "Missing", "UserSettings.json");
            PcdmisSettingsManager.SystemSettingFileName = Path.Combine(folder, "Missing", "SystemSettings.json");
            PcdmisSettingsBase.SaveUpdatedSettings();
            PcdmisSettingsManager.UserSettingFileName = FileIn("UserSettings.json");
            PcdmisSettingsManager.SystemSettingFileName = FileIn("SystemSettings.json");
            // With the names restored, this save writes "5" and "6", so the failed save left both
            // changes pending.
            PcdmisSettingsBase.SaveUpdatedSettings();
            Assert.Equal("5", Assert.Single(reader.ReadAllSettingsFromJsonFile(FileIn("UserSettings.json"))).DefaultValues[0]);
            Assert.Equal("6", Assert.Single(reader.ReadAllSettingsFromJsonFile(FileIn("SystemSettings.json"))).DefaultValues[0]);
        }
    }
}
