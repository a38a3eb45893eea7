// Stand-in for System.ServiceModel.Activation.ServiceRoute, compiled into the app only when it is
// built for Mono: Mono has no ServiceRoute, and Mono's WCF cannot read a wsHttpBinding from Web.config.
// The route hands each request to Mono's own (internal) WCF handler, SvcHttpHandler, and the service
// host it starts takes its endpoints from Web.config, making the wsHttpBinding one itself. Operations run
// with no ambient transaction (Mono does not honour TransactionScopeRequired).
#if MONO
using System.Collections;
using System.Configuration;
using System.Linq;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Transactions;
using System.Reflection;
using Binding = System.ServiceModel.Channels.Binding;
using BindingParameterCollection = System.ServiceModel.Channels.BindingParameterCollection;
using System.ServiceModel.Configuration;
using System.Web;
using System.Web.Routing;

namespace System.ServiceModel.Activation
{
    public class ServiceRoute : RouteBase, IRouteHandler
    {
        private static readonly Assembly wcf = typeof(ServiceHostBase).Assembly;
        // 만들 때 Mono 가 ASP.NET 안에서 WCF 를 쓰도록 설정된다.
        private static readonly object factory = Activator.CreateInstance(wcf.GetType("System.ServiceModel.Channels.SvcHttpHandlerFactory"), true);

        private readonly string prefix;
        private readonly Type serviceType;

        public ServiceRoute(string routePrefix, ServiceHostFactoryBase serviceHostFactory, Type serviceType)
        {
            this.prefix = routePrefix;
            this.serviceType = serviceType;
        }

        public override RouteData GetRouteData(HttpContextBase httpContext)
        {
            string path = httpContext.Request.AppRelativeCurrentExecutionFilePath.Substring(2) + httpContext.Request.PathInfo;
            if (path.Equals(prefix, StringComparison.OrdinalIgnoreCase) || path.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase))
                return new RouteData(this, this);
            return null;
        }

        public override VirtualPathData GetVirtualPath(RequestContext requestContext, RouteValueDictionary values)
        {
            return null;
        }

        public IHttpHandler GetHttpHandler(RequestContext requestContext)
        {
            string url = VirtualPathUtility.ToAbsolute("~/" + prefix);
            IDictionary handlers = (IDictionary)factory.GetType().GetField("handlers", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            lock (handlers)
            {
                if (!handlers.Contains(url))
                    handlers[url] = Activator.CreateInstance(wcf.GetType("System.ServiceModel.Channels.SvcHttpHandler"), BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance,
                        null, new object[] { serviceType, typeof(ConfigServiceHostFactory), url }, null);
                return (IHttpHandler)handlers[url];
            }
        }
    }

    public class ConfigServiceHostFactory : ServiceHostFactory
    {
        // Mono 의 SvcHttpHandler 는 서비스 형식 이름으로 호출한다.
        public override ServiceHostBase CreateServiceHost(string constructorString, Uri[] baseAddresses)
        {
            return CreateServiceHost(Type.GetType(constructorString) ?? typeof(ConfigServiceHost).Assembly.GetType(constructorString), baseAddresses);
        }

        protected override ServiceHost CreateServiceHost(Type serviceType, Uri[] baseAddresses)
        {
            return new ConfigServiceHost(serviceType, baseAddresses);
        }
    }

    public class ConfigServiceHost : ServiceHost
    {
        public ConfigServiceHost(Type serviceType, Uri[] baseAddresses) : base(serviceType, baseAddresses)
        {
        }

        protected override void ApplyConfiguration()
        {
            ServicesSection services = (ServicesSection)ConfigurationManager.GetSection("system.serviceModel/services");
            BindingsSection bindings = (BindingsSection)ConfigurationManager.GetSection("system.serviceModel/bindings");
            foreach (ServiceEndpointElement e in services.Services[Description.ServiceType.FullName].Endpoints)
            {
                Binding binding;
                if (e.Binding == "wsHttpBinding")
                {
                    WSHttpBindingElement be = bindings.WSHttpBinding.Bindings[e.BindingConfiguration];
                    binding = new WSHttpBinding(be.Security.Mode) { MaxReceivedMessageSize = be.MaxReceivedMessageSize };
                }
                else
                    binding = new BasicHttpBinding(e.BindingConfiguration);
                AddServiceEndpoint(e.Contract, binding, e.Address);
            }
            Description.Behaviors.Add(new SuppressTransactionBehavior());
        }
    }

    // Mono 의 트랜잭션 흐름 채널은 열 때 만든 TransactionScope 를 스레드에 남기고, 닫으면 완료시킨다.
    // 그 스레드에서 작업이 Transaction.Current 를 읽으면 예외가 나므로, 작업은 트랜잭션 없이 실행한다.
    public class SuppressTransactionBehavior : IServiceBehavior
    {
        public void AddBindingParameters(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase, System.Collections.ObjectModel.Collection<ServiceEndpoint> endpoints, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyDispatchBehavior(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
            foreach (ChannelDispatcher cd in serviceHostBase.ChannelDispatchers.OfType<ChannelDispatcher>())
                foreach (EndpointDispatcher ed in cd.Endpoints)
                    foreach (DispatchOperation op in ed.DispatchRuntime.Operations)
                        op.Invoker = new SuppressInvoker(op.Invoker);
        }

        public void Validate(ServiceDescription serviceDescription, ServiceHostBase serviceHostBase)
        {
        }
    }

    public class SuppressInvoker : IOperationInvoker
    {
        private readonly IOperationInvoker inner;

        public SuppressInvoker(IOperationInvoker inner)
        {
            this.inner = inner;
        }

        public bool IsSynchronous { get { return inner.IsSynchronous; } }

        public object[] AllocateInputs()
        {
            return inner.AllocateInputs();
        }

        public object Invoke(object instance, object[] inputs, out object[] outputs)
        {
            using (new TransactionScope(TransactionScopeOption.Suppress))
                return inner.Invoke(instance, inputs, out outputs);
        }

        public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state)
        {
            return inner.InvokeBegin(instance, inputs, callback, state);
        }

        public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result)
        {
            return inner.InvokeEnd(instance, out outputs, result);
        }
    }
}
#endif
