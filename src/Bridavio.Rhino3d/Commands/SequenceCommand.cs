/*
 * Builds a numbered series of named layer states under a chosen root layer: one state per direct
 * child, or per leaf layer under the root when Deep is chosen. For each target, it hides every
 * layer beneath the root, turns on the target and its ancestors, and saves the result under a
 * zero-padded index followed by the layer's path below the root. Redraw is switched off while
 * layers are toggled and is restored in a finally block, even on an early return.
 */
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using static Rhino.UI.Dialogs;

namespace Bridavio.Publish.Rhino3d
{
    public class SequenceCommand : Command
    {
        public SequenceCommand()
        {
            Instance = this;
        }

        public static SequenceCommand Instance { get; private set; }

        public override string EnglishName => "BridavioSequence";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var resultIndex = -1;
            var resultFlag = false;
            // Cancelling the layer picker stops the command; the chosen index is used only after
            // the picker returns true.
            if (!ShowSelectLayerDialog(ref resultIndex, "Select Sequence Root", false, false, ref resultFlag))
            {
                return Result.Cancel;
            }

            var root = doc.Layers[resultIndex];
            if (!root.IsVisible)
            {
                RhinoApp.WriteLine("Root layer is not enabled");
                return Result.Failure;
            }

            // Both toggles default to true: Recurse set to Deep collects leaf layers at any depth,
            // and Clear set to Yes deletes existing named layer states first.
            var recurse = new OptionToggle(true, "Shallow", "Deep");
            var clear = new OptionToggle(true, "No", "Yes");
            var get = new GetOption();
            get.SetCommandPrompt("Sequence Options");
            get.AddOptionToggle("Recurse", ref recurse);
            get.AddOptionToggle("Clear", ref clear);
            get.AcceptNothing(true);
            bool done = false;
            // Choosing an option only flips its toggle and prompts again; pressing Enter (Nothing)
            // accepts the current values, and Cancel aborts.
            while (!done)
            {
                switch(get.Get())
                {
                    case GetResult.Cancel:
                        return Result.Cancel;
                    case GetResult.Nothing:
                        done = true;
                        break;
                }
            }

            bool redrawEnabled = doc.Views.RedrawEnabled;
            try
            {
                doc.Views.RedrawEnabled = false;

                // Layers are ordered by each layer's SortIndex, so the numbering follows that
                // order.
                var layers = (!recurse.CurrentValue
                    ? root.GetChildren() ?? new Layer[0]
                    : RecurseLayers(root)
                ).OrderBy(x => x.SortIndex).ToList();

                if (layers.Count == 0)
                {
                    RhinoApp.WriteLine("No valid children found.");
                    return Result.Cancel;
                }

                if (clear.CurrentValue)
                {
                    foreach (var name in doc.NamedLayerStates.Names)
                    {
                        doc.NamedLayerStates.Delete(name);
                    }
                }

                // Digits for the padded index: 9 layers give (9 + 1).ToString().Length = 2, so
                // states are numbered 01 to 09.
                var numberOfDecimals = (layers.Count + 1).ToString().Length;

                // Makes sure the root and its ancestors are on before any state is saved.
                ActivateLayerRecursive(doc, root);
                for (int i = 0; i < layers.Count; i++)
                {
                    CreateLayerState(doc, layers[i], root, i + 1, numberOfDecimals);
                }

                return Result.Success;
            }
            finally
            {
                doc.Views.RedrawEnabled = redrawEnabled;
            }
        }

        private void DeactivateChildrenRecursive(RhinoDoc doc, Layer root)
        {
            // First, recursively disable any layers that are already enabled
            var children = root.GetChildren();
            // Turns off every layer beneath the root, in both current and persistent visibility,
            // so each saved state shows only one target branch.
            if (children != null && children.Length > 0)
            {
                foreach (Layer child in children)
                {
                    if (child.IsVisible || child.GetPersistentVisibility())
                    {
                        child.IsVisible = false;
                        child.SetPersistentVisibility(false);
                    }
                    DeactivateChildrenRecursive(doc, child);
                }
            }
        }

        private void ActivateLayerRecursive(RhinoDoc doc, Layer layer)
        {
            // Shallow recursive activation
            if (layer.IsVisible && layer.GetPersistentVisibility())
            {
                return;
            }
            layer.IsVisible = true;
            layer.SetPersistentVisibility(true);
            var parentLayer = doc.Layers.FindId(layer.ParentLayerId);
            if (parentLayer != null)
            {
                ActivateLayerRecursive(doc, parentLayer);
            }
        }

        private void CreateLayerState(RhinoDoc doc, Layer current, Layer root, int index, int numberOfDecimals)
        {
            // Disable all the children to prevent double-ups
            DeactivateChildrenRecursive(doc, root);
            // Shallow recursive activation
            ActivateLayerRecursive(doc, current);
            // Create names and save state
            var name = index.ToString($"D{numberOfDecimals}");
            // Appends " | name" for each layer from just below the root down to the current one,
            // e.g. "03 | Walls | North".
            GetHierarchicalName(doc, current, root, ref name);
            doc.NamedLayerStates.Save(name);
        }

        private void GetHierarchicalName(RhinoDoc doc, Layer current, Layer root, ref string cName)
        {
            var parent = doc.Layers.FindId(current.ParentLayerId);
            // Recursing to the parent first makes names append from the top down; the root itself
            // is left out of the name.
            if (parent != null && parent != root)
            {
                GetHierarchicalName(doc, parent, root, ref cName);
            }
            cName += $" | {current.Name}";
        }

        private IEnumerable<Layer> RecurseLayers(Layer root)
        {
            var children = root.GetChildren();

            if (children != null)
            {
                foreach (var child in children)
                {
                    var grandchildren = child.GetChildren();
                    // Layers without children are yielded, and a layer with children is replaced
                    // by its own leaves, so in Deep mode intermediate layers never get a state of
                    // their own.
                    if (grandchildren == null || grandchildren.Length == 0)
                    {
                        yield return child;
                    }
                    else
                    {
                        foreach (var grandchild in RecurseLayers(child))
                        {
                            yield return grandchild;
                        }
                    }
                }
            }
        }
    }
}
