/*
 * Runs a command hidden and blocks until it exits. It returns the exit code, or
 * ERROR_INVALID_COMMAND when the process cannot be started or waited on.
 */
namespace AutoUpdate
{
    using System;
    using System.Diagnostics;

    public static class ExecuteProcess
    {
        public static int StartProcess(string cmd, string commandLineArgs = "")
        {
            int result = Constants.ERROR_INVALID_COMMAND;

            try
            {
                using Process p = Process.Start(new ProcessStartInfo(cmd, commandLineArgs)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                });

                p.WaitForExit();
                result = p.ExitCode;
            }
            catch (Exception)
            {
                // A process that itself exits with 1 gives the same result as a launch failure,
                // because that constant is also 1.
                result = Constants.ERROR_INVALID_COMMAND;
            }

            return result;
        }
    }
}
