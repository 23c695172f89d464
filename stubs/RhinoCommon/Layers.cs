// Stand-in for Rhino's API (RhinoCommon), written for this project:
// layers, the layer table and named layer states.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Rhino.DocObjects
{
    public class Layer
    {
        private bool persistentVisibility = true;
        internal RhinoDoc Document;

        /// <summary>Given by the layer table when the layer is added (unless set before).</summary>
        public Guid Id { get; set; }
        /// <summary>The layer's index in the table; -1 until added.</summary>
        public int Index { get; internal set; } = -1;
        public string Name { get; set; } = "";
        public Guid ParentLayerId { get; set; }
        public Color Color { get; set; } = Color.Black;
        public int RenderMaterialIndex { get; set; } = -1;
        /// <summary>The layer's own on/off flag; objects are visible when their layer and its parents are on.</summary>
        public bool IsVisible { get; set; } = true;

        /// <summary>Position in the layer panel: parents before their children, siblings in table order.</summary>
        public int SortIndex => Document == null ? -1 : Document.Layers.SortOrder().IndexOf(this);

        public bool GetPersistentVisibility() => persistentVisibility;

        public void SetPersistentVisibility(bool persistentVisibility)
        {
            this.persistentVisibility = persistentVisibility;
        }

        /// <summary>The direct children in table order, or null when there are none.</summary>
        public Layer[] GetChildren()
        {
            var children = Document?.Layers.Where(l => l.ParentLayerId == Id).ToArray();
            return children != null && children.Length > 0 ? children : null;
        }
    }
}

namespace Rhino.DocObjects.Tables
{
    /// <summary>The document's layers. It keeps the Layer instances it is given and hands out the same ones.</summary>
    public class LayerTable : IEnumerable<Layer>
    {
        private readonly RhinoDoc doc;
        private readonly List<Layer> layers = new List<Layer>();

        internal LayerTable(RhinoDoc doc)
        {
            this.doc = doc;
        }

        /// <summary>The layer at index, or null when there is none.</summary>
        public Layer this[int index] => index >= 0 && index < layers.Count ? layers[index] : null;

        /// <summary>Adds the layer (set Name, ParentLayerId, Color, RenderMaterialIndex, IsVisible first); returns its index.</summary>
        public int Add(Layer layer)
        {
            if (layer.Id == Guid.Empty)
                layer.Id = Guid.NewGuid();
            layer.Index = layers.Count;
            layer.Document = doc;
            layers.Add(layer);
            return layer.Index;
        }

        public int Add(string layerName, Color layerColor) => Add(new Layer { Name = layerName, Color = layerColor });

        public Layer FindId(Guid id) => layers.FirstOrDefault(l => l.Id == id);

        /// <summary>The first layer with this name, ignoring case; null when none.</summary>
        public Layer FindName(string layerName) =>
            layers.FirstOrDefault(l => string.Equals(l.Name, layerName, StringComparison.OrdinalIgnoreCase));

        public int CurrentLayerIndex { get; private set; }

        public Layer CurrentLayer => this[CurrentLayerIndex];

        public bool SetCurrentLayerIndex(int layerIndex, bool quiet)
        {
            if (this[layerIndex] == null)
            {
                return false;
            }
            CurrentLayerIndex = layerIndex;
            return true;
        }

        internal List<Layer> SortOrder()
        {
            var order = new List<Layer>();
            foreach (var top in layers.Where(l => FindId(l.ParentLayerId) == null))
            {
                AddWithChildren(top, order);
            }
            return order;
        }

        private void AddWithChildren(Layer layer, List<Layer> order)
        {
            order.Add(layer);
            foreach (var child in layer.GetChildren() ?? new Layer[0])
            {
                AddWithChildren(child, order);
            }
        }

        public IEnumerator<Layer> GetEnumerator() => layers.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    [Flags]
    public enum RestoreLayerProperties
    {
        Current = 1,
        Visible = 2,
    }

    /// <summary>Saved layer visibilities (on/off and persistent) and current layer, by name.</summary>
    public class NamedLayerStateTable
    {
        private class State
        {
            public string Name;
            public Guid CurrentLayerId;
            public Dictionary<Guid, (bool Visible, bool Persistent)> Visibility;
        }

        private readonly RhinoDoc doc;
        private readonly List<State> states = new List<State>();

        internal NamedLayerStateTable(RhinoDoc doc)
        {
            this.doc = doc;
        }

        public int Count => states.Count;

        /// <summary>The state names in the order they were first saved (a new array each time).</summary>
        public string[] Names => states.Select(s => s.Name).ToArray();

        /// <summary>Saves (or overwrites) the named state from the layers as they are now; returns its index.</summary>
        public int Save(string name)
        {
            var state = Find(name);
            if (state == null)
            {
                state = new State { Name = name };
                states.Add(state);
            }
            state.CurrentLayerId = doc.Layers.CurrentLayer?.Id ?? Guid.Empty;
            state.Visibility = doc.Layers.ToDictionary(l => l.Id, l => (l.IsVisible, l.GetPersistentVisibility()));
            return states.IndexOf(state);
        }

        /// <summary>Puts back what the flags name: the current layer and/or the layers' visibility.</summary>
        public bool Restore(string name, RestoreLayerProperties properties)
        {
            var state = Find(name);
            if (state == null)
            {
                return false;
            }
            if (properties.HasFlag(RestoreLayerProperties.Visible))
            {
                foreach (var layer in doc.Layers)
                {
                    if (state.Visibility.TryGetValue(layer.Id, out var visibility))
                    {
                        layer.IsVisible = visibility.Visible;
                        layer.SetPersistentVisibility(visibility.Persistent);
                    }
                }
            }
            var current = doc.Layers.FindId(state.CurrentLayerId);
            if (properties.HasFlag(RestoreLayerProperties.Current) && current != null)
            {
                doc.Layers.SetCurrentLayerIndex(current.Index, true);
            }
            return true;
        }

        public bool Delete(string name) => states.Remove(Find(name));

        private State Find(string name) => states.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase));
    }
}
