// Stand-in for Rhino's API (RhinoCommon), written for this project:
// polygon meshes (vertices, faces, normals, vertex colours, texture coordinates).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Geometry.Collections;
using Rhino.Render;

namespace Rhino.Geometry
{
    /// <summary>
    /// Keeps a polygon mesh as a vertex list plus faces of four indices (D equal to C for a
    /// triangle), with optional per-vertex normals, colours and texture coordinates that stay
    /// matched to the vertices by count; Append, CullUnused and Transform keep those lists in step,
    /// and DuplicateMesh copies by appending to an empty mesh.
    /// </summary>
    public class Mesh : GeometryBase
    {
        public Mesh()
        {
            Vertices = new MeshVertexList(this);
            Faces = new MeshFaceList(this);
            Normals = new MeshVertexNormalList(this);
            VertexColors = new MeshVertexColorList();
            TextureCoordinates = new MeshTextureCoordinateList();
        }

        public MeshVertexList Vertices { get; }
        public MeshFaceList Faces { get; }
        public MeshVertexNormalList Normals { get; }
        public MeshVertexColorList VertexColors { get; }
        public MeshTextureCoordinateList TextureCoordinates { get; }

        /// <summary>
        /// True when there are vertices and faces, every face uses distinct vertices that exist,
        /// and normals, colours and texture coordinates are each absent or one per vertex.
        /// </summary>
        public bool IsValid
        {
            get
            {
                var count = Vertices.Count;
                return count > 0 && Faces.Count > 0
                    && Faces.All(face => face.IsValid(count))
                    && (Normals.Count == 0 || Normals.Count == count)
                    && (VertexColors.Count == 0 || VertexColors.Count == count)
                    && (TextureCoordinates.Count == 0 || TextureCoordinates.Count == count);
            }
        }

        /// <summary>
        /// Adds the other mesh's vertices and faces. Normals, colours and texture coordinates are kept
        /// when both meshes have one per vertex, otherwise they are dropped.
        /// </summary>
        public void Append(Mesh other)
        {
            var offset = Vertices.Count;
            bool keepNormals = Normals.Count == offset && other.Normals.Count == other.Vertices.Count;
            bool keepColors = VertexColors.Count == offset && other.VertexColors.Count == other.Vertices.Count;
            bool keepUVs = TextureCoordinates.Count == offset && other.TextureCoordinates.Count == other.Vertices.Count;

            Vertices.Items.AddRange(other.Vertices.Items);
            foreach (var face in other.Faces)
            {
                Faces.AddFace(face.A + offset, face.B + offset, face.C + offset, face.D + offset);
            }
            if (keepNormals)
                Normals.Items.AddRange(other.Normals.Items);
            else
                Normals.Clear();
            if (keepColors)
                VertexColors.Items.AddRange(other.VertexColors.Items);
            else
                VertexColors.Clear();
            if (keepUVs)
                TextureCoordinates.Items.AddRange(other.TextureCoordinates.Items);
            else
                TextureCoordinates.Clear();
        }

        public Mesh DuplicateMesh()
        {
            var copy = new Mesh();
            copy.Append(this);
            return copy;
        }

        public override GeometryBase Duplicate() => DuplicateMesh();

        /// <summary>Moves the vertices; normals are moved by the inverse transpose and unitized.</summary>
        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < Vertices.Count; i++)
            {
                Point3d p = Vertices[i];
                p.Transform(xform);
                Vertices[i] = new Point3f((float)p.X, (float)p.Y, (float)p.Z);
            }

            // Cofactor matrix of the linear part = det * inverse transpose.
            var m = new double[3, 3];
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    m[i, j] = xform[i, j];
                }
            }
            var c = new double[3, 3];
            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    int i1 = (i + 1) % 3, i2 = (i + 2) % 3, j1 = (j + 1) % 3, j2 = (j + 2) % 3;
                    c[i, j] = m[i1, j1] * m[i2, j2] - m[i1, j2] * m[i2, j1];
                }
            }
            // Used as it is, with det's sign: after a mirror the normals flip, as the faces keep their vertex order.
            for (int i = 0; i < Normals.Count; i++)
            {
                var n = Normals[i];
                var v = new Vector3d(
                    c[0, 0] * n.X + c[0, 1] * n.Y + c[0, 2] * n.Z,
                    c[1, 0] * n.X + c[1, 1] * n.Y + c[1, 2] * n.Z,
                    c[2, 0] * n.X + c[2, 1] * n.Y + c[2, 2] * n.Z);
                v.Unitize();
                Normals[i] = new Vector3f((float)v.X, (float)v.Y, (float)v.Z);
            }
            return true;
        }

        internal override Mesh[] RenderMeshes() => new[] { DuplicateMesh() };

        /// <summary>The render meshes the brep was made with (the stand-in has no meshing kernel).</summary>
        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters) => brep.RenderMeshes();
    }

    public struct MeshFace
    {
        public MeshFace(int a, int b, int c) : this(a, b, c, c)
        {
        }

        public MeshFace(int a, int b, int c, int d)
        {
            A = a;
            B = b;
            C = c;
            D = d;
        }

        public int A { get; }
        public int B { get; }
        public int C { get; }
        /// <summary>The fourth corner; equal to C for a triangle.</summary>
        public int D { get; }

        public bool IsTriangle => C == D;
        public bool IsQuad => C != D;

        internal int[] Corners => IsQuad ? new[] { A, B, C, D } : new[] { A, B, C };

        /// <summary>
        /// Internal in this stub, whereas RhinoCommon's MeshFace.IsValid(int vertexCount) is
        /// public.
        /// </summary>
        internal bool IsValid(int vertexCount)
        {
            var corners = Corners;
            return corners.All(i => i >= 0 && i < vertexCount) && corners.Distinct().Count() == corners.Length;
        }
    }

    public class MeshingParameters
    {
        public static MeshingParameters Smooth => new MeshingParameters { GridMinCount = 16 };
        public static MeshingParameters Coarse => new MeshingParameters { SimplePlanes = true };

        public bool SimplePlanes { get; set; }
        public int GridMinCount { get; set; }
    }

    public enum MeshType
    {
        Preview = 2,
    }
}

namespace Rhino.Geometry.Collections
{
    public class MeshVertexList
    {
        private readonly Mesh mesh;
        internal readonly List<Point3f> Items = new List<Point3f>();

        internal MeshVertexList(Mesh mesh)
        {
            this.mesh = mesh;
        }

        public int Count => Items.Count;

        public Point3f this[int index]
        {
            get => Items[index];
            set => Items[index] = value;
        }

        public int Add(float x, float y, float z)
        {
            Items.Add(new Point3f(x, y, z));
            return Items.Count - 1;
        }

        public int Add(double x, double y, double z) => Add((float)x, (float)y, (float)z);

        /// <summary>x, y, z of every vertex.</summary>
        public float[] ToFloatArray() => Items.SelectMany(p => new[] { p.X, p.Y, p.Z }).ToArray();

        /// <summary>Removes the vertices no face uses (with their normals, colours and texture coordinates).</summary>
        public int CullUnused()
        {
            var used = new bool[Count];
            foreach (var face in mesh.Faces)
            {
                foreach (var i in face.Corners)
                {
                    if (i >= 0 && i < Count)
                        used[i] = true;
                }
            }
            var newIndex = new int[Count];
            int kept = 0;
            for (int i = 0; i < Count; i++)
            {
                newIndex[i] = used[i] ? kept++ : -1;
            }
            int removed = Count - kept;
            if (removed == 0)
            {
                return 0;
            }

            for (int f = 0; f < mesh.Faces.Count; f++)
            {
                var face = mesh.Faces[f];
                mesh.Faces[f] = new MeshFace(newIndex[face.A], newIndex[face.B], newIndex[face.C], newIndex[face.D]);
            }
            Keep(Items, used);
            if (mesh.Normals.Count == used.Length)
                Keep(mesh.Normals.Items, used);
            if (mesh.VertexColors.Count == used.Length)
                Keep(mesh.VertexColors.Items, used);
            if (mesh.TextureCoordinates.Count == used.Length)
                Keep(mesh.TextureCoordinates.Items, used);
            return removed;
        }

        private static void Keep<T>(List<T> list, bool[] used)
        {
            var kept = list.Where((item, i) => used[i]).ToList();
            list.Clear();
            list.AddRange(kept);
        }
    }

    public class MeshFaceList : IEnumerable<MeshFace>
    {
        private readonly Mesh mesh;
        private readonly List<MeshFace> items = new List<MeshFace>();

        internal MeshFaceList(Mesh mesh)
        {
            this.mesh = mesh;
        }

        public int Count => items.Count;
        public int TriangleCount => items.Count(f => f.IsTriangle);
        public int QuadCount => items.Count(f => f.IsQuad);

        public MeshFace this[int index]
        {
            get => items[index];
            set => items[index] = value;
        }

        public int AddFace(MeshFace face)
        {
            items.Add(face);
            return items.Count - 1;
        }

        public int AddFace(int vertex1, int vertex2, int vertex3) => AddFace(new MeshFace(vertex1, vertex2, vertex3));

        public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4) => AddFace(new MeshFace(vertex1, vertex2, vertex3, vertex4));

        /// <summary>Splits every quad ABCD into the triangles ABC and ACD.</summary>
        public bool ConvertQuadsToTriangles()
        {
            if (QuadCount == 0)
            {
                return false;
            }
            var triangles = new List<MeshFace>();
            foreach (var f in items)
            {
                triangles.Add(new MeshFace(f.A, f.B, f.C));
                if (f.IsQuad)
                    triangles.Add(new MeshFace(f.A, f.C, f.D));
            }
            items.Clear();
            items.AddRange(triangles);
            return true;
        }

        /// <summary>
        /// Removes faces that use missing vertices or fewer than three distinct ones;
        /// a quad with one repeated corner becomes a triangle. Returns the number of faces changed or removed.
        /// </summary>
        public int CullDegenerateFaces()
        {
            int changed = 0;
            var kept = new List<MeshFace>();
            foreach (var f in items)
            {
                var corners = f.Corners;
                var distinct = corners.Distinct().ToArray();
                if (corners.Any(i => i < 0 || i >= mesh.Vertices.Count) || distinct.Length < 3)
                {
                    changed++;
                    continue;
                }
                if (distinct.Length < corners.Length)
                {
                    changed++;
                    kept.Add(new MeshFace(distinct[0], distinct[1], distinct[2]));
                    continue;
                }
                kept.Add(f);
            }
            items.Clear();
            items.AddRange(kept);
            return changed;
        }

        /// <summary>Three indices a triangle (quads split into two) or, when not asTriangles, four a face.</summary>
        public int[] ToIntArray(bool asTriangles)
        {
            var list = new List<int>();
            foreach (var f in items)
            {
                if (!asTriangles)
                {
                    list.AddRange(new[] { f.A, f.B, f.C, f.D });
                }
                else
                {
                    list.AddRange(new[] { f.A, f.B, f.C });
                    if (f.IsQuad)
                        list.AddRange(new[] { f.A, f.C, f.D });
                }
            }
            return list.ToArray();
        }

        public IEnumerator<MeshFace> GetEnumerator() => items.GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class MeshVertexNormalList
    {
        private readonly Mesh mesh;
        internal readonly List<Vector3f> Items = new List<Vector3f>();

        internal MeshVertexNormalList(Mesh mesh)
        {
            this.mesh = mesh;
        }

        public int Count => Items.Count;

        public Vector3f this[int index]
        {
            get => Items[index];
            set => Items[index] = value;
        }

        public int Add(float x, float y, float z)
        {
            Items.Add(new Vector3f(x, y, z));
            return Items.Count - 1;
        }

        public int Add(Vector3d normal) => Add((float)normal.X, (float)normal.Y, (float)normal.Z);

        public void Clear() => Items.Clear();

        /// <summary>One normal a vertex: the unitized sum of the normals of the faces around it.</summary>
        public bool ComputeNormals()
        {
            var vertices = mesh.Vertices;
            var sums = new Vector3d[vertices.Count];
            foreach (var f in mesh.Faces)
            {
                if (!f.IsValid(vertices.Count))
                    continue;
                Point3d a = vertices[f.A], b = vertices[f.B], c = vertices[f.C], d = vertices[f.D];
                var normal = f.IsQuad ? Vector3d.CrossProduct(c - a, d - b) : Vector3d.CrossProduct(b - a, c - a);
                foreach (var i in f.Corners)
                {
                    sums[i] += normal;
                }
            }
            Items.Clear();
            foreach (var sum in sums)
            {
                var n = sum;
                n.Unitize();
                Add(n);
            }
            return vertices.Count > 0;
        }
    }

    public class MeshVertexColorList
    {
        internal readonly List<Color> Items = new List<Color>();

        public int Count => Items.Count;

        /// <summary>
        /// In this stub, code outside the library cannot add or set colours, as there is no Add and
        /// the indexer is read-only; RhinoCommon's vertex colour list lets callers do both.
        /// </summary>
        public Color this[int index]
        {
            get => Items[index];
        }

        public void Clear() => Items.Clear();
    }

    public class MeshTextureCoordinateList
    {
        internal readonly List<Point2f> Items = new List<Point2f>();

        public int Count => Items.Count;

        /// <summary>
        /// Read-only in this stub, unlike RhinoCommon, where this indexer can also set a
        /// coordinate.
        /// </summary>
        public Point2f this[int index]
        {
            get => Items[index];
        }

        public int Add(float s, float t)
        {
            Items.Add(new Point2f(s, t));
            return Items.Count - 1;
        }

        public void Clear() => Items.Clear();

        /// <summary>The stand-in has no texture mappings (RhinoObject.GetTextureMapping gives null): does nothing.</summary>
        public bool SetTextureCoordinates(TextureMapping mapping) => false;
    }
}
