using System;
using System.IO;
using System.Reflection;

namespace ObnoDex.Tests
{
    // Runs the private Main of a referenced console program as the program would run: exit code (0 for a void Main) and console output.
    public static class ConsoleProgram
    {
        public static int Run(string assemblyName, string typeName, out string output, params string[] args)
        {
            MethodInfo main = Assembly.Load(assemblyName).GetType(typeName, true).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            TextWriter console = Console.Out;
            StringWriter writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                return (int?)main.Invoke(null, new object[] { args }) ?? 0;
            }
            finally
            {
                Console.SetOut(console);
                output = writer.ToString();
            }
        }
    }
}
