// Stand-in for Rhino's API (RhinoCommon), written for this project:
// document objects, their attributes, the object table and block (instance) definitions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;
using Rhino.Render;

namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType
    {
        Point = 1,
        PointSet = 2,
        Curve = 4,
        Surface = 8,
        Brep = 16,
        Mesh = 32,
        InstanceReference = 4096,
        TextDot = 8192,
        Extrusion = 1073741824,
    }

    public enum ObjectMaterialSource
    {
        MaterialFromLayer = 0,
        MaterialFromObject = 1,
        MaterialFromParent = 2,
    }

    public enum ObjectColorSource
    {
        ColorFromLayer = 0,
        ColorFromObject = 1,
        ColorFromParent = 3,
    }

    public class ObjectAttributes
    {
        private Dictionary<string, string> userStrings = new Dictionary<string, string>();

        public int LayerIndex { get; set; }
        /// <summary>Index in the document's materials; -1 (the default material) by default.</summary>
        public int MaterialIndex { get; set; } = -1;
        public ObjectMaterialSource MaterialSource { get; set; } = ObjectMaterialSource.MaterialFromLayer;
        public ObjectColorSource ColorSource { get; set; } = ObjectColorSource.ColorFromLayer;
        public Color ObjectColor { get; set; } = Color.Black;

        /// <summary>Sets the user string; a null value removes it.</summary>
        public bool SetUserString(string key, string value)
        {
            if (value == null)
                userStrings.Remove(key);
            else
                userStrings[key] = value;
            return true;
        }

        /// <summary>The user string, or null when there is none.</summary>
        public string GetUserString(string key) => userStrings.TryGetValue(key, out var value) ? value : null;

        public ObjectAttributes Duplicate()
        {
            var copy = (ObjectAttributes)MemberwiseClone();
            copy.userStrings = new Dictionary<string, string>(userStrings);
            return copy;
        }
    }

    /// <summary>
    /// An object of a document (or of a block definition). Its geometry and attributes are
    /// handed out as copies, as Rhino copies document geometry before a plug-in changes it.
    /// </summary>
    public abstract class RhinoObject
    {
        private protected readonly GeometryBase geometry;
        private readonly ObjectAttributes attributes;
        internal bool Selected;

        private protected RhinoObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes)
        {
            Document = doc;
            this.geometry = geometry;
            this.attributes = attributes;
        }

        /// <summary>Makes the object for the geometry (kept as is) and attributes (kept as is); null for an unknown kind or block.</summary>
        internal static RhinoObject Create(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes)
        {
            switch (geometry)
            {
                case Mesh _: return new MeshObject(doc, geometry, attributes);
                case Curve _: return new CurveObject(doc, geometry, attributes);
                case Rhino.Geometry.Point _: return new PointObject(doc, geometry, attributes);
                case PointCloud _: return new PointCloudObject(doc, geometry, attributes);
                case TextDot _: return new TextDotObject(doc, geometry, attributes);
                case Brep _: return new BrepObject(doc, geometry, attributes);
                case Surface _: return new SurfaceObject(doc, geometry, attributes);
                case InstanceReferenceGeometry reference when doc.InstanceDefinitions.FindId(reference.ParentIdefId) != null:
                    return new InstanceObject(doc, geometry, attributes);
                default: return null;
            }
        }

        public Guid Id { get; } = Guid.NewGuid();
        public RhinoDoc Document { get; }
        public abstract ObjectType ObjectType { get; }

        /// <summary>A copy of the object's attributes.</summary>
        public ObjectAttributes Attributes => attributes.Duplicate();

        /// <summary>A copy of the object's geometry.</summary>
        public GeometryBase Geometry => geometry.Duplicate();

        /// <summary>Hidden with ObjectTable.Hide.</summary>
        public bool IsHidden { get; internal set; }

        /// <summary>Not hidden, and its layer and that layer's parents are on.</summary>
        public bool Visible
        {
            get
            {
                if (IsHidden)
                {
                    return false;
                }
                for (var layer = Document.Layers[attributes.LayerIndex]; layer != null; layer = Document.Layers.FindId(layer.ParentLayerId))
                {
                    if (!layer.IsVisible)
                        return false;
                }
                return true;
            }
        }

        /// <summary>0 when not selected, 1 when selected.</summary>
        public int IsSelected(bool checkSubObjects) => Selected ? 1 : 0;

        /// <summary>The index of the object's material: its own, or its layer's (MaterialFromLayer).</summary>
        private int MaterialIndex => attributes.MaterialSource == ObjectMaterialSource.MaterialFromLayer
            ? Document.Layers[attributes.LayerIndex]?.RenderMaterialIndex ?? -1
            : attributes.MaterialIndex;

        /// <summary>The render material of the object's material, or null for the default material.</summary>
        public RenderMaterial RenderMaterial => Document.Materials[MaterialIndex]?.RenderMaterial;

        /// <summary>The object's material, or null for the default material.</summary>
        public Material GetMaterial(bool frontMaterial) => Document.Materials[MaterialIndex];

        public int[] GetTextureChannels() => new int[0];

        public TextureMapping GetTextureMapping(int channel, out Transform objectTransform)
        {
            objectTransform = Transform.Identity;
            return null;
        }

        /// <summary>Breps and surfaces already carry their render meshes: returns how many.</summary>
        public int CreateMeshes(MeshType meshType, MeshingParameters parameters, bool ignoreCustomParameters) => geometry.RenderMeshes().Length;

        /// <summary>Copies of the render meshes (empty for curves, points, clouds, dots and blocks).</summary>
        public Mesh[] GetMeshes(MeshType meshType) => geometry.RenderMeshes();
    }

    public class MeshObject : RhinoObject
    {
        internal MeshObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes) : base(doc, geometry, attributes) { }
        public override ObjectType ObjectType => ObjectType.Mesh;
        public Mesh MeshGeometry => (Mesh)Geometry;
    }

    public class CurveObject : RhinoObject
    {
        internal CurveObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes) : base(doc, geometry, attributes) { }
        public override ObjectType ObjectType => ObjectType.Curve;
        public Curve CurveGeometry => (Curve)Geometry;
    }

    public class PointObject : RhinoObject
    {
        internal PointObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes) : base(doc, geometry, attributes) { }
        public override ObjectType ObjectType => ObjectType.Point;
        public Rhino.Geometry.Point PointGeometry => (Rhino.Geometry.Point)Geometry;
    }

    public class PointCloudObject : RhinoObject
    {
        internal PointCloudObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes) : base(doc, geometry, attributes) { }
        public override ObjectType ObjectType => ObjectType.PointSet;
        public PointCloud PointCloudGeometry => (PointCloud)Geometry;
    }

    public class TextDotObject : RhinoObject
    {
        internal TextDotObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes) : base(doc, geometry, attributes) { }
        public override ObjectType ObjectType => ObjectType.TextDot;
    }

    public class BrepObject : RhinoObject
    {
        internal BrepObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes) : base(doc, geometry, attributes) { }
        public override ObjectType ObjectType => ObjectType.Brep;
    }

    public class SurfaceObject : RhinoObject
    {
        internal SurfaceObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes) : base(doc, geometry, attributes) { }
        public override ObjectType ObjectType => ObjectType.Surface;
    }

    public class ExtrusionObject : RhinoObject
    {
        internal ExtrusionObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes) : base(doc, geometry, attributes) { }
        public override ObjectType ObjectType => ObjectType.Extrusion;
    }

    /// <summary>A placed block: an instance definition with a transform.</summary>
    public class InstanceObject : RhinoObject
    {
        internal InstanceObject(RhinoDoc doc, GeometryBase geometry, ObjectAttributes attributes) : base(doc, geometry, attributes) { }
        public override ObjectType ObjectType => ObjectType.InstanceReference;

        private InstanceReferenceGeometry Reference => (InstanceReferenceGeometry)geometry;

        public Transform InstanceXform => Reference.Xform;

        public InstanceDefinition InstanceDefinition => Document.InstanceDefinitions.FindId(Reference.ParentIdefId);

        /// <summary>
        /// The definition's objects, each with its attributes and with the transform that places it:
        /// this instance's transform, times those of the nested blocks when explodeNestedInstances
        /// (then the pieces are the leaf objects of the nested definitions).
        /// </summary>
        public void Explode(bool explodeNestedInstances, out RhinoObject[] pieces, out ObjectAttributes[] pieceAttributes, out Transform[] pieceTransforms)
        {
            var objects = new List<RhinoObject>();
            var transforms = new List<Transform>();
            Explode(explodeNestedInstances, InstanceXform, objects, transforms);
            pieces = objects.ToArray();
            pieceAttributes = objects.Select(o => o.Attributes).ToArray();
            pieceTransforms = transforms.ToArray();
        }

        private void Explode(bool nested, Transform xform, List<RhinoObject> objects, List<Transform> transforms)
        {
            foreach (var obj in InstanceDefinition.GetObjects())
            {
                if (nested && obj is InstanceObject inner)
                {
                    inner.Explode(true, xform * inner.InstanceXform, objects, transforms);
                }
                else
                {
                    objects.Add(obj);
                    transforms.Add(xform);
                }
            }
        }
    }

    /// <summary>A block definition: objects (not in the document's object list) around the origin.</summary>
    public class InstanceDefinition
    {
        private readonly List<RhinoObject> objects;

        internal InstanceDefinition(int index, string name, string description, List<RhinoObject> objects)
        {
            this.objects = objects;
        }

        public Guid Id { get; } = Guid.NewGuid();

        public RhinoObject[] GetObjects() => objects.ToArray();
    }
}

namespace Rhino.DocObjects.Tables
{
    /// <summary>The document's objects, in the order they were added.</summary>
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly RhinoDoc doc;
        private readonly List<RhinoObject> objects = new List<RhinoObject>();

        internal ObjectTable(RhinoDoc doc)
        {
            this.doc = doc;
        }

        /// <summary>
        /// Adds a copy of the geometry (Mesh, Curve, Point, PointCloud, TextDot, Brep, Surface or
        /// InstanceReferenceGeometry) with a copy of the attributes (null: the current layer). Returns the new
        /// object's id, or Guid.Empty for an unknown kind of geometry or block.
        /// </summary>
        public Guid Add(GeometryBase geometry, ObjectAttributes attributes = null)
        {
            var obj = RhinoObject.Create(doc, geometry.Duplicate(), CopyOrDefault(attributes));
            if (obj == null)
            {
                return Guid.Empty;
            }
            objects.Add(obj);
            return obj.Id;
        }

        internal ObjectAttributes CopyOrDefault(ObjectAttributes attributes) =>
            attributes?.Duplicate() ?? new ObjectAttributes { LayerIndex = doc.Layers.CurrentLayerIndex };

        public Guid AddMesh(Mesh mesh, ObjectAttributes attributes = null) => Add(mesh, attributes);
        public Guid AddCurve(Curve curve, ObjectAttributes attributes = null) => Add(curve, attributes);
        public Guid AddPoint(Point3d point, ObjectAttributes attributes = null) => Add(new Rhino.Geometry.Point(point), attributes);
        public Guid AddPointCloud(PointCloud cloud, ObjectAttributes attributes = null) => Add(cloud, attributes);
        public Guid AddTextDot(string text, Point3d location, ObjectAttributes attributes = null) => Add(new TextDot(text, location), attributes);
        public Guid AddBrep(Brep brep, ObjectAttributes attributes = null) => Add(brep, attributes);

        /// <summary>Places the block definition at that index with the transform; Guid.Empty when there is no such definition.</summary>
        public Guid AddInstanceObject(int instanceDefinitionIndex, Transform instanceXform, ObjectAttributes attributes = null)
        {
            var definition = doc.InstanceDefinitions[instanceDefinitionIndex];
            return definition == null ? Guid.Empty : Add(new InstanceReferenceGeometry(definition.Id, instanceXform), attributes);
        }

        /// <summary>Selects a visible document object; false when there is none with this id or it isn't visible.</summary>
        public bool Select(Guid objectId)
        {
            var obj = objects.FirstOrDefault(o => o.Id == objectId);
            if (obj == null || !obj.Visible)
            {
                return false;
            }
            obj.Selected = true;
            return true;
        }

        public int Select(IEnumerable<Guid> objectIds) => objectIds.Count(Select);

        public int UnselectAll()
        {
            var count = objects.Count(o => o.Selected);
            objects.ForEach(o => o.Selected = false);
            return count;
        }

        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips) => objects.Where(o => o.Selected).ToList();

        /// <summary>Hides (and unselects) the object.</summary>
        public bool Hide(Guid objectId, bool ignoreLayerMode) => SetHidden(objectId, true);

        private bool SetHidden(Guid objectId, bool hidden)
        {
            var obj = objects.FirstOrDefault(o => o.Id == objectId);
            if (obj == null)
            {
                return false;
            }
            obj.IsHidden = hidden;
            obj.Selected &= !hidden;
            return true;
        }

        public IEnumerator<RhinoObject> GetEnumerator() => objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class InstanceDefinitionTable
    {
        private readonly RhinoDoc doc;
        private readonly List<InstanceDefinition> definitions = new List<InstanceDefinition>();

        internal InstanceDefinitionTable(RhinoDoc doc)
        {
            this.doc = doc;
        }

        public InstanceDefinition this[int index] => index >= 0 && index < definitions.Count ? definitions[index] : null;

        public InstanceDefinition FindId(Guid id) => definitions.FirstOrDefault(d => d.Id == id);

        /// <summary>
        /// Adds a block definition made of copies of the geometry, moved so that basePoint is at the origin,
        /// each with the matching attributes (null, or fewer attributes than geometry: the current layer).
        /// Nest a block with an InstanceReferenceGeometry of an earlier definition's Id. Returns the index.
        /// </summary>
        public int Add(string name, string description, Point3d basePoint, IEnumerable<GeometryBase> geometry, IEnumerable<ObjectAttributes> attributes)
        {
            var attributeList = attributes?.ToList() ?? new List<ObjectAttributes>();
            var toOrigin = Transform.Translation(Point3d.Origin - basePoint);
            var objects = new List<RhinoObject>();
            int i = 0;
            foreach (var item in geometry)
            {
                var copy = item.Duplicate();
                copy.Transform(toOrigin);
                var obj = RhinoObject.Create(doc, copy, doc.Objects.CopyOrDefault(i < attributeList.Count ? attributeList[i] : null));
                if (obj != null)
                    objects.Add(obj);
                i++;
            }
            definitions.Add(new InstanceDefinition(definitions.Count, name, description, objects));
            return definitions.Count - 1;
        }
    }
}
