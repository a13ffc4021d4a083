// Does what Electron and edge-js do for the back end: creates one CefQueryWrapper and calls Invoke
// for each line "Command {json}" read from standard input, printing what comes back and what is
// pushed to the payload. Usage: mono Host.exe [database file]
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Threading.Tasks;
using Newtonsoft.Json;
using JALREREN.Electron.Wrapper;

namespace Host
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length > 0)
            {
                Constants.SQLiteFullPath = args[0];
            }
            CefQueryWrapper wrapper = new CefQueryWrapper();
            Func<object, Task<object>> print = pushed =>
            {
                Console.WriteLine("pushed " + JsonConvert.SerializeObject(pushed));
                return Task.FromResult<object>(null);
            };
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }
                int space = line.IndexOf(' ');
                string command = space < 0 ? line : line.Substring(0, space);
                // A JS object with a notify function reaches .NET as an expando; a JS function as a delegate.
                IDictionary<string, object> subscriber = new ExpandoObject();
                subscriber["notify"] = print;
                IDictionary<string, object> input = new ExpandoObject();
                input["command"] = command;
                input["request"] = space < 0 ? null : line.Substring(space + 1);
                input["payload"] = command == "GetStatus" ? (object)subscriber : print;
                try
                {
                    Console.WriteLine(command + " " + JsonConvert.SerializeObject(wrapper.Invoke(input).Result));
                }
                catch (AggregateException e)
                {
                    Console.WriteLine(command + " failed: " + e.InnerException.Message);
                }
            }
            // The connection-status thread of GetStatus would keep the process alive.
            Environment.Exit(0);
        }
    }
}
