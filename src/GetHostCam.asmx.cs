/*
 * Asks a gateway node, over MQTT, for a JPEG camera image and returns the node's reply string.
 * GetImgHexStr logs the call, resolves the node and its host to pick the broker address, then
 * publishes an img command on v1/n/<uniqueid>/cmd. It registers a StatusModel with the shared
 * QueueManager and polls for up to about two seconds for the reply on the matching /ack topic.
 */
using Angel.IOT3.Common.Utility;
using System;
using System.Web.Services;
using Angel.IOT3.Common;

using Angel.IOT3.NodeModel;
using Angel.IOT3.UserModel;
using Angel.IOT3.UserBussiness;
using Angel.IOT3.NodeBussiness;

using System.Threading;
using System.ComponentModel;
using System.Web;
using System.Web.Script.Serialization;
using System.Configuration;


using System.Security.Cryptography;


using Newtonsoft.Json;


namespace middleware.galtavex.com
{
    /// <summary>
    /// GetHostCam 的摘要说明
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class GetHostCam : System.Web.Services.WebService
    {
        /// <summary>
        /// One helper per service instance; it is disconnected after each image request in the
        /// inner finally block.
        /// </summary>
        MQTTHelper helper = new MQTTHelper();

        #region 业务对象
        Angel.IOT3.UserBussiness.iot_APILog bllapilog = new Angel.IOT3.UserBussiness.iot_APILog(PubConstant.ConnectionString);
        Angel.IOT3.NodeBussiness.s30_Host blls30host = new Angel.IOT3.NodeBussiness.s30_Host(PubConstant.ConnectionString);
        Angel.IOT3.NodeBussiness.Node blls30node = new Angel.IOT3.NodeBussiness.Node(PubConstant.ConnectionString);
        Angel.IOT3.NodeBussiness.s30_MqttServer bllmqttserver = new Angel.IOT3.NodeBussiness.s30_MqttServer(PubConstant.ConnectionString);

        #endregion

        #region 获取摄像头图片HEX字符串
        /// <summary>
        /// Returns " " (a single space) when the node or host is not found, "" when an exception
        /// escapes the outer try, and otherwise the reply status string. The camdev parameter is
        /// only written to the audit log.
        /// </summary>
        [WebMethod]
        public string GetImgHexStr(string uniqueid, string camdev)
        {
            #region 记录日志
            HttpRequest request = HttpContext.Current.Request;
            string IP = request.ServerVariables.Get("Remote_Addr").ToString();
            Angel.IOT3.UserModel.iot_APILog mapilog = new Angel.IOT3.UserModel.iot_APILog();
            mapilog.AsmxURL = "GetHostCam";
            mapilog.IP = IP;
            mapilog.UseTime = DateTime.Now;
            mapilog.WebURL = "middleware.galtavex.com";
            mapilog.Method = "GetImgHexStr";
            mapilog.Parameters = "uniqueid:" + uniqueid + ";camdev:" + camdev + ";";
            bllapilog.Add(mapilog);
            #endregion

            try
            {
                //取出中间件IP地址和端口
                Angel.IOT3.NodeModel.Node modelNode = blls30node.GetModel("UniqueID='" + (uniqueid ?? "").Replace("'", "''") + "'");

                // Quotes in uniqueid are doubled for the filter; nodes whose NodeHostFlag is not
                // GateWay are refused.
                if (modelNode == null || modelNode.NodeHostFlag != (int)NodeHostFlag.GateWay)
                {
                    return " ";
                }

                Angel.IOT3.NodeModel.s30_Host modelhost = blls30host.GetModel("HID=" + modelNode.GatewayNo, "");
                if (modelhost == null)
                {
                    return " ";
                }

                // Same broker choice as elsewhere: app settings unless the host's ServerID is
                // above 1 and the broker row exists.
                string ip = System.Configuration.ConfigurationManager.AppSettings["IP"];
                string port = System.Configuration.ConfigurationManager.AppSettings["Port"];
                if (modelhost.ServerID > 1 && modelhost.ServerID != null)
                {
                    Angel.IOT3.NodeModel.s30_MqttServer modelServer = bllmqttserver.GetModel("ID=" + modelhost.ServerID, "ID,Name,IP,Port");
                    if (modelServer != null)
                    {
                        ip = modelServer.IP.Trim();
                        port = modelServer.Port + "";
                    }
                }

                //取图片
                StatusModel statusmodel = new StatusModel();
                statusmodel.nodeUnique = uniqueid;
                // The reply topic is the node command topic plus /ack, e.g. v1/n/abc/cmd/ack.
                statusmodel.subtopic = "v1/n/" + uniqueid + "/cmd/ack";
                statusmodel.requestid = (Guid.NewGuid().ToString());

                try
                {
                    helper.getData(ip, port, "v1/n/" + uniqueid + "/cmd/ack", "v1/n/" + uniqueid + "/cmd", "{\"cmd\":\"img\",\"fmt\":\"jpeg\"}");
                    QueueManager.getInstance().addRequest(statusmodel);
                    LogTxt.Write("----------1 GetImgHexStr" + DateTime.Now);

                    int iDelay = 0;
                    // Ten-per-second polling, capped at 20 tries, so a silent node returns after
                    // about two seconds.
                    while (!statusmodel.isreturn && iDelay < 20)
                    {
                        iDelay++;
                        System.Threading.Thread.Sleep(100);
                    }

                    LogTxt.Write("----------2 GetImgHexStr" + DateTime.Now);
                }
                catch (Exception ex)
                {
                    LogTxt.Write("GetImgHexStr ERROR to: " + ex);
                }
                finally
                {
                    // Always runs, even if publishing throws: it unsubscribes, disconnects and
                    // removes the pending request.
                    helper.Unsubscribe("v1/n/" + uniqueid + "/cmd/ack");
                    helper.Disconnect();
                    QueueManager.getInstance().removeRequest(statusmodel);
                }
                LogTxt.Write("GetImgHexStr:" + statusmodel.status + "    " + statusmodel.nodeUnique + "    " + DateTime.Now);
                return statusmodel.status;
            }
            catch (Exception ex)
            {
                // Only the message is logged here, unlike the inner catch, which logs the whole
                // exception.
                LogTxt.Write("GetImgHexStr ERROR:" + ex.Message);
                return "";
            }
        }
        #endregion
    }
}
