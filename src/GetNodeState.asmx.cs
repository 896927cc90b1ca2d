/*
 * Answers web-service requests for a gateway node's relay states. Each public method logs the call
 * as an iot_APILog row. GetNodeDevicesState finds the node, its gateway host and the broker
 * address, and returns a cached JSON file under AppSettings["datatext"]\device\ when it is under
 * 300 units old; otherwise getDataswitches publishes on the switches topics and polls a
 * StatusModel registered with QueueManager for about two seconds. GetNodeOneDeviceState picks one
 * entry from the values list, and getNodeChange waits up to about 15 seconds for a report on
 * v1/n/rs/<node> without publishing anything.
 */
using System;
using System.Threading;
using System.Web;
using Angel.IOT3.Common;
using Angel.IOT3.Common.Utility;
using Angel.IOT3.NodeModel;
using Angel.IOT3.UserBussiness;
using Angel.IOT3.UserModel;
using System.Web.Services;
using Newtonsoft.Json.Linq;
using System.Web.Script.Serialization;
using System.Configuration;

namespace middleware.galtavex.com
{
    /// <summary>
    /// GetNodeState 的摘要说明
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class GetNodeState : System.Web.Services.WebService
    {
        /// <summary>
        /// MQTT client for switch-state requests; getDataswitches unsubscribes and disconnects it
        /// in its finally block.
        /// </summary>
        MQTTHelper helper = new MQTTHelper();
        /// <summary>
        /// The business objects share PubConstant.ConnectionString; this one records one log row
        /// per web-method call.
        /// </summary>
        Angel.IOT3.UserBussiness.iot_APILog bllapilog = new Angel.IOT3.UserBussiness.iot_APILog(PubConstant.ConnectionString);
        Angel.IOT3.NodeBussiness.s30_Host blls30host = new Angel.IOT3.NodeBussiness.s30_Host(PubConstant.ConnectionString);
        Angel.IOT3.NodeBussiness.Node blls30node = new Angel.IOT3.NodeBussiness.Node(PubConstant.ConnectionString);
        Angel.IOT3.NodeBussiness.s30_MqttServer bllmqttserver = new Angel.IOT3.NodeBussiness.s30_MqttServer(PubConstant.ConnectionString);
        Angel.IOT3.NodeBussiness.s30_NodeSensor blls30nodesensor = new Angel.IOT3.NodeBussiness.s30_NodeSensor(PubConstant.ConnectionString);

        public GetNodeState()
        {
        }

        /// <summary>
        /// Same reader as in GetNodeData: returns "" on IOException, including a missing file, and
        /// lets other exceptions pass to the caller.
        /// </summary>
        public string getfromtxt(string file)
        {
            try
            {
                return System.IO.File.ReadAllText(file);
            }
            catch (System.IO.IOException)
            {
                return "";
            }
        }

        /// <summary>
        /// Requests all switch states for one node through ip:port and waits for the answer. This
        /// method only polls status.isreturn, so the StatusModel registered with QueueManager has
        /// to be filled in elsewhere. Returns status.status, or "" when setting up the status or
        /// logging throws.
        /// </summary>
        public string getDataswitches(string ip, string port, string uniqueid)
        {
            try
            {
                StatusModel status = new StatusModel();
                status.nodeUnique = uniqueid;
                status.subtopic = "v1/n/" + uniqueid + "/switches/r/ack";
                status.requestid = System.Guid.NewGuid().ToString();
                try
                {
                    // Listens on switches/r/ack and publishes an empty JSON object on switches/r.
                    helper.getData(ip, port, "v1/n/" + uniqueid + "/switches/r/ack", "v1/n/" + uniqueid + "/switches/r", "{ }");

                    QueueManager.getInstance().addRequest(status);

                    LogTxt.Write("----------1 getDataswitches" + DateTime.Now);
                    int i = 0;
                    // At most 20 sleeps of 100 ms, about two seconds, before the current
                    // status.status is returned.
                    while (!status.isreturn && i < 20)
                    {
                        i++;

                        Thread.Sleep(100);
                    }
                    LogTxt.Write("----------2 getDataswitches" + DateTime.Now);    
                }
                catch (Exception ex)
                {
                    LogTxt.Write("ERROR to: getDataswitches:"  + ex);
                }
                finally
                {
                    // Runs on reply, timeout or exception, so no subscription, connection or queue
                    // entry outlives the call.
                    helper.Unsubscribe("v1/n/" + uniqueid + "/switches/r/ack");
                    helper.Disconnect();
                    QueueManager.getInstance().removeRequest(status);
                }
                
                LogTxt.Write(" getDataswitches:" + status.status + "    " + status.nodeUnique + "    " + DateTime.Now);
                return status.status;
            }
            catch (Exception ex)
            {
                LogTxt.Write("getDataswitches: ERROR:" + ex.Message);
                return "";
            }
        }
        /// <summary>
        /// Logs the call and returns what GetNodeDevicesState returns; exceptions from that method
        /// are not caught here.
        /// </summary>
        [WebMethod(Description = "获取节点的所有继电器状态，参数为节点号,如果返回的为空值,设备一直没有在线")]
        public string GetOneNodeDevicesState(string uniqueid)
        {

            HttpRequest httpreq = System.Web.HttpContext.Current.Request;
            string ip = httpreq.ServerVariables.Get("Remote_Addr").ToString();

            Angel.IOT3.UserModel.iot_APILog log = new Angel.IOT3.UserModel.iot_APILog();
            log.AsmxURL = "GetNodeState";
            log.IP = ip;
            log.UseTime = DateTime.Now;
            log.WebURL = "middleware.galtavex.example";
            log.Method = "GetOneNodeDevicesState";
            log.Parameters = "uniqueid:" + uniqueid + ";";
            bllapilog.Add(log);


            return GetNodeDevicesState(uniqueid);

        }

        /// <summary>
        /// Like GetOneNodeDevicesState, but always asks the broker through getDataswitches instead
        /// of reading the cached file. Returns "" for unknown or non-gateway nodes and " " when the
        /// host row is missing.
        /// </summary>
        [WebMethod(Description = "获取节点的所有继电器状态，参数为节点号,如果返回的为空值,设备一直没有在线")]
        public string GetOneNodeDevicesStateForce(string uniqueid)
        {

            HttpRequest httpreq = System.Web.HttpContext.Current.Request;
            string ip = httpreq.ServerVariables.Get("Remote_Addr").ToString();

            Angel.IOT3.UserModel.iot_APILog log = new Angel.IOT3.UserModel.iot_APILog();
            log.AsmxURL = "GetNodeState";
            log.IP = ip;
            log.UseTime = DateTime.Now;
            log.WebURL = "middleware.galtavex.example";
            log.Method = "GetOneNodeDevicesStateForce";
            log.Parameters = "uniqueid:" + uniqueid + ";";
            bllapilog.Add(log);

            Node node = blls30node.GetModel("UniqueID='" + (uniqueid ?? "").Replace("'", "''") + "'");
            if (node == null || node.NodeHostFlag != (int)NodeHostFlag.GateWay)
                return "";

            s30_Host host = blls30host.GetModel("HID=" + node.GatewayNo, "");
            if (host == null)
                return " ";

            String HostIP = ConfigurationManager.AppSettings["IP"];
            String HostPort = ConfigurationManager.AppSettings["Port"];




            // Only a ServerID above 1 selects a s30_MqttServer row, whose trimmed IP and Port
            // replace the configured defaults; if that row is missing, the defaults stay.
            if (host.ServerID != null && host.ServerID > 1)
            {
                s30_MqttServer mqttserver = bllmqttserver.GetModel("ID=" + host.ServerID, "ID,Name,IP,Port");
                if (mqttserver != null)
                {
                    HostIP = mqttserver.IP.Trim();
                    HostPort = mqttserver.Port.ToString();
                }
            }

            return getDataswitches(HostIP, HostPort, uniqueid);

        }
        /// <summary>
        /// Returns the node's switch-state JSON, preferring
        /// &lt;datatext&gt;\device\&lt;uniqueid&gt;.txt and otherwise querying the broker. There is
        /// no catch, so malformed file content or a non-numeric time throws to the caller.
        /// </summary>
        public string GetNodeDevicesState(string uniqueid)
        {


            Node node = blls30node.GetModel("UniqueID='" + (uniqueid ?? "").Replace("'", "''") + "'");
            if (node == null || node.NodeHostFlag != (int)NodeHostFlag.GateWay)
                return "";

            s30_Host host = blls30host.GetModel("HID=" + node.GatewayNo, "");
            if (host == null)
                return " ";
            String HostIP = ConfigurationManager.AppSettings["IP"];
            String HostPort = ConfigurationManager.AppSettings["Port"];
            if (host.ServerID != null && host.ServerID > 1)
            {
                s30_MqttServer mqttserver = bllmqttserver.GetModel("ID=" + host.ServerID, "ID,Name,IP,Port");
                if (mqttserver != null)
                {
                    HostIP = mqttserver.IP.Trim();
                    HostPort = mqttserver.Port.ToString();
                }
            }
            //从本地txt文件中读数据
            string fileurl = ConfigurationManager.AppSettings["datatext"] + "\\device\\" + uniqueid + ".txt";
            string result = getfromtxt(fileurl);
            //判断本地文件数据是否过期，及设备是否在线,如果设备不在线，则请求mosquitto broker
            if (result.Length > 0)
            {
                JObject dbinfo = JObject.Parse(result);
                // The current time comes from TimeSpanHelper.ConvertDataTimeLong and is compared
                // with the file's time field; a difference under 300 returns the file. For
                // example, 1000 against 750 gives 250, so the file is returned; 1000 against 650
                // gives 350, so the broker is asked.
                int timenow = Convert.ToInt32(TimeSpanHelper.ConvertDataTimeLong(DateTime.Now));
                int timedb = Convert.ToInt32(dbinfo["time"].ToString());
                if (timenow - timedb < 300)
                    return result;
                else
                {
                    return getDataswitches(HostIP, HostPort, uniqueid);

                }
            }
            return getDataswitches(HostIP, HostPort, uniqueid);

        }
        /// <summary>
        /// Returns one relay state as {"uniqueid":..,"data":..,"time":..}, with deviceno counted
        /// from 1. Any exception, including one thrown by GetNodeDevicesState, is logged and gives
        /// "".
        /// </summary>
        [WebMethod(Description = "获取节点的某个继电器状态，参数为节点号，设备号,如果返回的为空值,设备没有在线")]
        public string GetNodeOneDeviceState(string uniqueid, int deviceno)
        {

            HttpRequest httpreq = System.Web.HttpContext.Current.Request;
            string ip = httpreq.ServerVariables.Get("Remote_Addr").ToString();

            Angel.IOT3.UserModel.iot_APILog log = new Angel.IOT3.UserModel.iot_APILog();
            log.AsmxURL = "GetNodeState";
            log.IP = ip;
            log.UseTime = DateTime.Now;
            log.WebURL = "middleware.galtavex.example";
            log.Method = "GetNodeOneDeviceState";
            log.Parameters = "uniqueid:" + uniqueid + ";deviceno:" + deviceno + ";";
            bllapilog.Add(log);

            try
            {
                string returnstr = GetNodeDevicesState(uniqueid);
                if (returnstr.Length < 1)
                    return "";

                JObject dbinfo = JObject.Parse(returnstr);
                // The values array is turned into text, and its brackets, line breaks and quotes
                // become spaces before the split on commas. For example, ["1","0"] yields two
                // pieces holding 1 and 0 with surrounding spaces, and those spaces stay in the
                // returned value.
                string tempdata = dbinfo["data"]["values"].ToString();
                string ndata = tempdata.Replace('[', ' ').Replace(']', ' ').Replace('\r', ' ').Replace('\n', ' ').Replace('\"', ' ');
                string[] datas = ndata.Split(',');//元数据
                // A deviceno larger than the number of pieces returns "". A value of 0 or less
                // passes this test, indexes below zero and ends in the catch.
                if (datas.Length < deviceno)
                    return "";
                string jsondata = "{\"uniqueid\":\"" + uniqueid + "\",\"data\":\"" +
                    datas[deviceno - 1] + "\",\"time\":\"" + dbinfo["time"] + "\"}";
                return jsondata;

            }
            catch (Exception e)
            {
                LogTxt.Write("GetNodeOneDeviceState" + e.Message);
                return "";
            }

        }

        /// <summary>
        /// 获取节点订阅的主题
        /// </summary>
        /// <param name="nodeunique"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        [WebMethod]
        public string getNodeChange(string nodeunique, string id)
        {
            // Waits for a report on v1/n/rs/<nodeunique> without sending anything; Global
            // subscribes to v1/n/rs/# on two brokers, and that pattern covers this topic.
            HttpRequest httpreq = System.Web.HttpContext.Current.Request;
            string ip = httpreq.ServerVariables.Get("Remote_Addr").ToString();

            Angel.IOT3.UserModel.iot_APILog log = new Angel.IOT3.UserModel.iot_APILog();
            log.AsmxURL = "GetNodeState";
            log.IP = ip;
            log.UseTime = DateTime.Now;
            log.WebURL = "middleware.galtavex.example";
            log.Method = "getNodeChange";
            log.Parameters = "nodeunique:" + nodeunique + ";id:" + id + ";";
            bllapilog.Add(log);
            LogTxt.Write("getNodeChange called !" + nodeunique + " " + id);

            StatusModel status = new StatusModel();
            status.nodeUnique = nodeunique;
            status.subtopic = "v1/n/rs/" + nodeunique;
            // The caller supplies the request id here, instead of a new GUID.
            status.requestid = id;
            try
            {
                QueueManager.getInstance().addRequest(status);

                LogTxt.Write("----------1 getNodeChange" + DateTime.Now);
                int i = 0;
                // Allows up to 150 sleeps of 100 ms, about 15 seconds, compared with two seconds
                // for the read requests.
                while (!status.isreturn && i < 150)
                {
                    i++;

                    Thread.Sleep(100);
                }
                LogTxt.Write("----------2 getNodeChange" + DateTime.Now);
            }
            catch (Exception ex)
            {
                LogTxt.Write("ERROR to: getNodeChange" + ex);
            }
            finally
            {
                // Only the queue entry is removed; this method opened no MQTT subscription or
                // connection.
                QueueManager.getInstance().removeRequest(status);
            }
            LogTxt.Write("getNodeChange:" + status.status + "    " + status.nodeUnique + "    " + DateTime.Now);

            return status.status;
        }
    }
}
