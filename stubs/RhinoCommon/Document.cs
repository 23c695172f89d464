// Stand-in for Rhino's API (RhinoCommon), written for this project:
// the document, its units, and its light and view tables.
using Rhino.DocObjects;
using Rhino.DocObjects.Tables;
using Rhino.PlugIns;

namespace Rhino
{
    public class RhinoDoc
    {
        private RhinoDoc(string name)
        {
            Name = name;
            Objects = new ObjectTable(this);
            Layers = new LayerTable(this);
            Materials = new MaterialTable();
            InstanceDefinitions = new InstanceDefinitionTable(this);
            NamedLayerStates = new NamedLayerStateTable(this);
            Lights = new LightTable();
            Views = new ViewTable();
        }

        /// <summary>The document commands run on (RhinoApp.RunScript) and prompts look at.</summary>
        public static RhinoDoc ActiveDoc { get; set; }

        /// <summary>
        /// A new empty document named name (e.g. "Model.3dm"), in millimeters, with one layer "Default"
        /// as current layer. It becomes the ActiveDoc.
        /// </summary>
        public static RhinoDoc CreateHeadless(string name)
        {
            var doc = new RhinoDoc(name);
            doc.Layers.Add(new Layer { Name = "Default" });
            ActiveDoc = doc;
            return doc;
        }

        public string Name { get; }
        public UnitSystem ModelUnitSystem { get; set; } = UnitSystem.Millimeters;

        public ObjectTable Objects { get; }
        public LayerTable Layers { get; }
        public MaterialTable Materials { get; }
        public InstanceDefinitionTable InstanceDefinitions { get; }
        public NamedLayerStateTable NamedLayerStates { get; }
        public LightTable Lights { get; }
        public ViewTable Views { get; }

        /// <summary>Rhino's Export: writes the document with the loaded export plug-in for the file's extension.</summary>
        public bool Export(string filePath) => FileExportPlugIn.Export(this, filePath, false);

        /// <summary>Rhino's Export of the selected objects only.</summary>
        public bool ExportSelected(string filePath) => FileExportPlugIn.Export(this, filePath, true);
    }

    public enum UnitSystem
    {
        Millimeters = 2,
        Meters = 4,
    }

    public static class RhinoMath
    {
        /// <summary>The factor that turns a length in "from" units into "to" units.</summary>
        public static double UnitScale(UnitSystem from, UnitSystem to)
        {
            return Meters(from) / Meters(to);
        }

        private static double Meters(UnitSystem unit) => unit switch
        {
            UnitSystem.Millimeters => 1e-3,
            _ => 1.0,
        };
    }
}

namespace Rhino.DocObjects.Tables
{
    public class LightTable
    {
        public Rhino.Render.Sun Sun { get; } = new Rhino.Render.Sun();
    }

    public class ViewTable
    {
        public bool RedrawEnabled { get; set; } = true;
    }
}
