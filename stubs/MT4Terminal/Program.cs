// Stand-in for the MetaTrader 4 terminal: it does only the terminal's part, the EAs' calls of the
// DLLs' [DllExport] functions, read from standard input one per line as "<dll> <function> [arguments]".
using System;
using System.Linq;
using System.Reflection;
using RGiesecke.DllExport;

namespace MT4Terminal
{
    public static class Program
    {
        static void Main()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                try
                {
                    Console.WriteLine(Call(line));
                }
                catch (Exception ex)
                {
                    Console.WriteLine("error: " + ex.Message);
                }
            }
            // the clients' threads are foreground threads
            Environment.Exit(0);
        }

        // the export of the DLL by its file name without .dll, the function by its export name, else its own name
        public static MethodInfo FindExport(string dll, string function)
        {
            return Assembly.Load(dll).GetTypes()
                .SelectMany(type => type.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .FirstOrDefault(method => method.GetCustomAttribute<DllExportAttribute>() is DllExportAttribute export
                    && (export.ExportName ?? method.Name) == function)
                ?? throw new ArgumentException("no function " + function + " in " + dll);
        }

        // "<dll> <function> [arguments]": the last argument takes the rest of the line
        public static string Call(string line)
        {
            string[] words = line.Split(new[] { ' ' }, 3);
            if (words.Length < 2)
            {
                throw new ArgumentException("expected <dll> <function> [arguments]");
            }
            MethodInfo export = FindExport(words[0], words[1]);
            ParameterInfo[] parameters = export.GetParameters();
            string[] arguments = words.Length > 2 ? words[2].Split(new[] { ' ' }, parameters.Length) : new string[0];
            if (arguments.Length < parameters.Length)
            {
                throw new ArgumentException(words[1] + " takes " + parameters.Length + " arguments");
            }
            object result = export.Invoke(null, parameters.Select(p => Convert.ChangeType(arguments[p.Position], p.ParameterType)).ToArray());
            return words[1] + " -> " + result;
        }
    }
}
