using System.Diagnostics;
using System.IO;
using System.Reflection;

internal static class Check
{
    private static int Main(string[] args)
    {
        // args[0] is the assembly path and args[1] is the report file.
        Assembly assembly = Assembly.LoadFrom(args[0]);
        MethodInfo startBackend = assembly.GetType("ForgeDeskDesktop.MainWindow").GetMethod(
            "StartBackend",
            BindingFlags.NonPublic | BindingFlags.Static);
        Stopwatch stopwatch = Stopwatch.StartNew();
        // Static method, so no instance or arguments; the stopwatch measures how long this call
        // blocks.
        startBackend.Invoke(null, null);
        stopwatch.Stop();
        File.WriteAllText(args[1], "Production StartBackend returned after " + stopwatch.ElapsedMilliseconds + " ms.");
        // Exit code 0 if the call returned within 5000 ms, otherwise 1.
        return stopwatch.ElapsedMilliseconds < 5000 ? 0 : 1;
    }
}
