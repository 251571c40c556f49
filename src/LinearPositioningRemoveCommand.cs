/*
 * Adds the IfcInfraRemoveLinearPositioning command, the counterpart of the assign command. It
 * takes the pickfirst selection or prompts for one, then prompts for an alignment or profile and
 * removes that object's IFC GlobalId from the linear positioning references stored on each
 * selected entity. Entities that do not reference it are left alone and not counted. For the
 * others, the remaining references are written back as the linear placement extended property, and
 * all edits share one transaction that is aborted on any exception.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Civil3D_IFC.Civil3D;
using Civil3D_IFC.Common;
using Civil3D_IFC.Common.Log;
using Civil3D_IFC.Exporter;
using Autodesk.AutoCAD.ApplicationServices.Core;
using GeometryGym.Ifc;

namespace Civil3D_IFC
{
    public class LinearPositioningRemoveCommand : BaseLinearPositioning, ICommand
    {
        /// <summary>
        /// The ICommand route runs the command and then writes a trailing newline to the command
        /// line.
        /// </summary>
        public void Execute(object parameter)
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            using (doc.LockDocument())
            {
                RemoveLinearPositioning();
                doc.Editor.WriteMessage("\n");
            }
        }

        // The CommandMethod attribute can be applied to any public  member 
        // function of any public class.
        // The function should take no arguments and return nothing.
        // If the method is an intance member then the enclosing class is 
        // intantiated for each document. If the member is a static member then
        // the enclosing class is NOT intantiated.
        //
        // NOTE: CommandMethod has overloads where you can provide helpid and
        // context menu.

        [CommandMethod("IfcInfraRemoveLinearPositioning", CommandFlags.Session)]
        public void RemoveLinearPositioning()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            using (Transaction transaction = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                using (doc.LockDocument())
                {
                    SelectionSet selectionSet = null;
                    // A pickfirst selection made before the command started takes priority over
                    // prompting.
                    PromptSelectionResult promptSelectionResult = doc.Editor.SelectImplied();
                    if (promptSelectionResult.Status == PromptStatus.OK && promptSelectionResult.Value != null && promptSelectionResult.Value.Count != 0)
                        selectionSet = promptSelectionResult.Value;
                    else
                    {
                        PromptSelectionOptions selOpps = new PromptSelectionOptions();
                        selOpps.SingleOnly = false;
                        selOpps.MessageForAdding = "Please select entities for linear placement assignment removal :\n";
                        PromptSelectionResult selectionResult = doc.Editor.GetSelection(selOpps);
                        if (selectionResult.Status == PromptStatus.OK && selectionResult.Value != null && selectionResult.Value.Count != 0)
                            selectionSet = selectionResult.Value;
                        else
                        {
                            doc.Editor.WriteMessage("\r\nNo Selection Identified, linear placement removal aborted\n");
                            // Nothing has changed at this point, so the abort only closes the
                            // transaction.
                            transaction.Abort();
                            return;
                        }
                    }

                    CivilDocument civilDocument = CivilApplication.ActiveDocument;

                    PromptEntityResult promptEntityResult = SelectAlignmentOrProfile(doc.Editor, "Select Alignment or Profile to remove for linear postion and placement");
                    // Cancelling the pick returns without a commit, so disposing the transaction
                    // discards it.
                    if (promptEntityResult.Status != PromptStatus.OK)
                        return;
                    try
                    {
                        DBObject entity = transaction.GetObject(promptEntityResult.ObjectId, OpenMode.ForWrite);
                        ObjectLogExport logExport = new ObjectLogExport(entity, "");
                        CivilObjectCollections civilCollections = new CivilObjectCollections();
                        // The factory is set up with a new default configuration and log, and is
                        // used here to read and write the entities' IFC property data.
                        ExportFactory factory = new ExportFactory(civilDocument, doc, civilCollections, transaction, "", new IfcInfraConfiguration(), new ExportLog(), true);
                        ObjectProperties directrixAProps = factory.ExtractObjectProperties(entity, null, logExport, true);

                        IfcSite ifcDirectrixA = new IfcSite(new DatabaseIfc(), "Simple Object For setting positioning");
                        string directrixAGuid = directrixAProps.GlobalId;
                        // This is the same GlobalId step as in assignment: when the id is empty it
                        // is written through UpdateObject and re-read, and the command aborts with
                        // an error event if it is still empty.
                        if (string.IsNullOrEmpty(directrixAGuid))
                        {
                            directrixAProps.UpdateObject(ifcDirectrixA, entity, factory, true, false);
                            directrixAGuid = factory.ExtractObjectProperties(entity, null, logExport, true).GlobalId;
                            if (string.IsNullOrEmpty(directrixAGuid))
                            {
                                transaction.Abort();
                                Civil3DEvent.AddErrorEvent("AlignmentOrProfile", "Failed to set IFC GlobalId");
                                return;
                            }
                        }

                        var selectedObjects = selectionSet.GetObjectIds();
                        int count = 0;
                        foreach (var objectId in selectedObjects)
                        {
                            // Each entity is opened for write before it is known whether it holds
                            // the reference.
                            DBObject selectedEntity = transaction.GetObject(objectId, OpenMode.ForWrite);
                            var selectedEntityProps = factory.ExtractObjectProperties(selectedEntity, null, logExport, true);

                            // The set serves only for the Contains test; the removal below acts on
                            // the stored list itself.
                            HashSet<string> globalIds = new HashSet<string>();
                            foreach (var globalId in selectedEntityProps.LinearPositioningElementGlobalIds)
                                globalIds.Add(globalId);
                            if (globalIds.Contains(directrixAGuid))
                            {
                                selectedEntityProps.LinearPositioningElementGlobalIds.Remove(directrixAGuid);
                                // The placement property is rebuilt from whatever references
                                // remain after the removal.
                                ExtendedPropertiesIfcProductLinearPlacement linearPlacement = new ExtendedPropertiesIfcProductLinearPlacement(factory.CivilDatabase,
                                factory.mDictionaryPropertySetDefinitions, transaction, selectedEntityProps.LinearPositioningElementGlobalIds);
                                factory.SetExtendedProperties(selectedEntity, ifcDirectrixA,
                                new List<ExtendedPropertiesIFC>() { linearPlacement });
                                count++;
                            }
                        }
                        // No message is written when none of the selected entities referenced the
                        // chosen object.
                        if (count == 1)
                            doc.Editor.WriteMessage("Linear positioning removed from single entity\n");
                        else if (count > 1)
                            doc.Editor.WriteMessage("Linear positioning removed from " + count.ToString() + " entities\n");

                        transaction.Commit();
                    }
                    catch (System.Exception e)
                    {
                        // Any exception rolls back every edit made in this run and records an
                        // error event.
                        transaction.Abort();
                        Civil3DEvent.AddErrorEvent("Remove Linear Positioning", e.Message);
                    }
                }
            }
        }
    }
}
