using System;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Civil3D_IFC.Civil3D;
using Civil3D_IFC.Common;
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace Civil3D_IFC
{
    /// <summary>
    /// Prompts for a point and stores it as the project base point through BaseFactory.
    /// </summary>
    public class ConfigSetProjectBasePointCommand : BaseCommand, ICommand
    {
        public bool CanExecute(object parameter)
        {
            return (true);
        }

        public event EventHandler CanExecuteChanged;
        public void Execute(object parameter)
        {
            Autodesk.AutoCAD.ApplicationServices.Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // Execute locks the document itself because the command method below does not take a
            // lock.
            using (doc.LockDocument())
            {
                SetProjectBasePoint();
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

        [CommandMethod("IfcInfraSetProjectBasePoint")]
        public void SetProjectBasePoint()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            CivilDocument civilDocument = CivilApplication.ActiveDocument;

            PromptPointOptions ptOpts = new PromptPointOptions("Nominate 3d point for project base point");
            PromptPointResult ptResult = doc.Editor.GetPoint(ptOpts);

            // Only Cancel returns early; other non-OK statuses fall through and use ptResult.Value
            // as the location.
            if (ptResult.Status == PromptStatus.Cancel)
                return;

            Point3d ptLocation = ptResult.Value;

            using (Transaction transaction = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                // On failure the transaction is aborted so a half-created base point is never
                // committed, and the message goes to the event log instead of the editor.
                try
                {
                    BaseFactory.CreateProjectBasePoint(civilDocument, transaction, ptLocation, null);
                    transaction.Commit();
                }
                catch (System.Exception ex)
                {
                    transaction.Abort();
                    Civil3DEvent.AddErrorEvent("Create Project Base Point", ex.Message);
                }
            }
        }
    }
}
