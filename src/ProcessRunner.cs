using System.Diagnostics;
using System.Threading.Tasks;

namespace ProcessThreads
{
    public class ProcessRunner
    {
        /// <summary>
        /// Runs the tool with the argument string, capturing both streams, and returns whether its
        /// exit status equals the expected code.
        /// </summary>
        public bool RunProcess(
            string strTool,
            string strArguments,
            int intExpectedExitCode,
            out string strOutput,
            out string strError,
            out int intExitStatus)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(strTool, strArguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process process = Process.Start(startInfo))
            {
                // Both streams are read at once, so a full pipe cannot block the tool.
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                Task<string> error = process.StandardError.ReadToEndAsync();
                process.WaitForExit();
                strOutput = output.Result;
                strError = error.Result;
                intExitStatus = process.ExitCode;
            }
            return intExitStatus == intExpectedExitCode;
        }
    }
}
