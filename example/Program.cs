using System;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;
using Grading.Civil;

namespace Grading.Example
{
    /// <summary>
    /// Делает за AutoCAD его часть: новый чертёж, загрузка плагина как по NETLOAD, затем
    /// команды по именам из стандартного ввода, после каждой — простой (Idle).
    /// </summary>
    static class Program
    {
        static void Main()
        {
            var doc = Application.DocumentManager.Add("acad.dwt");
            new PluginApp().Initialize();
            // Команды плагина по глобальному имени, как их регистрирует AutoCAD. Типы палитры
            // (WPF) в Mono не загружаются — берутся остальные.
            Type[] types;
            try { types = typeof(PluginApp).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException ex) { types = ex.Types; }
            var commands = types.Where(t => t != null)
                .SelectMany(t => t.GetMethods())
                .Select(m => (Method: m, Attr: m.GetCustomAttribute<CommandMethodAttribute>()))
                .Where(x => x.Attr != null)
                .ToDictionary(x => x.Attr.GlobalName, x => x.Method, StringComparer.OrdinalIgnoreCase);
            while (true)
            {
                Console.Write("\nКоманда: ");
                var name = Console.ReadLine();
                if (name == null) break;
                name = name.Trim();
                if (name.Length == 0) continue;
                if (!commands.TryGetValue(name, out var method))
                {
                    Console.Write($"\nНеизвестная команда «{name}».");
                    continue;
                }
                doc.CommandInProgress = name;
                try { method.Invoke(Activator.CreateInstance(method.DeclaringType), null); }
                catch (TargetInvocationException ex) { Console.Write($"\nОшибка команды {name}: {ex.InnerException.Message}"); }
                finally { doc.CommandInProgress = ""; }
                Application.RaiseIdle();
            }
            Console.WriteLine();
        }
    }
}
