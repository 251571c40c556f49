// The start program: the host's console in miniature (it stands in for the CAD host, which can't be had here).
// `CoreConsole.exe /i drawing.json /s script.scr` opens the drawing through the host stand-in (a new empty drawing
// without /i), loads Civil3D_IFC.dll, initializes its IExtensionApplication and runs the script: a line naming a
// command runs the method carrying [CommandMethod("name")], and the command's prompts read the lines that follow.
// QSAVE saves the drawing, SAVEAS saves it to the path on the next line, PICKFIRST makes the handles on the next
// line the pick-first set. A file dialog that a command shows takes the next line as its path (FileDialogs.cs).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace CoreConsole
{
    internal static class Program
    {
        static int Main(string[] args)
        {
            string drawingPath = null, scriptPath = null;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (string.Equals(args[i], "/i", StringComparison.OrdinalIgnoreCase)) drawingPath = args[++i];
                else if (string.Equals(args[i], "/s", StringComparison.OrdinalIgnoreCase)) scriptPath = args[++i];
            }
            if (scriptPath == null)
            {
                Console.WriteLine("Usage: CoreConsole.exe [/i drawing.json] /s script.scr");
                return 1;
            }
            Document document = drawingPath != null ? Application.DocumentManager.Open(drawingPath) : Application.DocumentManager.Add(null);
            using (TextReader script = File.OpenText(scriptPath))
            {
                Editor.Input = script;
                FileDialogs.AnswerFrom(script);
                RunScript(LoadPlugin(), document, script);
            }
            return 0;
        }

        /// <summary>Loads the plug-in, initializes its applications and returns its commands by global name.</summary>
        static Dictionary<string, MethodInfo> LoadPlugin()
        {
            string directory = Path.GetDirectoryName(typeof(Program).Assembly.Location);
            Assembly plugin = Assembly.LoadFrom(Path.Combine(directory, "Civil3D_IFC.dll"));
            foreach (Type type in plugin.GetTypes().Where(t => typeof(IExtensionApplication).IsAssignableFrom(t) && !t.IsAbstract))
                ((IExtensionApplication)Activator.CreateInstance(type, true)).Initialize();
            Dictionary<string, MethodInfo> commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (MethodInfo method in plugin.GetTypes().SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)))
            {
                CommandMethodAttribute command = method.GetCustomAttribute<CommandMethodAttribute>();
                if (command != null)
                    commands[command.GlobalName] = method;
            }
            return commands;
        }

        static void RunScript(Dictionary<string, MethodInfo> commands, Document document, TextReader script)
        {
            Dictionary<Type, object> instances = new Dictionary<Type, object>();
            string line;
            while ((line = script.ReadLine()) != null)
            {
                string name = line.Trim();
                if (name.Length == 0 || name.StartsWith(";"))
                    continue;
                Console.WriteLine("Command: " + name);
                if (string.Equals(name, "QSAVE", StringComparison.OrdinalIgnoreCase))
                    document.Database.SaveAs(document.Database.Filename, DwgVersion.Current);
                else if (string.Equals(name, "SAVEAS", StringComparison.OrdinalIgnoreCase))
                    document.Database.SaveAs(script.ReadLine()?.Trim(), DwgVersion.Current);
                else if (string.Equals(name, "PICKFIRST", StringComparison.OrdinalIgnoreCase))
                    document.PickFirst = (script.ReadLine() ?? "").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries)
                        .Select(h => new ObjectId(document.Database, Convert.ToInt64(h, 16))).ToArray();
                else if (commands.TryGetValue(name, out MethodInfo method))
                {
                    object instance = null;
                    if (!method.IsStatic && !instances.TryGetValue(method.DeclaringType, out instance))
                        instances[method.DeclaringType] = instance = Activator.CreateInstance(method.DeclaringType, true);
                    try
                    {
                        method.Invoke(instance, null);
                    }
                    catch (TargetInvocationException e)
                    {
                        Console.WriteLine("Command " + name + " failed: " + e.InnerException);
                    }
                }
                else
                    Console.WriteLine("Unknown command: " + name);
            }
        }
    }
}
