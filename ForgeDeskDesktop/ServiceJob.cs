using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace ForgeDeskDesktop {
  /// <summary>
  /// A named Job Object with kill-on-job-close: every process adopted into it ends when the job is
  /// released, also when the desktop itself dies.
  /// </summary>
  internal sealed class ServiceJob : IDisposable {
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern IntPtr CreateJobObject(IntPtr attributes, string name);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetInformationJobObject(IntPtr job, int infoClass, ref ExtendedLimitInformation information, uint length);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr OpenProcess(uint access, bool inherit, int processId);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
    private readonly object gate = new object();
    private IntPtr job;
    internal readonly string Name = "ForgeDesk.Services." + Guid.NewGuid().ToString("N");
    internal readonly string AdoptionPath;

    internal ServiceJob() {
      // The start script lists the ids of the processes it started in this file, one per line.
      AdoptionPath = Path.Combine(Program.DataPath, Name + ".pids");
      job = CreateJobObject(IntPtr.Zero, Name);
      if (job == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
      // Class 9 is the extended limit information; 0x2000 is kill-on-job-close.
      ExtendedLimitInformation limits = new ExtendedLimitInformation();
      limits.Basic.LimitFlags = 0x2000;
      if (!SetInformationJobObject(job, 9, ref limits, (uint)Marshal.SizeOf(typeof(ExtendedLimitInformation)))) {
        int error = Marshal.GetLastWin32Error();
        Dispose();
        throw new Win32Exception(error);
      }
    }

    internal void AdoptManifest() {
      if (!File.Exists(AdoptionPath)) return;
      foreach (string line in File.ReadAllLines(AdoptionPath)) {
        int processId;
        if (int.TryParse(line.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out processId)) Adopt(processId);
      }
      File.Delete(AdoptionPath);
    }

    internal void AdoptProcess(Process process) { Adopt(process.Id); }

    private void Adopt(int processId) {
      // 0x0101 is PROCESS_SET_QUOTA | PROCESS_TERMINATE, the rights AssignProcessToJobObject needs. A
      // process that has already exited cannot be opened and is skipped.
      IntPtr process = OpenProcess(0x0101, false, processId);
      if (process == IntPtr.Zero) return;
      try {
        lock (gate) {
          if (job != IntPtr.Zero && !AssignProcessToJobObject(job, process))
            throw new Win32Exception(Marshal.GetLastWin32Error(), "Could not take ownership of service process " + processId + ".");
        }
      } finally { CloseHandle(process); }
    }

    public void Dispose() { lock (gate) { if (job != IntPtr.Zero) { CloseHandle(job); job = IntPtr.Zero; } } }

    private struct BasicLimitInformation { internal long ProcessTime, JobTime; internal uint LimitFlags; internal UIntPtr Minimum, Maximum; internal uint ActiveProcessLimit; internal UIntPtr Affinity; internal uint PriorityClass, SchedulingClass; }
    private struct IoCounters { internal ulong ReadOperations, WriteOperations, OtherOperations, ReadBytes, WriteBytes, OtherBytes; }
    private struct ExtendedLimitInformation { internal BasicLimitInformation Basic; internal IoCounters Io; internal UIntPtr ProcessMemory, JobMemory, PeakProcess, PeakJob; }
  }
}
