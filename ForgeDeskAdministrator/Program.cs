using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ForgeDeskAdministrator {
    internal static class Program {
        /// <summary>
        /// Serves its owner over standard input and output: the first line is the session secret, each
        /// later line one JSON request with that session and either a command or the id of one to cancel.
        /// Each result, or {id, error}, goes back as one JSON line; at the end of input it waits for the
        /// commands still running.
        /// </summary>
        private static int Main(string[] args) {
            if (args.Length == 1 && args[0] == "--self-test") { try { NativeCommand.SelfTest(); Console.WriteLine("ForgeDesk administrator self-test passed."); return 0; } catch (Exception error) { Console.Error.WriteLine("ForgeDesk administrator self-test failed: " + error); return 1; } }
            if (args.Length == 1 && args[0] == "--self-test-job-owner") { NativeCommand.TestJobOwner(); return 0; }
            string session = Console.In.ReadLine() ?? "", line; var identity = Environment.UserDomainName + "\\" + Environment.UserName;
            var running = new ConcurrentDictionary<string, NativeCommand>(); var commands = new List<Task>(); var output = new object();
            Action<object> write = value => { lock (output) { Console.Out.WriteLine(Encode(value)); Console.Out.Flush(); } };
            while ((line = Console.In.ReadLine()) != null) {
                if (line.Trim().Length == 0) continue;
                string id = "";
                try {
                    var request = Decode(line); var command = request.TryGetValue("command", out object rawCommand) ? rawCommand as Dictionary<string, object> : null; if (command != null) id = Text(command, "id");
                    if (!ConstantEqual(Text(request, "session"), session)) throw new UnauthorizedAccessException("The administrator session does not match.");
                    if (request.ContainsKey("cancel")) { if (running.TryGetValue(Text(request, "cancel"), out var target)) target.Cancel(); continue; }
                    if (command == null) throw new ArgumentException("The request has no command.");
                    var runner = new NativeCommand(); running[id] = runner;
                    commands.Add(Task.Run(() => { try { write(runner.Run(command, identity)); } catch (Exception error) { write(new { id, error = error.Message }); } finally { running.TryRemove(id, out _); runner.Dispose(); } }));
                } catch (Exception error) { write(new { id, error = error.Message }); }
            }
            Task.WaitAll(commands.ToArray());
            return 0;
        }
        internal static string Text(Dictionary<string, object> values, string name) { return values.TryGetValue(name, out object value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : ""; }
        /// <summary>
        /// Compares every character up to the longer length, so the time does not tell where the strings differ.
        /// </summary>
        internal static bool ConstantEqual(string a, string b) { int difference = a.Length ^ b.Length; for (int index = 0; index < Math.Max(a.Length, b.Length); index++) difference |= (index < a.Length ? a[index] : 0) ^ (index < b.Length ? b[index] : 0); return difference == 0; }
        internal static string Encode(object value) { return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(value); }
        internal static Dictionary<string, object> Decode(string text) { return (Dictionary<string, object>)new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.DeserializeObject(text); }
    }
}
