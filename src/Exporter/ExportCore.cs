/*
 * Exports a Civil 3D drawing to an IFC file. It gathers the drawing's civil and AutoCAD objects
 * inside one AutoCAD transaction and builds an IFC database whose release and model view come from
 * the configuration. It then creates a root spatial element and exports each object category
 * beneath it through an ExportFactory, which carries the transaction, configuration, layer
 * mappings and export log used by every stage. The public Export runs these stages in a fixed
 * order: set up the IFC database, create the root element, export the categories, write the file,
 * commit or abort the transaction, rebuild corridors, save the drawing if configured, and finish
 * the log. Its two early null returns both happen before any file is written. Sites, with their
 * alignments, feature lines and parcels, are exported before the siteless remainder, so items
 * already placed under a site are not exported twice.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Civil3D_IFC.Common;
using Civil3D_IFC.Common.Log;
using Civil3D_IFC.Civil3D;
using Civil3D_IFC.Exporter;
using Civil3D_IFC.Exporter.Civil;
using Civil3D_IFC.Forms;
using GeometryGym.Ifc;
using System;
using System.Collections.Generic;
using System.Linq;
using File = System.IO.File;
using Path = System.IO.Path;
using Window = System.Windows.Window;
using AutoApplication = Autodesk.AutoCAD.ApplicationServices.Application;



namespace Civil3D_IFC.Exporter
{
    /// <summary>
    /// Apart from the two progress fields, all state for an export run is created inside Export and
    /// handed down through the ExportFactory instance.
    /// </summary>
    public class ExportCore
    {
        #region Vars


        /// <summary>
        /// Meter stepped by SetProgressBarCallback, which calls it without a null check, so it must
        /// be assigned before that method runs.
        /// </summary>
        private ProgressMeter mProgressMeter;
        /// <summary>
        /// Number of meter steps already taken; it is only ever increased, so it holds the highest
        /// percentage reached so far.
        /// </summary>
        private int mProgressPercent = 0;


        #endregion


        /// <summary>
        /// Returns the root spatial element on success. It returns null when no IFC database could
        /// be set up or the category export failed; in both cases the transaction is aborted and no
        /// file is written. A null selectedSet exports the whole drawing instead of the user's
        /// selection.
        /// </summary>
        public IfcSpatialStructureElement Export(Autodesk.AutoCAD.ApplicationServices.Document doc, CivilDocument civilDoc, string ifcFilePath, SelectionSet selectedSet, IfcInfraConfiguration config, ExportLog log)
        {
            //if automatically attached properties on
            if (Civil3DUtils.IsAutoPropertiesEnabled())
            {
                // Only a warning event is raised; the export continues with the property sets as
                // they are.
                Civil3DEvent.AddWarningEvent("Civil 3D Settings", "Automatically attached property sets are active, disable using command AECPSDAUTOATTACH");
            }




            IfcSpatialStructureElement facility = null;
            // Every object read or opened for write during the export goes through this
            // transaction. It is committed only for a writable document and is aborted on each
            // early return, so changes made through it are kept or dropped together.
            using (Transaction trans = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {

                CivilObjectCollections civilObjects = null;

                if (selectedSet != null)
                {
                    //Create collections of Civil 3D Objects from user selected objects
                    civilObjects = new CivilObjectCollections(selectedSet, trans, civilDoc, config);
                }
                else
                {
                    // The whole-drawing collections open objects for write; for a read-only
                    // document the transaction is aborted further down, so such changes are
                    // discarded there.
                    civilObjects = new CivilObjectCollections(civilDoc, doc, trans, OpenMode.ForWrite);
                }

                var exportFactory = new ExportFactory(civilDoc, doc, civilObjects, trans, ifcFilePath, config, log, false);





                #region Establish Write IFC File

                // EstablishDatabaseIFC also stores the new database on the factory, so every later
                // factory stage writes into this same model.
                DatabaseIfc db = EstablishDatabaseIFC(config, exportFactory);

                // Null comes back only when the configured release is older than IFC4, and the
                // error has already been logged by then.
                if (db == null)
                {
                    trans.Abort();
                    return null;
                }

                // The same output path is used again by WriteFile once all objects have been
                // created.
                db.FileName = ifcFilePath;


                // The export log is bound to the database and the layer mapping before any entity
                // is logged, so this must follow the database setup.
                exportFactory.mExportLog.set(db, exportFactory.MappingExport);
                Civil3DUtils.ConfigureIFCDatabase(db);

                // Binds the export configuration to the new database before any product is
                // constructed from it.
                config.Export.SetDatabase(db);


                #endregion


                #region  Create RootSpatialElement and Export
                // The configured class name decides the IFC type of the root element; for example,
                // an empty setting falls back to "IfcSite".
                var rootSpatialElementEntityClass = config.Export.FacilityAttributes.IfcExportAs;

                //Check if rootSpatialElementEntityClass is null or empty
                if (string.IsNullOrEmpty(rootSpatialElementEntityClass))
                {
                    //Set rootSpatialElementEntityClass to 'IfcSite'
                    rootSpatialElementEntityClass = "IfcSite";
                }

                //Create placement for rootspatialelement
                var placement = new IfcLocalPlacement(new IfcAxis2Placement3D(new IfcCartesianPoint(db, 0, 0, 0)));
                //Create Element
	            facility = db.Factory.ConstructProduct(rootSpatialElementEntityClass, null, placement, null) as IfcSpatialStructureElement;

                //if ifc element is null fall back to IfcSite and log error
                if (facility == null)
                {
                    // Reached when ConstructProduct gives no product or one that is not a spatial
                    // structure element, so the cast yields null; for example, a wall class would
                    // end up here. The root then becomes an IfcSite and the error event records
                    // the rejected class name.
                    facility = db.Factory.ConstructProduct("IfcSite", null, placement, null) as IfcSpatialStructureElement;

                    Civil3DEvent.AddErrorEvent(facility, "Invalid Root Spatial Structure Element Ifc Class nominated " + rootSpatialElementEntityClass);
                }


                

                

                //new log for rootspatialstructureelement
                ObjectLogExport rootSpatialStructureLogObject = exportFactory.mExportLog.AddCollection(EntityType.Other_Entities).AddEntity(null, rootSpatialElementEntityClass);

                //extract root spatial structure properties
                ObjectProperties rootSpatialStructureProperties = exportFactory.ExtractObjectProperties(null, null, rootSpatialStructureLogObject, false);

                //import additional properties
                rootSpatialStructureProperties.mProperties.ImportPropertiesFromCSV(exportFactory, "RootSpatialElement", db);

                // The root's properties are extracted with no source entity or mapping, extended
                // from the CSV section named RootSpatialElement, and then applied to the root
                // element.
                exportFactory.UpdateIfcObject(facility, null, rootSpatialStructureProperties);

                //Export Attributes
                exportFactory.Configuration.Export.FacilityAttributes.SetFacility(facility, exportFactory.DrawingProperties, exportFactory);


                #endregion




                #region Export objects to Ifc
                                       
                // On failure the log is finished even when log files are turned off in the
                // configuration, and no file is written.
                if (!Export(facility, civilObjects, exportFactory))
                {
                    trans.Abort();
                    // This path finishes the log unconditionally, unlike the success path, which
                    // checks GenerateLogFile.
                    exportFactory.mExportLog.FinishLogging();
                    return null;
                }



                #endregion





                #region Write File
                // These two timestamps bracket only the file write, so its duration appears on its
                // own in the log summary.
                exportFactory.mExportLog.Summary.TimeStamps.StartFileWrite = TimeStamps.TimeStamp();
                exportFactory.GenerateStagePrefix();
                //Write to file
                WriteFile(ifcFilePath, facility.Database, doc);
                exportFactory.mExportLog.Summary.TimeStamps.CompleteFileWrite = TimeStamps.TimeStamp();
                #endregion





                #region Commit Autocad Transaction
                exportFactory.GenerateStagePrefix();
                // A read-only document cannot keep changes made through write-mode opens, so its
                // transaction is aborted; the IFC file has already been written in both cases.
                if (!doc.IsReadOnly)
                {
                    exportFactory.UpdateProgress("Committing Transaction");

                    //Commit Transaction
                    trans.Commit();            
                }   
                else
                {
                    trans.Abort();
                }
                #endregion




                exportFactory.GenerateStagePrefix();
                // Runs after the main transaction has ended and opens its own transaction, so any
                // corridor rebuild works on the committed state; it does nothing for a read-only
                // document.
                FinalizeExport(doc, civilDoc, civilObjects);



                // This timestamp is taken after FinalizeExport, so it includes the time spent on
                // any corridor rebuilds.
                if (!doc.IsReadOnly)
                    exportFactory.mExportLog.Summary.TimeStamps.CompleteTransactionCommit = TimeStamps.TimeStamp();










                exportFactory.GenerateStagePrefix();

                //if autosave option enabled, file exists and readonly is false
                if (exportFactory.Configuration.Export.AutomaticSaveDocument)
                {
                    //if file exists and not read only
	                if (!string.IsNullOrEmpty(doc.Database.Filename) && !doc.IsReadOnly)
                    {
		                // The message and DoEvents let the command line repaint before the save
		                // blocks the UI thread.
		                doc.Editor.WriteMessage("Saving document\n");
                        System.Windows.Forms.Application.DoEvents();
                        //get document name
                        string docName = doc.Name;

                        // Saving requires all of these: autosave enabled, a non-empty file name, a
                        // writable document, and a non-zero DWGTITLED, which marks a drawing that
                        // has been named. A new, unnamed drawing is therefore never saved here.
                        // SaveAs writes back to the document's own name, in the current DWG
                        // version, with its existing security parameters.
                        if (System.Convert.ToInt16(AutoApplication.GetSystemVariable("DWGTITLED")) != 0)
			                doc.Database.SaveAs(docName, true, DwgVersion.Current, doc.Database.SecurityParameters);
                    }
                }






                exportFactory.GenerateStagePrefix();


                // On the success path the log file is finished only when the configuration asks
                // for one.
                if (config.GenerateLogFile)
                {
                    exportFactory.UpdateProgress("Saving Log");
                    exportFactory.mExportLog.FinishLogging();

                }//end if logging


                // Releases the factory's resources once everything that used it, including the
                // log, has finished.
                exportFactory.DisposeFactory();

                doc.Editor.WriteMessage("IFC export completed\n");
                System.Windows.Forms.Application.DoEvents();

            }

            // Returned after the using block has disposed the transaction; the element belongs to
            // the IFC database, not to the AutoCAD transaction.
            return facility;
        }



        #region Establish IFC Database
        /// <summary>
        /// Returns null only for releases older than IFC4. Other releases are mapped to a supported
        /// release and a matching model view. Withdrawn or draft releases are allowed through with
        /// a logged error or warning.
        /// </summary>
        private DatabaseIfc EstablishDatabaseIFC(IfcInfraConfiguration config, ExportFactory factory)
        {
            var ifcModelView = ModelView.NotDefined;
            // This starting value is overwritten by TryParse, which sets its out argument to the
            // enum default when parsing fails; the chain below then picks the value actually used.
            var ifcReleaseVersion = ReleaseVersion.IFC4X3_ADD2;

            //Get release version from config 
            string releaseVersionString = config.Export.IfcVersion.ToUpper();

            //convert string to enum
            if (Enum.TryParse(releaseVersionString, true, out ifcReleaseVersion) == false)
	        {
		        // Parsing ignores case and matches enum names, so "Ifc4x3_Add2" becomes
		        // "IFC4X3_ADD2" and parses directly. Only strings that are not enum names reach
		        // this chain: any string containing IFC4X4 becomes IFC4X4, an exact match for
		        // IFC4X3 becomes IFC4X3, and everything else becomes IFC4X3_ADD2.
		        if (releaseVersionString.Contains("IFC4X4"))
			        ifcReleaseVersion = ReleaseVersion.IFC4X4;
                else if (string.Compare(releaseVersionString, "IFC4X3", true) == 0)
                    ifcReleaseVersion = ReleaseVersion.IFC4X3;
                else
			        ifcReleaseVersion = ReleaseVersion.IFC4X3_ADD2;
	        }
            

            //check release is 4 or greater
            if (ifcReleaseVersion < ReleaseVersion.IFC4)
            {
                //add error msgs
                string errormsg = "Versions of IFC prior to IFC4 are not supported ( " + string.Format("{0} )", ifcReleaseVersion.ToString());
                // The error is raised as an event and also added to the export log's error list
                // before null stops the export.
                Civil3DEvent.AddErrorEvent("Version IFC", errormsg);
                factory.mExportLog.Errors.Add(errormsg);

                return null;
            }
            
            //IFC Tunnel?
            if (ifcReleaseVersion >= ReleaseVersion.IFC4X4)
		        ifcModelView = ModelView.IFC4X3_ALIGNMENT;
	        else if (ifcReleaseVersion < ReleaseVersion.IFC4X3_RC1)
	        {
		        ifcModelView = ModelView.COORDINATIONVIEW_V2;
                ifcReleaseVersion = ReleaseVersion.IFC4A2;
	        }
	        else
	        {
		        ifcModelView = ModelView.NotDefined;
                if (ifcReleaseVersion < ReleaseVersion.IFC4X3_RC4)
			        ifcReleaseVersion = ReleaseVersion.IFC4X3_RC4;
	        }



            // The database is kept on the factory and also returned, and both are the same object;
            // its Release is then set to the adjusted value worked out above.
            var db = factory.mDatabaseIfc = new DatabaseIfc(ifcModelView);
            db.Release = ifcReleaseVersion;



            string warningMsg = "";
            // isWarning separates the draft-release case, which only raises a warning event, from
            // the withdrawn IFC4X3, which is added to the export log's errors but still does not
            // stop the export.
            bool isWarning = false;


            //IFC Tunnel Release?
            if (ifcReleaseVersion >= ReleaseVersion.IFC4X4)
            {
                warningMsg = ifcReleaseVersion.ToString() + " Draft version of IFC for IfcTunnel Project Depoloyment testing. Schema found at https://bsi-infraroom.github.io/IFC-Documentation-Tunnel/4_4_0_0/general/HTML/  Do not use for production. Please revise configuration setting.";
                isWarning = true;
            }

            //Depreciated release
            else if (ifcReleaseVersion == ReleaseVersion.IFC4X3)
            {
                warningMsg = ifcReleaseVersion.ToString() + " Withdrawn Version of IFC. Do not use for production. Please revise configuration setting.";
            }


            //output warning to log
            if (!string.IsNullOrEmpty(warningMsg))
            {
                if (isWarning)
                {
                    Civil3DEvent.AddWarningEvent("Version IFC", warningMsg);
                }
                else
                {
                    Civil3DEvent.AddErrorEvent("Version IFC", warningMsg);
                    factory.mExportLog.Errors.Add(warningMsg);
                }

                // Either message also goes to the command line and into the IFC database's
                // Comments list.
                factory.WriteCommandLineMessage(warningMsg);
                db.Comments.Add(warningMsg);
            }



	        return db;
        }
        #endregion

        #region Write File
        private void WriteFile(string filePath, DatabaseIfc db, Autodesk.AutoCAD.ApplicationServices.Document doc)
        {
            // The command line message is printed in every case, and an empty path then returns
            // without writing anything.
            doc.Editor.WriteMessage("Writing IFC file to " + filePath + "\n");
            System.Windows.Forms.Application.DoEvents();

            if (string.IsNullOrEmpty(filePath))
            {
                return;
            }

            //Write ifc file
            db.WriteFile(filePath);
        }
        #endregion

        /// <summary>
        /// Steps the meter once per percentage point until it reaches percent. With 3 steps taken,
        /// a call with 7 makes four steps and a later call with 5 makes none. DoEvents after each
        /// step keeps the UI responsive.
        /// </summary>
        private void SetProgressBarCallback(int percent)
        {
            while(mProgressPercent < percent)
            {
                mProgressMeter.MeterProgress();
                mProgressPercent++;
                //allow other operations while the progress bar is updated (to able to click cancel for example)
                System.Windows.Forms.Application.DoEvents();
            }
        }















        #region IFC Export
        /**
         * Export Ifc
         */
        private bool Export(IfcSpatialStructureElement facility, CivilObjectCollections civilObjectCollections, ExportFactory exportFactory)
        {
            // Alias for the export configuration, whose switches decide below which categories are
            // exported or only logged as excluded.
            var mappings = exportFactory.Configuration.Export;

                




            #region Construct IFC Project


                try
                {
                    // The project and its representation contexts must exist before any product is
                    // created. An exception here stops the whole export, and its message becomes
                    // the log's abort message.
                    exportFactory.CreateProjectAndContexts(facility, civilObjectCollections);
                }
                catch (System.Exception ex)
                {
                    exportFactory.mExportLog.AbortMessage = ex.Message;
                    Civil3DEvent.AddErrorEvent("IFC Export", ex.Message);
                    return false;
                }


            #endregion




                #region Export Surfaces

                //get count of civil objects
                int numberOfCivilObjects = 0;


	            // numberOfCivilObjects only sets the progress limit. Each enabled surface, each
	            // site and each pipe or pressure pipe network counts one step. Cogo points (when
	            // enabled), corridors and bridges (when enabled) count one step per group. For
	            // example, 3 surfaces, 2 sites, 10 cogo points, 4 corridors and 1 pipe network
	            // give 3+2+1+1+1 = 8.
	            if (mappings.ExportSurfaces)
                    numberOfCivilObjects += civilObjectCollections.mSurfaces.Count;

                var db = facility.Database;

                exportFactory.Transaction.GetObject(exportFactory.CivilDatabase.LayerTableId, OpenMode.ForRead);





                //construct featurelines parser
                Export_FeatureLines exportFeaturelines = new Export_FeatureLines();



                //featurelines shouldnt be counted as a civil object as they are exported under surfaces,alignments,parcels,sites,bridges and corridors...




                //we need to create a list to place all featurelines in it (because of random access)
                List<FeatureLine> featureLinesList = new List<FeatureLine>();
                //if featurelines enabled
                if (mappings.ExportFeatureLines)
                {
                    //add all featurelines to list
                    featureLinesList.AddRange(civilObjectCollections.mFeatureLines.Values);
                }



                numberOfCivilObjects += civilObjectCollections.mSites.Count;
                if (mappings.ExportCogoPoints && civilObjectCollections.mCogoPoints.Count > 0)
                    numberOfCivilObjects += 1;
                if (civilObjectCollections.mCorridors.Count > 0)
                    numberOfCivilObjects += 1;
                if (mappings.ExportBridges)
                {
                    if (civilObjectCollections.mBridges.Count > 0)
                        numberOfCivilObjects += 1;
                }






                #region  Get networks and pipe networks (for faster parsing)


                //pipe networks
                Dictionary<ObjectId, PipeNetworkWrapper> pipeNetworks = civilObjectCollections.mPipeNetworks;
                numberOfCivilObjects += pipeNetworks.Count;




                //pressure pipe networks
                Dictionary<ObjectId, PressurePipeNetworkWrapper> pressurePipeNetworks = civilObjectCollections.mPressurePipeNetworks;
                numberOfCivilObjects += pressurePipeNetworks.Count;

                #endregion











                #region Object Export Progress
                //Create a progress bar of number of elements and pass it to all classes that will export objects
                Forms.ProgressForm progressForm = null;

                // The form is given the total counted above before any category is exported.
                if (progressForm != null)
                {
                    progressForm.SetLimit(numberOfCivilObjects);
                    progressForm.Start("Exporting Civil 3D Elements");
                }
    
                #endregion











                #region Export surfaces

                // A log collection is added whenever surfaces exist, so disabled surfaces still
                // appear in the log, marked as excluded. A null result from CreateSurfaceElements
                // stops the entire export, and FinishExport is skipped. Most categories below
                // follow this same logging pattern.
                if (civilObjectCollections.mSurfaces.Count > 0)
                {
                    CollectionEntities exportLogSurfaces = exportFactory.mExportLog.AddCollection(EntityType.Surfaces);

                    if (mappings.ExportSurfaces)
                    {
                        Export_Surface exportSurface = new Export_Surface();

                        if (exportSurface.CreateSurfaceElements(facility, civilObjectCollections.mSurfaces, exportFactory, progressForm, exportLogSurfaces) == null)
                            return false;
                    }
                    else
                        exportLogSurfaces.SetExcludedByConfig();
                }

                #endregion




                // Ids of the alignments and feature lines exported under sites; the siteless
                // passes below export only ids missing from these sets, so nothing is exported
                // twice.
                HashSet<ObjectId> allExportedAlignments = new HashSet<ObjectId>();
                HashSet<ObjectId> allExportedFeatureLines = new HashSet<ObjectId>();





                #region Export Sites and expand to Alignments, Parcels and Featurelines
                if (civilObjectCollections.mSites.Count > 0)
                {
                    // siteIndex feeds progress text such as "Exporting Site [2 of 5]".
                    int siteCount = civilObjectCollections.mSites.Count, siteIndex = 0;
                    CollectionEntities exportLogSites = exportFactory.mExportLog.AddCollection(EntityType.Sites);

                    exportFactory.GenerateStagePrefix();

                    // Sites are constructed under the project, not under the root element; the
                    // fallback IfcSite created when construction fails is placed relative to the
                    // root instead.
                    IfcObjectDefinition siteParent = db.Project;


                    foreach (SiteWrapper siteIterator in civilObjectCollections.mSites.Values)
                    {
                        //update progress
                        string progressMessage = $"Exporting Site [{++siteIndex} of {siteCount}]";
                        exportFactory.UpdateProgress(progressMessage);


                        //get site
                        Site site = siteIterator.mSite;
                        

                        // The site's log entry is added before the exclusion check, so an excluded
                        // site still appears in the log but never reaches LogObject. If
                        // ConstructProduct returns null, a plain IfcSite is created under the root
                        // so that each site not excluded still produces an element.
                        ObjectLogExport exportLogSite = exportLogSites.AddEntity(site, "IfcSite");
                        // A null mapping does not exclude the site. An excluded site skips its
                        // alignments, feature lines and parcels, and their ids are not recorded.
                        // Any of its alignments also held in the drawing-wide collection are
                        // therefore exported by the siteless pass, and its feature lines are too
                        // when feature-line export is enabled.
                        NominatedMappings mapping = exportFactory.MappingExport.LayerExportMapping(site, exportLogSite);
          

                        //if mapping is not null and element is excluded from export by user, next
                        if (mapping != null && mapping.ExcludedForExport())
                            continue;


                        //extract properties
                        var additionalProperties = exportFactory.ExtractObjectProperties(site, mapping, exportLogSite, true);

                        //construct Ifc Object
                        var element = exportFactory.ConstructProduct(exportLogSite, siteParent, additionalProperties);
                        //if element is null create new
                        if (element == null)
                            element = new IfcSite(facility, new IfcLocalPlacement(facility.ObjectPlacement, db.Factory.XYPlanePlacement), null);

                        //update Ifc Object
                        exportFactory.UpdateIfcObject(element, site, additionalProperties);

                    
                        //make element a spatial structure element
                        var spatialElement = element as IfcSpatialStructureElement;
                        //if spatial element is null use the root spatial element
                        if (spatialElement == null)
                        {
                            // When the mapping yields an IFC class that is not a spatial structure
                            // element, alignments and parcels attach to the root element instead,
                            // while feature lines still go under the site's element. The element
                            // is given a placement relative to the root if it has none.
                            spatialElement = facility;

                            //check for object placement
                            if (element.ObjectPlacement == null) 
                            element.ObjectPlacement = new IfcLocalPlacement(facility.ObjectPlacement, db.Factory.XYPlanePlacement);
                        }




                        
    
                        #region Alignments
                        if (siteIterator.mAlignments.Count > 0)
                        {
                            //export the Alignments and after all of them in a site have completed exporting add then as elements of the site
                            var exportLogAlignments = exportLogSite.AddCollection(EntityType.Alignments.ToString());


                            // Ids are recorded before ExportAlignments runs, so these alignments
                            // are left out of the siteless pass even if their export here fails.
                            var alignmentsList = siteIterator.mAlignments.Values.ToList();

                            foreach(AlignmentWrapper alignmentWrapper in alignmentsList)
                                allExportedAlignments.Add(alignmentWrapper.mAlignment.Id);

                            // spatialElement is the container for these alignments; the root
                            // element is passed alongside it.
                            exportFactory.AlignmentExporter.ExportAlignments(facility, spatialElement, alignmentsList, exportLogAlignments);
                        }
                        #endregion




                        #region Featurelines
                        if (siteIterator.mFeatureLines.Count > 0)
                        {
                            // Each site feature line's id is recorded so the siteless feature-line
                            // pass below skips it.
                            foreach (var iter in siteIterator.mFeatureLines)
                                allExportedFeatureLines.Add(iter.Id);



                            new IfcLocalPlacement(element.ObjectPlacement, db.Factory.XYPlanePlacement);


                            // Feature lines go under the site's element, log to the site's log
                            // entry and reuse the site's progress text.
                            exportFeaturelines.CreateFeatureLines(element, siteIterator.mFeatureLines, exportFactory, exportLogSite, progressMessage);
                        }
                        #endregion





                        #region Parcels
                        foreach (Parcel parcel in siteIterator.mParcels)
                        {
                            // Each parcel gets its own log entry, nested under its site's log
                            // entry.
                            ObjectLogExport exportLogParcel = ((LogObjectCollection)exportLogSite).AddEntity(parcel, "IfcSite");

                            // The try keeps one failing parcel from stopping the rest; the
                            // exception text is stored on that parcel's log entry and raised as an
                            // error event.
                            try
                            {
                                mapping = exportFactory.MappingExport.LayerExportMapping(parcel, exportLogParcel);

                                //if mapping is not null and element is excluded from export by user, next
                                if (mapping != null && mapping.ExcludedForExport())
                                    continue;


                                //extract properties
                                ObjectProperties parcelProperties = exportFactory.ExtractObjectProperties(parcel, mapping, exportLogParcel, true);

                                //construct Ifc Object
                                var parcelTopLevel = exportFactory.ConstructProduct(exportLogParcel, spatialElement, parcelProperties);
                                //if the product is null continue to prevent errors
                                if (parcelTopLevel == null)
                                    continue;


                                // Name takes the parcel number, so number 12 gives "12"; LongName,
                                // set only when the product is a spatial element, carries the
                                // parcel's name.
                                parcelTopLevel.Name = parcel.Number.ToString();

                                var parcelTopLevelAsSpatialElement = parcelTopLevel as IfcSpatialElement;
                                if (parcelTopLevelAsSpatialElement != null)
                                    parcelTopLevelAsSpatialElement.LongName = parcel.Name;


                                //update Ifc Object
                                exportFactory.UpdateIfcObject(parcelTopLevel, parcel, parcelProperties);
                            }
                            catch (System.Exception ex)
                            {
                                Civil3DEvent.AddErrorEvent("Parcel " + parcel.Name, exportLogParcel.ExceptionMessage = ex.Message);
                            }
                        }
                        #endregion



                        // One progress step per site, matching the one step each site added to the
                        // total.
                        if (progressForm != null)
                        {
                            //Update progress form
                            progressForm.MeterProgress();
                            System.Windows.Forms.Application.DoEvents();
                        }


                        //log the site
                        exportLogSite.LogObject(element);
                    }
                }
                #endregion






                exportFactory.GenerateStagePrefix();


                #region Manage unexported Alignments


                List<AlignmentWrapper> unexportedAlignments = new List<AlignmentWrapper>();

                // Collects alignments not exported under any site: those with no site, and those
                // of excluded sites.
                foreach (var alignmentWrapper in civilObjectCollections.mAlignments.Values)
                {
                    if (!allExportedAlignments.Contains(alignmentWrapper.mAlignment.Id))
                        unexportedAlignments.Add(alignmentWrapper);
                }


                if (unexportedAlignments.Count > 0)
                {
                    var exportLogAlignments = exportFactory.mExportLog.AddCollection(EntityType.Siteless_Alignments);


                    exportFactory.UpdateProgress("Exporting Alignments...");

                    //parse unexported alignments
                    exportFactory.AlignmentExporter.ExportAlignments(facility, facility, unexportedAlignments, exportLogAlignments);
                }
                #endregion






                exportFactory.GenerateStagePrefix();


                #region Manage unexported Featurelines

                // featureLinesList stays empty unless ExportFeatureLines is on, so siteless
                // feature lines are exported only when that switch is set; the site loop takes
                // feature lines from each site's own set without checking it.
                if (featureLinesList != null && featureLinesList.Count > 0)
                {
                    //Create a list of unexported featurelines
                    List<FeatureLine> unexportedFeatureLines = new List<FeatureLine>();

                    //iterate through featurelines
                    foreach (var featureLine in featureLinesList)
                    {
                        //if the feature line has not already been exported
                        if (!allExportedFeatureLines.Contains(featureLine.Id))
                            unexportedFeatureLines.Add(featureLine);
                    }


                    if (unexportedFeatureLines.Count > 0)
                    {
                        exportFactory.UpdateProgress("Exporting Siteless Featurelines...");

                        var exportLogFeatureLines = exportFactory.mExportLog.AddCollection(EntityType.Siteless_FeatureLines);

                        //parse unexported featurelines
                        exportFeaturelines.CreateFeatureLines(facility, unexportedFeatureLines, exportFactory, exportLogFeatureLines, "");
                    }
                }


                #endregion











                exportFactory.GenerateStagePrefix();


                #region Export Cogo Points
      
                // Cogo points are exported as a single group and advance the progress form by one
                // step; when disabled they are only logged as excluded.
                if (civilObjectCollections.mCogoPoints.Count > 0)
                {
                    var exportLogCogoPoints = exportFactory.mExportLog.AddCollection(EntityType.Cogo_Points);

                    if (mappings.ExportCogoPoints)
                    {
                        Export_CogoPoints exportCogo = new Export_CogoPoints();
                        exportCogo.ExportCogoPoints(facility, civilObjectCollections.mCogoPoints, exportFactory, exportLogCogoPoints);

                        //Update progress form
                        if (progressForm != null)
                        {
                            progressForm.MeterProgress();
                            System.Windows.Forms.Application.DoEvents();
                        }
                    }
                    else
                        exportLogCogoPoints.SetExcludedByConfig();
	            }
                #endregion





                exportFactory.GenerateStagePrefix();


                #region Export Pipes

                // Pipe networks have no configuration switch here: every collected network is
                // exported under the root element.
                if (pipeNetworks.Count > 0)
                {
                    var exportLogPipeNetworks = exportFactory.mExportLog.AddCollection(EntityType.Pipe_Networks);


                    Export_PipeNetwork exportPipes = new Export_PipeNetwork();
                    exportPipes.CreatePipeNetworks(facility, pipeNetworks.Values, exportFactory, progressForm, exportLogPipeNetworks);
                }




                #endregion





                exportFactory.GenerateStagePrefix();


                #region Export Pressure Pipes

                // Pressure pipe networks, like gravity networks, are exported whenever any were
                // collected, with no configuration switch.
                if (pressurePipeNetworks.Count > 0)
                {
                    exportFactory.UpdateProgress("Exporting Pressure Pipe Networks...");

                    var exportLogPipeNetworks = exportFactory.mExportLog.AddCollection(EntityType.Pipe_Networks);


                    Export_PressurePipeNetwork exportPressurePipes = new Export_PressurePipeNetwork();
                    exportPressurePipes.CreatePressurePipeNetworks(facility, pressurePipeNetworks.Values, exportFactory, progressForm, exportLogPipeNetworks);
                }
                #endregion






                exportFactory.GenerateStagePrefix();


                #region Export Bridges



                if (civilObjectCollections.mBridges.Count > 0)
                {
                    var exportLogBridges = exportFactory.mExportLog.AddCollection(EntityType.Bridges);


                    // Bridges are counted for progress only when enabled; when disabled they are
                    // only logged as excluded.
                    if (mappings.ExportBridges)
                    {
                        exportFactory.UpdateProgress("Exporting Bridges...");


                        Export_Bridges exportBridges = new Export_Bridges();

                        exportBridges.CreateBridges(facility, civilObjectCollections.mBridges.Values, exportFactory, progressForm, exportLogBridges);
                    }
                    else
                       exportLogBridges.SetExcludedByConfig();
                }
                #endregion

                    



                    

                exportFactory.GenerateStagePrefix();


                #region Export Corridors
                if (civilObjectCollections.mCorridors.Count > 0)
                {
                    var exportLogCorridors = exportFactory.mExportLog.AddCollection(EntityType.Corridors);

                    if (mappings.ExportCorridors)
                    {
                        exportFactory.UpdateProgress("Exporting Corridors...");

                        Export_Corridors exportCorridors = new Export_Corridors();

                        // Corridor wrappers are unwrapped to their Corridor objects for the
                        // exporter, while the wrappers stay in the collection for FinalizeExport
                        // to read.
                        exportCorridors.ExportCorridors(facility, civilObjectCollections.mCorridors.ConvertAll(x => x.Corridor), exportFactory, exportLogCorridors);

                                    
                        //Update progress form
                        if (progressForm != null)
                        {
                            progressForm.MeterProgress();
                            System.Windows.Forms.Application.DoEvents();
                        }
                    }
                    else
                        exportLogCorridors.SetExcludedByConfig();
	            }
                #endregion





                exportFactory.GenerateStagePrefix();

                #region BlockReferences
                // Plain and multi-view block references share one switch and one log collection,
                // which is created when either list has entries; each list then goes through its
                // own ExportBlockReferences call.
                if (civilObjectCollections.mBlockReferences.Count > 0 || civilObjectCollections.mBlockReferencesMultiView.Count > 0)
                {
	                var log = exportFactory.mExportLog.AddCollection(EntityType.Block_References);

	                if (mappings.ExportBlockReferences)
	                {
		                exportFactory.UpdateProgress("Exporting Block References...");
		
		                exportFactory.ExportBlockReferences(facility, civilObjectCollections.mBlockReferences, log);

                        exportFactory.ExportBlockReferences(facility, civilObjectCollections.mBlockReferencesMultiView, log);
                    }
	                else
		                log.SetExcludedByConfig();
                }

                #endregion





                exportFactory.GenerateStagePrefix();

                #region Solids
                // Solids, bodies, polyface meshes, AutoCAD surfaces and points each follow the
                // same pattern: a log collection only when entities exist, export when the
                // matching switch is on, and otherwise an excluded mark on that collection.
                if (civilObjectCollections.mSolids.Count > 0)
                {
	                var log = exportFactory.mExportLog.AddCollection(EntityType.Solids);
	
	                if (mappings.ExportSolids)
	                {
		                exportFactory.UpdateProgress("Exporting Solid Entities...");
		
		                exportFactory.ExportSolids(facility, civilObjectCollections.mSolids, log);
	                }
	                else
		                log.SetExcludedByConfig();
                }

                #endregion



                exportFactory.GenerateStagePrefix();

                #region Bodies
                if (civilObjectCollections.mBodies.Count > 0)
                {
	                var log = exportFactory.mExportLog.AddCollection(EntityType.Bodies);
	
	                if (mappings.ExportBodies)
	                {
		                exportFactory.UpdateProgress("Exporting Body Entities...");

		                exportFactory.ExportBodies(facility, civilObjectCollections.mBodies, log);

	                }
	                else 
		                log.SetExcludedByConfig();
                }

                #endregion




                exportFactory.GenerateStagePrefix();

                #region PolyFaceMeshes
                if (civilObjectCollections.mPolyFaceMeshEntities.Count > 0)
                {
	                var log = exportFactory.mExportLog.AddCollection(EntityType.Polyface_Meshes);
	
	                if (mappings.ExportPolyFaceMesh)
	                {
		                exportFactory.UpdateProgress("Exporting PolyFaceMesh Entities...");
		
		                exportFactory.ExportPolyFaceMeshObjects(facility, civilObjectCollections.mPolyFaceMeshEntities, log);
	                }
	                else
		                log.SetExcludedByConfig();
                }

                #endregion




                exportFactory.GenerateStagePrefix();

                #region SubDMeshes
                if (civilObjectCollections.mSubdMeshEntities.Count > 0)
                {
	                var log = exportFactory.mExportLog.AddCollection(EntityType.SubD_Meshes);
	
	                if (mappings.ExportPolyFaceMesh)
	                {
		                exportFactory.UpdateProgress("Exporting SubDMesh Entities...");
		
		                exportFactory.ExportSubDMeshObjects(facility, civilObjectCollections.mSubdMeshEntities, log);
	                }
	                else
		                log.SetExcludedByConfig();
                }

                #endregion





                exportFactory.GenerateStagePrefix();

                #region AutoCAD Surfaces
                if (civilObjectCollections.mAutoCADSurfaces.Count > 0)
                {
	                var log = exportFactory.mExportLog.AddCollection(EntityType.AutoCADSurfaces);
	
	                if (mappings.ExportAutoCADSurfaces)
	                {
		                exportFactory.UpdateProgress("Exporting AutoCAD Surface Entities...");
		
		                exportFactory.ExportAutoCADSurfaceObjects(facility, civilObjectCollections.mAutoCADSurfaces, log);
	                }
	                else
		                log.SetExcludedByConfig();
                }

                #endregion






                exportFactory.GenerateStagePrefix();

                #region Points

                if (civilObjectCollections.mPoints.Count > 0)
                {
	                var log = exportFactory.mExportLog.AddCollection(EntityType.Points);
	
	                if (mappings.ExportPoints)
	                {
		                exportFactory.UpdateProgress("Exporting Point Entities...");
		
		                    exportFactory.ExportPoints(facility, civilObjectCollections.mPoints, log);

	                }
	                else
		                log.SetExcludedByConfig();
                }

                #endregion



                exportFactory.GenerateStagePrefix();

                #region Polylines
                // 2D and 3D polylines share one switch and one log collection, and both lists are
                // passed together in a single call.
                if (civilObjectCollections.mPolylines.Count > 0 || civilObjectCollections.m3dPolylines.Count > 0)
                {
	                var log = exportFactory.mExportLog.AddCollection(EntityType.Polylines);

	                if (mappings.ExportPolylines)
	                {
		                exportFactory.UpdateProgress("Exporting Polylines...");		
		                exportFactory.ExportPolylines(facility, civilObjectCollections.mPolylines, civilObjectCollections.m3dPolylines, log);

                    }
	                else
		                log.SetExcludedByConfig();
                }
                #endregion







                #region Lines

                // Lines, arcs, circles, ellipses and splines are each exported under the root
                // element with their own log collection and switch.
                if (civilObjectCollections.mLines.Count > 0)
                {
	                var log = exportFactory.mExportLog.AddCollection(EntityType.Lines);
	
	                if (mappings.ExportLines)
	                {
		                exportFactory.UpdateProgress("Exporting Line Entities...");
		
		                    exportFactory.ExportLines(facility, civilObjectCollections.mLines, log);

	                }
	                else
		                log.SetExcludedByConfig();
                }

                #endregion




                #region Arcs

                if (civilObjectCollections.mArcs.Count > 0)
                {
	                var log = exportFactory.mExportLog.AddCollection(EntityType.Arcs);
	
	                if (mappings.ExportArcs)
	                {
		                exportFactory.UpdateProgress("Exporting Arc Entities...");
		
		                exportFactory.ExportArcs(facility, civilObjectCollections.mArcs, log);

	                }
	                else
		                log.SetExcludedByConfig();
                }

                #endregion





                #region Circles
                if (civilObjectCollections.mCircles.Count > 0)
                {
	                var log = exportFactory.mExportLog.AddCollection(EntityType.Circles);
	
	                if (mappings.ExportCircles)
	                {
		                exportFactory.UpdateProgress("Exporting Circle Entities...");
		
		                    exportFactory.ExportCircles(facility, civilObjectCollections.mCircles, log);

	                }
	                else
		                log.SetExcludedByConfig();
                }

                #endregion




                #region Ellipses

                if (civilObjectCollections.mEllipses.Count > 0)
                {
	                var log = exportFactory.mExportLog.AddCollection(EntityType.Ellipses);
	
	                if (mappings.ExportEllipses)
	                {
		                exportFactory.UpdateProgress("Exporting Ellipse Entities...");
		
		                exportFactory.ExportEllipses(facility, civilObjectCollections.mEllipses, log);

	                }
	                else
		                log.SetExcludedByConfig();
                }

                #endregion





                #region Splines

                if (civilObjectCollections.mSplines.Count > 0)
                {
	                var log = exportFactory.mExportLog.AddCollection(EntityType.Splines);
	
	                if (mappings.ExportSplines)
	                {
		                exportFactory.UpdateProgress("Exporting Spline Entities...");
		
		                    exportFactory.ExportSplines(facility, civilObjectCollections.mSplines, log);

	                }
	                else
		                log.SetExcludedByConfig();
                }

                #endregion







                #region Other Exploded

                exportFactory.GenerateStagePrefix();

                // Exploded entities have no configuration switch and are exported whenever any
                // were collected.
                if (civilObjectCollections.mExplodedEntities.Count > 0)
                {
                    var log = exportFactory.mExportLog.AddCollection(EntityType.Other_Entities);

                    exportFactory.UpdateProgress("Exporting Other Entities...");

                    exportFactory.ExportOtherEntities(facility, civilObjectCollections.mExplodedEntities, log);
                }
                #endregion






                #region Dispose progressForm

                // Stops the progress form once all categories have run, with DoEvents so the form
                // can update.
                if (progressForm != null)
                {
                    progressForm.Stop();
                    System.Windows.Forms.Application.DoEvents();
                }
                #endregion



                // Reached only when every category has been attempted, since the earlier returns
                // leave before this call.
                exportFactory.FinishExport();

        #endregion

    // true tells the public Export to go on and write the file.
    return true;        
}//end of export function


#endregion

        /// <summary>
        /// Rebuilds corridors that were up to date when the collections were built but are out of
        /// date after the export. Corridors already out of date at the start are left as they were.
        /// Both exported corridors and collected but unexported corridors are considered.
        /// </summary>
        private void FinalizeExport(Autodesk.AutoCAD.ApplicationServices.Document? document, CivilDocument? civilDocument, CivilObjectCollections? objects)
        {
            // A read-only document's export transaction was aborted, so there is nothing to
            // rebuild.
            if (document.IsReadOnly)
                return;

            // A set, so a corridor found in both lists is rebuilt only once.
            var toRebuildIds = new HashSet<ObjectId>();

            foreach (var corridorWrapper in objects.mCorridors)
            {
                if (corridorWrapper.InitialUpToDate)
                {
                    toRebuildIds.Add(corridorWrapper.Corridor.ObjectId);
                }
            }

            foreach (var corridorWrapper in objects.mCorridorsNotExported)
            {
                if (corridorWrapper.InitialUpToDate)
                {
                    toRebuildIds.Add(corridorWrapper.Corridor.ObjectId);
                }
            }

            // A new transaction is needed because the export transaction has ended by now; using
            // var disposes it when the method returns.
            using var trans = Autodesk.AutoCAD.DatabaseServices.HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction();

            // Walks the drawing's current corridor ids and filters them by the set, so only
            // corridors still in the drawing are opened.
            foreach (ObjectId corridorId in civilDocument.CorridorCollection)
            {
                if (toRebuildIds.Contains(corridorId))
                {
                    var corridor = trans.GetObject(corridorId, OpenMode.ForWrite) as Autodesk.Civil.DatabaseServices.Corridor;
                    // IsOutOfDate is checked again so corridors that are still current are not
                    // rebuilt.
                    if (corridor != null && corridor.IsOutOfDate)
                    {
                        corridor.Rebuild();
                    }
                }
            }

            // Committing keeps the rebuilt corridors.
            trans.Commit();
        }
    }
}
