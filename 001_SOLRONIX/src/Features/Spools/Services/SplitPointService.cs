/*
 * Inserts and removes split-point fittings between connected pipe elements through interactive
 * picking. Place asks for two elements and finds a directly connected pair of End connectors.
 * Inside one transaction group it then disconnects them, places the split-point family at the
 * joint, turns it to follow the pipe, sizes it and connects it to both former partners. Remove
 * asks for an existing split point, keeps the two End connectors it is joined to, deletes it and
 * connects those two directly. Both methods log user cancellation and other exceptions instead of
 * passing them on, and they invalidate the working view visibility cache after a change.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLRONIX.Features.Spools.Services
{
internal static class SplitPointService
{
	/// <summary>
	/// Lets the user pick one of the given split points and replaces it with a direct connection
	/// between its two neighbours; nothing is returned, and every failure is logged.
	/// </summary>
	public static void Remove(UIApplication uiapp, List<Element> availableSplitPoints)
	{
		UIDocument uidoc = uiapp.ActiveUIDocument;
		Infrastructure.Logging.Logger.Write($"Split point removal started. AvailableSplitPoints={availableSplitPoints?.Count ?? 0}.", Infrastructure.Logging.LogLevel.Info, nameof(Remove));

		try
		{
			Selection selection = uidoc.Selection;
			// A null list becomes an empty one, so the filter is always built from a real list.
			List<ElementId> allowedIds = availableSplitPoints?.ConvertAll(e => e.Id) ?? new List<ElementId>();
			var filter = new Revit.SpoolSelectionFilter(allowedIds);

			Reference pickRef = selection.PickObject(
				ObjectType.Element,
				filter,
				Infrastructure.Localization.LocalizationService.GetString("Selection_PickSplitPoint"));

			Element selectedElement = uidoc.Document.GetElement(pickRef.ElementId);
			if (selectedElement == null) return;

			// When the caller already has a transaction open, the edits join it and committing is
			// left to the caller; otherwise this method opens and commits its own.
			bool ownsTransaction = !SOLRONIX.Revit.Parameters.ParameterHelper.IsTransactionActive(uidoc.Document);
			// A using block accepts a null resource, and a started transaction that is disposed
			// without Commit is rolled back, so the early returns below leave the model unchanged.
			using (var transaction = ownsTransaction ? new Transaction(uidoc.Document, "SOLRONIX - Remove Split Point") : null)
			{
				if (ownsTransaction)
				{
					transaction.Start();
				}
				ConnectorManager connMgr = Revit.SpoolConnectorAccess.GetConnectorManager(selectedElement);
				if (connMgr == null)
				{
					Infrastructure.Logging.Logger.Write("Split point not removed: connectors are not available.", Infrastructure.Logging.LogLevel.Warning, nameof(Remove));
					return;
				}

				// For every connected piping connector of the split point, this collects the
				// connectors on the other side that link back to it and are of End type, i.e. the
				// ends of the neighbouring elements.
				var connectedRefs = new List<Connector>();
				foreach (Connector conn in SOLRONIX.Revit.Elements.ElementConnectorAccess.FilterPipingConnectors(connMgr.Connectors))
				{
					if (conn.IsConnected)
					{
						foreach (Connector refConn in SOLRONIX.Revit.Elements.ElementConnectorAccess.FilterPipingConnectors(conn.AllRefs))
						{
							if (refConn.IsConnectedTo(conn) && refConn.ConnectorType == ConnectorType.End)
							{
								connectedRefs.Add(refConn);
							}
						}
					}
				}

				// A split point joined on both sides yields exactly two; an open side or extra
				// references stops the removal before anything is deleted.
				if (connectedRefs.Count != 2)
				{
					Infrastructure.Logging.Logger.Write($"Split point not removed: expectedConnectors=2, found={connectedRefs.Count}.", Infrastructure.Logging.LogLevel.Warning, nameof(Remove));
					return;
				}

				// The two neighbour connectors were gathered before the delete and belong to the
				// other elements, so they can still be joined afterwards.
				uidoc.Document.Delete(pickRef.ElementId);

				if (connectedRefs.Count == 2)
				{
					Connector c1 = connectedRefs[0];
					Connector c2 = connectedRefs[1];
					if (c1 != null && c2 != null)
					{
						c1.ConnectTo(c2);
					}
				}

				if (ownsTransaction && transaction.Commit() != TransactionStatus.Committed)
				{
					Infrastructure.Logging.Logger.Write("Split point was not removed because the transaction did not commit.", Infrastructure.Logging.LogLevel.Error, nameof(Remove));
					return;
				}
			}

			// Reached only on success; the early returns above skip the cache invalidation.
			SOLRONIX.Revit.WorkingViews.Caching.WorkingViewVisibilityCache.Invalidate(uidoc.Document);
			Infrastructure.Logging.Logger.Write("Split point removed and pipe connection restored.", Infrastructure.Logging.LogLevel.Info, nameof(Remove));
		}
		catch (Autodesk.Revit.Exceptions.OperationCanceledException)
		{
			Infrastructure.Logging.Logger.Write("Split point removal canceled by user.", Infrastructure.Logging.LogLevel.Info, nameof(Remove));
		}
		catch (Exception ex)
		{
			Infrastructure.Logging.Logger.WriteException("Remove split point", ex, Infrastructure.Logging.LogLevel.Error, nameof(Remove));
		}
	}

	/// <summary>
	/// Returns the id of the new split-point instance, or null on cancellation, invalid picks,
	/// missing family or any failure during the edit.
	/// </summary>
	public static ElementId Place(UIApplication uiapp, Document doc, List<Element> allowedElements)
	{
		Infrastructure.Logging.Logger.Write($"Split point placement started. SelectableElements={allowedElements?.Count ?? 0}.", Infrastructure.Logging.LogLevel.Info, nameof(Place));
		try
		{
			Selection selection = uiapp.ActiveUIDocument.Selection;
			List<ElementId> allowedIds = allowedElements?.ConvertAll(e => e.Id) ?? new List<ElementId>();
			var filter = new Revit.SpoolSelectionFilter(allowedIds);

			Reference pickRef1 = selection.PickObject(
				ObjectType.Element,
				filter,
				Infrastructure.Localization.LocalizationService.GetString("Selection_PickFirstPipeElement"));
			Reference pickRef2 = selection.PickObject(
				ObjectType.Element,
				filter,
				Infrastructure.Localization.LocalizationService.GetString("Selection_PickSecondPipeElement"));

			Element elem1 = doc.GetElement(pickRef1);
			Element elem2 = doc.GetElement(pickRef2);

			// Picking the same element twice would give no connector pair between distinct
			// elements, so this is reported to the user separately.
			if (elem1.Id == elem2.Id)
			{
				Infrastructure.Logging.Logger.Write("Split point not placed: the same element was selected twice.", Infrastructure.Logging.LogLevel.Warning, nameof(Place));
				UI.Dialogs.ModelCheckDialog.Show(
					Export.Pcf.PcfBuilder.ParsingErrorType.Error,
					Infrastructure.Localization.LocalizationService.GetString("SplitPoint_SameElements"),
					Infrastructure.Localization.LocalizationService.GetString("SplitPoint_SelectDifferentElements"),
					false,
					null,
					"https://support.example/kontakt/");
				return null;
			}

			ConnectorManager cm1 = Revit.SpoolConnectorAccess.GetConnectorManager(elem1);
			ConnectorManager cm2 = Revit.SpoolConnectorAccess.GetConnectorManager(elem2);
			if (cm1 == null || cm2 == null) return null;

			// The nested search stops both loops at the first pair of End connectors that are
			// connected to each other; later pairs are ignored.
			Connector connector1 = null, connector2 = null;
			foreach (Connector c1 in SOLRONIX.Revit.Elements.ElementConnectorAccess.FilterPipingConnectors(cm1.Connectors))
			{
				foreach (Connector c2 in SOLRONIX.Revit.Elements.ElementConnectorAccess.FilterPipingConnectors(cm2.Connectors))
				{
					if (c1.IsConnectedTo(c2) && c1.ConnectorType == ConnectorType.End && c2.ConnectorType == ConnectorType.End)
					{
						connector1 = c1;
						connector2 = c2;
						if (connector1 != null && connector2 != null)
						{
							break;
						}
					}
				}
				if (connector1 != null && connector2 != null)
				{
					break;
				}
			}

			if (connector1 == null)
			{
				Infrastructure.Logging.Logger.Write("Split point not placed: selected elements are not directly connected.", Infrastructure.Logging.LogLevel.Warning, nameof(Place));
				UI.Dialogs.ModelCheckDialog.Show(
					Export.Pcf.PcfBuilder.ParsingErrorType.Error,
					Infrastructure.Localization.LocalizationService.GetString("SplitPoint_NotConnected"),
					Infrastructure.Localization.LocalizationService.GetString("SplitPoint_SelectConnectedElements"),
					false,
					null,
					"https://support.example/kontakt/");
				return null;
			}

			if (connector1 == null || connector2 == null) return null;

			ElementId resultId = null;
			// The group merges the placement, rotation and reconnection transactions into one undo
			// step, and a rollback also undoes the inner transactions that were already committed.
			using (var transGroup = new TransactionGroup(doc, "SOLRONIX - Add Split Point"))
			{
				transGroup.Start(); Infrastructure.Logging.Logger.Write("TransactionGroup started.", Infrastructure.Logging.LogLevel.Debug, nameof(Place));

				var symbol = Revit.SplitPointFamilyLoader.GetOrLoadSymbol(doc);
				if (symbol == null)
				{
					Infrastructure.Logging.Logger.Write("Error: FamilySymbol could not be loaded.", Infrastructure.Logging.LogLevel.Error, nameof(Place));
					transGroup.RollBack(); return null;
				}

				FamilyInstance splitPoint = null;
				try
				{
#pragma warning disable SOLRONIX0006 // Constructor mutations belong in one Revit-owning task layer.
					using (var tx = new Transaction(doc, "Split Pipe Connection"))
#pragma warning restore SOLRONIX0006
					{
						tx.Start(); Infrastructure.Logging.Logger.Write("Transaction 1 started.", Infrastructure.Logging.LogLevel.Debug, nameof(Place));

						// A symbol must be active before an instance can be created from it;
						// Regenerate applies the activation first.
						if (!symbol.IsActive) { symbol.Activate(); doc.Regenerate(); }
						// The pipes are disconnected first, so the new instance can take the place
						// of the connection.
						connector1.DisconnectFrom(connector2);

						// connector1's origin is the former joint, so the split point is placed
						// exactly where the two pipes met.
						XYZ origin = connector1.Origin;
						splitPoint = doc.Create.NewFamilyInstance(origin, symbol, StructuralType.NonStructural);

						// A failed commit throws, so the catch below rolls back the whole group
						// instead of leaving a half-built split.
						CommitOrThrow(tx);
						Infrastructure.Logging.Logger.Write("Transaction 1 committed.", Infrastructure.Logging.LogLevel.Debug, nameof(Place));
					}

					if (splitPoint != null)
					{
						// Rotation runs in its own transaction after the instance exists, because
						// its connectors are needed to find its current direction.
						AdjustSplitPointRotation(connector1, splitPoint);
						var spConnectors = SOLRONIX.Revit.Elements.ElementConnectorAccess.FilterPipingConnectors(splitPoint.MEPModel.ConnectorManager.Connectors)
							.Cast<Connector>().ToArray();
						// Exactly two piping connectors are required for the through-pass mapping
						// below; anything else aborts and rolls back the group.
						if (spConnectors.Length != 2)
						{
							throw new Exception(Infrastructure.Localization.LocalizationService.GetString("SplitPoint_InvalidConnectors"));
						}

						XYZ dirSp0 = spConnectors[0].CoordinateSystem.BasisZ.Normalize();
						XYZ dirSp1 = spConnectors[1].CoordinateSystem.BasisZ.Normalize();
						Connector spConn1, spConn2;
						// The split-point connector whose Z direction is opposite to connector1's
						// faces elem1 and is joined to connector1; the other one goes to
						// connector2.
						if (dirSp0.IsAlmostEqualTo(-connector1.CoordinateSystem.BasisZ))
						{
							spConn1 = spConnectors[0];
							spConn2 = spConnectors[1];
						}
						else
						{
							spConn1 = spConnectors[1];
							spConn2 = spConnectors[0];
						}

						using (var tx = new Transaction(doc, "Reconnect Pipes"))
						{
							tx.Start(); Infrastructure.Logging.Logger.Write("Transaction 2 started.", Infrastructure.Logging.LogLevel.Debug, nameof(Place));

							// The connector diameter (twice the radius): a connector radius of 0.05
							// gives 0.1, and the first writable Double parameter whose value lies
							// within 0.0001 of it is taken as the size parameter.
							double diameter = spConn1.Radius * 2;
							Parameter sizeParam = null;
							Parameter diamParam = splitPoint.get_Parameter(BuiltInParameter.RBS_PIPE_DIAMETER_PARAM);
							foreach (Parameter p in splitPoint.Parameters)
							{
								if (p.StorageType == StorageType.Double)
								{
									double val = p.AsDouble();
									if (Math.Abs(val - diameter) < 0.0001 && !p.IsReadOnly)
									{
										sizeParam = p;
										break;
									}
								}
							}
							// The matched parameter is set to connector1's diameter; with a radius
							// of 0.08 it becomes 0.16. If no parameter matched, the size is left
							// as it is.
							if (sizeParam != null) sizeParam.Set(connector1.Radius * 2);


							spConn1.ConnectTo(connector1);
							spConn2.ConnectTo(connector2);

							CommitOrThrow(tx);
							Infrastructure.Logging.Logger.Write("Transaction 2 committed.", Infrastructure.Logging.LogLevel.Debug, nameof(Place));
						}
					}

					// The id is taken only after Assimilate succeeds, so a thrown exception leaves
					// resultId null.
					transGroup.Assimilate(); resultId = splitPoint?.Id;
					Infrastructure.Logging.Logger.Write("TransactionGroup assimilated.", Infrastructure.Logging.LogLevel.Debug, nameof(Place));
				}
				catch (Exception ex)
				{
					Infrastructure.Logging.Logger.Write(ex, Infrastructure.Logging.LogLevel.Error, nameof(Place));
					transGroup.RollBack();
					Infrastructure.Logging.Logger.Write("TransactionGroup rolled back.", Infrastructure.Logging.LogLevel.Warning, nameof(Place));
				}
			}

			// Runs whether or not placement succeeded; the log level below tells which.
			SOLRONIX.Revit.WorkingViews.Caching.WorkingViewVisibilityCache.Invalidate(doc);
			Infrastructure.Logging.Logger.Write(
				resultId != null ? "Split point placed and connectors reconnected." : "Split point could not be placed.",
				resultId != null ? Infrastructure.Logging.LogLevel.Info : Infrastructure.Logging.LogLevel.Warning,
				nameof(Place));
			return resultId;
		}
		catch (Autodesk.Revit.Exceptions.OperationCanceledException)
		{
			Infrastructure.Logging.Logger.Write("Split point placement canceled by user.", Infrastructure.Logging.LogLevel.Info, nameof(Place));
			return null;
		}
		catch (Exception ex)
		{
			Infrastructure.Logging.Logger.WriteException("Place split point", ex, Infrastructure.Logging.LogLevel.Error, nameof(Place));
			return null;
		}
	}

	/// <summary>
	/// Turns the split point about its placed origin so its through axis lines up with the pipe
	/// connector's Z direction. It returns without change on null input, a missing coordinate
	/// system or MEP model, a count other than two piping connectors, or connectors that do not
	/// point opposite each other.
	/// </summary>
	private static void AdjustSplitPointRotation(Connector originalConnector, FamilyInstance splitPoint)
	{
		if (splitPoint == null || originalConnector == null)
		{
			return;
		}

		var dirTransform = originalConnector.CoordinateSystem;
		if (dirTransform == null)
		{
			return;
		}
		XYZ dirBasis = dirTransform.BasisZ.Normalize();
		XYZ origin1 = originalConnector.Origin;

		var mepModel = splitPoint.MEPModel;
		if (mepModel == null)
		{
			return;
		}
		var connectors = SOLRONIX.Revit.Elements.ElementConnectorAccess.FilterPipingConnectors(mepModel.ConnectorManager.Connectors);
		if (connectors.Size != 2)
		{
			return;
		}

		var connArray = connectors.Cast<Connector>().ToArray();
		var dirSp0 = connArray[0].CoordinateSystem.BasisZ.Normalize();
		var dirSp1 = connArray[1].CoordinateSystem.BasisZ.Normalize();

		XYZ currentBasisZ;
		// Only a straight-through fitting, whose connectors point in opposite directions, has a
		// single axis to align; any other layout is left unrotated.
		if (dirSp0.IsAlmostEqualTo(-dirSp1))
		{
			currentBasisZ = dirSp0;
		}
		else
		{
			return;
		}

		// Rotating from one unit vector to another: current (1,0,0) and target (0,1,0) give the
		// axis (0,0,1) and an angle of acos(0) = π/2.
		XYZ rotationAxis = currentBasisZ.CrossProduct(dirBasis).Normalize();
		double rotationAngle = Math.Acos(currentBasisZ.DotProduct(dirBasis));

		// Parallel or opposite directions give a zero cross product, so no rotation is applied;
		// the NaN check covers a dot product that rounding pushes just past ±1.
		if (!rotationAxis.IsZeroLength() && !double.IsNaN(rotationAngle))
		{
			using (var tx = new Transaction(splitPoint.Document, "Drehe SplitPoint"))
			{
				tx.Start();
				var axis = Line.CreateUnbound(origin1, rotationAxis);
				splitPoint.Location.Rotate(axis, rotationAngle);
				CommitOrThrow(tx);
			}
		}
	}

	/// <summary>
	/// Turns any status other than Committed into an exception, so a failed commit reaches the
	/// caller's rollback path and is not ignored.
	/// </summary>
	private static void CommitOrThrow(Transaction transaction)
	{
		var status = transaction.Commit();
		if (status != TransactionStatus.Committed)
		{
			throw new InvalidOperationException($"Transaction '{transaction.GetName()}' did not commit ({status}).");
		}
	}
}
}
