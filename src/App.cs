/*
 * Adds an "IFC Infrastructure" panel to the ribbon tab with id CIVIL.ID_Civil3DAddins, but only
 * when the extension loads in the full desktop host. Initialize skips all UI hooks when the entry
 * assembly name contains "core". Otherwise it waits on Idle until the ribbon exists, builds the
 * panel once and then unsubscribes. A change of the WSCURRENT system variable adds the panel again
 * for the new workspace, and mCurrentWorkspaceName records which workspace already has one. Each
 * button wraps an ICommand object from the command classes and gets images converted from resource
 * bitmaps through a GDI handle.
 */
using System;
using System.Windows.Input;

using System.Reflection;
using System.Windows.Interop;
using System.Drawing;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows;

using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;

using Autodesk.Civil.ApplicationServices;
using Autodesk.Civil.DatabaseServices;
using Assembly = System.Reflection.Assembly;

using GeometryGym.Ifc;

using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Civil3D_IFC
{
    public class App : IExtensionApplication
    {
        /// <summary>
        /// Set only by Initialize. When true, no ribbon or system-variable handlers were attached.
        /// </summary>
        internal bool InConsoleMode = false;

        /// <summary>
        /// Workspace name the panel was last built for. It starts empty so the first build goes
        /// ahead.
        /// </summary>
        private string mCurrentWorkspaceName = "";
        private const string mSystemVariableNameWorkspace = "WSCURRENT";

        void IExtensionApplication.Initialize()
        {
            Assembly myAssembly = Assembly.GetEntryAssembly();
            // GetEntryAssembly returns null when the process was started from unmanaged code,
            // hence the null check. ToLower makes "core" match in any case.
            if ((myAssembly != null) && myAssembly.FullName.ToLower().Contains("core"))
            {
                InConsoleMode = true;
                return;
            }

            // The ribbon may not exist yet while the extension initializes, so building waits for
            // an Idle event.
            Application.Idle += LoadRibbonMenuOnIdle;

            Application.SystemVariableChanged += Application_SystemVariableChanged;
        }

        private void Application_SystemVariableChanged(object sender, SystemVariableChangedEventArgs e)
        {
            // The third argument true makes the name match ignore case. Every other system
            // variable change is ignored.
            if (string.Compare(e.Name, mSystemVariableNameWorkspace, true) == 0)
            {
                CreateRibbonTab(Autodesk.Windows.ComponentManager.Ribbon);
            }
        }

        private void LoadRibbonMenuOnIdle(object sender, EventArgs e)
        {
            Autodesk.Windows.RibbonControl ribbon = Autodesk.Windows.ComponentManager.Ribbon;
            if (ribbon != null)
            {                
                // The handler is removed before building so later Idle events add no more panels.
                // While the ribbon is still null, the handler stays attached and retries on each
                // Idle.
                Application.Idle -= LoadRibbonMenuOnIdle;

                CreateRibbonTab(ribbon);
            }
        }

        private void CreateRibbonTab(Autodesk.Windows.RibbonControl ribbon)
        {
            if (ribbon == null)
            {
                return;
            }

            // A failed read or cast of WSCURRENT is swallowed, and the build continues with the
            // stored name unchanged.
            try
            {
                // This test is case-sensitive, while the event filter is not. The workspace the
                // panel is built for is kept, so setting it again adds no second panel.
                if (string.Compare((string)Application.GetSystemVariable(mSystemVariableNameWorkspace), mCurrentWorkspaceName, false) == 0)
                {
                    // no change in workspace
                    return;
                }
                mCurrentWorkspaceName = (string)Application.GetSystemVariable(mSystemVariableNameWorkspace);
            }
            catch { }

            // If this tab is absent, no panel is added. The workspace name was already stored, so
            // the same workspace does not trigger another attempt until WSCURRENT changes.
            Autodesk.Windows.RibbonTab ribTab = ribbon.FindTab("CIVIL.ID_Civil3DAddins");
            if (ribTab != null)
            {
                bool whiteRibbonTheme = true;
                // A value of 0 keeps the default images. Any other value, or a failed read or cast
                // to short, selects the _light variants below.
                try { if ((short)Application.GetSystemVariable("COLORTHEME") == 0) whiteRibbonTheme = false; }
                catch { }

                

                var ribSource = new Autodesk.Windows.RibbonPanelSource();
                ribSource.Title = "IFC Infrastructure";
                Autodesk.Windows.RibbonPanel ribPanel = new Autodesk.Windows.RibbonPanel();
                // The panel is attached to the tab first, and its Source and items are filled in
                // afterwards.
                ribTab.Panels.Add(ribPanel);
                ribPanel.Source = ribSource;


                Bitmap bmpCogo = Properties.Resources.cogo;
                Bitmap bmpConfig = Properties.Resources.config;
                Bitmap bmpHelp = Properties.Resources.help;

                if (whiteRibbonTheme == true)
                {
                    bmpCogo = Properties.Resources.cogo_light;
                    bmpConfig = Properties.Resources.config_light;
                    bmpHelp = Properties.Resources.help_light;
                }
                
                // The large buttons form the first part of the panel. The "\n" in each label
                // splits the text over two lines under the 32-pixel icon.
                ribSource.Items.Add(CreateButton(new ConfigSetProjectBasePointCommand(), "Set IFC\nBase Point", bmpCogo, true));
                // Export and Import use the same resource image in both themes.
                ribSource.Items.Add(CreateButton(new ExportIfcCommand(), "Export to\nIFC", Properties.Resources.export, true));
                ribSource.Items.Add(CreateButton(new ImportIfcCommand(), "Import from\nIFC", Properties.Resources.import, true));
                ribSource.Items.Add(CreateButton(new LinearPositioningAssignCommand(), "Assign Linear\nPositioning", bmpConfig, true));
                ribSource.Items.Add(CreateButton(new LinearPositioningRemoveCommand(), "Remove Linear\nPositioning", bmpConfig, true));
                ribSource.Items.Add(CreateButton(new HelpCommand(), "Help", bmpHelp, true));


                // After the break come small standard buttons, each separated by a RibbonRowBreak
                // so they stack in rows.
                ribSource.Items.Add(new Autodesk.Windows.RibbonPanelBreak());

                ribSource.Items.Add(CreateButton(new ConfigCreateCommand(), "Save Config", bmpConfig, false));
                ribSource.Items.Add(new Autodesk.Windows.RibbonRowBreak());
                ribSource.Items.Add(CreateButton(new ConfigCreateMappingCommand(), "Save Mapping", bmpConfig, false));

                ribSource.Items.Add(new Autodesk.Windows.RibbonRowBreak());
                ribSource.Items.Add(CreateButton(new ConfigSavePropertyTemplatesCommand(), "Save Property Templates", bmpConfig, false));
            }
        }

        /// <summary>
        /// Frees the HBITMAP that Bitmap.GetHbitmap allocates. GDI handles are not reclaimed by
        /// garbage collection.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern bool DeleteObject(IntPtr hObject);

        /// <summary>
        /// Clicking the button runs command.Execute through CommandHandler. Name and Text both take
        /// the label. The large flag picks a 32-pixel vertical layout; otherwise the button uses
        /// the standard horizontal layout.
        /// </summary>
        private Autodesk.Windows.RibbonButton CreateButton(ICommand command, string name, Bitmap bitmap, bool large)
        {
            Autodesk.Windows.RibbonButton button = new Autodesk.Windows.RibbonButton();
            button.Name = name;
            button.CommandHandler = command;
            button.Text = name;
            if (large)
            {
                button.Size = Autodesk.Windows.RibbonItemSize.Large;
                button.Orientation = Orientation.Vertical;
            }
            else
            {
                button.Size = Autodesk.Windows.RibbonItemSize.Standard;
                button.Orientation = Orientation.Horizontal;
            }
            button.ShowText = true;

            //Icon bitmaps for the button
            try
            {
                if (bitmap != null)
                {
                    // GetHbitmap creates a new GDI bitmap that has to be released with
                    // DeleteObject after both image sources are made.
                    var hbitmap = bitmap.GetHbitmap();

                    //Large Icon - Vertical display.  32x32

                    BitmapSizeOptions sizeOptions = BitmapSizeOptions.FromWidthAndHeight(32, 32);
                    BitmapSizeOptions imageSizeOptions = BitmapSizeOptions.FromWidthAndHeight(16, 16);

                    // Both sizes come from the same handle, which scales the resource bitmap to
                    // 32×32 for LargeImage and 16×16 for Image.
                    var bitmapsourceLarge = Imaging.CreateBitmapSourceFromHBitmap(hbitmap, IntPtr.Zero, System.Windows.Int32Rect.Empty, sizeOptions);
                    button.LargeImage = bitmapsourceLarge;

                    var bitmapsource = Imaging.CreateBitmapSourceFromHBitmap(hbitmap, IntPtr.Zero, System.Windows.Int32Rect.Empty, imageSizeOptions);
                    button.Image = bitmapsource;
                    // The images hold their own copies, so the GDI handle is released.
                    DeleteObject(hbitmap);
                }
            }
            catch
            {
            }

            // If image conversion throws, the button is still returned, just without images.
            return button;
        }

        /// <summary>
        /// Nothing is detached here, so the Idle and SystemVariableChanged handlers stay attached.
        /// </summary>
        void IExtensionApplication.Terminate()
        {
        }
    }
}
