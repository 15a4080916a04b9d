/*
 * Removes a driver package from the Windows driver store by running pnputil. Main first lists the
 * installed packages with /enum-drivers. It scans that text for the package whose original name is
 * wdi.inf to get its published name, then passes that name to /delete-driver with /uninstall
 * /force. RunCommand throws when pnputil exits nonzero. Only the delete call sits inside the try,
 * so an exception from the enumeration leaves Main uncaught.
 */
using System;
using System.Diagnostics;
using System.Text;
using Microsoft.Win32;

namespace Uninstall
{
    internal class Program
    {
        private static void Main()
        {
            CheckGuidInRegistry();

            var enumOutput = RunCommand("/enum-drivers");
            // Null when no package has this original name; nothing is then deleted.
            var deletionTarget = GetPublishedName(enumOutput, "wdi.inf");
            if (deletionTarget == null)
            {
                Console.WriteLine("Not found: wdi.inf");
                return;
            }

            try
            {
                Console.WriteLine($"Found: {deletionTarget}");
                var deleteOutput = RunCommand($"/delete-driver {deletionTarget} /uninstall /force");
                Console.WriteLine("Delete Result:");
                Console.WriteLine(deleteOutput);
            }
            catch (Exception e)
            {
                Console.WriteLine($"Exception:{e}");
            }
        }

        /// <summary>
        /// Runs pnputil with the given arguments and returns its standard output; a nonzero exit
        /// code turns the collected standard error into an exception.
        /// </summary>
        private static string RunCommand(string arguments)
        {
            // A 32-bit process on 64-bit Windows is redirected from System32 to SysWOW64;
            // Sysnative reaches the 64-bit pnputil instead. 32-bit Windows has no Sysnative.
            string pnputilPath = Environment.Is64BitProcess || !Environment.Is64BitOperatingSystem
                ? @"C:\Windows\System32\pnputil.exe"
                : @"C:\Windows\Sysnative\pnputil.exe";

            var startInfo = new ProcessStartInfo
            {
                FileName = pnputilPath,
                Arguments = arguments,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            var output = new StringBuilder();
            var error = new StringBuilder();

            using (var process = new Process())
            {
                process.StartInfo = startInfo;
                // Data is null once a stream closes, so that final event adds no empty line.
                process.OutputDataReceived += (s, e) =>
                {
                    if (e.Data != null) output.AppendLine(e.Data);
                };
                process.ErrorDataReceived += (s, e) =>
                {
                    if (e.Data != null) error.AppendLine(e.Data);
                };

                process.Start();
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();

                // With asynchronous reading begun, this overload also waits until both streams
                // reach their end, so the builders are complete when read.
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new Exception($"Error:\n{error}");
                }
            }

            return output.ToString();
        }

        /// <summary>
        /// Each pnputil record lists Published Name before Original Name, so the last published
        /// name seen belongs to the original name that follows. For the lines Published Name :
        /// oem12.inf then Original Name : wdi.inf, the result is oem12.inf; only the text between
        /// the first and second colon is kept.
        /// </summary>
        private static string GetPublishedName(string output, string targetInf)
        {
            var lines = output.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None);
            string currentPublished = null;

            foreach (var line in lines)
                if (line.StartsWith("Published Name"))
                {
                    currentPublished = line.Split(':')[1].Trim();
                }
                else if (line.StartsWith("Original Name"))
                {
                    var name = line.Split(':')[1].Trim();
                    if (string.Equals(name, targetInf, StringComparison.OrdinalIgnoreCase)) return currentPublished;
                }

            return null;
        }

        /// <summary>
        /// Reports whether HKLM holds the device class key for this GUID; OpenSubKey gives null
        /// when the key is absent.
        /// </summary>
        private static bool CheckGuidInRegistry()
        {
            var guidString = "{71275081-2f75-11d7-9a00-00105a5ba478}";
            var registryPath = $@"SYSTEM\CurrentControlSet\Control\Class\{guidString}";

            if (!Guid.TryParse(guidString, out _)) return false;

            using (var key = Registry.LocalMachine.OpenSubKey(registryPath))
            {
                return key != null;
            }
        }
    }
}
