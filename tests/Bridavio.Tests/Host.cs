using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Bridavio.Publish.Rhino3d;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bridavio.Tests
{
    /// <summary>
    /// Plays Rhino's part for the tests: loads the plug-in once, as the host stand-in does, with its
    /// settings in a temporary XDG_CONFIG_HOME, and runs typed commands and Export on documents made here.
    /// </summary>
    public static class Host
    {
        public static readonly string LoadOutput;
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "bridavio-tests");

        /// <summary>
        /// The folder is emptied first so that files from an earlier run cannot satisfy a test.
        /// </summary>
        static Host()
        {
            if (Directory.Exists(Folder))
            {
                Directory.Delete(Folder, true);
            }
            Directory.CreateDirectory(Folder);
            // XDG_CONFIG_HOME is set before the plug-in loads so that its settings are kept under
            // Folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Folder, "config"));
            // What the plug-in prints while loading is kept for the test that checks the version
            // line.
            LoadOutput = Capture(() => RhinoApp.LoadPlugIn(typeof(ElmeRio).Assembly));
        }

        public static string SettingsFile => Path.Combine(BridavioSettings.WorkingDirectory, "settings.json");

        /// <summary>Writes settings.json: the defaults, changed by change.</summary>
        public static void UseSettings(Action<BridavioSettings> change = null)
        {
            var settings = new BridavioSettings();
            change?.Invoke(settings);
            BridavioSettings.Save(settings, SettingsFile);
        }

        /// <summary>Runs action with Console.Out captured and Console.In reading input; returns what was printed.</summary>
        public static string Capture(Action action, string input = "")
        {
            var output = new StringWriter();
            var oldOut = Console.Out;
            var oldIn = Console.In;
            Console.SetOut(output);
            Console.SetIn(new StringReader(input));
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetIn(oldIn);
            }
            return output.ToString();
        }

        /// <summary>Runs a typed command line; further answers come from the lines of input.</summary>
        public static string Run(string line, string input = "") => Capture(() => RhinoApp.RunScript(line, false), input);

        /// <summary>Rhino's Export (or Export Selected) to a new file with the extension; returns the file, or null when it failed.</summary>
        public static string Export(RhinoDoc doc, string extension, out string output, bool selected = false)
        {
            // A new GUID name for each export keeps one test's file from overwriting another's.
            var path = Path.Combine(Folder, Guid.NewGuid().ToString("N") + extension);
            bool ok = false;
            output = Capture(() => ok = selected ? doc.ExportSelected(path) : doc.Export(path));
            return ok ? path : null;
        }

        public static JObject Export(RhinoDoc doc, out byte[] buffer)
        {
            var path = Export(doc, ".gltf", out var output);
            Assert.True(path != null, output);
            return Read(path, out buffer);
        }

        /// <summary>Reads a .gltf or .glb: its JSON and its binary buffer.</summary>
        public static JObject Read(string path, out byte[] buffer)
        {
            var bytes = File.ReadAllBytes(path);
            // A .glb has a 12-byte header with the total length at offset 8. Then comes the JSON
            // chunk: its length at 12, its type at 16 and its data at 20. The binary chunk's
            // 8-byte header follows, so with a jsonLength of 100 the buffer starts at 128.
            if (path.EndsWith(".glb"))
            {
                Assert.Equal("glTF", Encoding.ASCII.GetString(bytes, 0, 4));
                Assert.Equal(bytes.Length, BitConverter.ToInt32(bytes, 8));
                int jsonLength = BitConverter.ToInt32(bytes, 12);
                // Everything after the chunk header is taken, so the buffer can be longer than the
                // buffer's byteLength.
                buffer = bytes.Skip(28 + jsonLength).ToArray();
                return JObject.Parse(Encoding.UTF8.GetString(bytes, 20, jsonLength));
            }
            var gltf = JObject.Parse(File.ReadAllText(path));
            // A .gltf embeds its buffer as a data URI; the base64 text follows the first comma.
            var uri = (string)gltf["buffers"][0]["uri"];
            buffer = Convert.FromBase64String(uri.Substring(uri.IndexOf(',') + 1));
            return gltf;
        }

        /// <summary>The values of an accessor of floats or unsigned shorts, component after component.</summary>
        public static float[] Values(JObject gltf, byte[] buffer, int accessor)
        {
            var a = gltf["accessors"][accessor];
            int offset = (int?)gltf["bufferViews"][(int)a["bufferView"]]["byteOffset"] ?? 0;
            // 5126 is glTF's float component type; any other type is read as unsigned shorts.
            bool floats = (int)a["componentType"] == 5126;
            // Only VEC3 is widened to three components; every other type counts one value per
            // element.
            int count = (int)a["count"] * ((string)a["type"] == "VEC3" ? 3 : 1);
            return Enumerable.Range(0, count).Select(i => floats ? BitConverter.ToSingle(buffer, offset + 4 * i) : BitConverter.ToUInt16(buffer, offset + 2 * i)).ToArray();
        }

        public static JToken[] Nodes(JObject gltf, string name) => gltf["nodes"].Where(n => (string)n["name"] == name).ToArray();

        /// <summary>The primitive modes of the meshes under the node, through its children.</summary>
        public static int[] ModesUnder(JObject gltf, JToken node)
        {
            // The node's own modes come first, then those of its children in order, depth first.
            // Mode 4 is triangles, 1 lines and 0 points.
            var modes = node["mesh"] == null ? new int[0] : gltf["meshes"][(int)node["mesh"]]["primitives"].Select(p => (int)p["mode"]).ToArray();
            return modes.Concat((node["children"] ?? new JArray()).SelectMany(c => ModesUnder(gltf, gltf["nodes"][(int)c]))).ToArray();
        }

        public static RhinoDoc NewDoc(UnitSystem units = UnitSystem.Millimeters)
        {
            var doc = RhinoDoc.CreateHeadless("Test.3dm");
            doc.ModelUnitSystem = units;
            return doc;
        }

        public static ObjectAttributes OnLayer(int layer) => new ObjectAttributes { LayerIndex = layer };

        /// <summary>A square of the given size at (x, y, z), facing up.</summary>
        public static Mesh Square(double x, double y, double z, double size = 1000)
        {
            var mesh = new Mesh();
            mesh.Vertices.Add(x, y, z);
            mesh.Vertices.Add(x + size, y, z);
            mesh.Vertices.Add(x + size, y + size, z);
            mesh.Vertices.Add(x, y + size, z);
            mesh.Faces.AddFace(0, 1, 2, 3);
            mesh.Normals.ComputeNormals();
            mesh.TextureCoordinates.Add(0, 0);
            mesh.TextureCoordinates.Add(1, 0);
            mesh.TextureCoordinates.Add(1, 1);
            mesh.TextureCoordinates.Add(0, 1);
            return mesh;
        }

        public static Curve Line(double x0, double y0, double x1, double y1) =>
            new PolylineCurve(new[] { new Point3d(x0, y0, 0), new Point3d(x1, y1, 0) });

        /// <summary>A document with layers Walls (red material, child Doors) and Site (green): a mesh on each wall layer, a curve and a point cloud on Site.</summary>
        public static RhinoDoc Model()
        {
            var doc = NewDoc();
            int red = doc.Materials.Add(new Material { Name = "Red", DiffuseColor = Color.Red });
            int walls = doc.Layers.Add(new Layer { Name = "Walls", RenderMaterialIndex = red });
            int doors = doc.Layers.Add(new Layer { Name = "Doors", ParentLayerId = doc.Layers[walls].Id });
            int site = doc.Layers.Add("Site", Color.Green);
            doc.Objects.AddMesh(Square(0, 0, 0), OnLayer(walls));
            doc.Objects.AddMesh(Square(2000, 0, 0), OnLayer(doors));
            doc.Objects.AddCurve(Line(0, 0, 5000, 0), OnLayer(site));
            var cloud = new PointCloud();
            cloud.Add(new Point3d(0, 0, 1000), Color.Blue);
            cloud.Add(new Point3d(0, 0, 2000), Color.Yellow);
            doc.Objects.AddPointCloud(cloud, OnLayer(site));
            return doc;
        }
    }
}
