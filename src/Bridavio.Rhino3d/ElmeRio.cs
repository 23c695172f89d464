/*
 * Rhino file-export plug-in that registers two export formats and sends each export to the shared
 * document exporter with freshly loaded settings. The static Instance is set when the plug-in is
 * constructed, so other code, such as the publish command reading Version, can reach the loaded
 * plug-in.
 */
using Rhino;
using Rhino.Commands;
using Rhino.FileIO;
using Rhino.PlugIns;
using Rhino.DocObjects;
using System;
using Bridavio.Publish.Rhino3d.GltfExport;

namespace Bridavio.Publish.Rhino3d
{
    public class ElmeRio : FileExportPlugIn
    {
        public ElmeRio()
        {
            Instance = this;
        }

        public static ElmeRio Instance { get; private set; }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            // ElmeRio X.X.X.X
            RhinoApp.WriteLine($"ElmeRio {Version}");
            return base.OnLoad(ref errorMessage);
        }

        protected override FileTypeList AddFileTypes(FileWriteOptions options)
        {
            var fileTypeList = new FileTypeList();
            // Order matters: WriteFile identifies the format by position, with index 0 for text
            // glTF and index 1 for binary.
            fileTypeList.AddFileType("Bridavio GL Transmission Format (*.gltf)", "gltf");
            fileTypeList.AddFileType("Bridavio GL Transmission Format Binary (*.glb)", "glb");
            return fileTypeList;
        }

        protected override WriteFileResult WriteFile(string filename, int index, RhinoDoc doc, FileWriteOptions options)
        {
            var settings = BridavioSettings.Load();
            settings.Binary = index == 1;
            try
            {
                // A false return from the exporter and any exception are both reported to Rhino as
                // Cancel; an exception's text is also logged.
                return Exporter.ExportDocument(doc, filename, settings, options.WriteSelectedObjectsOnly) ?
                    WriteFileResult.Success :
                    WriteFileResult.Cancel;
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine("An error occurred while exporting the file. Please contact support@vendor.example with the following message: ");
                RhinoApp.WriteLine(e.ToString());
                return WriteFileResult.Cancel;
            }
        }
    }
}
