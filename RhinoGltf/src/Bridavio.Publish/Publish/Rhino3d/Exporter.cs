/*
 * Exports a Rhino document to a path. It builds a user-agent string, creates a GltfExportContext
 * with the settings, shows progress as a percentage on the command prompt, adds the document's
 * objects and writes the file. It returns false when adding fails or when no geometry was found.
 */
using Rhino;
using Rhino.FileIO;
using Rhino.UI;
using RhinoGltf;
using System;
using System.Diagnostics;

namespace Bridavio.Publish.Rhino3d
{
    public class Exporter
    {
        public static bool ExportDocument(RhinoDoc rhinoDoc, string path, BridavioSettings settings, bool includeHidden = true, bool selectedOnly = false)
        {
            var version = ElmeRio.Instance.Version;

            var platform = "win";
            var userAgent = $"Bridavio/{version}/Rhino/{RhinoApp.ExeVersion}.{RhinoApp.ExeServiceRelease}/{platform}";
            RhinoApp.SetCommandPrompt("0.00%");

            var sw = new System.Diagnostics.Stopwatch();
            sw.Restart();

            var context = new GltfExportContext(rhinoDoc, settings, userAgent);
            context.OnProgress += (obj, arg) =>
            {
                // Throttles prompt updates to one per 100 ms, but the final value is still shown
                // because Progress equal to Total passes the check.
                if(sw.ElapsedMilliseconds > 100 || arg.Progress == arg.Total)
                {
                    RhinoApp.SetCommandPrompt(((arg.Progress / arg.Total) * 100).ToString("#.##") + "%");
                    sw.Restart();
                }
            };

            // The geometry count is checked after AddDocument, so an empty or unmatched selection
            // ends with a message before Write is ever called.
            if (!context.AddDocument(includeHidden, selectedOnly)) return false;
            if (context.GeometryCount == 0)
            {
                RhinoApp.WriteLine("Export cancelled because no geometry was found.");
                return false;
            }

            return context.Write(path);
        }
    }
}
