/*
 * Returns the first process other than the current one that has the given name, or the current
 * process's own name when none is given, or null when there is no such process.
 */
using System.Diagnostics;

namespace WelneVia
{
    public static class ProcessHelper
    {
        public static Process GetRunningInstance(string processName = null)
        {
            var currentProcess = Process.GetCurrentProcess();

            if (string.IsNullOrWhiteSpace(processName))
            {
                processName = currentProcess.ProcessName;
            }

            // The order of the returned array is not defined, so with several matches any one of
            // them may be returned.
            var processList = Process.GetProcessesByName(processName);

            foreach (var process in processList)
            {
                if (process.Id != currentProcess.Id)
                {
                    return process;
                }
            }

            return null;
        }
    }
}
