// Plays Rhino's part for the Bridavio plug-in, on the stand-in for Rhino's API (stubs/RhinoCommon):
// loads the built plug-in as Rhino would, opens a small model made in code, then runs each line
// typed on standard input as Rhino's command line does (e.g. "BridavioMarker 1,2,3 Door",
// "-Bridavio", "BridavioSequence"), except "Export <file.gltf|file.glb>", which is Rhino's own Export.
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Bridavio.Example
{
    public static class Program
    {
        public static void Main()
        {
            var exeDir = AppDomain.CurrentDomain.BaseDirectory;
            // Loads the plug-in assembly from the folder the program runs from, so
            // Bridavio.Rhino3d.dll must be built next to the executable; it is loaded before the
            // model is opened.
            RhinoApp.LoadPlugIn(Assembly.LoadFrom(Path.Combine(exeDir, "Bridavio.Rhino3d.dll")));
            var doc = OpenModel();

            string line;
            // Reads one command per line until standard input ends, where ReadLine gives null.
            while ((line = Console.In.ReadLine()) != null)
            {
                // Splitting into at most two parts keeps everything after the first space as one
                // argument, so an export path that contains spaces stays whole.
                var words = line.Trim().Split(new[] { ' ' }, 2);
                // Only "Export" followed by a path is handled here, through the document's own
                // Export. A bare "Export" has one word, so it falls through to RunScript like any
                // other command.
                if (words[0] == "Export" && words.Length == 2)
                {
                    var path = words[1].Trim();
                    Console.WriteLine(doc.Export(path) ? $"Exported {path}" : $"Export of {path} failed");
                }
                else if (words[0].Length > 0)
                {
                    // Blank or all-space lines trim to an empty first word and are skipped. Any
                    // other line is passed untrimmed, with RunScript's echo flag set to true.
                    RhinoApp.RunScript(line, true);
                }
            }
        }

        /// <summary>A small pavilion, as a Rhino user would have modelled it before publishing.</summary>
        private static RhinoDoc OpenModel()
        {
            var doc = RhinoDoc.CreateHeadless("Pavilion.3dm");
            // Set right after creation, so all coordinates below are in meters.
            doc.ModelUnitSystem = UnitSystem.Meters;

            // Each Add returns the new table index. The layers and objects below refer to
            // materials and layers by these indices.
            int concrete = doc.Materials.Add(new Material { Name = "Concrete", DiffuseColor = Color.FromArgb(160, 160, 150), Shine = 20 });
            int glass = doc.Materials.Add(new Material { Name = "Glass", DiffuseColor = Color.LightBlue, Transparency = 0.6, Shine = 230, Reflectivity = 0.3 });

            int site = doc.Layers.Add(new Layer { Name = "Site", Color = Color.ForestGreen });
            int building = doc.Layers.Add(new Layer { Name = "Building", RenderMaterialIndex = concrete });
            // The parent is given by the Building layer's Id, not its index, so that layer must
            // already be added. Furniture is a sublayer of Building.
            int furniture = doc.Layers.Add(new Layer { Name = "Furniture", ParentLayerId = doc.Layers[building].Id, Color = Color.SaddleBrown });

            // Floor slab 8 by 5 by 0.3, turned into a brep. It takes its material from the
            // Building layer.
            doc.Objects.AddBrep(Brep.CreateFromMesh(Box(0, 0, 0, 8, 5, 0.3), true), new ObjectAttributes { LayerIndex = building });
            // Glass volume standing on top of the slab (z 0.3 to 3) and inset 0.5 on each side.
            // MaterialFromObject makes this object's Glass material win over the Concrete material
            // that the Building layer sets.
            doc.Objects.AddMesh(Box(0.5, 0.5, 0.3, 7.5, 4.5, 3), new ObjectAttributes
            {
                LayerIndex = building,
                MaterialSource = ObjectMaterialSource.MaterialFromObject,
                MaterialIndex = glass,
            });
            // The site boundary repeats its first point at the end, so the outline is a closed 12
            // by 9 rectangle around the building.
            doc.Objects.AddCurve(new PolylineCurve(new[] { new Point3d(-2, -2, 0), new Point3d(10, -2, 0), new Point3d(10, 7, 0), new Point3d(-2, 7, 0), new Point3d(-2, -2, 0) }),
                new ObjectAttributes { LayerIndex = site });
            var trees = new PointCloud();
            for (int i = 0; i < 100; i++)
            {
                // A 10 by 10 grid with 0.3 spacing. i % 10 steps x from -1.5 to 1.2, and i / 10
                // steps y from 8 to 10.7. z = 2 + sin(i) stays between 1 and 3, and the green
                // channel 100 + i runs from 100 to 199. For example, i = 23 gives the point (-0.6,
                // 8.6, 2 + sin 23).
                trees.Add(new Point3d(-1.5 + i % 10 * 0.3, 8 + i / 10 * 0.3, 2 + Math.Sin(i)), Color.FromArgb(30, 100 + i, 40));
            }
            doc.Objects.AddPointCloud(trees, new ObjectAttributes { LayerIndex = site });

            var chairParts = new GeometryBase[] { Box(0, 0, 0, 0.5, 0.5, 0.45), Box(0, 0.45, 0.45, 0.5, 0.5, 0.9) };
            var chairAttributes = new[] { new ObjectAttributes { LayerIndex = furniture }, new ObjectAttributes { LayerIndex = furniture } };
            // The definition's base point (0.25, 0.25, 0) is the centre of the chair's 0.5 by 0.5
            // footprint. The two parts are the seat and the back, each with its own attributes.
            int chair = doc.InstanceDefinitions.Add("Chair", "A chair", new Point3d(0.25, 0.25, 0), chairParts, chairAttributes);
            doc.Objects.AddInstanceObject(chair, Transform.Translation(3, 2, 0.3), new ObjectAttributes { LayerIndex = furniture });
            // The product applies the rightmost transform first: the chair turns 90° about the
            // world Z axis, then moves. For example, the definition point (0.5, 0, 0) turns to (0,
            // 0.5, 0) and then moves to (5, 2.5, 0.3).
            doc.Objects.AddInstanceObject(chair, Transform.Translation(5, 2, 0.3) * Transform.Rotation(Math.PI / 2, Vector3d.ZAxis, Point3d.Origin),
                new ObjectAttributes { LayerIndex = furniture });

            var marker = new ObjectAttributes { LayerIndex = site, ColorSource = ObjectColorSource.ColorFromObject, ObjectColor = Color.FromArgb(17, 0, 102) };
            // A user string marks this text dot as a QR code marker. Its colour comes from the
            // object, not from the Site layer.
            marker.SetUserString("IS_QR_CODE", "1");
            doc.Objects.AddTextDot("Entrance", new Point3d(4, -1, 0), marker);

            // The "Empty" named layer state is saved while Furniture is hidden. Furniture is then
            // shown again, so the open model shows the chairs but restoring "Empty" hides them.
            doc.Layers[furniture].IsVisible = false;
            doc.NamedLayerStates.Save("Empty");
            doc.Layers[furniture].IsVisible = true;

            doc.Lights.Sun.Enabled = true;
            doc.Lights.Sun.Azimuth = 135;
            doc.Lights.Sun.Altitude = 40;
            return doc;
        }

        /// <summary>
        /// Builds a closed box from corners (x0, y0, z0) and (x1, y1, z1). Every call here passes
        /// x1 &gt; x0, y1 &gt; y0 and z1 &gt; z0.
        /// </summary>
        private static Mesh Box(double x0, double y0, double z0, double x1, double y1, double z1)
        {
            var mesh = new Mesh();
            for (int i = 0; i < 8; i++)
            {
                // Bit 0 of i picks x, bit 1 picks y and bit 2 picks z. For example, i = 5 (binary
                // 101) gives (x1, y0, z1).
                mesh.Vertices.Add((i & 1) == 0 ? x0 : x1, (i & 2) == 0 ? y0 : y1, (i & 4) == 0 ? z0 : z1);
            }
            // Each quad is wound counterclockwise as seen from outside the box. For example, the
            // bottom face 0, 2, 3, 1 gets normal (0, 0, -1) and side 0, 1, 5, 4 gets (0, -1, 0),
            // so the computed normals face outward.
            mesh.Faces.AddFace(0, 2, 3, 1);
            mesh.Faces.AddFace(4, 5, 7, 6);
            mesh.Faces.AddFace(0, 1, 5, 4);
            mesh.Faces.AddFace(2, 6, 7, 3);
            mesh.Faces.AddFace(0, 4, 6, 2);
            mesh.Faces.AddFace(1, 3, 7, 5);
            mesh.Normals.ComputeNormals();
            return mesh;
        }
    }
}
