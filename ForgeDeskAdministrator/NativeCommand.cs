using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace ForgeDeskAdministrator {
    internal sealed class NativeCommand : IDisposable {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool CreateProcess(string application, StringBuilder command, IntPtr processSecurity, IntPtr threadSecurity, bool inherit, uint flags, IntPtr environment, string directory, ref StartupInfo startup, out ProcessInformation information);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern IntPtr CreateFile(string path, uint access, uint share, ref SecurityAttributes security, uint disposition, uint flags, IntPtr template);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool CreatePipe(out IntPtr read, out IntPtr write, ref SecurityAttributes attributes, uint size);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetHandleInformation(IntPtr handle, uint mask, uint flags);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern uint ResumeThread(IntPtr thread);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool TerminateProcess(IntPtr process, uint code);
        [DllImport("kernel32.dll")] private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
        [DllImport("kernel32.dll")] private static extern bool GetExitCodeProcess(IntPtr process, out uint code);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern IntPtr CreateJobObject(IntPtr attributes, string name);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetInformationJobObject(IntPtr job, int infoClass, ref ExtendedLimitInformation information, uint length);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
        [DllImport("kernel32.dll", SetLastError = true)] private static extern bool TerminateJobObject(IntPtr job, uint code);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
        private sealed class Capture { internal bool Truncated; internal string Text = ""; }
        private const int OutputLimit = 262144; private readonly object gate = new object(); private IntPtr job; private bool cancelled;
        /// <summary>
        /// 0x4c7 becomes the exit code of every process in the job, which separates cancellation
        /// from a timeout (0x5b4). Cancelling before the job exists only sets the flag, and Run
        /// then refuses to start.
        /// </summary>
        internal Action<uint> Started; internal void Cancel() { lock (gate) { cancelled = true; if (job != IntPtr.Zero) TerminateJobObject(job, 0x4c7); } }
        public void Dispose() { lock (gate) { if (job != IntPtr.Zero) { CloseHandle(job); job = IntPtr.Zero; } } }
        internal object Run(Dictionary<string, object> input, string identity) {
            string id = Program.Text(input, "id"), task = Program.Text(input, "taskId"); string cwd = Program.Text(input, "cwd");
            string script = Program.Text(input, "script"), executable = Program.Text(input, "executable");
            // The id may be 1 to 160 characters and the task id 1 to 200; both are echoed back in
            // the result.
            if (id.Length == 0 || id.Length > 160 || task.Length == 0 || task.Length > 200) throw new ArgumentException("The administrator command must identify its task.");
            if (!Path.IsPathRooted(cwd) || !Directory.Exists(cwd)) throw new ArgumentException("The administrator working directory does not exist.");
            var arguments = new List<string>();
            // A script always runs through the system Windows PowerShell, with UTF-8 output set
            // first so that Drain's UTF-8 decoding matches. The script goes in as UTF-16LE Base64
            // through -EncodedCommand, which avoids any quoting of the script text. Arguments are
            // only read when there is no script, so a script combined with arguments silently
            // drops the arguments.
            if (script.Length > 0) { if (executable.Length > 0) throw new ArgumentException("Choose a script or executable."); executable = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe"); arguments.AddRange(new[] { "-NoLogo", "-NoProfile", "-NonInteractive", "-EncodedCommand", Convert.ToBase64String(Encoding.Unicode.GetBytes("[Console]::OutputEncoding = [System.Text.UTF8Encoding]::new($false);\n" + script)) }); } else if (input.TryGetValue("arguments", out object rawArguments)) foreach (object arg in (System.Collections.IEnumerable)rawArguments) { if (!(arg is string)) throw new ArgumentException("Arguments must be strings."); arguments.Add((string)arg); }
            if (!Path.IsPathRooted(executable) || !File.Exists(executable)) throw new ArgumentException("The administrator executable does not exist at an absolute path.");
            var commandLine = new StringBuilder(Quote(executable)); foreach (string argument in arguments) { if (argument.IndexOf('\0') >= 0) throw new ArgumentException("Invalid command argument."); commandLine.Append(' ').Append(Quote(argument)); }
            // CreateProcess accepts at most 32767 characters including the terminating NUL, so the
            // length must stay below that.
            if (commandLine.Length >= 32767) throw new ArgumentException("The administrator command exceeds the Windows command-line limit.");
            // The timeout must be between 100 ms and 30 minutes; a missing timeoutMs key throws
            // KeyNotFoundException rather than ArgumentException.
            int timeout = Convert.ToInt32(input["timeoutMs"], CultureInfo.InvariantCulture); if (timeout < 100 || timeout > 1800000) throw new ArgumentException("Invalid administrator timeout.");
            // The child starts from this process's own environment, keyed case-insensitively as
            // Windows names are. The sorted order is also the order the environment block expects.
            var environment = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase); foreach (System.Collections.DictionaryEntry entry in Environment.GetEnvironmentVariables()) environment[Convert.ToString(entry.Key, CultureInfo.InvariantCulture)] = Convert.ToString(entry.Value, CultureInfo.InvariantCulture);
            // Inherited FORGEDESK_ variables are stripped before the caller's values are merged
            // in, so a caller can still set such a name explicitly through env.
            var reserved = new List<string>(); foreach (string name in environment.Keys) if (name.StartsWith("FORGEDESK_", StringComparison.OrdinalIgnoreCase)) reserved.Add(name);
            foreach (string name in reserved) environment.Remove(name);
            if (input.TryGetValue("env", out object rawEnvironment)) foreach (var entry in (Dictionary<string, object>)rawEnvironment) { if (entry.Key.Length == 0 || entry.Key.IndexOfAny(new[] { '=', '\0' }) >= 0 || !(entry.Value is string) || ((string)entry.Value).IndexOf('\0') >= 0) throw new ArgumentException("Invalid command environment."); environment[entry.Key] = (string)entry.Value; }
            // Each entry ends in a NUL and the block ends in one extra NUL; the 0x400 creation
            // flag tells CreateProcess that this block is Unicode.
            var block = new StringBuilder(); foreach (var entry in environment) block.Append(entry.Key).Append('=').Append(entry.Value).Append('\0'); block.Append('\0');
            IntPtr environmentPointer = Marshal.StringToHGlobalUni(block.ToString()), outputRead = IntPtr.Zero, outputWrite = IntPtr.Zero, errorRead = IntPtr.Zero, errorWrite = IntPtr.Zero, nul = IntPtr.Zero;
            var process = new ProcessInformation();
            DateTime started = DateTime.UtcNow; string startedAt = started.ToString("o");
            try {
                var security = new SecurityAttributes { Length = Marshal.SizeOf(typeof(SecurityAttributes)), Inherit = true };
                if (!CreatePipe(out outputRead, out outputWrite, ref security, 0) || !CreatePipe(out errorRead, out errorWrite, ref security, 0)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                // Clearing the inherit flag (mask 1) on the read ends keeps the child from
                // inheriting them, since inherit is true for all handles here; otherwise the pipe
                // could never reach end of file.
                if (!SetHandleInformation(outputRead, 1, 0) || !SetHandleInformation(errorRead, 1, 0)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                // Standard input is the NUL device opened for read with shared read/write, so a
                // program that reads input sees end of file instead of hanging.
                nul = CreateFile("NUL", 0x80000000, 3, ref security, 3, 0, IntPtr.Zero); if (nul == new IntPtr(-1)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                // 0x100 makes CreateProcess use the three standard handles set here.
                var startup = new StartupInfo { Size = Marshal.SizeOf(typeof(StartupInfo)), Flags = 0x100, StandardInput = nul, StandardOutput = outputWrite, StandardError = errorWrite };
                // Creation, job assignment and resume all run under the lock, so Cancel either
                // sees no job and marks the run cancelled before start, or terminates a job that
                // already holds the process. Suspended creation (0x4) keeps the process from
                // spawning children before AssignProcessToJobObject, so every descendant lands in
                // the job. 0x2000 is kill-on-job-close, which ends the whole tree once the last
                // job handle closes, including when this helper itself dies.
                lock (gate) { if (cancelled) throw new OperationCanceledException("Administrator command was cancelled before starting."); job = CreateJobObject(IntPtr.Zero, null); if (job == IntPtr.Zero) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()); var limits = new ExtendedLimitInformation(); limits.Basic.LimitFlags = 0x2000; if (!SetInformationJobObject(job, 9, ref limits, (uint)Marshal.SizeOf(typeof(ExtendedLimitInformation)))) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()); if (!CreateProcess(executable, commandLine, IntPtr.Zero, IntPtr.Zero, true, 0x08000004 | 0x00000400, environmentPointer, cwd, ref startup, out process)) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()); if (!AssignProcessToJobObject(job, process.Process)) { TerminateProcess(process.Process, 1); throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error(), "Could not establish administrator command ownership."); } if (ResumeThread(process.Thread) == uint.MaxValue) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()); if (Started != null) Started(process.ProcessId); }
                // The parent's copies of the write ends must close, or the readers never see end
                // of file after the child exits and Drain would block until the five-second wait
                // gives up.
                CloseHandle(outputWrite); outputWrite = IntPtr.Zero; CloseHandle(errorWrite); errorWrite = IntPtr.Zero;
                // Ownership of the read handles passes to Drain, whose SafeFileHandle closes them;
                // zeroing them here stops the finally block from closing them a second time.
                var outputHandle = outputRead; var errorHandle = errorRead; outputRead = IntPtr.Zero; errorRead = IntPtr.Zero;
                Task<Capture> outputTask = Task.Run(() => Drain(outputHandle)), errorTask = Task.Run(() => Drain(errorHandle));
                // After a timeout the whole job is terminated, not just the root process, so
                // children cannot keep the pipes open. The follow-up wait of up to 5000 ms lets
                // the exit code settle; if it never does, rawExit can still hold the still-active
                // status value rather than a real code.
                bool timedOut = WaitForSingleObject(process.Process, (uint)timeout) == 0x00000102; uint rawExit = 1; lock (gate) { if (timedOut) TerminateJobObject(job, 0x000005b4); } WaitForSingleObject(process.Process, 5000); GetExitCodeProcess(process.Process, out rawExit);
                // Closing the job here, before waiting on the drains, triggers kill-on-close for
                // any descendant still holding a pipe handle, which lets the readers reach end of
                // file.
                Dispose();
                // Readers that have not finished within 5000 ms are abandoned, and the result is
                // reported as truncated rather than blocking the caller.
                bool complete = Task.WaitAll(new Task[] { outputTask, errorTask }, 5000);
                var output = outputTask.IsCompleted ? outputTask.Result : new Capture { Truncated = true };
                var error = errorTask.IsCompleted ? errorTask.Result : new Capture { Truncated = true };
                return new { id, taskId = task, exitCode = (long)rawExit, stdout = output.Text, stderr = error.Text, timedOut, cancelled, truncated = !complete || output.Truncated || error.Truncated, startedAt, finishedAt = DateTime.UtcNow.ToString("o"), executedBy = identity };
            } finally {
                // Dispose runs again here for early failures; it has no effect once the job handle
                // is already zero.
                Dispose(); Marshal.FreeHGlobal(environmentPointer);
                // Entries that were never opened stay zero, and -1 is the failed CreateFile value,
                // so neither is closed.
                foreach (var handle in new[] { outputRead, outputWrite, errorRead, errorWrite, nul, process.Process, process.Thread }) if (handle != IntPtr.Zero && handle != new IntPtr(-1)) CloseHandle(handle);
            }
        }
        /// <summary>
        /// Reads until end of file even after the cap is reached, so the child never blocks on a
        /// full pipe. Text is kept only up to OutputLimit characters (UTF-16 units, not bytes);
        /// with 300000 characters written, 262144 are kept and Truncated is set.
        /// </summary>
        private static Capture Drain(IntPtr handle) { var capture = new Capture(); var text = new StringBuilder(); using (var safe = new SafeFileHandle(handle, true)) using (var stream = new FileStream(safe, FileAccess.Read)) using (var reader = new StreamReader(stream, Encoding.UTF8, true)) { char[] buffer = new char[4096]; int count; while ((count = reader.Read(buffer, 0, buffer.Length)) > 0) { int allowed = Math.Min(count, Math.Max(0, OutputLimit - text.Length)); if (allowed > 0) text.Append(buffer, 0, allowed); if (allowed < count) capture.Truncated = true; } } capture.Text = text.ToString(); return capture; }
        /// <summary>
        /// Builds one argument for the usual Windows command-line parsing rules. Backslashes count
        /// as literal unless they come before a quote: before an embedded quote they are doubled
        /// plus one escape, and before the closing quote they are doubled. For example, a\ becomes
        /// "a\\" and a"b becomes "a\"b".
        /// </summary>
        internal static string Quote(string value) {
            var argument = new StringBuilder("\""); int slashes = 0;
            foreach (char character in value) { if (character == '\\') slashes++; else if (character == '"') { argument.Append('\\', slashes * 2 + 1).Append('"'); slashes = 0; } else { argument.Append('\\', slashes).Append(character); slashes = 0; } }
            return argument.Append('\\', slashes * 2).Append('"').ToString();
        }
        internal static void SelfTest() {
            if (!Program.ConstantEqual("test", "test") || Program.ConstantEqual("test", "tesu") || Program.ConstantEqual("test", "testx")) throw new Exception("Session comparison test failed.");
            if (Quote("a\\") != "\"a\\\\\"" || Quote("a\"b") != "\"a\\\"b\"") throw new Exception("Windows argument encoding test failed.");
            var root = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            var command = new Dictionary<string, object> { { "id", "self-test" }, { "taskId", "self-test" }, { "cwd", root }, { "script", "[Console]::Out.Write('helper-output'); [Console]::Error.Write('helper-error'); exit 7" }, { "timeoutMs", 10000 } };
            using (var runner = new NativeCommand()) { var result = Program.Decode(Program.Encode(runner.Run(command, "self-test"))); if (Program.Text(result, "stdout") != "helper-output" || Program.Text(result, "stderr") != "helper-error" || Program.Text(result, "exitCode") != "7") throw new Exception("Native output/exit-code test failed."); }
            command["script"] = "Start-Sleep -Seconds 10"; command["timeoutMs"] = 200;
            using (var runner = new NativeCommand()) { var timed = Program.Decode(Program.Encode(runner.Run(command, "self-test"))); if (!Convert.ToBoolean(timed["timedOut"])) throw new Exception("Native timeout test failed."); }
            command["script"] = "[Console]::Out.Write(('x' * 300000))"; command["timeoutMs"] = 10000;
            using (var runner = new NativeCommand()) { var bounded = Program.Decode(Program.Encode(runner.Run(command, "self-test"))); if (!Convert.ToBoolean(bounded["truncated"]) || Program.Text(bounded, "stdout").Length != OutputLimit) throw new Exception("Native output bound test failed."); }
            command["script"] = "Start-Sleep -Seconds 10"; command["timeoutMs"] = 10000;
            Task<object> cancelled; using (var runner = new NativeCommand()) { using (var started = new System.Threading.ManualResetEvent(false)) { runner.Started = id => started.Set(); cancelled = Task.Run(() => runner.Run(command, "self-test")); if (!started.WaitOne(5000)) throw new Exception("Native cancellation fixture did not start."); runner.Cancel(); if (!cancelled.Wait(5000) || !Convert.ToBoolean(Program.Decode(Program.Encode(cancelled.Result))["cancelled"])) throw new Exception("Native cancellation test failed."); } }
            command["script"] = "$child = Start-Process -FilePath ([Diagnostics.Process]::GetCurrentProcess().MainModule.FileName) -ArgumentList '-NoProfile -NonInteractive -Command Start-Sleep -Seconds 30' -WindowStyle Hidden -PassThru; [Console]::Out.Write($child.Id); Start-Sleep -Seconds 30"; command["timeoutMs"] = 2000;
            // The descendant counts as ended if it exits within three seconds of the timeout, or
            // if it is already gone when GetProcessById throws ArgumentException.
            using (var runner = new NativeCommand()) { var result = Program.Decode(Program.Encode(runner.Run(command, "self-test"))); if (!Convert.ToBoolean(result["timedOut"]) || !int.TryParse(Program.Text(result, "stdout"), out int childId)) throw new Exception("Native descendant fixture did not launch."); try { var child = Process.GetProcessById(childId); using(child) { if (!child.WaitForExit(3000)) throw new Exception("Native timeout left an owned descendant alive."); } } catch(ArgumentException) {} }
            // A separate helper process owns the job, so killing it checks that kill-on-close ends
            // the command once the owner's handle disappears.
            var owner = Process.Start(new ProcessStartInfo(Process.GetCurrentProcess().MainModule.FileName, "--self-test-job-owner") { UseShellExecute = false, CreateNoWindow = true, WindowStyle = ProcessWindowStyle.Hidden, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) });
            try { var firstLine = owner.StandardOutput.ReadLineAsync(); if (!firstLine.Wait(5000) || !int.TryParse(firstLine.Result, out int childId)) throw new Exception("Native owner-crash fixture did not start."); var child = Process.GetProcessById(childId); using(child) { owner.Kill(); if (!owner.WaitForExit(3000) || !child.WaitForExit(3000)) throw new Exception("An owned command survived its Job Object owner's exit."); } } finally { if (!owner.HasExited) owner.Kill(); owner.Dispose(); }
        }
        /// <summary>
        /// Fixture started by SelfTest with --self-test-job-owner. It prints the command's process
        /// id as its first output line, then blocks until it is killed.
        /// </summary>
        internal static void TestJobOwner() {
            var command = new Dictionary<string, object> { { "id", "owner-fixture" }, { "taskId", "self-test" }, { "cwd", Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName) }, { "script", "Start-Sleep -Seconds 30" }, { "timeoutMs", 30000 } };
            using (var runner = new NativeCommand()) { runner.Started = id => { Console.Out.WriteLine(id.ToString(CultureInfo.InvariantCulture)); Console.Out.Flush(); }; runner.Run(command, "self-test"); }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct StartupInfo { internal int Size; internal string Reserved, Desktop, Title; internal uint X, Y, XSize, YSize, XCountChars, YCountChars, FillAttribute, Flags; internal ushort ShowWindow, Reserved2; internal IntPtr ReservedPointer, StandardInput, StandardOutput, StandardError; }
        private struct ProcessInformation { internal IntPtr Process, Thread; internal uint ProcessId, ThreadId; }
        private struct SecurityAttributes { internal int Length; internal IntPtr SecurityDescriptor; [MarshalAs(UnmanagedType.Bool)] internal bool Inherit; }
        private struct BasicLimitInformation { internal long ProcessTime, JobTime; internal uint LimitFlags; internal UIntPtr Minimum, Maximum; internal uint ActiveProcessLimit; internal UIntPtr Affinity; internal uint PriorityClass, SchedulingClass; }
        private struct IoCounters { internal ulong ReadOperations, WriteOperations, OtherOperations, ReadBytes, WriteBytes, OtherBytes; }
        private struct ExtendedLimitInformation { internal BasicLimitInformation Basic; internal IoCounters Io; internal UIntPtr ProcessMemory, JobMemory, PeakProcess, PeakJob; }
    }
}
