using System;
using System.Windows.Input;

using Autodesk.AutoCAD.Runtime;
using System.Diagnostics;

namespace Civil3D_IFC
{
    /// <summary>
    /// Opens the online help page in the default browser.
    /// </summary>
    public class HelpCommand : BaseCommand, ICommand
    {
        public bool CanExecute(object parameter)
        {
            return (true);
        }

        public event EventHandler CanExecuteChanged;
        public void Execute(object parameter)
        {
            Help();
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

        [CommandMethod("IfcInfraHelp")]
        public void Help()
        {
            // The core console has no UI, so no browser is launched there.
            if (Civil3DUtils.IsRunningInCoreConsole())
                return;

            Process browser = new Process
            {
                StartInfo = new ProcessStartInfo("https://help.autodesk.com/view/CIV3D/2024/ENU/?guid=GUID-7FAFA066-E981-4EC3-B074-58A57F7A1D46")
                {
                    UseShellExecute = true
                }
            };
            browser.Start();
        }
    }
}
