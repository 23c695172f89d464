/*
 * Converts Rhino document objects into glTF meshes, materials, textures and nodes through a
 * Writer, then emits the result as JSON text or bytes. Objects enter through either Include
 * overload and are sorted by kind: block instance, mesh, polyline or point cloud. Each is
 * transformed by the document coordinate transform and added as a mesh whose node hangs under a
 * node tree that mirrors the Rhino layer tree. Dictionaries keyed by material key, texture path,
 * layer id, object id and block definition id persist across calls, so repeated materials,
 * textures, layers and block contents are written once and then referenced by index. An Include
 * call must set the doc field before any Add method runs, and Write, ToJson and ToBinary serialize
 * whatever has been added up to that point.
 */
using Gltf.Net;
using Gltf.Net.Extensions;
using Gltf.Net.Schema;
using Gltf.Net.Schema.Image;
using Rhino;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using Material = Gltf.Net.Schema.Material;
using Mesh = Rhino.Geometry.Mesh;

namespace RhinoGltf
{
    /// <summary>
    /// Holds the state of one export: every Include call on one exporter adds to the same Writer
    /// and the same caches.
    /// </summary>
    public class GltfExporter
    {
        /// <summary>
        /// Receives every mesh, material, texture, image, node and extension name; Write, ToJson
        /// and ToBinary serialize its contents.
        /// </summary>
        protected readonly Writer writer;
        /// <summary>
        /// Export options; not null after construction, because a null argument is replaced by a
        /// default Settings.
        /// </summary>
        protected readonly Settings settings;
        /// <summary>
        /// Tessellation settings used whenever a Rhino object is meshed, chosen once from
        /// UseFineMesh in the constructor.
        /// </summary>
        protected readonly MeshingParameters meshingParameters;

        /// <summary>
        /// Raised once per object, or once per joined group, during document export, with a running
        /// count against the total object count.
        /// </summary>
        public event EventHandler<ExportProgressEventArgs> OnProgress;
        /// <summary>
        /// Raised when the Escape key stops a document export; Include then returns false.
        /// </summary>
        public event EventHandler OnCancel;

        /// <summary>
        /// Counts the meshes, polyline meshes and point clouds added, plus one for each block
        /// instance node; a merged polyline group counts once.
        /// </summary>
        public int GeometryCount { get; private set; }

        /// <summary>
        /// Document being exported; material, color, layer and texture lookups read it, so an
        /// Include call must set it first.
        /// </summary>
        protected RhinoDoc doc;

        /// <summary>
        /// The binding from Rhino material index to glTF material index.
        /// </summary>
        protected readonly Dictionary<string, int> materialIndexMap = new Dictionary<string, int>();

        /// <summary>
        /// The binding from texture path to glTF index and file format.
        /// </summary>
        protected readonly Dictionary<string, CachedTexture> texMap = new Dictionary<string, CachedTexture>();

        /// <summary>
        /// Textures that we checked existed but couldn't find.
        /// </summary>
        protected readonly HashSet<string> texWarnings = new HashSet<string>();

        /// <summary>
        /// Map between a Rhino Layer Id and a glTF node index
        /// </summary>
        protected readonly Dictionary<Guid, int> LayerNodeMap = new Dictionary<Guid, int>();


        /// <summary>
        /// An index map to see if we have already added a Rhino object to the glTF database
        /// </summary>
        protected readonly Dictionary<Guid, int> instanceObjectMap = new Dictionary<Guid, int>();


        /// <summary>
        /// For each block definition id, the glTF mesh indices and attributes produced by joining
        /// the definition's objects; later instances of the same definition reuse them with their
        /// own transform instead of joining again. It is filled only when ReduceDrawCalls is on.
        /// </summary>
        protected readonly Dictionary<Guid, List<CachedInstance>> instanceJoinedChildrenMap = new Dictionary<Guid, List<CachedInstance>>();


        /// <summary>
        /// Keeps the skewed or mirrored block message to one print per exporter.
        /// </summary>
        protected bool hasWarnedAboutSkewedInstances = false;


        /// <summary>
        /// One piece of block geometry to place: the glTF mesh index, the transform to put on its
        /// node, and the attributes that can pick its layer.
        /// </summary>
        protected struct CachedInstance
        {
            public int Index;

            /// <summary>
            /// Transform of the enclosing block chain; for exploded, non-TRS instances it leaves
            /// out the instance's own transform, which is already baked into the geometry.
            /// </summary>
            public Transform Xfm;

            public ObjectAttributes Attributes;
        }


        /// <summary>
        /// Cache entry for a texture file: the glTF texture index and the image format it was
        /// encoded to, which decides whether the material blends.
        /// </summary>
        protected struct CachedTexture
        {
            public int index;
            public ImageMimeType mimeType;
        }

        // Constructor

        public GltfExporter(Settings settings, string generator)
        {
            this.writer = new Writer(generator);
            this.settings = settings ?? new Settings();
            // Fine meshing picks Smooth and otherwise Coarse; SimplePlanes and a zero GridMinCount
            // are then applied to the chosen parameters.
            this.meshingParameters = this.settings.UseFineMesh ? MeshingParameters.Smooth : MeshingParameters.Coarse;
            this.meshingParameters.SimplePlanes = true;
            this.meshingParameters.GridMinCount = 0;
        }

        // Core

        /// <summary>
        /// Add a single Rhino object to the set of objects to export.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public bool Include(RhinoObject obj)
        {
            // Setting doc here lets the later material and layer lookups use the object's own
            // document.
            doc = obj.Document;
            var xfm = Conversion.CoordinateTransform(obj.Document);
            var val = AddRhinoObject(obj, xfm);
            // Block instances are added as nodes inside AddInstanceObject and yield no single
            // index, so they count as included even though AddRhinoObject returns null; objects of
            // no handled kind return false.
            return val != null || obj is InstanceObject;
        }

        /// <summary>
        /// Add all the explicitly handled geometry types to the set of objects to export.
        /// </summary>
        /// <returns></returns>
        public bool Include(RhinoDoc rhinoDoc, bool includeHidden, bool selectedOnly)
        {
            // Set by the Escape key handler and polled only at the start of each object or joined
            // group, so the one in progress finishes first.
            var escapePressed = false;

            EventHandler h_CheckForEscape = (sender, args) => escapePressed = true;

            // The handler is removed in the finally block, so it does not stay attached after a
            // return, a cancel or an exception.
            RhinoApp.EscapeKeyPressed += h_CheckForEscape;

            try
            {
                doc = rhinoDoc;

                // The document-to-output transform from Conversion; every geometry path below
                // applies it.
                var docTransform = Conversion.CoordinateTransform(doc);
                // Lights and grips are excluded, and the hidden and selected filters come from the
                // caller.
                var objects = doc.Objects.FindByFilter(new ObjectEnumeratorSettings()
                {
                    HiddenObjects = includeHidden,
                    SelectedObjectsFilter = selectedOnly,
                    IncludeLights = false,
                    IncludeGrips = false
                });

                // Creates nodes up front, in layer sort order, for the layers the found objects
                // use, so the node tree order follows the layer order rather than the order in
                // which objects are met.
                AddAllLayers(objects);

                // Progress is measured in source objects. For example, 10 objects joined into
                // groups of 6 and 4 report 6/10 and then 10/10.
                var total = objects.Count();
                var current = 0.0;

                var isReduceDrawCalls = settings.ReduceDrawCalls;
                if (isReduceDrawCalls)
                {
                    List<JoinedObject> joinedObjects;
                    List<InstanceObject> instanceObjects;

                    // Groups objects that share attributes into single meshes, polyline sets or
                    // point cloud lists; block instances are not merged and come back separately
                    // in instanceObjects.
                    JoinedObject.JoinObjectsByAttribute(objects, null, null, settings, meshingParameters, out joinedObjects, out instanceObjects);

                    foreach (var joinedObject in joinedObjects)
                    {
                        if (escapePressed)
                        {
                            OnCancel?.Invoke(this, new EventArgs());
                            // Returns with the layers and objects added so far still in the
                            // writer.
                            return false;
                        }

                        current += joinedObject.Count;
                        OnProgress?.Invoke(this, new ExportProgressEventArgs(current, total));

                        // Each joined group becomes one node under its layer, except that a point
                        // cloud group gets one node per cloud; unknown types are skipped.
                        switch (joinedObject.Type)
                        {
                            case JoinedObject.ObjectGltfType.Mesh:
                                AddMeshObject(joinedObject.Mesh, joinedObject.Attributes, docTransform);
                                break;
                            case JoinedObject.ObjectGltfType.PointCloud:
                                foreach (var pointCloud in joinedObject.PointClouds)
                                {
                                    AddPointCloudObject(pointCloud, joinedObject.Attributes, docTransform);
                                }
                                break;
                            case JoinedObject.ObjectGltfType.Polyline:
                                AddPolylinesObject(joinedObject.Polylines, joinedObject.Attributes, docTransform);
                                break;
                            default:
                                break;
                        }
                    }


                    // Instances can not be joined!
                    foreach (var instanceObject in instanceObjects)
                    {
                        // Instances run after all joined groups and are neither checked for Escape
                        // nor reported as progress.
                        AddInstanceObject(instanceObject, docTransform, isReduceDrawCalls);
                    }
                }
                else
                {
                    foreach (var obj in objects)
                    {
                        if (escapePressed)
                        {
                            OnCancel?.Invoke(this, new EventArgs());
                            return false;
                        }

                        // The result is ignored here, so objects of no handled kind are skipped
                        // without notice.
                        AddRhinoObject(obj, docTransform);
                        current++;
                        OnProgress?.Invoke(this, new ExportProgressEventArgs(current, total));
                    }
                }
            }
            finally
            {
                RhinoApp.EscapeKeyPressed -= h_CheckForEscape;
            }

            return true;
        }

        /// <summary>
        /// Write the output to a file.
        /// </summary>
        public bool Write(string path)
        {
            // The Binary setting picks byte output; otherwise JSON text is written, indented if
            // PrettyPrint is set. An existing file at path is replaced.
            if (settings.Binary)
            {
                File.WriteAllBytes(path, writer.ToBinary());
            }
            else
            {
                File.WriteAllText(path, writer.ToJson(settings.PrettyPrint));
            }

            // Success is judged only by the file existing afterwards; write errors surface as
            // exceptions from File.
            return File.Exists(path);
        }

        /// <summary>
        /// Produce the string output.
        /// </summary>
        public string ToJson()
        {
            return writer.ToJson(settings.PrettyPrint);
        }

        /// <summary>
        /// Produce the byte output.
        /// </summary>
        public byte[] ToBinary()
        {
            return writer.ToBinary();
        }

        // Conversion functions

        protected int? AddObjectMaterial(ObjectAttributes attribute)
        {
            // Uses the Rhino material index the attributes resolve to in doc, so every object that
            // resolves to the same index shares one glTF material.
            return AddMaterial(attribute.GetObjectMaterialIndex(doc));
        }

        /// <summary>
        /// Returns the color material index for the <see cref="ObjectAttributes"/> in the <see cref="doc"/>.
        /// </summary>
        /// <param name="attribute"></param>
        /// <returns></returns>
        protected int? AddObjectColorMaterial(ObjectAttributes attribute)
        {
            // Uses the display color the attributes resolve to in doc; polylines therefore get an
            // unlit material of that color.
            var color = attribute.GetObjectColor(doc);
            return AddColorMaterial(color);
        }

        /// <summary>
        /// Converts a Rhino material to a glTF material once per Rhino index. The key is
        /// "#Material_" plus the index, for example "#Material_3", so every later call for index 3
        /// returns the same glTF index.
        /// </summary>
        protected int AddMaterial(int rhinoMatIndex)
        {
            var rhinoMaterial = doc.Materials[rhinoMatIndex];
            var name = $"#Material_{rhinoMatIndex}";
            int existingMaterialIndex;
            if (materialIndexMap.TryGetValue(name, out existingMaterialIndex))
            {
                return existingMaterialIndex;
            }

            // Index -1 stands for Rhino's default material and maps to the shared default glTF
            // material under the key "#Material_-1".
            if (rhinoMatIndex == -1)
            {
                var defId = writer.AddMaterial(Conversion.DefaultMaterial);
                materialIndexMap[name] = defId;
                return defId;
            }

            Material.MaterialPBRMetallicRoughness pbrMR;
            KHR_materials_pbrSpecularGlossiness pbrSG;
            // The metallic-roughness values and the specular-glossiness extension data are both
            // derived from the same Rhino material.
            Conversion.GetPBRMaterial(rhinoMaterial, out pbrMR, out pbrSG);

            // Double sided, so faces show whatever their winding.
            var material = new Material
            {
                DoubleSided = true,
                Name = rhinoMaterial.Name,
                PBRMetallicRoughness = pbrMR,
            };

            ImageMimeType texMimeType;
            int texId;
            // When the material has an enabled bitmap that can be found and encoded, the same
            // texture index and the optional transform extension go into both the base color slot
            // and the diffuse slot.
            if (AddMaterialTexture(rhinoMaterial, out texId, out texMimeType))
            {
                // KHR_texture_transform
                var texTransform = Conversion.GetTextureTransform(rhinoMaterial);
                var ext = default(Dictionary<string, Unknown>);
                if (texTransform != null)
                {
                    writer.AddExtensionUsed("KHR_texture_transform");
                    ext = new Dictionary<string, Unknown>
                    {
                        { "KHR_texture_transform", Unknown.FromObject(texTransform) }
                    };
                }

                pbrMR.BaseColorTexture = new Material.TextureInfo
                {
                    Index = texId,
                    Extensions = ext
                };

                pbrSG.DiffuseTexture = new Material.TextureInfo
                {
                    Index = texId,
                    Extensions = ext
                };

                // PNG textures can carry alpha, so the material switches to blending; JPEG
                // textures leave the alpha mode unchanged.
                if (texMimeType == ImageMimeType.PNG)
                {
                    material.AlphaMode = Material.MaterialAlphaMode.Blend;
                }
            }

            // Any Rhino transparency above zero also forces blending, whatever the texture.
            if (rhinoMaterial.Transparency > 0)
            {
                material.AlphaMode = Material.MaterialAlphaMode.Blend;
            }

            // Emission: Not exported.

            writer.AddExtensionUsed("KHR_materials_pbrSpecularGlossiness");
            // The specular-glossiness extension is serialized here, after its diffuse texture was
            // set above, so it includes that texture.
            material.Extensions = new Dictionary<string, Unknown>
            {
                { "KHR_materials_pbrSpecularGlossiness", Unknown.FromObject(pbrSG) }
            };

            // The key is stored only after writing, so the texture and extension work runs once
            // per Rhino material index.
            var index = writer.AddMaterial(material);
            materialIndexMap[name] = index;
            return index;
        }

        /// <summary>
        /// Use or reuse a color material
        /// </summary>
        protected int AddColorMaterial(Color color)
        {
            // The key comes from the Color's string form, so colors with the same string share one
            // material; for example, two polylines in the same red reuse the first index.
            var key = $"#ObjectColor_{color}";
            int existingMaterialIndex;
            if (materialIndexMap.TryGetValue(key, out existingMaterialIndex))
            {
                return existingMaterialIndex;
            }
            // An unlit material with the color as its base factor, so lines show their display
            // color without lighting.
            var index = writer.AddMaterial(new Material
            {
                PBRMetallicRoughness = new Material.MaterialPBRMetallicRoughness
                {
                    BaseColorFactor = Conversion.ToVec4(color)
                },
                Extensions = new Dictionary<string, Unknown>
                {
                    { "KHR_materials_unlit", Unknown.FromObject(new KHR_materials_unlit()) }
                }
            });

            writer.AddExtensionUsed("KHR_materials_unlit");
            materialIndexMap[key] = index;
            return index;
        }

        /// <summary>
        /// Use or reuse a color material
        /// </summary>
        protected int AddVertexColorMaterial()
        {
            // A fixed key that differs from the "#Material_" and "#ObjectColor_" keys, so all
            // point clouds share one material.
            var key = $"VertexColors_DC67E19D-706C-40A2-B7A3-EF5C2DB49082";
            int existingMaterialIndex;
            if (materialIndexMap.TryGetValue(key, out existingMaterialIndex))
            {
                return existingMaterialIndex;
            }
            // A white base factor multiplied by the vertex colors leaves the point colors as they
            // are, and the unlit extension keeps lighting from changing them.
            var index = writer.AddMaterial(new Material
            {
                PBRMetallicRoughness = new Material.MaterialPBRMetallicRoughness
                {
                    BaseColorFactor = Conversion.ToVec4(Color.White)
                },
                Extensions = new Dictionary<string, Unknown>
                {
                    { "KHR_materials_unlit", Unknown.FromObject(new KHR_materials_unlit()) }
                }
            });

            writer.AddExtensionUsed("KHR_materials_unlit");
            materialIndexMap[key] = index;
            return index;
        }

        /// <summary>
        /// Add the bitmap texture of a Rhino.Material as a glTF texture.
        /// </summary>
        /// <param name="material"></param>
        /// <returns></returns>
        protected bool AddMaterialTexture(Rhino.DocObjects.Material material, out int texId, out ImageMimeType mimeType)
        {
            // Only an enabled bitmap texture is exported; a missing or disabled one yields no
            // texture.
            var bitmapTexture = material.GetBitmapTexture();
            if (bitmapTexture == null || !bitmapTexture.Enabled)
            {
                texId = default(int);
                mimeType = default(ImageMimeType);
                return false;
            }

            var filename = bitmapTexture.FileName;

            string foundPath;
            // Asks the document's bitmap table to locate the stored file name; a null foundPath
            // means it was not found.
            doc.Bitmaps.Find(filename, true, out foundPath);

            if (foundPath == null)
            {
                // HashSet.Add returns false for a repeat, so each missing file name is reported
                // once per exporter.
                if (texWarnings.Add(filename))
                {
                    RhinoApp.WriteLine("Failed to find texture: " + filename);
                }

                texId = default(int);
                mimeType = default(ImageMimeType);
                return false;
            }

            byte[] imageData;
            // Textures are cached by resolved path, so materials that point at the same file share
            // one image and one texture.
            if (texMap.ContainsKey(foundPath))
            {
                var cachedTex = texMap[foundPath];
                texId = cachedTex.index;
                mimeType = cachedTex.mimeType;
                return true;
            }

            // This check is not cached, so an unreadable path is reported again for each material
            // that uses it.
            if (!File.Exists(foundPath))
            {
                RhinoApp.WriteLine("Could not access image: " + foundPath);
                mimeType = default(ImageMimeType);
                texId = default(int);
                return false;
            }

            // Re-encodes the image within the size limit, the power-of-two option and the JPEG
            // quality, and returns the chosen format; a failed encode gives no texture and no
            // cache entry.
            if (Conversion.EncodeImage(foundPath, settings.MaxImageDimension, settings.ForcePowerOfTwoImages, out mimeType, out imageData, settings.JpgQuality))
            {
                // The image is named by its file name with the extension, and the texture by the
                // name without it.
                var imgId = writer.AddImage(imageData, mimeType, Path.GetFileName(foundPath));
                texId = writer.AddTexture(imgId, Path.GetFileNameWithoutExtension(foundPath));

                var cachedTex = new CachedTexture
                {
                    mimeType = mimeType,
                    index = texId
                };

                texMap[foundPath] = cachedTex;

                return true;
            }

            texId = default(int);
            mimeType = default(ImageMimeType);
            return false;
        }

        /// <summary>
        /// Add a single Rhino object to the glTF scene and return its node index.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        protected int? AddRhinoObject(RhinoObject obj, Transform globalXfm)
        {
            // Kinds are tried in a fixed order (block instance, mesh, polyline, point cloud) and
            // the first that yields geometry wins, so an object that meshes is never exported as a
            // polyline.
            var instance = obj as InstanceObject;
            if (instance != null)
            {
                // A block instance produces many nodes, and none of them is returned.
                AddInstanceObject(instance, globalXfm, false);
                return null;
            }


            var mesh = Conversion.ExtractMesh(obj, meshingParameters);
            if (mesh != null)
            {
                return AddMeshObject(mesh, obj.Attributes, globalXfm);
            }

            var line = Conversion.ExtractPolyline(obj, settings);
            if (line != null)
            {
                return AddPolylineObject(line, obj.Attributes, globalXfm);
            }

            var cloud = Conversion.ExtractPointCloud(obj);
            if (cloud != null)
            {
                return AddPointCloudObject(cloud, obj.Attributes, globalXfm);
            }

            // Objects of none of these kinds add nothing.
            return null;
        }

        protected int AddMeshAndMaterial(Mesh mesh, ObjectAttributes attributes, Transform xfm)
        {
            // The mesh is transformed in place, so the caller's mesh is changed.
            mesh.Transform(xfm);

            var matIndex = AddObjectMaterial(attributes);
            GeometryCount++;

            // A negative DracoCompression turns Draco off, and meshes with fewer vertices than
            // MinVerticesForDraco are written uncompressed.
            if (settings.DracoCompression >= 0 && mesh.Vertices.Count >= settings.MinVerticesForDraco)
            {
                // Reverses the setting's scale: a setting of 7 becomes 3 and a setting of 0
                // becomes 10, and the same value goes into both trailing arguments.
                var dracoCompression = 10 - settings.DracoCompression; // we're inverted.
                // Both paths send the same indices, positions, normals and vertex colors. Texture
                // coordinates are sent only when the attributes' material needs them in doc, and
                // an empty object name is sent as null.
                return KHR_draco_mesh_compression_extension.AddDracoMesh(writer,
                    Conversion.GetIndices(mesh),
                    Conversion.GetVertices(mesh),
                    matIndex,
                    string.IsNullOrEmpty(attributes.Name) ? null : attributes.Name,
                    Conversion.GetNormals(mesh),
                    Conversion.GetVertexColors(mesh),
                    Conversion.RequiresTextureCoordinates(attributes, doc) ? Conversion.GetTextureCoordinates(mesh) : null,
                    dracoCompression, dracoCompression);
            }
            else
            {
                return writer.AddMesh(
                    Conversion.GetIndices(mesh),
                    Conversion.GetVertices(mesh),
                    matIndex,
                    string.IsNullOrEmpty(attributes.Name) ? null : attributes.Name,
                    Conversion.GetNormals(mesh),
                    Conversion.GetVertexColors(mesh),
                    Conversion.RequiresTextureCoordinates(attributes, doc) ? Conversion.GetTextureCoordinates(mesh) : null);
            }
        }

        protected int AddPolylineAndMaterial(Polyline p, ObjectAttributes attributes, Transform xfm)
        {
            // Transformed in place before its vertices are read.
            p.Transform(xfm);
            // Polylines take a flat unlit color material rather than the object's Rhino material.
            var matIndex = AddObjectColorMaterial(attributes);
            GeometryCount++;

            return writer.AddPolylineMesh(
                Conversion.GetVertices(p),
                matIndex,
                string.IsNullOrEmpty(attributes.Name) ? null : attributes.Name,
                null);
        }

        protected int AddPolylinesAndMaterial(IEnumerable<Polyline> pls, ObjectAttributes attributes, Transform xfm)
        {
            // A single polyline takes the single-polyline path; several are merged into one
            // line-segment mesh, so a group costs one mesh.
            if (pls.Count() == 1)
            {
                return AddPolylineAndMaterial(pls.First(), attributes, xfm);
            }

            // Every polyline is transformed before any vertices are collected.
            foreach (var p in pls)
            {
                p.Transform(xfm);
            }

            var matIndex = AddObjectColorMaterial(attributes);

            var verts = new List<float>();
            // GetLinesVertices turns each polyline into floats for its segment endpoints, appended
            // polyline after polyline in the group's order.
            foreach (var p in pls)
            {
                verts.AddRange(Conversion.GetLinesVertices(p));
            }
            // Counted once for the whole merged group.
            GeometryCount++;
            return writer.AddLinesMesh(verts.ToArray(),
                matIndex,
                string.IsNullOrEmpty(attributes.Name) ? null : attributes.Name,
                null);
        }

        /// <summary>
        /// Adds the mesh and places one node for it under the node of the object's layer, creating
        /// that layer's node chain if needed; returns the node index.
        /// </summary>
        protected int AddMeshObject(Mesh m, ObjectAttributes attr, Transform xfm)
        {
            int meshId = AddMeshAndMaterial(m, attr, xfm);

            int parentId = EnsureLayerHierarchy(doc.Layers[attr.LayerIndex].Id);
            return writer.AddMeshNode(parentId, meshId);
        }

        /// <summary>
        /// Same as AddMeshObject, for a single polyline.
        /// </summary>
        protected int AddPolylineObject(Polyline m, ObjectAttributes attr, Transform xfm)
        {
            int meshId = AddPolylineAndMaterial(m, attr, xfm);

            int parentId = EnsureLayerHierarchy(doc.Layers[attr.LayerIndex].Id);
            return writer.AddMeshNode(parentId, meshId);
        }

        /// <summary>
        /// Same as AddMeshObject, for a polyline group merged into one mesh.
        /// </summary>
        protected int AddPolylinesObject(IEnumerable<Polyline> m, ObjectAttributes attr, Transform xfm)
        {
            int meshId = AddPolylinesAndMaterial(m, attr, xfm);

            int parentId = EnsureLayerHierarchy(doc.Layers[attr.LayerIndex].Id);
            return writer.AddMeshNode(parentId, meshId);
        }

        /// <summary>
        /// Point clouds always use the shared vertex-color material, whatever the object's material
        /// or color.
        /// </summary>
        protected int AddPointCloud(PointCloud cloud, ObjectAttributes attr, Transform xfm)
        {
            cloud.Transform(xfm);
            int matIndex = AddVertexColorMaterial();
            GeometryCount++;

            // Same Draco rule as for meshes, with the point count as the threshold.
            if (settings.DracoCompression >= 0 && cloud.Count >= settings.MinVerticesForDraco)
            {
                var dracoCompression = 10 - settings.DracoCompression; // we're inverted.
                return KHR_draco_mesh_compression_extension.AddDracoPointCloud(writer, 
                    Conversion.GetVertices(cloud), matIndex, string.IsNullOrEmpty(attr.Name) ? null : attr.Name,
                    null, Conversion.GetVertexColors(cloud), dracoCompression, dracoCompression);
            }
            else
            {
                return writer.AddPointCloudMesh(Conversion.GetVertices(cloud), matIndex,
                    string.IsNullOrEmpty(attr.Name) ? null : attr.Name, Conversion.GetVertexColors(cloud), null);
            }
        }

        /// <summary>
        /// Returns the index of the new point cloud node under its layer.
        /// </summary>
        protected int AddPointCloudObject(PointCloud cloud, ObjectAttributes attributes, Transform xfm)
        {
            int pcIndex = AddPointCloud(cloud, attributes, xfm);

            int parentId = EnsureLayerHierarchy(doc.Layers[attributes.LayerIndex].Id);
            return writer.AddMeshNode(parentId, pcIndex);
        }

        // Layers

        /// <summary>
        /// Ensure the scene node hierarchy for the layer.
        /// </summary>
        protected int EnsureLayerHierarchy(Guid layerId)
        {
            int existingNodeIndex;
            // A cached layer returns at once, so each layer gets exactly one node however many
            // objects use it.
            if (LayerNodeMap.TryGetValue(layerId, out existingNodeIndex))
            {
                return existingNodeIndex;
            }

            // The FindLayer result is used right away, so the id must name a layer in doc.
            var layer = Conversion.FindLayer(layerId, doc);
            // Top-level layers become root nodes of scene 0.
            if (layer.ParentLayerId == Guid.Empty)
            {
                var nodeId = writer.AddNodeToScene(0, layer.Name);
                LayerNodeMap.Add(layerId, nodeId);

                return nodeId;
            }
            else
            {
                // Parents are ensured first by recursion, so the chain is built from the top down.
                // For example, for layer B under A with neither mapped, A is added to the scene,
                // then B as a child of A, and both ids are cached.
                var parentNodeId = EnsureLayerHierarchy(layer.ParentLayerId);
                var nodeId = writer.AddNodeChild(parentNodeId, layer.Name);
                LayerNodeMap.Add(layerId, nodeId);

                return nodeId;
            }
        }

        /// <summary>
        /// Ensure nodes for all layers, even those that are unused
        /// </summary>
        protected void AddAllLayers(params RhinoObject[][] objects)
        {
            // Collects the distinct layer indices of the given objects; only those layers, and
            // their parents, get nodes here.
            var indicesUsed = new HashSet<int>();
            foreach (var objs in objects)
            {
                foreach (var obj in objs)
                {
                    indicesUsed.Add(obj.Attributes.LayerIndex);
                }
            }

            // Walking the layers by SortIndex creates the nodes in that order; parent layers
            // missing from the used set are still created through EnsureLayerHierarchy.
            foreach (var layer in doc.Layers.OrderBy(layer => layer.SortIndex))
            {
                if (indicesUsed.Contains(layer.LayerIndex))
                {
                    EnsureLayerHierarchy(layer.Id);
                }
            }
        }

        // Instances and Blocks

        /// <summary>
        /// Traverses block of blocks. Returns the instance definition meshes in world coordinates.
        /// </summary>
        protected List<CachedInstance> EnsureInstanceDefinitionRecursive(InstanceObject instance, Transform globalXfm, Transform previous, bool reduceDrawCalls)
        {
            var retval = new List<CachedInstance>();
            // Accumulates the chain: previous holds the product of the enclosing block transforms,
            // and this instance's own is applied on top. For example, a block moved to x=5 inside
            // one moved to x=10 ends at x=15.
            var xfm = previous * instance.InstanceXform;

            // glTF nodes carry only translation, rotation and scale, so a transform outside that
            // form can't go on a node; such an instance is exploded and its geometry baked in
            // instead.
            if (!Conversion.IsTRS(xfm))
            {
                // This could be a mirrored transform due to spec.
                // According to: https://github.com/KhronosGroup/glTF/issues/857

                if (!hasWarnedAboutSkewedInstances)
                {
                    RhinoApp.WriteLine("Meshed a block instance because the transform was skewed or mirrored.");
                    hasWarnedAboutSkewedInstances = true;
                }

                RhinoObject[] objects; ObjectAttributes[] attrs; Transform[] xfms;
                // Passing true flattens nested blocks, returning each piece with its attributes
                // and the transform that places it.
                instance.Explode(true, out objects, out attrs, out xfms);

                if (settings.ReduceDrawCalls)
                {
                    List<JoinedObject> joinedObjects;
                    List<InstanceObject> instanceObjects;

                    // The pieces' transforms are passed to the join, so the joined geometry
                    // arrives already placed.
                    JoinedObject.JoinObjectsByAttribute(objects, attrs, xfms, settings, meshingParameters, out joinedObjects, out instanceObjects);

                    foreach (var joinedObject in joinedObjects)
                    {
                        switch (joinedObject.Type)
                        {
                            case JoinedObject.ObjectGltfType.Mesh:
                                // The document transform is applied to the geometry here; each
                                // cached entry carries only previous, because this instance's
                                // transform is already in the geometry.
                                var meshId = AddMeshAndMaterial(joinedObject.Mesh, joinedObject.Attributes, globalXfm);
                                retval.Add(new CachedInstance
                                {
                                    Attributes = joinedObject.Attributes,
                                    Index = meshId,
                                    Xfm = previous,
                                });
                                break;
                            case JoinedObject.ObjectGltfType.PointCloud:
                                foreach (var pointCloud in joinedObject.PointClouds)
                                {
                                    var pcId = AddPointCloud(pointCloud, joinedObject.Attributes, globalXfm);
                                    retval.Add(new CachedInstance
                                    {
                                        Attributes = joinedObject.Attributes,
                                        Index = pcId,
                                        Xfm = previous,
                                    });
                                }

                                break;
                            case JoinedObject.ObjectGltfType.Polyline:
                                var lineId = AddPolylinesAndMaterial(joinedObject.Polylines, joinedObject.Attributes, globalXfm);
                                retval.Add(new CachedInstance
                                {
                                    Attributes = joinedObject.Attributes,
                                    Index = lineId,
                                    Xfm = previous,
                                });
                                break;
                            default:
                                break;
                        }
                    }
                }
                else
                {
                    for (var i = 0; i < objects.Length; i++)
                    {
                        var obj = objects[i];
                        var objAttr = attrs[i];
                        var objXfm = xfms[i];

                        // Same kind order as AddRhinoObject; each piece is moved by its exploded
                        // transform before the document transform is applied.
                        var mesh = Conversion.ExtractMesh(obj, meshingParameters);
                        if (mesh != null)
                        {
                            mesh.Transform(objXfm);
                            var meshId = AddMeshAndMaterial(mesh, objAttr, globalXfm);
                            retval.Add(new CachedInstance
                            {
                                Attributes = objAttr,
                                Index = meshId,
                                Xfm = previous,
                            });

                            continue;
                        }

                        var line = Conversion.ExtractPolyline(obj, settings);
                        if (line != null)
                        {
                            line.Transform(objXfm);
                            var lineId = AddPolylineAndMaterial(line, objAttr, globalXfm);
                            retval.Add(new CachedInstance
                            {
                                Attributes = objAttr,
                                Index = lineId,
                                Xfm = previous,
                            });

                            continue;
                        }

                        var cloud = Conversion.ExtractPointCloud(obj);
                        if (cloud != null)
                        {
                            cloud.Transform(objXfm);
                            var cloudId = AddPointCloud(cloud, objAttr, globalXfm);
                            retval.Add(new CachedInstance
                            {
                                Attributes = objAttr,
                                Index = cloudId,
                                Xfm = previous,
                            });
                        }
                    }
                }

                return retval;
            }

            // Is not skewed, we can continue with the usual treatment.

            var objs = instance.InstanceDefinition.GetObjects();

            // In the TRS case the definition geometry is added in definition space and placed by
            // the node transforms.
            if (settings.ReduceDrawCalls)
            {
                // Nested blocks recurse with xfm as their previous, so they pick up this
                // instance's placement; this runs for every instance, whether or not its
                // definition is cached.
                foreach (var nestedInstance in objs.Where(obj => obj is InstanceObject).Cast<InstanceObject>())
                {
                    retval.AddRange(EnsureInstanceDefinitionRecursive(nestedInstance, globalXfm, xfm, reduceDrawCalls));
                }

                // Check if already joined
                List<CachedInstance> existingChildren;
                // A definition that was already joined reuses its mesh indices, with this
                // instance's xfm in place of the stored one.
                if (instanceJoinedChildrenMap.TryGetValue(instance.InstanceDefinition.Id, out existingChildren))
                {
                    foreach (var existingChild in existingChildren)
                    {
                        retval.Add(new CachedInstance
                        {
                            Attributes = existingChild.Attributes,
                            Index = existingChild.Index,
                            Xfm = xfm
                        });
                    }
                }
                else
                {
                    List<JoinedObject> joinedObjects;
                    List<InstanceObject> instanceObjects;

                    // Joined in definition space; the instances it returns are not used, since the
                    // loop above already handled nested blocks.
                    JoinedObject.JoinObjectsByAttribute(objs, null, null, settings, meshingParameters, out joinedObjects, out instanceObjects);

                    var newlyDefinedChildren = new List<CachedInstance>();

                    foreach (var joinedObject in joinedObjects)
                    {
                        if (joinedObject.Type == JoinedObject.ObjectGltfType.Mesh)
                        {
                            var meshId = AddMeshAndMaterial(joinedObject.Mesh, joinedObject.Attributes, globalXfm);
                            var definedChild = new CachedInstance
                            {
                                Attributes = joinedObject.Attributes,
                                Index = meshId,
                                Xfm = xfm,
                            };

                            newlyDefinedChildren.Add(definedChild);
                            retval.Add(definedChild);
                        }
                        else if (joinedObject.Type == JoinedObject.ObjectGltfType.Polyline)
                        {
                            var lineId = AddPolylinesAndMaterial(joinedObject.Polylines, joinedObject.Attributes, globalXfm);
                            var definedChild = new CachedInstance
                            {
                                Attributes = joinedObject.Attributes,
                                Index = lineId,
                                Xfm = xfm,
                            };

                            newlyDefinedChildren.Add(definedChild);
                            retval.Add(definedChild);
                        }
                        else if (joinedObject.Type == JoinedObject.ObjectGltfType.PointCloud)
                        {
                            foreach (var pointCloud in joinedObject.PointClouds)
                            {
                                var cloudId = AddPointCloud(pointCloud, joinedObject.Attributes, globalXfm);
                                var definedChild = new CachedInstance
                                {
                                    Attributes = joinedObject.Attributes,
                                    Index = cloudId,
                                    Xfm = xfm,
                                };

                                newlyDefinedChildren.Add(definedChild);
                                retval.Add(definedChild);
                            }
                        }
                    }

                    // Cached by definition id; a definition whose objects yield nothing caches an
                    // empty list and is not joined again.
                    instanceJoinedChildrenMap.Add(instance.InstanceDefinition.Id, newlyDefinedChildren);
                }
            }
            else
            {
                // Without joining, each definition object is cached on its own by object id in
                // instanceObjectMap.
                foreach (var obj in instance.InstanceDefinition.GetObjects())
                {
                    var nestedInstance = obj as InstanceObject;
                    if (nestedInstance != null)
                    {
                        retval.AddRange(EnsureInstanceDefinitionRecursive(nestedInstance, globalXfm, xfm, reduceDrawCalls));
                    }
                    else
                    {
                        int index;
                        // An object already converted reuses its mesh index, placed with this
                        // instance's transform.
                        if (instanceObjectMap.TryGetValue(obj.Id, out index))
                        {
                            retval.Add(new CachedInstance
                            {
                                Attributes = obj.Attributes,
                                Index = index,
                                Xfm = xfm,
                            });

                            continue;
                        }

                        // Same kind order as AddRhinoObject; the new index is cached by object id,
                        // and an object of no handled kind adds nothing.
                        var mesh = Conversion.ExtractMesh(obj, meshingParameters);
                        if (mesh != null)
                        {
                            var meshId = AddMeshAndMaterial(mesh, obj.Attributes, globalXfm);
                            instanceObjectMap.Add(obj.Id, meshId);
                            retval.Add(new CachedInstance
                            {
                                Attributes = obj.Attributes,
                                Index = meshId,
                                Xfm = xfm,
                            });

                            continue;
                        }

                        var line = Conversion.ExtractPolyline(obj, settings);
                        if (line != null)
                        {
                            var lineId = AddPolylineAndMaterial(line, obj.Attributes, globalXfm);
                            instanceObjectMap.Add(obj.Id, lineId);
                            retval.Add(new CachedInstance
                            {
                                Attributes = obj.Attributes,
                                Index = lineId,
                                Xfm = xfm,
                            });

                            continue;
                        }

                        var cloud = Conversion.ExtractPointCloud(obj);
                        if (cloud != null)
                        {
                            var cloudId = AddPointCloud(cloud, obj.Attributes, globalXfm);
                            instanceObjectMap.Add(obj.Id, cloudId);
                            retval.Add(new CachedInstance
                            {
                                Attributes = obj.Attributes,
                                Index = cloudId,
                                Xfm = xfm,
                            });

                            continue;
                        }
                    }
                }
            }

            return retval;
        }

        protected void AddInstanceObject(InstanceObject obj, Transform globalXfm, bool reduceDrawCalls)
        {
            // Each returned piece becomes its own node; previous starts at identity for a
            // top-level instance.
            foreach (var instance in EnsureInstanceDefinitionRecursive(obj, globalXfm, Transform.Identity, reduceDrawCalls))
            {
                var isUseInstanceDefinitionLayer = settings.UseInstanceDefinitionLayer;
                // When UseInstanceDefinitionLayer is set, each piece goes under its definition
                // object's layer; otherwise every piece goes under the instance object's layer.
                var tgtLayerIndex = isUseInstanceDefinitionLayer ? instance.Attributes.LayerIndex : obj.Attributes.LayerIndex;
                var parentId = EnsureLayerHierarchy(doc.Layers[tgtLayerIndex].Id);

                // Convert transform
                // > The node value is (Mihi x A x Miho^-1)^-1. Since each item is its own (unique) glTF node.
                var xfm = instance.Xfm;

                // Convert rotation
                // >> Express a rotation T in quaternions
                var m = Plane.WorldXY;
                // Transforming the world XY plane by xfm and measuring the rotation from the
                // original plane yields the rotation part of the transform.
                m.Transform(xfm);
                var q = Quaternion.Rotation(Plane.WorldXY, m);

                // Convert translation
                var pos = Conversion.GetPosition(xfm);

                // Convert scale
                var scale = Conversion.GetScale(instance.Xfm, true);

                // Counted once per node, on top of the count from creating the shared mesh.
                GeometryCount++;
                // Parts equal to identity are left null and so omitted. Translation is written
                // only when the position isn't the origin, and is converted through globalXfm.
                // Rotation is written only when the quaternion has a vector part, and scale only
                // when some axis differs from 1. For example, a pure move by (5,0,0) writes only
                // Translation.
                writer.AddNodeChild(parentId, new Gltf.Net.Schema.Node
                {
                    Mesh = instance.Index,
                    Translation = pos != Point3d.Origin ? Conversion.ToVec3(pos, globalXfm) : null,
                    Rotation = q.IsScalar ? null : Conversion.ToVec4(q, true),
                    Scale = (scale.X != 1 || scale.Y != 1 || scale.Z != 1) ? new Vec3((float)scale.X, (float)scale.Y, (float)scale.Z) : null
                });
            }
        }
    }
}
