using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Civil3D_IFC.Common;
using GeometryGym.Ifc;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Civil3D_IFC.Tests
{
    /// <summary>
    /// The configuration, base point, linear positioning and help commands and the plug-in's start-up, on
    /// tests/data/cmd_road.json: an alignment (1000,2000)-(1100,2000) with its profile (10 to 12), two COGO
    /// points P1 (50) and P2 (51), a feature line in a site, an assembly, folders and a property set definition.
    /// </summary>
    public class CommandTests
    {
        const string Positioning = "IFC::PositioningElement GlobalIds";

        static DBObject Find(Document doc, string handle) =>
            doc.Database.Find(new ObjectId(doc.Database, Convert.ToInt64(handle, 16)));

        /// <summary>A value of the object's property sets, null when it has none.</summary>
        static string Property(Document doc, string handle, string name)
        {
            DBObject obj = Find(doc, handle);
            foreach (ObjectId id in PropertyDataServices.GetPropertySets(obj))
            {
                var set = (PropertySet)doc.Database.Find(id);
                int index = set.PropertyNameToId(name);
                if (index >= 0)
                    return set.GetAt(index)?.ToString();
            }
            return null;
        }

        static List<CogoPoint> CogoPoints(Document doc) =>
            CivilApplication.ActiveDocument.CogoPoints.Cast<ObjectId>().Select(id => (CogoPoint)doc.Database.Find(id)).ToList();

        static double[] Round(IfcCartesianPoint point) => point.Coordinates.Select(c => Math.Round(c, 6)).ToArray();

        static IEnumerable<string> Names(JObject mapping, string list, string key = "Name") =>
            ((JArray)mapping[list]).Select(rule => (string)rule[key]);

        // With FILEDIA 0 the configuration goes beside the drawing without a prompt, keeping what the file there
        // held; read back through IdentifyConfig it is the same configuration. An unsaved drawing writes it to the
        // common application data folder.
        [Fact]
        public void SaveConfigWritesTheConfigurationBesideTheDrawing()
        {
            string folder = TestHost.NewFolder();
            TestHost.OpenData("cmd_road.json", folder);
            string path = Path.Combine(folder, "IfcInfraConfiguration.json");
            File.WriteAllText(path, "{ \"GenerateLogFile\": false, \"Export\": { \"DefaultIfcZip\": true, \"IfcVersion\": \"IFC4\" } }");

            Assert.Contains("Infra config exported to " + path, TestHost.Run("IfcInfraSaveConfig"));
            string written = File.ReadAllText(path);
            JObject json = JObject.Parse(written);
            Assert.False((bool)json["GenerateLogFile"]);
            Assert.True((bool)json["Export"]["DefaultIfcZip"]);
            Assert.Equal("IFC4", (string)json["Export"]["IfcVersion"]);
            Assert.True((bool)json["Export"]["ExportAlignments"]);
            Assert.Equal("Pane", (string)json["ProgressReporting"]["ReportProgressMode"]);

            IfcInfraConfiguration config = IfcInfraConfiguration.IdentifyConfig(Path.Combine(folder, "cmd_road.json"), "", true, null);
            var settings = new JsonSerializerSettings { Formatting = Formatting.Indented, NullValueHandling = NullValueHandling.Ignore };
            Assert.Equal(written, JsonConvert.SerializeObject(config, settings));

            string common = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Autodesk", "Civil3D", "IfcInfraConfiguration.json");
            string before = File.Exists(common) ? File.ReadAllText(common) : null;
            try
            {
                TestHost.Open();
                Directory.CreateDirectory(Path.GetDirectoryName(common));
                File.WriteAllText(common, "{ \"Export\": { \"DefaultOutputFolder\": \"out\" } }");
                Assert.Contains("Infra config exported to " + common, TestHost.Run("IfcInfraSaveConfig"));
                Assert.Equal("out", (string)JObject.Parse(File.ReadAllText(common))["Export"]["DefaultOutputFolder"]);
            }
            finally
            {
                if (before == null)
                    File.Delete(common);
                else
                    File.WriteAllText(common, before);
            }
        }

        // The mapping lists what the drawing holds and no rule covers yet (styles, subassemblies, link and shape
        // codes, folders, the bridge defaults); a rule already in the file stays and covers the names it matches.
        // Saved again, nothing is added twice; the export follows the rule filled in.
        [Fact]
        public void SaveMappingConfigListsTheDrawingsNamesAndTheExportUsesIt()
        {
            string folder = TestHost.NewFolder();
            TestHost.OpenData("cmd_road.json", folder);
            string path = Path.Combine(folder, "IfcInfraExportMapping.json");
            File.WriteAllText(path, "{ \"MapFeatureLineStyleName\": [ { \"Name\": \"Kerb\", \"IfcExportAs\": \"IfcRailing\" } ] }");

            Assert.Contains("Mapping exported to " + path, TestHost.Run("IfcInfraSaveMappingConfig"));
            string written = File.ReadAllText(path);
            JObject mapping = JObject.Parse(written);
            Assert.Equal(new[] { "Road\\ Axis" }, Names(mapping, "MapAlignmentStyleName"));
            Assert.Equal(new[] { "Kerb" }, Names(mapping, "MapFeatureLineStyleName"));
            Assert.Equal(new[] { "Lane\\.Outside" }, Names(mapping, "MapSubassemblyName"));
            Assert.Equal(new[] { "Pave", "Top" }, Names(mapping, "MapLinkCode", "Code"));
            Assert.Equal(new[] { "Pave1" }, Names(mapping, "MapShapeCode", "Code"));
            Assert.Equal(new[] { "Centerline\\ Alignments", "Main\\ Roads" }, Names(mapping, "MapFolderName"));
            Assert.Equal(new[] { "Abutment", "Pier", "Footing", "Girder", "SlabDeck" }, Names(mapping, "MapBridgeStructureComponents", "BridgeStructureType"));

            TestHost.Run("IfcInfraSaveMappingConfig");
            Assert.Equal(written, File.ReadAllText(path));

            string ifc = Path.Combine(folder, "road.ifc");
            TestHost.Run("IfcInfraExport", ifc);
            Assert.Equal("Kerb", new DatabaseIfc(ifc).OfType<IfcRailing>().Single().Name);
        }

        // The templates come from the drawing's property set definitions (hidden properties left out) and go to
        // the path typed in the save dialog, with the CSV beside them; Cancel writes nothing.
        [Fact]
        public void SavePropertyTemplatesWritesWhereTheDialogSays()
        {
            string folder = TestHost.NewFolder();
            TestHost.OpenData("cmd_road.json", folder);
            string json = Path.Combine(folder, "out", "templates.json");
            Directory.CreateDirectory(Path.GetDirectoryName(json));

            CoreConsole.FileDialogs.AnswerFrom(new StringReader(json + "\n"));
            string output = TestHost.Run("IfcInfraSavePropertyTemplates");
            Assert.Contains("Property Mapping exported to " + json, output);
            JToken set = JObject.Parse(File.ReadAllText(json))["PropertySetTemplates"].Single(s => (string)s["Name"] == "Maintenance");
            Assert.Equal("Upkeep data", (string)set["Description"]);
            Assert.Equal(new[] { "Year:IfcInteger", "Cost:IfcReal" }, set["PropertyTemplates"].Select(p => p["Name"] + ":" + p["PrimaryMeasureType"]));
            string[] csv = File.ReadAllLines(Path.Combine(folder, "out", "templates.csv"));
            Assert.Equal("IfcPropertySet Name,IfcProperty Name,Active,Source,Group,Civil 3D Name", csv[0]);
            Assert.Equal(new[] { "Maintenance,Year,TRUE,PropertySet,Maintenance,Year", "Maintenance,Cost,TRUE,PropertySet,Maintenance,Cost" },
                csv.Where(line => line.StartsWith("Maintenance,")));

            Directory.Delete(Path.GetDirectoryName(json), true);
            CoreConsole.FileDialogs.AnswerFrom(new StringReader("\n"));
            Assert.DoesNotContain("exported", TestHost.Run("IfcInfraSavePropertyTemplates"));
            Assert.Equal(new[] { "cmd_road.json" }, Directory.GetFileSystemEntries(folder).Select(Path.GetFileName));
        }

        // The typed point becomes the COGO point the export takes as project base point: the site is placed
        // there and the points relative to it. Cancel at the prompt adds nothing.
        [Fact]
        public void SetProjectBasePointPlacesTheProjectThere()
        {
            string folder = TestHost.NewFolder();
            Document doc = TestHost.OpenData("cmd_road.json", folder);
            TestHost.Run("IfcInfraSetProjectBasePoint", "");
            Assert.Equal(2, CogoPoints(doc).Count);

            TestHost.Run("IfcInfraSetProjectBasePoint", "1010,1990,3");
            CogoPoint basePoint = CogoPoints(doc).Single(p => p.RawDescription == "IFC Project Base Point");
            Assert.Equal("IFC Project Base Point", basePoint.PointName);
            Assert.Equal(new[] { 1010.0, 1990.0, 3.0 }, new[] { basePoint.Location.X, basePoint.Location.Y, basePoint.Location.Z });

            string ifc = Path.Combine(folder, "road.ifc");
            TestHost.Run("IfcInfraExport", ifc);
            var db = new DatabaseIfc(ifc);
            IfcSite site = db.OfType<IfcSite>().Single(s => s.Name == "UnknownName");
            Assert.Equal(new[] { 1010.0, 1990.0, 3.0 }, Round(((IfcAxis2Placement3D)((IfcLocalPlacement)site.ObjectPlacement).RelativePlacement).Location));
            IfcAnnotation p1 = db.OfType<IfcAnnotation>().Single(a => a.Name == "P1");
            Assert.Equal(new[] { 30.0, 15.0, 7.5 }, Round(((IfcAxis2Placement3D)((IfcLocalPlacement)p1.ObjectPlacement).RelativePlacement).Location));
        }

        // A pick that is no alignment or profile is refused; the selected points get the profile's GlobalId, an
        // alignment assigned and removed again leaves only it, and the export places the points on the profile.
        [Fact]
        public void LinearPositioningIsAssignedAndRemovedAndExported()
        {
            string folder = TestHost.NewFolder();
            Document doc = TestHost.OpenData("cmd_road.json", folder);
            string output = TestHost.Run("IfcInfraAssignLinearPositioning", "50 51", "50", "31");
            Assert.Contains("Selection not an alignment or profile, try again!", output);
            Assert.Contains("Linear positioning added to 2 entities", output);
            string profile = Property(doc, "31", "IFC::GlobalId");
            Assert.Equal(22, profile.Length);
            Assert.Equal(profile, Property(doc, "51", Positioning));

            TestHost.Run("IfcInfraAssignLinearPositioning", "50", "30");
            string alignment = Property(doc, "30", "IFC::GlobalId");
            Assert.Equal(profile + ";" + alignment, Property(doc, "50", Positioning));
            Assert.Contains("Linear positioning removed from single entity", TestHost.Run("IfcInfraRemoveLinearPositioning", "50 51", "30"));
            Assert.Equal(profile, Property(doc, "50", Positioning));

            string ifc = Path.Combine(folder, "road.ifc");
            TestHost.Run("IfcInfraExport", ifc);
            var db = new DatabaseIfc(ifc);
            IfcAnnotation p1 = db.OfType<IfcAnnotation>().Single(a => a.Name == "P1");
            IfcPointByDistanceExpression location = ((IfcLinearPlacement)p1.ObjectPlacement).RelativePlacement.Location;
            Assert.Equal(new[] { 40.0, 5.0, -0.3 }, new[] { ((IfcLengthMeasure)location.DistanceAlong).Measure, location.OffsetLateral, location.OffsetVertical }.Select(v => Math.Round(v, 6)));
            IfcAlignment axis = location.BasisCurve.Represents.SelectMany(r => r.OfProductRepresentation).SelectMany(r => r.ShapeOfProduct).OfType<IfcAlignment>().Single();
            Assert.Equal(profile, axis.IsNestedBy.SelectMany(n => n.RelatedObjects).OfType<IfcAlignmentVertical>().Single().GlobalId);

            // Removing the last positioning element leaves the property empty.
            Assert.Contains("Linear positioning removed from 2 entities", TestHost.Run("IfcInfraRemoveLinearPositioning", "50 51", "31"));
            Assert.Equal("", Property(doc, "50", Positioning));
            Assert.Equal("", Property(doc, "51", Positioning));
        }

        // Points positioned on an alignment (no profile) are placed on the alignment the export writes once, with
        // its GlobalId, also when the site's feature line on its profile exports it first, or when it is not selected.
        [Fact]
        public void LinearPositioningOnAnAlignmentIsExported()
        {
            string folder = TestHost.NewFolder();
            Document doc = TestHost.OpenData("cmd_road.json", folder);
            TestHost.Run("IfcInfraAssignLinearPositioning", "50 51", "30");
            TestHost.Run("IfcInfraAssignLinearPositioning", "61", "31");
            string ifc = Path.Combine(folder, "road.ifc");
            TestHost.Run("IfcInfraExport", ifc);
            var db = new DatabaseIfc(ifc);
            IfcAlignment alignment = db.OfType<IfcAlignment>().Single();
            Assert.Equal(Property(doc, "30", "IFC::GlobalId"), alignment.GlobalId);
            foreach (string name in new[] { "P1", "P2" })
            {
                var placement = (IfcLinearPlacement)db.OfType<IfcAnnotation>().Single(a => a.Name == name).ObjectPlacement;
                var curve = placement.RelativePlacement.Location.BasisCurve;
                Assert.Contains(alignment, curve.Represents.SelectMany(r => r.OfProductRepresentation).SelectMany(r => r.ShapeOfProduct));
            }

            doc.Editor.SetImpliedSelection(new[] { new ObjectId(doc.Database, 0x50), new ObjectId(doc.Database, 0x51) });
            string selected = Path.Combine(folder, "selected.ifc");
            TestHost.Run("IfcInfraExportSelected", selected);
            Assert.Equal(alignment.GlobalId, new DatabaseIfc(selected).OfType<IfcAlignment>().Single().GlobalId);
        }

        // An empty selection aborts with its message; Cancel at the alignment pick assigns nothing.
        [Fact]
        public void LinearPositioningWithoutSelectionAborts()
        {
            Document doc = TestHost.OpenData("cmd_road.json", TestHost.NewFolder());
            Assert.Contains("No Selection Identified, linear placement assignment aborted", TestHost.Run("IfcInfraAssignLinearPositioning", ""));
            Assert.Contains("No Selection Identified, linear placement removal aborted", TestHost.Run("IfcInfraRemoveLinearPositioning", ""));
            TestHost.Run("IfcInfraAssignLinearPositioning", "50", "");
            Assert.Null(Property(doc, "50", Positioning));
        }

        static FieldInfo Event(string name) =>
            typeof(Autodesk.AutoCAD.ApplicationServices.Application).GetField(name, BindingFlags.NonPublic | BindingFlags.Static);

        // Run inside the console host's app domain.
        static void AssertNoRibbonEvents()
        {
            if (Event("Idle").GetValue(null) != null || Event("SystemVariableChanged").GetValue(null) != null)
                throw new Exception("ribbon events wired under the console host");
        }

        // Under the console host (entry assembly CoreConsole) Initialize wires no ribbon events, where it does
        // under another host (this test run); the ribbon's icons load. IfcInfraHelp under the console host
        // (process CoreConsole) returns at once: run with no PATH, it could start nothing anyway.
        [Fact]
        public void ConsoleHostStartsWithoutRibbonAndHelpReturns()
        {
            Type resources = typeof(App).Assembly.GetType("Civil3D_IFC.Properties.Resources");
            PropertyInfo[] icons = resources.GetProperties(BindingFlags.Static | BindingFlags.NonPublic);
            Assert.Equal(8, icons.Length);
            foreach (PropertyInfo icon in icons)
                Assert.Equal(32, (int)icon.PropertyType.GetProperty("Width").GetValue(icon.GetValue(null)));

            string script = Path.Combine(TestHost.NewFolder(), "help.scr");
            Assert.NotNull(Event("Idle").GetValue(null));
            string consoleHost = Path.Combine(AppContext.BaseDirectory, "CoreConsole.exe");
            File.WriteAllText(script, "IfcInfraHelp\n");
            AppDomain domain = AppDomain.CreateDomain("CoreConsole", null, AppContext.BaseDirectory, null, false);
            try
            {
                Assert.Equal(0, domain.ExecuteAssembly(consoleHost, new[] { "/s", script }));
                domain.DoCallBack(AssertNoRibbonEvents);
            }
            finally
            {
                AppDomain.Unload(domain);
            }

            var start = new ProcessStartInfo(File.Exists("/usr/bin/mono") ? "/usr/bin/mono" : "mono", "\"" + consoleHost + "\" /s \"" + script + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.EnvironmentVariables["PATH"] = "";
            using (Process process = Process.Start(start))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.StandardError.ReadToEnd();
                Assert.True(process.WaitForExit(60000));
                // Only what the script ran; the X server's locale warning is no output of the plug-in.
                Assert.Equal(new[] { "Command: IfcInfraHelp" }, output.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.StartsWith("Could not set X locale")));
            }
        }

        // The first COGO point has no style, the second has one: the templates still hold StyleName.
        [Fact]
        public void SavePropertyTemplatesKeepsStyleNameOfLaterStyledObjects()
        {
            string folder = TestHost.NewFolder();
            string drawing = Path.Combine(folder, "d.json");
            File.WriteAllText(drawing, "{ \"Objects\": [ { \"$type\": \"PointStyle\", \"Handle\": \"20\", \"Name\": \"Std\" }," +
                " { \"$type\": \"CogoPoint\", \"Handle\": \"30\", \"PointNumber\": 1, \"PointName\": \"P1\", \"Location\": [0, 0, 0] }," +
                " { \"$type\": \"CogoPoint\", \"Handle\": \"31\", \"PointNumber\": 2, \"PointName\": \"P2\", \"Location\": [5, 0, 0], \"StyleId\": \"20\" } ] }");
            TestHost.Open(drawing);
            string json = Path.Combine(folder, "templates.json");

            CoreConsole.FileDialogs.AnswerFrom(new StringReader(json + "\n"));
            TestHost.Run("IfcInfraSavePropertyTemplates");
            Assert.Contains("StyleName", JObject.Parse(File.ReadAllText(json))["PropertySetTemplates"].SelectMany(s => s["PropertyTemplates"]).Select(p => (string)p["Name"]));
        }
    }
}
