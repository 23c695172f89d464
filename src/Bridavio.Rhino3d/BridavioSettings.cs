/*
 * Extends the glTF export settings with local preview-server options and fixes where the settings
 * live: a settings.json under the user's application-data folder. Load and OpenFile both hand that
 * path to the base class's generic helpers.
 */
using System;
using System.IO;
using Rhino;

namespace Bridavio.Publish.Rhino3d
{
    [Serializable()]
    public class BridavioSettings : GltfExport.Settings
    {
        public static string WorkingDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Bridavio", "Rhino");
        private static readonly string SettingsFile = Path.Combine(WorkingDirectory, "settings.json");

        public string ServeAddress = "http://app.viewer.example/preview";
        public int ServePort = 9099;
        public int ServeTimeout = 10000;

        public static BridavioSettings Load()
        {
            return Load<BridavioSettings>(SettingsFile);
        }

        public static void OpenFile()
        {
            OpenFile<BridavioSettings>(SettingsFile);
        }
    }
}
