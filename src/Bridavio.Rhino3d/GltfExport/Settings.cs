/*
 * Holds export options and stores them as indented JSON files, writing a default file when none
 * exists. Load also replaces an outdated file with defaults stamped with the requested version.
 */
using System;
using System.IO;

namespace Bridavio.Publish.Rhino3d.GltfExport
{
    [Serializable]
    public class Settings
    {
        /// <summary>
        /// Returns defaults when reading or parsing throws. If the stored SettingsVersion is below
        /// version (for example, 1 stored and 2 requested), all stored values are discarded, and a
        /// fresh default with SettingsVersion 2 is saved and returned.
        /// </summary>
        public static T Load<T>(string path, int version = 0) where T : Settings, new()
        {
            if (!File.Exists(path))
            {
                Save(new T(), path);
            }
            try
            {
                var src = Newtonsoft.Json.JsonConvert.DeserializeObject<T>(File.ReadAllText(path));
                if (src.SettingsVersion < version)
                {
                    src = new T { SettingsVersion = version };
                    Save(src, path);
                }
                return src;
            }
            catch
            {
                return new T();
            }
        }

        public static void OpenFile<T>(string path) where T : Settings, new()
        {
            if (!File.Exists(path))
            {
                Save(new T(), path);
            }
            // The file is created first so that Process.Start always receives an existing path.
            System.Diagnostics.Process.Start(path);
        }

        public static bool Save<T>(T settings, string path) where T : Settings, new()
        {
            var json = Newtonsoft.Json.JsonConvert.SerializeObject(settings, Newtonsoft.Json.Formatting.Indented);
            // Directory creation sits outside the try, so its exceptions reach the caller; only a
            // failed write returns false.
            System.IO.Directory.CreateDirectory(Path.GetDirectoryName(path));
            try
            {
                File.WriteAllText(path, json);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Compared against Load's version argument; it stays 0 when the JSON does not contain it.
        /// </summary>
        public int SettingsVersion;
        public bool Binary = true;
        public bool VertexColors = true;
        public bool Normals = true;
        public bool TextureCoordinates = true;
        public int MinVerticesForDraco = 64;
        public int JpgQuality = 70;
        public int MaxImageDimension = 1024;
        public bool ForcePowerOfTwoImages = true;
        public int DracoCompression = 7;
        public bool PrettyPrint = true;
        public bool UseInstanceDefinitionLayer;
        public bool UseFineMesh;
        public float CurveLinearTolerance = 0.001f;
        public float CurveMinimumDistance = 0.001f;
        public float CurveAngleTolerance = 1.0f;
        public bool ReduceDrawCalls = true;
        public bool ExplodeBlockInstances;
    }
}
