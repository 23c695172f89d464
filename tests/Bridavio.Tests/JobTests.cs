using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Bridavio.Publish.Rhino3d;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Xunit;

namespace Bridavio.Tests
{
    /// <summary>One test a job: the plug-in loaded, its commands run from typed input, Export called as Rhino calls it.</summary>
    public class JobTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test starts from default settings;
        /// tests that need other values call UseSettings again.
        /// </summary>
        public JobTests() => Host.UseSettings();

        /// <summary>
        /// The Bridavio command writes its export here, and tests read it back after the command
        /// returns.
        /// </summary>
        private static string TempFile(string extension) => Path.Combine(BridavioSettings.WorkingDirectory, "temp" + extension);

        [Fact]
        public void LoadingPrintsTheVersionAndRegistersTheCommands()
        {
            // Host's static constructor captures the load output once, so this only passes if
            // loading prints nothing but the name and the assembly version.
            Assert.Equal($"ElmeRio {typeof(ElmeRio).Assembly.GetName().Version}", Host.LoadOutput.Trim());
            Assert.Equal(new[] { "Bridavio", "BridavioMarker", "BridavioQR", "BridavioSequence", "BridavioSettings" }, Command.GetCommandNames(true, true));
        }

        [Fact]
        public void ExportGltfWritesLayersMeshesCurvesAndPointClouds()
        {
            var gltf = Host.Export(Host.Model(), out _);

            // Only top-level layers are scene roots; Doors appears as a child node of Walls
            // instead.
            Assert.Equal(new[] { "Walls", "Site" }, gltf["scenes"][0]["nodes"].Select(i => (string)gltf["nodes"][(int)i]["name"]));
            var walls = Host.Nodes(gltf, "Walls").Single();
            Assert.Equal("Doors", (string)gltf["nodes"][(int)walls["children"][0]]["name"]);
            // glTF primitive modes: 4 is triangles, 1 lines, 0 points. Walls holds its own square
            // and Doors' square; Site holds the curve and then the point cloud, in the order they
            // were added.
            Assert.Equal(new[] { 4, 4 }, Host.ModesUnder(gltf, walls));
            Assert.Equal(new[] { 1, 0 }, Host.ModesUnder(gltf, Host.Nodes(gltf, "Site").Single()));
        }

        [Fact]
        public void ExportGlbWritesABinaryGltf()
        {
            var path = Host.Export(Host.Model(), ".glb", out var output);

            Assert.True(path != null, output);
            var gltf = Host.Read(path, out var buffer);
            // Four meshes: two squares, one curve and one point cloud.
            Assert.Equal(4, gltf["meshes"].Count());
            // A .glb keeps its buffer in the binary chunk, so the buffer has no uri, and the chunk
            // may be padded past byteLength.
            Assert.Null(gltf["buffers"][0]["uri"]);
            Assert.True(buffer.Length >= (int)gltf["buffers"][0]["byteLength"]);
        }

        [Fact]
        public void ExportSelectedWritesOnlyTheSelectedObjects()
        {
            var doc = Host.Model();
            // Selects the Site curve, leaving both squares and the point cloud unselected.
            doc.Objects.Select(doc.Objects.First(o => o.Attributes.LayerIndex == doc.Layers.FindName("Site").Index && o is CurveObject).Id);

            var gltf = Host.Read(Host.Export(doc, ".gltf", out _, selected: true), out _);

            // Named nodes are the layers; Walls and Doors drop out because none of their objects
            // is selected.
            Assert.Equal(new[] { "Site" }, gltf["nodes"].Select(n => (string)n["name"]).Where(n => n != null));
            Assert.Equal(new[] { 1 }, gltf["meshes"].Select(m => (int)m["primitives"][0]["mode"]));
        }

        [Fact]
        public async Task BridavioServesTheModelOnceAndLaunchesTheViewer()
        {
            // A port of its own so this server cannot collide with the one in the layer-states
            // test.
            Host.UseSettings(s => s.ServePort = 9101);
            var doc = Host.Model();
            doc.Lights.Sun.Enabled = true;
            doc.Lights.Sun.Azimuth = 120;
            doc.Lights.Sun.Altitude = 30;
            var marker = new ObjectAttributes();
            // The user string marks the text dot as a marker that is passed to the viewer.
            marker.SetUserString(QRCommand.USER_STRING_KEY, "1");
            doc.Objects.AddTextDot("Door", new Point3d(1000, 2000, 3000), marker);

            // The typed line names the command; the input line answers its first prompt.
            var output = Host.Run("Bridavio", "CurrentView\n");

            var bytes = File.ReadAllBytes(TempFile(".glb"));
            // Size uses 1000 × 1000 bytes per MB with up to three decimals: 2,345,678 bytes prints
            // 2.346 MB.
            Assert.Contains($"Exported file is {bytes.Length / 1000.0 / 1000.0:#.###} MB", output);
            using (var client = new HttpClient())
            {
                var response = await client.GetAsync("http://localhost:9101/");
                Assert.Equal(bytes, await response.Content.ReadAsByteArrayAsync());
                Assert.Equal("model/gltf-binary", response.Content.Headers.ContentType.MediaType);
                Assert.Equal("*", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
            }
            Assert.Contains("Launching http://app.viewer.example/preview?file=http%3A%2F%2Flocalhost%3A9101%2F&source=rhino"
                + "&rhino_version=7&rhino_service_release=0&plugin_version=1.0.0.0&os=osx&name=Test"
                + "&sun_azimuth=30.000&sun_altitude=30.000&qrcodes=Door%3D1.000%2C3.000%2C-2.000\n", output);
        }

        [Fact]
        public void BridavioWithLayerStatesWritesOneScenePerState()
        {
            Host.UseSettings(s => { s.ServePort = 9102; s.ServeTimeout = 500; });
            var doc = Host.Model();
            // With no named layer states in the document, the command cancels before exporting.
            Assert.Contains("Export cancelled as no layer states were present in the document.", Host.Run("Bridavio", "LayerStates\n"));

            // Each saved state hides one layer, and visibility is restored after each save so the
            // states differ only in that layer.
            doc.Layers.FindName("Site").IsVisible = false;
            doc.NamedLayerStates.Save("B Walls");
            doc.Layers.FindName("Site").IsVisible = true;
            doc.Layers.FindName("Walls").IsVisible = false;
            doc.NamedLayerStates.Save("A Site");
            doc.Layers.FindName("Walls").IsVisible = true;

            Host.Run("Bridavio LayerStates");

            var gltf = Host.Read(TempFile(".glb"), out _);
            var scenes = gltf["scenes"].ToDictionary(s => (string)s["name"], s => s["nodes"].Select(i => (string)gltf["nodes"][(int)i]["name"]).ToArray());
            // Scenes come out ordered by state name, so A Site comes first although it was saved
            // second.
            Assert.Equal(new[] { "A Site", "B Walls" }, scenes.Keys);
            Assert.Equal(new[] { "Site" }, scenes["A Site"]);
            Assert.Equal(new[] { "Walls" }, scenes["B Walls"]);
            // The export must leave layer visibility as it was before the command ran.
            Assert.True(doc.Layers.FindName("Walls").IsVisible && doc.Layers.FindName("Site").IsVisible);
        }

        /// <summary>
        /// Checks a marker: at the point, flagged with IS_QR_CODE, coloured from the object with
        /// the fixed colour (17, 0, 102), on the current layer, and left selected.
        /// </summary>
        private static void AssertMarker(RhinoDoc doc, TextDotObject dot, Point3d point)
        {
            var geometry = (TextDot)dot.Geometry;
            Assert.Equal(point, geometry.Point);
            Assert.Equal("1", dot.Attributes.GetUserString("IS_QR_CODE"));
            Assert.Equal(Color.FromArgb(17, 0, 102).ToArgb(), dot.Attributes.ObjectColor.ToArgb());
            Assert.Equal(ObjectColorSource.ColorFromObject, dot.Attributes.ColorSource);
            Assert.Equal(doc.Layers.CurrentLayerIndex, dot.Attributes.LayerIndex);
            Assert.Equal(1, dot.IsSelected(false));
        }

        [Fact]
        public void BridavioMarkerPlacesMarkersAtSelectedOrTypedPoints()
        {
            var doc = Host.NewDoc();
            doc.Layers.SetCurrentLayerIndex(doc.Layers.Add("Markers", Color.Black), true);
            var points = new[] { new Point3d(1, 2, 3), new Point3d(4, 5, 6) };
            // With points selected and no typed input, the command places one marker on each
            // selected point, in order.
            doc.Objects.Select(points.Select(p => doc.Objects.AddPoint(p)).ToList());

            Host.Run("BridavioMarker");
            var dots = doc.Objects.OfType<TextDotObject>().ToList();
            Assert.Equal(2, dots.Count);
            for (int i = 0; i < 2; i++)
            {
                AssertMarker(doc, dots[i], points[i]);
            }

            // A typed point and name place a single marker; the earlier markers lose their
            // selection.
            Host.Run("BridavioMarker 7,8,9 Door");
            var door = doc.Objects.OfType<TextDotObject>().Last();
            Assert.Equal("Door", ((TextDot)door.Geometry).Text);
            AssertMarker(doc, door, new Point3d(7, 8, 9));
            Assert.Equal(0, dots[0].IsSelected(false));

            // An empty line at the name prompt gives a generated name, which the test only checks
            // to be four characters long.
            Host.Run("BridavioMarker 1,1,1", "\n");
            Assert.Equal(4, ((TextDot)doc.Objects.OfType<TextDotObject>().Last().Geometry).Text.Length);
        }

        [Fact]
        public void BridavioQRIsDeprecatedAndPlacesAMarker()
        {
            var doc = Host.NewDoc();

            var output = Host.Run("BridavioQR 1,2,3 Gate");

            Assert.Contains("BridavioQR is deprecated and will be removed in a later version. Please use BridavioMarker instead.", output);
            var dot = doc.Objects.OfType<TextDotObject>().Single();
            Assert.Equal("Gate", ((TextDot)dot.Geometry).Text);
            AssertMarker(doc, dot, new Point3d(1, 2, 3));
        }

        [Fact]
        public void BridavioSettingsWritesTheDefaultsWhenMissing()
        {
            // Removes settings.json so the command must write the defaults.
            File.Delete(Host.SettingsFile);

            Host.Run("BridavioSettings");

            var settings = JObject.Parse(File.ReadAllText(Host.SettingsFile));
            Assert.Equal(9099, (int)settings["ServePort"]);
            Assert.Equal("http://app.viewer.example/preview", (string)settings["ServeAddress"]);
            Assert.True((bool)settings["Binary"]);
        }

        [Fact]
        public void BridavioSequenceSavesOneLayerStatePerChildOrLeaf()
        {
            var doc = Host.NewDoc();
            var root = doc.Layers[doc.Layers.Add("Root", Color.Black)];
            int a = doc.Layers.Add(new Layer { Name = "A", ParentLayerId = root.Id });
            var b = doc.Layers[doc.Layers.Add(new Layer { Name = "B", ParentLayerId = root.Id })];
            int b1 = doc.Layers.Add(new Layer { Name = "B1", ParentLayerId = b.Id });
            int b2 = doc.Layers.Add(new Layer { Name = "B2", ParentLayerId = b.Id });
            // B is hidden now and persistently, and the Old state is saved, before the sequence is
            // built.
            b.IsVisible = false;
            b.SetPersistentVisibility(false);
            doc.NamedLayerStates.Save("Old");

            Host.Run("BridavioSequence Root", "\n");
            // Each state is named by its number and layer path; afterwards the list holds only
            // these three.
            Assert.Equal(new[] { "1 | A", "2 | B | B1", "3 | B | B2" }, doc.NamedLayerStates.Names);
            doc.NamedLayerStates.Restore("2 | B | B1", RestoreLayerProperties.Visible);
            // Restoring the second state shows B1 with its parent B visible, while sibling A and
            // B's other child B2 are hidden.
            Assert.Equal(new[] { false, true, true, false }, new[] { a, b.Index, b1, b2 }.Select(i => doc.Layers[i].IsVisible));

            Host.Run("BridavioSequence Root Recurse Clear", "\n");
            // Recurse adds a state for B itself alongside its leaves, giving four in all.
            Assert.Equal(new[] { "1 | A", "2 | B", "2 | B | B1", "3 | B | B2" }, doc.NamedLayerStates.Names.OrderBy(n => n));

            root.IsVisible = false;
            // A hidden root is refused, and the count shows no state was added or removed.
            Assert.Contains("Root layer is not enabled", Host.Run("BridavioSequence Root", "\n"));
            Assert.Equal(4, doc.NamedLayerStates.Count);
            doc.Layers[a].IsVisible = true;
            // A has no children, so there is nothing to sequence and the states stay unchanged.
            Assert.Contains("No valid children found.", Host.Run("BridavioSequence A", "\n"));
            Assert.Equal(4, doc.NamedLayerStates.Count);
        }
    }
}
