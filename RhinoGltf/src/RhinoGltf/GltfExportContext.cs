/*
 * Converts Rhino document objects into glTF data held by a Gltf.Net writer, which is then saved as
 * JSON or binary. Each object is turned into a mesh, polylines or a point cloud, moved into glTF
 * coordinates, paired with a material and attached as a node under a node tree that mirrors the
 * document's layers. Block instances become nodes that reference shared mesh indices, except
 * skewed or mirrored ones, which are baked into new geometry. Construct the context first, then
 * call AddObject or AddDocument, then Write, ToJson or ToBinary. Dictionaries shared across these
 * calls cache writer indices so that layers, numbered materials, colors, textures and block
 * contents are reused.
 */
using Gltf.Net.Extensions;
using Gltf.Net.Schema;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Material = Gltf.Net.Schema.Material;
using Image = Gltf.Net.Schema.Image;

namespace RhinoGltf
{
    /// <summary>
    /// Objects added to this context will be converted into GltfPrimitives.
    /// </summary>
    sealed class GltfExportContext
    {
        /// <summary>
        /// Raised only by AddDocument, after each source object or joined group, with the running
        /// done count and the total object count.
        /// </summary>
        public event EventHandler<ExportProgressEventArgs> OnProgress;

        /// <summary>
        /// Number of geometries after export
        /// </summary>
        public int GeometryCount { get; private set; }

        /// <summary>
        /// Collects every scene, node, mesh, material and texture; the integer indices its Add
        /// methods return are what the caches in this class store.
        /// </summary>
        readonly Gltf.Net.Writer writer;
        readonly Settings settings;
        readonly MeshingParameters meshingParameters;
        readonly RhinoDoc doc;
        /// <summary>
        /// Applied in place to geometry before it reaches the writer, and to instance translations,
        /// so all output is in glTF coordinates rather than Rhino's.
        /// </summary>
        Transform coordinateTransform;

        /// <summary>
        /// Initialize a GltfExportContext
        /// </summary>
        /// <param name="contextDoc">Document context</param> 
        /// <param name="settings">Export settings</param>
        /// <param name="generator">Name of the calling generator</param>
        public GltfExportContext(RhinoDoc contextDoc, Settings settings = null, string generator = null)
        {
            // The scene is created first because AddLayer places root layer nodes into scene 0.
            writer = new Gltf.Net.Writer(generator);
            writer.AddScene("Rhino");
            this.settings = settings ?? new Settings();

            doc = contextDoc; // Need to track the document because extraction functions need it.
            // Computed once from the document; every later geometry call reuses it.
            coordinateTransform = Conversion.CoordinateTransform(contextDoc);

            // SimplePlanes and GridMinCount are set on the chosen parameters, so every mesh
            // extraction in this context uses the adjusted values.
            meshingParameters = this.settings.UseFineMesh ? MeshingParameters.Smooth : MeshingParameters.Coarse;
            meshingParameters.SimplePlanes = true; // WILL not mess up results with curvature
            meshingParameters.GridMinCount = 0;
        }

        /// <summary>
        /// Adds RhinoObject to export context.
        /// </summary>
        internal bool AddObject(RhinoObject obj) => AddRhinoObject(obj).HasValue;

        /// <summary>
        /// Add the whole Rhino Document's Objects to export context.
        /// </summary>
        /// <param name="includeHidden">If true, also export hidden objects.</param> 
        /// <param name="selectedOnly">Only export selected objects.</param> 
        internal bool AddDocument(bool includeHidden = false, bool selectedOnly = false)
        {
            // Lights and grips are always excluded; hidden objects are included only when
            // includeHidden is true, and selectedOnly narrows the set to the current selection.
            var objs = doc.Objects.FindByFilter(new ObjectEnumeratorSettings { HiddenObjects = includeHidden, SelectedObjectsFilter = selectedOnly, IncludeLights = false, IncludeGrips = false });
            // Layer nodes are created up front in the document's sort order; otherwise they would
            // appear in the order geometry first reaches each layer.
            AddAllLayers(objs);

            // Kept as doubles so done and count can be handed to the progress event without
            // integer conversion.
            var count = (double)objs.Count();
            var done = (double)0;

            // Objects sharing attributes are merged into one mesh, polyline set or point cloud
            // group, so fewer nodes and draw calls are written.
            if (settings.ReduceDrawCalls)
            {
                JoinedObject.JoinObjectsByAttribute(objs, null, null, settings, meshingParameters, out var joinedObjects, out var instanceObjects);
                foreach (var joinedObject in joinedObjects)
                {
                    // Report progress
                    done += joinedObject.Count;
                    OnProgress?.Invoke(this, new ExportProgressEventArgs(done, count));

                    // Any other group type is skipped without output.
                    switch (joinedObject.Type)
                    {
                        case JoinedObject.ObjectGltfType.Mesh:
                            AddMeshObject(joinedObject.Mesh, joinedObject.Attributes);
                            break;

                        case JoinedObject.ObjectGltfType.PointCloud:
                            // Each cloud in a group gets its own mesh and node.
                            foreach (var cloud in joinedObject.PointClouds)
                            {
                                AddPointCloudObject(cloud, joinedObject.Attributes);
                            }
                            break;

                        case JoinedObject.ObjectGltfType.Polyline:
                            AddPolylinesObject(joinedObject.Polylines, joinedObject.Attributes);
                            break;
                    }
                }

                // Block instances are kept out of joining and handled after all groups, with
                // reduceDrawCalls set; no progress event is raised for them.
                foreach (var inst in instanceObjects)
                {
                    AddInstanceObject(inst, true);
                }
            }
            else
            {
                // Each object counts toward progress whether or not it produced any output.
                foreach (var obj in objs)
                {
                    AddRhinoObject(obj);

                    // Report progress
                    done++;
                    OnProgress?.Invoke(this, new ExportProgressEventArgs(done, count));
                }
            }

            return true;
        }

        /// <summary>
        /// Writes the GltfPrimitives to the specified file path.
        /// </summary>
        /// <param name="path">File path to output to.</param>
        internal bool Write(string path)
        {
            // Binary produces the single-file GLB byte layout; otherwise the JSON text is written,
            // indented when PrettyPrint is set.
            if (settings.Binary)
            {
                File.WriteAllBytes(path, writer.ToBinary());
            }
            else
            {
                File.WriteAllText(path, writer.ToJson(settings.PrettyPrint));
            }

            // The result only tells whether a file exists at path after writing.
            return File.Exists(path);
        }

        internal string ToJson()
        {
            return writer.ToJson(settings.PrettyPrint);
        }

        internal byte[] ToBinary()
        {
            return writer.ToBinary();
        }

        /// <summary>
        /// Tries conversions in a fixed order: instance, then mesh, then polyline, then point
        /// cloud, and the first non-null result wins. It returns the node index, -1 for instances
        /// because they may yield many nodes, and null when nothing converts, which AddObject
        /// reports as false.
        /// </summary>
        internal int? AddRhinoObject(RhinoObject obj)
        {
            if (obj is InstanceObject instance)
            {
                AddInstanceObject(instance, false);
                return -1; // Nothing to return here.
            }

            var mesh = Conversion.ExtractMesh(obj, meshingParameters);
            if (mesh != null)
            {
                return AddMeshObject(mesh, obj.Attributes);
            }

            var curve = Conversion.ExtractPolyline(obj, settings);
            if (curve != null)
            {
                return AddPolylineObject(curve, obj.Attributes);
            }

            var cloud = Conversion.ExtractPointCloud(obj);
            if (cloud != null)
            {
                return AddPointCloudObject(cloud, obj.Attributes);
            }

            // Null means the object could not be converted to any supported glTF geometry.
            return default(int?);
        }

        /// <summary>
        /// Keyed by a block child's object Id and holding its mesh index, so later instances of the
        /// same definition reuse that mesh instead of writing it again. Only read on the path
        /// without draw-call reduction.
        /// </summary>
        readonly Dictionary<Guid, int> instanceObjectMap = new Dictionary<Guid, int>(); // If an InstanceDefinition has a InstanceObject as a child, refer to this map to get its mesh.
        /// <summary>
        /// Keyed by instance definition Id, holding the joined meshes, polylines and clouds written
        /// for that definition when draw-call reduction is on.
        /// </summary>
        readonly Dictionary<Guid, List<CachedInstance>> instanceJoinedChildrenMap = new Dictionary<Guid, List<CachedInstance>>(); // if instanced objects are merged by attributes, store them here

        /// <summary>
        /// One node to create: which writer mesh to reference, the transform to place it with, and
        /// the attributes used to choose its layer.
        /// </summary>
        struct CachedInstance
        {
            public int Index;
            public Transform Xfm;
            public ObjectAttributes Attributes;
        }

        /// <summary>
        /// Walks a block instance and its nested blocks and returns one entry per node to create.
        /// xfm composes the enclosing transform with this instance's own, so for a block inside a
        /// block the outer placement is applied after the inner one. The branches read
        /// settings.ReduceDrawCalls; the reduceDrawCalls argument is only passed on to recursive
        /// calls.
        /// </summary>
        List<CachedInstance> EnsureInstanceDefinitionRecursive(InstanceObject instance, Transform previous, bool reduceDrawCalls)
        {
            var result = new List<CachedInstance>();
            var xfm = previous * instance.InstanceXform;

            // What kind of crazy people mirror instances?
            if (!Conversion.IsTRS(xfm))
            {
                // The flag lives on the context, so the message prints at most once per export
                // however many instances are skewed.
                if (!this.hasWarnedAboutSkewedInstances)
                {
                    RhinoApp.WriteLine("Meshed a block instance because the transform was skewed or mirrored.");
                    this.hasWarnedAboutSkewedInstances = true;
                }

                // Explode also breaks up nested blocks and returns a transform per piece; these
                // transforms are baked into the geometry, so the entries below carry only
                // previous, the transform of the enclosing blocks.
                instance.Explode(true, out var objs, out var attrs, out var xfms);
                if (settings.ReduceDrawCalls)
                {
                    // The per-piece transforms are handed to the join so each joined result is
                    // already placed; the instance list it returns is discarded.
                    JoinedObject.JoinObjectsByAttribute(objs, attrs, xfms, settings, meshingParameters, out var joinedObjects, out var instanceObjects);
                    foreach (var joinedObject in joinedObjects)
                    {
                        switch (joinedObject.Type)
                        {
                            case JoinedObject.ObjectGltfType.Mesh:
                                // Baked geometry is not cached, so every skewed instance writes
                                // new meshes.
                                var meshIndex = AddMeshAndMaterial(joinedObject.Mesh, joinedObject.Attributes);
                                result.Add(new CachedInstance { Attributes = joinedObject.Attributes, Index = meshIndex, Xfm = previous });
                                break;

                            case JoinedObject.ObjectGltfType.PointCloud:
                                foreach (var cloud in joinedObject.PointClouds)
                                {
                                    var pointCloudIndex = AddPointCloud(cloud, joinedObject.Attributes);
                                    result.Add(new CachedInstance { Attributes = joinedObject.Attributes, Index = pointCloudIndex, Xfm = previous });
                                }
                                break;

                            case JoinedObject.ObjectGltfType.Polyline:
                                var polyIndex = AddPolylinesAndMaterial(joinedObject.Polylines, joinedObject.Attributes);
                                result.Add(new CachedInstance { Attributes = joinedObject.Attributes, Index = polyIndex, Xfm = previous });
                                break;
                        }
                    }
                }
                else
                {
                    for (int i = 0; i < objs.Length; i++)
                    {
                        var obj = objs[i];
                        var attr = attrs[i];
                        var xfm1 = xfms[i];

                        // Same extraction order as AddRhinoObject: mesh, then polyline, then point
                        // cloud.
                        var mesh = Conversion.ExtractMesh(obj, meshingParameters);
                        if (mesh != null)
                        {
                            // The piece transform is applied before AddMeshAndMaterial, which then
                            // applies the glTF coordinate transform on top.
                            mesh.Transform(xfm1);

                            var index = AddMeshAndMaterial(mesh, attr);
                            result.Add(new CachedInstance { Attributes = attr, Index = index, Xfm = previous });

                            continue;
                        }

                        var curve = Conversion.ExtractPolyline(obj, settings);
                        if (curve != null)
                        {
                            curve.Transform(xfm1);

                            var index = AddPolylineAndMaterial(curve, attr);
                            result.Add(new CachedInstance { Attributes = attr, Index = index, Xfm = previous });

                            continue;
                        }

                        var cloud = Conversion.ExtractPointCloud(obj);
                        if (cloud != null)
                        {
                            cloud.Transform(xfm1);
                            var index = AddPointCloud(cloud, attr);
                            result.Add(new CachedInstance { Attributes = attr, Index = index, Xfm = previous });

                            continue;
                        }
                    }
                }

                return result;
            }

            // From here the transform is pure translation, rotation and scale, so definition
            // geometry is written once in definition space and each instance only adds nodes
            // carrying xfm.
            var childObjs = instance.InstanceDefinition.GetObjects();

            if (settings.ReduceDrawCalls)
            {
                // Instances might be hierarchical. Handle that first.
                foreach (var child in childObjs.Where(obj => obj is InstanceObject).Cast<InstanceObject>())
                {
                    result.AddRange(EnsureInstanceDefinitionRecursive(child, xfm, reduceDrawCalls));
                }

                // A definition already joined by an earlier instance is reused; only the transform
                // changes, so e.g. 50 instances of one block write its geometry once and 50 node
                // sets.
                if (instanceJoinedChildrenMap.TryGetValue(instance.InstanceDefinition.Id, out var cachedChildren))
                {
                    // new transforms for existing item
                    foreach (var item in cachedChildren)
                    {
                        result.Add(new CachedInstance { Attributes = item.Attributes, Index = item.Index, Xfm = xfm });
                    }
                }
                else
                {
                    // join geometry in this block and take the non instance objects only
                    JoinedObject.JoinObjectsByAttribute(childObjs, null, null, settings, meshingParameters, out var joinedObjects, out var _);

                    // remember the newly joinded objects so we can create the proper instances
                    var newlyJoinedGeometry = new List<CachedInstance>();
                    foreach (var joinedObject in joinedObjects)
                    {
                        if (joinedObject.Type == JoinedObject.ObjectGltfType.Mesh)
                        {
                            var meshIndex = AddMeshAndMaterial(joinedObject.Mesh, joinedObject.Attributes);
                            // The stored Xfm belongs to this first instance; cached entries get
                            // the current xfm when reused.
                            var item = new CachedInstance { Attributes = joinedObject.Attributes, Index = meshIndex, Xfm = xfm };
                            newlyJoinedGeometry.Add(item);
                            result.Add(item);
                        }
                        else if (joinedObject.Type == JoinedObject.ObjectGltfType.Polyline)
                        {
                            var polyIndex = AddPolylinesAndMaterial(joinedObject.Polylines, joinedObject.Attributes);
                            var item = new CachedInstance { Attributes = joinedObject.Attributes, Index = polyIndex, Xfm = xfm };
                            newlyJoinedGeometry.Add(item);
                            result.Add(item);
                        }
                        else if (joinedObject.Type == JoinedObject.ObjectGltfType.PointCloud)
                        {
                            foreach (var cloud in joinedObject.PointClouds)
                            {
                                var index = AddPointCloud(cloud, joinedObject.Attributes);
                                var item = new CachedInstance { Attributes = joinedObject.Attributes, Index = index, Xfm = xfm };
                                newlyJoinedGeometry.Add(item);
                                result.Add(item);
                            }
                        }
                    }

                    // Add throws on a duplicate key; the TryGetValue check above keeps each
                    // definition Id to a single entry.
                    instanceJoinedChildrenMap.Add(instance.InstanceDefinition.Id, newlyJoinedGeometry);
                }
            }
            else
            {
                // Instances might be hierarchical. Handle that first.
                foreach (var obj in instance.InstanceDefinition.GetObjects())
                {
                    if (obj is InstanceObject child)
                    {
                        result.AddRange(EnsureInstanceDefinitionRecursive(child, xfm, reduceDrawCalls));
                        continue;
                    }

                    // A child already written by any earlier instance only needs a new node entry
                    // with this instance's transform.
                    if (instanceObjectMap.TryGetValue(obj.Id, out var idx))
                    {
                        result.Add(new CachedInstance { Attributes = obj.Attributes, Index = idx, Xfm = xfm });
                        continue;
                    }

                    var mesh = Conversion.ExtractMesh(obj, meshingParameters);
                    if (mesh != null)
                    {
                        // Written without the instance transform, since placement comes from the
                        // node; the coordinate transform is still applied inside AddMesh.
                        var index = AddMeshAndMaterial(mesh, obj.Attributes);
                        instanceObjectMap.Add(obj.Id, index);
                        result.Add(new CachedInstance { Attributes = obj.Attributes, Index = index, Xfm = xfm });
                        continue;
                    }

                    var curve = Conversion.ExtractPolyline(obj, settings);
                    if (curve != null)
                    {
                        var index = AddPolylineAndMaterial(curve, obj.Attributes);
                        instanceObjectMap.Add(obj.Id, index);
                        result.Add(new CachedInstance { Attributes = obj.Attributes, Index = index, Xfm = xfm });

                        continue;
                    }

                    var cloud = Conversion.ExtractPointCloud(obj);
                    if (cloud != null)
                    {
                        var index = AddPointCloud(cloud, obj.Attributes);
                        instanceObjectMap.Add(obj.Id, index);
                        result.Add(new CachedInstance { Attributes = obj.Attributes, Index = index, Xfm = xfm });
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Turns every entry from the recursive walk into a node under a layer node, decomposing
        /// each transform into glTF translation, rotation and scale.
        /// </summary>
        internal void AddInstanceObject(InstanceObject obj, bool reduceDrawCalls)
        {
            var instances = EnsureInstanceDefinitionRecursive(obj, Transform.Identity, reduceDrawCalls);
            foreach (var cachedInstance in instances)
            {
                // UseInstanceDefinitionLayer places each piece on its own layer inside the block;
                // otherwise every piece goes on the layer of the outer instance object.
                var layerIndex = settings.UseInstanceDefinitionLayer ? cachedInstance.Attributes.LayerIndex : obj.Attributes.LayerIndex;
                var nodeId = AddLayerAndParents(doc.Layers[layerIndex].Id);
                var xfm = cachedInstance.Xfm;

                // Transforming the world XY plane and measuring the rotation from the original
                // plane recovers the rotation part of xfm.
                var plane = Plane.WorldXY;
                plane.Transform(xfm);
                var rot = Quaternion.Rotation(Plane.WorldXY, plane);
                var pos = Conversion.GetPosition(xfm);
                // Components equal to identity are left null and omitted from the node. Example: a
                // move by (10, 0, 0) leaves the plane axis aligned, so rot is scalar and Rotation
                // is null, the scale is 1, 1, 1 so Scale is null, and only Translation is written
                // after conversion to glTF coordinates.
                var scale = Conversion.GetScale(cachedInstance.Xfm, true);

                // Counts each instance node as a geometry, in addition to the count made when its
                // mesh was first written.
                GeometryCount++;
                writer.AddNodeChild(nodeId, new Node
                {
                    Mesh = cachedInstance.Index, // Can exist more than once.
                    Translation = (pos == Point3d.Origin) ? null : Conversion.ToVec3(pos, coordinateTransform),
                    Rotation = rot.IsScalar ? null : Conversion.ToVec4(rot),
                    Scale = (scale.X == 1 && scale.Y == 1 && scale.Z == 1) ? null : new Vec3((float)scale.X, (float)scale.Y, (float)scale.Z)
                });
            }
        }

        /// <summary>
        /// Layer Id to the writer node index that stands for that layer.
        /// </summary>
        readonly Dictionary<Guid, int> layerNodeMap = new Dictionary<Guid, int>();

        /// Might already exist.
        internal int AddLayerAndParents(Guid layerId)
        {
            if (layerNodeMap.TryGetValue(layerId, out var value))
            {
                return value;
            }

            var layer = Conversion.FindLayer(layerId, doc);
            // An unknown layer is treated as a root layer with no name, so it still gets a node in
            // scene 0.
            return AddLayer(layerId, layer?.ParentLayerId ?? new Guid(), layer?.Name); // Conversion.FindLayer might return null. Guid.Empty is also used to indicate missing parents.
        }

        /// <summary>
        /// An empty parent Id makes the node a direct child of scene 0; otherwise the parent is
        /// ensured first. Example: for layer B whose parent A has no node yet,
        /// AddLayerAndParents(A) creates A in the scene, then B is added as A's child. Calling this
        /// for a layer already in layerNodeMap throws from Dictionary.Add, which AddLayerAndParents
        /// avoids by checking the map first.
        /// </summary>
        internal int AddLayer(Guid layerId, Guid parentLayerId = new Guid(), string name = null)
        {
            int nodeIndex;
            if (parentLayerId == new Guid())
            {
                nodeIndex = writer.AddNodeToScene(0, name);
                layerNodeMap.Add(layerId, nodeIndex);
                return nodeIndex;
            }

            // Parently already in there or needs to be added first. Recurses to root if needed.
            var parentLayerNodeId = AddLayerAndParents(parentLayerId);
            nodeIndex = writer.AddNodeChild(parentLayerNodeId, name);
            layerNodeMap.Add(layerId, nodeIndex);
            return nodeIndex;
        }

        /// <summary>
        /// Places a mesh node straight into the scene rather than under a layer node.
        /// </summary>
        internal int AddUnreferencedGeometry(int mesh) => writer.AddMeshNodeToScene(mesh);

        /// <summary>
        /// Only layers holding at least one of the given objects get nodes here, plus their
        /// ancestors through AddLayerAndParents; empty layers get none.
        /// </summary>
        internal void AddAllLayers(RhinoObject[] objects)
        {
            var usedLayers = new HashSet<int>();
            foreach (var obj in objects)
            {
                usedLayers.Add(obj.Attributes.LayerIndex);
            }

            // Iterate layers by sort order
            foreach (var layer in doc.Layers.OrderBy(layer => layer.SortIndex))
            {
                if (!usedLayers.Contains(layer.LayerIndex))
                {
                    continue;
                }

                AddLayerAndParents(layer.Id);
            }
        }

        /// <summary>
        /// The returned value is the glTF material index; the int overload it calls always returns
        /// a value, so this result is never null.
        /// </summary>
        internal int? AddObjectMaterial(ObjectAttributes attribute)
        {
            var material = Conversion.GetObjectMaterialIndex(attribute, doc);
            return AddMaterial(material);
        }

        /// <summary>
        /// Used for polylines, whose material shows the object's display color rather than its
        /// render material.
        /// </summary>
        internal int? AddObjectColorMaterial(ObjectAttributes attribute)
        {
            var color = Conversion.GetObjectColor(attribute, doc);
            return AddColorMaterial(color);
        }

        /// <summary>
        /// Shared by numbered, color and vertex color materials; the different key prefixes keep
        /// them apart.
        /// </summary>
        readonly Dictionary<string, int> materialIndexMap = new Dictionary<string, int>();

        /// <summary>
        /// Caches by Rhino material index. Example: index 3 maps to key "#Material_3", so the
        /// second mesh using material 3 gets the first call's glTF index. Index -1 maps to the
        /// default glTF material.
        /// </summary>
        internal int AddMaterial(int rhinoMatIndex)
        {
            var rhinoMat = doc.Materials[rhinoMatIndex];
            var name = string.Format("#Material_{0}", rhinoMatIndex);

            if (materialIndexMap.TryGetValue(name, out var index))
            {
                return index;
            }

            if (rhinoMatIndex == -1)
            {
                index = writer.AddMaterial(Conversion.DefaultMaterial); // return default material
                materialIndexMap[name] = index; // Will only determine defaults once.
                return index;
            }

            index = AddMaterial(rhinoMat);
            materialIndexMap[name] = index; // Will only determine defaults once.
            return index;
        }

        /// <summary>
        /// Builds a glTF material from a Rhino render material. The metallic-roughness values are
        /// stored directly, and specular-glossiness values are attached through the
        /// KHR_materials_pbrSpecularGlossiness extension. Results are not cached here; callers that
        /// pass an index go through the caching overload.
        /// </summary>
        internal int AddMaterial(Rhino.DocObjects.Material rhinoMat)
        {
            Conversion.GetPBRMaterial(rhinoMat, out var pbr, out var spec);
            var gltf = new Material
            {
                DoubleSided = true,
                Name = rhinoMat.Name,
                PBRMetallicRoughness = pbr
            };

            if (AddMaterialTexture(rhinoMat, out var textureId, out var mimeType))
            {
                // When a texture transform exists, the same extension dictionary is placed on both
                // texture references, so base color and diffuse sampling stay aligned.
                Dictionary<string, Unknown> materialExtensions = null;
                var transform = Conversion.GetTextureTransform(rhinoMat);
                if (transform != null)
                {
                    writer.AddExtensionUsed("KHR_texture_transform");
                    materialExtensions = new Dictionary<string, Unknown> { { "KHR_texture_transform", Unknown.FromObject(transform) } };
                }

                pbr.BaseColorTexture = new Material.TextureInfo { Index = textureId, Extensions = materialExtensions };
                spec.DiffuseTexture = new Material.TextureInfo { Index = textureId, Extensions = materialExtensions };
                // Alpha mode stays unset, which the writer emits as glTF's default, unless the
                // image type is unknown or the material is transparent.
                if (mimeType == Image.ImageMimeType.NONE)
                {
                    gltf.AlphaMode = Material.MaterialAlphaMode.BLEND; // If we fail to know alpha from mime type, stick to Cycles default: Blend.
                }
            }

            if (rhinoMat.Transparency > 0)
            {
                gltf.AlphaMode = Material.MaterialAlphaMode.BLEND; // Blend is default
            }

            // spec is serialized only after its diffuse texture has been set, so the extension
            // includes the texture reference.
            writer.AddExtensionUsed("KHR_materials_pbrSpecularGlossiness");
            gltf.Extensions = new Dictionary<string, Unknown> { { "KHR_materials_pbrSpecularGlossiness", Unknown.FromObject(spec) } };

            return writer.AddMaterial(gltf);
        }

        /// <summary>
        /// Same conversion for a display material: the front face bitmap texture is used, no
        /// texture transform or name is written, and nothing is cached.
        /// </summary>
        internal int AddMaterial(DisplayMaterial rhinoMat)
        {
            Conversion.GetPBRMaterial(rhinoMat, out var pbr, out var spec);
            var gltf = new Material
            {
                DoubleSided = true,
                PBRMetallicRoughness = pbr
            };

            var tex = rhinoMat.GetBitmapTexture(true);
            if (tex != null && tex.Enabled && AddTexture(tex, out var textureId, out var mimeType))
            {
                if (mimeType == Image.ImageMimeType.NONE)
                {
                    gltf.AlphaMode = Material.MaterialAlphaMode.BLEND; // If we fail to know alpha from mime type, stick to Cycles default: Blend.
                }

                pbr.BaseColorTexture = new Material.TextureInfo { Index = textureId };

                spec.DiffuseTexture = new Material.TextureInfo { Index = textureId };
                if (mimeType == Image.ImageMimeType.NONE)
                {
                    gltf.AlphaMode = Material.MaterialAlphaMode.BLEND; // If we fail to know alpha from mime type, stick to Cycles default: Blend.
                }
            }

            if (rhinoMat.Transparency > 0)
            {
                gltf.AlphaMode = Material.MaterialAlphaMode.BLEND; // Blend is default
            }

            writer.AddExtensionUsed("KHR_materials_pbrSpecularGlossiness");
            gltf.Extensions = new Dictionary<string, Unknown> { { "KHR_materials_pbrSpecularGlossiness", Unknown.FromObject(spec) } };

            return writer.AddMaterial(gltf);
        }

        /// <summary>
        /// One unlit material per distinct Color string. Example: ARGB 255, 255, 0, 0 gives key
        /// "#ObjectColor_Color [A=255, R=255, G=0, B=0]", and later objects with that color reuse
        /// the same index.
        /// </summary>
        internal int AddColorMaterial(Color color)
        {
            var key = string.Format("#ObjectColor_{0}", color);
            if (materialIndexMap.TryGetValue(key, out var index))
            {
                return index;
            }

            var material = new Material
            {
                PBRMetallicRoughness = new Material.MaterialPBRMetallicRoughness { BaseColorFactor = Conversion.ToVec4(color) },
                Extensions = new Dictionary<string, Unknown> { { "KHR_materials_unlit", Unknown.FromObject(new KHR_materials_unlit()) } }
            };
            writer.AddExtensionUsed("KHR_materials_unlit");
            index = writer.AddMaterial(material);
            materialIndexMap[key] = index;
            return index;
        }

        /// <summary>
        /// A single white unlit material shared by all point clouds; the white base factor means
        /// glTF's multiplication by vertex colors leaves the colors unchanged.
        /// </summary>
        internal int AddVertexColorMaterial()
        {
            var key = "VertexColors_DC67E19D-706C-40A2-B7A3-EF5C2DB49082";
            if (materialIndexMap.TryGetValue(key, out var index))
            {
                return index;
            }

            var material = new Material
            {
                PBRMetallicRoughness = new Material.MaterialPBRMetallicRoughness { BaseColorFactor = Conversion.ToVec4(Color.White) },
                Extensions = new Dictionary<string, Unknown> { { "KHR_materials_unlit", Unknown.FromObject(new KHR_materials_unlit()) } }
            };
            writer.AddExtensionUsed("KHR_materials_unlit");
            index = writer.AddMaterial(material);
            materialIndexMap[key] = index;
            return index;
        }

        /// <summary>
        /// Texture coordinates are removed from the caller's mesh when the material does not need
        /// them, so none are written. An empty object name is passed as null.
        /// </summary>
        internal int AddMeshAndMaterial(Mesh m, ObjectAttributes attr)
        {
            var material = AddObjectMaterial(attr);
            if (!Conversion.RequiresTextureCoordinates(attr, doc))
            {
                m.TextureCoordinates.Clear();
            }

            return AddMesh(m, material, string.IsNullOrEmpty(attr.Name) ? null : attr.Name);
        }

        /// <summary>
        /// Mutates the mesh: it is moved into glTF coordinates in place, so passing the same mesh
        /// twice would apply the transform twice. Returns a mesh index, not a node.
        /// </summary>
        internal int AddMesh(Mesh m, int? material, string name = null)
        {
            m.Transform(coordinateTransform); // RH coordinate system to GLTF. Might as well transform early so we are reading contiguous memory when exporting.
            GeometryCount++;
            // Draco is used only when DracoCompression is zero or above and the mesh has at least
            // MinVerticesForDraco vertices; otherwise a plain mesh is written with normals, colors
            // and texture coordinates as the settings allow.
            if (settings.DracoCompression < 0 || m.Vertices.Count < settings.MinVerticesForDraco)
            {
                return writer.AddMesh(Conversion.GetIndices(m), Conversion.GetVertices(m), material, name, settings.Normals ? Conversion.GetNormals(m) : null, settings.VertexColors ? Conversion.GetVertexColors(m) : null, settings.TextureCoordinates ? Conversion.GetTextureCoordinates(m) : null);
            }

            // Reverse settings value, because 10 is least compressed and 0 is most compressed in draco.
            var quantization = 10 - settings.DracoCompression;
            return KHR_draco_mesh_compression_extension.AddDracoMesh(writer, Conversion.GetIndices(m), Conversion.GetVertices(m), material, name, settings.Normals ? Conversion.GetNormals(m) : null, settings.VertexColors ? Conversion.GetVertexColors(m) : null, settings.TextureCoordinates ? Conversion.GetTextureCoordinates(m) : null, quantization, quantization);
        }

        internal int AddMeshObject(Mesh m, ObjectAttributes attr)
        {
            // AddMeshAndMaterial returns the mesh index, which the new node under the object's
            // layer references.
            var material = AddMeshAndMaterial(m, attr);
            var parent = AddLayerAndParents(doc.Layers[attr.LayerIndex].Id);
            return writer.AddMeshNode(parent, material);
        }

        /// <summary>
        /// Every point cloud gets the shared vertex color material; only the object name is taken
        /// from the attributes.
        /// </summary>
        internal int AddPointCloud(PointCloud cloud, ObjectAttributes attr)
        {
            var material = AddVertexColorMaterial();
            return AddPointCloud(cloud, material, string.IsNullOrEmpty(attr.Name) ? null : attr.Name);
        }

        /// <summary>
        /// Like AddMesh, this transforms the cloud in place and counts it. Colors always come from
        /// the cloud and no texture coordinates are written.
        /// </summary>
        internal int AddPointCloud(PointCloud cloud, int? material, string name = null)
        {
            cloud.Transform(coordinateTransform);
            GeometryCount++;
            if (settings.DracoCompression < 0 || cloud.Count < settings.MinVerticesForDraco)
            {
                return writer.AddPointCloudMesh(Conversion.GetVertices(cloud), material, name, Conversion.GetVertexColors(cloud), null);
            }

            // Reverse settings value, because 10 is least compressed and 0 is most compressed in draco.
            var quantization = 10 - settings.DracoCompression;
            return KHR_draco_mesh_compression_extension.AddDracoPointCloud(writer, Conversion.GetVertices(cloud), material, name, null, Conversion.GetVertexColors(cloud), quantization, quantization);
        }

        /// <summary>
        /// Returns the index of the node placed under the object's layer.
        /// </summary>
        internal int AddPointCloudObject(PointCloud cloud, ObjectAttributes attr)
        {
            var material = AddPointCloud(cloud, attr);
            var parent = AddLayerAndParents(doc.Layers[attr.LayerIndex].Id);
            return writer.AddMeshNode(parent, material);
        }

        internal int AddPolylineObject(Polyline m, ObjectAttributes attr)
        {
            var material = AddPolylineAndMaterial(m, attr);
            var parent = AddLayerAndParents(doc.Layers[attr.LayerIndex].Id);
            return writer.AddMeshNode(parent, material);
        }

        internal int AddPolylinesObject(IEnumerable<Polyline> m, ObjectAttributes attr)
        {
            var material = AddPolylinesAndMaterial(m, attr);
            var parent = AddLayerAndParents(doc.Layers[attr.LayerIndex].Id);
            return writer.AddMeshNode(parent, material);
        }

        /// <summary>
        /// The object color becomes an unlit material, and the polyline is written as its own mesh.
        /// </summary>
        internal int AddPolylineAndMaterial(Polyline p, ObjectAttributes attr)
        {
            var material = AddObjectColorMaterial(attr);
            return AddPolyline(p, material, string.IsNullOrEmpty(attr.Name) ? null : attr.Name);
        }

        /// <summary>
        /// Moves the caller's polyline into glTF coordinates in place before its vertices are read.
        /// </summary>
        internal int AddPolyline(Polyline p, int? material, string name = null)
        {
            p.Transform(coordinateTransform);
            GeometryCount++;
            return writer.AddPolylineMesh(Conversion.GetVertices(p), material, name);
        }

        /// <summary>
        /// One polyline takes the single polyline path; two or more are merged into one indexed
        /// line mesh.
        /// </summary>
        internal int AddPolylinesAndMaterial(IEnumerable<Polyline> pls, ObjectAttributes attr)
        {
            if (pls.Count() == 1)
            {
                return AddPolylineAndMaterial(pls.First(), attr);
            }

            var material = AddObjectColorMaterial(attr);
            return AddPolylines(pls, material, string.IsNullOrEmpty(attr.Name) ? null : attr.Name);
        }

        /// <summary>
        /// The first loop transforms in place and the second reads the vertices, so pls must yield
        /// the same Polyline objects on each enumeration or untransformed points would be written.
        /// </summary>
        internal int AddPolylines(IEnumerable<Polyline> pls, int? material, string name = null)
        {
            foreach (var p in pls)
            {
                p.Transform(coordinateTransform);
            }

            // Create the primitive from all points of all polylines
            var vertsList = new List<float>();
            var indicesList = new List<int>();
            foreach (var p in pls)
            {
                // Vertices are stored as x, y, z floats, so dividing by 3 gives the index of this
                // polyline's first vertex in the merged buffer.
                var start = vertsList.Count / 3;

                var pArray = Conversion.GetVertices(p);
                vertsList.AddRange(pArray);

                // A polyline with n points gives n - 1 segment pairs. Example: 3 points give 9
                // floats, (9 - 3) / 3 = 2 segments, so indices start, start + 1 and start + 1,
                // start + 2. The next polyline then starts at 3.
                for (var i = 0; i < (pArray.Length - 3) / 3; i++)
                {
                    // interleaved vertex positions
                    indicesList.Add(start + i);
                    indicesList.Add(start + i + 1);
                }
            }

            // The whole batch counts as one geometry.
            GeometryCount++;
            return writer.AddLinesMesh(vertsList.ToArray(), indicesList.ToArray(), material, name);
        }

        /// <summary>
        /// The mime type is cached with the index so callers hitting the cache can still decide the
        /// alpha mode.
        /// </summary>
        struct CachedTexture
        {
            public int index;
            public Image.ImageMimeType mimeType;
        }

        /// <summary>
        /// Keyed by the resolved full path, so the same image used by several materials is encoded
        /// and embedded once.
        /// </summary>
        readonly Dictionary<string, CachedTexture> texMap = new Dictionary<string, CachedTexture>(); // @"C:\Path\foo.png" -> index
        /// <summary>
        /// File names already reported as not found, so each missing texture is reported once.
        /// </summary>
        readonly HashSet<string> texWarnings = new HashSet<string>(); // Stores filenames with warnings to display.
        bool hasWarnedAboutSkewedInstances = false;

        /// <summary>
        /// Returns false with default outputs when the material has no bitmap texture or that
        /// texture is disabled.
        /// </summary>
        internal bool AddMaterialTexture(Rhino.DocObjects.Material material, out int texId, out Image.ImageMimeType mimeType)
        {
            var tex = material.GetBitmapTexture();
            if (tex == null || !tex.Enabled)
            {
                texId = default;
                mimeType = default;
                return false;
            }

            return AddTexture(tex, out texId, out mimeType);
        }

        /// <summary>
        /// Resolves the texture file, encodes it within the image settings and adds an image and a
        /// texture to the writer, caching the pair by full path. Outputs are defaults whenever it
        /// returns false.
        /// </summary>
        internal bool AddTexture(Rhino.DocObjects.Texture tx, out int texId, out Image.ImageMimeType mimeType)
        {
            var fileName = tx.FileName;
            // Find resolves the stored file name against the document's bitmap table and search
            // paths; a null full path means it could not be located.
            doc.Bitmaps.Find(fileName, true, out var fullPath);
            if (fullPath == null)
            {
                if (texWarnings.Add(fileName))
                {
                    RhinoApp.WriteLine("Failed to find texture: " + fileName); // first time!
                }

                texId = default;
                mimeType = default;
                return false;
            }

            if (texMap.ContainsKey(fullPath))
            {
                var cached = texMap[fullPath];
                texId = cached.index;
                mimeType = cached.mimeType;
                return true;
            }

            // Unlike the lookup failure above, this message is printed on every call for the same
            // path, because failures are not cached.
            if (!File.Exists(fullPath))
            {
                RhinoApp.WriteLine("Could not access image: " + fullPath);
                mimeType = default;
                texId = default;
                return false;
            }

            // Encoding may resize to MaxImageDimension, force power-of-two sizes and use
            // JpgQuality; it also chooses the mime type used for the alpha decision.
            if (Conversion.EncodeImage(fullPath, settings.MaxImageDimension, settings.ForcePowerOfTwoImages, out mimeType, out var imageBytes, settings.JpgQuality))
            {
                // The image keeps the file name with extension, and the texture uses the name
                // without it.
                var imgId = writer.AddImage(imageBytes, mimeType, Path.GetFileName(fullPath));
                texId = writer.AddTexture(imgId, Path.GetFileNameWithoutExtension(fullPath));

                var texture = new CachedTexture { mimeType = mimeType, index = texId };
                texMap[fullPath] = texture;
                return true;
            }

            // A failed encode is not cached, so the same file is tried again by the next material
            // that uses it.
            texId = default;
            mimeType = default;
            return false;
        }
    }
}
