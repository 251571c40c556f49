/*
 * Routes error, warning and informational messages about IFC objects or named sources either to
 * standard error or to the Civil 3D event log. The public overloads only choose the event type.
 * IfcRoot sources are turned into text by SourceString, and two sources are joined with " : ". The
 * string overload of AddEvent or its IfcRoot twin does the output. ConsoleMode is shared static
 * state read on every call, so setting it switches all later messages between the two outputs.
 */
using System;
using GeometryGym.Ifc;
using Autodesk.Civil.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;

namespace Civil3D_IFC.Civil3D
{
    static class Civil3DEvent
    {
        /// <summary>
        /// Read at each event. It is false by default, which sends messages to Event.Log instead of
        /// Console.Error.
        /// </summary>
        internal static bool ConsoleMode = false;
        internal static void AddErrorEvent(IfcRoot source, string description)
        {
            AddEvent(Autodesk.Civil.DatabaseServices.Event.Type.ERROR, source, description);
        }
        internal static void AddWarningEvent(IfcRoot source, string description)
        {
            AddEvent(Autodesk.Civil.DatabaseServices.Event.Type.WARNING, source, description);
        }
        internal static void AddInformationEvent(IfcRoot source, string description)
        {
            AddEvent(Autodesk.Civil.DatabaseServices.Event.Type.INFORMATIONAL, source, description);
        }
        internal static void AddErrorEvent(IfcRoot mainSource, IfcRoot secondarySource, string description)
        {
            AddEvent(Autodesk.Civil.DatabaseServices.Event.Type.ERROR, mainSource, secondarySource , description);
        }
        internal static void AddWarningEvent(IfcRoot mainSource, IfcRoot secondarySource, string description)
        {
            AddEvent(Autodesk.Civil.DatabaseServices.Event.Type.WARNING, mainSource, secondarySource , description);
        }
        internal static void AddInformationEvent(IfcRoot mainSource, IfcRoot secondarySource, string description)
        {
            AddEvent(Autodesk.Civil.DatabaseServices.Event.Type.INFORMATIONAL, mainSource, secondarySource , description);
        }
        internal static void AddErrorEvent(string source, string description)
        {
            AddEvent(Autodesk.Civil.DatabaseServices.Event.Type.ERROR, source, description);
        }
        internal static void AddWarningEvent(string source, string description)
        {
            AddEvent(Autodesk.Civil.DatabaseServices.Event.Type.WARNING, source, description);
        }
        internal static void AddInformationEvent(string source, string description)
        {
            AddEvent(Autodesk.Civil.DatabaseServices.Event.Type.INFORMATIONAL, source, description);
        }
        private static string SourceString(IfcRoot source)
        {
            // Gives the class name, then " : Name : " when a name exists, then GlobalId. With an
            // empty or null Name, the class name and GlobalId are joined with nothing between
            // them.
            return source.StepClassName + (string.IsNullOrEmpty(source.Name) ? "" : (" : " + source.Name + " : ")) + source.GlobalId;
        }
        /// <summary>
        /// Formats the single source with SourceString and writes it the same way as the string
        /// overload does.
        /// </summary>
        private static void AddEvent(Autodesk.Civil.DatabaseServices.Event.Type eventType, IfcRoot source, string description)
        {
            if (ConsoleMode)
                Console.Error.WriteLine(eventType.ToString() + " " + SourceString(source) + " " + description);
            else
                Autodesk.Civil.DatabaseServices.Event.Log(eventType, SourceString(source), description);
        }
        private static void AddEvent(Autodesk.Civil.DatabaseServices.Event.Type eventType, IfcRoot mainSource, IfcRoot secondarySource, string description)
        {
            // Both sources are formatted separately and joined with " : ", then handed to the
            // string overload, so the console-or-log choice is made in one place.
            string source = SourceString(mainSource) + " : " + SourceString(secondarySource );
            AddEvent(eventType, source, description);
        }
        private static void AddEvent(Autodesk.Civil.DatabaseServices.Event.Type eventType, string source, string description)
        {
            if (ConsoleMode)
                Console.Error.WriteLine(eventType.ToString() + " " + source + " " + description);
            else
                Autodesk.Civil.DatabaseServices.Event.Log(eventType, source, description);
        }
    }
}
