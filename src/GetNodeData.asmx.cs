/*
 * Answers web-service requests for a gateway node's sensor data. Each public method first writes
 * an API log row. GetNodeDatas then finds the node, its gateway host and the broker address. It
 * returns a cached JSON file when that file is under 300 seconds old and is not flagged by a
 * negative data.e value; otherwise getData publishes a read request and polls a StatusModel
 * registered with QueueManager for about two seconds. GetOneSensorData extracts one sensor value
 * from that JSON, and GetSensorAdc builds a per-sensor address and runs the same publish-and-poll
 * sequence on the singular sensor topics.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading;
using System.Web;
using System.Web.Services;
using Angel.IOT3.Common;
using Angel.IOT3.Common.Utility;
using Angel.IOT3.NodeModel;
using Angel.IOT3.UserBussiness;
using System.Web.Script.Serialization;
using Newtonsoft.Json.Linq;

namespace middleware.galtavex.com
{
    /// <summary>
    /// GetNodeData 的摘要说明
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class GetNodeData : System.Web.Services.WebService
    {
        /// <summary>
        /// MQTT client used by getData and GetSensorAdc; both unsubscribe and disconnect it in a
        /// finally block at the end of each request.
        /// </summary>
        MQTTHelper helper = new MQTTHelper();
        /// <summary>
        /// All business objects below are built with PubConstant.ConnectionString; this one stores
        /// one iot_APILog row per web-method call.
        /// </summary>
        Angel.IOT3.UserBussiness.iot_APILog bllapilog = new Angel.IOT3.UserBussiness.iot_APILog(PubConstant.ConnectionString);
        Angel.IOT3.NodeBussiness.s30_Host blls30host = new Angel.IOT3.NodeBussiness.s30_Host(PubConstant.ConnectionString);
        /// <summary>
        /// Looked up by UniqueID to get the node's gateway number and host flag.
        /// </summary>
        Angel.IOT3.NodeBussiness.Node blls30node = new Angel.IOT3.NodeBussiness.Node(PubConstant.ConnectionString);
        /// <summary>
        /// Supplies the IP and Port that replace the AppSettings broker address when a host names a
        /// server.
        /// </summary>
        Angel.IOT3.NodeBussiness.s30_MqttServer bllmqttserver = new Angel.IOT3.NodeBussiness.s30_MqttServer(PubConstant.ConnectionString);
        Angel.IOT3.NodeBussiness.s30_NodeSensor blls30nodesensor = new Angel.IOT3.NodeBussiness.s30_NodeSensor(PubConstant.ConnectionString);

        public GetNodeData()
        {
        }

        /// <summary>
        /// Returns Unix seconds as a string: the UTC ticks since 1970-01-01 divided by 10,000,000
        /// ticks per second, with the remainder dropped. For example, 1970-01-01 00:01:30 UTC is
        /// 900,000,000 ticks and gives "90". GetNodeDatas compares this value with the cached
        /// "time" field.
        /// </summary>
        public static string GetTimeStamp(DateTime dt)
        {
            System.DateTime startTime = dt.ToUniversalTime();
            return ((startTime.Ticks - new DateTime(1970, 1, 1, 0, 0, 0, 0).Ticks) / 10000000L).ToString();
        }


        /// <summary>
        /// Sends a sensor-read request for one node through the broker at ip:port and waits for the
        /// reply. The StatusModel is registered with QueueManager, so code outside this method can
        /// set status.isreturn and status.status when an answer arrives; nothing here sets them.
        /// Returns status.status, or "" when building the status or logging throws.
        /// </summary>
        public string getData(string ip, string port, string uniqueid)
        {
            try
            {
                StatusModel status = new StatusModel();
                status.nodeUnique = uniqueid;
                status.subtopic = "v1/n/" + uniqueid + "/sensors/r/ack";
                // A new GUID gives each wait its own request id, so concurrent waits for the same
                // node carry different ids.
                status.requestid = System.Guid.NewGuid().ToString();
                try
                {
                    // Passes the ack topic to listen on, the request topic to publish to, and an
                    // empty JSON object as the payload.
                    helper.getData(ip, port, "v1/n/" + uniqueid + "/sensors/r/ack", "v1/n/" + uniqueid + "/sensors/r", "{ }");

                    QueueManager.getInstance().addRequest(status);

                    LogTxt.Write("----------1 GetNodeDatas " + DateTime.Now);
                    // Polls at most 20 times with 100 ms sleeps, so the call gives up after about
                    // two seconds and returns whatever status.status holds at that point.
                    int i = 0;
                    while (!status.isreturn && i < 20)
                    {
                        i++;

                        Thread.Sleep(100);
                    }
                    LogTxt.Write("----------2 GetNodeDatas " + DateTime.Now);

                }
                catch (Exception ex)
                {
                    LogTxt.Write("GetNodeDatas ERROR to: " + ex);
                }
                finally
                {
                    // Runs on reply, timeout or exception: drops the ack subscription, closes the
                    // connection and removes the status from QueueManager so no entry is left
                    // behind.
                    helper.Unsubscribe("v1/n/" + uniqueid + "/sensors/r/ack");
                    helper.Disconnect();
                    QueueManager.getInstance().removeRequest(status);
                }
                LogTxt.Write("GetNodeDatass " + status.status + "    " + status.nodeUnique + "    " + DateTime.Now);
                return status.status;
            }
            catch (Exception ex)
            {
                LogTxt.Write("GetNodeDatas ERROR:" + ex.Message);
                return "";
            }


        }


        /// <summary>
        /// Public entry point: logs the caller's remote address and parameters, then hands off to
        /// GetNodeDatas, which may answer from the cached file.
        /// </summary>
        [WebMethod(Description = "获取节点的所有数据，参数为节点号,如果返回的为空值或者不是5分钟之内的数据,说明设备当前不在线")]
        public string GetOneNodeData(string uniqueid)
        {
            HttpRequest httpreq = System.Web.HttpContext.Current.Request;
            // Remote_Addr is the client address as the server sees it; it is stored in the log
            // row.
            string ip = httpreq.ServerVariables.Get("Remote_Addr").ToString();

            Angel.IOT3.UserModel.iot_APILog log = new Angel.IOT3.UserModel.iot_APILog();
            log.AsmxURL = "GetNodeData";
            log.IP = ip;
            log.UseTime = DateTime.Now;
            log.WebURL = "middleware.galtavex.example";
            log.Method = "GetOneNodeData";
            log.Parameters = "uniqueid:" + uniqueid + ";";
            bllapilog.Add(log);
            return GetNodeDatas(uniqueid);
        }

        /// <summary>
        /// Same logging as GetOneNodeData, but it skips the cache file and always asks the broker
        /// through getData. Returns a single space when the node is unknown, is not a gateway node,
        /// or has no host row.
        /// </summary>
        [WebMethod(Description = "获取节点的所有数据，参数为节点号,如果返回的为空值或者不是5分钟之内的数据,说明设备当前不在线")]
        public string GetOneNodeDataForce(string uniqueid)
        {
            HttpRequest httpreq = System.Web.HttpContext.Current.Request;
            string ip = httpreq.ServerVariables.Get("Remote_Addr").ToString();

            Angel.IOT3.UserModel.iot_APILog log = new Angel.IOT3.UserModel.iot_APILog();
            log.AsmxURL = "GetNodeData";
            log.IP = ip;
            log.UseTime = DateTime.Now;
            log.WebURL = "middleware.galtavex.example";
            log.Method = "GetOneNodeDataForce";
            log.Parameters = "uniqueid:" + uniqueid + ";";
            bllapilog.Add(log);

            // Single quotes are doubled before the value goes into the filter text, and a null
            // uniqueid becomes an empty string.
            Node node = blls30node.GetModel("UniqueID='" + (uniqueid ?? "").Replace("'", "''") + "'");
            // Only nodes whose NodeHostFlag equals NodeHostFlag.GateWay continue; other nodes and
            // unknown ids end the call here.
            if (node == null || node.NodeHostFlag != (int)NodeHostFlag.GateWay)
                return " ";

            s30_Host host = blls30host.GetModel("HID=" + node.GatewayNo, "");
            if (host == null)
                return " ";

            // Default broker address from configuration, used unless the host names a server row
            // below.
            String HostIP = ConfigurationManager.AppSettings["IP"];
            String HostPort = ConfigurationManager.AppSettings["Port"];

            // A ServerID of 1 or more selects a s30_MqttServer row whose trimmed IP and Port
            // replace the defaults; if that row is missing, the defaults stay.
            if (host.ServerID != null && host.ServerID >= 1)
            {
                s30_MqttServer mqttserver = bllmqttserver.GetModel("ID=" + host.ServerID, "ID,Name,IP,Port");
                if (mqttserver != null)
                {
                    HostIP = mqttserver.IP.Trim();
                    HostPort = mqttserver.Port.ToString();
                }
            }
            try
            {
                string resultdata = getData(HostIP, HostPort, uniqueid);
                return resultdata;
            }
            catch (Exception e)
            {
                LogTxt.Write("GetNodeDatas ERROR:" + e.Message);
                return "";
            }
        }


        /// <summary>
        /// Returns the node's JSON data string, preferring the file at
        /// AppSettings["datatext"]\data\&lt;uniqueid&gt;.txt. Returns "" for unknown or non-gateway
        /// nodes and " " when the host row is missing. Any exception inside the try, such as
        /// malformed JSON or a non-numeric time, is logged and gives "".
        /// </summary>
        public string GetNodeDatas(string uniqueid)
        {
            Node node = blls30node.GetModel("UniqueID='" + (uniqueid ?? "").Replace("'", "''") + "'");
            if (node == null || node.NodeHostFlag != (int)NodeHostFlag.GateWay)
                return "";

            s30_Host host = blls30host.GetModel("HID=" + node.GatewayNo, "");
            if (host == null)
                return " ";

            String HostIP = ConfigurationManager.AppSettings["IP"];
            String HostPort = ConfigurationManager.AppSettings["Port"];

            if (host.ServerID != null && host.ServerID >= 1)
            {
                s30_MqttServer mqttserver = bllmqttserver.GetModel("ID=" + host.ServerID, "ID,Name,IP,Port");
                if (mqttserver != null)
                {
                    HostIP = mqttserver.IP.Trim();
                    HostPort = mqttserver.Port.ToString();
                }
            }
            try
            {
                //从本地txt文件中读数据
                string fileurl = ConfigurationManager.AppSettings["datatext"] + "\\data\\" + uniqueid + ".txt";
                // getfromtxt returns "" when the file is absent, which skips straight to the
                // broker request at the end.
                string result = getfromtxt(fileurl);
                //判断本地文件数据是否过期，及设备是否在线,如果设备不在线，则请求mosquitto broker
                if (result.Length > 0)
                {
                    JObject dbinfo = JObject.Parse(result);
                    // A data.e field that exists, is not the literal "#es" and parses to a
                    // negative integer forces a live request whatever the file's age. For example,
                    // "-1" goes to the broker, while "0" or "#es" fall through to the age check.
                    // Any other non-numeric value makes int.Parse throw, so the method returns "".
                    if (dbinfo["data"]["e"] != null && !dbinfo["data"]["e"].ToString().Equals("#es") && int.Parse(dbinfo["data"]["e"].ToString()) < 0)
                    {
                        return getData(HostIP, HostPort, uniqueid);
                    }
                    // Both values are Unix seconds, and a difference under 300 (five minutes)
                    // returns the file unchanged. For example, now 1000 and time 800 gives 200, so
                    // the cached text is returned; time 650 gives 350, so the broker is asked.
                    int timenow = Convert.ToInt32(GetTimeStamp(DateTime.Now));
                    int timedb = Convert.ToInt32(dbinfo["time"].ToString());
                    if (timenow - timedb < 300)
                        return result;
                    else
                    {
                        return getData(HostIP, HostPort, uniqueid);
                    }
                }
                return getData(HostIP, HostPort, uniqueid);
            }
            catch (Exception e)
            {
                LogTxt.Write("GetNodeDatas ERROR:" + e.Message);
                return "";
            }


        }
        /// <summary>
        /// Reads a whole text file and returns "" on IOException, which includes a missing file or
        /// directory; other exceptions, such as denied access, pass to the caller.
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
        /// Returns one sensor value wrapped as {"uniqueid":..,"data":..,"time":..}, taken from the
        /// JSON that GetNodeDatas returns. The key joins sensorno and channel with an underscore;
        /// for example, sensorno 3 with the default channel 0 reads data["3_0"].
        /// </summary>
        [WebMethod(Description = "获取节点的所有数据，参数为节点号,如果返回的为空值或者不是5分钟之内的数据,说明设备当前不在线")]
        public string GetOneSensorData(string uniqueid, int sensorno, int channel = 0)
        {
            HttpRequest httpreq = System.Web.HttpContext.Current.Request;
            string ip = httpreq.ServerVariables.Get("Remote_Addr").ToString();

            Angel.IOT3.UserModel.iot_APILog log = new Angel.IOT3.UserModel.iot_APILog();
            log.AsmxURL = "GetNodeData";
            log.IP = ip;
            log.UseTime = DateTime.Now;
            log.WebURL = "middleware.galtavex.example";
            log.Method = "GetOneSensorData";
            log.Parameters = "uniqueid:" + uniqueid + ";sensorno:" + sensorno + ";channel:" + channel + ";"; 
            bllapilog.Add(log);
            try
            {
                string sensortype = sensorno + "_" + channel;
                string returnstr = GetNodeDatas(uniqueid);
                // Only an empty string stops here. The single-space result for a missing host
                // reaches JObject.Parse, which throws, and the catch turns it into "".
                if (returnstr.Length < 1)
                    return "";

                JObject dbinfo = JObject.Parse(returnstr);

                // A sensor key missing from data gives null, which concatenates as an empty "data"
                // string.
                string jsondata = "{\"uniqueid\":\"" + uniqueid + "\",\"data\":\"" +
                    dbinfo["data"][sensortype] + "\",\"time\":\"" + dbinfo["time"] + "\"}";
                return jsondata;
                
            }
            catch (Exception e)
            {
                LogTxt.Write("GetOneSensorData ERROR:" + e.Message);
                return "";
            }

        }




        /// <summary>
        /// Asks the broker live for one sensor's voltage reading. It finds node, host and broker as
        /// GetNodeDatas does, except that only a ServerID above 1 replaces the configured address.
        /// It then looks up the node's sensor row by NodeNo, sensor type and channel, and publishes
        /// the derived address on the singular sensor/r topic.
        /// </summary>
        [WebMethod(Description = "获取节点的单个传感器电压")]
        public string GetSensorAdc(string uniqueid, int sensor, int channel = 0)
        {

            HttpRequest httpreq = System.Web.HttpContext.Current.Request;
            string ip = httpreq.ServerVariables.Get("Remote_Addr").ToString();

            Angel.IOT3.UserModel.iot_APILog log = new Angel.IOT3.UserModel.iot_APILog();
            log.AsmxURL = "GetNodeData";
            log.IP = ip;
            log.UseTime = DateTime.Now;
            log.WebURL = "middleware.galtavex.example";
            log.Method = "GetSensorAdc";
            log.Parameters = "uniqueid:" + uniqueid + ";sensor:" + sensor + ";channel:" + channel + ";";
            bllapilog.Add(log);



            try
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

                // Only the first matching s30_NodeSensor row is used; if nothing matches, the
                // method returns "".
                string tjwhere = " 1=1 And NodeNo =" + node.NodeNo + " and  SensorTypeID=" + sensor + " and  Channel=" + channel + "";
                List<s30_NodeSensor> sensordetails = blls30nodesensor.GetModelList(tjwhere);
                if (sensordetails.Count < 1)
                    return "";
                s30_NodeSensor sensordetail = sensordetails[0];

                // The reading address is the stored Address with its last path segment increased
                // by 3; for example, "a/b/5" keeps the prefix "a/b/" and becomes "a/b/8". With no
                // '/', LastIndexOf gives -1, so the prefix is empty and the whole Address is
                // parsed as the number. A non-numeric last segment throws, and the outer catch
                // returns "".
                string topicurl = sensordetail.Address;
                string gettopicurl = topicurl.Substring(0, topicurl.LastIndexOf('/') + 1);
                int addradc = int.Parse(topicurl.Substring(topicurl.LastIndexOf('/') + 1, topicurl.Length - topicurl.LastIndexOf('/') - 1)) + 3;
                String sendtopic = gettopicurl + addradc.ToString();

                LogTxt.Write("GetSensorAdc to Topic" + uniqueid + "  Message :" + "{ }");
                StatusModel status = new StatusModel();
                status.nodeUnique = uniqueid;
                status.subtopic = "v1/n/" + uniqueid + "/sensor/r/ack";
                status.requestid = System.Guid.NewGuid().ToString();
                try
                {
                   // The payload carries the derived address as {"addr":"..."}; the reply is
                   // expected on sensor/r/ack, a different topic family from the sensors topics
                   // used by getData.
                   helper.getData(HostIP, HostPort, "v1/n/" + uniqueid + "/sensor/r/ack", "v1/n/" + uniqueid + "/sensor/r",
                        "{\"addr\":\"" + sendtopic + "\"}");

                    QueueManager.getInstance().addRequest(status);

                    LogTxt.Write("----------1 GetSensorAdc" + DateTime.Now);
                    int i = 0;
                    // Same two-second polling limit as getData: 20 checks, 100 ms apart.
                    while (!status.isreturn && i < 20)
                    {
                        i++;

                        Thread.Sleep(100);
                    }

                    LogTxt.Write("----------2 GetSensorAdc" + DateTime.Now);

                }
                catch (Exception ex)
                {
                    LogTxt.Write("ERROR to: GetSensorAdc:" + ex);
                }
                finally
                {
                    // Cleanup matches getData's and runs whether or not a reply arrived.
                    helper.Unsubscribe("v1/n/" + uniqueid + "/sensor/r/ack");
                    helper.Disconnect();
                    QueueManager.getInstance().removeRequest(status);
                }

                LogTxt.Write("GetSensorAdc" + status.status + "    " + status.nodeUnique + "    " + DateTime.Now);


                return status.status;

            }
            catch (Exception e)
            {
                LogTxt.Write("ERROR:GetSensorAdc:" + e.Message);
                return "";
            }


        }


    }
}
