/* Stand-in for the Windows user32.dll and kernel32.dll calls that ForgeDeskDesktop makes, on systems
   other than Windows, where App.config maps both DLLs to this library. The hotkey and window calls
   report success. A job object keeps the ids of the processes assigned to it and, when its handle is
   closed with kill-on-job-close set, ends those processes. */
#include <signal.h>
#include <stdlib.h>
#include <sys/types.h>

typedef struct { pid_t process; int kill_on_close; int count; pid_t *processes; } Handle;

int RegisterHotKey(void *window, int id, unsigned modifiers, unsigned key) { return 1; }
int UnregisterHotKey(void *window, int id) { return 1; }
int SetForegroundWindow(void *window) { return 1; }

void *CreateJobObject(void *attributes, const void *name) { return calloc(1, sizeof(Handle)); }

/* Class 9 is the extended limit information, whose LimitFlags follow two 64-bit times. */
int SetInformationJobObject(Handle *job, int info_class, const char *information, unsigned length) {
  if (info_class == 9 && length >= 20) job->kill_on_close = (*(const unsigned *)(information + 16) & 0x2000) != 0;
  return 1;
}

void *OpenProcess(unsigned access, int inherit, int process_id) {
  Handle *process;
  if (kill(process_id, 0) != 0 || !(process = calloc(1, sizeof(Handle)))) return NULL;
  process->process = process_id;
  return process;
}

int AssignProcessToJobObject(Handle *job, Handle *process) {
  pid_t *processes = realloc(job->processes, (job->count + 1) * sizeof(pid_t));
  if (!processes) return 0;
  job->processes = processes;
  job->processes[job->count++] = process->process;
  return 1;
}

int CloseHandle(Handle *handle) {
  for (int index = 0; handle->kill_on_close && index < handle->count; index++) kill(handle->processes[index], SIGKILL);
  free(handle->processes);
  free(handle);
  return 1;
}
