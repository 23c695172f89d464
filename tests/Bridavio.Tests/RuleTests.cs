/*
 * Tests drive Rhino documents through the Bridavio export and serve commands and check the glTF
 * JSON, binary buffer, command output and HTTP replies they produce. Most tests build a document
 * with Host.NewDoc, add geometry, export it and read values back from the parsed JSON. Settings
 * changed through Host.UseSettings stay in force for the rest of that test. Positions go from
 * Rhino millimetres with Z up to glTF metres with Y up, so (x, y, z) becomes (x/1000, z/1000,
 * -y/1000).
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Bridavio.Publish.Rhino3d;
using Newtonsoft.Json.Linq;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using Xunit;

namespace Bridavio.Tests
{
    /// <summary>The rules, branches and error paths that the jobs rest on.</summary>
    public class RuleTests
    {
        /// <summary>
        /// xUnit builds a new instance for each fact, so this resets the settings before every test
        /// and undoes any changes an earlier test made.
        /// </summary>
        public RuleTests() => Host.UseSettings();

        [Fact]
        public void SettingsLoadFallsBackToTheDefaults()
        {
            var path = Path.Combine(Host.Folder, "settings-load", "settings.json");

            // The file does not exist yet, so Load must return the defaults and also write them to
            // disk, as the next assertion checks.
            Assert.Equal(9099, BridavioSettings.Load<BridavioSettings>(path).ServePort);
            Assert.True(File.Exists(path));

            File.WriteAllText(path, "{ \"SettingsVersion\": 1, \"ServePort\": 1234 }");
            // The stored version matches the requested version 1, so the stored port 1234 is kept.
            Assert.Equal(1234, BridavioSettings.Load<BridavioSettings>(path, 1).ServePort);
            // Asking for version 2 makes the stored file out of date, so the defaults replace it
            // and the file is rewritten with the new version.
            var replaced = BridavioSettings.Load<BridavioSettings>(path, 2);
            Assert.Equal(9099, replaced.ServePort);
            Assert.Equal(2, replaced.SettingsVersion);
            Assert.Equal(2, (int)JObject.Parse(File.ReadAllText(path))["SettingsVersion"]);

            // Truncated JSON must not throw; Load falls back to the default port.
            File.WriteAllText(path, "{ \"ServePort\": ");
            Assert.Equal(9099, BridavioSettings.Load<BridavioSettings>(path).ServePort);
        }

        [Fact]
        public void NothingExportableCancelsTheExport()
        {
            var doc = Host.NewDoc();
            // Each object is a point, a text dot, hidden, or on a layer hidden after the object
            // was added, so none of them counts as exportable.
            doc.Objects.AddPoint(new Point3d(0, 0, 0));
            doc.Objects.AddTextDot("Dot", new Point3d(0, 0, 0));
            doc.Objects.Hide(doc.Objects.AddMesh(Host.Square(0, 0, 0)), true);
            int off = doc.Layers.Add("Off", Color.Black);
            doc.Objects.AddMesh(Host.Square(0, 0, 0), Host.OnLayer(off));
            doc.Layers[off].IsVisible = false;

            Assert.Null(Host.Export(doc, ".glb", out var output));
            Assert.Contains("Export cancelled because no geometry was found.", output);
            // The same empty case through the command line, with the CurrentView option answered
            // by the script text.
            Assert.Contains("Gltf export cancelled.", Host.Run("Bridavio", "CurrentView\n"));
        }

        [Fact]
        public void CoordinatesBecomeYUpMetres()
        {
            var doc = Host.NewDoc();
            var mesh = new Mesh();
            mesh.Vertices.Add(1000, 2000, 3000);
            mesh.Vertices.Add(2000, 2000, 3000);
            mesh.Vertices.Add(1000, 2000, 4000);
            mesh.Faces.AddFace(0, 1, 2);
            doc.Objects.AddMesh(mesh);

            var gltf = Host.Export(doc, out _);

            var position = gltf["accessors"][(int)gltf["meshes"][0]["primitives"][0]["attributes"]["POSITION"]];
            // Traced: x 1000..2000 mm gives 1..2, z 3000..4000 gives glTF y 3..4, and y 2000 gives
            // glTF z -2.
            Assert.Equal(new[] { 1f, 3f, -2f }, position["min"].Select(v => (float)v));
            Assert.Equal(new[] { 2f, 4f, -2f }, position["max"].Select(v => (float)v));
        }

        [Fact]
        public void MarkersAreVisibleTaggedTextDotsInYUpMetres()
        {
            var doc = Host.NewDoc();
            var marker = new ObjectAttributes();
            // Only text dots carrying this user string are markers; the hidden tagged dot and the
            // untagged "Note" dot are left out, so Single must find just "Door".
            marker.SetUserString(QRCommand.USER_STRING_KEY, "1");
            doc.Objects.AddTextDot("Door", new Point3d(1000, 2000, 3000), marker);
            doc.Objects.Hide(doc.Objects.AddTextDot("Hidden", new Point3d(0, 0, 0), marker), true);
            doc.Objects.AddTextDot("Note", new Point3d(0, 0, 0));

            var code = QRCommand.GetQRCodes(doc).Single();

            Assert.Equal("Door", code.Label);
            Assert.Equal(new Point3d(1, 3, -2), code.Point);
        }

        /// <summary>
        /// Walls holds three squares, two taking the layer's red render material and one using blue
        /// from the object; Site holds a square and three lines, two of them in the layer colour
        /// and one in a red object colour.
        /// </summary>
        private static RhinoDoc MergeModel()
        {
            var doc = Host.NewDoc();
            int blue = doc.Materials.Add(new Material { Name = "Blue", DiffuseColor = Color.Blue });
            int walls = doc.Layers.Add(new Layer { Name = "Walls", RenderMaterialIndex = doc.Materials.Add(new Material { Name = "Red", DiffuseColor = Color.Red }) });
            int site = doc.Layers.Add("Site", Color.Green);
            doc.Objects.AddMesh(Host.Square(0, 0, 0), Host.OnLayer(walls));
            doc.Objects.AddMesh(Host.Square(2000, 0, 0), Host.OnLayer(walls));
            doc.Objects.AddMesh(Host.Square(4000, 0, 0), new ObjectAttributes { LayerIndex = walls, MaterialSource = ObjectMaterialSource.MaterialFromObject, MaterialIndex = blue });
            doc.Objects.AddMesh(Host.Square(0, 0, 0), Host.OnLayer(site));
            doc.Objects.AddCurve(Host.Line(0, 0, 1000, 0), Host.OnLayer(site));
            doc.Objects.AddCurve(Host.Line(0, 0, 0, 1000), Host.OnLayer(site));
            doc.Objects.AddCurve(Host.Line(0, 0, 1000, 1000), new ObjectAttributes { LayerIndex = site, ColorSource = ObjectColorSource.ColorFromObject, ObjectColor = Color.Red });
            return doc;
        }

        [Fact]
        public void ReduceDrawCallsJoinsOnlyWhatComparesEqual()
        {
            var merged = Host.Export(MergeModel(), out _);
            // glTF mode 4 is triangles and 1 is lines: the two red squares share a primitive and
            // the blue one stays apart. On Site, the two layer-coloured lines join and the red
            // line stays separate.
            Assert.Equal(new[] { 4, 4 }, Host.ModesUnder(merged, Host.Nodes(merged, "Walls").Single()));
            Assert.Equal(new[] { 4, 1, 1 }, Host.ModesUnder(merged, Host.Nodes(merged, "Site").Single()));
            // The first mesh's POSITION accessor is expected to hold 8 vertices, the two merged
            // squares.
            Assert.Equal(8, (int)merged["accessors"][(int)merged["meshes"][0]["primitives"][0]["attributes"]["POSITION"]]["count"]);

            Host.UseSettings(s => s.ReduceDrawCalls = false);
            var separate = Host.Export(MergeModel(), out _);
            // With merging off, each of the seven objects gets its own mesh.
            Assert.Equal(7, separate["meshes"].Count());
        }

        private static RhinoDoc BlockModel()
        {
            var doc = Host.NewDoc();
            int layer = doc.Layers.Add("Blocks", Color.Black);
            int block = doc.InstanceDefinitions.Add("Tile", "", Point3d.Origin, new[] { Host.Square(0, 0, 0) }, new[] { Host.OnLayer(layer) });
            doc.Objects.AddInstanceObject(block, Transform.Translation(1000, 0, 0), Host.OnLayer(layer));
            // Scale is applied first, then a 90° turn about Z, then the shift, so the placement
            // still splits cleanly into a translation, a rotation and a scale.
            doc.Objects.AddInstanceObject(block, Transform.Translation(0, 2000, 0) * Transform.Rotation(Math.PI / 2, Vector3d.ZAxis, Point3d.Origin)
                * Transform.Scale(Plane.WorldXY, 1, 2, 1), Host.OnLayer(layer));
            // A mirror has a negative determinant, so it cannot become a node transform.
            doc.Objects.AddInstanceObject(block, Transform.Mirror(Plane.WorldYZ), Host.OnLayer(layer));
            return doc;
        }

        [Fact]
        public void BlocksAreWrittenOnceAndPlacedByNodes()
        {
            var path = Host.Export(BlockModel(), ".gltf", out var output);

            Assert.Contains("Meshed a block instance because the transform was skewed or mirrored.", output);
            var gltf = Host.Read(path, out var buffer);
            // One mesh is shared by the two placed tiles; the second mesh is the mirrored tile,
            // meshed in world space.
            Assert.Equal(2, gltf["meshes"].Count());
            var placed = gltf["nodes"].Where(n => (int?)n["mesh"] == 0).ToArray();
            Assert.Equal(new[] { 1f, 0f, 0f }, placed[0]["translation"].Select(v => (float)v));
            // A pure translation writes no rotation.
            Assert.Null(placed[0]["rotation"]);
            Assert.Equal(new[] { 0f, 0f, -2f }, placed[1]["translation"].Select(v => (float)v));
            // A 90° turn about Rhino Z is a turn about glTF Y, quaternion (0, sin 45°, 0, cos
            // 45°).
            Assert.Equal(new[] { 0, 0.7071, 0, 0.7071 }, placed[1]["rotation"].Select(v => Math.Round((double)v, 4)));
            // Rhino's y scale of 2 lands on glTF z.
            Assert.Equal(new[] { 1f, 1f, 2f }, placed[1]["scale"].Select(v => (float)v));
            Assert.Null(gltf["nodes"].Single(n => (int?)n["mesh"] == 1)["translation"]);

            // The mirrored block's normals agree with its faces' winding.
            var mirrored = gltf["meshes"][1]["primitives"][0];
            var positions = Host.Values(gltf, buffer, (int)mirrored["attributes"]["POSITION"]);
            var corners = Host.Values(gltf, buffer, (int)mirrored["indices"]).Take(3).Select(i => new Vector3d(positions[3 * (int)i], positions[3 * (int)i + 1], positions[3 * (int)i + 2])).ToArray();
            var normal = Host.Values(gltf, buffer, (int)mirrored["attributes"]["NORMAL"]);
            // In RhinoCommon, Vector3d * Vector3d is the dot product. A positive value means the
            // first triangle's winding normal points the same way as the first stored normal.
            Assert.True(Vector3d.CrossProduct(corners[1] - corners[0], corners[2] - corners[0]) * new Vector3d(normal[0], normal[1], normal[2]) > 0);

            // A block of nothing exportable (or of such a block) is left out; a skewed nested placement is meshed.
            var doc = Host.NewDoc();
            // Dots holds only a text dot and a point; Empty only references Dots, so neither
            // instance yields geometry.
            int dots = doc.InstanceDefinitions.Add("Dots", "", Point3d.Origin, new GeometryBase[] { new TextDot("A", Point3d.Origin), new Rhino.Geometry.Point(Point3d.Origin) }, null);
            int empty = doc.InstanceDefinitions.Add("Empty", "", Point3d.Origin, new[] { new InstanceReferenceGeometry(doc.InstanceDefinitions[dots].Id, Transform.Identity) }, null);
            int inner = doc.InstanceDefinitions.Add("Inner", "", Point3d.Origin, new[] { Host.Square(0, 0, 0) }, null);
            int outer = doc.InstanceDefinitions.Add("Outer", "", Point3d.Origin, new GeometryBase[]
                { new InstanceReferenceGeometry(doc.InstanceDefinitions[inner].Id, Transform.Rotation(Math.PI / 4, Vector3d.ZAxis, Point3d.Origin)), Host.Square(2000, 0, 0) }, null);
            doc.Objects.AddInstanceObject(dots, Transform.Identity);
            doc.Objects.AddInstanceObject(empty, Transform.Identity);
            // Inside Outer, Inner is turned 45°; the outer y scale of 2 then skews it, so it must
            // be meshed.
            doc.Objects.AddInstanceObject(outer, Transform.Scale(Plane.WorldXY, 1, 2, 1));
            doc.Objects.AddMesh(Host.Square(0, 0, 5000));
            var nested = Host.Export(doc, out _);
            var bounds = nested["accessors"][(int)nested["meshes"].Single()["primitives"][0]["attributes"]["POSITION"]];
            // The 45° turn puts a corner at x = -707 mm and another at y = 1414 mm; the y scale
            // doubles that to 2828, giving -2.8284 on glTF z. The loose square at z = 5000 gives
            // glTF y 5.
            Assert.Equal(new[] { -0.7071, 0, -2.8284 }, bounds["min"].Select(v => Math.Round((double)v, 4)));
            Assert.Equal(new[] { 3.0, 5, 0 }, bounds["max"].Select(v => Math.Round((double)v, 4)));

            // When instances are exploded, all three tiles are written as world geometry in one
            // merged mesh, 12 positions, and no node carries a translation.
            Host.UseSettings(s => s.ExplodeBlockInstances = true);
            var exploded = Host.Export(BlockModel(), out _);
            Assert.Single(exploded["meshes"]);
            Assert.All(exploded["nodes"], n => Assert.Null(n["translation"]));
            Assert.Equal(12, (int)exploded["accessors"][(int)exploded["meshes"][0]["primitives"][0]["attributes"]["POSITION"]]["count"]);
        }

        /// <summary>
        /// Writes a solid-colour bitmap to the test folder and returns its path. The ARGB format
        /// keeps the colour's alpha when the image is saved as PNG, while JPEG drops it.
        /// </summary>
        private static string Image(string name, int width, int height, Color color, ImageFormat format)
        {
            var path = Path.Combine(Host.Folder, name);
            using (var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(color);
                }
                bitmap.Save(path, format);
            }
            return path;
        }

        [Fact]
        public void MaterialsAndTexturesBecomeGltfMaterials()
        {
            // With a limit of 128, the 300 by 200 leaves image is expected to come back at 128 by
            // 64.
            Host.UseSettings(s => s.MaxImageDimension = 128);
            var doc = Host.NewDoc();
            // Transparency 0.5 becomes base colour alpha 0.5 with BLEND mode, and Shine 255 gives
            // roughness 0. Leaves keeps the default shine and gets roughness 1.
            var glass = new Material { Name = "Glass", DiffuseColor = Color.FromArgb(255, 0, 0), Transparency = 0.5, Shine = 255 };
            var leaves = new Material { Name = "Leaves" };
            leaves.SetBitmapTexture(Image("leaves.png", 300, 200, Color.FromArgb(128, 0, 255, 0), ImageFormat.Png));
            var brick = new Material { Name = "Brick" };
            brick.SetBitmapTexture(Image("brick.jpg", 100, 60, Color.Brown, ImageFormat.Jpeg));
            var missing = new Material { Name = "Missing" };
            // The texture file is never written, so the export must carry no texture for this
            // material.
            missing.SetBitmapTexture(Path.Combine(Host.Folder, "missing.png"));
            foreach (var material in new[] { glass, leaves, brick, missing })
            {
                doc.Objects.AddMesh(Host.Square(0, 0, 0), new ObjectAttributes { MaterialSource = ObjectMaterialSource.MaterialFromObject, MaterialIndex = doc.Materials.Add(material) });
            }
            // Materials were added in the order glass, leaves, brick, missing, so index 2 is
            // Brick; a repeat of 2 should appear as a KHR_texture_transform scale.
            doc.Materials[2].RenderMaterial.GetTextureFromUsage(RenderMaterial.StandardChildSlots.Bitmap).SetRepeat(new Vector3d(2, 2, 1));
            // A coloured curve gets an unlit material: 51/255 gives 0.2, and alpha is 1.
            doc.Objects.AddCurve(Host.Line(0, 0, 1000, 0), new ObjectAttributes { ColorSource = ObjectColorSource.ColorFromObject, ObjectColor = Color.FromArgb(0, 51, 255) });

            var gltf = Host.Export(doc, out var buffer);

            // Materials are read in mesh order, one per mesh, since differing materials do not
            // merge.
            var materials = gltf["meshes"].Select(m => gltf["materials"][(int)m["primitives"][0]["material"]]).ToArray();
            Assert.Equal(new[] { "Glass", "Leaves", "Brick", "Missing", null }, materials.Select(m => (string)m["name"]));
            Assert.Equal(new[] { 1f, 0f, 0f, 0.5f }, materials[0]["pbrMetallicRoughness"]["baseColorFactor"].Select(v => (float)v));
            Assert.Equal(new[] { 0f, 1f }, materials.Take(2).Select(m => (float)m["pbrMetallicRoughness"]["roughnessFactor"]));
            // Leaves blends because of the PNG's half-transparent pixels; the opaque JPEG gets no
            // alpha mode.
            Assert.Equal(new[] { "BLEND", "BLEND", null, null, null }, materials.Select(m => (string)m["alphaMode"]));
            Assert.Equal(new[] { "image/png", "image/jpeg" }, gltf["images"].Select(i => (string)i["mimeType"]));
            var view = gltf["bufferViews"][(int)gltf["images"][0]["bufferView"]];
            // Image bytes sit inside the binary buffer; glTF treats a missing byteOffset as 0.
            using (var image = new Bitmap(new MemoryStream(buffer, (int?)view["byteOffset"] ?? 0, (int)view["byteLength"])))
            {
                Assert.Equal(new Size(128, 64), image.Size);
            }
            Assert.Equal(new[] { 2f, 2f }, materials[2]["pbrMetallicRoughness"]["baseColorTexture"]["extensions"]["KHR_texture_transform"]["scale"].Select(v => (float)v));
            Assert.Null(materials[3]["pbrMetallicRoughness"]["baseColorTexture"]);
            Assert.NotNull(materials[4]["extensions"]["KHR_materials_unlit"]);
            Assert.Equal(new[] { 0f, 0.2f, 1f, 1f }, materials[4]["pbrMetallicRoughness"]["baseColorFactor"].Select(v => (float)v));
            Assert.Contains("KHR_materials_unlit", gltf["extensionsUsed"].Select(e => (string)e));
        }

        [Fact]
        public async Task TheLocalServerAnswersOptionsServesOnceAndTimesOut()
        {
            Host.UseSettings(s => s.ServePort = 9103);
            Host.Model();
            Host.Run("Bridavio", "CurrentView\n");
            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
            {
                // A CORS preflight must succeed and allow any origin.
                var options = await client.SendAsync(new HttpRequestMessage(HttpMethod.Options, "http://localhost:9103/"));
                Assert.True(options.IsSuccessStatusCode);
                Assert.Equal("*", options.Headers.GetValues("Access-Control-Allow-Origin").Single());
                Assert.True((await client.GetAsync("http://localhost:9103/")).IsSuccessStatusCode);
                // The server answers one GET and then stops, so after this wait a second request
                // must fail.
                await Task.Delay(1500);
                await Assert.ThrowsAnyAsync<Exception>(() => client.GetAsync("http://localhost:9103/"));
            }

            // The timeout is in milliseconds, as the "0.3s" message shows. No client connects
            // here, so the wait inside Capture leaves time for the timeout message to be printed.
            Host.UseSettings(s => { s.ServePort = 9104; s.ServeTimeout = 300; });
            var output = Host.Capture(() =>
            {
                RhinoApp.RunScript("Bridavio CurrentView", false);
                Thread.Sleep(1500);
            });
            Assert.Contains("Timed out after 0.3s while waiting for a connection.", output);
        }
    }
}
