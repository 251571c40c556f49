using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GeometryGym.Ifc;
using Xunit;

namespace Civil3D_IFC.Tests
{
    /// <summary>The IFC files the exporter writes: schema layout, and what the reader makes of them.</summary>
    public class IfcFileTests
    {
        static string DataSection(string path) => File.ReadAllText(path).Split(new[] { "DATA;" }, StringSplitOptions.None)[1];

        static Dictionary<string, int> Counts(DatabaseIfc db) =>
            db.GroupBy(e => e.StepClassName).ToDictionary(g => g.Key, g => g.Count());

        // A rail alignment (line, clothoid, arc) with a profile (constant gradients, parabolic arc) and cant,
        // a TIN surface and COGO points, exported as IFC4X3_ADD2 to .ifc and .ifczip, read back and written again.
        [Fact]
        public void ExportedFileRoundTrips()
        {
            // Each export from a fresh copy of the drawing (an export adds the project base point to the drawing).
            string Export(string name)
            {
                string dir = TestHost.NewFolder();
                TestHost.OpenData("ifcvalid_rail.json", dir);
                File.WriteAllText(Path.Combine(dir, "IfcInfraConfiguration.json"), "{\"Export\":{\"IfcVersion\":\"IFC4X3_ADD2\"}}");
                TestHost.Run("IfcInfraExport", Path.Combine(dir, name));
                return Path.Combine(dir, name);
            }
            string ifc = Export("rail.ifc"), zip = Export("rail.ifczip");
            string folder = Path.GetDirectoryName(ifc);

            string text = File.ReadAllText(ifc);
            Assert.Contains("FILE_SCHEMA(('IFC4X3_ADD2'));", text);
            Assert.Contains("IFCLABEL('Valid\\X2\\00E9\\X0\\ test')", text);
            Assert.DoesNotContain("Pset_Address", text);
            // Attribute layouts of IFC4X3_ADD2: Normals before Closed, IfcAnnotation's PredefinedType, IfcCurveMeasureSelect.
            Assert.Matches(@"IFCTRIANGULATEDFACESET\(#\d+,\$,\.F\.,\(\(1,", text);
            Assert.Matches(@"IFCANNOTATION\('[^']+',\$,'P1','TREE','CogoPoint',#\d+,#\d+,\.NOTDEFINED\.\);", text);
            Assert.Matches(@"IFCPOINTBYDISTANCEEXPRESSION\(IFCLENGTHMEASURE\(0\.\),", text);

            var db = new DatabaseIfc(ifc);
            Assert.Equal(ReleaseVersion.IFC4X3_ADD2, db.Release);
            Assert.Equal("Rail \u00e9 'A' \\ 1", db.OfType<IfcAlignmentHorizontal>().Single().Name);
            Assert.Equal(IfcAlignmentTypeEnum.USERDEFINED, db.OfType<IfcAlignment>().Single().PredefinedType);
            Assert.All(db.OfType<IfcPropertySet>(), p => Assert.NotEmpty(p.HasProperties));
            Assert.False(db.OfType<IfcTriangulatedFaceSet>().Single().Closed);

            var horizontal = db.OfType<IfcAlignmentHorizontalSegment>().ToList();
            Assert.Equal(new[] { IfcAlignmentHorizontalSegmentTypeEnum.LINE, IfcAlignmentHorizontalSegmentTypeEnum.CLOTHOID, IfcAlignmentHorizontalSegmentTypeEnum.CIRCULARARC, IfcAlignmentHorizontalSegmentTypeEnum.CIRCULARARC },
                horizontal.Select(s => s.PredefinedType).ToArray());
            var vertical = db.OfType<IfcAlignmentVerticalSegment>().Select(s => s.PredefinedType).ToList();
            Assert.Equal(IfcAlignmentVerticalSegmentTypeEnum.PARABOLICARC, vertical[1]);
            Assert.Equal(4, db.OfType<IfcAlignmentCantSegment>().Count());

            // The plan curve: curve segments of a line, a clothoid and a circle, 100, 40 and 60 long, then the closing one.
            var plan = db.OfType<IfcCompositeCurve>().Single(c => c.StepClassName == "IfcCompositeCurve");
            var segments = plan.Segments.Cast<IfcCurveSegment>().ToList();
            Assert.Equal(new[] { "IfcLine", "IfcClothoid", "IfcCircle", "IfcCircle" }, segments.Select(s => s.ParentCurve.StepClassName).ToArray());
            Assert.Equal(new[] { 100.0, 40.0, 60.0, 0.0 }, segments.Select(s => Math.Round(((IfcLengthMeasure)s.SegmentLength).Measure, 6)).ToArray());
            var gradient = db.OfType<IfcGradientCurve>().Single();
            Assert.Same(plan, gradient.BaseCurve);
            Assert.Equal(4, gradient.Segments.Count);
            Assert.Same(gradient, db.OfType<IfcSegmentedReferenceCurve>().Single().BaseCurve);

            // Written again, the database gives the same entities with the same attributes and references.
            string again = Path.Combine(folder, "again.ifc");
            db.WriteFile(again);
            Assert.Equal(DataSection(ifc), DataSection(again));

            var dbZip = new DatabaseIfc(zip);
            Assert.Equal(Counts(db), Counts(dbZip));
        }
    }
}
