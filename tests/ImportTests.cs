/*
 * Tests of the IfcInfraImport command. Each test opens a drawing through TestHost, copies an IFC
 * file from the test data folder (or an edited copy of one) into a new folder, runs the command on
 * it and then reads the drawing's database directly to check the Civil 3D objects built. Several
 * tests make variants of a data file by plain string replacement on its STEP text, so the replaced
 * fragments must match the data files character for character, or Replace leaves the text as it
 * was. Live and AssertPoint are the shared helpers the asserts use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;
using Xunit;

namespace Civil3D_IFC.Tests
{
    /// <summary>IfcInfraImport: reads an IFC file into the active drawing.</summary>
    public class ImportTests
    {
        /// <summary>
        /// Absolute tolerance for 3D distances between expected and imported points, used with
        /// Point3d.DistanceTo.
        /// </summary>
        const double Tol = 1e-6;

        /// <summary>Copies a file of tests/data into the folder (the import writes its log beside the file).</summary>
        static string Data(string name, string folder)
        {
            // The copy sits in the test's own folder, so the import's log, named after the file
            // with a _log.json suffix, lands there too.
            string copy = Path.Combine(folder, name);
            // Overwrite is true, so calling Data twice for the same name in one folder replaces
            // the copy instead of throwing; the source folder is "data" under the test output
            // directory.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "data", name), copy, true);
            return copy;
        }

        /// <summary>
        /// Lists the database's objects of type T through ObjectsOf, so a test can count them,
        /// index them or pick one with Assert.Single.
        /// </summary>
        static List<T> Live<T>(Database db) where T : DBObject => db.ObjectsOf<T>().ToList();

        static void AssertPoint(double x, double y, Point2d p, double tol = 1e-6)
        {
            // X and Y are each checked against tol on their own, so the accepted region is a
            // square, not a circle; the message shows both points. Callers comparing points on
            // computed curves pass a looser 1e-5 or 1e-4.
            Assert.True(Math.Abs(p.X - x) < tol && Math.Abs(p.Y - y) < tol, $"expected ({x},{y}), got ({p.X},{p.Y})");
        }

        // import_road.ifc: written by IfcInfraExport from a drawing holding samples/road.json's alignment
        // (line 0,0-100,0; clothoid 40 m to R 200; arc R 200 of 60 m), its profile, surface and COGO points.
        [Fact]
        public void Import_ExportedRoad_BuildsAlignmentProfileSurfaceAndPoints()
        {
            string folder = TestHost.NewFolder();
            string ifc = Data("import_road.ifc", folder);
            // The asserts below read this database, the one the command imports into.
            Database db = TestHost.Open().Database;

            TestHost.Run("IfcInfraImport", ifc);

            // For import_road.ifc the log is import_road_log.json beside it.
            Assert.True(File.Exists(Path.Combine(folder, "import_road_log.json")));

            Alignment alignment = Assert.Single(Live<Alignment>(db));
            Assert.Equal(200, alignment.Length, 6);
            AlignmentLine line = Assert.Single(alignment.Entities.OfType<AlignmentLine>());
            AssertPoint(0, 0, line.StartPoint);
            AssertPoint(100, 0, line.EndPoint);
            AlignmentSpiral spiral = Assert.Single(alignment.Entities.OfType<AlignmentSpiral>());
            Assert.Equal(40, spiral.Length, 6);
            Assert.Equal(200, spiral.RadiusOut, 6);
            AlignmentArc arc = Assert.Single(alignment.Entities.OfType<AlignmentArc>());
            Assert.Equal(200, arc.Radius, 6);
            Assert.False(arc.Clockwise);
            // The arc starts where the 40 m clothoid ends; its end point comes after 60 m on
            // radius 200, turning counterclockwise.
            AssertPoint(139.960018514, 1.332381255, arc.StartPoint);
            AssertPoint(197.877003647, 16.12101551, arc.EndPoint);

            Profile profile = Assert.Single(Live<Profile>(db));
            Assert.Equal(alignment.ObjectId, profile.AlignmentId);
            var pvis = profile.PVIs.ToList();
            // Stations and elevations are rounded to 6 decimals so floating-point noise does not
            // fail the sequence comparison.
            Assert.Equal(new[] { 0.0, 100, 200 }, pvis.Select(p => Math.Round(p.Station, 6)));
            Assert.Equal(new[] { 10.0, 12, 11 }, pvis.Select(p => Math.Round(p.Elevation, 6)));
            // Station 50 lies on the first grade from 10 at 0 to 12 at 100, which is 2 %, so 10 +
            // 50 × 0.02 = 11.
            Assert.Equal(11, profile.ElevationAt(50), 6);

            TinSurface surface = Assert.Single(Live<TinSurface>(db));
            Assert.Equal("Ground", surface.Name);
            Assert.Equal("Road", surface.Layer);
            // Expected 4 × 3 grid: x = 70·i (0, 70, 140, 210), y in -20, 10, 40, and z = (y + 20)
            // / 60 plus a base of 9, 10, 11 for i = 0..2 and 10 for i = 3; for example i = 1, y =
            // 10 gives 30 / 60 + 10 = 10.5.
            var expected = new List<Point3d>();
            foreach (double y in new[] { -20.0, 10, 40 })
                for (int i = 0; i < 4; i++)
                    expected.Add(new Point3d(70 * i, y, (y + 20) / 60 + (i == 3 ? 10 : 9 + i)));
            // Vertices are compared as a set: the surface's vertex order is not assumed.
            var vertices = surface.Vertices.Select(v => v.Location).ToList();
            Assert.Equal(12, vertices.Count);
            foreach (Point3d p in expected)
                Assert.Contains(vertices, v => v.DistanceTo(p) < Tol);
            // A 4 × 3 vertex grid has 3 × 2 cells of two triangles each, so 12.
            Assert.Equal(12, surface.GetTriangles(true).Count);

            // Only points named with a leading P are kept; ordering by name makes index 1 the
            // point P2.
            var points = Live<CogoPoint>(db).Where(p => p.PointName.StartsWith("P")).OrderBy(p => p.PointName).ToList();
            Assert.Equal(new[] { "P1", "P2", "P3" }, points.Select(p => p.PointName));
            // P2 keeps its location (60, -10, 10.1) and its raw description.
            Assert.True(points[1].Location.DistanceTo(new Point3d(60, -10, 10.1)) < Tol);
            Assert.Equal("POLE", points[1].RawDescription);
        }

        // A second import of a file updates the objects of the first; objects whose GlobalId the file no longer holds are erased.
        [Fact]
        public void Reimport_KeepsOneObjectPerGlobalId_AndPurgesWhatTheFileDropped()
        {
            string folder = TestHost.NewFolder();
            string ifc = Data("import_road.ifc", folder);
            Database db = TestHost.Open().Database;

            TestHost.Run("IfcInfraImport", ifc);
            // ObjectIds are kept so the second import can be checked to reuse the same objects.
            ObjectId alignmentId = Assert.Single(Live<Alignment>(db)).ObjectId;
            ObjectId profileId = Assert.Single(Live<Profile>(db)).ObjectId;
            ObjectId surfaceId = Assert.Single(Live<TinSurface>(db)).ObjectId;

            // Same file again: the unchanged ObjectIds and single counts show the objects were
            // matched by GlobalId and updated, not added.
            TestHost.Run("IfcInfraImport", ifc);
            Assert.Equal(alignmentId, Assert.Single(Live<Alignment>(db)).ObjectId);
            Assert.Equal(profileId, Assert.Single(Live<Profile>(db)).ObjectId);
            TinSurface surface = Assert.Single(Live<TinSurface>(db));
            Assert.Equal(surfaceId, surface.ObjectId);
            Assert.Equal(12, surface.Vertices.Count);
            Assert.Equal("Ground", surface.Name);

            // The surface gets another GlobalId: the old one is purged, the new one added.
            string text = File.ReadAllText(ifc);
            // Single throws unless exactly one line of the file holds an IFCGEOGRAPHICELEMENT
            // entity.
            string line = text.Split('\n').Single(l => l.Contains("=IFCGEOGRAPHICELEMENT("));
            // The GlobalId is the first attribute, so the text between the first pair of quotes on
            // that line.
            string guid = line.Split('\'')[1];
            // Every quoted occurrence of that GlobalId in the file is replaced, not just the one
            // on the entity's line.
            File.WriteAllText(ifc, text.Replace("'" + guid + "'", "'0000000000000000000001'"));
            TestHost.Run("IfcInfraImport", ifc);
            // The surface with the old GlobalId is erased and a new one, with a new ObjectId,
            // holds the same 12 vertices.
            Assert.True(surfaceId.IsErased);
            TinSurface renewed = Assert.Single(Live<TinSurface>(db));
            Assert.NotEqual(surfaceId, renewed.ObjectId);
            Assert.Equal(12, renewed.Vertices.Count);
            // The alignment's GlobalId did not change, so it keeps its object.
            Assert.Equal(alignmentId, Assert.Single(Live<Alignment>(db)).ObjectId);
        }

        // A file that can't be read, or has no IfcProject, ends with its error and leaves the drawing as it was.
        [Fact]
        public void UnreadableFileOrNoProject_LeavesDrawingUnchanged_AndWritesLog()
        {
            string folder = TestHost.NewFolder();
            Database db = TestHost.Open().Database;
            // A first good import gives the drawing content, so the snapshot taken after it can
            // show whether a failed import erased or added anything.
            TestHost.Run("IfcInfraImport", Data("import_4x1.ifc", folder));
            var before = db.AllObjects.Where(o => !o.IsErased).Select(o => o.Handle.Value).ToList();
            // Null when the drawing has no summary info; the later comparison then expects null
            // again.
            var customBefore = db.SummaryInfoData?.CustomProperties.Count;

            string bad = Path.Combine(folder, "bad.ifc");
            // Plain text that is no STEP file at all, so reading fails.
            File.WriteAllText(bad, "this is no STEP file\n");
            string noProject = Path.Combine(folder, "noproject.ifc");
            // A well-formed STEP file whose data holds only a cartesian point, so it reads but has
            // no IfcProject.
            File.WriteAllText(noProject, "ISO-10303-21;\nHEADER;\nFILE_DESCRIPTION((''),'2;1');\nFILE_NAME('','',(''),(''),'','','');\n" +
                "FILE_SCHEMA(('IFC4'));\nENDSEC;\nDATA;\n#1=IFCCARTESIANPOINT((0.,0.,0.));\nENDSEC;\nEND-ISO-10303-21;\n");

            string output = TestHost.Run("IfcInfraImport", bad);
            Assert.Contains("IFC File Read Error", output);
            output = TestHost.Run("IfcInfraImport", noProject);
            Assert.Contains("No identified IfcProject", output);

            // Same non-erased handles in the same order: nothing was added or erased by either
            // failed import.
            Assert.Equal(before, db.AllObjects.Where(o => !o.IsErased).Select(o => o.Handle.Value).ToList());
            Assert.Equal(customBefore, db.SummaryInfoData?.CustomProperties.Count);
            // A failed import still writes its log beside the file.
            Assert.True(File.Exists(Path.Combine(folder, "bad_log.json")));
            Assert.True(File.Exists(Path.Combine(folder, "noproject_log.json")));
        }

        // An IFC4x1 IfcAlignmentCurve (IfcAlignment2DHorizontal/Vertical) is upgraded to layout segments and imported.
        [Fact]
        public void Ifc4x1AlignmentCurve_IsUpgradedAndImported()
        {
            string folder = TestHost.NewFolder();
            Database db = TestHost.Open().Database;

            TestHost.Run("IfcInfraImport", Data("import_4x1.ifc", folder));

            Alignment alignment = Assert.Single(Live<Alignment>(db));
            Assert.Equal("Main Road", alignment.Name);
            Assert.Equal(190, alignment.Length, 6);
            AlignmentLine line = Assert.Single(alignment.Entities.OfType<AlignmentLine>());
            AssertPoint(0, 0, line.StartPoint);
            AssertPoint(100, 0, line.EndPoint);
            AlignmentSpiral spiral = Assert.Single(alignment.Entities.OfType<AlignmentSpiral>());
            Assert.Equal(40, spiral.Length, 6);
            Assert.Equal(200, spiral.RadiusOut, 6);
            AlignmentArc arc = Assert.Single(alignment.Entities.OfType<AlignmentArc>());
            Assert.Equal(200, arc.Radius, 6);
            Assert.Equal(50, arc.Length, 6);
            Assert.False(arc.Clockwise);
            AssertPoint(139.960018514, 1.332381255, arc.StartPoint, 1e-5);
            // Looser tolerance for the arc's computed end point.
            AssertPoint(188.572896676, 12.458671741, arc.EndPoint, 1e-5);

            // Line 0-60 at +2 %, parabola 60-120 to 0 %, level at 11.8: PVIs at 0, 90 (60 m curve) and 190.
            Profile profile = Assert.Single(Live<Profile>(db));
            var pvis = profile.PVIs.ToList();
            // The PVI at 90 is where the +2 % grade from 10 reaches the level 11.8: 10 + 0.02 × 90
            // = 11.8.
            Assert.Equal(new[] { 0.0, 90, 190 }, pvis.Select(p => Math.Round(p.Station, 6)));
            Assert.Equal(new[] { 10.0, 11.8, 11.8 }, pvis.Select(p => Math.Round(p.Elevation, 6)));
            // At 60 the grade gives 10 + 0.02 × 60 = 11.2; at 150 the profile is on the level part
            // at 11.8.
            Assert.Equal(11.2, profile.ElevationAt(60), 6);
            Assert.Equal(11.8, profile.ElevationAt(150), 6);

            // The same alignment starting at distance 1000 (its vertical segments at 1000, 1060 and 1120) keeps that start station.
            string shifted = Path.Combine(folder, "start1000.ifc");
            // Shifts the horizontal start distance and the three vertical segments' start
            // distances (0, 60, 120) each by 1000.
            File.WriteAllText(shifted, File.ReadAllText(Path.Combine(folder, "import_4x1.ifc")).Replace("IFCALIGNMENT2DHORIZONTAL(0.,", "IFCALIGNMENT2DHORIZONTAL(1000.,")
                .Replace("$,0.,60.,10.", "$,1000.,60.,10.").Replace("$,60.,60.,11.2", "$,1060.,60.,11.2").Replace("$,120.,70.", "$,1120.,70."));
            // A new drawing, so Assert.Single below sees only the shifted import's alignment and
            // profile.
            db = TestHost.Open().Database;
            TestHost.Run("IfcInfraImport", shifted);
            Assert.Equal(1000, Assert.Single(Live<Alignment>(db)).StartingStation, 6);
            // Every PVI moves by the same 1000: 0, 90, 190 become 1000, 1090, 1190.
            Assert.Equal(new[] { 1000.0, 1090, 1190 }, Assert.Single(Live<Profile>(db)).PVIs.Select(p => Math.Round(p.Station, 6)));
        }

        // import_cant.ifc: IfcInfraExport's file of a rail alignment (line, clothoid, arc 140-190, clothoid, line) with cant
        // 0.1 on the arc, transitions 100-140 and 190-230, and a station equation at 250 (ahead 1000); its HELMERTCURVE cant
        // transitions were made LINEARTRANSITION, the only transition the importer reads.
        [Fact]
        public void CantAndStationEquations_AreImportedOntoTheAlignment()
        {
            string folder = TestHost.NewFolder();
            Database db = TestHost.Open().Database;

            TestHost.Run("IfcInfraImport", Data("import_cant.ifc", folder));

            Alignment alignment = Assert.Single(Live<Alignment>(db));
            // The import's alignment carries a single station equation, at raw station 250 with
            // station ahead 1000.
            Assert.Equal(290, alignment.Length, 6);
            StationEquation equation = Assert.Single(alignment.StationEquations);
            Assert.Equal(250, equation.RawStationBack, 6);
            Assert.Equal(1000, equation.StationAhead, 6);

            CANTCurve cant = Assert.Single(alignment.CANTCurves);
            Assert.Equal(140, cant.StartStation, 6);
            Assert.Equal(190, cant.EndStation, 6);
            Assert.Equal(Autodesk.Civil.CantPivotMethodType.CenterLine, cant.CantPivotMethod);
            var critical = cant.CANTCriticalStations.OrderBy(c => c.Station).ToList();
            // Critical stations are sorted by station since their order in the collection is not
            // assumed.
            Assert.Equal(new[] { 100.0, 140, 190, 230 }, critical.Select(c => Math.Round(c.Station, 6)));
            Assert.Equal(new[] { 0.0, 0.1, 0.1, 0 }, critical.Select(c => Math.Round(c.AppliedCANT, 6)));
            // Station 120 is halfway through the linear transition from 0 at 100 to 0.1 at 140, so
            // 0.05.
            Assert.Equal(0.05, alignment.RailAlignmentInfo.GetCantInfoAtStation(120).AppliedCANT, 6);
        }

        // IFC4 file with a map conversion: georeference, property sets, a type as block, extruded and mapped items, a layer;
        // IFC4x3 file: face-based surface, corridor, COGO point and feature line.
        [Fact]
        public void Ifc4AndIfc4x3Products_AreImportedThroughTheirRepresentations()
        {
            string folder = TestHost.NewFolder();
            Database db = TestHost.Open().Database;

            TestHost.Run("IfcInfraImport", Data("import_ifc4.ifc", folder));

            // Map conversion: eastings 1000, northings 2000, height 10.
            Assert.Equal("0YvctVUKr0kugbFTf53O9L", db.SummaryInfoData.CustomProperties["IfcProject_GlobalId"]);
            TinSurface ground = Assert.Single(Live<TinSurface>(db));
            Assert.Equal("Terrain", ground.Layer);
            Assert.Contains(Live<LayerTableRecord>(db), l => l.Name == "Terrain");
            // Coordinates in the drawing are already shifted by the map conversion's offsets.
            Assert.Contains(ground.Vertices, v => v.Location.DistanceTo(new Point3d(1020, 2020, 22)) < Tol);
            Assert.Equal(2, ground.GetTriangles(true).Count);
            // The OwnerId filter keeps only solids in model space, leaving out any solid owned by
            // a block definition such as the type's.
            Solid3d block = Assert.Single(Live<Solid3d>(db), s => s.OwnerId == db.ModelSpaceId);
            Extents3d box = block.GeometricExtents;
            // The solid's extents span 2 × 4 × 3 from (1004, 2003, 10).
            Assert.True(box.MinPoint.DistanceTo(new Point3d(1004, 2003, 10)) < Tol && box.MaxPoint.DistanceTo(new Point3d(1006, 2007, 13)) < Tol);
            BlockTableRecord type = Assert.Single(Live<BlockTableRecord>(db), b => b.Name == "BollardType");
            BlockReference bollard = Assert.Single(Live<BlockReference>(db));
            // The type becomes the block BollardType and the product using it a reference to that
            // block.
            Assert.Equal(type.ObjectId, bollard.BlockTableRecord);
            Assert.True(bollard.Position.DistanceTo(new Point3d(1015, 2005, 10)) < Tol);
            // The property set is found through its owner, the model-space solid, and the
            // definition name Pset_Test.
            var pset = Live<Autodesk.Aec.PropertyData.DatabaseServices.PropertySet>(db)
                .Single(p => p.OwnerId == block.ObjectId && p.PropertySetDefinitionName == "Pset_Test");
            Assert.Equal("Concrete", pset.GetAt(pset.PropertyNameToId("Material")));
            // Convert.ToInt32 accepts whichever integer type the stored value has.
            Assert.Equal(3, Convert.ToInt32(pset.GetAt(pset.PropertyNameToId("Count"))));

            // A second drawing for the IFC4x3 file, so its asserts count only its own objects.
            Database db2 = TestHost.Open().Database;
            TestHost.Run("IfcInfraImport", Data("import_4x3.ifc", folder));
            TinSurface rock = Assert.Single(Live<TinSurface>(db2));
            Assert.Equal("Rock", rock.Name);
            Assert.Equal(4, rock.Vertices.Count);
            Assert.Contains(rock.Vertices, v => v.Location.DistanceTo(new Point3d(30, 30, -3)) < Tol);
            Assert.Equal(2, rock.GetTriangles(true).Count);
            Assert.Equal("Corridor A", Assert.Single(Live<Corridor>(db2)).Name);
            CogoPoint peg = Assert.Single(Live<CogoPoint>(db2));
            Assert.Equal("SP1", peg.PointName);
            Assert.True(peg.Location.DistanceTo(new Point3d(5, 6, 7)) < Tol);
            FeatureLine edge = Assert.Single(Live<FeatureLine>(db2));
            Assert.Equal("Edge", edge.Name);
            // Only elevation points are read; three come back and the middle one is checked.
            Point3dCollection edgePoints = edge.GetPoints(Autodesk.Civil.FeatureLinePointType.ElevationPoint);
            Assert.Equal(3, edgePoints.Count);
            Assert.True(edgePoints[1].DistanceTo(new Point3d(15, -5, 2)) < Tol);
            // The file also yields exactly one polyface mesh in the drawing.
            Assert.Single(Live<PolyFaceMesh>(db2));
        }

        // import_spirals.ifc: a BLOSSCURVE (straight to R 200, 40 m), a SINECURVE (R 200 to straight, 40 m) and a HELMERTCURVE
        // (straight to R 300 clockwise, 60 m), then a zero-length arc; each segment starts where the one before ends on its curve.
        [Fact]
        public void TransitionCurves_BecomeSpiralsOfTheirTypes_EndingWhereTheNextSegmentStarts()
        {
            string folder = TestHost.NewFolder();
            Database db = TestHost.Open().Database;

            TestHost.Run("IfcInfraImport", Data("import_spirals.ifc", folder));

            Alignment alignment = Assert.Single(Live<Alignment>(db));
            var spirals = alignment.Entities.OfType<AlignmentSpiral>().ToList();
            // The transition types map as Bloss to Bloss, sine curve to Sinusoidal and Helmert
            // curve to Biquadratic.
            Assert.Equal(new[] { Autodesk.Civil.SpiralType.Bloss, Autodesk.Civil.SpiralType.Sinusoidal, Autodesk.Civil.SpiralType.Biquadratic },
                spirals.Select(s => s.SpiralDefinition).ToArray());
            AssertPoint(0, 0, spirals[0].StartPoint);
            // Checking each spiral's end point traces the chain, since each next segment starts
            // there.
            AssertPoint(39.9635093725, 1.19911916665, spirals[0].EndPoint);
            AssertPoint(79.3563095036, 8.03161969592, spirals[1].EndPoint);
            AssertPoint(138.455121529, 18.2272788210, spirals[2].EndPoint);
        }

        // import_arcprofile.ifc: two extrusions (depth 1) of a half disc of radius 1 whose outline is a composite curve, one
        // starting with its arc (a trimmed circle), the other with its straight edge; each solid holds the half disc.
        [Fact]
        public void CompositeProfilesWithArcs_AreExtrudedWithTheirArcs()
        {
            string folder = TestHost.NewFolder();
            Database db = TestHost.Open().Database;

            TestHost.Run("IfcInfraImport", Data("import_arcprofile.ifc", folder));

            var solids = Live<Solid3d>(db).Where(s => s.OwnerId == db.ModelSpaceId).ToList();
            Assert.Equal(2, solids.Count);
            // A half disc of radius 1 has area π / 2, so depth 1 gives volume ≈ 1.5708; checked to
            // 2 decimals for each solid.
            Assert.All(solids, s => Assert.Equal(Math.PI / 2, s.Volume, 2));
        }

        // IFC4x1 verticals: a convex parabola ending the profile falls to 0 %; segments wholly before station 0 are dropped
        // and the profile starts on the first kept one. A surface profile imported again is kept, not made twice.
        [Fact]
        public void LegacyAndSurfaceProfiles_StartEndAndReimportAsTheFileGives()
        {
            string folder = TestHost.NewFolder();
            string legacy = File.ReadAllText(Data("import_4x1.ifc", folder));

            string lastParabola = Path.Combine(folder, "lastparabola.ifc");
            // Drops the third vertical segment #63, so the parabola from 60 to 120 ends the
            // profile.
            File.WriteAllText(lastParabola, legacy.Replace("IFCALIGNMENT2DVERTICAL((#61,#62,#63))", "IFCALIGNMENT2DVERTICAL((#61,#62))"));
            Database db = TestHost.Open().Database;
            TestHost.Run("IfcInfraImport", lastParabola);
            var pvis = Assert.Single(Live<Profile>(db)).PVIs.ToList();
            // The last PVI is at the parabola's end, 120, with elevation 11.8, the same as the PVI
            // at 90.
            Assert.Equal(new[] { 0.0, 90, 120 }, pvis.Select(p => Math.Round(p.Station, 6)));
            Assert.Equal(new[] { 10.0, 11.8, 11.8 }, pvis.Select(p => Math.Round(p.Elevation, 6)));

            string before = Path.Combine(folder, "before.ifc");
            // Moves the vertical segments' starts by -80: to -80, -20 and 40.
            File.WriteAllText(before, legacy.Replace("$,0.,60.,10.", "$,-80.,60.,10.").Replace("$,60.,60.,11.2", "$,-20.,60.,11.2").Replace("$,120.,70.", "$,40.,70."));
            db = TestHost.Open().Database;
            TestHost.Run("IfcInfraImport", before);
            pvis = Assert.Single(Live<Profile>(db)).PVIs.ToList();
            // What is left is the level segment from 40 to 40 + 70 = 110 at 11.8.
            Assert.Equal(new[] { 40.0, 110 }, pvis.Select(p => Math.Round(p.Station, 6)));
            Assert.Equal(new[] { 11.8, 11.8 }, pvis.Select(p => Math.Round(p.Elevation, 6)));

            string sampled = Path.Combine(folder, "sampled.ifc");
            // Inserts, just after DATA;, an IfcRelAssignsToProduct named 'Source' assigning #168
            // to #32; the asserts then expect the profile to take the TIN surface as its data
            // source.
            File.WriteAllText(sampled, File.ReadAllText(Data("import_road.ifc", folder)).Replace("DATA;",
                "DATA;\n#900=IFCRELASSIGNSTOPRODUCT('2ZqTw9oXz3Ku8mC0sV4fJd',$,'Source',$,(#168),$,#32);"));
            db = TestHost.Open().Database;
            TestHost.Run("IfcInfraImport", sampled);
            // The second import into the same drawing must not add a second profile.
            TestHost.Run("IfcInfraImport", sampled);
            Profile surfaceProfile = Assert.Single(Live<Profile>(db));
            Assert.Equal("Main Road FG", surfaceProfile.Name);
            // The profile's data source is the surface object the same import built.
            Assert.Equal(Assert.Single(Live<TinSurface>(db)).ObjectId, surfaceProfile.DataSourceId);
        }

        // A world coordinate system of the model context set 100 m east is applied with the map conversion.
        [Fact]
        public void WorldCoordinateSystem_IsAppliedWithTheMapConversion()
        {
            string folder = TestHost.NewFolder();
            string ifc = Path.Combine(folder, "wcs.ifc");
            // The model context's world coordinate system reference #12 is replaced by a new
            // placement #90 located at (100, 0, 0).
            File.WriteAllText(ifc, File.ReadAllText(Data("import_ifc4.ifc", folder)).Replace("3,1.E-05,#12,$);",
                "3,1.E-05,#90,$);\n#90=IFCAXIS2PLACEMENT3D(#91,$,$);\n#91=IFCCARTESIANPOINT((100.,0.,0.));"));
            Database db = TestHost.Open().Database;

            TestHost.Run("IfcInfraImport", ifc);

            // Both positions are those of the plain IFC4 test plus 100 in x: 1015 + 100 = 1115 and
            // 1020 + 100 = 1120.
            Assert.True(Assert.Single(Live<BlockReference>(db)).Position.DistanceTo(new Point3d(1115, 2005, 10)) < Tol);
            Assert.Contains(Assert.Single(Live<TinSurface>(db)).Vertices, v => v.Location.DistanceTo(new Point3d(1120, 2020, 22)) < Tol);
        }

        // import_spirals.ifc with a placement on its first segment only: an identity placement agrees with the segments that
        // have none, one moved 1000 m east does not, and the alignment is then left without entities.
        [Fact]
        public void SegmentWithoutPlacement_AgreesOnlyWithAnIdentityPlacement()
        {
            string folder = TestHost.NewFolder();
            string text = File.ReadAllText(Data("import_spirals.ifc", folder));
            string identity = Path.Combine(folder, "identity.ifc");
            // Sets #31 as the placement of the segment entity whose text ends with #50, leaving
            // the other segments without one.
            File.WriteAllText(identity, text.Replace("$,$,$,$,$,$,#50);", "$,$,$,$,#31,$,#50);"));
            Database db = TestHost.Open().Database;

            TestHost.Run("IfcInfraImport", identity);

            var spirals = Assert.Single(Live<Alignment>(db)).Entities.OfType<AlignmentSpiral>().ToList();
            Assert.Equal(3, spirals.Count);
            AssertPoint(0, 0, spirals[0].StartPoint);
            AssertPoint(138.455121529, 18.2272788210, spirals[2].EndPoint);

            string moved = Path.Combine(folder, "moved.ifc");
            // Inserts placement #33, located at (1000, 0, 0), ahead of entity #60 and gives it to
            // that same segment.
            File.WriteAllText(moved, text.Replace("$,$,$,$,$,$,#50);", "$,$,$,$,#33,$,#50);")
                .Replace("#60=", "#33=IFCLOCALPLACEMENT($,#35);\n#34=IFCCARTESIANPOINT((1000.,0.,0.));\n#35=IFCAXIS2PLACEMENT3D(#34,$,$);\n#60="));
            db = TestHost.Open().Database;
            TestHost.Run("IfcInfraImport", moved);
            // The alignment itself is still built, but holds no entities.
            Assert.Empty(Assert.Single(Live<Alignment>(db)).Entities);
        }

        // import_leading.ifc, in millimetres: a clothoid from R 500 to straight (40 m) ahead of a line (100 m), a clothoid to
        // R 200 (40 m) and an arc; the leading clothoid is scaled to metres and ends where the line starts.
        [Fact]
        public void LeadingSpiral_EndsAtTheFirstLine_ScaledToTheDrawing()
        {
            string folder = TestHost.NewFolder();
            Database db = TestHost.Open().Database;

            TestHost.Run("IfcInfraImport", Data("import_leading.ifc", folder));

            var entities = Assert.Single(Live<Alignment>(db)).Entities.ToList();
            // Order of the alignment's entities: leading spiral, line, spiral, arc.
            Assert.Equal(new[] { typeof(AlignmentSpiral), typeof(AlignmentLine), typeof(AlignmentSpiral), typeof(AlignmentArc) }, entities.Select(e => e.GetType()));
            AlignmentSpiral leading = (AlignmentSpiral)entities[0];
            // 40 in drawing units, though the file gives the length in millimetres.
            Assert.Equal(40, leading.Length, 6);
            AssertPoint(0, 0, leading.StartPoint, 1e-4);
            AssertPoint(39.982935067, 1.066471632, leading.EndPoint, 1e-4);
            // The line starts exactly where the leading spiral ends, within 1e-4.
            AssertPoint(39.982935067, 1.066471632, ((AlignmentLine)entities[1]).StartPoint, 1e-4);
        }
    }
}
