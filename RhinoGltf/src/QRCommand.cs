/*
 * Places labelled text dots as markers and reads them back for export. Markers go at each selected
 * point object, or at one picked location if no point is selected. They are recognised only by a
 * user string under USER_STRING_KEY, so placing and reading must share that key. GetQRCodes
 * converts each visible marker's position with the document's coordinate transform, and a
 * deprecated command name forwards to the marker command through a static proxy.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using RhinoGltf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;

namespace Bridavio.Publish.Rhino3d
{
    public class QRCommand : Command
    {
        public static QRCommand Instance { get; private set; }
        public QRCommand() => Instance = this;

        public const string USER_STRING_KEY = "IS_QR_CODE";

        public static Color CODE_COLOR { get => Color.FromArgb(17, 00, 102); }

        public override string EnglishName => "BridavioMarker";

        /// <summary>
        /// RunCommand is protected, so other commands reach it through the registered instance
        /// stored by the constructor.
        /// </summary>
        internal static Result RunCommandProxy(RhinoDoc doc, RunMode mode) => Instance.RunCommand(doc, mode);
        
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Only point objects in the selection count; other selected objects are ignored.
            var allPoints = doc.Objects
                .GetSelectedObjects(includeLights: false, includeGrips: false)
                .Where(x => x.ObjectType == ObjectType.Point)
                .Select(x => (x as PointObject).PointGeometry.Location)
                .ToList();

            // With no selected points, the user picks one location, and cancelling returns Cancel
            // without adding anything.
            if (allPoints.Count() == 0)
            {
                var getPoint = new GetPoint();
                getPoint.SetCommandPrompt("Select marker location");
                if (getPoint.Get() != GetResult.Point) return Result.Cancel;
                allPoints = new List<Point3d> { getPoint.Point() };
            }

            var finalCodes = new List<Guid>();
            foreach (var point in allPoints)
            {
                // The default label is the first four hex characters of a new Guid, such as
                // "3f2a", and it is not checked against existing markers.
                var code = Guid.NewGuid().ToString().Substring(0, 4);
                // The label prompt appears only for a single point; with several points every
                // marker keeps its generated label, and empty input also keeps it.
                if (allPoints.Count == 1)
                {
                    var getString = new GetString();
                    getString.SetCommandPrompt("Enter marker label (or skip to generate)");
                    getString.AcceptNothing(true);
                    if (getString.Get() == GetResult.String)
                    {
                        var text = getString.StringResult();
                        if (text != null && !string.IsNullOrEmpty(text))
                        {
                            code = text;
                        }

                    }
                }
                var attrs = new ObjectAttributes();
                // GetQRCodes tests only that this string exists, not its value.
                attrs.SetUserString(USER_STRING_KEY, "1");
                attrs.ColorSource = ObjectColorSource.ColorFromObject;
                attrs.ObjectColor = CODE_COLOR;
                attrs.LayerIndex = doc.Layers.CurrentLayerIndex;
                Guid id = doc.Objects.AddTextDot(code, point, attrs);
                finalCodes.Add(id);

            }

            // Afterwards, only the newly added dots are selected.
            doc.Objects.UnselectAll();
            doc.Objects.Select(finalCodes);

            return Result.Success;
        }

        public struct QRCode
        {
            public Point3d Point;
            public string Label;
        }

        public static List<QRCode> GetQRCodes(RhinoDoc doc)
        {
            // Each marker's location is passed through this transform before being returned.
            var transform = RhinoGltf.Conversion.CoordinateTransform(doc);
            var result = new List<QRCode>();
            foreach (var i in doc.Objects)
            {
                if (i is TextDotObject td)
                {
                    var textDot = td.Geometry as TextDot;
                    if (textDot == null) continue;
                    // Hidden dots and dots without the marker user string are skipped, even if
                    // they share the marker colour.
                    if (td.Visible == false) continue;
                    if (td.Attributes.GetUserString(USER_STRING_KEY) == null) continue;
                    var point = new Point3d(textDot.Point);
                    point.Transform(transform);
                    result.Add(new QRCode { Point = point, Label = textDot.Text });
                }
            }
            return result;
        }
    }

    public class LegacyQRCommand : Command
    {
        public static LegacyQRCommand Instance { get; private set; }
        public LegacyQRCommand() => Instance = this;

        public override string EnglishName => "BridavioQR";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // The deprecated name prints a notice and then runs the same marker logic.
            RhinoApp.WriteLine($"{EnglishName} is deprecated and will be removed in a later version. Please use BridavioMarker instead.");
            return QRCommand.RunCommandProxy(doc, mode);
        }
    }
}
