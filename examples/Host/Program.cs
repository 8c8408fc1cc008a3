// Does the phone client's part: creates one plug-in and, for each line "Method|input0|input1|..."
// on standard input, calls that public method by name and prints what its task returned.
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Host
{
    static class Program
    {
        static void Main()
        {
            var plugin = new YsDynamics365Plugin.YsDynamics365Plugin();
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] fields = line.Split('|');
                MethodInfo method = plugin.GetType().GetMethod(fields[0]);
                ParameterInfo[] parameters = method.GetParameters();
                object[] args = parameters.Length == 0 ? new object[0]
                    : parameters[0].ParameterType == typeof(object[]) ? new object[] { fields.Skip(1).ToArray<object>() }
                    : new object[] { fields[1] };
                object result = ((Task<object>)method.Invoke(plugin, args)).Result;
                Console.WriteLine($"{fields[0]}: {result ?? "null"}");
            }
        }
    }
}
