using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bridavio.Publish.Rhino3d.GltfExport
{
    /**
     * Collects the document's objects per scene and turns them into the entries the Writer writes.
     */
    internal class Parser
    {
        /// <summary>
        /// Each object is kept once, in first-seen order. objectScenes, keyed by object Id, lists
        /// every scene it was added to.
        /// </summary>
        private readonly List<RhinoObject> objects = new List<RhinoObject>();
        private readonly Dictionary<Guid, List<string>> objectScenes = new Dictionary<Guid, List<string>>();

        public List<string> Scenes { get; } = new List<string>();

        public int GeometryCount => this.objects.Count;

        /**
         * Adds the objects visible now (optionally only the selected ones) as members of the scene.
         */
        public void AddDocument(RhinoDoc doc, string sceneName, bool selectedOnly = false)
        {
            // Adding the same scene name twice does not duplicate it.
            if (!this.Scenes.Contains(sceneName))
            {
                this.Scenes.Add(sceneName);
            }

            foreach (RhinoObject obj in doc.Objects)
            {
                // IsSelected(false) returning 0 means not selected.
                if (!obj.Visible || (selectedOnly && obj.IsSelected(false) == 0) || !IsExportable(obj))
                {
                    continue;
                }

                // An object already collected for another scene is not added again. It only gains
                // this scene name.
                if (!this.objectScenes.TryGetValue(obj.Id, out var scenes))
                {
                    scenes = new List<string>();
                    this.objectScenes.Add(obj.Id, scenes);
                    this.objects.Add(obj);
                }

                if (!scenes.Contains(sceneName))
                {
                    scenes.Add(sceneName);
                }
            }
        }

        /**
         * One entry per collected object, plus the objects of every block definition in use,
         * once each, owned by their definition.
         */
        public void ProcessInstances(out List<IComparableRhinoObject> comparableObjects)
        {
            comparableObjects = new List<IComparableRhinoObject>();
            var definitions = new Dictionary<Guid, List<ComparableRhinoObject>>();
            // The message is printed at most once per call, however many instances are exploded.
            bool hasWarnedAboutSkewedInstances = false;

            foreach (RhinoObject obj in this.objects)
            {
                var scenes = this.objectScenes[obj.Id];
                if (obj is InstanceObject instance && !IsTRS(instance.InstanceDefinition, instance.InstanceXform))
                {
                    // glTF nodes can't hold a skewed or mirrored transform, its own or a nested block's combined one.
                    if (!hasWarnedAboutSkewedInstances)
                    {
                        RhinoApp.WriteLine("Meshed a block instance because the transform was skewed or mirrored.");
                        hasWarnedAboutSkewedInstances = true;
                    }

                    // Exploded pieces carry their world transform and have no owner id, so they
                    // are exported as ordinary objects.
                    comparableObjects.AddRange(Explode(instance, scenes));
                    continue;
                }

                if (obj is InstanceObject reference && !AddDefinition(reference.InstanceDefinition, scenes, definitions, comparableObjects))
                {
                    // Nothing in the block is exported, as with its objects themselves.
                    continue;
                }

                // Instance references reach here only when their definition has exportable
                // content.
                comparableObjects.Add(Create(obj, obj.Attributes, Transform.Identity, scenes, null));
            }
        }

        /**
         * Replaces every block instance by its definition's objects, transformed.
         */
        public static void ExplodeInstances(List<IComparableRhinoObject> comparableObjects)
        {
            var exploded = new List<IComparableRhinoObject>();
            foreach (IComparableRhinoObject obj in comparableObjects)
            {
                // After exploding, the definition-owned entries would have nothing left to
                // reference them.
                if (obj.InstanceDefinitionOwnerId.HasValue)
                {
                    // Definition objects are no longer referenced.
                    continue;
                }

                if (obj is ComparableInstanceReference reference)
                {
                    exploded.AddRange(Explode(reference.InstanceObject, reference.Scenes));
                }
                else
                {
                    exploded.Add(obj);
                }
            }

            comparableObjects.Clear();
            comparableObjects.AddRange(exploded);
        }

        /**
         * Replaces every object by its mesh, polylines or point cloud; objects without such geometry go.
         */
        public static void ExtractGeometry(List<IComparableRhinoObject> comparableObjects, Settings settings)
        {
            // SimplePlanes and GridMinCount 0 are set on the shared preset before every object is
            // meshed.
            var meshingParameters = settings.UseFineMesh ? MeshingParameters.Smooth : MeshingParameters.Coarse;
            meshingParameters.SimplePlanes = true;
            meshingParameters.GridMinCount = 0;

            // Walks backwards so RemoveAt does not shift entries not yet visited. Entries that are
            // not ComparableObject are left as they are.
            for (int i = comparableObjects.Count - 1; i >= 0; i--)
            {
                if (comparableObjects[i] is ComparableObject obj)
                {
                    var geometry = ExtractGeometry(obj, meshingParameters, settings);
                    if (geometry == null)
                    {
                        comparableObjects.RemoveAt(i);
                    }
                    else
                    {
                        comparableObjects[i] = geometry;
                    }
                }
            }
        }

        /**
         * Joins the entries that compare equal into one.
         */
        public static void MergeComparableGeometry(List<IComparableRhinoObject> comparableObjects)
        {
            var merged = new List<ComparableRhinoObject>();
            // Every entry must be a ComparableRhinoObject or this cast throws. Each entry merges
            // into the first earlier survivor that accepts it, so output order follows first
            // appearance. The work is quadratic in the entry count.
            foreach (ComparableRhinoObject obj in comparableObjects)
            {
                var target = merged.FirstOrDefault(x => x.CanMergeWith(obj));
                if (target != null)
                {
                    target.Merge(obj);
                }
                else
                {
                    merged.Add(obj);
                }
            }

            comparableObjects.Clear();
            comparableObjects.AddRange(merged);
        }

        private static bool IsExportable(RhinoObject obj) =>
            obj is MeshObject || obj is BrepObject || obj is SurfaceObject || obj is ExtrusionObject
            || obj is CurveObject || obj is PointCloudObject || obj is InstanceObject;

        /// <summary>
        /// scenes is copied, because AddDefinition later appends to an entry's Scenes and must not
        /// change the caller's list.
        /// </summary>
        private static ComparableRhinoObject Create(RhinoObject obj, ObjectAttributes attributes, Transform transform, List<string> scenes, Guid? ownerId)
        {
            ComparableRhinoObject comparable;
            if (obj is InstanceObject instance)
            {
                comparable = new ComparableInstanceReference()
                {
                    InstanceObject = instance,
                    InstanceTransform = instance.InstanceXform,
                    DefinitionId = instance.InstanceDefinition.Id,
                };
            }
            else
            {
                comparable = new ComparableObject()
                {
                    Object = obj,
                    Attributes = attributes,
                    Transform = transform,
                };
            }

            comparable.LayerIndex = attributes.LayerIndex;
            comparable.Scenes = new List<string>(scenes);
            comparable.InstanceDefinitionOwnerId = ownerId;
            return comparable;
        }

        /// <summary>
        /// The check follows nested blocks with the combined transform. Example: a mirrored inner
        /// block inside an unmirrored outer one fails, because the product is not TRS.
        /// </summary>
        private static bool IsTRS(InstanceDefinition definition, Transform transform) =>
            Conversion.IsTRS(transform) && definition.GetObjects().OfType<InstanceObject>()
                .All(nested => IsTRS(nested.InstanceDefinition, transform * nested.InstanceXform));

        /**
         * False when the definition holds nothing exportable, through its nested blocks.
         */
        private static bool AddDefinition(InstanceDefinition definition, List<string> scenes,
            Dictionary<Guid, List<ComparableRhinoObject>> definitions, List<IComparableRhinoObject> comparableObjects)
        {
            if (!definitions.TryGetValue(definition.Id, out var entries))
            {
                entries = new List<ComparableRhinoObject>();
                // Registered before its objects are walked. If the same definition comes up again
                // during that walk, it finds this list, which is still empty, and reports false
                // instead of recursing.
                definitions.Add(definition.Id, entries);
                foreach (RhinoObject obj in definition.GetObjects().Where(IsExportable))
                {
                    if (obj is InstanceObject nested && !AddDefinition(nested.InstanceDefinition, scenes, definitions, comparableObjects))
                    {
                        continue;
                    }

                    entries.Add(Create(obj, obj.Attributes, Transform.Identity, scenes, definition.Id));
                }

                // Nested definitions were added during the loop above, so their entries come
                // before this definition's entries.
                comparableObjects.AddRange(entries);
            }
            else
            {
                // Already added for another instance: it is also shown in this instance's scenes.
                foreach (ComparableRhinoObject entry in entries)
                {
                    // Scenes are appended only if missing, so repeated uses do not create
                    // duplicates.
                    entry.Scenes.AddRange(scenes.Except(entry.Scenes).ToList());
                }

                foreach (ComparableInstanceReference nested in entries.OfType<ComparableInstanceReference>())
                {
                    AddDefinition(nested.InstanceObject.InstanceDefinition, scenes, definitions, comparableObjects);
                }
            }

            return entries.Count > 0;
        }

        private static IEnumerable<ComparableRhinoObject> Explode(InstanceObject instance, List<string> scenes)
        {
            // Pieces come with per-piece attributes and world transforms. Only exportable pieces
            // are kept.
            instance.Explode(true, out var pieces, out var attributes, out var transforms);
            for (int i = 0; i < pieces.Length; i++)
            {
                if (IsExportable(pieces[i]))
                {
                    yield return Create(pieces[i], attributes[i], transforms[i], scenes, null);
                }
            }
        }

        private static ComparableRhinoObject ExtractGeometry(ComparableObject obj, MeshingParameters meshingParameters, Settings settings)
        {
            ComparableRhinoObject geometry;
            Mesh mesh;
            Polyline polyline;
            PointCloud pointCloud;
            if ((mesh = Conversion.ExtractMesh(obj.Object, meshingParameters)) != null)
            {
                // Mesh transforms are skipped for identity. Polylines and point clouds are always
                // transformed.
                if (obj.Transform != Transform.Identity)
                {
                    mesh.Transform(obj.Transform);
                }

                geometry = new ComparableMesh() { Geometry = mesh, RenderMaterial = obj.Object.RenderMaterial };
            }
            else if ((polyline = Conversion.ExtractPolyline(obj.Object, settings)) != null)
            {
                polyline.Transform(obj.Transform);
                geometry = new ComparablePolyline()
                {
                    Geometry = new List<Polyline> { polyline },
                    Color = Conversion.GetObjectColor(obj.Attributes, obj.Object.Document),
                };
            }
            else if ((pointCloud = Conversion.ExtractPointCloud(obj.Object)) != null)
            {
                pointCloud.Transform(obj.Transform);
                geometry = new ComparablePointCloud() { Geometry = pointCloud };
            }
            else
            {
                return null;
            }

            geometry.LayerIndex = obj.LayerIndex;
            // The Scenes list is shared with the source entry, not copied.
            geometry.Scenes = obj.Scenes;
            geometry.InstanceDefinitionOwnerId = obj.InstanceDefinitionOwnerId;
            return geometry;
        }
    }
}
