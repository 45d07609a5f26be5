/*
 * Starts one long-lived Rscript process, located through the R-core registry keys or the Program
 * Files folders, and keeps it running. R code is written to its standard input, and each line of
 * its output and error streams goes asynchronously to the caller's callbacks. Evaluate can be
 * called any number of times after construction. Dispose ends the script and waits for R to exit.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Linq;

namespace GARSANO.LimmaNode
{
    /// <summary>
    /// Stores a few methods for evaluating R code.
    /// </summary>
    public class REngine : IDisposable
    {
        private readonly Process process;

        public REngine(Action<string> outputReceived, Action<string> errorReceived = null)
        {
            var path = GetPath();
            if (path == null)
            {
                throw new Exception("No R installation found.");
            }
            path = Path.Combine(path, "bin/Rscript.exe");

            // The "-" argument makes Rscript read its script from standard input, which is where
            // Evaluate writes.
            process = new Process
            {
                StartInfo = new ProcessStartInfo(path, "--vanilla -")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                },
            };
            if (errorReceived == null)
            {
                // With no separate error callback, stderr lines reach the same callback as stdout
                // lines.
                errorReceived = outputReceived;
            }

            // When a stream closes, e.Data is null, so the callbacks should expect a final null.
            process.OutputDataReceived += (s, e) => outputReceived(e.Data);
            process.ErrorDataReceived += (s, e) => errorReceived(e.Data);

            process.EnableRaisingEvents = true;
            process.Start();
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public void Evaluate(string code)
        {
            // Nothing waits for R here; any output arrives later on the callbacks.
            process.StandardInput.WriteLine(code);
        }

        /// <summary>
        /// Closes the R input, waits for the R process to exit and disposes it.
        /// </summary>
        public void Dispose()
        {
            // Closing input marks the end of the script; without it, WaitForExit would block while
            // R waits for more input.
            process.StandardInput.Dispose();
            process.WaitForExit();
            process.Dispose();
        }

        /// <summary>
        /// Tries to find the path to R's installation directory.
        /// </summary>
        private static string GetPath()
        {
            string FromRegistry(string key)
            {
                return Registry.GetValue(key, "InstallPath", null) as string;
            }

            string FromPath(string directory)
            {
                if (!Directory.Exists(directory))
                {
                    return null;
                }
                return Directory.GetDirectories(directory).LastOrDefault();
            }

            // Every candidate is computed, and the first one that exists as a directory wins; null
            // or stale registry values fail that check.
            return new[]
                {
                    FromRegistry(@"HKEY_CURRENT_USER\SOFTWARE\R-core\R64"),
                    FromRegistry(@"HKEY_CURRENT_USER\SOFTWARE\R-core\R"),
                    FromRegistry(@"HKEY_LOCAL_MACHINE\SOFTWARE\R-core\R64"),
                    FromRegistry(@"HKEY_LOCAL_MACHINE\SOFTWARE\R-core\R"),
                    FromPath(@"C:\Program Files\R"),
                    FromPath(@"C:\Program Files (x86)\R")
                }
                .FirstOrDefault(Directory.Exists);
        }

        /// <summary>
        /// Converts a Windows path to an R path.
        /// </summary>
        public string ToRPath(string path)
        {
            // For example, C:\data\x.csv becomes C:/data/x.csv, which needs no escaping inside an
            // R string.
            return path.Replace('\\', '/');
        }
    }
}
