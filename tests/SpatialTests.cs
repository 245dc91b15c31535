/*
 * Tests the spatial layer over the Ingeo data kept beside apps/Sample, found through INGEO_ROOT,
 * and a fresh sample copy per test. Open wraps a data session for the user manager in a
 * SpatialSession. Tests dispose both and never commit, so the shared spatial data stays unchanged
 * between tests. The cases cover local coordinate math, contour bounds with an arc edge,
 * conversion between the two id forms, SetLink copying values and resolving conflicts, wrapper
 * stability after inserts, and the error text of the adjacency search. Spatial objects and styles
 * are addressed by appending a number to the Space id.
 */
using System;
using System.IO;
using ObnoDex.Spatial;
using Sydaza.ObnoDex.Runtime;
using Xunit;

namespace ObnoDex.Tests
{
    // 011 over the Ingeo stand-in and the sample's database apps/Ingeo/localhost/sample.xml, read only here (nothing
    // commits spatial changes; IngeoComponent keeps one connection per database for the whole run).
    public class SpatialTests
    {
        private const string Space = "{1E3FF842-E24C-476C-9CDD-11F4EF256559}";

        private static SpatialSession Open()
        {
            SampleApp.Copy();
            // The Ingeo folder sits next to apps/Sample, so it is found from the source tree
            // rather than from the copy.
            Environment.SetEnvironmentVariable("INGEO_ROOT", Path.Combine(Path.GetDirectoryName(SampleApp.FindSource()), "Ingeo"));
            return new SpatialSession(new DataApplication(SampleApp.Id).CreateSession("manager"));
        }

        private static DataObject NewPlot(DataSession session, string number)
        {
            DataObject plot = session["Sample/LandPlot"].AddNew();
            if (number != null)
                plot.SetString("CadastralNumber", number);
            return plot;
        }

        [Fact]
        public void LocalCoordSysTurnsAndShiftsAxes()
        {
            // From (1, 1) toward (1, 3) the x axis points straight up, giving the same angle of
            // pi/2 as byAngle; local (2, 1) is then (1, 1) + 2·(0, 1) + 1·(−1, 0) = (0, 3).
            var byPoints = new LocalCoordSys(new Point2D(1, 1), new Point2D(1, 3));
            var byAngle = new LocalCoordSys(new Point2D(1, 1), Math.PI / 2);
            foreach (var lcs in new[] { byPoints, byAngle })
            {
                Point2D global = lcs.ToGlobal(2, 1);
                Assert.Equal(0, global.X, 9);
                Assert.Equal(3, global.Y, 9);
                Assert.Equal(2, lcs.GetXProjection(global), 9);
                Assert.Equal(1, lcs.GetYProjection(global), 9);
                Assert.Equal(1, lcs.ToLocal(global).Y, 9);
                Assert.Equal(Math.PI / 2, lcs.Angle, 9);
            }
            // Close points (under 0.01 apart) still give the direction; equal points are refused.
            Assert.Equal(1, new LocalCoordSys(new Point2D(0, 0), new Point2D(0.001, 0.001)).ToGlobal(Math.Sqrt(2), 0).Y, 9);
            // Equal points give no direction and throw.
            Assert.Throws<Exception>(() => new LocalCoordSys(new Point2D(5, 5), new Point2D(5, 5)));
        }

        [Fact]
        public void ContourVerticesCarryConvexityAndBounds()
        {
            using (SpatialSession spatial = Open())
            using (DataSession session = spatial.DataSession)
            {
                SpatialContour contour = spatial.CreateContour();
                Rect2D bounds;
                // An empty contour reports no bounds instead of a zero rectangle.
                Assert.False(contour.TryGetBounds(out bounds));
                // Half circle to the right of the way from (0, 0) to (10, 0): convexity 1 on the edge's end vertex.
                SpatialContourPart part = contour.Parts.Insert(-1);
                // The arc from (0, 0) to (10, 0) has radius 5 around (5, 0) and bulges to y = −5,
                // which gives Y1 = −5 and X2 = 10. Its length 5π ≈ 15.71 matches the perimeter to
                // one decimal.
                part.AddVertexes(new Vertex2D(0, 0), new Vertex2D(10, 0, 1));
                Assert.Equal(1, part[1].EdgeConvexity);
                Assert.True(contour.TryGetBounds(out bounds));
                Assert.Equal(-5, bounds.Y1, 6);
                Assert.Equal(10, bounds.X2, 6);
                Assert.Equal(5 * Math.PI, contour.Perimeter, 1);
            }
        }

        [Fact]
        public void IdsConvertBetweenGlobalAndLocalForms()
        {
            using (SpatialSession spatial = Open())
            using (DataSession session = spatial.DataSession)
            {
                // Both the global and the local form convert to the local form, and a lowercase
                // local id is accepted by GetGlobalId.
                Assert.Equal("00010000001A", spatial.GetLocalId(Space + "26"));
                Assert.Equal("00010000001A", spatial.GetLocalId("00010000001A"));
                Assert.Equal(Space + "26", spatial.GetGlobalId("00010000001a"));
                Assert.Equal(Space + "26", spatial.GetGlobalId(Space + "26"));
                // Each failure is checked by a fragment of its message: an unknown space, an
                // incomplete global form, and an unknown local prefix.
                Assert.Contains("не зарегистрировано", Assert.Throws<Exception>(() => spatial.GetLocalId("{00000000-0000-0000-0000-000000000000}1")).Message);
                Assert.Contains("не является полной формой", Assert.Throws<Exception>(() => spatial.GetLocalId("1E3FF842")).Message);
                Assert.Contains("не зарегистрирован", Assert.Throws<Exception>(() => spatial.GetGlobalId("00020000001A")).Message);
            }
        }

        [Fact]
        public void SetLinkCopiesTheValueToTheEmptySide()
        {
            using (SpatialSession spatial = Open())
            using (DataSession session = spatial.DataSession)
            {
                // The association names the layer by its local id, the object gives the global one.
                DataObject plot1 = NewPlot(session, null);
                // The plot has no number, so the layer's value is copied into CadastralNumber;
                // RaiseError does not fire when only one side has a value.
                spatial.SetLink(spatial[Space + "16"], plot1, SetLinkConflictResolution.RaiseError);
                Assert.Equal("77:01:0001:1", plot1.GetString("CadastralNumber"));

                SpatialObject parcel3 = spatial[Space + "18"];
                // When both sides are empty, the call fails whatever resolution is asked for.
                Assert.Contains("не заданы значения", Assert.Throws<Exception>(() => spatial.SetLink(parcel3, NewPlot(session, null), SetLinkConflictResolution.UseSemData)).Message);
                spatial.SetLink(parcel3, NewPlot(session, "77:01:0001:3"), SetLinkConflictResolution.UseSemData);
                Assert.Equal("77:01:0001:3", parcel3.SemData.GetValue("Участки", "KN"));
                // Linking also writes the data object's class name into the layer's OWNER_CLASS
                // field.
                Assert.Equal("Sample/LandPlot", parcel3.SemData.GetValue("Участки", "OWNER_CLASS"));
            }
        }

        [Fact]
        public void SetLinkResolvesConflictsAsAsked()
        {
            using (SpatialSession spatial = Open())
            using (DataSession session = spatial.DataSession)
            {
                SpatialObject parcel2 = spatial[Space + "17"];
                // With different values on both sides, RaiseError throws; UseDataProperty then
                // overwrites the layer's KN with X.
                Assert.Contains("заданы оба значения", Assert.Throws<Exception>(() => spatial.SetLink(parcel2, NewPlot(session, "X"), SetLinkConflictResolution.RaiseError)).Message);
                spatial.SetLink(parcel2, NewPlot(session, "X"), SetLinkConflictResolution.UseDataProperty);
                Assert.Equal("X", parcel2.SemData.GetValue("Участки", "KN"));
                DataObject plot = NewPlot(session, "Y");
                spatial.SetLink(parcel2, plot, SetLinkConflictResolution.UseSemData);
                // UseSemData goes the other way and replaces the plot's Y with the layer's X.
                Assert.Equal("X", plot.GetString("CadastralNumber"));
                // A building's layer is in no association.
                Assert.Contains("не определено отношение", Assert.Throws<Exception>(() => spatial.SetLink(spatial[Space + "20"], plot, SetLinkConflictResolution.UseSemData)).Message);
            }
        }

        [Fact]
        public void InsertingBeforeShapesAndPartsKeepsTheLaterOnesOnTheirOwn()
        {
            using (SpatialSession spatial = Open())
            using (DataSession session = spatial.DataSession)
            {
                // Parcel 1: its area (style 5, one part of 4 vertices) and its label (style 6).
                SpatialObject parcel1 = spatial[Space + "16"];
                SpatialShape area = parcel1.Shapes[0], label = parcel1.Shapes[1];
                SpatialContourPart outline = area.Contour.Parts[0];
                // Wrappers taken before the insert still point at the same shapes, so the area
                // keeps style 5 and the label keeps style 6.
                parcel1.Shapes.Insert(0, Space + "6");
                Assert.Equal(Space + "5", area.StyleId);
                Assert.Equal(Space + "6", label.StyleId);
                area.Contour.Parts.Insert(0);
                // After a part is inserted before it, the earlier outline still reports its own
                // four vertices.
                Assert.Equal(4, outline.VertexCount);
            }
        }

        [Fact]
        public void AdjacentsSearchReportsAnUnknownLayerWithTheSourceLayer()
        {
            using (SpatialSession spatial = Open())
            using (DataSession session = spatial.DataSession)
            {
                // The group holds a layer id that is not in the data, so the search fails.
                var layers = new SpatialLayerGroup(new SpatialLayerGroupItem(SpatialLayerGroupItemType.Layer, Space + "999"));
                var e = Assert.Throws<Exception>(() => spatial.FindAdjacents(spatial[Space + "16"], layers, 0.5));
                // The error names the layer of the source object, not the unknown layer.
                Assert.StartsWith("Ошибка поиска смежных объектов для объекта слоя \"Участки\"", e.Message);
            }
        }
    }
}
