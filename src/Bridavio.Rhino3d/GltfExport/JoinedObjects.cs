/*
 * Groups exportable Rhino objects that share export-relevant traits and merges each group's
 * geometry into one JoinedObject. JoinObjectsByAttribute classifies each object with GetGltfType
 * and sets block instances aside. It keys the remaining objects by an ObjectHash of layer,
 * material, colour, per-vertex data flags and transform, then calls Extract to get geometry for
 * all of them in parallel. Each group's geometry is moved by the group's shared transform and
 * passed to the constructor for its kind; the mesh constructor merges its meshes into the first
 * one.
 */
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Bridavio.Publish.Rhino3d.GltfExport
{
    struct JoinedObject
    {
        internal enum ObjectGltfType
        {
            None = 0,
            Mesh,
            PointCloud,
            Polyline,
            InstanceReference,
        }

        /// <summary>
        /// Type tells which payload is filled: each constructor sets exactly one of Mesh, Polylines
        /// or PointClouds and leaves the other two null.
        /// </summary>
        public ObjectGltfType Type;
        public Mesh Mesh;
        public List<Polyline> Polylines;
        public List<PointCloud> PointClouds;
        public ObjectAttributes Attributes;
        /// <summary>
        /// Number of source geometries merged; for example, 3 when three meshes are appended into
        /// one Mesh.
        /// </summary>
        public int Count;

        public JoinedObject(List<Polyline> polylines, ObjectAttributes attributes)
        {
            Polylines = polylines;
            Attributes = attributes;
            Type = ObjectGltfType.Polyline;
            Mesh = null;
            PointClouds = null;
            Count = polylines.Count;
        }

        public JoinedObject(List<PointCloud> pointClouds, ObjectAttributes attributes)
        {
            PointClouds = pointClouds;
            Attributes = attributes;
            Type = ObjectGltfType.PointCloud;
            Mesh = null;
            Polylines = null;
            Count = pointClouds.Count;
        }

        /// <summary>
        /// Needs at least one mesh, because meshes[0] is read unconditionally. Later meshes are
        /// appended into that first instance, so the caller's first mesh is changed in place and
        /// becomes the result.
        /// </summary>
        public JoinedObject(List<Mesh> meshes, ObjectAttributes attributes)
        {
            Attributes = attributes;
            Type = ObjectGltfType.Mesh;
            Polylines = null;
            PointClouds = null;
            Count = meshes.Count;
            var joinedMesh = meshes[0];
            for (int i = 1; i < meshes.Count; i++)
            {
                joinedMesh.Append(meshes[i]);
            }
            Mesh = joinedMesh;
        }

        /// <summary>
        /// objects, attributes and transforms are parallel arrays. When attributes is not null,
        /// entry i is used instead of object i's own attributes for grouping. When transforms is
        /// not null, entry i goes into the key and is later applied to object i's geometry. Objects
        /// of no exportable type are skipped, and instance references are added to instances
        /// without grouping.
        /// </summary>
        internal static void JoinObjectsByAttribute(RhinoObject[] objects, 
            ObjectAttributes[] attributes, Transform[] transforms,
            Settings settings, MeshingParameters meshingParameters,
            out List<JoinedObject> joinedObjects,
            out List<InstanceObject> instances)
        {
            var objDictionary = new Dictionary<ObjectHash, List<RhinoObject>>();
            var nonInstanceRefs = new List<RhinoObject>();
            instances = new List<InstanceObject>();
            joinedObjects = new List<JoinedObject>();

            for (int i = 0; i < objects.Length; i++)
            {
                var obj = objects[i];
                var gltfType = GetGltfType(obj);
                if (gltfType == ObjectGltfType.None)
                {
                    continue;
                }

                if (gltfType == ObjectGltfType.InstanceReference)
                {
                    instances.Add(obj as InstanceObject);
                    continue;
                }
                var hash = ObjectHash.Create(obj, attributes == null ? obj.Attributes : attributes[i]);
                if (transforms != null)
                {
                    // The transform is part of the key, so two otherwise equal objects with
                    // different transforms form separate groups.
                    hash.Transform = transforms[i];
                }
                if (hash.Type == ObjectGltfType.None)
                {
                    return;
                }
                nonInstanceRefs.Add(obj);
                if (objDictionary.TryGetValue(hash, out var outValue))
                {
                    outValue.Add(obj);
                }
                else
                {
                    objDictionary[hash] = new List<RhinoObject> { obj };
                }
            }

            // Geometry is extracted once for all grouped objects up front, and each group then
            // looks up its members by object.
            var geo = Extract(nonInstanceRefs, meshingParameters, settings);

            foreach (var kp in objDictionary)
            {
                // The key's Type comes from GetGltfType, but the extracted geometry is checked
                // again by cast. A member whose extraction gave a different kind, or nothing, is
                // dropped from its group.
                var type = kp.Key.Type;
                switch (type)
                {
                    case JoinedObject.ObjectGltfType.Mesh:
                        List<Mesh> meshes = new List<Mesh>();
                        foreach (var rhobj in kp.Value)
                        {
                            if (!geo.TryGetValue(rhobj, out var g))
                                continue;
                            var mesh = g as Mesh;
                            if (mesh == null)
                                continue;
                            // Identity is the key's default, so geometry is only transformed when
                            // a transforms entry set something else. The extracted geometry is
                            // changed in place.
                            if (kp.Key.Transform != Transform.Identity)
                                mesh.Transform(kp.Key.Transform);
                            meshes.Add(mesh);
                        }
                        // A group whose members all failed extraction adds no JoinedObject.
                        // Otherwise the merged object is labelled with the first member's own
                        // Attributes property, not with the attributes array entry.
                        if (meshes.Count > 0)
                            joinedObjects.Add(new JoinedObject(meshes, kp.Value[0].Attributes));
                        break;
                    case JoinedObject.ObjectGltfType.PointCloud:
                        var pointClouds = new List<PointCloud>();
                        foreach (var rhobj in kp.Value)
                        {
                            if (!geo.TryGetValue(rhobj, out var g))
                                continue;
                            var pc = g as PointCloud;
                            if (pc == null)
                                continue;
                            if (kp.Key.Transform != Transform.Identity)
                                pc.Transform(kp.Key.Transform);
                            pointClouds.Add(pc);
                        }
                        if (pointClouds.Count > 0)
                            joinedObjects.Add(new JoinedObject(pointClouds, kp.Value[0].Attributes));
                        break;
                    case JoinedObject.ObjectGltfType.Polyline:
                        var polys = new List<Polyline>();
                        foreach (var rhobj in kp.Value)
                        {
                            if (!geo.TryGetValue(rhobj, out var g))
                                continue;
                            var poly = g as Polyline;
                            if (poly == null)
                                continue;
                            if (kp.Key.Transform != Transform.Identity)
                                poly.Transform(kp.Key.Transform);
                            polys.Add(poly);
                        }
                        if (polys.Count != 0)
                            joinedObjects.Add(new JoinedObject(polys, kp.Value[0].Attributes));
                        break;
                }
            }
        }

        /// <summary>
        /// Tries each object as a mesh, then as a polyline, then as a point cloud, and keeps the
        /// first non-null result. Objects that yield none are left out of the returned dictionary.
        /// Each worker writes only its own taskResults slot, so no locking is needed. The
        /// dictionary is then built on the calling thread in list order.
        /// </summary>
        public static Dictionary<RhinoObject, object> Extract(List<RhinoObject> objs, MeshingParameters meshingParams, Settings settings)
        {
            var taskResults = new object[objs.Count];
            Parallel.For(0, objs.Count, i =>
            {
                var obj = objs[i];
                var mesh = Conversion.ExtractMesh(obj, meshingParams);
                if (mesh != null)
                {
                    taskResults[i] = mesh;
                    return;
                }
                var polyline = Conversion.ExtractPolyline(obj, settings);
                if (polyline != null)
                {
                    taskResults[i] = polyline;
                    return;
                }
                var pc = Conversion.ExtractPointCloud(obj);
                if (pc != null)
                {
                    taskResults[i] = pc;
                }
                return;
            });
            var geometryByObject = new Dictionary<RhinoObject, object>();
            for (int i = 0; i < objs.Count; i++)
            {
                var obj = objs[i];
                var r = taskResults[i];
                if (r != null)
                    geometryByObject[obj] = r;
            }
            return geometryByObject;
        }

        /// <summary>
        /// Checks run in order, with InstanceObject tested first. Surfaces, Breps, meshes and
        /// extrusions all export as meshes, and any other object type gives None.
        /// </summary>
        private static ObjectGltfType GetGltfType(RhinoObject obj)
        {
            if (obj is InstanceObject) return ObjectGltfType.InstanceReference;
            if (obj is SurfaceObject || obj is BrepObject || obj is MeshObject || obj is ExtrusionObject) return ObjectGltfType.Mesh;
            if (obj is PointCloudObject) return ObjectGltfType.PointCloud;
            if (obj is CurveObject) return ObjectGltfType.Polyline;
            return ObjectGltfType.None;
        }

        /// <summary>
        /// Grouping key: two objects merge only when every compared field matches.
        /// </summary>
        internal class ObjectHash : IEquatable<ObjectHash>
        {
            public ObjectGltfType Type;
            public int LayerIndex;
            public int MaterialIndex;
            public System.Drawing.Color ObjectColor;
            /// <summary>
            /// Stays Guid.Empty unless Create receives an instance definition id;
            /// JoinObjectsByAttribute passes none, so all of its keys share Empty.
            /// </summary>
            public Guid InstanceDefinitionId = Guid.Empty;
            public bool HasTextureCoordinates;
            public bool HasNormals;
            public bool HasVertexColors;
            public Transform Transform = Transform.Identity;

            /// <summary>
            /// Each Has flag is true only for a MeshObject whose per-vertex array length equals its
            /// vertex count. For example, 120 vertices with 120 normals gives HasNormals true,
            /// while 0 normals gives false. Any non-mesh object gets false for all three, so meshes
            /// with and without per-vertex data land in different groups.
            /// </summary>
            public static ObjectHash Create(RhinoObject rhObj, ObjectAttributes attributes, Guid instanceDefinitionId = default(Guid))
            {
                var mobj = rhObj as MeshObject;
                return new ObjectHash
                {
                    LayerIndex = attributes.LayerIndex,
                    MaterialIndex = Conversion.GetObjectMaterialIndex(attributes, rhObj.Document),
                    Type = GetGltfType(rhObj),
                    ObjectColor = Conversion.GetObjectColor(attributes, rhObj.Document),
                    InstanceDefinitionId = instanceDefinitionId,
                    HasVertexColors = mobj != null && (mobj.MeshGeometry.VertexColors?.Count ?? 0) == mobj.MeshGeometry.Vertices.Count,
                    HasNormals = mobj != null && (mobj.MeshGeometry.Normals?.Count ?? 0) == mobj.MeshGeometry.Vertices.Count,
                    HasTextureCoordinates = mobj != null && (mobj.MeshGeometry.TextureCoordinates?.Count ?? 0) == mobj.MeshGeometry.Vertices.Count,
                };
            }

            public override bool Equals(object obj)
            {
                return obj is ObjectHash hash && Equals(hash);
            }

            public bool Equals(ObjectHash other)
            {
                return Type == other.Type &&
                    LayerIndex == other.LayerIndex &&
                    MaterialIndex == other.MaterialIndex &&
                    InstanceDefinitionId == other.InstanceDefinitionId &&
                    ObjectColor == other.ObjectColor &&
                    HasVertexColors == other.HasVertexColors &&
                    HasTextureCoordinates == other.HasTextureCoordinates &&
                    HasNormals == other.HasNormals &&
                    Transform == other.Transform;
            }

            /// <summary>
            /// Mixes every field used by Equals except Transform. Keys that differ only in
            /// transform therefore share a hash and are told apart by Equals.
            /// </summary>
            public override int GetHashCode()
            {
                unchecked
                {
                    const int p1 = 5039;
                    const int p2 = 3049;

                    int h = p2 * p1;

                    const int p3 = 883;
                    const int p4 = 6257;
                    const int p5 = 9719;
                    const int p6 = 7457;
                    const int p7 = 257;
                    const int p8 = 227;
                    const int p9 = 191;
                    return (((((((h +
                        Type.GetHashCode()) * p3 +
                        LayerIndex.GetHashCode()) * p5 +
                        MaterialIndex.GetHashCode()) * p4 +
                        InstanceDefinitionId.GetHashCode()) * p6 +
                        ObjectColor.GetHashCode()) * p7 +
                        HasVertexColors.GetHashCode()) * p8 +
                        HasTextureCoordinates.GetHashCode()) * p9 +
                        HasNormals.GetHashCode();
                }
            }
        }
    }
}
