/*
 * Drives the MEP connection features against an in-memory Revit document. The connect and
 * disconnect commands run with picks queued on the selection, and the service's rotation is called
 * directly on an elbow. The helpers add pipes, a two-connector elbow and picks that carry a global
 * point, from which each command chooses the connector nearest the pick.
 */
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using telretia.Modules.MepConnections;
using Xunit;

namespace Modules.LrpsMep.Tests
{
    public class MepConnectionsTests
    {
        private static Pipe AddPipe(Document document, XYZ start, XYZ end) => document.AddElement(new Pipe(start, end, 0.2));

        /// <summary>
        /// Connector 0 sits one unit along X facing X, and connector 1 one unit along Y facing Y,
        /// relative to the instance's point; the rotation test relies on this layout.
        /// </summary>
        private static FamilyInstance AddElbow(Document document, XYZ point)
        {
            var symbol = document.AddElement(new FamilySymbol { Name = "Elbow" });
            symbol.AddConnectorDefinition(new XYZ(1, 0, 0), XYZ.BasisX, 0.1);
            symbol.AddConnectorDefinition(new XYZ(0, 1, 0), XYZ.BasisY, 0.1);
            return document.AddElement(new FamilyInstance(symbol, point));
        }

        private static Reference PickAt(Element element, XYZ point) => new Reference(element) { GlobalPoint = point };

        /// <summary>
        /// The ribbon's connect command: the source is the free connector nearest the first pick,
        /// the target the nearest free connector of the second pick (a connected one nearer the
        /// pick is passed over); the source element moves onto it and the two are joined.
        /// Disconnect then undoes the link.
        /// </summary>
        [Fact]
        public void Connect_moves_the_source_onto_the_nearest_unused_connector_and_disconnect_undoes_it()
        {
            using (new Fixture())
            {
                var document = Fixture.NewDocument();
                var uiDocument = new UIDocument(document);
                var application = new UIApplication(document.Application) { ActiveUIDocument = uiDocument };
                Pipe source, target, other;
                using (var transaction = new Transaction(document, "model"))
                {
                    transaction.Start();
                    source = AddPipe(document, new XYZ(0, 0, 0), new XYZ(10, 0, 0));
                    // The target's connector 1 at (12.5, 0, 0) is joined to other's connector 0
                    // two lines down, leaving connector 0 at (12, 5, 0) as its only free one.
                    target = AddPipe(document, new XYZ(12, 5, 0), new XYZ(12.5, 0, 0));
                    other = AddPipe(document, new XYZ(12.5, 0, 0), new XYZ(20, 0, 0));
                    target.ConnectorManager.Lookup(1).ConnectTo(other.ConnectorManager.Lookup(0));
                    transaction.Commit();
                }

                uiDocument.Selection.PendingPicks.Enqueue(PickAt(source, new XYZ(9, 0, 0)));
                // The first pick at (9, 0, 0) lands nearest the source's end at (10, 0, 0). This
                // pick at (12.4, 0.2, 0) lies nearest the joined connector at (12.5, 0, 0), so the
                // command must pass it over and take (12, 5, 0).
                uiDocument.Selection.PendingPicks.Enqueue(PickAt(target, new XYZ(12.4, 0.2, 0)));
                string message = null;
                var result = new ConnectMepCommand().Execute(new ExternalCommandData(application), ref message, new ElementSet());

                Assert.Equal(Result.Succeeded, result);
                var moved = source.ConnectorManager.Lookup(1);
                Assert.True(moved.IsConnectedTo(target.ConnectorManager.Lookup(0)));
                Assert.True(moved.Origin.IsAlmostEqualTo(new XYZ(12, 5, 0)));
                // The source moves by (12, 5, 0) minus (10, 0, 0), that is (2, 5, 0), so its start
                // goes from the origin to (2, 5, 0).
                Assert.True(source.ConnectorManager.Lookup(0).Origin.IsAlmostEqualTo(new XYZ(2, 5, 0)));

                // Picking a connector that has no free partner is cancelled.
                uiDocument.Selection.PendingPicks.Enqueue(PickAt(other, new XYZ(19, 0, 0)));
                uiDocument.Selection.PendingPicks.Enqueue(PickAt(target, new XYZ(12.4, 0, 0)));
                // Other's free end at (20, 0, 0) would serve as a source, but both of the target's
                // connectors are now joined, so no target exists.
                Assert.Equal(Result.Cancelled, new ConnectMepCommand().Execute(new ExternalCommandData(application), ref message, new ElementSet()));
                Assert.False(other.ConnectorManager.Lookup(1).IsConnected);

                var disconnect = new DisconnectMepCommand();
                Assert.True(disconnect.IsCommandAvailable(application, new CategorySet()));
                // The moved source now runs from (2, 5, 0) to (12, 5, 0); the pick at (11, 5, 0)
                // lies nearest its joined end, and only that link is undone.
                uiDocument.Selection.PendingPicks.Enqueue(PickAt(source, new XYZ(11, 5, 0)));
                Assert.Equal(Result.Succeeded, disconnect.Execute(new ExternalCommandData(application), ref message, new ElementSet()));
                Assert.False(moved.IsConnected);
                Assert.True(target.ConnectorManager.Lookup(1).IsConnectedTo(other.ConnectorManager.Lookup(0)));
            }
        }

        /// <summary>
        /// The wheel rotation's model step: a fitting turns about the axis of the connector under
        /// the pointer by steps times the set angle; other elements and unknown connectors are
        /// refused.
        /// </summary>
        [Fact]
        public void Rotate_turns_a_fitting_about_its_connector_by_the_set_angle_per_step()
        {
            using (new Fixture())
            {
                var document = Fixture.NewDocument();
                FamilyInstance elbow;
                Pipe pipe;
                using (var transaction = new Transaction(document, "model"))
                {
                    transaction.Start();
                    elbow = AddElbow(document, XYZ.Zero);
                    pipe = AddPipe(document, new XYZ(5, 0, 0), new XYZ(9, 0, 0));
                    transaction.Commit();
                }

                var step = telretia.Core.Settings.Settings.PipeFittingWheelRotationAngle.Value;
                // The elbow turns about the line through connector 0 along X, by twice the
                // setting's value in degrees; a setting of 15 would give 30 degrees.
                Assert.True(MepConnectionService.Rotate(document, elbow.Id, 0, 2 * step));

                var turned = elbow.MEPModel.ConnectorManager.Lookup(1).Origin;
                var angle = 2 * step * System.Math.PI / 180;
                // Connector 1 starts at (0, 1, 0), so a turn by a about X puts it at (0, cos a,
                // sin a), while connector 0 on the axis stays at (1, 0, 0).
                Assert.True(turned.IsAlmostEqualTo(new XYZ(0, System.Math.Cos(angle), System.Math.Sin(angle))));
                Assert.True(elbow.MEPModel.ConnectorManager.Lookup(0).Origin.IsAlmostEqualTo(new XYZ(1, 0, 0)));

                // Index 7 names no connector of a two-connector elbow, and a pipe is no fitting,
                // so both calls return false.
                Assert.False(MepConnectionService.Rotate(document, elbow.Id, 7, step));
                Assert.False(MepConnectionService.Rotate(document, pipe.Id, 0, step));
                Assert.Empty(MepConnectionService.GetRotationConnectors(pipe));
            }
        }
    }
}
