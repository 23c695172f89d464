// Stand-in for Rhino's API (RhinoCommon), written for this project:
// the kinds of geometry a document holds. There is no meshing or tessellation kernel:
// breps and surfaces carry the render mesh they are made with, and curves
// are their control polygons.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.Collections;

namespace Rhino.Geometry
{
    public abstract class GeometryBase
    {
        public abstract GeometryBase Duplicate();

        public abstract bool Transform(Transform xform);

        /// <summary>The meshes Rhino would draw for this geometry (copies); none for most kinds.</summary>
        internal virtual Mesh[] RenderMeshes() => new Mesh[0];
    }

    public class Point : GeometryBase
    {
        public Point(Point3d location)
        {
            Location = location;
        }

        public Point3d Location { get; set; }

        public override GeometryBase Duplicate() => new Point(Location);

        public override bool Transform(Transform xform)
        {
            Location = xform * Location;
            return true;
        }
    }

    public class TextDot : GeometryBase
    {
        public TextDot(string text, Point3d location)
        {
            Text = text;
            Point = location;
        }

        public string Text { get; }
        public Point3d Point { get; set; }

        public override GeometryBase Duplicate() => new TextDot(Text, Point);

        public override bool Transform(Transform xform)
        {
            Point = xform * Point;
            return true;
        }
    }

    /// <summary>Points, with one colour each once any point has a colour (white for those added without).</summary>
    public class PointCloud : GeometryBase
    {
        private readonly List<Point3d> points = new List<Point3d>();
        private readonly List<Color> colors = new List<Color>();

        public PointCloud()
        {
        }

        public int Count => points.Count;

        public bool ContainsColors => colors.Count > 0;

        public void Add(Point3d point)
        {
            points.Add(point);
            if (ContainsColors)
                colors.Add(Color.White);
        }

        public void Add(Point3d point, Color color)
        {
            if (!ContainsColors)
                colors.AddRange(Enumerable.Repeat(Color.White, points.Count));
            points.Add(point);
            colors.Add(color);
        }

        public Point3d[] GetPoints() => points.ToArray();

        public Color[] GetColors() => colors.ToArray();

        public void Merge(PointCloud other)
        {
            var otherPoints = other.GetPoints();
            var otherColors = other.GetColors();
            for (int i = 0; i < otherPoints.Length; i++)
            {
                if (other.ContainsColors)
                    Add(otherPoints[i], otherColors[i]);
                else
                    Add(otherPoints[i]);
            }
        }

        public override GeometryBase Duplicate()
        {
            var copy = new PointCloud();
            copy.Merge(this);
            return copy;
        }

        public override bool Transform(Transform xform)
        {
            for (int i = 0; i < points.Count; i++)
            {
                points[i] = xform * points[i];
            }
            return true;
        }
    }

    /// <summary>A curve given by its control points; of degree 1 it is the polyline through them.</summary>
    public abstract class Curve : GeometryBase
    {
        private protected Polyline controlPoints;
        private protected int degree = 1;

        public bool TryGetPolyline(out Polyline polyline)
        {
            polyline = degree == 1 ? new Polyline(controlPoints) : null;
            return polyline != null;
        }

        public NurbsCurve ToNurbsCurve() => new NurbsCurve(degree, controlPoints);

        public override GeometryBase Duplicate()
        {
            var copy = (Curve)MemberwiseClone();
            copy.controlPoints = new Polyline(controlPoints);
            return copy;
        }

        public override bool Transform(Transform xform)
        {
            controlPoints.Transform(xform);
            return true;
        }
    }

    public class PolylineCurve : Curve
    {
        public PolylineCurve(IEnumerable<Point3d> points)
        {
            controlPoints = new Polyline(points);
        }
    }

    public class NurbsCurve : Curve
    {
        internal NurbsCurve(int degree, IEnumerable<Point3d> points)
        {
            this.degree = degree;
            controlPoints = new Polyline(points);
        }

        /// <summary>The control polygon (the stand-in doesn't tessellate).</summary>
        public PolylineCurve ToPolyline(int mainSegmentCount, int subSegmentCount, double maxAngleRadians, double maxChordLengthRatio,
            double maxAspectRatio, double tolerance, double minimumLength, double maximumLength, bool keepStartPoint)
        {
            return new PolylineCurve(controlPoints);
        }
    }

    /// <summary>A boundary representation; here it only carries its render meshes.</summary>
    public class Brep : GeometryBase
    {
        private List<Mesh> meshes = new List<Mesh>();

        /// <summary>
        /// trimmedTriangles is ignored and the brep only keeps a copy of the mesh, whereas
        /// RhinoCommon builds a brep with a face for each mesh face.
        /// </summary>
        public static Brep CreateFromMesh(Mesh mesh, bool trimmedTriangles)
        {
            var brep = new Brep();
            brep.meshes.Add(mesh.DuplicateMesh());
            return brep;
        }

        public override GeometryBase Duplicate() => new Brep { meshes = RenderMeshes().ToList() };

        public override bool Transform(Transform xform)
        {
            meshes.ForEach(m => m.Transform(xform));
            return true;
        }

        internal override Mesh[] RenderMeshes() => meshes.Select(m => m.DuplicateMesh()).ToArray();
    }

    /// <summary>A surface; here it only carries its render mesh.</summary>
    public class Surface : GeometryBase
    {
        private Mesh renderMesh;

        /// <summary>
        /// RhinoCommon's Surface is abstract and has no such constructor. Here a surface is built
        /// straight from a mesh, and the mesh is copied.
        /// </summary>
        public Surface(Mesh renderMesh)
        {
            this.renderMesh = renderMesh.DuplicateMesh();
        }

        public Brep ToBrep() => Brep.CreateFromMesh(renderMesh, true);

        public override GeometryBase Duplicate()
        {
            var copy = (Surface)MemberwiseClone();
            copy.renderMesh = renderMesh.DuplicateMesh();
            return copy;
        }

        public override bool Transform(Transform xform) => renderMesh.Transform(xform);

        internal override Mesh[] RenderMeshes() => new[] { renderMesh.DuplicateMesh() };
    }

    /// <summary>A placement of an instance definition (block): used to nest blocks in a definition.</summary>
    public class InstanceReferenceGeometry : GeometryBase
    {
        public InstanceReferenceGeometry(Guid instanceDefinitionId, Transform transform)
        {
            ParentIdefId = instanceDefinitionId;
            Xform = transform;
        }

        public Guid ParentIdefId { get; }
        public Transform Xform { get; private set; }

        public override GeometryBase Duplicate() => new InstanceReferenceGeometry(ParentIdefId, Xform);

        public override bool Transform(Transform xform)
        {
            Xform = xform * Xform;
            return true;
        }
    }

    public class Polyline : Point3dList
    {
        public Polyline(IEnumerable<Point3d> collection) : base(collection)
        {
        }
    }
}

namespace Rhino.Collections
{
    public class Point3dList : List<Rhino.Geometry.Point3d>
    {
        public Point3dList(IEnumerable<Rhino.Geometry.Point3d> collection) : base(collection)
        {
        }

        public void Transform(Rhino.Geometry.Transform xform)
        {
            for (int i = 0; i < Count; i++)
            {
                this[i] = xform * this[i];
            }
        }
    }
}
