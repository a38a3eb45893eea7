/*
 * Wraps a WCF channel factory for the IService contract hosted at /PelsaRa1 on a given server.
 * CreateProxy must run before Client is used, since Client is null until then. CloseProxy releases
 * the factory, and a fault on the factory triggers the same cleanup through the Faulted handler.
 */
using System;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.ServiceModel.Dispatcher;
using System.ServiceModel.Channels;


using GST.Business;

namespace Service
{
    public class Proxy
    {
        private ChannelFactory<IService> proxy;
        private IService client;

        #region 속성(Property)
        public IService Client
        {
            get
            {
                return this.client;
            }
        }
        #endregion

        public void CreateProxy(string serverIP)
        {
            string sUrl = "http://" + serverIP + "/PelsaRa1";
            EndpointAddress ea = new EndpointAddress(sUrl);

            WSHttpBinding wsHttpBinding = new WSHttpBinding();
            // Uses no transport or message security, so calls travel over plain HTTP. The
            // received-message size limit is raised to int.MaxValue bytes.
            wsHttpBinding.Security.Mode = SecurityMode.None;
            wsHttpBinding.MaxReceivedMessageSize = int.MaxValue;
            // Opening and closing get 5 seconds each; sending and receiving a call get 120 seconds
            // each.
            wsHttpBinding.OpenTimeout = TimeSpan.FromSeconds(5);
            wsHttpBinding.CloseTimeout = TimeSpan.FromSeconds(5);
            wsHttpBinding.SendTimeout = TimeSpan.FromSeconds(120);
            wsHttpBinding.ReceiveTimeout = TimeSpan.FromSeconds(120);
            wsHttpBinding.ReliableSession.InactivityTimeout = TimeSpan.FromSeconds(120);

            proxy = new ChannelFactory<IService>(wsHttpBinding, ea);
            proxy.Faulted += new EventHandler(proxy_Faulted);

            this.client = proxy.CreateChannel();
        }


        public void CloseProxy()
        {
            if (this.proxy != null)
            {
                try
                {
                    // Closes only from Opened and aborts only from Faulted. In other states, such
                    // as Created, the factory is not touched before the reference is dropped.
                    if (this.proxy.State == CommunicationState.Opened)
                    {
                        proxy.Close();
                    }
                    else if (this.proxy.State == CommunicationState.Faulted)
                    {
                        proxy.Abort();
                    }
                }
                catch (CommunicationException)
                {

                    // If Close itself fails, Abort tears the factory down without waiting.
                    proxy.Abort();

                }
                catch (TimeoutException)
                {

                    proxy.Abort();

                }
                catch (Exception ex)
                {

                    proxy.Abort();



                    throw ex;

                }
            }

            // After a normal close the field is cleared, so a repeated CloseProxy does nothing.
            proxy = null;

        }


        /// <summary>
        /// Raised when the factory enters the Faulted state, so CloseProxy takes its Abort branch.
        /// </summary>
        void proxy_Faulted(object sender, EventArgs e)
        {
            this.CloseProxy();
        }

    }
}
