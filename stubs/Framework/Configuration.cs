// Stand-in for the UltraMap framework: the node's configuration, loaded once from the settings file UMNode.exe.config.
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Linq;
using Microsoft.UltraCam.UltraMap.Framework.Core.Data;
using Microsoft.UltraCam.UltraMap.Framework.Core.Nodes.Data;

namespace Microsoft.UltraCam.UltraMap.Framework.Configuration
{
    [DataContract]
    public class CommSettings
    {
        [DataMember] public bool UseIpForCommunication { get; set; }
    }

    [DataContract]
    public class ProcessSlotConfig
    {
        [DataMember] public int Utilizable { get; set; }
    }

    [DataContract]
    public class WorkerSettings
    {
        [DataMember] public string ResourceCacheDirectory { get; set; }
        [DataMember] public string WorkingDirectory { get; set; }
        [DataMember] public bool RiTaskProcessingEnabled { get; set; }
        [DataMember] public bool GpuProcessingEnabled { get; set; }
        [DataMember] public ProcessSlotConfig CpuProcessSlotConfig { get; private set; } = new ProcessSlotConfig();
        [DataMember] public ProcessSlotConfig GpuProcessSlotConfig { get; private set; } = new ProcessSlotConfig();
        [DataMember] public int MaxCacheSizeInGB { get; set; }
    }

    [DataContract]
    public class UmfSettings
    {
        [DataMember] public CommSettings CommSettings { get; private set; } = new CommSettings();
        [DataMember] public WorkerSettings WorkerSettings { get; private set; } = new WorkerSettings();
    }

    /// <summary>
    /// The settings of this machine, read once from the appSettings of UMNode.exe.config beside the running program.
    /// The setters change the values in memory only.
    /// </summary>
    public static class UmfConfiguration
    {
        public static readonly string SettingsFileName = "UMNode.exe.config";

        static UmfConfiguration()
        {
            var settings = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SettingsFileName))
                .Descendants("appSettings").Elements("add")
                .ToDictionary(e => (string)e.Attribute("key"), e => (string)e.Attribute("value"));

            CoordinatorHostName = settings["CoordinatorHostName"];
            CoordinatorSvcPortNumber = int.Parse(settings["CoordinatorSvcPortNumber"]);
            NodeSvcPortNumber = int.Parse(settings["NodeSvcPortNumber"]);
            OperationMode = (OperationMode)Enum.Parse(typeof(OperationMode), settings["OperationMode"]);
            SubscriptionMode = (SubscriptionMode)Enum.Parse(typeof(SubscriptionMode), settings["SubscriptionMode"]);

            UmfSettings = new UmfSettings();
            UmfSettings.CommSettings.UseIpForCommunication = bool.Parse(settings["UseIpForCommunication"]);
            WorkerSettings worker = UmfSettings.WorkerSettings;
            worker.WorkingDirectory = settings["WorkingDirectory"];
            worker.ResourceCacheDirectory = settings["ResourceCacheDirectory"];
            worker.MaxCacheSizeInGB = int.Parse(settings["MaxCacheSizeInGB"]);
            worker.RiTaskProcessingEnabled = bool.Parse(settings["RiTaskProcessingEnabled"]);
            worker.GpuProcessingEnabled = bool.Parse(settings["GpuProcessingEnabled"]);
            worker.CpuProcessSlotConfig.Utilizable = int.Parse(settings["CpuProcessSlots"]);
            worker.GpuProcessSlotConfig.Utilizable = int.Parse(settings["GpuProcessSlots"]);
        }

        public static string CoordinatorHostName { get; set; }
        public static int CoordinatorSvcPortNumber { get; set; }
        public static int NodeSvcPortNumber { get; set; }
        public static UmfSettings UmfSettings { get; private set; }
        public static OperationMode OperationMode { get; set; }
        public static SubscriptionMode SubscriptionMode { get; set; }

        public static HostInfo Coordinator { get { return new HostInfo(CoordinatorHostName, CoordinatorSvcPortNumber); } }
        public static bool Subscribed { get { return SubscriptionMode == SubscriptionMode.Always; } }
        public static bool Online { get { return OperationMode == OperationMode.Online; } }
    }
}
