/*
 * Exports the document, its selection or every saved layer state to a temporary glTF or GLB file
 * in the settings working directory. It then serves that file once from a local HTTP listener and
 * opens the viewer address with Process.Start, adding a query string that describes the served
 * file, the document, the host versions, the sun and the marker points. Settings are loaded first
 * because Binary picks the extension, while ServePort, ServeTimeout and ServeAddress drive serving
 * and launching.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;

namespace Bridavio.Publish.Rhino3d
{
    [CommandStyle(Style.ScriptRunner)]
    public class PublishCommand : Command
    {
        /// <summary>
        /// A fixed culture keeps a period as the decimal separator in query values, whatever the
        /// user's locale.
        /// </summary>
        private static readonly CultureInfo culture = new CultureInfo("en-US");

        public PublishCommand()
        {
            Instance = this;
        }

        public static PublishCommand Instance { get; private set; }

        public override string EnglishName => "Bridavio";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var settings = BridavioSettings.Load();
            bool exportNamedLayerStates = false;
            // Only interactive runs ask; scripted runs keep the default of exporting the current
            // view. Cancelling the prompt stops before any file is touched.
            if (mode == RunMode.Interactive
                && RhinoGet.GetBool("Export type", true, "CurrentView", "LayerStates", ref exportNamedLayerStates) == Result.Cancel)
            {
                return Result.Cancel;
            }
            if (exportNamedLayerStates && doc.NamedLayerStates.Count == 0)
            {
                RhinoApp.WriteLine("Export cancelled as no layer states were present in the document. Use the _LayerStateManager to save and edit layer states.");
                return Result.Failure;
            }

            string publishFolder = BridavioSettings.WorkingDirectory;

            // A previous temp file is deleted first, so the file measured and served below is only
            // ever one written by this export.
            string gltfPath = Path.Combine(publishFolder, "temp" + (settings.Binary ? ".glb" : ".gltf"));
            if (File.Exists(gltfPath))
            {
                File.Delete(gltfPath);
            }
            Directory.CreateDirectory(publishFolder);

            try
            {
                // Passes selectedOnly as true whenever anything is selected, so a selection limits
                // the export. A false return means the exporter cancelled, for example because it
                // found no geometry.
                if (!Exporter.ExportDocument(doc, gltfPath, settings, doc.Objects.GetSelectedObjects(false, false).Count() > 0, exportNamedLayerStates))
                {
                    RhinoApp.WriteLine("Gltf export cancelled.");
                    return Result.Failure;
                }
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine("An exception occurred while writing the gltf/glb file. Please contact support@vendor.example with the following message: ");
                RhinoApp.WriteLine(e.ToString());
                return Result.Failure;
            }

            var fi = new FileInfo(gltfPath);
            // Decimal megabytes: a 2,500,000-byte file gives 2.5 MB.
            var fileSize = fi.Length / 1000.0 / 1000.0; // megabytes
            RhinoApp.WriteLine($"Exported file is {fileSize:#.###} MB");

            var address = $"http://localhost:{settings.ServePort}/";
            // The MIME type follows the extension chosen above. A false return means only that the
            // listener could not start; the command logs it and still returns Success.
            bool ok = LocalFileServer.BeginServe(gltfPath, gltfPath.ToLower().EndsWith("glb") ? "model/gltf-binary" : "model/gltf+json", address, settings.ServeTimeout, str => RhinoApp.WriteLine(str));
            if (ok)
            {
                // The viewer's file parameter is the URL-encoded address of the local listener,
                // not a disk path, so the viewer fetches the model from the server started above.
                var file = WebUtility.UrlEncode(address ?? "");
                var sessionName = RhinoDoc.ActiveDoc?.Name;
                var os = Rhino.Runtime.HostUtils.RunningOnWindows ? "windows" : "osx";

                var queryParams = new Dictionary<string, string>()
                {
                    {"file", file},
                    {"source", "rhino"},
                    {"rhino_version", RhinoApp.ExeVersion.ToString()},
                    {"rhino_service_release", RhinoApp.ExeServiceRelease.ToString()},
                    {"plugin_version", ElmeRio.Instance.Version},
                    {"os", os},
                };
                if (doc.Name != null)
                {
                    queryParams["name"] = Uri.EscapeDataString(doc.Name.Replace(".3dm", ""));
                }

                if (doc.Lights.Sun.Enabled)
                {
                    // Worked example: azimuth 200 and north 90 give 200 - 90 + (90 - 90) =
                    // 110.000, formatted to three decimals in the fixed culture.
                    queryParams["sun_azimuth"] = ((doc.Lights.Sun.Azimuth - 90.0 + (doc.Lights.Sun.North - 90.0)).ToString("0.000", culture));
                    queryParams["sun_altitude"] = (doc.Lights.Sun.Altitude.ToString("0.000", culture));
                }

                var qrCodes = QRCommand.GetQRCodes(doc);
                if (qrCodes.Count > 0)
                    {
                    var qrList = new List<string>();
                    foreach (var qr in qrCodes)
                    {
                        // Each marker becomes label=x,y,z, e.g. A=1.000,2.500,0.000. Markers are
                        // joined with & and the whole list is escaped once, so those ampersands
                        // stay inside the single qrcodes value.
                        qrList.Add(qr.Label + "=" +
                                   string.Join(",", new[] {
                                            qr.Point.X.ToString("0.000", culture),
                                            qr.Point.Y.ToString("0.000", culture),
                                            qr.Point.Z.ToString("0.000", culture),
                                   }));
                    }
                    queryParams["qrcodes"] = Uri.EscapeDataString(string.Join("&", qrList));
                }

                // Values are joined here without further encoding, which is why name and qrcodes
                // were escaped when they were added.
                var query = string.Join("&", queryParams.Select(kvp => $"{kvp.Key}={kvp.Value}"));

                var launchAddress = settings.ServeAddress + "?" + query;
                RhinoApp.WriteLine("Launching " + launchAddress);
                Process.Start(launchAddress);
            }
            else
            {
                RhinoApp.WriteLine("Unable to serve file to web browser.");
            }

            return Result.Success;
        }
    }
}
