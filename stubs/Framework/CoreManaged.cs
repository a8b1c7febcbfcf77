// Stand-in for the UltraMap framework: status, tracing, units, credentials and system information (Core.Managed).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Security.Principal;

namespace Microsoft.UltraCam.Core.Managed
{
    [DataContract]
    public class StatusItem
    {
        public StatusItem(TraceLevel level, string message)
        {
            Level = level;
            Message = message;
        }

        [DataMember] public TraceLevel Level { get; private set; }
        [DataMember] public string Message { get; private set; }
    }

    /// <summary>
    /// A list of errors, warnings and debug information collected by an operation.
    /// </summary>
    [DataContract]
    public class Status
    {
        [DataMember] private List<StatusItem> m_StatusList = new List<StatusItem>();

        public List<StatusItem> StatusList { get { return m_StatusList ?? (m_StatusList = new List<StatusItem>()); } }

        public bool HasError() { return StatusList.Any(item => item.Level == TraceLevel.Error); }
        public bool IsOk() { return !HasError(); }

        public void AddError(string message) { StatusList.Add(new StatusItem(TraceLevel.Error, message)); }
        public void AddWarning(string message) { StatusList.Add(new StatusItem(TraceLevel.Warning, message)); }
        public void AddDebugInfo(string message) { StatusList.Add(new StatusItem(TraceLevel.Verbose, message)); }

        public void Add(Status status)
        {
            if (status != null)
                StatusList.AddRange(status.StatusList);
        }

        public override string ToString()
        {
            return string.Join(" | ", StatusList.Select(item => item.Level + ": " + item.Message));
        }
    }

    public class ValuePair<T1, T2>
    {
        public ValuePair() { }

        public ValuePair(T1 value1, T2 value2)
        {
            Value1 = value1;
            Value2 = value2;
        }

        public T1 Value1 { get; set; }
        public T2 Value2 { get; set; }
    }

    public static class StringExtensions
    {
        public static string Format(this string format, params object[] args)
        {
            return string.Format(format, args);
        }
    }

    public class TraceMessageItem
    {
        public TraceLevel Level { get; set; }
        public object Sender { get; set; }
        public string Message { get; set; }
    }

    public class TraceMessage
    {
        private readonly List<TraceMessageItem> m_Details = new List<TraceMessageItem>();

        public TraceMessageItem Message { get; set; }
        public IEnumerable<TraceMessageItem> Details { get { return m_Details; } }

        public void AddDetailMessage(TraceMessageItem item) { m_Details.Add(item); }
    }

    public static class TraceMessageCreator
    {
        public static TraceMessage CreateTraceMessage() { return new TraceMessage(); }

        public static TraceMessageItem CreateTraceMessageItem(TraceLevel level, object sender, string message)
        {
            return new TraceMessageItem { Level = level, Sender = sender, Message = message };
        }
    }

    /// <summary>
    /// Writes one line per message to stdout, filtered by the trace level, and keeps the written lines.
    /// </summary>
    public static class Tracer
    {
        private const int MAX_KEPT_LINES = 100000;
        private static readonly object s_SyncRoot = new object();
        private static readonly List<string> s_Lines = new List<string>();
        private static TraceLevel s_TraceLevel = TraceLevel.Info;

        public static void SetTraceLevel(TraceLevel traceLevel) { s_TraceLevel = traceLevel; }
        public static TraceLevel GetTraceLevel() { return s_TraceLevel; }

        /// <summary>The lines written so far (the latest ones).</summary>
        public static List<string> GetLines()
        {
            lock (s_SyncRoot)
                return new List<string>(s_Lines);
        }

        public static void Verbose(string message) { Write(TraceLevel.Verbose, null, message); }
        public static void Verbose(object sender, string message) { Write(TraceLevel.Verbose, sender, message); }
        public static void Info(string message) { Write(TraceLevel.Info, null, message); }
        public static void Info(object sender, string message) { Write(TraceLevel.Info, sender, message); }
        public static void Warning(string message) { Write(TraceLevel.Warning, null, message); }
        public static void Warning(object sender, string message) { Write(TraceLevel.Warning, sender, message); }
        public static void Error(string message) { Write(TraceLevel.Error, null, message); }
        public static void Error(object sender, string message) { Write(TraceLevel.Error, sender, message); }
        public static void Error(Exception ex, string message) { Write(TraceLevel.Error, null, message + " Exception: " + ex); }
        public static void Error(object sender, Exception ex, string message) { Write(TraceLevel.Error, sender, message + " Exception: " + ex); }

        public static void Message(TraceMessage message)
        {
            if (message == null || message.Message == null)
                return;

            Write(message.Message.Level, message.Message.Sender, message.Message.Message);
            foreach (var detail in message.Details)
                Write(detail.Level, detail.Sender, "  - " + detail.Message);
        }

        private static void Write(TraceLevel level, object sender, string message)
        {
            if (level == TraceLevel.Off || level > s_TraceLevel)
                return;

            string line = string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1,-7} {2} {3}", DateTime.Now, level, sender ?? "-", message);
            lock (s_SyncRoot)
            {
                Console.Out.WriteLine(line);
                Console.Out.Flush();
                s_Lines.Add(line);
                if (s_Lines.Count > MAX_KEPT_LINES)
                    s_Lines.RemoveRange(0, s_Lines.Count - MAX_KEPT_LINES);
            }
        }
    }

    [DataContract]
    public class Credentials
    {
        [DataMember] public string Domain { get; set; }
        [DataMember] public string UserName { get; set; }
    }

    public static class CredentialController
    {
        public static bool ConvertWindowsIdentity(ref Credentials credentials, WindowsIdentity identity)
        {
            string[] parts = identity.Name.Split('\\');
            credentials = new Credentials
            {
                Domain = parts.Length > 1 ? parts[0] : string.Empty,
                UserName = parts[parts.Length - 1]
            };
            return true;
        }
    }
}

namespace Microsoft.UltraCam.Core.Managed.Units
{
    /// <summary>Binary units; the value is the power of 1024.</summary>
    public enum UnitBinary
    {
        BYTE = 0,
        MEGA = 2,
        GIGA = 3,
    }

    public static class Converter
    {
        public static double Convert(double value, UnitBinary from, UnitBinary to)
        {
            return value * Math.Pow(1024, (int)from - (int)to);
        }
    }
}

namespace Microsoft.UltraCam.Core.Managed.SystemInformation
{
    [DataContract]
    public class SystemInformationData
    {
        [DataMember] public string MachineName { get; set; }
        [DataMember] public string OperatingSystem { get; set; }
        [DataMember] public int ProcessorCount { get; set; }
        [DataMember] public long TotalMemoryInMB { get; set; }
        [DataMember] public long AvailableMemoryInMB { get; set; }
    }

    public class SystemInformationController
    {
        public SystemInformationData GetSystemInformation()
        {
            var info = new SystemInformationData
            {
                MachineName = System.Environment.MachineName,
                OperatingSystem = System.Environment.OSVersion.ToString(),
                ProcessorCount = System.Environment.ProcessorCount
            };
            if (File.Exists("/proc/meminfo"))
            {
                foreach (string line in File.ReadAllLines("/proc/meminfo"))
                {
                    string[] parts = line.Split(new[] { ':', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts[0] == "MemTotal") info.TotalMemoryInMB = long.Parse(parts[1]) / 1024;
                    if (parts[0] == "MemAvailable") info.AvailableMemoryInMB = long.Parse(parts[1]) / 1024;
                }
            }
            return info;
        }
    }

    [DataContract]
    public class SpaceInformation
    {
        [DataMember] public long TotalSpaceInMB { get; set; }
        [DataMember] public long FreeSpaceInMB { get; set; }
    }

    public static class SpaceInformationHelper
    {
        /// <summary>Space of the drive (mount) that holds the path.</summary>
        public static SpaceInformation GetSpaceInfo(string path)
        {
            var info = new SpaceInformation();
            if (string.IsNullOrEmpty(path))
                return info;

            string fullPath = Path.GetFullPath(path);
            DriveInfo drive = DriveInfo.GetDrives()
                .Where(d => d.IsReady && fullPath.StartsWith(d.RootDirectory.FullName, StringComparison.Ordinal))
                .OrderByDescending(d => d.RootDirectory.FullName.Length)
                .FirstOrDefault();
            if (drive != null)
            {
                info.TotalSpaceInMB = drive.TotalSize >> 20;
                info.FreeSpaceInMB = drive.AvailableFreeSpace >> 20;
            }
            return info;
        }
    }
}
