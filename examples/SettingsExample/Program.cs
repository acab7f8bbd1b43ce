using System;

using PcdmisSettings;

namespace SettingsExample
{
    /// <summary>
    /// reads one PC-DMIS user setting, after setting it when a value is given, as an add-in would
    /// </summary>
    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("Usage: SettingsExample <version> <section> <entry> [value]");
                return 1;
            }

            SettingsHandler handler = new SettingsHandler(args[0]);
            string value = string.Empty;
            if (args.Length > 3 && !handler.SetValue(SettingsHandler.CURRENT_USER, args[1], args[2], args[3]))
            {
                Console.WriteLine("Could not set " + args[1] + " " + args[2]);
            }

            if (handler.GetValue(SettingsHandler.CURRENT_USER, args[1], args[2], ref value))
            {
                Console.WriteLine(args[1] + " " + args[2] + " = " + value);
            }
            else
            {
                Console.WriteLine(args[1] + " " + args[2] + " is not set");
            }

            // writes the change to UserSettings.json before the program exits
            PcdmisSettingsBase.SaveUpdatedSettings();
            return 0;
        }
    }
}
