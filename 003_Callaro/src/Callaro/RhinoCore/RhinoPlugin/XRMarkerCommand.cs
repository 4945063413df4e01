/*
 * Implements the XRMarker command. It turns the selected point objects, or one picked point, into
 * markers through CreateMarker, and leaves the new markers selected. When no points are selected,
 * the point prompt also offers PrintAll. PrintAll gathers every marker label in the document,
 * removes duplicates and passes a URL listing them to Utils.StartProcess.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

using static Callaro.RhinoCore.XRMarker;

namespace Callaro.RhinoCore.RhinoPlugin
{
    public class XRMarkerCommand : Command
    {
        static readonly ILogger Log = LogFactory.CreateLogger<XRMarkerCommand>();

        public XRMarkerCommand()
        {
            // Rhino only creates one instance of each command class defined in a
            // plug-in, so it is safe to store a refence in a static property.
            Instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static XRMarkerCommand Instance { get; private set; }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName => "XRMarker";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Only point objects in the current selection count, and each one contributes its
            // location.
            var ptObjs = doc.Objects.GetSelectedObjects(false, false).Where(x => x.ObjectType == ObjectType.Point)
                .Select(x => (x as PointObject).PointGeometry.Location).ToList();

            if (ptObjs.Count() == 0)
            {
                var gp = new GetPoint();

                // Choosing this option instead of a point runs PrintAllMarkers and ends the
                // command.
                gp.AddOption("PrintAll");

                gp.SetCommandPrompt("Select marker location");

                switch (gp.Get())
                {
                    case GetResult.Option:
                        {
                            if (!PrintAllMarkers(doc))
                            {
                                return Result.Failure;
                            }

                            return Result.Success;
                        }
                    case GetResult.Point:
                        {
                            ptObjs = new List<Point3d>() { gp.Point() };
                            break;
                        }
                    default:
                        {
                            // Escape or any other result cancels without creating markers.
                            return Result.Cancel;
                        }
                }
            }

            var markers = new List<Guid>();

            foreach (var pt in ptObjs)
            {
                // The default label is the first four characters of a new GUID string, such as
                // "3f2a". It is kept unless a single marker gets a typed label.
                var markerName = Guid.NewGuid().ToString().Substring(0, 4);
                // A label is asked for only when creating one marker; with several points, every
                // marker gets a generated label.
                if (ptObjs.Count == 1)
                {
                    var gs = new GetString();

                    gs.SetCommandPrompt("Enter marker label (or skip to generate)");

                    // Pressing Enter returns Nothing, which ends the loop and keeps the generated
                    // label.
                    gs.AcceptNothing(true);

                    while (gs.Get() == GetResult.String)
                    {
                        var result = gs.StringResult();
                        // Allowed characters are letters, digits, hyphen, underscore and
                        // whitespace. For example, "Door 1" passes, while "Door#1" is rejected and
                        // the prompt repeats.
                        if (result != null && !string.IsNullOrEmpty(result) && Regex.IsMatch(result, @"^[a-zA-Z0-9-_\s]+$"))
                        {
                            markerName = result;
                            break;
                        }

                        RhinoApp.WriteLine($"\"{gs.StringResult()}\" is not a valid marker name. Supported characters are A-Z, 0-9, hyphens and underscores.");
                    }
                }

                markers.Add(CreateMarker(doc, pt, markerName));
            }

            doc.Objects.UnselectAll();

            // The selection is replaced by exactly the newly created markers.
            doc.Objects.Select(markers);

            return Result.Success;
        }

        private bool PrintAllMarkers(RhinoDoc doc)
        {
            // Each found marker's geometry is cast to TextDot, and its text is used as the label.
            var markers = FindMarkers(doc).Select(x => (x.Geometry as TextDot).Text).ToList();

            if (markers.Count == 0)
            {
                Log.LogWarning("No markers found.");
                return false;
            }

            var markerHash = new HashSet<string>(markers);

            // Duplicate labels only log a warning; the HashSet keeps one copy of each label for
            // the URL.
            if (markerHash.Count < markers.Count)
            {
                Log.LogWarning("Multiple markers found with the same Id. This is not supported.");
            }

            // Labels are URL-escaped and comma-joined, so "A1" and "B 2" give ?qr=A1,B%202.
            var address = $"{XRSettings.QRMarkersAddress}?qr=" + string.Join(",", markerHash.Select(x => Uri.EscapeDataString(x)));
            Log.LogInformation($"Launching {address}");
            RhinoCore.Utils.StartProcess(address);

            return true;
        }
    }
}
