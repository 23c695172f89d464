using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Bridavio.Publish.Rhino3d.GltfExport
{
    /**
     * An object to export: the scenes it is shown in, its layer, and the block
     * definition it belongs to (null when it is placed in the document itself).
     */
    internal interface IComparableRhinoObject
    {
        List<string> Scenes { get; }
        int LayerIndex { get; }
        Guid? InstanceDefinitionOwnerId { get; }
    }

    internal abstract class ComparableRhinoObject : IComparableRhinoObject
    {
        public List<string> Scenes { get; set; }
        public int LayerIndex { get; set; }
        public Guid? InstanceDefinitionOwnerId { get; set; }

        /**
         * Entries that compare equal are joined into one by Parser.MergeComparableGeometry.
         */
        public virtual bool CanMergeWith(ComparableRhinoObject other) => false;

        /// <summary>
        /// Callers must check CanMergeWith first; the base class rejects every merge.
        /// </summary>
        public virtual void Merge(ComparableRhinoObject other) => throw new NotSupportedException();

        /// <summary>
        /// Requires the same concrete type, layer and owning block definition, and the same set of
        /// scenes. Scene order and duplicates are ignored.
        /// </summary>
        protected bool HasSamePlacement(ComparableRhinoObject other) =>
            other.GetType() == this.GetType()
            && other.LayerIndex == this.LayerIndex
            && other.InstanceDefinitionOwnerId == this.InstanceDefinitionOwnerId
            && new HashSet<string>(this.Scenes).SetEquals(other.Scenes);
    }

    /**
     * A document or block definition object whose geometry is not extracted yet.
     */
    internal class ComparableObject : ComparableRhinoObject
    {
        public RhinoObject Object;
        public ObjectAttributes Attributes;
        /// <summary>
        /// Defaults to identity, so objects placed directly in the document need no transform set.
        /// </summary>
        public Transform Transform = Transform.Identity;
    }

    internal class ComparableInstanceReference : ComparableRhinoObject
    {
        public InstanceObject InstanceObject;
        public Transform InstanceTransform;
        public Guid DefinitionId;
    }

    internal class ComparableMesh : ComparableRhinoObject
    {
        public Mesh Geometry;
        public RenderMaterial RenderMaterial;

        /// <summary>
        /// Material is compared by Id, so two meshes without a material match. Per-vertex
        /// attributes must agree so that appending keeps the normal, color and texture arrays the
        /// same length as the vertices.
        /// </summary>
        public override bool CanMergeWith(ComparableRhinoObject other) =>
            other is ComparableMesh mesh
            && this.HasSamePlacement(mesh)
            && this.RenderMaterial?.Id == mesh.RenderMaterial?.Id
            && HasNormals(this.Geometry) == HasNormals(mesh.Geometry)
            && HasVertexColors(this.Geometry) == HasVertexColors(mesh.Geometry)
            && HasTextureCoordinates(this.Geometry) == HasTextureCoordinates(mesh.Geometry);

        /// <summary>
        /// Appends into this object's mesh, which becomes the merged result.
        /// </summary>
        public override void Merge(ComparableRhinoObject other) => this.Geometry.Append(((ComparableMesh)other).Geometry);

        /// <summary>
        /// An attribute counts as present only with exactly one value per vertex; a partial array
        /// counts as absent. An empty mesh counts as having all three.
        /// </summary>
        private static bool HasNormals(Mesh mesh) => (mesh.Normals?.Count ?? 0) == mesh.Vertices.Count;
        private static bool HasVertexColors(Mesh mesh) => (mesh.VertexColors?.Count ?? 0) == mesh.Vertices.Count;
        private static bool HasTextureCoordinates(Mesh mesh) => (mesh.TextureCoordinates?.Count ?? 0) == mesh.Vertices.Count;
    }

    internal class ComparablePolyline : ComparableRhinoObject
    {
        public List<Polyline> Geometry;
        public Color Color;

        /// <summary>
        /// Colors must match exactly, including alpha.
        /// </summary>
        public override bool CanMergeWith(ComparableRhinoObject other) =>
            other is ComparablePolyline polyline && this.HasSamePlacement(polyline) && this.Color == polyline.Color;

        public override void Merge(ComparableRhinoObject other) => this.Geometry.AddRange(((ComparablePolyline)other).Geometry);
    }

    internal class ComparablePointCloud : ComparableRhinoObject
    {
        public PointCloud Geometry;

        /// <summary>
        /// Clouds merge only if both have colors or both have none.
        /// </summary>
        public override bool CanMergeWith(ComparableRhinoObject other) =>
            other is ComparablePointCloud cloud && this.HasSamePlacement(cloud) && this.Geometry.ContainsColors == cloud.Geometry.ContainsColors;

        public override void Merge(ComparableRhinoObject other) => this.Geometry.Merge(((ComparablePointCloud)other).Geometry);
    }
}
