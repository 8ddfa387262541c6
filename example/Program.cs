// The start: does AutoCAD's part for the add-in, as NETLOAD and the command line would. Opens one
// empty drawing, loads RenreBex.dll, calls Initialize() of its extension application, raises the
// ribbon's ItemInitialized once, then reads standard input: a line names a command, the lines
// after it answer that command's prompts. PLINE and 3DPOLY are AutoCAD's own, so there is
// something to pick.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.Windows;

namespace RenreBex.Example
{
    internal static class Program
    {
        private static readonly Dictionary<string, MethodInfo> Commands = new Dictionary<string, MethodInfo>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<(Document, Type), object> Instances = new Dictionary<(Document, Type), object>();

        private static void Main()
        {
            Document document = Application.DocumentManager.Add("acad.dwt");
            document.Editor.InputSource = Console.ReadLine;
            Document.CommandRunner = Run;
            ComponentManager.Ribbon = new RibbonControl();

            // NETLOAD: the extension application first, then the ribbon hook, then the commands.
            Assembly addIn = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RenreBex.dll"));
            Console.WriteLine("NETLOAD " + addIn.Location);
            foreach (var app in addIn.GetCustomAttributes<ExtensionApplicationAttribute>())
                Try("Initialize", () => ((IExtensionApplication)Activator.CreateInstance(app.Type)).Initialize());
            Try("ItemInitialized", () => ComponentManager.RaiseItemInitialized(ComponentManager.Ribbon));
            Console.WriteLine("Ribbon tabs: " + string.Join(", ", ComponentManager.Ribbon.Tabs.Select(tab => tab.Title)));

            // AutoCAD looks only in the [assembly: CommandClass] types when the assembly has any.
            Type[] classes = addIn.GetCustomAttributes<CommandClassAttribute>().Select(a => a.Type).ToArray();
            if (classes.Length == 0)
                try { classes = addIn.GetExportedTypes(); }
                catch (ReflectionTypeLoadException e) { classes = e.Types.Where(t => t != null && t.IsPublic).ToArray(); } // WPF views can't load here
            foreach (Type type in classes.Where(HasLoadableMethods))
                foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
                    try
                    {
                        foreach (var command in method.GetCustomAttributes<CommandMethodAttribute>())
                            Commands[command.GlobalName] = method;
                    }
                    catch (FileNotFoundException) { } // Mono can't read a signature that names WPF; no command has one
            Console.WriteLine("Commands registered: " + string.Join(", ", Commands.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase)));

            while (true)
            {
                Console.Write("\nCommand: ");
                string line = Console.ReadLine();
                if (line == null) break;
                Console.WriteLine(line);
                if (line.Trim().Length > 0) Run(document, line.Trim());
            }
            Console.WriteLine();
        }

        private static void Run(Document document, string name)
        {
            if (name.Equals("PLINE", StringComparison.OrdinalIgnoreCase)) Try(name, () => Draw(document, false));
            else if (name.Equals("3DPOLY", StringComparison.OrdinalIgnoreCase)) Try(name, () => Draw(document, true));
            else if (!Commands.TryGetValue(name, out MethodInfo method)) Console.WriteLine($"Unknown command \"{name.ToUpperInvariant()}\".");
            else Try(name, () =>
            {
                // One instance per class and document, as AutoCAD keeps them; static methods run directly.
                object target = null;
                if (!method.IsStatic && !Instances.TryGetValue((document, method.DeclaringType), out target))
                    Instances[(document, method.DeclaringType)] = target = Activator.CreateInstance(method.DeclaringType);
                method.Invoke(target, null);
            });
        }

        /// <summary>False for a type Mono can't lay out because a virtual method's signature names WPF; no command class is one.</summary>
        private static bool HasLoadableMethods(Type type)
        {
            try { return type.GetMethods().Length >= 0; }
            catch (TypeLoadException) { return false; }
        }

        /// <summary>A failure prints its exception, as AutoCAD does, and the host goes on.</summary>
        private static void Try(string what, Action action)
        {
            try { action(); }
            catch (System.Exception e)
            {
                while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
                Console.WriteLine($"\n{what} failed: {e}");
            }
        }

        /// <summary>PLINE / 3DPOLY: points until an empty line; C closes. Prints the handle made.</summary>
        private static void Draw(Document document, bool in3d)
        {
            Editor editor = document.Editor;
            var points = new Point3dCollection();
            bool closed = false;
            PromptPointResult result = editor.GetPoint(in3d ? "\nSpecify start point of polyline: " : "\nSpecify start point: ");
            while (result.Status == PromptStatus.OK)
            {
                points.Add(result.Value);
                var options = new PromptPointOptions(in3d ? "\nSpecify endpoint of line or " : "\nSpecify next point or ")
                {
                    AllowNone = true, UseBasePoint = true, BasePoint = result.Value, AppendKeywordsToMessage = true
                };
                options.Keywords.Add("Close");
                result = editor.GetPoint(options);
                closed = result.Status == PromptStatus.Keyword;
            }
            if (points.Count < 2) return;

            Curve curve = in3d ? new Polyline3d(Poly3dType.SimplePoly, points, closed) : (Curve)new Polyline { Closed = closed };
            if (curve is Polyline polyline)
                for (int i = 0; i < points.Count; i++) polyline.AddVertexAt(i, new Point2d(points[i].X, points[i].Y), 0, 0, 0);
            Database database = document.Database;
            using (Transaction transaction = database.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, OpenMode.ForWrite);
                space.AppendEntity(curve);
                transaction.AddNewlyCreatedDBObject(curve, true);
                transaction.Commit();
            }
            editor.WriteMessage($"\nHandle: {curve.Handle}");
        }
    }
}
