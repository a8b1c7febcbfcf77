/*
 * Builds a one-line log record of the node's environment: coordinator host and port, the node's
 * own port, communication and mode settings, cache and working directories, and the Windows
 * account running the process, each value in angle brackets after its key.
 */
using System.Security.Principal;
using System.Text;
using Microsoft.UltraCam.UltraMap.Framework.Configuration;

namespace Microsoft.UltraCam.UltraMap.Framework.Node
{
    internal static class NodeLogHelper
    {
        #region Methods
        public static string GenerateNodeEnvironment()
        {
            StringBuilder sb = new StringBuilder();

            // Each later key starts with "> " to close the previous value's bracket, so keys and
            // values must keep alternating in this order.
            sb.Append("ENVIRONMENT_NODE (coordinator_hostname=<");
            sb.Append(UmfConfiguration.CoordinatorHostName);

            sb.Append("> coordinator_port=<");
            sb.Append(UmfConfiguration.CoordinatorSvcPortNumber);

            sb.Append("> node_port=<");
            sb.Append(UmfConfiguration.NodeSvcPortNumber);

            sb.Append("> use_ip=<");
            sb.Append(UmfConfiguration.UmfSettings.CommSettings.UseIpForCommunication);

            sb.Append("> operation_mode=<");
            sb.Append(UmfConfiguration.OperationMode);

            sb.Append("> subscription_mode=<");
            sb.Append(UmfConfiguration.SubscriptionMode);

            sb.Append("> resource_cache_dir=<");
            sb.Append(UmfConfiguration.UmfSettings.WorkerSettings.ResourceCacheDirectory);

            sb.Append("> working_dir=<");
            sb.Append(UmfConfiguration.UmfSettings.WorkerSettings.WorkingDirectory);

            sb.Append("> hosted_by=<");
            // GetCurrent reports the account the calling thread runs as.
            sb.Append(WindowsIdentity.GetCurrent().Name);

            // Closes the last value's bracket and the record's parenthesis.
            sb.Append(">)");

            return sb.ToString();
        }
        #endregion Methods
    }
}
