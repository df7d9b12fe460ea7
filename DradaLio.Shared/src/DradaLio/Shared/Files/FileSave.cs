/*
 * Builds the app's folder paths under the user's Documents and roaming application data folders,
 * and reads, writes and appends whole text files there. Two error styles coexist. The sensor-list
 * JSON helpers and LoadFile catch every exception and report failure only as false or null.
 * OpenFileWrite, OpenLogFileWrite and AppendFile instead wrap failures in BPVFileSaveException,
 * keeping the cause as the inner exception. AppendFile only extends files that already exist, such
 * as one started by OpenLogFileWrite.
 */
using System;
using System.IO;

namespace DradaLio.Shared.Files
{
    public class FileSave
    {
        /// <summary>
        /// Exception type that FileSave methods may throw.
        /// </summary>
        public class BPVFileSaveException : Exception
        {
            public BPVFileSaveException() { }
            public BPVFileSaveException(string message) : base(message) { }
            public BPVFileSaveException(string message, Exception inner) : base(message, inner) { }
        }

        /// <summary>
        /// These get-only paths are computed once, at type initialization.
        /// </summary>
        public static string DocsVelnoRiaDir { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "VelnoRia");

        public static string DocsBPVDir { get; } = Path.Combine(DocsVelnoRiaDir, "DradaLio");
        public static string MeasConfigsDir { get; } = Path.Combine(DocsBPVDir, "MeasurementConfigurations");

        /// <summary>
        /// Unlike the Documents paths, these two are recomputed on every access. DiagnosticsDir
        /// still captures AppDataBPVDir only once.
        /// </summary>
        public static string AppDataVelnoRiaDir { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "VelnoRia"); } }
        public static string AppDataBPVDir { get { return Path.Combine(AppDataVelnoRiaDir, "DradaLio"); } }
        public static string DiagnosticsDir { get; } = Path.Combine(AppDataBPVDir, "Diagnostics");

        private const string ConnectedSensorsFilename = "ConnectedSensors.json";
        private const string NetworkSensorsFilename = "NetworkSensors.json";

        /// <summary>
        /// CreateDirectory also creates any missing parent folders, so one call builds the whole
        /// chain.
        /// </summary>
        private static void EnsureDirExists(string ExternalDir)
        {
            if(!Directory.Exists(ExternalDir))
            {
                Directory.CreateDirectory(ExternalDir);
            }
        }

        public static bool IsFileExist(string ExternalFile)
        {
            if (File.Exists(ExternalFile))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Replaces any earlier file. Any directory or write error is swallowed and shows up only
        /// as false.
        /// </summary>
        public static bool SaveConnectedFile(string jsonText)
        {
            try
            {
                EnsureDirExists(AppDataBPVDir);
                File.WriteAllText(Path.Combine(AppDataBPVDir, ConnectedSensorsFilename), jsonText);
                return true;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// jsonText is left unchanged when the file is missing or unreadable, so callers must check
        /// the return value before using it.
        /// </summary>
        public static bool LoadConnectedFile(ref string jsonText)
        {
            try
            {
                string fname = Path.Combine(AppDataBPVDir, ConnectedSensorsFilename);
                if (File.Exists(fname))
                {
                    jsonText = File.ReadAllText(fname);
                    return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Overwrites existing content. The exception message tells whether creating the folder or
        /// writing the file failed.
        /// </summary>
        public static void OpenFileWrite(string ExternalFile, string Text)
        {
            string ExternalDir = Path.GetDirectoryName(ExternalFile);
            try
            {
                EnsureDirExists(ExternalDir);
            }
            catch (Exception e)
            {
                throw new BPVFileSaveException("Unable to create directory \"" + ExternalDir + ".\"", e);
            }
            try
            {
                File.WriteAllText(ExternalFile, Text);
            }
            catch (Exception e)
            {
                throw new BPVFileSaveException("Failed to write file \"" + ExternalFile + ".\"", e);
            }
        }

        /// <summary>
        /// Creates or truncates the log and writes a single header line: "DateTime," plus the local
        /// time in sortable format, then a newline.
        /// </summary>
        public static void OpenLogFileWrite(string ExternalDir, string ExternalFile, string model, string serialNumber)
        {
            try
            {
                EnsureDirExists(ExternalDir);
            }
            catch (Exception e)
            {
                throw new BPVFileSaveException("Unable to create directory \"" + ExternalDir + ".\"", e);
            }
            DateTime dateTimeNow = DateTime.Now;
            // The "s" format yields year-first local time without an offset, e.g.
            // yyyy-MM-ddTHH:mm:ss.
            String theDate = "DateTime," + dateTimeNow.ToString("s") + "\n";
            try
            {
                File.WriteAllText(ExternalFile, theDate);
            }
            catch (Exception e)
            {
                throw new BPVFileSaveException("Failed to open or write file \"" + ExternalFile + ".\"", e);
            }
        }

        /// <summary>
        /// Line is appended exactly as given, so callers supply their own line ending.
        /// </summary>
        public static void AppendFile(string ExternalFile, string Line)
        {
            if (!File.Exists(ExternalFile))
            {
                throw new BPVFileSaveException("Target file \"" + ExternalFile + " does not exist.\"");
            }
            try
            {
                File.AppendAllText(ExternalFile, Line);
            }
            catch (Exception e)
            {
                throw new BPVFileSaveException("Unable to append to file \"" + ExternalFile + ".\"", e);
            }
        }

        /// <summary>
        /// Returns the whole text, or null when the file is missing or reading fails. An empty file
        /// gives an empty string, not null.
        /// </summary>
        public static string LoadFile(string ExternalFile)
        {
            try
            {
                if (File.Exists(ExternalFile))
                {
                    return File.ReadAllText(ExternalFile);
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Same pattern as SaveConnectedFile, for the network sensor list.
        /// </summary>
        public static bool SaveNetworkSensorsFile(string jsonText)
        {
            try
            {
                EnsureDirExists(AppDataBPVDir);
                File.WriteAllText(Path.Combine(AppDataBPVDir, NetworkSensorsFilename), jsonText);
                return true;
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        /// Mirrors LoadConnectedFile: true only when the file exists and was read.
        /// </summary>
        public static bool LoadNetworkSensorsFile(ref string jsonText)
        {
            try
            {
                string fname = Path.Combine(AppDataBPVDir, NetworkSensorsFilename);
                if (File.Exists(fname))
                {
                    jsonText = File.ReadAllText(fname);
                    return true;
                }
            }
            catch { }
            return false;
        }
    }
}
