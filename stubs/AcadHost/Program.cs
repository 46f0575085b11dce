// Example host for the plug-in on the CAD host's stand-in (not the real product). It loads the
// built plug-in, runs its IExtensionApplication.Initialize, then reads command names from
// standard input and runs the matching [CommandMethod]; each prompt takes the next input line.
// "SAVEAS <file>" writes the drawing. The end of input runs Terminate.
// Usage: mono AcadHost.exe [drawing-file]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

public static class Program
{
    public static int Main(string[] args)
    {
        var documents = AcApp.DocumentManager;
        documents.Open(args.Length > 0 ? args[0] : null);
        Autodesk.Windows.ComponentManager.CreateRibbon();
        var input = new HostInput(Console.In);
        Editor.Input = input;

        var plugin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BatchLayoutGeneratorPro.dll"));
        var commands = FindCommands(plugin);
        var appType = plugin.GetCustomAttribute<ExtensionApplicationAttribute>().Type;
        var app = (IExtensionApplication)Activator.CreateInstance(appType);
        app.Initialize();
        Console.WriteLine($"[host] {plugin.GetName().Name} loaded, {commands.Count} commands.");

        string line;
        while ((line = Editor.Input.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0) continue;
            Console.WriteLine("Command: " + line);
            if (line.StartsWith("SAVEAS ", StringComparison.OrdinalIgnoreCase))
            {
                documents.MdiActiveDocument.Database.SaveAs(line.Substring(7).Trim(), DwgVersion.Current);
                continue;
            }
            Run(line, commands);
            // Strings that buttons or the plug-in sent to the command line run next, as if typed:
            // a space ends the command name and each following word answers the next prompt.
            while (Document.CommandQueue.Count > 0)
            {
                var words = Document.CommandQueue.Dequeue().Replace("^C", string.Empty).Trim().Split(' ');
                input.Push(words.Skip(1));
                Run(words[0].TrimStart('_'), commands);
            }
            AcApp.RaiseIdle();
        }

        app.Terminate();
        Console.WriteLine("[host] Terminated.");
        return 0;
    }

    private static Dictionary<string, MethodInfo> FindCommands(Assembly plugin)
    {
        var found = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        Type[] types;
        // Types whose base class lives in an assembly this runtime lacks (WPF under Mono) are skipped.
        try { types = plugin.GetTypes(); }
        catch (ReflectionTypeLoadException ex) { types = ex.Types.Where(t => t != null).ToArray(); }
        foreach (var type in types)
        {
            try
            {
                foreach (var method in type.GetMethods())
                    foreach (var attr in method.GetCustomAttributes<CommandMethodAttribute>())
                        found[attr.GlobalName] = method;
            }
            catch (SystemException) { }
        }
        return found;
    }

    /// <summary>Standard input, preceded by answers that a sent command string carries.</summary>
    private sealed class HostInput : TextReader
    {
        private readonly TextReader _inner;
        private readonly Queue<string> _pending = new Queue<string>();

        public HostInput(TextReader inner) { _inner = inner; }

        public void Push(IEnumerable<string> lines)
        {
            foreach (var line in lines) _pending.Enqueue(line);
        }

        public override string ReadLine() => _pending.Count > 0 ? _pending.Dequeue() : _inner.ReadLine();
    }

    private static readonly Dictionary<Type, object> Instances = new Dictionary<Type, object>();

    private static void Run(string name, Dictionary<string, MethodInfo> commands)
    {
        if (!commands.TryGetValue(name, out var method))
        {
            Console.WriteLine($"Unknown command \"{name}\".");
            return;
        }
        object target = null;
        if (!method.IsStatic && !Instances.TryGetValue(method.DeclaringType, out target))
            Instances[method.DeclaringType] = target = Activator.CreateInstance(method.DeclaringType);
        try
        {
            method.Invoke(target, null);
        }
        catch (TargetInvocationException ex)
        {
            Console.WriteLine($"\n[host] {name} failed: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");
        }
        Console.WriteLine();
    }
}
