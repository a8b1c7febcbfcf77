/*
 * Specializes BackEndReport for the node by overriding three settings: an empty context, the log
 * file name "node_report.log", and the "_nodereport_" report folder prefix.
 */
using Microsoft.UltraCam.Core.Managed;
using Microsoft.UltraCam.UltraMap.Framework.Core.Logging;
using Microsoft.UltraCam.UltraMap.Framework.Core.Report;

namespace Microsoft.UltraCam.UltraMap.Framework.Node.NodeReport
{
	internal class NodeReport : BackEndReport
	{
		public NodeReport()
		{
		}

        protected override string Context { get => string.Empty; }
        protected override string LogFileName => "node_report.log";
        protected override string ReportFolderPrefix => "_nodereport_";
    }
}
