// Alignment panel jobs on a stand-in plan view: elements with boxes at set positions are aligned,
// distributed, untangled and arranged; an unsupported view turns the buttons off.
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using telretia.Modules.Alignment;
using Xunit;

namespace Modules.ChatDialog.Tests
{
    public class AlignmentTests
    {
        /// <summary>
        /// The alignment code reads and moves this stored box at z = 0, so each test sets its
        /// positions through it.
        /// </summary>
        private static Element Box(Document document, double minX, double minY, double maxX, double maxY) =>
            document.AddElement(new Element { StoredBoundingBox = new BoundingBoxXYZ { Min = new XYZ(minX, minY, 0), Max = new XYZ(maxX, maxY, 0) } });

        private static (double MinX, double MinY, double MaxX, double MaxY) Bounds(Element element) =>
            (element.StoredBoundingBox.Min.X, element.StoredBoundingBox.Min.Y, element.StoredBoundingBox.Max.X, element.StoredBoundingBox.Max.Y);

        /// <summary>
        /// Apply runs inside a transaction that is started first and committed afterwards, one per
        /// action.
        /// </summary>
        private static void Run(Document document, View view, IEnumerable<Element> elements, AlignmentAction action)
        {
            using (var transaction = new Transaction(document, action.ToString()))
            {
                transaction.Start();
                AlignmentService.Apply(document, view, elements.Select(e => e.Id).ToList(), action);
                transaction.Commit();
            }
        }

        /// <summary>
        /// The three boxes span X 0 to 11. Left moves each MinX to 0, and Right brings each MaxX to
        /// 11, giving MinX 10, 9, 10. Center puts each centre at 5.5, the middle of that span, so
        /// widths 1, 2, 1 give MinX 5, 4.5, 5. MinY must stay at 0, 2, 5.
        /// </summary>
        [Theory]
        [InlineData(AlignmentAction.Left, 0, 0, 0)]
        [InlineData(AlignmentAction.Center, 5, 4.5, 5)]
        [InlineData(AlignmentAction.Right, 10, 9, 10)]
        public void AlignHorizontallyMovesEveryMinXToTheTarget(AlignmentAction action, double a, double b, double c)
        {
            var document = new Document();
            var view = document.AddElement(new ViewPlan());
            var elements = new[] { Box(document, 0, 0, 1, 1), Box(document, 3, 2, 5, 3), Box(document, 10, 5, 11, 7) };
            Run(document, view, elements, action);
            Assert.Equal(new[] { a, b, c }, elements.Select(e => Bounds(e).MinX));
            Assert.Equal(new[] { 0d, 2, 5 }, elements.Select(e => Bounds(e).MinY));
        }

        /// <summary>
        /// The boxes span Y 0 to 7 with heights 1, 1, 2. Top brings each MaxY to 7 (MinY 6, 6, 5),
        /// Middle centres them at 3.5 (MinY 3, 3, 2.5), and Bottom drops each MinY to 0.
        /// </summary>
        [Theory]
        [InlineData(AlignmentAction.Top, 6, 6, 5)]
        [InlineData(AlignmentAction.Middle, 3, 3, 2.5)]
        [InlineData(AlignmentAction.Bottom, 0, 0, 0)]
        public void AlignVerticallyMovesEveryMinYToTheTarget(AlignmentAction action, double a, double b, double c)
        {
            var document = new Document();
            var view = document.AddElement(new ViewPlan());
            var elements = new[] { Box(document, 0, 0, 1, 1), Box(document, 3, 2, 5, 3), Box(document, 10, 5, 11, 7) };
            Run(document, view, elements, action);
            Assert.Equal(new[] { a, b, c }, elements.Select(e => Bounds(e).MinY));
        }

        /// <summary>
        /// Horizontally the outer boxes stay at 0 and 10. The span of 11 less the widths 1 + 2 + 1
        /// leaves 7, which makes two gaps of 3.5, so the middle box starts at 1 + 3.5 = 4.5.
        /// Vertically, a span of 7 less heights totalling 4 leaves two gaps of 1.5, which puts the
        /// middle box at 1 + 1.5 = 2.5.
        /// </summary>
        [Fact]
        public void DistributeKeepsTheOuterElementsAndEqualisesTheGaps()
        {
            var document = new Document();
            var view = document.AddElement(new ViewPlan());
            var elements = new[] { Box(document, 0, 0, 1, 1), Box(document, 3, 2, 5, 3), Box(document, 10, 5, 11, 7) };
            Run(document, view, elements, AlignmentAction.DistributeHorizontally);
            Assert.Equal(new[] { 0d, 4.5, 10 }, elements.Select(e => Bounds(e).MinX));
            Run(document, view, elements, AlignmentAction.DistributeVertically);
            Assert.Equal(new[] { 0d, 2.5, 5 }, elements.Select(e => Bounds(e).MinY));
        }

        /// <summary>
        /// In the row, the first box stays at 0 to 2. The second is pushed to start at 2 and end at
        /// 4, which in turn pushes the third from 2.5 to 4. In the column, the higher box (3 to 5)
        /// stays, and the lower one (2 to 4) moves down until its top meets 3, so its MinY becomes
        /// 1.
        /// </summary>
        [Fact]
        public void UntanglePushesOverlappingElementsApartAlongOneAxis()
        {
            var document = new Document();
            var view = document.AddElement(new ViewPlan());
            var row = new[] { Box(document, 0, 0, 2, 1), Box(document, 1, 0, 3, 1), Box(document, 2.5, 0, 4, 1) };
            Run(document, view, row, AlignmentAction.UntangleHorizontally);
            Assert.Equal(new[] { 0d, 2, 4 }, row.Select(e => Bounds(e).MinX));

            var column = new[] { Box(document, 0, 3, 1, 5), Box(document, 0, 2, 1, 4) };
            Run(document, view, column, AlignmentAction.UntangleVertically);
            Assert.Equal(new[] { 3d, 1 }, column.Select(e => Bounds(e).MinY));
        }

        /// <summary>
        /// The tags start out of order: first, on the low element, sits above second, on the high
        /// one. Arrange stacks them from the top of their joint extent (Y 4) at their leftmost X
        /// (5), highest element first, each keeping its size. Second goes to Y 3 to 4, and first to
        /// Y 2 to 3 and X 5 to 7. First therefore moves by (-2, -1), which its head position,
        /// placed at zero, records. The tagged element high is in the list but stays where it is.
        /// </summary>
        [Fact]
        public void ArrangeStacksTagsInTheOrderOfTheirElements()
        {
            var document = new Document();
            var view = document.AddElement(new ViewPlan());
            var high = Box(document, 20, 10, 21, 11);
            var low = Box(document, 20, 0, 21, 1);
            IndependentTag first, second;
            using (var transaction = new Transaction(document, "Tag"))
            {
                transaction.Start();
                first = IndependentTag.Create(document, ElementId.InvalidElementId, view.Id, new Reference(low), true, TagOrientation.Horizontal, XYZ.Zero);
                second = IndependentTag.Create(document, ElementId.InvalidElementId, view.Id, new Reference(high), true, TagOrientation.Horizontal, XYZ.Zero);
                transaction.Commit();
            }
            first.StoredBoundingBox = new BoundingBoxXYZ { Min = new XYZ(7, 3, 0), Max = new XYZ(9, 4, 0) };
            second.StoredBoundingBox = new BoundingBoxXYZ { Min = new XYZ(5, 0, 0), Max = new XYZ(6, 1, 0) };
            Run(document, view, new Element[] { first, second, high }, AlignmentAction.Arrange);
            Assert.Equal((5d, 3d, 6d, 4d), Bounds(second));
            Assert.Equal((5d, 2d, 7d, 3d), Bounds(first));
            Assert.Equal((20d, 10d, 21d, 11d), Bounds(high));
            Assert.Equal(new XYZ(-2, -1, 0).ToString(), first.TagHeadPosition.ToString());
        }

        /// <summary>
        /// Alignment accepts plan and drafting views but not 3D views or templates. Tag arrangement
        /// refuses drafting views, and the point cloud switcher refuses schedules.
        /// </summary>
        [Fact]
        public void UnsupportedViewsDisableTheButtons()
        {
            Assert.True(AlignmentService.SupportsView(new ViewPlan()));
            Assert.False(AlignmentService.SupportsView(new View3D()));
            Assert.False(AlignmentService.SupportsView(new ViewPlan { IsTemplate = true }));
            Assert.True(AlignmentService.SupportsView(new View { ViewType = ViewType.DraftingView }));
            Assert.False(ArrangeTagsService.SupportsView(new View { ViewType = ViewType.DraftingView }));
            Assert.False(PointCloudSwitcherServiceProxy.CanExecute(new ViewSchedule()));
        }

        /// <summary>
        /// The first Toggle hides both clouds in the view and the second shows them again, with
        /// HasHiddenClouds tracking that state. CanExecute is false for a document that has no
        /// point cloud.
        /// </summary>
        [Fact]
        public void TogglingPointCloudsTwiceRestoresThem()
        {
            var document = new Document();
            var view = document.AddElement(new ViewPlan());
            var clouds = new[] { document.AddElement(new PointCloudInstance()), document.AddElement(new PointCloudInstance()) };
            Assert.True(telretia.Modules.PointCloudSwitcher.PointCloudSwitcherService.CanExecute(document, view));
            Assert.False(telretia.Modules.PointCloudSwitcher.PointCloudSwitcherService.HasHiddenClouds(document, view));

            using (var transaction = new Transaction(document, "hide"))
            {
                transaction.Start();
                telretia.Modules.PointCloudSwitcher.PointCloudSwitcherService.Toggle(document, view);
                transaction.Commit();
            }
            Assert.All(clouds, cloud => Assert.True(cloud.IsHidden(view)));
            Assert.True(telretia.Modules.PointCloudSwitcher.PointCloudSwitcherService.HasHiddenClouds(document, view));

            using (var transaction = new Transaction(document, "show"))
            {
                transaction.Start();
                telretia.Modules.PointCloudSwitcher.PointCloudSwitcherService.Toggle(document, view);
                transaction.Commit();
            }
            Assert.All(clouds, cloud => Assert.False(cloud.IsHidden(view)));
            Assert.False(telretia.Modules.PointCloudSwitcher.PointCloudSwitcherService.CanExecute(new Document(), view));
        }

        private static class PointCloudSwitcherServiceProxy
        {
            internal static bool CanExecute(View view)
            {
                var document = new Document();
                document.AddElement(new PointCloudInstance());
                // The document holds a point cloud and the view is added to it, so the kind of
                // view is the only thing that can make CanExecute false.
                return telretia.Modules.PointCloudSwitcher.PointCloudSwitcherService.CanExecute(document, document.AddElement(view));
            }
        }
    }
}
