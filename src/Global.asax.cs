/*
 * Opens two MQTT subscriptions when the application starts, one per configured report server, both
 * on the v1/n/rs/# wildcard at port 1883 with separate client ids. Each connection has its own try
 * block, so a failure on the first still lets the second be tried. QueueManager's
 * RemoveactiveRequet then runs after the second attempt, whatever its outcome.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;
using Angel.IOT3.Common.Utility;

namespace middleware.galtavex.com
{
    public class Global : System.Web.HttpApplication
    {
        MQTTHelper helper2 = new MQTTHelper();
        MQTTHelper helper = new MQTTHelper();
        protected void Application_Start(object sender, EventArgs e)
        {
            try
            {
                LogTxt.Write("Application_Start111111");
                // The broker host comes from AppSettings["ReportServer"]; 1883 is the standard
                // unencrypted MQTT port.
                helper2.Connect(System.Configuration.ConfigurationManager.AppSettings["ReportServer"], 1883, "webapitest");
                helper2.Subscribe("v1/n/rs/#");
            }
            catch (Exception ex)
            {
                LogTxt.Write("Application_Start " + ex.Message);
            }
            try
            {
                helper.Connect(System.Configuration.ConfigurationManager.AppSettings["ReportServer2"], 1883, "webapitest123");
                helper.Subscribe("v1/n/rs/#");
            }
            catch (Exception ex)
            {
                LogTxt.Write("Application_Start " + ex.Message);
            }
            finally
            {
                // This sits in the finally of the second block only: it runs even when the second
                // connection fails, but an exception it throws is not caught here.
                QueueManager.getInstance().RemoveactiveRequet();
            }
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
