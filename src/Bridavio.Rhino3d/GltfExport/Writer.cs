using Gltf.Net;
using Gltf.Net.Schema;
using Gltf.Net.Extensions;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using Rhino.Render;
using Material = Gltf.Net.Schema.Material;
using Image = Gltf.Net.Schema.Image;

namespace Bridavio.Publish.Rhino3d.GltfExport
{
    internal class Writer
    {
        /**
         * Describes a reference to a Rhino layer in a specific scene.
         */
        private struct SceneLayer
        {
            public readonly string SceneName;
            public readonly int LayerIndex;
            public SceneLayer(string scene, int layerIndex)
            {
                this.SceneName = scene;
                this.LayerIndex = layerIndex;
            }
        }

        private struct GltfInstanceReference
        {
            public int LayerIndex;
            public int GltfGeometryIndex;
        }

        private struct MaterialData
        {
            public bool HasTexture;
            public int GltfIndex;
        }
        private struct TextureData
        {
            public bool HasTransparency;
            public int GltfIndex;
        }

        internal static Gltf.Net.Writer CreateGltf(RhinoDoc doc, List<IComparableRhinoObject> objs, List<string> scenes, Settings settings, Rhino.Geometry.Transform transform)
        {
            Writer converter = new Writer(doc, objs, scenes, settings, transform);
            return converter.Process();
        }

        private readonly List<IComparableRhinoObject> objects;
        /// <summary>
        /// Definition Id to the entries owned by that definition, built before any object is
        /// written.
        /// </summary>
        private readonly Dictionary<Guid, List<IComparableRhinoObject>> instanceCache = new Dictionary<Guid, List<IComparableRhinoObject>>();
        private readonly Settings settings;

        private readonly Rhino.Geometry.Transform transform;
        private readonly Gltf.Net.Writer writer;
        /// <summary>
        /// Gltf node index for each layer in each scene. Every layer an object uses must be present
        /// before WriteObjects runs.
        /// </summary>
        private readonly Dictionary<SceneLayer, int> gltfLayerIndices = new Dictionary<SceneLayer, int>();
        private readonly List<string> scenes;
        private readonly RhinoDoc doc;

        private readonly Dictionary<Guid, List<GltfInstanceReference>> instanceGeometry = new Dictionary<Guid, List<GltfInstanceReference>>();
        private readonly Dictionary<Color, int> materialColorMap = new Dictionary<Color, int>();
        private int? defaultMaterialIndex;
        private readonly Dictionary<Guid, MaterialData> materialMap = new Dictionary<Guid, MaterialData>();
        private readonly Dictionary<Guid, TextureData> textureMap = new Dictionary<Guid, TextureData>();

        private Writer(RhinoDoc doc, List<IComparableRhinoObject> objects, List<string> scenes, Settings settings, Rhino.Geometry.Transform transform)
        {
            this.objects = objects;
            this.scenes = scenes;
            this.settings = settings;
            this.transform = transform;
            this.doc = doc;

            string platform = Rhino.Runtime.HostUtils.RunningOnWindows ? "win" : "osx";

            string generator =
                $"Bridavio/{ElmeRio.Instance.Version}/Rhino/{RhinoApp.ExeVersion}.{RhinoApp.ExeServiceRelease}/{platform}";
            this.writer = new Gltf.Net.Writer(generator);
        }

        private Gltf.Net.Writer Process()
        {
            this.WriteSceneAndLayers();
            this.WriteObjects();
            return this.writer;
        }

        private void WriteSceneAndLayers()
        {
            // Create all gltf scenes at the root.
            Dictionary<string, int> sceneRootIndices = new Dictionary<string, int>();
            foreach (string scene in this.scenes)
            {
                // Scene name to its root index. Scenes no object belongs to are still created.
                sceneRootIndices[scene] = this.writer.AddScene(scene);
            }

            // Require a layer for object.
            var layersByScene = new Dictionary<string, HashSet<int>>();
            // Owned definition entries are included, so layers used only inside blocks, nested
            // ones too, get nodes as well.
            foreach (var obj in this.objects)
            {
                foreach (string scene in obj.Scenes)
                {
                    HashSet<int> sceneLayers;
                    if (!layersByScene.TryGetValue(scene, out sceneLayers))
                    {
                        sceneLayers = new HashSet<int>();
                        layersByScene.Add(scene, sceneLayers);
                    }

                    foreach (int layerIndex in GetLayerIndices(obj))
                    {
                        sceneLayers.Add(layerIndex);
                    }
                }
            }

            foreach (KeyValuePair<string, HashSet<int>> sceneLayers in layersByScene)
            {
                HashSet<Layer> allLayers = new HashSet<Layer>();

                // Add all parent layers to the allLayers list.
                foreach (int layerIndex in sceneLayers.Value)
                {
                    Layer layer = this.doc.Layers[layerIndex];
                    allLayers.Add(layer);
                    Guid parentId = layer.ParentLayerId;
                    // Walks up to the root so every ancestor layer gets a node, even one no object
                    // uses directly.
                    while (parentId != Guid.Empty)
                    {
                        Layer parentLayer = this.doc.Layers.FindId(parentId);
                        allLayers.Add(parentLayer);
                        parentId = parentLayer.ParentLayerId;
                    }
                }

                // A child's lookup below needs its parent's node already written, and this sort
                // order has to provide that.
                foreach (Layer layer in allLayers.OrderBy(x => x.SortIndex))
                {
                    if (layer.ParentLayerId == Guid.Empty)
                    {
                        this.gltfLayerIndices[new SceneLayer(sceneLayers.Key, layer.Index)] =
                            this.writer.AddNodeToScene(sceneRootIndices[sceneLayers.Key], layer.Name);
                    }
                    else
                    {
                        Layer parent = this.doc.Layers.FindId(layer.ParentLayerId);
                        var parentIndex = this.gltfLayerIndices[new SceneLayer(sceneLayers.Key, parent.Index)];
                        this.gltfLayerIndices[new SceneLayer(sceneLayers.Key, layer.Index)] =
                            this.writer.AddNodeChild(parentIndex, layer.Name);
                    }
                }
            }
        }

        private IEnumerable<int> GetLayerIndices(IComparableRhinoObject obj)
        {
            // A reference occupies the layers of its definition's direct objects, not its own
            // layer.
            if (obj is ComparableInstanceReference instanceReference)
            {
                foreach (var definitionObject in instanceReference.InstanceObject.InstanceDefinition.GetObjects())
                {
                    yield return definitionObject.Attributes.LayerIndex;
                }
            }
            else
            {
                yield return obj.LayerIndex;
            }
        }

        private void WriteObjects()
        {
            // Fills the definition cache first, so an instance written early in the list still
            // finds its definition's entries.
            foreach (IComparableRhinoObject obj in this.objects)
            {
                if (obj.InstanceDefinitionOwnerId.HasValue)
                {
                    if (!this.instanceCache.TryGetValue(obj.InstanceDefinitionOwnerId.Value, out var instanceObjects))
                    {
                        instanceObjects = new List<IComparableRhinoObject>();
                        this.instanceCache[obj.InstanceDefinitionOwnerId.Value] = instanceObjects;
                    }

                    instanceObjects.Add(obj);
                }
            }

            foreach (IComparableRhinoObject obj in this.objects)
            {
                this.WriteObject(obj);
            }
        }

        private void WriteObject(IComparableRhinoObject obj)
        {
            // Owned entries are written once per definition through WriteInstance, not here.
            if (obj.InstanceDefinitionOwnerId != null)
            {
                // Embedded in instance definition.
                return;
            }

            if (obj is ComparableInstanceReference reference)
            {
                this.WriteInstance(reference, Rhino.Geometry.Transform.Identity);
                return;
            }

            // The geometry is written once and shared by one node per scene.
            int geometryIndex = this.WriteGeometry(obj);
            foreach (var scene in obj.Scenes)
            {
                var layerIndex = this.gltfLayerIndices[new SceneLayer(scene, obj.LayerIndex)];
                this.writer.AddMeshNode(layerIndex, geometryIndex);
            }
        }

        private int WriteGeometry(IComparableRhinoObject obj)
        {
            switch (obj)
            {
                case ComparablePolyline polyline:
                    return this.WritePolyline(polyline);
                case ComparablePointCloud pointcloud:
                    return this.WritePointCloud(pointcloud);
                case ComparableMesh mesh:
                    return this.WriteMesh(mesh);
                default:
                    throw new System.ArgumentException("Can not write object of type " + obj.GetType()?.ToString());
            }
        }

        private int WritePolyline(ComparablePolyline polyline)
        {
            // Transforms the stored polylines in place. Writing the same entry twice would apply
            // the export transform twice.
            var polylines = polyline.Geometry;
            foreach (var p in polylines)
            {
                p.Transform(this.transform);
            }

            int materialIndex = this.WriteMaterial(polyline.Color);
            List<float> allVertices = new List<float>();
            List<int> allIndices = new List<int>();

            foreach (Polyline pl in polylines)
            {
                // Index of this polyline's first point in the combined buffer, since vertices hold
                // 3 floats per point.
                var start = allVertices.Count / 3;
                var vertices = Conversion.GetVertices(pl);
                allVertices.AddRange(vertices);

                // One segment per consecutive point pair. Example: 4 points give 12 floats and (12
                // - 3) / 3 = 3 segments, with index pairs (s,s+1), (s+1,s+2), (s+2,s+3).
                for (int i = 0; i < (vertices.Length - 3) / 3; i++)
                {
                    allIndices.Add(start + i);
                    allIndices.Add(start + i + 1);
                }
            }

            return this.writer.AddLinesMesh(allVertices.ToArray(), allIndices.ToArray(), materialIndex);
        }

        private int WriteMesh(ComparableMesh mesh)
        {
            Rhino.Geometry.Mesh meshGeometry = mesh.Geometry;
            // Changes the mesh in place, so each mesh entry must be written only once.
            meshGeometry.Transform(this.transform);

            MaterialData material = this.WriteMaterial(mesh.RenderMaterial);
            // Small meshes skip Draco. Example: with the default 64, a 63-vertex mesh is written
            // uncompressed.
            if (this.settings.DracoCompression < 0 || meshGeometry.Vertices.Count < this.settings.MinVerticesForDraco)
            {
                return this.writer.AddMesh(
                    Conversion.GetIndices(meshGeometry),
                    Conversion.GetVertices(meshGeometry),
                    material.GltfIndex,
                    normals: this.settings.Normals ? Conversion.GetNormals(meshGeometry) : null,
                    vertexColors: this.settings.VertexColors ? Conversion.GetVertexColors(meshGeometry) : null,
                    textureUVs: this.settings.TextureCoordinates && material.HasTexture ? Conversion.GetTextureCoordinates(meshGeometry) : null
                );
            }
            else
            {
                int quantization = 10 - this.settings.DracoCompression;
                return this.writer.AddDracoMesh(
                    Conversion.GetIndices(meshGeometry),
                    Conversion.GetVertices(meshGeometry),
                    material.GltfIndex,
                    normals: this.settings.Normals ? Conversion.GetNormals(meshGeometry) : null,
                    vertexColors: this.settings.VertexColors ? Conversion.GetVertexColors(meshGeometry) : null,
                    textureUVs: this.settings.TextureCoordinates && material.HasTexture ? Conversion.GetTextureCoordinates(meshGeometry) : null,
                    positionQuantization: quantization,
                    normalQuantization: quantization,
                    vertexColorQuantization: 14,
                    vertexColorAlphaQuantization: 10,
                    textureQuantization: !this.settings.TextureCoordinates || this.settings.MaxImageDimension <= 1024 ? 10 : 16,
                    colorOctEncodeBits: 8,
                    textureOctEncodeBits: 12
                );
            }
        }

        private int WritePointCloud(ComparablePointCloud pc)
        {
            Rhino.Geometry.PointCloud pcloud = pc.Geometry;
            pcloud.Transform(this.transform);

            // Point clouds share one white unlit material, and their colors come from per-point
            // vertex colors.
            int material = this.WriteMaterial(Color.White);
            if (this.settings.DracoCompression < 0 || pcloud.Count < this.settings.MinVerticesForDraco)
            {
                return this.writer.AddPointCloudMesh(
                    Conversion.GetVertices(pcloud),
                    material,
                    vertexColors: Conversion.GetVertexColors(pcloud)
                );
            }
            else
            {
                int quantization = 10 - this.settings.DracoCompression;
                return this.writer.AddDracoPointCloud(
                    Conversion.GetVertices(pcloud),
                    material,
                    null,
                    null,
                    Conversion.GetVertexColors(pcloud),
                    quantization,
                    quantization,
                    14,
                    10,
                    12,
                    8,
                    12
                );
            }
        }

        /// <summary>
        /// compound is the combined transform of the enclosing instances, or identity at top level.
        /// </summary>
        private void WriteInstance(ComparableInstanceReference instance, Rhino.Geometry.Transform compound)
        {
            Rhino.Geometry.Transform gltfTransform =
                compound == Rhino.Geometry.Transform.Identity
                    ? instance.InstanceTransform
                    : compound * instance.InstanceTransform;

            // Instances whose combined transform is not TRS are left out, together with their
            // nested instances.
            if (!Conversion.IsTRS(gltfTransform))
            {
                // Instance object transforms should always be affine.
                return;
            }

            // Only geometry or other instance definition references can act as instance definition objects.
            if (!this.instanceGeometry.TryGetValue(instance.DefinitionId, out var nodeReferences))
            {
                nodeReferences = new List<GltfInstanceReference>();
                this.instanceGeometry.Add(instance.DefinitionId, nodeReferences);

                // The definition must have owned entries in instanceCache, or this lookup throws.
                foreach (IComparableRhinoObject obj in this.instanceCache[instance.DefinitionId])
                {
                    // Nested references get no mesh here. They are handled by the recursion below.
                    if (obj is ComparableInstanceReference)
                    {
                        continue;
                    }

                    nodeReferences.Add(new GltfInstanceReference()
                    {
                        GltfGeometryIndex = this.WriteGeometry(obj),
                        LayerIndex = obj.LayerIndex,
                    });
                }
            }

            foreach (var nodeReference in nodeReferences)
            {
                foreach (var scene in instance.Scenes)
                {
                    var gltfLayerIndex = this.gltfLayerIndices[new SceneLayer(scene, nodeReference.LayerIndex)];

                    // Rotation is found by moving the WorldXY plane with the transform and
                    // measuring the turn from WorldXY to it. Scale is taken separately.
                    Rhino.Geometry.Plane plane = Rhino.Geometry.Plane.WorldXY;
                    plane.Transform(gltfTransform);

                    Quaternion rot = Rhino.Geometry.Quaternion.Rotation(Rhino.Geometry.Plane.WorldXY, plane);
                    Point3d position = Conversion.GetPosition(gltfTransform);
                    Rhino.Geometry.Vector3d scale = Conversion.GetScale(gltfTransform, true);

                    this.writer.AddNodeChild(gltfLayerIndex, new Gltf.Net.Schema.Node()
                    {
                        Mesh = nodeReference.GltfGeometryIndex,
                        Translation = position == Rhino.Geometry.Point3d.Origin ? null : Conversion.ToVec3(position, this.transform),
                        Rotation = rot.IsScalar ? null : Conversion.ToVec4(rot),
                        Scale = scale.X == 1 && scale.Y == 1 && scale.Z == 1 ? null : new Vec3((float)scale.X, (float)scale.Y, (float)scale.Z)
                    });
                }
            }

            // Recursively call WriteInstance for any instance objects within this instance definition.
            foreach (ComparableInstanceReference nestedInstance in this.instanceCache[instance.DefinitionId].OfType<ComparableInstanceReference>())
            {
                this.WriteInstance(nestedInstance, gltfTransform);
            }
        }

        private int WriteMaterial(Color color)
        {
            // Materials are shared by color, so objects of the same color produce one glTF
            // material.
            if (this.materialColorMap.TryGetValue(color, out int existingIndex))
            {
                return existingIndex;
            }

            int index = this.writer.AddMaterial(new Material()
            {
                PBRMetallicRoughness = new Material.MaterialPBRMetallicRoughness()
                {
                    BaseColorFactor = Conversion.ToVec4(color, 1f),
                },
                Extensions = new Dictionary<string, Unknown>
                {
                    // Materials are treated as unlit (self illuminated).
                    { "KHR_materials_unlit", Unknown.FromObject(new KHR_materials_unlit()) }
                }
            });
            // Called for every new color material. Repeats are assumed harmless to the writer.
            this.writer.AddExtensionUsed("KHR_materials_unlit");

            this.materialColorMap[color] = index;
            return index;
        }

        private MaterialData WriteMaterial(RenderMaterial renderMat)
        {
            // Objects without a render material share one default material, created the first time
            // it is needed.
            if (renderMat == null)
            {
                if (!this.defaultMaterialIndex.HasValue)
                {
                    this.defaultMaterialIndex = this.writer.AddMaterial(Conversion.DefaultMaterial);
                }

                return new MaterialData()
                {
                    GltfIndex = this.defaultMaterialIndex.Value,
                    HasTexture = false
                };
            }

            // Cached per render material Id, so texture and alpha decisions are made once per
            // material.
            if (this.materialMap.TryGetValue(renderMat.Id, out var material))
            {
                return material;
            }

            var pbr = Conversion.GetPBRMaterial(renderMat);
            var gltfMat = new Material
            {
                DoubleSided = true,
                Name = renderMat.Name,
                PBRMetallicRoughness = pbr
            };

            // A base color alpha below 1 needs blending to be shown translucent.
            if (pbr.BaseColorFactor.w < 1f)
            {
                gltfMat.AlphaMode = Material.MaterialAlphaMode.BLEND;
            }

            bool hasTexture = false;
            RenderTexture bitmap = null;
            TextureData td = default;
            if (renderMat.GetTextureOnFromUsage(RenderMaterial.StandardChildSlots.Bitmap))
            {
                bitmap = renderMat.GetTextureFromUsage(RenderMaterial.StandardChildSlots.Bitmap);

                // Textures are cached by Id, including failures. An unreadable image is not
                // retried for other materials.
                if (!this.textureMap.TryGetValue(bitmap.Id, out td))
                {
                    // Stays -1 when the image can't be read: the material is then written without a texture.
                    td.GltfIndex = -1;
                    SimulatedTexture texture = bitmap.SimulatedTexture(RenderTexture.TextureGeneration.Allow);
                    if (Conversion.EncodeImage(texture.Filename, this.settings.MaxImageDimension, this.settings.ForcePowerOfTwoImages,
                            out Conversion.TextureFormat textureFormat, out byte[] imageData, this.settings.JpgQuality))
                    {
                        Image.ImageMimeType mimeType = textureFormat == Conversion.TextureFormat.Jpeg
                            ? Image.ImageMimeType.JPEG
                            : Image.ImageMimeType.PNG;

                        int imageIndex = this.writer.AddImage(imageData, mimeType, texture.OriginalFilename);
                        td = new TextureData()
                        {
                            GltfIndex = this.writer.AddTexture(imageIndex),
                            HasTransparency = textureFormat == Conversion.TextureFormat.Png
                        };
                    }

                    this.textureMap.Add(bitmap.Id, td);
                }
            }

            if (bitmap != null && td.GltfIndex >= 0)
            {
                if (td.HasTransparency)
                {
                    gltfMat.AlphaMode = Material.MaterialAlphaMode.BLEND;
                }

                Dictionary<string, Unknown> textureExtensions = null;
                KHR_texture_transform uvTransform = Conversion.GetTextureTransform(bitmap);
                if (uvTransform != null)
                {
                    this.writer.AddExtensionUsed("KHR_texture_transform");
                    textureExtensions = new Dictionary<string, Unknown>
                    {
                        { "KHR_texture_transform", Unknown.FromObject(uvTransform) }
                    };
                }

                pbr.BaseColorTexture = new Material.TextureInfo()
                {
                    Index = td.GltfIndex,
                    Extensions = textureExtensions,
                };

                // glTF multiplies the base color factor with the texture, so RGB is reset to white
                // to leave the texture untinted. Alpha is kept.
                pbr.BaseColorFactor = new Vec4(1f, 1f, 1f, pbr.BaseColorFactor.w);
                hasTexture = true;
            }

            int materialIndex = this.writer.AddMaterial(gltfMat);

            var materialData = new MaterialData()
            {
                GltfIndex = materialIndex,
                HasTexture = hasTexture
            };

            // Only reached for a material Id not yet cached, so Add cannot meet a duplicate key.
            this.materialMap.Add(renderMat.Id, materialData);
            return materialData;
        }
    }
}
