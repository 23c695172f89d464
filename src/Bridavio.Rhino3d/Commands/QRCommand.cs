/*
 * Places markers in the document as text dots tagged with a user string, and later collects the
 * tagged dots so other commands can send their labels and positions. Markers go at each selected
 * point object, or at one picked point when no point is selected. GetQRCodes finds markers by the
 * tag, not by colour or layer, and returns their positions in the export coordinate system.
 */
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.FileIO;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Bridavio.Publish.Rhino3d.GltfExport;
using System;

namespace Bridavio.Publish.Rhino3d
{
    public class QRCommand : Command
    {
        /// <summary>
        /// GetQRCodes checks only that this key is present on a text dot; the stored value is not
        /// read.
        /// </summary>
        public const string USER_STRING_KEY = "IS_QR_CODE";
        public static Color CODE_COLOR => Color.FromArgb(17, 0, 102);

        public QRCommand()
        {
            Instance = this;
        }

        public static QRCommand Instance { get; private set; }

        public override string EnglishName => "BridavioMarker";

        // RunCommand() is protected, so a static proxy is provided for
        // other commands that run this one.
        internal static Result RunCommandProxy(RhinoDoc doc, RunMode mode) => Instance.RunCommand(doc, mode);

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Only point objects in the selection are used; other selected objects are ignored.
            var points = doc.Objects.GetSelectedObjects(false, false)
                .Where(x => x.ObjectType == ObjectType.Point)
                .Select(x => (x as PointObject).PointGeometry.Location)
                .ToList();

            if (points.Count() == 0)
            {
                var gpt = new GetPoint();
                gpt.SetCommandPrompt("Select marker location");
                if (gpt.Get() != GetResult.Point)
                    return Result.Cancel;
                points = new List<Point3d> { gpt.Point() };
            }

            var ids = new List<Guid>();
            foreach (var point in points)
            {
                // The default label is the first four characters of a new GUID, giving each marker
                // a short generated name.
                string text = Guid.NewGuid().ToString().Substring(0, 4);

                // A label is asked for only when a single marker is placed; with several points,
                // each keeps its generated label. Skipping, or entering an empty string, also
                // keeps the generated label.
                if (points.Count == 1)
                {
                    GetString getValueLine = new GetString();
                    getValueLine.SetCommandPrompt("Enter marker label (or skip to generate)");
                    getValueLine.AcceptNothing(true);
                    if (getValueLine.Get() == GetResult.String) // User didn't skip
                    {
                        string selValue = getValueLine.StringResult();
                        if (selValue != null && !string.IsNullOrEmpty(selValue))
                        {
                            text = selValue;
                        }
                    }
                }

                var objectAttributes = new ObjectAttributes();
                objectAttributes.SetUserString(USER_STRING_KEY, "1");
                // Taking the colour from the object, and setting the fixed marker colour, makes
                // markers look the same on any current layer.
                objectAttributes.ColorSource = ObjectColorSource.ColorFromObject;
                objectAttributes.ObjectColor = CODE_COLOR;
                objectAttributes.LayerIndex = doc.Layers.CurrentLayerIndex;
                var id = doc.Objects.AddTextDot(text, point, objectAttributes);
                ids.Add(id);
            }
            // Leaves just the new markers selected.
            doc.Objects.UnselectAll();
            doc.Objects.Select(ids);
            return Result.Success;
        }

        public struct QRCode
        {
            public Point3d Point;
            public string Label;
        }

        public static List<QRCode> GetQRCodes(RhinoDoc doc)
        {
            // Uses the same transform the exporter applies to geometry, so marker positions line
            // up with the exported model.
            var transform = Conversion.CoordinateTransform(doc);

            var qrCodes = new List<QRCode>();
            foreach (var rhinoObject in doc.Objects)
            {
                // Text dots that are not visible are skipped, as are any dots without the marker
                // tag.
                if (rhinoObject is TextDotObject textDotObject
                    && textDotObject.Geometry is TextDot textDot
                    && textDotObject.Visible
                    && textDotObject.Attributes.GetUserString(USER_STRING_KEY) != null)
                {
                    var point = new Point3d(textDot.Point);
                    point.Transform(transform);
                    qrCodes.Add(new QRCode()
                    {
                        Point = point,
                        Label = textDot.Text
                    });
                }
            }
            return qrCodes;
        }
    }
}
