using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Civil3D_IFC.Tests
{
    /// <summary>
    /// Runs the plug-in's commands as the host does: App is initialized once, a command runs the
    /// method that carries its CommandMethod attribute, and its prompts read the given answers.
    /// </summary>
    internal static class TestHost
    {
        static readonly Assembly Plugin = typeof(App).Assembly;

        static TestHost()
        {
            ((IExtensionApplication)new App()).Initialize();
        }

        /// <summary>A folder of its own for one test's files.</summary>
        internal static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "Civil3D_IFC.Tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>Opens a drawing file (a new empty drawing for null) as the active document.</summary>
        internal static Document Open(string drawingPath = null) =>
            drawingPath == null ? Application.DocumentManager.Add(null) : Application.DocumentManager.Open(drawingPath);

        /// <summary>Opens a copy of a drawing kept under tests/data.</summary>
        internal static Document OpenData(string name, string folder)
        {
            string copy = Path.Combine(folder, name);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "data", name), copy);
            return Open(copy);
        }

        /// <summary>Runs a command by its global name; the answers feed its prompts, one a line. Returns what it printed.</summary>
        internal static string Run(string command, params string[] answers)
        {
            MethodInfo method = Plugin.GetTypes().SelectMany(t => t.GetMethods())
                .Single(m => string.Equals(m.GetCustomAttribute<CommandMethodAttribute>()?.GlobalName, command, StringComparison.OrdinalIgnoreCase));
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            Editor.Input = new StringReader(string.Join("\n", answers) + "\n");
            Console.SetOut(output);
            try
            {
                method.Invoke(method.IsStatic ? null : Activator.CreateInstance(method.DeclaringType), null);
            }
            finally
            {
                Console.SetOut(console);
            }
            console.Write(output);
            return output.ToString();
        }
    }
}
