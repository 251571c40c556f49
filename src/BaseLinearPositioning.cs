/*
 * Base for the commands that add or remove linear positioning, providing the alignment-or-profile
 * pick they share.
 */
using System;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.Civil.DatabaseServices;

namespace Civil3D_IFC
{
    public abstract class BaseLinearPositioning : BaseCommand
    {
        public bool CanExecute(object parameter)
        {
            return (true);
        }

        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Accepts only Alignment or Profile entities, subclasses included; other picks show the
        /// reject message and re-prompt, so callers need only check Status.
        /// </summary>
        protected PromptEntityResult SelectAlignmentOrProfile(Editor ed, string prompt)
        {
            PromptEntityOptions entityOptions = new PromptEntityOptions(prompt);
            entityOptions.SetRejectMessage("Selection not an alignment or profile, try again!");
            entityOptions.AddAllowedClass(typeof(Alignment), true);
            entityOptions.AddAllowedClass(typeof(Profile), true);
            return ed.GetEntity(entityOptions);
        }
    }
}
