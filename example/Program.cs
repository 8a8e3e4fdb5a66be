// The station program's part: creates MESHelper and calls one of its public methods by name, late-bound as a
// COM client calls through IDispatch. Usage: Example METHOD [INPUT ...]; a string[] input is one comma-separated argument.
// Prints the return value, then each out value with its parameter's name; exits 0 on true, 1 on false,
// 2 on an unknown method or without MES_CONNECTION (no run goes to the address written in MESHelper).
using System;
using System.Reflection;
using SydaDor.eMES.DLLService;

class Program
{
    static int Main(string[] args)
    {
        // The check runs before anything else, so a missing setting never reaches a database call.
        if (Environment.GetEnvironmentVariable("MES_CONNECTION") == null)
        {
            Console.WriteLine("MES_CONNECTION未设置");
            return 2;
        }
        MESHelper helper = new MESHelper();
        // GetMethod by name alone throws AmbiguousMatchException if the name is overloaded.
        MethodInfo method = args.Length > 0 ? typeof(MESHelper).GetMethod(args[0]) : null;
        if (method == null)
        {
            Console.WriteLine("未知的方法: " + (args.Length > 0 ? args[0] : ""));
            return 2;
        }

        ParameterInfo[] parameters = method.GetParameters();
        object[] values = new object[parameters.Length];
        int next = 1;
        for (int i = 0; i < parameters.Length; i++)
        {
            if (parameters[i].IsOut)
                continue;
            string input = next < args.Length ? args[next] : "";
            next++;
            // Missing inputs become "", so every input parameter gets a value. For example,
            // "3.3V,ok:1" becomes { "3.3V", "ok:1" } for a string[] parameter.
            values[i] = parameters[i].ParameterType == typeof(string[]) ? (object)input.Split(',') : input;
        }

        // Out slots stay null going in; Invoke writes the out values back into this array, and the
        // loop below reads them from there.
        bool result = (bool)method.Invoke(helper, values);
        Console.WriteLine(result);
        for (int i = 0; i < parameters.Length; i++)
        {
            if (parameters[i].IsOut)
                Console.WriteLine(parameters[i].Name + "=" + values[i]);
        }
        return result ? 0 : 1;
    }
}
