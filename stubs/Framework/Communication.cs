// Stand-in for the UltraMap framework: WCF addresses and bindings, proxies to the coordinator, and the node's back-end
// configuration and report services (Core.Communication, Core.Data, Core.BackEnd.Communication, Core.Report).
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Microsoft.UltraCam.Core.Managed;
using Microsoft.UltraCam.UltraMap.Framework.Configuration;
using Microsoft.UltraCam.UltraMap.Framework.Core.BackEnd.Communication;
using Microsoft.UltraCam.UltraMap.Framework.Core.Data;
using Microsoft.UltraCam.UltraMap.Framework.Core.Logging;
using Microsoft.UltraCam.UltraMap.Framework.Core.Nodes.Communication;
using Microsoft.UltraCam.UltraMap.Framework.Core.Nodes.Data;
using Microsoft.UltraCam.UltraMap.Framework.Core.Processing.Communication;

namespace Microsoft.UltraCam.UltraMap.Framework.Core.Data
{
    public class HostInfo
    {
        public HostInfo() { }

        public HostInfo(string host, int port)
        {
            Host = host;
            Port = port;
        }

        public string Host { get; set; }
        public int Port { get; set; }
    }
}

namespace Microsoft.UltraCam.UltraMap.Framework.Core.Communication
{
    public enum CommunicationError { NoError, ConnectionFailed }

    [ServiceContract]
    public interface IWcfBase
    {
        [OperationContract] void TestCommunication();
    }

    [DataContract]
    public class OrderRequest<T>
    {
        public OrderRequest(MessageContext context, T order)
        {
            Context = context;
            Order = order;
        }

        [DataMember] public MessageContext Context { get; private set; }
        [DataMember] public T Order { get; private set; }
    }

    /// <summary>
    /// Bindings and addresses of every service. A host's address is net.tcp://{host}:{port + offset}/{ContractName},
    /// each service host having its own port offset; pipe addresses are net.pipe://localhost/{ContractName}.
    /// </summary>
    public static class ServiceConfig
    {
        public static Binding GetBinding<TBinding>() where TBinding : Binding, new()
        {
            if (typeof(TBinding) == typeof(NetNamedPipeBinding))
                return new NetNamedPipeBinding(NetNamedPipeSecurityMode.None) { MaxReceivedMessageSize = int.MaxValue };

            // ReceiveTimeout also bounds Mono's wait for the next connection, which a rare race in its TCP listener can miss.
            var binding = new NetTcpBinding(SecurityMode.None) { MaxReceivedMessageSize = int.MaxValue, MaxBufferSize = int.MaxValue, ReceiveTimeout = TimeSpan.FromSeconds(10) };
            binding.ReaderQuotas.MaxStringContentLength = int.MaxValue;
            binding.ReaderQuotas.MaxArrayLength = int.MaxValue;
            return binding;
        }

        /// <summary>Calls an operation over a channel of its own, closed after the call and aborted when it fails.</summary>
        public static TResult Call<TContract, TResult>(Binding binding, EndpointAddress address, Func<TContract, TResult> operation)
        {
            var factory = new ChannelFactory<TContract>(binding, address);
            try
            {
                TResult result = operation(factory.CreateChannel());
                factory.Close();
                return result;
            }
            catch (Exception)
            {
                factory.Abort();
                throw;
            }
        }

        public static EndpointAddress GetAddress<TBinding>(HostInfo host, int portOffset, Type contract)
        {
            return GetAddress<TBinding>(host, portOffset, contract.Name);
        }

        public static EndpointAddress GetAddress<TBinding>(HostInfo host, int portOffset, string path)
        {
            if (typeof(TBinding) == typeof(NetNamedPipeBinding))
                return new EndpointAddress("net.pipe://localhost/" + path);
            return new EndpointAddress("net.tcp://" + host.Host + ":" + (host.Port + portOffset) + "/" + path);
        }
    }

    /// <summary>
    /// Calls a service contract over a new channel per call. A failed call never throws: it returns the error text.
    /// </summary>
    public abstract class WcfProxy<TContract> : IDisposable
    {
        private readonly ChannelFactory<TContract> m_Factory;

        protected WcfProxy(Binding binding, EndpointAddress address)
        {
            m_Factory = new ChannelFactory<TContract>(binding, address);
        }

        protected TResult Invoke<TResult>(Func<TContract, TResult> operation, out string error)
        {
            error = null;
            ICommunicationObject channel = null;
            try
            {
                TContract contract = m_Factory.CreateChannel();
                channel = (ICommunicationObject)contract;
                TResult result = operation(contract);
                channel.Close();
                return result;
            }
            catch (Exception ex)
            {
                channel?.Abort();
                error = ex.GetType().Name + ": " + ex.Message;
                Tracer.Warning("Communication error (address=<" + m_Factory.Endpoint.Address + ">): " + error);
                return default(TResult);
            }
        }

        public void Dispose()
        {
            try { m_Factory.Close(); }
            catch (Exception) { m_Factory.Abort(); }
        }
    }

    public static class ProxyFactory<TProxy> where TProxy : class
    {
        public static TProxy CreateProxy(HostInfo host)
        {
            return CreateProxy<NetTcpBinding>(host);
        }

        public static TProxy CreateProxy<TBinding>(HostInfo host) where TBinding : Binding, new()
        {
            if (typeof(TProxy) == typeof(IProxyNodeSvcManager))
                return new ProxyNodeSvcManager(ConfigNodeSvcManager<TBinding>.GetBinding(), ConfigNodeSvcManager<TBinding>.GetEndpointAddress(host)) as TProxy;
            if (typeof(TProxy) == typeof(IProxyTaskProcess))
                return new ProxyTaskProcess(ConfigTaskUpdate<TBinding>.GetBinding(), ConfigTaskUpdate<TBinding>.GetEndpointAddress(host)) as TProxy;
            throw new NotSupportedException("No proxy for " + typeof(TProxy).Name);
        }
    }
}

namespace Microsoft.UltraCam.UltraMap.Framework.Core.BackEnd.Communication
{
    using Microsoft.UltraCam.UltraMap.Framework.Core.Communication;

    [ServiceContract]
    public interface IWcfBackEndSvcConfiguration : IWcfBase
    {
        [OperationContract] bool SetTraceLevel(TraceLevel traceLevel);
        [OperationContract] bool SetSubscriptionMode(SubscriptionMode newSubscriptionMode);
        [OperationContract] bool SetProcessUtilization(bool riTaskProcessingEnabled, bool gpuProcessingEnabled, int maxCpuProcessSlots, int maxGpuProcessSlots);
        [OperationContract] bool SetResourceCacheDirectory(string resourceCacheDirectory);
        [OperationContract] bool SetWorkingDirectory(string workingDirectory);
        [OperationContract] bool SetMaxResourceCacheSize(int resourceCacheSize);
        [OperationContract] OperationMode GetOperationMode();
        [OperationContract] SubscriptionMode GetSubscriptionMode();
        [OperationContract] UmfSettings GetUmfSettings();
    }

    /// <summary>The local (pipe) configuration service: adds the worker's state.</summary>
    [ServiceContract]
    public interface IWcfBackEndWorkerSvcConfiguration : IWcfBackEndSvcConfiguration
    {
        [OperationContract] WorkerWinSvcInfo GetWorkerInfo();
    }

    [ServiceContract]
    public interface IWcfBackEndReport
    {
        /// <summary>Writes a report folder under the given directory and returns its path.</summary>
        [OperationContract] string CreateReport(string directory);
    }

    [DataContract]
    public class WorkerWinSvcInfo
    {
        [DataMember] public RegistrationInfo NodeRegistrationInfo { get; set; }
        [DataMember] public Core.Nodes.Data.CommunicationState CommState { get; set; }
        [DataMember] public bool IsWorking { get; set; }
    }

    public static class ConfigBackEndSvcConfiguration<TBinding> where TBinding : Binding, new()
    {
        public static Binding GetBinding() { return ServiceConfig.GetBinding<TBinding>(); }
        public static EndpointAddress GetEndpointAddress(HostInfo host) { return ServiceConfig.GetAddress<TBinding>(host, 1, typeof(IWcfBackEndSvcConfiguration)); }
    }

    public static class ConfigNodeBackEndReport<TBinding> where TBinding : Binding, new()
    {
        public static Binding GetBinding() { return ServiceConfig.GetBinding<TBinding>(); }
        public static EndpointAddress GetEndpointAddress(HostInfo host) { return ServiceConfig.GetAddress<TBinding>(host, 2, typeof(IWcfBackEndReport)); }
    }
}

namespace Microsoft.UltraCam.UltraMap.Framework.Core.Report
{
    /// <summary>
    /// Writes a report folder &lt;ReportFolderPrefix&gt;&lt;Context&gt;&lt;timestamp&gt; holding LogFileName with the lines the Tracer kept.
    /// </summary>
    public abstract class BackEndReport : IWcfBackEndReport
    {
        protected abstract string Context { get; }
        protected abstract string LogFileName { get; }
        protected abstract string ReportFolderPrefix { get; }

        public string CreateReport(string directory)
        {
            string folder = Path.Combine(directory, ReportFolderPrefix + Context + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff"));
            Directory.CreateDirectory(folder);
            File.WriteAllLines(Path.Combine(folder, LogFileName), Tracer.GetLines());
            Tracer.Info("Node report written (path=<" + folder + ">).");
            return folder;
        }
    }
}
