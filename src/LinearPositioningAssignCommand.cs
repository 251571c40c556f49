/*
 * Adds the IfcInfraAssignLinearPositioning command, which records a chosen alignment or profile as
 * a linear positioning reference on a set of selected entities. It takes the pickfirst selection
 * or prompts for one, then prompts for the alignment or profile and makes sure that object carries
 * an IFC GlobalId, writing one when needed. Each selected entity whose stored reference list lacks
 * that GlobalId has it appended and its linear placement extended property rewritten. All changes
 * share one transaction, which is committed after every entity is processed and aborted on any
 * exception.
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
    public class LinearPositioningAssignCommand : BaseLinearPositioning, ICommand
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
                AssignLinearPositioning();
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

        [CommandMethod("IfcInfraAssignLinearPositioning", CommandFlags.Session)]
        public void AssignLinearPositioning()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            using (doc.LockDocument())
            {
                using (Transaction transaction = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
                {
                    SelectionSet selectionSet = null;
                    // Entities already selected before the command started are used first; the
                    // selection prompt appears only when there are none.
                    PromptSelectionResult promptSelectionResult = doc.Editor.SelectImplied();
                    if (promptSelectionResult.Status == PromptStatus.OK && promptSelectionResult.Value != null && promptSelectionResult.Value.Count != 0)
                        selectionSet = promptSelectionResult.Value;
                    else
                    {
                        PromptSelectionOptions selOpps = new PromptSelectionOptions();
                        selOpps.SingleOnly = false;
                        selOpps.MessageForAdding = "Please select entities for linear placement assignment\n";
                        PromptSelectionResult selectionResult = doc.Editor.GetSelection(selOpps);
                        if (selectionResult.Status == PromptStatus.OK && selectionResult.Value != null && selectionResult.Value.Count != 0)
                            selectionSet = selectionResult.Value;
                        else
                        {
                            doc.Editor.WriteMessage("No Selection Identified, linear placement assignment aborted\n");
                            // Nothing has been changed yet, so aborting only closes the
                            // transaction.
                            transaction.Abort();
                            return;
                        }
                    }

                    CivilDocument civilDocument = CivilApplication.ActiveDocument;

                    PromptEntityResult promptEntityResult = SelectAlignmentOrProfile(doc.Editor, "Select Alignment or Profile to assign for linear position and placement\n");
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

                        // This IfcSite lives in its own new DatabaseIfc and serves only as the IFC
                        // object passed to UpdateObject and SetExtendedProperties.
                        var ifcDirectrixA = new IfcSite(new DatabaseIfc(), "Simple Object For setting positioning");
                        string directrixAGuid = directrixAProps.GlobalId;
                        // An alignment or profile without a GlobalId gets one written by
                        // UpdateObject. The properties are then read again, because
                        // directrixAProps still holds the old empty value. If the id is still
                        // empty, the command aborts and raises an error event.
                        if (string.IsNullOrEmpty(directrixAGuid))
                        {
                            directrixAProps.UpdateObject(ifcDirectrixA, entity, factory, true, false);
                            directrixAGuid = factory.ExtractObjectProperties(entity, null, logExport, true).GlobalId;
                            if(string.IsNullOrEmpty(directrixAGuid))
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
                            DBObject selectedEntity = transaction.GetObject(objectId, OpenMode.ForWrite);
                            var selectedEntityProps = factory.ExtractObjectProperties(selectedEntity, null, logExport, true);

                            // Copying the stored list into a set turns the Add below into a
                            // duplicate test. It returns false when the entity already references
                            // this GlobalId, so running the command again on the same entity
                            // leaves it untouched and uncounted.
                            HashSet<string> globalIds = new HashSet<string>();
                            foreach (var globalId in selectedEntityProps.LinearPositioningElementGlobalIds)
                                globalIds.Add(globalId);
                            if (globalIds.Add(directrixAGuid))
                            {
                                selectedEntityProps.LinearPositioningElementGlobalIds.Add(directrixAGuid);
                                // The placement property is rebuilt from the full updated list, so
                                // earlier references stay alongside the new one.
                                ExtendedPropertiesIfcProductLinearPlacement linearPlacement = new ExtendedPropertiesIfcProductLinearPlacement(factory.CivilDatabase,
                                factory.mDictionaryPropertySetDefinitions, transaction, selectedEntityProps.LinearPositioningElementGlobalIds);
                                factory.SetExtendedProperties(selectedEntity, ifcDirectrixA, new List<ExtendedPropertiesIFC>() { linearPlacement });
                                count++;
                            }

                        }
                        // A count of zero, where every entity already had the reference, produces
                        // no message.
                        if (count == 1)
                            doc.Editor.WriteMessage("Linear positioning added to single entity\n");
                        else if (count > 1)
                            doc.Editor.WriteMessage("Linear positioning added to " + count.ToString() + " entities\n");

                        transaction.Commit();

                    }
                    catch (System.Exception e)
                    {
                        // Any failure discards every change from this run, including a GlobalId
                        // just written to the alignment or profile.
                        transaction.Abort();
                        Civil3DEvent.AddErrorEvent("Assign Linear Positioning", e.Message);
                    }
                }
            }
        }
    }
}
