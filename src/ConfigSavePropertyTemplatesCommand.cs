/*
 * Adds the IfcInfraSavePropertyTemplates command. It uses PropertyTemplateFactory to build an IFC
 * project of property set templates from the active drawing, wraps the templates in a property
 * mapping saved as JSON, and writes the property list gathered during conversion to a CSV file
 * beside it. Both files are written only when the user confirms the save dialog; the transaction
 * is committed either way.
 */
using System;
using System.Collections.Generic;
using System.Windows.Input;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Civil3D_IFC.Common;
using Civil3D_IFC.Exporter;
using Autodesk.AutoCAD.ApplicationServices.Core;
using System.Linq;
using System.Windows.Interop;
using GeometryGym.Ifc;
using System.Windows.Forms;
using System.IO;

namespace Civil3D_IFC
{
    public class ConfigSavePropertyTemplatesCommand : BaseCommand, ICommand
    {
        public bool CanExecute(object parameter)
        {
            return (true);
        }

        public event EventHandler CanExecuteChanged;
        /// <summary>
        /// The ICommand route runs the same routine as the typed command.
        /// </summary>
        public void Execute(object parameter)
        {
            CreateExportConfig();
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

        [CommandMethod("IfcInfraSavePropertyTemplates")]
        public void CreateExportConfig()
        {
            Document doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            ConfigDirectory();

            // One document lock and one transaction cover both reading the drawing and the
            // template conversion.
            using (doc.LockDocument())
            {
                using (Transaction transaction = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
                {
                    PropertyTemplateFactory templateResolver = new PropertyTemplateFactory();
                    List<string> exportedProps = new List<string>();
                    // The conversion fills exportedProps through ref; those strings later become
                    // the CSV, one per line.
                    IfcProject ifcProject = templateResolver.ConvertToIfcTemplates(Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument, CivilApplication.ActiveDocument, transaction, ref exportedProps);
                    InfraIfcExportPropertyMapping propertyMapping = new InfraIfcExportPropertyMapping();
                    // Only IfcPropertySetTemplate definitions reached through the project's
                    // Declares relationships are kept; other declared definitions are ignored.
                    foreach (var templ in ifcProject.Declares.SelectMany(x => x.RelatedDefinitions).OfType<IfcPropertySetTemplate>().ToList())
                    {
                        propertyMapping.PropertySetTemplates.Add(new PropertySetTemplate(templ));
                    }

                    SaveFileDialog saveFileDialog = new SaveFileDialog();
                    saveFileDialog.InitialDirectory = ConfigDirectory();
                    saveFileDialog.FileName = propertyMapping.FileName();
                    saveFileDialog.Filter = "Config File (*.json)|*.json";

                    string configFilePath = "";
                    if (saveFileDialog.ShowDialog() == DialogResult.OK)
                    {
                        configFilePath = saveFileDialog.FileName;
                        propertyMapping.WriteToFile(configFilePath);
                        doc.Editor.WriteMessage("Property Mapping exported to " + configFilePath + "\n");

                        string folderPath = Path.GetDirectoryName(configFilePath);
                        string jsonFilename = Path.GetFileNameWithoutExtension(configFilePath);
                        // The CSV takes the JSON file's folder and base name, so Mapping.json
                        // gives Mapping.csv, overwriting any file of that name.
                        string csvPath = Path.Combine(folderPath, jsonFilename + ".csv");
                        File.WriteAllLines(csvPath, exportedProps);
                        doc.Editor.WriteMessage("Property Management exported to " + csvPath + "\n");
                    }
                    // Committed even when the dialog was cancelled and nothing was saved.
                    transaction.Commit();
                }
            }
        }
    }
}
