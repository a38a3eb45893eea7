/*
 * Registers URL routes once at application start. Three WCF service types are served under fixed
 * path prefixes through one shared ServiceHostFactory. Two page routes map Webhard links carrying
 * a guid, with or without a filename, onto ASP.NET pages.
 */
using System;
using System.Web;
using System.Web.SessionState;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Activation;
using System.Web.Routing;

namespace Service
{
    public class Global : System.Web.HttpApplication
    {

        protected void Application_Start(object sender, EventArgs e)
        {
            RegisterRoutes();
        }

        private void RegisterRoutes()
        {

            ServiceHostFactory sh = new ServiceHostFactory();
            
            // The PelsaRa1 prefix is the address that Proxy.CreateProxy connects to.
            RouteTable.Routes.Add(new ServiceRoute("PelsaRa1", sh, typeof(PelsaRa)));

            RouteTable.Routes.Add(new ServiceRoute("FileTranfer", sh, typeof(FileTranfer)));

            RouteTable.Routes.Add(new ServiceRoute("LaborService", sh, typeof(LaborService)));

            // The two Webhard patterns differ in segment count, so a URL with a filename segment
            // matches only the second route. The pages read guid and filename from route data.
            RouteTable.Routes.Add(new Route("Webhard/{guid}", new PageRouteHandler("~/Webhard.aspx")));
            RouteTable.Routes.Add(new Route("Webhard/{guid}/{filename}", new PageRouteHandler("~/WebhardFile.aspx")));

            
        }


        protected void Session_Start(object sender, EventArgs e)
        {

        }

        protected void Application_BeginRequest(object sender, EventArgs e)
        {

        }

        protected void Application_AuthenticateRequest(object sender, EventArgs e)
        {

        }

        protected void Application_Error(object sender, EventArgs e)
        {

        }

        protected void Session_End(object sender, EventArgs e)
        {

        }

        protected void Application_End(object sender, EventArgs e)
        {

        }
    }
}
