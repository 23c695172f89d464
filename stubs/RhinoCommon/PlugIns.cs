// Stand-in for Rhino's API (RhinoCommon), written for this project:
// plug-ins, file export plug-ins and Rhino's Export through them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Rhino.FileIO;

namespace Rhino.PlugIns
{
    public enum LoadReturnCode
    {
        Success = 1,
    }

    public enum WriteFileResult
    {
        Success = 1,
        Cancel = 2,
    }

    public abstract class PlugIn
    {
        /// <summary>The plug-in assembly's version, e.g. "1.0.0.0".</summary>
        public string Version => GetType().Assembly.GetName().Version.ToString();

        protected virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;

        internal LoadReturnCode Load(ref string errorMessage) => OnLoad(ref errorMessage);
    }

    public abstract class FileExportPlugIn : PlugIn
    {
        protected abstract FileTypeList AddFileTypes(FileWriteOptions options);

        protected abstract WriteFileResult WriteFile(string filename, int index, RhinoDoc doc, FileWriteOptions options);

        /// <summary>
        /// Rhino's Export: the first loaded export plug-in that lists the file's extension writes it,
        /// given that entry's index. True when it returned Success.
        /// </summary>
        internal static bool Export(RhinoDoc doc, string filename, bool selectedOnly)
        {
            var options = new FileWriteOptions { WriteSelectedObjectsOnly = selectedOnly };
            var extension = Path.GetExtension(filename).TrimStart('.');
            foreach (var plugIn in RhinoApp.PlugIns.OfType<FileExportPlugIn>())
            {
                var index = plugIn.AddFileTypes(options).IndexOf(extension);
                if (index >= 0)
                {
                    return plugIn.WriteFile(filename, index, doc, options) == WriteFileResult.Success;
                }
            }
            RhinoApp.WriteLine($"No loaded plug-in exports .{extension} files.");
            return false;
        }
    }

    public class FileTypeList
    {
        private readonly List<string> extensions = new List<string>();

        /// <summary>Adds a file type (extension without the dot); returns its index.</summary>
        public int AddFileType(string description, string extension)
        {
            extensions.Add(extension.TrimStart('.'));
            return extensions.Count - 1;
        }

        internal int IndexOf(string extension) =>
            extensions.FindIndex(e => string.Equals(e, extension, StringComparison.OrdinalIgnoreCase));
    }
}

namespace Rhino.FileIO
{
    public class FileWriteOptions
    {
        public bool WriteSelectedObjectsOnly { get; set; }
    }
}
