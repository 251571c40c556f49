/*
 * Each test builds or copies a drawing into a fresh folder, opens it through TestHost and runs
 * IfcInfraExport or IfcInfraExportSelected. It then reads the written IFC file back with
 * GeometryGym's DatabaseIfc and checks classes, names, placements and geometry. Export behaviour
 * is steered only by files the tests lay beside the drawing or the output:
 * IfcInfraConfiguration.json, IfcInfraExportMapping.json, and the
 * <output>_Project/_RootSpatialElement CSV files. One test steers it through an environment
 * variable instead. The Drawing helper writes the minimal JSON drawings, and OpenData copies
 * shared samples from the data folder. Because every test uses its own folder, no state passes
 * between tests except the process environment, which is restored in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using GeometryGym.Ifc;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Civil3D_IFC.Tests
{
    /// <summary>IfcInfraExport and IfcInfraExportSelected: what they write, and the rules they rest on.</summary>
    public class ExportTests
    {
        /// <summary>
        /// Assumes the product has an IfcLocalPlacement with an IfcAxis2Placement3D; any other
        /// placement makes the cast throw. Coordinates are rounded to 6 decimals so exact array
        /// equality holds despite floating-point noise from the placement arithmetic.
        /// </summary>
        static double[] Location(IfcProduct product) =>
            ((IfcAxis2Placement3D)((IfcLocalPlacement)product.ObjectPlacement).RelativePlacement).Location.Coordinates.Select(c => Math.Round(c, 6)).ToArray();

        /// <summary>
        /// Single() demands exactly one tessellated face set among all representation items, so a
        /// product with none or with two fails here rather than in the assertion.
        /// </summary>
        static IfcTessellatedFaceSet Mesh(IfcProduct product) =>
            product.Representation.Representations.SelectMany(r => r.Items).OfType<IfcTessellatedFaceSet>().Single();

        // A small drawing of its own beside a configuration file; returns the drawing's path.
        static string Drawing(string folder, string objects, string configuration = null)
        {
            // The drawing is always named d.json, so calling Drawing twice in one folder
            // overwrites the first.
            string path = Path.Combine(folder, "d.json");
            // Objects is spliced in as raw JSON text, so callers must pass comma-separated object
            // literals, or an empty string for an empty Objects array.
            File.WriteAllText(path, "{ \"Objects\": [" + objects + "] }");
            // A configuration is only written when one is given; otherwise the export falls back
            // to whatever configuration it finds on its own, and the tests that pass none rely on
            // the defaults.
            if (configuration != null)
                File.WriteAllText(Path.Combine(folder, "IfcInfraConfiguration.json"), configuration);
            // Some tests call Drawing with no objects only to get the path and the configuration
            // file, then overwrite that path with a full drawing of their own.
            return path;
        }

        /// <summary>
        /// A single DBPoint at (5,5,1) with handle 30: the smallest drawing that still gives the
        /// export something to write. Several tests below check for an IfcAnnotation from it.
        /// </summary>
        const string OnePoint = "{ \"$type\": \"DBPoint\", \"Handle\": \"30\", \"mPosition\": [5, 5, 1] }";

        // The road sample: alignment (line, clothoid, arc) with its profile, surface, COGO points, a feature
        // line in a site, a pipe network, a solid; placed relative to the project base point (0,-20,0).
        [Fact]
        public void ExportWritesTheDrawingsObjects()
        {
            // Each test gets a new folder so that configuration, mapping and log files from one
            // test never reach another.
            string folder = TestHost.NewFolder();
            TestHost.OpenData("export_road.json", folder);
            string ifc = Path.Combine(folder, "road.ifc");
            // The output path is the answer to the command's file prompt.
            TestHost.Run("IfcInfraExport", ifc);

            var db = new DatabaseIfc(ifc);
            // The site is picked by name because the file holds more than one site: the feature
            // line's own "Site 1" is another.
            var site = db.OfType<IfcSite>().Single(s => s.Name == "UnknownName");
            // The site's placement equals the project base point, (0,-20,0).
            Assert.Equal(new[] { 0.0, -20.0, 0.0 }, Location(site));

            var horizontal = db.OfType<IfcAlignmentHorizontalSegment>().ToList();
            Assert.Equal(new[] { 100.0, 40.0, 60.0, 0.0 }, horizontal.Select(s => Math.Round(s.SegmentLength, 6)));
            // Start and end radii trace the curvature: the line is 0→0, the clothoid runs 0→200
            // and the arc stays at 200→200. Radius 0 stands for a straight direction.
            Assert.Equal(new[] { 0.0, 0.0, 200.0 }, horizontal.Take(3).Select(s => Math.Round(s.StartRadiusOfCurvature, 6)));
            Assert.Equal(new[] { 0.0, 200.0, 200.0 }, horizontal.Take(3).Select(s => Math.Round(s.EndRadiusOfCurvature, 6)));
            var parabola = db.OfType<IfcAlignmentVerticalSegment>().Single(s => s.PredefinedType == IfcAlignmentVerticalSegmentTypeEnum.PARABOLICARC);
            Assert.Equal(new[] { 80.0, 40.0, 11.6, 0.02, -0.01 }, new[] { parabola.StartDistAlong, parabola.HorizontalLength, parabola.StartHeight, parabola.StartGradient, parabola.EndGradient }.Select(v => Math.Round(v, 6)));

            var surface = db.OfType<IfcGeographicElement>().Single();
            Assert.Equal("Ground", surface.Name);
            // CoordIndex holds one entry per triangle, so the ground mesh has 12 triangles.
            Assert.Equal(12, ((IfcTriangulatedFaceSet)Mesh(surface)).CoordIndex.Count);
            // The surface style's colour (index colour 3, green) styles the surface's mesh.
            var style = db.OfType<IfcStyledItem>().Single(s => s.Item == Mesh(surface));
            // The colour is found through the styled item that points at the surface's mesh, then
            // its surface style and its shading.
            var colour = style.Styles.OfType<IfcSurfaceStyle>().Single().Styles.OfType<IfcSurfaceStyleShading>().Single().SurfaceColour;
            // Colour components are on a 0–1 scale; green is (0,1,0).
            Assert.Equal(new[] { 0.0, 1.0, 0.0 }, new[] { colour.Red, colour.Green, colour.Blue });

            // Names are sorted so the check does not depend on the order in which the export wrote
            // the points.
            Assert.Equal(new[] { "P1", "P2", "P3" }, db.OfType<IfcAnnotation>().Where(a => a.ObjectType == "CogoPoint").Select(a => a.Name).OrderBy(n => n));
            // P3's location is relative to the site, which itself sits at the base point.
            Assert.Equal(new[] { 120.0, 40.0, 11.2 }, Location(db.OfType<IfcAnnotation>().Single(a => a.Name == "P3")));
            var kerb = db.OfType<IfcAnnotation>().Single(a => a.Name == "Kerb");
            // The kerb feature line is contained in the site named "Site 1", not in the root site.
            Assert.Equal("Site 1", ((IfcSite)kerb.ContainedInStructure.RelatingStructure).Name);

            // The two structures become IfcDistributionChamberElement.
            Assert.Equal(new[] { "MH1", "MH2" }, db.OfType<IfcDistributionChamberElement>().Select(s => s.Name).OrderBy(n => n));
            // The pipe runs from (20,-8,8) to (80,-8,7.7): its placement is the start, the centre of its far end ring the end.
            var pipe = db.OfType<IfcPipeSegment>().Single();
            // Relative to the site at (0,-20,0), the pipe's start (20,-8,8) becomes (20, -8-(-20),
            // 8) = (20,12,8).
            Assert.Equal(new[] { 20.0, 12.0, 8.0 }, Location(pipe));
            // The mesh coordinates are local to the pipe's placement. The near-end ring lies
            // around x=0 and the far-end ring around x=60, so x>30 selects only the far ring.
            var far = ((IfcCartesianPointList3D)Mesh(pipe).Coordinates).CoordList.Where(p => p.Item1 > 30).ToList();
            // The ring's average is its centre: end minus start, (80-20, -8-(-8), 7.7-8) =
            // (60,0,-0.3), rounded to 2 decimals because a ring only approximates a circle.
            Assert.Equal(new[] { 60.0, 0.0, -0.3 }, new[] { far.Average(p => p.Item1), far.Average(p => p.Item2), far.Average(p => p.Item3) }.Select(v => Math.Round(v, 2)));
            // There are exactly two port connections in the file.
            Assert.Equal(2, db.OfType<IfcRelConnectsPorts>().Count());

            // The solid (handle 80): a built element, or its proxy before IFC4X3, centred on the box.
            var solid = db.OfType<IfcElement>().Single(e => e.Tag == "80");
            // Handle 80 is written to Tag, which is how the solid is found whatever its class.
            Assert.Equal(new[] { 31.0, 41.0, 11.0 }, Location(solid));
            // A box meshed as triangles has two triangles on each of its six faces, 12 in all.
            Assert.Equal(12, ((IfcTriangulatedFaceSet)Mesh(solid)).CoordIndex.Count);
        }

        // Polylines: a 2d polyline's bulged segment becomes an arc through its middle point, its straight ones and
        // a 3d polyline's segments lines, all indexed into one point list.
        [Fact]
        public void ExportWritesPolylinesAsIndexedCurves()
        {
            // A drawing holding only a 2d polyline (handle 30) and a 3d polyline (handle 31),
            // without configuration.
            string folder = TestHost.NewFolder();
            TestHost.Open(Drawing(folder,
                "{ \"$type\": \"Polyline\", \"Handle\": \"30\", \"mVertices\": [ { \"Point\": [0, 0] }, { \"Point\": [10, 0], \"Bulge\": 1 }, { \"Point\": [10, 10] } ] }," +
                "{ \"$type\": \"Polyline3d\", \"Handle\": \"31\", \"mVertices\": [ [0, 0, 0], [5, 0, 1], [5, 5, 2] ] }"));
            string ifc = Path.Combine(folder, "p.ifc");
            TestHost.Run("IfcInfraExport", ifc);

            // Each polyline becomes exactly one IfcIndexedPolyCurve.
            var curves = new DatabaseIfc(ifc).OfType<IfcIndexedPolyCurve>().ToList();
            Assert.Equal(2, curves.Count);
            // The 2d polyline is the curve whose second segment is an arc.
            var polyline = curves.Single(c => c.Segments.Count == 2 && c.Segments[1] is IfcArcIndex);
            Assert.Equal(new[] { "IfcLineIndex", "IfcArcIndex" }, polyline.Segments.Select(s => s.GetType().Name));
            // A bulge of 1 is a half circle. From (10,0) to (10,10) the centre is (10,5) with
            // radius 5, and the positive bulge turns anticlockwise through (15,5). That middle
            // point is the third coordinate, after (0,0) and (10,0).
            var middle = ((IfcCartesianPointList3D)polyline.Points).CoordList[2];
            Assert.Equal(new[] { 15.0, 5.0 }, new[] { middle.Item1, middle.Item2 }.Select(v => Math.Round(v, 6)));
            // The arc shares its end points with its neighbours, so three vertices plus one middle
            // point give 4 coordinates, not 6.
            Assert.Equal(4, ((IfcCartesianPointList3D)polyline.Points).CoordList.Count);
            // The 3d polyline has no bulges, so both of its segments are lines.
            Assert.Equal(new[] { "IfcLineIndex", "IfcLineIndex" }, curves.Single(c => c != polyline).Segments.Select(s => s.GetType().Name));
        }

        // The GlobalIds are written to each object's property set; saved with the drawing, a second export keeps them.
        [Fact]
        public void SecondExportKeepsGlobalIds()
        {
            // The shared road sample, exported twice with a save and reopen in between.
            string folder = TestHost.NewFolder();
            Document doc = TestHost.OpenData("export_road.json", folder);
            string first = Path.Combine(folder, "first.ifc"), second = Path.Combine(folder, "second.ifc");
            TestHost.Run("IfcInfraExport", first);
            // The drawing is saved under its own name so that the GlobalIds the first export wrote
            // into property sets reach the file.
            doc.Database.SaveAs(doc.Database.Filename, DwgVersion.Current);
            // Reopening makes the second export read the GlobalIds from the saved drawing rather
            // than from objects still in memory.
            TestHost.Open(doc.Database.Filename);
            TestHost.Run("IfcInfraExport", second);

            // Lists each relevant product as class, name and GlobalId, sorted, so two exports can
            // be compared line by line.
            string[] Ids(string path)
            {
                var db = new DatabaseIfc(path);
                // Base-point annotations and unnamed annotations are left out; only the alignment
                // parts, elements, spatial elements and named annotations are compared.
                return db.OfType<IfcProduct>().Where(p => p is IfcAlignment || p is IfcAlignmentHorizontal || p is IfcAlignmentVertical || p is IfcElement || p is IfcSpatialElement
                    || p is IfcAnnotation a && a.Name != null && !a.Name.StartsWith("IFC Project Base Point")).Select(p => p.StepClassName + " " + p.Name + " " + p.GlobalId).OrderBy(s => s).ToArray();
            }
            string[] before = Ids(first), after = Ids(second);
            // The count guards against a vacuous pass: an empty list on both sides would otherwise
            // compare equal.
            Assert.Equal(14, before.Length);
            Assert.Equal(before, after);
        }

        // Only the pick-first set (the surface and the pipe, with the pipe's network) is exported.
        [Fact]
        public void ExportSelectedWritesThePickFirstSet()
        {
            // Handles 0x40 and 0x73 are the surface and the pipe in export_road.json.
            string folder = TestHost.NewFolder();
            Document doc = TestHost.OpenData("export_road.json", folder);
            // The implied selection is the pick-first set the command reads when it starts.
            doc.Editor.SetImpliedSelection(new[] { new ObjectId(doc.Database, 0x40), new ObjectId(doc.Database, 0x73) });
            string ifc = Path.Combine(folder, "selected.ifc");
            TestHost.Run("IfcInfraExportSelected", ifc);

            var db = new DatabaseIfc(ifc);
            Assert.Equal("Ground", db.OfType<IfcGeographicElement>().Single().Name);
            Assert.Equal("Pipe 1", db.OfType<IfcPipeSegment>().Single().Name);
            // The pipe's network comes along as an IfcDistributionSystem even though only the pipe
            // was picked.
            Assert.Equal("Storm", db.OfType<IfcDistributionSystem>().Single().Name);
            Assert.Empty(db.OfType<IfcAlignment>());
            Assert.Empty(db.OfType<IfcAnnotation>());
            // The manholes at the pipe's ends are not pulled in: the network is exported, but not
            // its other parts.
            Assert.Empty(db.OfType<IfcDistributionChamberElement>());
            // The solid is matched through its Tag, its handle, as in the full export.
            Assert.DoesNotContain(db.OfType<IfcElement>(), e => e.Tag == "80");
        }

        // An empty pick-first set stops the command with its message, before the path prompt; no file is written.
        [Fact]
        public void ExportSelectedWithoutSelectionStops()
        {
            // No implied selection is set, so the pick-first set is empty.
            string folder = TestHost.NewFolder();
            TestHost.Open(Drawing(folder, OnePoint));
            string ifc = Path.Combine(folder, "none.ifc");
            // The path is still supplied as input; the assertions show it is never asked for.
            string output = TestHost.Run("IfcInfraExportSelected", ifc);

            Assert.Contains("Problem with Selection", output);
            // "FilePath" missing from the output shows the path prompt never appeared.
            Assert.DoesNotContain("FilePath", output);
            Assert.False(File.Exists(ifc));
        }

        // EstablishDatabaseIFC: the configured IfcVersion picks the release and model view; below IFC4 nothing is written.
        [Fact]
        public void ConfiguredVersionPicksReleaseAndView()
        {
            // Each tuple gives the configured IfcVersion, then the release and the model view the
            // export is expected to choose. An unknown name falls back to IFC4X3_ADD2.
            foreach (var (version, release, view) in new[] {
                ("IFC4", "IFC4A2", "COORDINATIONVIEW_V2"),
                ("IFC4X3_RC1", "IFC4X3_RC4", "NotDefined"),
                ("IFC4X3_ADD2", "IFC4X3_ADD2", "NotDefined"),
                ("no such version", "IFC4X3_ADD2", "NotDefined"),
                ("DRAFT_IFC4X4", "IFC4X4", "IFC4X3_ALIGNMENT") })
            {
                // A new folder per version, so each run reads only its own configuration and
                // writes its own log.
                string folder = TestHost.NewFolder();
                TestHost.Open(Drawing(folder, OnePoint, "{\"Export\":{\"IfcVersion\":\"" + version + "\"}}"));
                string ifc = Path.Combine(folder, "v.ifc");
                TestHost.Run("IfcInfraExport", ifc);
                // The log records the release and view the export chose.
                var summary = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(Path.Combine(folder, "v_log.json")))["Summary"];
                Assert.Equal(release + " " + view, (string)summary["VersionIFC"] + " " + (string)summary["ModelViewDefinition"]);
                // The point is written whichever release was chosen.
                Assert.NotEmpty(new DatabaseIfc(ifc).OfType<IfcAnnotation>());
            }

            // An IFC4 file holds only classes IFC4 has: the road's alignment (IFC4X3 classes) is left out, and so are
            // the relations and shapes that would refer to it; every reference is to an entity in the file.
            string road = TestHost.NewFolder();
            TestHost.OpenData("export_road.json", road);
            // The configuration is written after the drawing is opened, yet the export still reads
            // it, so it is looked up when the command runs.
            File.WriteAllText(Path.Combine(road, "IfcInfraConfiguration.json"), "{\"Export\":{\"IfcVersion\":\"IFC4\"}}");
            string ifc4 = Path.Combine(road, "road.ifc");
            TestHost.Run("IfcInfraExport", ifc4);
            // Each match is one STEP data line "#id=CLASS(arguments);", capturing the id, the
            // class name and the argument text; \r? allows Windows line endings under Multiline.
            var lines = Regex.Matches(File.ReadAllText(ifc4), @"^#(\d+)=(\w+)\((.*)\);\r?$", RegexOptions.Multiline).Cast<Match>().ToList();
            Assert.Contains("FILE_SCHEMA(('IFC4'))", File.ReadAllText(ifc4));
            // These are the alignment-related classes that IFC4 lacks, and none of them may
            // appear.
            Assert.DoesNotContain(lines, m => new[] { "IFCALIGNMENT", "IFCALIGNMENTHORIZONTAL", "IFCALIGNMENTSEGMENT", "IFCCURVESEGMENT", "IFCCLOTHOID", "IFCGRADIENTCURVE", "IFCREFERENT" }.Contains(m.Groups[2].Value));
            var ids = lines.Select(m => m.Groups[1].Value).ToList();
            // Every "#n" inside any argument list must be the id of a line in the file, so no
            // reference dangles after the alignment is dropped.
            Assert.All(lines.SelectMany(m => Regex.Matches(m.Groups[3].Value, @"#(\d+)").Cast<Match>()), r => Assert.Contains(r.Groups[1].Value, ids));
            // Everything else in the road, such as the surface, is still exported under IFC4.
            Assert.Equal("Ground", new DatabaseIfc(ifc4).OfType<IfcGeographicElement>().Single().Name);

            string old = TestHost.NewFolder();
            TestHost.Open(Drawing(old, OnePoint, "{\"Export\":{\"IfcVersion\":\"IFC2X3\"}}"));
            // IFC2X3 is below IFC4, so the command stops.
            string output = TestHost.Run("IfcInfraExport", Path.Combine(old, "old.ifc"));
            Assert.Contains("Versions of IFC prior to IFC4 are not supported", output);
            // No file is written for an unsupported version.
            Assert.False(File.Exists(Path.Combine(old, "old.ifc")));

            // A configuration nominated by the environment with a path relative to the drawing's folder.
            string nominated = TestHost.NewFolder();
            // The nominated file lies beside the drawing under a name the export would not find by
            // itself.
            File.WriteAllText(Path.Combine(nominated, "nominated.json"), "{\"Export\":{\"IfcVersion\":\"IFC4\"}}");
            TestHost.Open(Drawing(nominated, OnePoint));
            // The path is relative ("./"); the export must resolve it against the drawing's folder
            // for the IFC4 schema to show up.
            Environment.SetEnvironmentVariable("Civil3DIfcInfraConfigFilePath", "./nominated.json");
            try
            {
                // The export runs while the variable is set; it is read when the command runs.
                TestHost.Run("IfcInfraExport", Path.Combine(nominated, "n.ifc"));
            }
            finally
            {
                // Cleared in finally so that later tests in the same process do not pick up this
                // configuration.
                Environment.SetEnvironmentVariable("Civil3DIfcInfraConfigFilePath", null);
            }
            Assert.Contains("FILE_SCHEMA(('IFC4'))", File.ReadAllText(Path.Combine(nominated, "n.ifc")));
        }

        // The root spatial element is the configured class; a name the factory can't build gives IfcSite and an error.
        // With a coordinate system and no rigid operation, the project base point goes into a map conversion.
        [Fact]
        public void ConfiguredRootElementAndGeoreference()
        {
            string folder = TestHost.NewFolder();
            // Geolocation data with a coordinate system and no rigid operation, which leads to an
            // IfcMapConversion.
            string geo = ", { \"$type\": \"GeoLocationData\", \"CoordinateSystem\": \"EPSG:27700\", \"Description\": \"British National Grid\" }";
            // FacilityAttributes names the root class, IfcRailway, and its Name;
            // BasePointMinExtents is set with the drawing's only point at (5,5,1).
            TestHost.Open(Drawing(folder, OnePoint + geo, "{\"Export\":{\"IfcVersion\":\"IFC4X3_ADD2\",\"ExportRigidOperationCoordinateSystem\":false,\"BasePointMinExtents\":true,\"FacilityAttributes\":{\"IfcExportAs\":\"IfcRailway\",\"Name\":\"Line 1\"}}}"));
            string ifc = Path.Combine(folder, "rail.ifc");
            TestHost.Run("IfcInfraExport", ifc);
            var db = new DatabaseIfc(ifc);
            var railway = db.OfType<IfcRailway>().Single();
            Assert.Equal("Line 1", railway.Name);
            // The railway is aggregated directly under the project as the root spatial element.
            Assert.Contains(railway, db.Project.IsDecomposedBy.SelectMany(r => r.RelatedObjects));
            var conversion = db.OfType<IfcMapConversion>().Single();
            // TargetCRS takes the drawing's coordinate system name.
            Assert.Equal("EPSG:27700", conversion.TargetCRS.Name);
            // Eastings and northings equal the point's x and y, (5,5), the minimum of the
            // drawing's extents.
            Assert.Equal(new[] { 5.0, 5.0 }, new[] { conversion.Eastings, conversion.Northings });

            string bad = TestHost.NewFolder();
            // IfcBogus is no class the factory can build.
            TestHost.Open(Drawing(bad, OnePoint, "{\"Export\":{\"FacilityAttributes\":{\"IfcExportAs\":\"IfcBogus\"}}}"));
            string output = TestHost.Run("IfcInfraExport", Path.Combine(bad, "bad.ifc"));
            // The error is reported in the command output, but the export goes on.
            Assert.Contains("Invalid Root Spatial Structure Element Ifc Class nominated IfcBogus", output);
            // Single() also checks that the fallback gives exactly one root element under the
            // project.
            var site = new DatabaseIfc(Path.Combine(bad, "bad.ifc")).Project.IsDecomposedBy.SelectMany(r => r.RelatedObjects).Single();
            Assert.IsType<IfcSite>(site);
        }

        // <file>_Project_IFC_Properties.csv and <file>_RootSpatialElement_IFC_Properties.csv beside the output
        // give attributes and property sets of the project and the root element.
        [Fact]
        public void PropertiesFromCsvFiles()
        {
            string folder = TestHost.NewFolder();
            TestHost.Open(Drawing(folder, OnePoint));
            // The "out" prefix matches the output name out.ifc. Rows with an Attribute Name set
            // that attribute, like Name; rows with a PropertySet Name add a property to that set.
            File.WriteAllText(Path.Combine(folder, "out_Project_IFC_Properties.csv"), "Attribute Name,PropertySet Name,Property Name,Value\nName,,,Csv Project\n,Pset_Custom,Owner,ACME\n");
            // The same layout for the root spatial element: one attribute and one property set.
            File.WriteAllText(Path.Combine(folder, "out_RootSpatialElement_IFC_Properties.csv"), "Attribute Name,PropertySet Name,Property Name,Value\nDescription,,,From CSV\n,Pset_SiteCustom,Zone,North\n");
            string ifc = Path.Combine(folder, "out.ifc");
            TestHost.Run("IfcInfraExport", ifc);

            var db = new DatabaseIfc(ifc);
            Assert.Equal("Csv Project", db.Project.Name);
            var site = db.OfType<IfcSite>().Single();
            Assert.Equal("From CSV", site.Description);
            // Finds the property set by name among the sets defining the object, then reads the
            // named property's nominal value as a string. It throws if the set is missing or
            // duplicated.
            string Value(IfcObjectDefinition o, string pset, string name) =>
                (((IfcPropertySingleValue)o.IsDefinedBy.SelectMany(r => r.RelatingPropertyDefinition).OfType<IfcPropertySet>().Single(p => p.Name == pset).HasProperties[name]).NominalValue).ValueString;
            Assert.Equal("ACME", Value(db.Project, "Pset_Custom", "Owner"));
            Assert.Equal("North", Value(site, "Pset_SiteCustom", "Zone"));
        }

        // A shape-style rule of the mapping file maps the corridor's shapes (style "Pavement Shape") to IfcSlab.
        [Fact]
        public void ExportMapsCorridorShapesByTheirStyle()
        {
            string folder = TestHost.NewFolder();
            // corridor.json has two lanes with one shape each.
            TestHost.OpenData("corridor.json", folder);
            // Only a shape-style rule is given; the corridor's other mappings keep their defaults.
            File.WriteAllText(Path.Combine(folder, "IfcInfraExportMapping.json"), "{ \"MapShapeStyleName\": [ { \"Name\": \"Pavement Shape\", \"IfcExportAs\": \"IfcSlab\" } ] }");
            string ifc = Path.Combine(folder, "corridor.ifc");
            TestHost.Run("IfcInfraExport", ifc);
            // One slab per lane's shape, two in all.
            Assert.Equal(2, new DatabaseIfc(ifc).OfType<IfcSlab>().Count());
        }

        // The corridor (two lanes, one shape and four links each, five stations): each shape an
        // IfcSectionedSolidHorizontal and each link an IfcSectionedSurface, one position a station on the baseline's
        // gradient curve, the mesh beside it in the FootPrint sub-context; without swept geometry, the meshes alone.
        [Fact]
        public void ExportWritesCorridorShapesAsSectionedGeometry()
        {
            // The same corridor is exported with swept geometry on (the default) and then switched
            // off through the configuration.
            foreach (bool swept in new[] { true, false })
            {
                string folder = TestHost.NewFolder();
                TestHost.OpenData("corridor.json", folder);
                if (!swept)
                    File.WriteAllText(Path.Combine(folder, "IfcInfraConfiguration.json"), "{\"Export\":{\"ExportCorridorShapesAsSweptGeometry\":false}}");
                string ifc = Path.Combine(folder, "corridor.ifc");
                TestHost.Run("IfcInfraExport", ifc);

                var db = new DatabaseIfc(ifc);
                var solids = db.OfType<IfcSectionedSolidHorizontal>().ToList();
                var surfaces = db.OfType<IfcSectionedSurface>().ToList();
                // Swept: two shapes give two sectioned solids and eight links would give eight
                // surfaces, but the file holds four sectioned surfaces. Not swept: none of either.
                Assert.Equal(swept ? new[] { 2, 4 } : new[] { 0, 0 }, new[] { solids.Count, surfaces.Count });
                // Solids and surfaces are checked alike: every one carries a cross section at each
                // of the five stations.
                foreach (var positions in solids.Select(s => s.CrossSectionPositions).Concat(surfaces.Select(s => s.CrossSectionPositions)))
                {
                    // Stations 0 to 100 every 25, as distances along the baseline.
                    Assert.Equal(new[] { 0.0, 25.0, 50.0, 75.0, 100.0 }, positions.Select(p => ((IfcLengthMeasure)p.Location.DistanceAlong).Measure));
                    // The positions are measured on the gradient curve, the baseline with its
                    // profile, not on the horizontal curve alone.
                    Assert.All(positions, p => Assert.IsType<IfcGradientCurve>(p.Location.BasisCurve));
                }
                var meshes = db.OfType<IfcShapeRepresentation>().Where(r => r.Items.Any(i => i is IfcTessellatedFaceSet)).ToList();
                // Six meshed representations, one for each of the two shapes and four surfaces,
                // whether or not swept geometry is written.
                Assert.Equal(6, meshes.Count);
                // With swept geometry each product holds two representations, the sectioned one
                // and the mesh; without it, the mesh alone.
                Assert.All(meshes, r => Assert.Equal(swept ? 2 : 1, r.OfProductRepresentation.Single().Representations.Count));
                if (swept)
                    Assert.All(meshes, r => Assert.Equal("FootPrint", ((IfcGeometricRepresentationSubContext)r.ContextOfItems).ContextIdentifier));
            }
        }

        // A drawing opened from a file marked read-only: the IFC file is written, the transaction aborted, the objects unchanged.
        [Fact]
        public void ExportOfReadOnlyDrawingLeavesItUnchanged()
        {
            string folder = TestHost.NewFolder();
            string path = Path.Combine(folder, "road.json");
            // The sample is copied rather than opened in place so that the read-only attribute is
            // set on a private copy.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "export_road.json"), path);
            File.SetAttributes(path, FileAttributes.ReadOnly);
            // Opening a read-only file yields a read-only document, which the next line checks.
            Document doc = TestHost.Open(path);
            Assert.True(doc.IsReadOnly);
            string before = Path.Combine(folder, "before.json"), after = Path.Combine(folder, "after.json"), ifc = Path.Combine(folder, "road.ifc");
            // Saved before and after the export so the object data can be compared as JSON.
            doc.Database.SaveAs(before, DwgVersion.Current);
            // The export still writes the IFC file although it cannot store GlobalIds in the
            // drawing.
            TestHost.Run("IfcInfraExport", ifc);
            doc.Database.SaveAs(after, DwgVersion.Current);

            var db = new DatabaseIfc(ifc);
            Assert.Equal("Ground", db.OfType<IfcGeographicElement>().Single().Name);
            Assert.Single(db.OfType<IfcAlignment>());
            // Only the Objects arrays are compared, so any other data in the saved file may differ
            // without failing the test.
            Assert.True(JToken.DeepEquals(JObject.Parse(File.ReadAllText(before))["Objects"], JObject.Parse(File.ReadAllText(after))["Objects"]));
        }

        // A dynamic block is exported under its dynamic definition ("Door", not its anonymous block), and so is a dynamic
        // block nested in it: the type's mesh is the nested "Panel" face placed by the nested reference.
        [Fact]
        public void ExportWritesDynamicBlocksUnderTheirDefinition()
        {
            string folder = TestHost.NewFolder();
            // Panel (40) holds a face. Door (43) holds a reference (44) to anonymous block *U2
            // whose dynamic definition is Panel. The model-space reference (46) points to
            // anonymous block *U1 whose dynamic definition is Door.
            TestHost.Open(Drawing(folder,
                "{ \"$type\": \"BlockTableRecord\", \"Handle\": \"40\", \"Name\": \"Panel\" }," +
                "{ \"$type\": \"Face\", \"Handle\": \"41\", \"OwnerId\": \"40\", \"mVertices\": [[0, 0, 0], [2, 0, 0], [2, 0, 3], [0, 0, 3]] }," +
                "{ \"$type\": \"BlockTableRecord\", \"Handle\": \"42\", \"Name\": \"*U2\" }," +
                "{ \"$type\": \"BlockTableRecord\", \"Handle\": \"43\", \"Name\": \"Door\" }," +
                "{ \"$type\": \"BlockReference\", \"Handle\": \"44\", \"OwnerId\": \"43\", \"mBlockTableRecord\": \"42\", \"mDynamicBlockTableRecord\": \"40\", \"mPosition\": [1, 0, 0] }," +
                "{ \"$type\": \"BlockTableRecord\", \"Handle\": \"45\", \"Name\": \"*U1\" }," +
                "{ \"$type\": \"BlockReference\", \"Handle\": \"46\", \"mBlockTableRecord\": \"45\", \"mDynamicBlockTableRecord\": \"43\", \"mPosition\": [10, 10, 0] }"));
            string ifc = Path.Combine(folder, "b.ifc");
            // The export must follow mDynamicBlockTableRecord rather than mBlockTableRecord, or it
            // would name the type *U1.
            TestHost.Run("IfcInfraExport", ifc);

            var db = new DatabaseIfc(ifc);
            // Exactly one type product, so the nested Panel does not become a type of its own.
            var type = db.OfType<IfcTypeProduct>().Single();
            Assert.Equal("Door", type.Name);
            // The reference at (10,10,0) is the product typed by Door and carries the same name.
            Assert.Equal("Door", db.OfType<IfcProduct>().Single(p => p.IsTypedBy.Any(r => r.RelatingType == type)).Name);
            var mesh = type.RepresentationMaps.Single().MappedRepresentation.Items.OfType<IfcTriangulatedFaceSet>().Single();
            // The Panel face (0,0,0)-(2,0,0)-(2,0,3)-(0,0,3) is shifted by the nested reference's
            // position (1,0,0), giving x from 1 to 3.
            Assert.Equal(new[] { "1 0 0", "3 0 0", "3 0 3", "1 0 3" }, ((IfcCartesianPointList3D)mesh.Coordinates).CoordList.Select(p => p.Item1 + " " + p.Item2 + " " + p.Item3));
        }

        // An offset baseline's feature lines are exported in a group of their own under the offset baseline's name. One of
        // its codes is also a main code ("Crown"): each feature line gets a name of its own and the id hashed from it. Each
        // closed profile of the corridor's shapes runs anticlockwise, the right lane's (listed clockwise) as the left lane's.
        [Fact]
        public void ExportWritesOffsetBaselineFeatureLines()
        {
            string folder = TestHost.NewFolder();
            // The corridor sample is read as JSON so that an offset baseline can be grafted onto
            // its first baseline before the drawing is opened.
            var drawing = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "corridor.json")));
            // The offset baseline "Ditch" has two stations, 0 and 50, each with a point coded
            // Ditch at offset 8 and a point coded Crown at offset 9, both at elevation -1.
            drawing["Objects"].Single(o => (string)o["$type"] == "Corridor")["BaselineList"][0]["OffsetBaselineList"] = JArray.Parse(
                "[{ \"Name\": \"Ditch\", \"RegionList\": [{ \"AppliedAssemblyList\": [" +
                "{ \"Station\": 0, \"AppliedSubassemblyList\": [{ \"PointList\": [{ \"Codes\": [\"Ditch\"], \"Offset\": 8, \"Elevation\": -1 }, { \"Codes\": [\"Crown\"], \"Offset\": 9, \"Elevation\": -1 }] }] }," +
                "{ \"Station\": 50, \"AppliedSubassemblyList\": [{ \"PointList\": [{ \"Codes\": [\"Ditch\"], \"Offset\": 8, \"Elevation\": -1 }, { \"Codes\": [\"Crown\"], \"Offset\": 9, \"Elevation\": -1 }] }] }] }] }]");
            // Drawing is called only to write the configuration, which turns on corridor feature
            // lines, and to obtain the path. The empty drawing is overwritten on the next line.
            string path = Drawing(folder, "", "{\"Export\":{\"ExportCorridorFeatureLines\":true}}");
            File.WriteAllText(path, drawing.ToString());
            TestHost.Open(path);
            string ifc = Path.Combine(folder, "c.ifc");
            TestHost.Run("IfcInfraExport", ifc);

            var db = new DatabaseIfc(ifc);
            // The offset baseline's code gets a group named from corridor, baseline, a blank
            // segment and the offset baseline's name.
            Assert.Contains(db.OfType<IfcGroup>(), g => g.Name == "Road Corridor:BL1::Ditch");
            // The offset baseline's feature lines are gathered under one further group of their
            // own.
            Assert.Contains(db.OfType<IfcGroup>(), g => g.Name == "Road Corridor:BL1:OffsetBaselineFeatureLines");
            // Reads the point list of the one indexed polyline of the annotation with this name,
            // as (x, y, z) tuples.
            List<Tuple<double, double, double>> Points(string name) => ((IfcCartesianPointList3D)db.OfType<IfcAnnotation>().Single(a => a.Name == name)
                .Representation.Representations.SelectMany(r => r.Items).OfType<IfcIndexedPolyCurve>().Single().Points).CoordList.ToList();
            // 8 to the right of the crown (at 0), 1 below the profile (10 at station 0, 11 at 50).
            var crown = Points("Road Corridor:BL1:Crown")[0];
            // The ditch is traced at both stations: y is measured from the crown's y, and z is the
            // profile minus 1, giving 10-1=9 at station 0 and 11-1=10 at station 50.
            Assert.Equal(new[] { "0 -8 9", "50 -8 10" }, Points("Road Corridor:BL1:Ditch").Select(p => p.Item1 + " " + Math.Round(p.Item2 - crown.Item2, 6) + " " + Math.Round(p.Item3, 6)));
            var annotations = db.OfType<IfcAnnotation>().ToList();
            // No two annotations share a name, although Crown occurs on both the main and the
            // offset baseline.
            Assert.Equal(annotations.Count, annotations.Select(a => a.Name).Distinct().Count());
            // Each GlobalId is the hash of the annotation's name, so unique names give unique ids.
            Assert.All(annotations, a => Assert.Equal(ParserIfc.HashGlobalID(a.Name), a.GlobalId));
            // Takes every cross-section profile's 2d outline from all sectioned solids.
            var rings = db.OfType<IfcSectionedSolidHorizontal>().SelectMany(s => s.CrossSections).Select(c => ((IfcCartesianPointList2D)((IfcIndexedPolyCurve)((IfcArbitraryClosedProfileDef)c).OuterCurve).Points).CoordList).ToList();
            // Two shapes at five stations give 10 outlines.
            Assert.Equal(10, rings.Count);
            // The shoelace sum, Σ(xᵢ·yᵢ₊₁ − xᵢ₊₁·yᵢ), wrapping the last point to the first, is
            // twice the signed area. A positive sum means the points run anticlockwise.
            Assert.All(rings, r => Assert.True(r.Select((p, i) => p.Item1 * r[(i + 1) % r.Count].Item2 - r[(i + 1) % r.Count].Item1 * p.Item2).Sum() > 0));
        }

        // A pipe network on a layer mapped to IfcSystem: the system groups its structures and pipe. A pressure network on a
        // layer mapped to a product class: the product aggregates its pipe and fitting.
        [Fact]
        public void ExportWritesNetworksMappedToSystemOrProduct()
        {
            string folder = TestHost.NewFolder();
            // Layer Drain holds the gravity network Storm (two structures and a pipe between
            // them); layer Water holds the pressure network Main (one pipe and one bend fitting).
            TestHost.Open(Drawing(folder,
                "{ \"$type\": \"LayerTableRecord\", \"Handle\": \"20\", \"Name\": \"Drain\" }, { \"$type\": \"LayerTableRecord\", \"Handle\": \"21\", \"Name\": \"Water\" }," +
                "{ \"$type\": \"StructureStyle\", \"Handle\": \"30\", \"Name\": \"S\" }, { \"$type\": \"PipeStyle\", \"Handle\": \"31\", \"Name\": \"P\" }," +
                "{ \"$type\": \"PressurePipeStyle\", \"Handle\": \"32\", \"Name\": \"PP\" }, { \"$type\": \"PressureFittingStyle\", \"Handle\": \"33\", \"Name\": \"PF\" }," +
                "{ \"$type\": \"Network\", \"Handle\": \"40\", \"Name\": \"Storm\", \"mLayer\": \"Drain\" }," +
                "{ \"$type\": \"Structure\", \"Handle\": \"41\", \"Name\": \"MH1\", \"NetworkId\": \"40\", \"StyleId\": \"30\", \"mLayer\": \"Drain\", \"Location\": [0, 0, 10], \"Diameter\": 1, \"Height\": 2 }," +
                "{ \"$type\": \"Structure\", \"Handle\": \"42\", \"Name\": \"MH2\", \"NetworkId\": \"40\", \"StyleId\": \"30\", \"mLayer\": \"Drain\", \"Location\": [50, 0, 10], \"Diameter\": 1, \"Height\": 2 }," +
                "{ \"$type\": \"Pipe\", \"Handle\": \"43\", \"Name\": \"Pipe 1\", \"NetworkId\": \"40\", \"StyleId\": \"31\", \"mLayer\": \"Drain\", \"StartPoint\": [0, 0, 8], \"EndPoint\": [50, 0, 8]," +
                " \"InnerDiameterOrWidth\": 0.3, \"OuterDiameterOrWidth\": 0.36, \"StartStructureId\": \"41\", \"EndStructureId\": \"42\" }," +
                "{ \"$type\": \"PressurePipeNetwork\", \"Handle\": \"50\", \"Name\": \"Main\", \"mLayer\": \"Water\" }," +
                "{ \"$type\": \"PressurePipe\", \"Handle\": \"51\", \"Name\": \"PP1\", \"NetworkId\": \"50\", \"StyleId\": \"32\", \"mLayer\": \"Water\", \"StartPoint\": [0, 5, 9], \"EndPoint\": [20, 5, 9], \"OuterDiameter\": 0.2 }," +
                "{ \"$type\": \"PressureFitting\", \"Handle\": \"52\", \"Name\": \"Bend 1\", \"NetworkId\": \"50\", \"StyleId\": \"33\", \"mLayer\": \"Water\", \"Location\": [20, 5, 9], \"PartType\": \"Bend\", \"Diameter\": 0.25 }"));
            // Layer rules map Drain to IfcSystem and Water to IfcBuildingElementProxy, and the
            // networks follow the layer they sit on.
            File.WriteAllText(Path.Combine(folder, "IfcInfraExportMapping.json"),
                "{ \"MapCADLayerName\": [ { \"Name\": \"Drain\", \"IfcExportAs\": \"IfcSystem\" }, { \"Name\": \"Water\", \"IfcExportAs\": \"IfcBuildingElementProxy\" } ] }");
            string ifc = Path.Combine(folder, "n.ifc");
            TestHost.Run("IfcInfraExport", ifc);

            var db = new DatabaseIfc(ifc);
            // Assert.IsType checks the exact type, so a subtype such as IfcDistributionSystem
            // would fail here.
            var system = Assert.IsType<IfcSystem>(db.OfType<IfcSystem>().Single(s => s.Name == "Storm"));
            // The system groups all three parts of the gravity network.
            Assert.Equal(new[] { "MH1", "MH2", "Pipe 1" }, system.IsGroupedBy.Single().RelatedObjects.Select(o => o.Name).OrderBy(n => n));
            // The pressure network is the one proxy that aggregates other products.
            var network = db.OfType<IfcBuildingElementProxy>().Single(p => p.IsDecomposedBy.Any());
            Assert.Equal(new[] { "Bend 1", "PP1" }, network.IsDecomposedBy.SelectMany(r => r.RelatedObjects).Select(o => o.Name).OrderBy(n => n));
        }

        // A PVI with curve lengths 40 before and 60 after it gives an asymmetric parabola from station 60 to 160.
        [Fact]
        public void ExportWritesAsymmetricVerticalCurves()
        {
            string folder = TestHost.NewFolder();
            // One straight alignment from 0 to 200 with a profile whose PVIs are (0,10), (100,12)
            // and (200,11). The middle PVI has curve lengths 40 in and 60 out.
            TestHost.Open(Drawing(folder,
                "{ \"$type\": \"Alignment\", \"Handle\": \"30\", \"Name\": \"A\", \"EntityList\": [ { \"$type\": \"AlignmentLine\", \"EntityId\": 1, \"SubEntities\": [ { \"$type\": \"AlignmentSubEntityLine\", \"Start\": [0, 0], \"End\": [200, 0] } ] } ] }," +
                "{ \"$type\": \"Profile\", \"Handle\": \"31\", \"OwnerId\": \"30\", \"Name\": \"FG\", \"PVIList\": [ { \"Station\": 0, \"Elevation\": 10 }, { \"Station\": 100, \"Elevation\": 12, \"CurveLengthIn\": 40, \"CurveLengthOut\": 60 }, { \"Station\": 200, \"Elevation\": 11 } ] }"));
            string ifc = Path.Combine(folder, "a.ifc");
            TestHost.Run("IfcInfraExport", ifc);

            // Only the vertical curve is a parabolic arc; the tangents before and after it are
            // other segment types.
            var parabola = new DatabaseIfc(ifc).OfType<IfcAlignmentVerticalSegment>().Single(s => s.PredefinedType == IfcAlignmentVerticalSegmentTypeEnum.PARABOLICARC);
            // The curve starts at 100-40=60 and spans 40+60=100. The incoming grade is
            // (12-10)/100=0.02, so the start height is 10+0.02×60=11.2. The outgoing grade is
            // (11-12)/100=-0.01.
            Assert.Equal(new[] { 60.0, 100.0, 11.2, 0.02, -0.01 }, new[] { parabola.StartDistAlong, parabola.HorizontalLength, parabola.StartHeight, parabola.StartGradient, parabola.EndGradient }.Select(v => Math.Round(v, 6)));
        }

        // A "Property Value Type" column converts the CSV value: 2.5 m, a length measure, becomes IfcReal 2.5.
        [Fact]
        public void PropertyValueTypeFromCsvConvertsTheValue()
        {
            string folder = TestHost.NewFolder();
            TestHost.Open(Drawing(folder, OnePoint));
            // This CSV has no Attribute Name column: each row is a property with a value, a unit
            // and a value type.
            File.WriteAllText(Path.Combine(folder, "out_Project_IFC_Properties.csv"), "PropertySet Name,Property Name,Value,PropertyUnit,Property Value Type\nPset_Custom,Width,2.5,m,IfcReal\n");
            string ifc = Path.Combine(folder, "out.ifc");
            TestHost.Run("IfcInfraExport", ifc);

            var db = new DatabaseIfc(ifc);
            var width = db.Project.IsDefinedBy.SelectMany(r => r.RelatingPropertyDefinition).OfType<IfcPropertySet>().Single(p => p.Name == "Pset_Custom").HasProperties["Width"];
            // The value stays 2.5 and is typed IfcReal as the column asks, not as a length
            // measure.
            Assert.Equal(2.5, Assert.IsType<IfcReal>(((IfcPropertySingleValue)width).NominalValue).Real);

            // In a drawing in feet, 2.5 m is written in the model's unit: 8.2021 ft.
            folder = TestHost.NewFolder();
            // SettingsRoot sets the drawing units to feet.
            TestHost.Open(Drawing(folder, OnePoint + ", { \"$type\": \"SettingsRoot\", \"DrawingUnits\": \"Feet\" }, { \"$type\": \"PointStyle\", \"Name\": \"Standard\" }"));
            // The same row without a value type column, so the value becomes a length measure.
            File.WriteAllText(Path.Combine(folder, "out_Project_IFC_Properties.csv"), "PropertySet Name,Property Name,Value,PropertyUnit\nPset_Custom,Width,2.5,m\n");
            ifc = Path.Combine(folder, "out.ifc");
            TestHost.Run("IfcInfraExport", ifc);
            width = new DatabaseIfc(ifc).Project.IsDefinedBy.SelectMany(r => r.RelatingPropertyDefinition).OfType<IfcPropertySet>().Single(p => p.Name == "Pset_Custom").HasProperties["Width"];
            // 2.5 m ÷ 0.3048 m per foot ≈ 8.2021 ft, rounded to 4 decimals.
            Assert.Equal(8.2021, Math.Round(((IfcLengthMeasure)((IfcPropertySingleValue)width).NominalValue).Measure, 4));
        }

        // Alignment A with a Bloss spiral, which has no semantic IFC segment: its major station label becomes an
        // annotation and its sampled profile is measured from the base point (0,0,3). Alignment B, mapped by its layer
        // to a product, starts with a station equation to 1000: its starting station says so.
        [Fact]
        public void ExportWritesAlignmentsWithoutSemanticGeometry()
        {
            string folder = TestHost.NewFolder();
            // The COGO point described as "IFC Project Base Point" at (0,0,3) sets the base point.
            TestHost.Open(Drawing(folder,
                "{ \"$type\": \"CogoPoint\", \"Handle\": \"50\", \"PointNumber\": 1, \"Location\": [0, 0, 3], \"RawDescription\": \"IFC Project Base Point\" }," +
                "{ \"$type\": \"LayerTableRecord\", \"Handle\": \"20\", \"Name\": \"Axis\" }, { \"$type\": \"LabelStyle\", \"Handle\": \"21\", \"Name\": \"Major\" }," +
                "{ \"$type\": \"Alignment\", \"Handle\": \"30\", \"Name\": \"A\", \"EntityList\": [ { \"$type\": \"AlignmentLine\", \"EntityId\": 1, \"SubEntities\": [ { \"$type\": \"AlignmentSubEntityLine\", \"Start\": [0, 0], \"End\": [100, 0] } ] }," +
                " { \"$type\": \"AlignmentSpiral\", \"EntityId\": 2, \"SubEntities\": [ { \"$type\": \"AlignmentSubEntitySpiral\", \"Start\": [100, 0], \"End\": [139.96, 1.33], \"SpiralLength\": 40, \"EndRadius\": 200, \"Definition\": \"Bloss\" } ] } ] }," +
                "{ \"$type\": \"Profile\", \"Handle\": \"31\", \"OwnerId\": \"30\", \"Name\": \"FG\", \"PVIList\": [ { \"Station\": 0, \"Elevation\": 10 }, { \"Station\": 140, \"Elevation\": 12 } ] }," +
                "{ \"$type\": \"AlignmentLabelGroup\", \"Handle\": \"32\", \"OwnerId\": \"30\", \"StyleId\": \"21\", \"LabelType\": \"MajorStationLabel\", \"Labels\": [ { \"LabelLocation\": [50, 0, 0] } ] }," +
                "{ \"$type\": \"Alignment\", \"Handle\": \"40\", \"Name\": \"B\", \"mLayer\": \"Axis\", \"EntityList\": [ { \"$type\": \"AlignmentLine\", \"EntityId\": 1, \"SubEntities\": [ { \"$type\": \"AlignmentSubEntityLine\", \"Start\": [0, 50], \"End\": [100, 50] } ] } ]," +
                " \"StationEquationList\": [ { \"RawStationBack\": 0, \"StationAhead\": 1000, \"EquationType\": \"Increasing\" } ] }"));
            // Layer Axis, which holds alignment B, maps to IfcBuildingElementProxy.
            File.WriteAllText(Path.Combine(folder, "IfcInfraExportMapping.json"), "{ \"MapCADLayerName\": [ { \"Name\": \"Axis\", \"IfcExportAs\": \"IfcBuildingElementProxy\" } ] }");
            string ifc = Path.Combine(folder, "a.ifc");
            TestHost.Run("IfcInfraExport", ifc);

            var db = new DatabaseIfc(ifc);
            // A's single major station label gives exactly one reference-marker annotation.
            Assert.Single(db.OfType<IfcAnnotation>(), a => a.ObjectType == "IfcReferent.REFERENCEMARKER");
            // The profile FG becomes an annotation of its own, drawn as sampled points.
            var vertical = db.OfType<IfcAnnotation>().Single(a => a.Name == "FG");
            var points = ((IfcCartesianPointList3D)vertical.Representation.Representations.SelectMany(r => r.Items).OfType<IfcIndexedPolyCurve>().Single().Points).CoordList;
            // Heights are measured from the base point's z of 3: the profile's 10 and 12 give 7
            // and 9.
            Assert.Equal(new[] { 7.0, 9.0 }, new[] { points.First().Item3, points.Last().Item3 }.Select(z => Math.Round(z, 6)));
            // Alignment B's starting station is an annotation of type IfcReferent.STATION.
            var start = db.OfType<IfcAnnotation>().Single(a => a.ObjectType == "IfcReferent.STATION");
            var station = start.IsDefinedBy.SelectMany(r => r.RelatingPropertyDefinition).OfType<IfcPropertySet>().Single(p => p.Name == "ePset_Stationing").HasProperties["Station"];
            // The station equation from raw station 0 ahead to 1000 makes the starting station
            // 1000.
            Assert.Equal(1000.0, ((IfcLengthMeasure)((IfcPropertySingleValue)station).NominalValue).Measure);
        }

        // With visible layers only, an alignment on a frozen layer whose name holds a parenthesis is left out; a
        // structure style rule maps the manholes (style "Manhole") to IfcBuildingElementProxy.
        [Fact]
        public void ExportAppliesLayerStatesAndStructureStyleRules()
        {
            string folder = TestHost.NewFolder();
            TestHost.OpenData("export_road.json", folder);
            // OpenData put a copy of the sample in the folder; that copy is edited here.
            var drawing = JObject.Parse(File.ReadAllText(Path.Combine(folder, "export_road.json")));
            // Layer handle 20 is renamed to a name containing an unbalanced parenthesis and
            // frozen.
            drawing["Objects"].Single(o => (string)o["Handle"] == "20")["Name"] = "Road (old";
            drawing["Objects"].Single(o => (string)o["Handle"] == "20")["IsFrozen"] = true;
            // Everything on that layer except the alignment is moved to layer 0, so only the
            // alignment is affected by the frozen layer.
            foreach (var o in drawing["Objects"].Where(o => (string)o["mLayer"] == "Road" && (string)o["$type"] != "Alignment"))
                o["mLayer"] = "0";
            drawing["Objects"].Single(o => (string)o["Handle"] == "30")["mLayer"] = "Road (old";
            // Drawing writes the VisibleLayersOnly configuration; its empty d.json is replaced by
            // the edited sample next.
            string path = Drawing(folder, "", "{\"Export\":{\"VisibleLayersOnly\":true}}");
            File.WriteAllText(path, drawing.ToString());
            TestHost.Open(path);
            File.WriteAllText(Path.Combine(folder, "IfcInfraExportMapping.json"), "{ \"MapStructureStyleName\": [ { \"Name\": \"Manhole\", \"IfcExportAs\": \"IfcBuildingElementProxy\" } ] }");
            string ifc = Path.Combine(folder, "l.ifc");
            TestHost.Run("IfcInfraExport", ifc);

            var db = new DatabaseIfc(ifc);
            // The frozen layer takes the alignment out of the export.
            Assert.Empty(db.OfType<IfcAlignment>());
            Assert.Equal("Ground", db.OfType<IfcGeographicElement>().Single().Name);
            // The style rule makes both manholes proxies instead of chamber elements.
            Assert.Equal(new[] { "MH1", "MH2" }, db.OfType<IfcBuildingElementProxy>().Select(s => s.Name).OrderBy(n => n));
            Assert.Empty(db.OfType<IfcDistributionChamberElement>());
        }

        // A surface positioned on the alignment is placed at the centre of its extents, (105,10,10.5): 105 along the
        // alignment, 10 to its left.
        [Fact]
        public void ExportPlacesPositionedSurfaceAtItsCentre()
        {
            string folder = TestHost.NewFolder();
            TestHost.OpenData("export_road.json", folder);
            // The surface (handle 40) is given linear positioning on the alignment (handle 30).
            TestHost.Run("IfcInfraAssignLinearPositioning", "40", "30");
            string ifc = Path.Combine(folder, "s.ifc");
            TestHost.Run("IfcInfraExport", ifc);

            var surface = new DatabaseIfc(ifc).OfType<IfcGeographicElement>().Single();
            // The surface's placement becomes a linear placement on the alignment.
            var location = ((IfcLinearPlacement)surface.ObjectPlacement).RelativePlacement.Location;
            // Rounded to whole units: 105 along, 10 lateral.
            Assert.Equal(new[] { 105.0, 10.0 }, new[] { ((IfcLengthMeasure)location.DistanceAlong).Measure, location.OffsetLateral }.Select(v => Math.Round(v, 0)));
        }

        // The right lane's top link has no length at stations 0, 25 and 100: one short section is kept at each end,
        // so its surface runs from 25 to 100.
        [Fact]
        public void ExportKeepsOneShortSectionAtEachEndOfACorridorSurface()
        {
            string folder = TestHost.NewFolder();
            var drawing = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", "corridor.json")));
            // The five applied assemblies, stations 0, 25, 50, 75 and 100, of the corridor's first
            // region.
            var stations = drawing["Objects"].Single(o => (string)o["$type"] == "Corridor")["BaselineList"][0]["RegionList"][0]["AppliedAssemblyList"];
            // Indices 0, 1 and 4 are stations 0, 25 and 100.
            foreach (int i in new[] { 0, 1, 4 })
            {
                // The second point of the first subassembly is moved to offset 0 and elevation 0,
                // which leaves the right lane's top link with no length at those stations.
                var etw = stations[i]["AppliedSubassemblyList"][0]["PointList"][1];
                etw["Offset"] = 0.0;
                etw["Elevation"] = 0.0;
            }
            // Drawing only supplies d.json's path, without configuration.
            string path = Drawing(folder, "");
            File.WriteAllText(path, drawing.ToString());
            TestHost.Open(path);
            string ifc = Path.Combine(folder, "c.ifc");
            TestHost.Run("IfcInfraExport", ifc);

            // Each sectioned surface's station list.
            var positions = new DatabaseIfc(ifc).OfType<IfcSectionedSurface>().Select(s => s.CrossSectionPositions.Select(p => ((IfcLengthMeasure)p.Location.DistanceAlong).Measure).ToArray()).ToList();
            // Still four surfaces: the shortened one is not dropped.
            Assert.Equal(4, positions.Count);
            // Only one surface has fewer than five sections. At the start, of the two short
            // sections (0 and 25) only the one next to a full section is kept, so 0 is dropped; at
            // the end, 100 is kept.
            Assert.Equal(new[] { 25.0, 50.0, 75.0, 100.0 }, positions.Single(p => p.Length < 5));
        }
    }
}
