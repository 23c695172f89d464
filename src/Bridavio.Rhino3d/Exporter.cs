/*
 * Turns a Rhino document into a glTF or GLB file in six prompted stages. It collects objects into
 * a parser, resolves block instances, converts geometry, optionally merges it to reduce draw
 * calls, builds the glTF structure with the document's coordinate transform, and writes the file.
 * When named layer states are requested, each saved state is collected as its own scene, and the
 * document's layer visibility is put back afterwards. RhinoApp.Wait between stages lets the prompt
 * text update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Gltf.Net;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.FileIO;
using Bridavio.Publish.Rhino3d.GltfExport;

namespace Bridavio.Publish.Rhino3d
{
    public class Exporter
    {
        // @return success of export operation
        public static bool ExportDocument(RhinoDoc rhinoDoc, string path, BridavioSettings settings, bool selectedOnly = false, bool exportNamedLayerStates = false)
        {
            RhinoApp.SetCommandPrompt("[1/6] Collecting");

            var parser = new Parser();
            if (exportNamedLayerStates)
            {
                AddDocumentNamedLayerStates(parser, rhinoDoc);
            }
            else
            {
                parser.AddDocument(rhinoDoc, "Rhino", selectedOnly);
            }

            // If nothing was collected, for example from an empty selection, it returns false, so
            // callers treat it as a cancel and no file is written.
            if (parser.GeometryCount == 0)
            {
                RhinoApp.WriteLine("Export cancelled because no geometry was found.");
                return false;
            }

            RhinoApp.SetCommandPrompt("[2/6] Instancing");
            RhinoApp.Wait();

            parser.ProcessInstances(out List<IComparableRhinoObject> comparableGeometry);

            RhinoApp.SetCommandPrompt("[3/6] Converting");
            RhinoApp.Wait();
            // Layer-state exports always explode block instances, whatever the setting.
            if (settings.ExplodeBlockInstances || exportNamedLayerStates)
            {
                Parser.ExplodeInstances(comparableGeometry);
            }

            Parser.ExtractGeometry(comparableGeometry, settings);

            if (settings.ReduceDrawCalls)
            {
                RhinoApp.SetCommandPrompt("[4/6] Merging");
                RhinoApp.Wait();
                Parser.MergeComparableGeometry(comparableGeometry);
            }

            RhinoApp.SetCommandPrompt("[5/6] Formatting");
            RhinoApp.Wait();

            var coordinateTransform = Conversion.CoordinateTransform(rhinoDoc);
            Gltf.Net.Writer gltfWriter = GltfExport.Writer.CreateGltf(rhinoDoc, comparableGeometry, parser.Scenes, settings, coordinateTransform);

            RhinoApp.SetCommandPrompt("[6/6] Writing");
            RhinoApp.Wait();

            if (settings.Binary)
            {
                File.WriteAllBytes(path, gltfWriter.ToBinary());
            }
            else
            {
                File.WriteAllText(path, gltfWriter.ToJson(settings.PrettyPrint));
            }
            return true;
        }

        /// <summary>
        /// Snapshot of one layer's visibility, and of whether it was the current layer, used to
        /// restore the document after stepping through the layer states.
        /// </summary>
        private struct LayerVisibility
        {
            public int Index;
            public bool IsVisible;
            public bool PersistentVisibility;
            public bool IsDefault;
        }

        private static void AddDocumentNamedLayerStates(Parser parser, RhinoDoc doc)
        {
            bool redrawEnabled = doc.Views.RedrawEnabled;
            doc.Views.RedrawEnabled = false;

            var visibilityStates = new Dictionary<Layer, LayerVisibility>();
            // The snapshot must be taken before any state is restored, because each Restore below
            // changes visibility and the current layer.
            foreach (Layer layer in doc.Layers)
            {
                visibilityStates[layer] = new LayerVisibility
                {
                    IsVisible = layer.IsVisible,
                    PersistentVisibility = layer.GetPersistentVisibility(),
                    IsDefault = layer.Id == doc.Layers.CurrentLayer.Id,
                    Index = layer.Index
                };
            }

            // States are visited in name order, so the zero-padded names from the sequence command
            // come out in order. Each state is restored, then the document is added as a scene
            // named after it.
            foreach (var name in doc.NamedLayerStates.Names.OrderBy(x => x))
            {
                doc.NamedLayerStates.Restore(name, RestoreLayerProperties.Current | RestoreLayerProperties.Visible);
                parser.AddDocument(doc, name);
            }

            foreach (var visibilityState in visibilityStates)
            {
                // Puts back both kinds of visibility and makes the originally current layer
                // current again.
                visibilityState.Key.SetPersistentVisibility(visibilityState.Value.PersistentVisibility);
                visibilityState.Key.IsVisible = visibilityState.Value.IsVisible;
                if (visibilityState.Value.IsDefault)
                {
                    doc.Layers.SetCurrentLayerIndex(visibilityState.Value.Index, true);
                }
            }

            doc.Views.RedrawEnabled = redrawEnabled;
        }
    }
}
