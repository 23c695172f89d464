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

        public string Name { get; set; }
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
        None = 0,
        Microns = 1,
        Millimeters = 2,
        Centimeters = 3,
        Meters = 4,
        Kilometers = 5,
        Inches = 8,
        Feet = 9,
        Miles = 10,
        Yards = 19,
    }

    public static class RhinoMath
    {
        /// <summary>The factor that turns a length in "from" units into "to" units (1 when either is None).</summary>
        public static double UnitScale(UnitSystem from, UnitSystem to)
        {
            if (from == UnitSystem.None || to == UnitSystem.None)
            {
                return 1.0;
            }
            if (Inches(from) > 0 && Inches(to) > 0)
            {
                return Inches(from) / Inches(to);
            }
            return Meters(from) / Meters(to);
        }

        private static double Inches(UnitSystem unit) => unit switch
        {
            UnitSystem.Inches => 1,
            UnitSystem.Feet => 12,
            UnitSystem.Yards => 36,
            UnitSystem.Miles => 63360,
            _ => 0,
        };

        private static double Meters(UnitSystem unit) => unit switch
        {
            UnitSystem.Microns => 1e-6,
            UnitSystem.Millimeters => 1e-3,
            UnitSystem.Centimeters => 1e-2,
            UnitSystem.Kilometers => 1e3,
            UnitSystem.Inches => 0.0254,
            UnitSystem.Feet => 0.3048,
            UnitSystem.Yards => 0.9144,
            UnitSystem.Miles => 1609.344,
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
