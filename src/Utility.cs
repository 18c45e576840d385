using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text.RegularExpressions;

namespace DALRITRO.Common
{
    public static class Utility
    {
        /// <summary>
        /// Stop a Windows service with "net stop", which waits until the service has stopped.
        /// </summary>
        /// <param name="serviceName">name of the service</param>
        public static void StopService(string serviceName)
        {
            ExecuteProgramWithExitCode("net", string.Format("stop \"{0}\"", serviceName));
        }

        /// <summary>
        /// Start a Windows service with "net start", which waits until the service has started.
        /// </summary>
        /// <param name="serviceName">name of the service</param>
        public static void StartService(string serviceName)
        {
            ExecuteProgramWithExitCode("net", string.Format("start \"{0}\"", serviceName));
        }

        /// <summary>
        /// Run a program without the shell and without a window, and wait for it to end.
        /// </summary>
        /// <param name="fileName">program to run</param>
        /// <param name="arguments">command line arguments</param>
        /// <returns>exit code of the program</returns>
        public static int ExecuteProgramWithExitCode(string fileName, string arguments)
        {
            int exitCode;
            GetProgramExecuteResult(fileName, arguments, out exitCode);
            return exitCode;
        }

        /// <summary>
        /// Run a program without the shell and without a window, and wait for it to end.
        /// </summary>
        /// <param name="fileName">program to run</param>
        /// <param name="arguments">command line arguments</param>
        /// <returns>what the program wrote to its standard output</returns>
        public static string GetProgramExecuteResult(string fileName, string arguments)
        {
            int exitCode;
            return GetProgramExecuteResult(fileName, arguments, out exitCode);
        }

        /// <summary>
        /// Run a program without the shell and without a window, and wait for it to end.
        /// </summary>
        /// <param name="fileName">program to run</param>
        /// <param name="arguments">command line arguments</param>
        /// <param name="exitCode">exit code of the program</param>
        /// <returns>what the program wrote to its standard output</returns>
        public static string GetProgramExecuteResult(string fileName, string arguments, out int exitCode)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments);
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardOutput = true;

            using (Process process = Process.Start(startInfo))
            {
                string result = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                exitCode = process.ExitCode;
                return result;
            }
        }

        /// <summary>
        /// Kill every running process of the given name and wait for each to end.
        /// </summary>
        /// <param name="processName">process name, without extension</param>
        public static void CloseProcess(string processName)
        {
            foreach (Process process in Process.GetProcessesByName(processName))
            {
                process.Kill();
                process.WaitForExit();
            }
        }

        /// <summary>
        /// Replace every match of a regular expression in a text file.
        /// </summary>
        /// <param name="filePath">file to rewrite</param>
        /// <param name="pattern">regular expression</param>
        /// <param name="replacement">replacement, which may name groups of the pattern</param>
        public static void ReplaceSpecialText(string filePath, string pattern, string replacement)
        {
            string text = File.ReadAllText(filePath);
            File.WriteAllText(filePath, Regex.Replace(text, pattern, replacement));
        }

        /// <summary>
        /// Delete a file, ignoring any error.
        /// </summary>
        /// <param name="path">file to delete</param>
        public static void DeleteFileWithNoException(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Delete a folder with all it holds, ignoring any error.
        /// </summary>
        /// <param name="path">folder to delete</param>
        public static void DeleteDirectoryWithNoException(string path)
        {
            try
            {
                Directory.Delete(path, true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Get the total size of every file below a folder, at any depth.
        /// </summary>
        /// <param name="path">folder to measure</param>
        /// <returns>size in bytes</returns>
        public static long GetDirectoryLength(string path)
        {
            long length = 0L;
            foreach (string file in Directory.GetFiles(path, "*", SearchOption.AllDirectories))
                length += new FileInfo(file).Length;
            return length;
        }

        /// <summary>
        /// Get the thumbprint of the first certificate in a store whose subject equals the given one, ignoring case.
        /// </summary>
        /// <param name="storeName">name of the certificate store</param>
        /// <param name="storeLocation">location of the certificate store</param>
        /// <param name="subject">subject to look for, e.g. "cn=localhost"</param>
        /// <returns>thumbprint, or an empty string when no certificate matches</returns>
        public static string GetThumbPrintBySubject(StoreName storeName, StoreLocation storeLocation, string subject)
        {
            using (X509Store store = new X509Store(storeName, storeLocation))
            {
                store.Open(OpenFlags.ReadOnly);
                foreach (X509Certificate2 certificate in store.Certificates)
                {
                    if (string.Compare(certificate.Subject, subject, true) == 0)
                        return certificate.Thumbprint;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Write an entry to the event log, ignoring any error.
        /// </summary>
        /// <param name="source">event source</param>
        /// <param name="message">message to write</param>
        /// <param name="type">type of the entry</param>
        public static void WriteEventLogWithNoException(string source, string message, EventLogEntryType type)
        {
            try
            {
                EventLog.WriteEntry(source, message, type);
            }
            catch
            {
            }
        }
    }
}
