// Replacement of the maker's framework (Enterprise.Common service types): Windows service control over
// System.ServiceProcess, and WCF clients and hosts over System.ServiceModel. See the README.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceProcess;
using System.Threading;

namespace Enterprise.Common
{
    public class ServiceManager
    {
        private static readonly TimeSpan StatusTimeout = TimeSpan.FromMinutes(2);

        private readonly string _serviceName;

        public ServiceManager(string serviceName)
        {
            _serviceName = serviceName;
        }

        public void StopService()
        {
            using (var service = new ServiceController(_serviceName))
            {
                if (service.Status != ServiceControllerStatus.Stopped)
                {
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, StatusTimeout);
                }
            }
        }

        public void StartService()
        {
            using (var service = new ServiceController(_serviceName))
            {
                if (service.Status != ServiceControllerStatus.Running)
                {
                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, StatusTimeout);
                }
            }
        }
    }
}

namespace Enterprise.Common.Services
{
    using Enterprise.Common.Services.Wcf;

    /// <summary>
    /// Gives clients of the services that a local process publishes on a named pipe.
    /// </summary>
    public sealed class LocalServiceProvider : IDisposable
    {
        private readonly WcfServicePipeEndpointDescriber _endpointDescriber;
        private readonly List<ChannelFactory> _channelFactories = new List<ChannelFactory>();

        public LocalServiceProvider(WcfServicePipeEndpointDescriber endpointDescriber)
        {
            _endpointDescriber = endpointDescriber;
        }

        public T GetService<T>()
        {
            var channelFactory = new ChannelFactory<T>(_endpointDescriber.CreateBinding(), _endpointDescriber.GetAddress(typeof(T)));
            _channelFactories.Add(channelFactory);
            return channelFactory.CreateChannel();
        }

        public void Dispose()
        {
            foreach (var channelFactory in _channelFactories)
            {
                channelFactory.Abort();
            }
        }
    }
}

namespace Enterprise.Common.Services.Wcf
{
    public enum WcfServicePipeSecurityType
    {
        WindowsOnlyWithIntegratedAuthentication
    }

    /// <summary>
    /// A service on the named pipe net.pipe://localhost/PIPE/CONTRACT.
    /// </summary>
    public class WcfServicePipeEndpointDescriber
    {
        private readonly string _pipeName;
        private readonly WcfServicePipeSecurityType _securityType;

        public WcfServicePipeEndpointDescriber(string pipeName, WcfServicePipeSecurityType securityType)
        {
            _pipeName = pipeName;
            _securityType = securityType;
        }

        public EndpointAddress GetAddress(Type contractType)
        {
            return new EndpointAddress("net.pipe://localhost/" + _pipeName + "/" + contractType.Name);
        }

        public Binding CreateBinding()
        {
            if (_securityType != WcfServicePipeSecurityType.WindowsOnlyWithIntegratedAuthentication)
            {
                throw new InvalidEnumValueException(_securityType);
            }

            var binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.Transport);
            binding.Security.Transport.ProtectionLevel = System.Net.Security.ProtectionLevel.EncryptAndSign;
            return binding;
        }
    }

    /// <summary>
    /// A service on net.tcp://HOST:PORT/NAME, without transport security.
    /// </summary>
    public class WcfServiceTcpEndpointDescriber
    {
        public WcfServiceTcpEndpointDescriber(string hostName, int port, string serviceName)
        {
            Address = new Uri($"net.tcp://{hostName}:{port}/{serviceName}");
        }

        public Uri Address { get; }

        public Binding CreateBinding(TimeSpan timeout)
        {
            return new NetTcpBinding(SecurityMode.None) { OpenTimeout = timeout, CloseTimeout = timeout, SendTimeout = timeout };
        }
    }

    /// <summary>
    /// Adds no behaviours to a service host.
    /// </summary>
    public sealed class NullAdditionalServiceBehaviorConfigurator
    {
        public static NullAdditionalServiceBehaviorConfigurator Instance { get; } = new NullAdditionalServiceBehaviorConfigurator();

        private NullAdditionalServiceBehaviorConfigurator()
        {
        }

        public void Configure(ServiceHost serviceHost)
        {
        }
    }
}

namespace Enterprise.Common.ServiceInfrastructure
{
    using Enterprise.Common.Logging;
    using Enterprise.Common.Services.Wcf;

    public interface IPublishedService
    {
        Type ContractType { get; }

        ServiceHost CreateServiceHost();
    }

    public static class PublishedService
    {
        public static IPublishedService CreatePublishedService<TService>(TService serviceInstance, bool isSingleInstance, bool includeExceptionDetailInFaults)
        {
            return new PublishedService<TService>(serviceInstance, isSingleInstance, includeExceptionDetailInFaults);
        }
    }

    /// <summary>
    /// A service object to publish: one instance for all calls, or a new instance of its type for each session.
    /// </summary>
    public sealed class PublishedService<TService> : IPublishedService
    {
        private readonly TService _serviceInstance;
        private readonly bool _isSingleInstance;
        private readonly bool _includeExceptionDetailInFaults;

        public PublishedService(TService serviceInstance, bool isSingleInstance, bool includeExceptionDetailInFaults)
        {
            _serviceInstance = serviceInstance;
            _isSingleInstance = isSingleInstance;
            _includeExceptionDetailInFaults = includeExceptionDetailInFaults;
        }

        public Type ContractType
        {
            get { return typeof(TService); }
        }

        public ServiceHost CreateServiceHost()
        {
            var host = _isSingleInstance ? new ServiceHost(_serviceInstance) : new ServiceHost(_serviceInstance.GetType());
            var behavior = host.Description.Behaviors.Find<ServiceBehaviorAttribute>();
            behavior.InstanceContextMode = _isSingleInstance ? InstanceContextMode.Single : InstanceContextMode.PerSession;
            behavior.IncludeExceptionDetailInFaults = _includeExceptionDetailInFaults;
            return host;
        }
    }

    /// <summary>
    /// Hosts a service on a TCP endpoint from construction to disposal.
    /// </summary>
    public sealed class ServiceHostManager : IDisposable
    {
        private readonly ServiceHost _serviceHost;

        /// <param name="metadataEndpointDescriber">Where to publish the service metadata, or null for none.</param>
        /// <param name="isPortSharingEnabled">Whether the port may be shared with other hosts through the port sharing service.</param>
        public ServiceHostManager(IPublishedService publishedService, WcfServiceTcpEndpointDescriber endpointDescriber,
            WcfServiceTcpEndpointDescriber metadataEndpointDescriber, bool isPortSharingEnabled,
            NullAdditionalServiceBehaviorConfigurator behaviorConfigurator, TimeSpan timeout, IComponentLogger logger, EventSeverity severity)
        {
            _serviceHost = publishedService.CreateServiceHost();
            var binding = (NetTcpBinding)endpointDescriber.CreateBinding(timeout);
            binding.PortSharingEnabled = isPortSharingEnabled;
            _serviceHost.AddServiceEndpoint(publishedService.ContractType, binding, endpointDescriber.Address);
            behaviorConfigurator.Configure(_serviceHost);
            if (metadataEndpointDescriber != null)
            {
                _serviceHost.Description.Behaviors.Add(new ServiceMetadataBehavior());
                _serviceHost.AddServiceEndpoint(typeof(IMetadataExchange), MetadataExchangeBindings.CreateMexTcpBinding(), metadataEndpointDescriber.Address);
            }

            try
            {
                RunOnOwnThread(() => _serviceHost.Open(timeout));
            }
            catch (SocketException exception) when (exception.SocketErrorCode == SocketError.AddressAlreadyInUse)
            {
                _serviceHost.Abort();
                throw new AddressAlreadyInUseException($"The address {endpointDescriber.Address} is already in use.", exception);
            }

            logger.Write(severity, $"The service {publishedService.ContractType.Name} is published at {endpointDescriber.Address}.");
        }

        public void Dispose()
        {
            RunOnOwnThread(_serviceHost.State == CommunicationState.Opened ? (Action)_serviceHost.Close : _serviceHost.Abort);
        }

        /// <summary>
        /// Mono's WCF leaves an ambient transaction on the thread that opens and closes a host; on a thread of
        /// its own it does not reach the caller's later work (SqlClient would enlist in it).
        /// </summary>
        private static void RunOnOwnThread(Action action)
        {
            Exception exception = null;
            var thread = new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception caught)
                {
                    exception = caught;
                }
            });
            thread.Start();
            thread.Join();
            if (exception != null)
            {
                ExceptionDispatchInfo.Capture(exception).Throw();
            }
        }
    }
}
