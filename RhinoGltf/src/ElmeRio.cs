/*
 * Exports the Rhino document to glTF or binary glb, both through Rhino's export dialog and through
 * a command that opens the result in a browser preview. Both paths load settings from
 * settings.json in the working directory and hand the work to Exporter.ExportDocument. In the
 * export dialog, the chosen file type decides Binary. The Bridavio command instead writes a temp
 * file in the working directory and serves it over a localhost HTTP address. It then launches the
 * preview address with a query built from the document name, version numbers and marker positions
 * returned by QRCommand.GetQRCodes.
 */
using RhinoGltf;
using Rhino;
using Rhino.FileIO;
using Rhino.PlugIns;
using System.IO;
using System.Diagnostics;
using System.Net;
using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using Rhino.Commands;

namespace Bridavio.Publish.Rhino3d
{
    public class ElmeRio : FileExportPlugIn
    {
        public static ElmeRio Instance { get; private set; }
        /// <summary>
        /// The constructor records the instance so that PublishCommand can read this plug-in's
        /// Version for the plugin_version query value.
        /// </summary>
        public ElmeRio() => Instance = this;

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            RhinoApp.WriteLine($"ElmeRio {Version}");
            return base.OnLoad(ref errorMessage);
        }
        
        protected override FileTypeList AddFileTypes(FileWriteOptions options)
        {
            var list = new FileTypeList();
            list.AddFileType("Bridavio GL Transmission Format (*.gltf)", "gltf");
            list.AddFileType("Bridavio GL Transmission Format Binary (*.glb)", "glb");
            return list;
        }

        protected override Rhino.PlugIns.WriteFileResult WriteFile(string filename, int index, RhinoDoc doc, FileWriteOptions options)
        {
            var settings = BridavioSettings.Load();
            // The index is the position in the list built by AddFileTypes: 0 is .gltf and 1 is
            // .glb, so Binary is true only when the second entry is chosen.
            settings.Binary = index == 1;
            try
            {
                // A false return from ExportDocument falls through to Failure below without
                // printing anything, while an exception prints its full text before failing.
                if (Exporter.ExportDocument(doc, filename, settings, selectedOnly: options.WriteSelectedObjectsOnly))
                {
                    return WriteFileResult.Success;
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("An error occurred while exporting the file. Please contact support@vendor.example with the following message: ");
                RhinoApp.WriteLine(ex.ToString());
                return WriteFileResult.Failure;
            }

            return WriteFileResult.Failure;
        }
    }

    /// <summary>
    /// Publishes the entire doc to Bridavio
    /// </summary>
    [Rhino.Commands.CommandStyle(Style.ScriptRunner)]
    public class PublishCommand : Command
    {
        public static PublishCommand Instance { get; private set; }
        public PublishCommand() => Instance = this;

        public override string EnglishName => "Bridavio";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {

            var settings = BridavioSettings.Load();
            var folder = BridavioSettings.WorkingDirectory;
            // The name is fixed, so each run replaces the previous export, and the extension
            // follows the stored Binary setting rather than any dialog choice.
            var tempFilename = "temp" + ((settings.Binary) ? ".glb" : ".gltf");
            var tempFilepath = Path.Combine(folder, tempFilename);

            if (File.Exists(tempFilepath)) File.Delete(tempFilepath);

            Directory.CreateDirectory(folder);

            try
            {

                // If anything is selected, only the selection is exported; with nothing selected,
                // the whole document is exported.
                var hasSelected = doc.Objects.GetSelectedObjects(false, false).Count() > 0;
                if (!Exporter.ExportDocument(doc, tempFilepath, settings, selectedOnly: hasSelected))
                {
                    RhinoApp.WriteLine($"Gltf export cancelled.");
                    return Result.Failure;
                }
            }
            catch (Exception ex)
            {
                RhinoApp.WriteLine("An exception occurred while writing the gltf/glb file. Please contact support@vendor.example with the following message: ");
                RhinoApp.WriteLine(ex.ToString());
                return Result.Failure;
            }
            var f = new FileInfo(tempFilepath);
            // Bytes are divided by 1000 twice, giving decimal megabytes: 2,500,000 bytes prints as
            // 2.5.
            var size = f.Length / 1000.0 / 1000.0;
            RhinoApp.WriteLine(string.Format("Exported file is {0:#.###} MB", size));

            string address = $"http://localhost:{settings.ServePort}/";
            // The MIME type follows the file extension, and server messages go to the Rhino
            // command line through the callback. If serving fails, no browser opens, but the
            // command still returns Success.
            if (LocalFileServer.BeginServe(tempFilepath, tempFilepath.ToLower().EndsWith("glb") ? "model/gltf-binary" : "model/gltf+json", address, settings.ServeTimeout, (string str) => RhinoApp.WriteLine(str)))
            {
                // The whole local address is percent-encoded so its colon and slashes stay inside
                // the single file value.
                var encodedAddress = WebUtility.UrlEncode(address ?? "");

                var os = "windows";

                var query = new Dictionary<string, string> { 
                    {"file", encodedAddress},
                    {"source", "rhino"},
                    {"rhino_version", Rhino.RhinoApp.ExeVersion.ToString()},
                    {"rhino_service_release", Rhino.RhinoApp.ExeServiceRelease.ToString()},
                    {"plugin_version", ElmeRio.Instance.Version },
                    {"os", os },
                };
                if (doc.Name != null)
                {
                    // Every ".3dm" occurrence is removed before escaping, so "Chair.3dm" is sent
                    // as Chair.
                    query["name"] = Uri.EscapeDataString(doc.Name.Replace(".3dm", ""));
                }

                var qrs = QRCommand.GetQRCodes(doc);
                if (qrs.Count > 0)
                {

                    var list = new List<string>();
                    foreach (var n in qrs)
                    {
                        // Each marker becomes label=x,y,z with three decimals, so label A at (1,
                        // 2.5, 0) gives A=1.000,2.500,0.000.
                        list.Add($"{n.Label}=" + string.Join(",", new[] {
                            n.Point.X.ToString("0.000", culture),
                            n.Point.Y.ToString("0.000", culture),
                            n.Point.Z.ToString("0.000", culture),
                        }));

                    }
                    // The entries are joined with & and escaped as one value, so their & and =
                    // characters cannot become separate top-level parameters.
                    query["qrcodes"] = Uri.EscapeDataString(string.Join("&", list));
                }
                // Keys are joined unescaped, and only the values escaped above are encoded; the
                // version values are inserted as they are.
                var queryString = string.Join("&", query.Select(kvp => kvp.Key + "=" + kvp.Value));

                var debugAddress = settings.ServeAddress + "?" + queryString;
                RhinoApp.WriteLine($"Launching " + debugAddress);
                Process.Start(debugAddress);
            }
            else RhinoApp.WriteLine($"Unable to serve file to web browser.");
            return Result.Success;
        }

        /// <summary>
        /// The fixed en-US culture makes the marker coordinates use a period as the decimal
        /// separator whatever the user's locale is.
        /// </summary>
        static readonly System.Globalization.CultureInfo culture = new CultureInfo("en-US");
    }
   
    [System.Serializable]
    public class BridavioSettings : Settings
    {
        /// <summary>
        /// This path is recomputed on each access and holds both settings.json and the temp export
        /// file.
        /// </summary>
        public static string WorkingDirectory => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Bridavio", "Rhino");
        static readonly string SettingsFile = Path.Combine(WorkingDirectory, "settings.json");

        public BridavioSettings() { }

        /// <summary>
        /// ServeAddress is the base of the launched browser address, ServePort forms the localhost
        /// serving address, and ServeTimeout is passed to BeginServe.
        /// </summary>
        public string ServeAddress = "http://app.preview-host.example/preview";
        public int ServePort = 9099;
        public int ServeTimeout = 10000;
      
        /// <summary>
        /// The new keyword hides the base Load so that callers get this type read from
        /// SettingsFile.
        /// </summary>
        new public static BridavioSettings Load()
        {
            return Settings.Load<BridavioSettings>(SettingsFile, 0);
        }

        new public static void OpenFile()
        {
            Settings.OpenFile<BridavioSettings>(SettingsFile);
        }
    }

}
