/*
 * Exposes web methods that push commands to a gateway node over MQTT and wait briefly for its
 * acknowledgement. Every web method logs the call, resolves the node by its UniqueID, requires it
 * to be a gateway, finds its host row and picks a broker address from the application settings or
 * from the host's server record. The single-relay, LED and all-relay methods empty a per-device
 * text file and then publish to the node's switch or switches topic; ClearMask publishes to the
 * host's cmd topic instead. In each send, a StatusModel is registered with the QueueManager
 * singleton and the method polls its isreturn flag for about two seconds. A finally block then
 * unsubscribes, disconnects and removes the request before r.status is returned.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using Angel.IOT3.UserModel;
using Angel.IOT3.UserBussiness;
using Angel.IOT3.Common;
using System.Data.SqlClient;
using System.Configuration;

namespace middleware.galtavex.com
{
    /// <summary>
    /// SetDeviceState 的摘要说明
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    // 若要允许使用 ASP.NET AJAX 从脚本中调用此 Web 服务，请取消对下行的注释。 
    [System.Web.Script.Services.ScriptService]
    public class SetDeviceState : System.Web.Services.WebService
    {
        /// <summary>
        /// Shared by every web method of this instance: each send calls getData on it and then, in
        /// its finally block, Unsubscribe and Disconnect.
        /// </summary>
        private MQTTHelper helper = new MQTTHelper();
        /// <summary>
        /// Data-access objects, all built on PubConstant.ConnectionString; the methods query them
        /// with WHERE text assembled in place, such as "UniqueID='...'" or "NodeNo=5 and
        /// DeviceNo=2".
        /// </summary>
        private Angel.IOT3.UserBussiness.iot_APILog bllapilog = new Angel.IOT3.UserBussiness.iot_APILog(PubConstant.ConnectionString);
        private Angel.IOT3.NodeBussiness.Node blls30node = new Angel.IOT3.NodeBussiness.Node(PubConstant.ConnectionString);
        private Angel.IOT3.NodeBussiness.s30_Host blls30host = new Angel.IOT3.NodeBussiness.s30_Host(PubConstant.ConnectionString);
        private Angel.IOT3.NodeBussiness.s30_MqttServer bllmqttserver = new Angel.IOT3.NodeBussiness.s30_MqttServer(PubConstant.ConnectionString);
        private Angel.IOT3.NodeBussiness.s30_NodeActuator blls30nodeactuator = new Angel.IOT3.NodeBussiness.s30_NodeActuator(PubConstant.ConnectionString);
        private Angel.IOT3.NodeBussiness.s30_NodeSensor blls30nodesensor = new Angel.IOT3.NodeBussiness.s30_NodeSensor(PubConstant.ConnectionString);
        private Angel.IOT3.NodeBussiness.ControlLog bllcontrollog = new Angel.IOT3.NodeBussiness.ControlLog(PubConstant.ConnectionString);

        /// <summary>
        /// Module lookup, used only by ClearMask's module-wide branch to read the module's AllAddr.
        /// </summary>
        private Angel.IOT3.NodeBussiness.s30_Module bllmodule = new Angel.IOT3.NodeBussiness.s30_Module(PubConstant.ConnectionString);

        /// <summary>
        /// Doubles each single quote so the text stays inside a quoted SQL literal, e.g. ab'c
        /// becomes ab''c; null passes through as null, which string concatenation then treats as
        /// empty text.
        /// </summary>
        private static string EscapeSql(string s)
        {
            return s == null ? null : s.Replace("'", "''");
        }

        /// <summary>
        /// Builds the device's text file path, &lt;datatext&gt;\device\&lt;uniqueid&gt;.txt, and
        /// throws ArgumentException when uniqueid would resolve anywhere other than directly inside
        /// that folder.
        /// </summary>
        private static string DeviceFilePath(string uniqueid)
        {
            // dir ends with a backslash, so after GetFullPath fullDir keeps its trailing separator
            // and fullDir.Length marks where the file name begins in fullPath.
            string dir = ConfigurationManager.AppSettings["datatext"] + "\\device\\";
            string path = dir + uniqueid + ".txt";
            string fullDir = System.IO.Path.GetFullPath(dir);
            string fullPath = System.IO.Path.GetFullPath(path);
            // Example: uniqueid "..\x" resolves into the parent folder and fails the prefix test;
            // "a\b" passes the prefix but has a separator after fullDir.Length and fails the
            // second test; "node01" passes and yields ...\device\node01.txt.
            if (!fullPath.StartsWith(fullDir, StringComparison.OrdinalIgnoreCase)
                || fullPath.IndexOf(System.IO.Path.DirectorySeparatorChar, fullDir.Length) >= 0)
                throw new ArgumentException("uniqueid");
            // The unresolved path is returned, not fullPath; both name the same file once the
            // checks pass.
            return path;
        }

        /// <summary>
        /// 立即开关单个继电器，参数为节点号,如果返回的为空值,没有继电器
        /// </summary>
        /// <param name="uniqueid"></param>
        /// <param name="deviceno"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        [WebMethod(Description = "立即开关单个继电器，参数为节点号,如果返回的为空值,没有继电器")]
        public string SetOneDeviceStateImmediately(string uniqueid, int deviceno, int value)
        {
            // Sends one relay command. It looks up the actuator row for deviceno on the node,
            // records a ControlLog, publishes {"addr":<actuator Address>,"value":<value>} to
            // v1/n/<uniqueid>/switch/w and returns the ack status. An empty string means no
            // gateway node, host or actuator matched. If anything outside the send block throws,
            // the exception text is returned.
            HttpRequest Request = System.Web.HttpContext.Current.Request;
            // Remote_Addr is the client address stored in the API log; the log row is added before
            // any lookup, so calls that later return "" are recorded too.
            string ip = Request.ServerVariables.Get("Remote_Addr").ToString();
            Angel.IOT3.UserModel.iot_APILog log = new Angel.IOT3.UserModel.iot_APILog();
            log.AsmxURL = "SetDeviceState";
            log.IP = ip;
            log.UseTime = DateTime.Now;
            log.WebURL = "middleware.galtavex.com";
            log.Method = "SetOneDeviceStateImmediately";
            log.Parameters = "uniqueid:" + uniqueid + ";deviceno:" + deviceno + ";value:" + value + ";";
            bllapilog.Add(log);
            try
            {
                // The id is escaped because it sits inside a quoted literal in the WHERE text.
                var node = blls30node.GetModel("UniqueID='" + EscapeSql(uniqueid) + "'");
                // Only gateway nodes are handled: a missing row, a null flag or any other
                // NodeHostFlag value ends the call with "".
                if (node == null || node.NodeHostFlag == null || node.NodeHostFlag != (int)NodeHostFlag.GateWay)
                    return "";
                // GatewayNo links the node to its host row by HID; with no host row there is no
                // broker choice to make, so "" is returned.
                var host = blls30host.GetModel("HID=" + node.GatewayNo);
                if (host == null)
                {
                    return "";
                }
                // Broker defaults come from the IP and Port app settings. They are replaced only
                // when the host's ServerID is above 1 and that server row exists: ServerID 3 reads
                // IP and Port from row ID=3, while null, 0 or 1 keep the defaults, since a null
                // nullable compares false with 1.
                string ip1 = ConfigurationManager.AppSettings["IP"];
                string port1 = ConfigurationManager.AppSettings["Port"];
                if (host.ServerID > 1 && host.ServerID != null)
                {
                    var mqt = bllmqttserver.GetModel("ID=" + host.ServerID, "ID,Name,IP,Port");
                    if (mqt != null)
                    {
                        ip1 = mqt.IP.Trim();
                        port1 = mqt.Port.ToString();
                    }
                }
                // Matches the actuator by node number and device number; only the first row
                // returned supplies the address.
                string where = " 1=1 And NodeNo =" + node.NodeNo + " and  DeviceNo=" + deviceno;
                var list = blls30nodeactuator.GetModelList(where);
                if (list.Count < 1)
                    return "";

                // The control log is written before the command is sent, so it exists even when
                // the device never answers. StartType is 1 for any nonzero value and 2 for zero,
                // e.g. value 5 and value 1 both log 1.
                Angel.IOT3.NodeModel.ControlLog log1 = new Angel.IOT3.NodeModel.ControlLog();
                log1.LogType = 0;
                log1.UniqueID = uniqueid.TrimEnd();
                log1.DeviceNo = deviceno;
                if (value != 0)
                    log1.StartType = 1;
                else
                    log1.StartType = 2;

                log1.StartValue = 0;
                log1.RunTime = 0;
                log1.EndType = 2;
                log1.EndValue = 0;
                log1.SendState = 2;
                log1.CreateTime = DateTime.Now;
                log1.TimeSpan = 0;

                // The second argument names the columns Add writes for this row.
                bllcontrollog.Add(log1, "ILogType,UniqueID,DeviceNo,StartType,StartValue,RunTime,EndType,EndValue,SendState,CreateTime,EditTime,TimeSpan");

                var model = list[0];
                // value is sent as a quoted string, e.g. Address A with value 1 gives
                // {"addr":"A","value":"1"}.
                string message = "{\"addr\":\"" + model.Address + "\",\"value\":\"" + value + "\"}";
                try
                {
                    // Empties the device's text file, creating it if needed. Any failure here is
                    // swallowed, including the ArgumentException that DeviceFilePath throws for a
                    // uniqueid containing path parts, and the command is still sent.
                    string path = DeviceFilePath(uniqueid);
                    System.IO.StreamWriter w = new System.IO.StreamWriter(path);
                    w.Write("");
                    w.Close();
                }
                catch (Exception ex)
                {
                }
                Angel.IOT3.Common.Utility.LogTxt.Write("SetOneDeviceStateImmediately called !" + uniqueid + " " + message);
                // This method never sets isreturn or status itself; it waits for them to change
                // while the request, keyed by its ack subtopic and a fresh GUID, is held by the
                // QueueManager singleton.
                StatusModel r = new StatusModel();
                r.nodeUnique = uniqueid;
                r.subtopic = "v1/n/" + uniqueid + "/switch/w/ack";
                r.requestid = Guid.NewGuid().ToString();
                try
                {

                    // Here the request is queued before getData publishes; LedCtr,
                    // SetDevicesStateImmediately and ClearMask queue it after the publish call.
                    QueueManager.getInstance().addRequest(r);
                    // getData receives the broker address, the ack topic .../switch/w/ack, the
                    // command topic .../switch/w and the JSON message.
                    helper.getData(ip1, port1, "v1/n/" + uniqueid + "/switch/w/ack", "v1/n/" + uniqueid + "/switch/w", message);
                    Angel.IOT3.Common.Utility.LogTxt.Write("----------1 SetOneDeviceStateImmediately:" + DateTime.Now);
                    // Polls at most 20 times with 100 ms sleeps, so the wait ends after about 2
                    // seconds or as soon as isreturn is set.
                    int i = 0;
                    while (!r.isreturn && i < 20)
                    {
                        i++;
                        System.Threading.Thread.Sleep(100);
                    }
                    Angel.IOT3.Common.Utility.LogTxt.Write("----------2 SetOneDeviceStateImmediately:" + DateTime.Now);
                }
                catch (Exception ex2)
                {
                    // A failure while registering, sending or waiting is only logged; the finally
                    // block still runs and r.status is returned as it stands.
                    Angel.IOT3.Common.Utility.LogTxt.Write("ERROR to: SetOneDeviceStateImmediately:" + ex2);

                }
                finally
                {
                    // Runs on ack, timeout and error alike: drops the ack subscription,
                    // disconnects the shared helper, then takes the request out of the queue.
                    helper.Unsubscribe("v1/n/" + uniqueid + "/switch/w/ack");
                    helper.Disconnect();
                    QueueManager.getInstance().removeRequest(r);
                }
                Angel.IOT3.Common.Utility.LogTxt.Write("SetOneDeviceStateImmediately:" + r.status + "    " + r.nodeUnique + "    " + DateTime.Now);
                // The result is whatever r.status holds when the wait ended, including when no ack
                // arrived in time.
                return r.status;
            }
            catch (Exception ex)
            {
                // Errors before the send block, such as a failed database lookup or control-log
                // insert, return the exception message as the method's result.
                Angel.IOT3.Common.Utility.LogTxt.Write("SetOneDeviceStateImmediately:" + ex.Message);
                return ex.Message;
            }
        }

        [WebMethod(Description = "配置彩灯")]
        public string LedCtr(string uniqueid, int deviceno, string value)
        {
            // Sends a colour setting to the LED actuator for deviceno. It uses the same lookup,
            // broker choice, control log, file emptying and ack wait as
            // SetOneDeviceStateImmediately, but the message carries the actuator's Addr2, the
            // trimmed value and a len field.
            HttpRequest Request = System.Web.HttpContext.Current.Request;
            string ip = Request.ServerVariables.Get("Remote_Addr").ToString();
            Angel.IOT3.UserModel.iot_APILog log = new Angel.IOT3.UserModel.iot_APILog();
            log.AsmxURL = "SetDeviceState";
            log.IP = ip;
            log.UseTime = DateTime.Now;
            log.WebURL = "middleware.galtavex.com";
            log.Method = "LedCtr";
            log.Parameters = "uniqueid:" + uniqueid + ";deviceno:" + deviceno + ";value:" + value + ";";
            bllapilog.Add(log);
            // value is trimmed before it is used, so surrounding spaces neither reach the device
            // nor count toward len.
            value = value.Trim();
            try
            {
                var node = blls30node.GetModel("UniqueID='" + EscapeSql(uniqueid) + "'");
                if (node == null || node.NodeHostFlag == null || node.NodeHostFlag != (int)NodeHostFlag.GateWay)
                    return "";
                var host = blls30host.GetModel("HID=" + node.GatewayNo);
                if (host == null)
                {
                    return "";
                }
                string ip1 = ConfigurationManager.AppSettings["IP"];
                string port1 = ConfigurationManager.AppSettings["Port"];
                if (host.ServerID > 1 && host.ServerID != null)
                {
                    var mqt = bllmqttserver.GetModel("ID=" + host.ServerID, "ID,Name,IP,Port");
                    if (mqt != null)
                    {
                        ip1 = mqt.IP.Trim();
                        port1 = mqt.Port.ToString();
                    }
                }
                string where = " 1=1 And NodeNo =" + node.NodeNo + " and  DeviceNo=" + deviceno;
                var list = blls30nodeactuator.GetModelList(where);
                if (list.Count < 1)
                    return "";

                Angel.IOT3.NodeModel.ControlLog log1 = new Angel.IOT3.NodeModel.ControlLog();
                log1.LogType = 0;
                log1.UniqueID = uniqueid.TrimEnd();
                log1.DeviceNo = deviceno;
                // StartType is fixed at 0 here, unlike the relay call's 1 or 2.
                log1.StartType = 0;
                log1.StartValue = 0;
                log1.RunTime = 0;
                log1.EndType = 2;
                log1.EndValue = 0;
                log1.SendState = 2;
                log1.CreateTime = DateTime.Now;
                log1.TimeSpan = 0;

                bllcontrollog.Add(log1, "ILogType,UniqueID,DeviceNo,StartType,StartValue,RunTime,EndType,EndValue,SendState,CreateTime,EditTime,TimeSpan");

                var model = list[0];
                // len is value.Length / 2 with integer division, e.g. "FF0000" (6 characters)
                // gives len "3" and a 5-character value gives "2".
                string message = "{\"addr\":\"" + model.Addr2 + "\",\"value\":\"" + value + "\",\"len\":\"" + (value.Length / 2) + "\"}";
                try
                {
                    string path = DeviceFilePath(uniqueid);
                    System.IO.StreamWriter w = new System.IO.StreamWriter(path);
                    w.Write("");
                    w.Close();
                }
                catch (Exception ex)
                {
                }
                Angel.IOT3.Common.Utility.LogTxt.Write("LedCtr called !" + uniqueid + " " + message);
                StatusModel r = new StatusModel();
                r.nodeUnique = uniqueid;
                r.subtopic = "v1/n/" + uniqueid + "/switch/w/ack";
                r.requestid = Guid.NewGuid().ToString();
                try
                {
                    // The publish happens before the request is added to QueueManager; the poll
                    // then checks the flag on the same StatusModel.
                    helper.getData(ip1, port1, "v1/n/" + uniqueid + "/switch/w/ack", "v1/n/" + uniqueid + "/switch/w", message);
                    QueueManager.getInstance().addRequest(r);
                    Angel.IOT3.Common.Utility.LogTxt.Write("----------1 LedCtr:" + DateTime.Now);
                    int i = 0;
                    while (!r.isreturn && i < 20)
                    {
                        i++;
                        System.Threading.Thread.Sleep(100);
                    }
                    Angel.IOT3.Common.Utility.LogTxt.Write("----------2 LedCtr:" + DateTime.Now);
                }
                catch (Exception ex2)
                {
                    Angel.IOT3.Common.Utility.LogTxt.Write("ERROR to: LedCtr:" + ex2);

                }
                finally
                {
                    helper.Unsubscribe("v1/n/" + uniqueid + "/switch/w/ack");
                    helper.Disconnect();
                    QueueManager.getInstance().removeRequest(r);
                }
                Angel.IOT3.Common.Utility.LogTxt.Write("LedCtr:" + r.status + "    " + r.nodeUnique + "    " + DateTime.Now);
                // Returns the ack status, or whatever r.status holds after the roughly 2-second
                // wait.
                return r.status;
            }
            catch (Exception ex)
            {
                Angel.IOT3.Common.Utility.LogTxt.Write("LedCtr:" + ex.Message);
                return ex.Message;
            }
        }

        /// <summary>
        /// 立即开关所有继电器，参数为节点号,操作状态字符串（"1 ","1","1","1","1","2","2","0"）
        /// </summary>
        /// <param name="uniqueid"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        [WebMethod(Description = "立即开关所有继电器，参数为节点号,操作状态字符串（\"1 \",\"1\",\"1\",\"1\",\"1\",\"2\",\"2\",\"0\"）")]
        public string SetDevicesStateImmediately(string uniqueid, string value)
        {
            // Sets all relays of a gateway node with one message to v1/n/<uniqueid>/switches/w.
            // Unlike the single-relay call, it reads no actuator rows and writes no ControlLog, so
            // "" is returned only when the node is not a gateway or has no host row.
            HttpRequest Request = System.Web.HttpContext.Current.Request;
            string ip = Request.ServerVariables.Get("Remote_Addr").ToString();
            Angel.IOT3.UserModel.iot_APILog log = new Angel.IOT3.UserModel.iot_APILog();
            log.AsmxURL = "SetDeviceState";
            log.IP = ip;
            log.UseTime = DateTime.Now;
            log.WebURL = "middleware.galtavex.com";
            log.Method = "SetDevicesStateImmediately";
            log.Parameters = "uniqueid:" + uniqueid + ";value:" + value + ";";
            bllapilog.Add(log);
            try
            {
                var node = blls30node.GetModel("UniqueID='" + EscapeSql(uniqueid) + "'");
                if (node == null || node.NodeHostFlag == null || node.NodeHostFlag != (int)NodeHostFlag.GateWay)
                    return "";
                var host = blls30host.GetModel("HID=" + node.GatewayNo);
                if (host == null)
                {
                    return "";
                }
                string ip1 = ConfigurationManager.AppSettings["IP"];
                string port1 = ConfigurationManager.AppSettings["Port"];
                if (host.ServerID > 1 && host.ServerID != null)
                {
                    var mqt = bllmqttserver.GetModel("ID=" + host.ServerID, "ID,Name,IP,Port");
                    if (mqt != null)
                    {
                        ip1 = mqt.IP.Trim();
                        port1 = mqt.Port.ToString();
                    }
                }
                // value is spliced into the JSON array as given, so the caller supplies quoted,
                // comma-separated items: "1","0","2" gives {"values":["1","0","2"]}, and an empty
                // value gives {"values":[]}.
                string message = "{\"values\":[" + value + "]}";
                try
                {
                    string path = DeviceFilePath(uniqueid);
                    System.IO.StreamWriter w = new System.IO.StreamWriter(path);
                    w.Write("");
                    w.Close();
                }
                catch (Exception ex)
                {
                }
                Angel.IOT3.Common.Utility.LogTxt.Write("SetDevicesStateImmediately called !" + uniqueid + " " + message);
                StatusModel r = new StatusModel();
                r.nodeUnique = uniqueid;
                // The ack is expected on the plural switches/w/ack topic, matching the switches/w
                // command topic; the unsubscribe in finally uses the same topic.
                r.subtopic = "v1/n/" + uniqueid + "/switches/w/ack";
                r.requestid = Guid.NewGuid().ToString();
                try
                {
                    helper.getData(ip1,port1, "v1/n/" + uniqueid + "/switches/w/ack", "v1/n/" + uniqueid + "/switches/w", message);
                    QueueManager.getInstance().addRequest(r);
                    Angel.IOT3.Common.Utility.LogTxt.Write("----------1 SetDevicesStateImmediately:" + DateTime.Now);
                    int i = 0;
                    while (!r.isreturn && i < 20)
                    {
                        i++;
                        System.Threading.Thread.Sleep(100);
                    }
                    Angel.IOT3.Common.Utility.LogTxt.Write("----------2 SetDevicesStateImmediately:" + DateTime.Now);
                }
                catch (Exception ex2)
                {
                    // Send errors are logged and the current r.status is still returned after
                    // cleanup.
                    Angel.IOT3.Common.Utility.LogTxt.Write("ERROR to: SetDevicesStateImmediately:" + ex2);
                }
                finally
                {
                    helper.Unsubscribe("v1/n/" + uniqueid + "/switches/w/ack");
                    helper.Disconnect();
                    QueueManager.getInstance().removeRequest(r);
                }
                Angel.IOT3.Common.Utility.LogTxt.Write("SetDevicesStateImmediately:" + r.status + "    " + r.nodeUnique + "    " + DateTime.Now);
                return r.status;

            }
            catch (Exception ex)
            {
                Angel.IOT3.Common.Utility.LogTxt.Write("SetDevicesStateImmediately:" + ex.Message);
                return ex.Message;

            }
        }

        /// <summary>
        /// 清除屏蔽位
        /// </summary>
        /// <param name="nodeuniqueid"></param>
        /// <param name="sensorno"></param>
        /// <param name="channel"></param>
        /// <returns></returns>
        [WebMethod(Description = "清除屏蔽位(sensorno>0时是传感器；sensorno=-1时，channel是控制器；sensorno=0且channel=0时清除主机下所有，sensorno=0且channel=-100时清除模块下所有)")]
        public string ClearMask(string nodeuniqueid, int sensorno,int channel)
        {
            // Clears mask bits by sending {"cmd":"err","op":"clear","addr":...} to the host's
            // topic v1/h/<host UniqueID>/cmd, with the ack on .../cmd/ack. The pair (sensorno,
            // channel) picks the addr: (0,0) clears the whole host with an empty addr, and
            // (0,-100) clears the node's module via AllAddr. (-1,n) clears actuator DeviceNo n,
            // and any other pair clears the sensor whose SensorTypeID and Channel match. "" is
            // returned when the node, host or target row is missing or has no positive ModuleID.
            HttpRequest Request = System.Web.HttpContext.Current.Request;
            string ip = Request.ServerVariables.Get("Remote_Addr").ToString();
            Angel.IOT3.UserModel.iot_APILog log = new Angel.IOT3.UserModel.iot_APILog();
            log.AsmxURL = "SetDeviceState";
            log.IP = ip;
            log.UseTime = DateTime.Now;
            log.WebURL = "middleware.galtavex.com";
            log.Method = "ClearMask";
            log.Parameters = "nodeuniqueid:" + nodeuniqueid + ";sensorno:" + sensorno + ";channel:" + channel + ";";
            bllapilog.Add(log);
            try
            {
                // As in the other methods, only a gateway node with a host row goes further.
                var node = blls30node.GetModel("UniqueID='" + EscapeSql(nodeuniqueid) + "'");
                if (node == null || node.NodeHostFlag == null || node.NodeHostFlag != (int)NodeHostFlag.GateWay)
                    return "";
                var host = blls30host.GetModel("HID=" + node.GatewayNo);
                if (host == null)
                {
                    return "";
                }
                string ip1 = ConfigurationManager.AppSettings["IP"];
                string port1 = ConfigurationManager.AppSettings["Port"];
                if (host.ServerID > 1 && host.ServerID != null)
                {
                    var mqt = bllmqttserver.GetModel("ID=" + host.ServerID, "ID,Name,IP,Port");
                    if (mqt != null)
                    {
                        ip1 = mqt.IP.Trim();
                        port1 = mqt.Port.ToString();
                    }
                }
                // The branch tests run in order, so sensorno 0 with any channel other than 0 or
                // -100, e.g. channel 5, falls to the last branch and looks for SensorTypeID=0.
                if (sensorno == 0 && channel == 0)//清除网关所有
                {
                    // The addr is left empty for the host-wide clear.
                    string message = "{\"cmd\":\"err\",\"op\":\"clear\",\"addr\":\"" + "" + "\"}";
                    Angel.IOT3.Common.Utility.LogTxt.Write("ClearMask called !" + host.UniqueID + " " + message);
                    StatusModel r = new StatusModel();
                    // r.nodeUnique holds the host's UniqueID in every ClearMask branch, matching
                    // the host-level topics used here.
                    r.nodeUnique = host.UniqueID.ToString();
                    r.subtopic = "v1/h/" + host.UniqueID + "/cmd/ack";
                    r.requestid = Guid.NewGuid().ToString();
                    try
                    {

                        helper.getData(ip1, port1, "v1/h/" + host.UniqueID + "/cmd/ack", "v1/h/" + host.UniqueID + "/cmd", message);
                        QueueManager.getInstance().addRequest(r);
                        Angel.IOT3.Common.Utility.LogTxt.Write("----------1 ClearMask" + DateTime.Now);
                        int i = 0;
                        while (!r.isreturn && i < 20)
                        {
                            i++;
                            System.Threading.Thread.Sleep(100);
                        }
                        Angel.IOT3.Common.Utility.LogTxt.Write("----------2 ClearMask" + DateTime.Now);
                    }
                    catch (Exception ex2)
                    {
                        Angel.IOT3.Common.Utility.LogTxt.Write("ERROR to: ClearMask" + ex2);

                    }
                    finally
                    {
                        helper.Unsubscribe("v1/h/" + host.UniqueID + "/cmd/ack");
                        helper.Disconnect();
                        QueueManager.getInstance().removeRequest(r);
                    }
                    Angel.IOT3.Common.Utility.LogTxt.Write("ClearMask :" + r.status + "    " + r.nodeUnique + "    " + DateTime.Now);
                    return r.status;
                }
                else if (sensorno == 0 && channel == -100)//清除模块所有
                {
                    // Prefers the node's own ModuleID; a null or non-positive value falls through
                    // to the search over the node's sensors and actuators.
                    if (node.ModuleID > 0 && node.ModuleID != null)
                    {
                        var model = bllmodule.GetModel("ID=" + node.ModuleID);
                        // AllAddr of the module row becomes the addr, so one command covers the
                        // whole module.
                        string message = "{\"cmd\":\"err\",\"op\":\"clear\",\"addr\":\"" + model.AllAddr + "\"}";
                        Angel.IOT3.Common.Utility.LogTxt.Write("ClearMask called !" + host.UniqueID + " " + message);
                        StatusModel r = new StatusModel();
                        r.nodeUnique = host.UniqueID.ToString();
                        r.subtopic = "v1/h/" + host.UniqueID + "/cmd/ack";
                        r.requestid = Guid.NewGuid().ToString();
                        try
                        {
                            helper.getData(ip1, port1, "v1/h/" + host.UniqueID + "/cmd/ack", "v1/h/" + host.UniqueID + "/cmd", message);
                            QueueManager.getInstance().addRequest(r);
                            Angel.IOT3.Common.Utility.LogTxt.Write("----------1 ClearMask" + DateTime.Now);
                            int i = 0;
                            while (!r.isreturn && i < 20)
                            {
                                i++;
                                System.Threading.Thread.Sleep(100);
                            }
                            Angel.IOT3.Common.Utility.LogTxt.Write("----------2 ClearMask" + DateTime.Now);
                        }
                        catch (Exception ex2)
                        {
                            Angel.IOT3.Common.Utility.LogTxt.Write("ERROR to: ClearMask" + ex2);

                        }
                        finally
                        {
                            helper.Unsubscribe("v1/h/" + host.UniqueID + "/cmd/ack");
                            helper.Disconnect();
                            QueueManager.getInstance().removeRequest(r);
                        }
                        Angel.IOT3.Common.Utility.LogTxt.Write("ClearMask:" + r.status + "    " + r.nodeUnique + "    " + DateTime.Now);
                        return r.status;
                    }
                    else
                    {
                        // Looks only at the first sensor and the first actuator of the node. If
                        // both have a positive ModuleID, the actuator's wins because it is read
                        // second, e.g. sensor module 4 and actuator module 7 clear module 7.
                        int moduleid = 0;
                        var sensor = blls30nodesensor.GetModelList("NodeNo=" + node.NodeNo);
                        if (sensor.Count > 0)
                        {
                            if (sensor[0].ModuleID > 0 && sensor[0].ModuleID != null)
                            {
                                moduleid = sensor[0].ModuleID.Value;
                            }
                        }
                        var actuator = blls30nodeactuator.GetModelList("NodeNo=" + node.NodeNo);
                        if (actuator.Count > 0)
                        {
                            if (actuator[0].ModuleID > 0 && actuator[0].ModuleID != null)
                            {
                                moduleid = actuator[0].ModuleID.Value;
                            }
                        }
                        // With no positive ModuleID found on either list, the branch returns ""
                        // without sending anything.
                        if (moduleid > 0)
                        {
                            var model = bllmodule.GetModel("ID=" + moduleid);
                            string message = "{\"cmd\":\"err\",\"op\":\"clear\",\"addr\":\"" + model.AllAddr + "\"}";
                            Angel.IOT3.Common.Utility.LogTxt.Write("ClearMask called !" + host.UniqueID + " " + message);
                            StatusModel r = new StatusModel();
                            r.nodeUnique = host.UniqueID.ToString();
                            r.subtopic = "v1/h/" + host.UniqueID + "/cmd/ack";
                            r.requestid = Guid.NewGuid().ToString();
                            try
                            {
                                helper.getData(ip1, port1, "v1/h/" + host.UniqueID + "/cmd/ack", "v1/h/" + host.UniqueID + "/cmd", message);
                                QueueManager.getInstance().addRequest(r);
                                Angel.IOT3.Common.Utility.LogTxt.Write("----------1 ClearMask:" + DateTime.Now);
                                int i = 0;
                                while (!r.isreturn && i < 20)
                                {
                                    i++;
                                    System.Threading.Thread.Sleep(100);
                                }
                                Angel.IOT3.Common.Utility.LogTxt.Write("----------2 ClearMask:" + DateTime.Now);
                            }
                            catch (Exception ex2)
                            {
                                Angel.IOT3.Common.Utility.LogTxt.Write("ERROR to: ClearMask:" + ex2);

                            }
                            finally
                            {
                                helper.Unsubscribe("v1/h/" + host.UniqueID + "/cmd/ack");
                                helper.Disconnect();
                                QueueManager.getInstance().removeRequest(r);
                            }
                            Angel.IOT3.Common.Utility.LogTxt.Write("ClearMask:" + r.status + "    " + r.nodeUnique + "    " + DateTime.Now);
                            return r.status;
                        }
                        return "";
                    }
                }
                else if (sensorno == -1)
                {
                    // In this branch channel is matched against the actuator's DeviceNo.
                    var actuator = blls30nodeactuator.GetModelList("NodeNo=" + node.NodeNo + " and DeviceNo=" + channel);
                    if (actuator.Count > 0)
                    {
                        // Only the first matching actuator is used, and it must belong to a module
                        // (ModuleID > 0) before its Address is sent; otherwise the branch returns
                        // "".
                        if (actuator[0].ModuleID > 0 && actuator[0].ModuleID != null)
                        {
                            string message = "{\"cmd\":\"err\",\"op\":\"clear\",\"addr\":\"" + actuator[0].Address + "\"}";
                            Angel.IOT3.Common.Utility.LogTxt.Write("ClearMask called !" + host.UniqueID + " " + message);
                            StatusModel r = new StatusModel();
                            r.nodeUnique = host.UniqueID.ToString();
                            r.subtopic = "v1/h/" + host.UniqueID + "/cmd/ack";
                            r.requestid = Guid.NewGuid().ToString();
                            try
                            {
                                helper.getData(ip1, port1, "v1/h/" + host.UniqueID + "/cmd/ack", "v1/h/" + host.UniqueID + "/cmd", message);
                                QueueManager.getInstance().addRequest(r);
                                Angel.IOT3.Common.Utility.LogTxt.Write("----------1 ClearMask:" + DateTime.Now);
                                int i = 0;
                                while (!r.isreturn && i < 20)
                                {
                                    i++;
                                    System.Threading.Thread.Sleep(100);
                                }
                                Angel.IOT3.Common.Utility.LogTxt.Write("----------2 ClearMask:" + DateTime.Now);
                            }
                            catch (Exception ex2)
                            {
                                Angel.IOT3.Common.Utility.LogTxt.Write("ERROR to: ClearMask:" + ex2);

                            }
                            finally
                            {
                                helper.Unsubscribe("v1/h/" + host.UniqueID + "/cmd/ack");
                                helper.Disconnect();
                                QueueManager.getInstance().removeRequest(r);
                            }
                            Angel.IOT3.Common.Utility.LogTxt.Write("ClearMask:" + r.status + "    " + r.nodeUnique + "    " + DateTime.Now);
                            return r.status;
                        }
                    }
                    // Reached when no actuator matches or the first match has no positive
                    // ModuleID.
                    return "";
                }
                else
                {
                    // sensorno is matched against SensorTypeID and channel against Channel, e.g.
                    // (2, 1) targets the first sensor of type 2 on channel 1 of this node.
                    var sensor = blls30nodesensor.GetModelList("NodeNo=" + node.NodeNo+ " and SensorTypeID=" + sensorno+ " and Channel=" + channel);
                    if (sensor.Count > 0)
                    {
                        if (sensor[0].ModuleID > 0 && sensor[0].ModuleID != null)
                        {
                            // The sensor's own Address is sent, so only that sensor's mask is
                            // cleared.
                            string message = "{\"cmd\":\"err\",\"op\":\"clear\",\"addr\":\"" + sensor[0].Address + "\"}";
                            Angel.IOT3.Common.Utility.LogTxt.Write("ClearMask called !" + host.UniqueID + " " + message);
                            StatusModel r = new StatusModel();
                            r.nodeUnique = host.UniqueID.ToString();
                            r.subtopic = "v1/h/" + host.UniqueID + "/cmd/ack";
                            r.requestid = Guid.NewGuid().ToString();
                            try
                            {
                                helper.getData(ip1, port1, "v1/h/" + host.UniqueID + "/cmd/ack", "v1/h/" + host.UniqueID + "/cmd", message);
                                QueueManager.getInstance().addRequest(r);
                                Angel.IOT3.Common.Utility.LogTxt.Write("----------1 ClearMask:" + DateTime.Now);
                                int i = 0;
                                while (!r.isreturn && i < 20)
                                {
                                    i++;
                                    System.Threading.Thread.Sleep(100);
                                }
                                Angel.IOT3.Common.Utility.LogTxt.Write("----------2 ClearMask:" + DateTime.Now);
                            }
                            catch (Exception ex2)
                            {
                                Angel.IOT3.Common.Utility.LogTxt.Write("ERROR to: ClearMask:" + ex2);

                            }
                            finally
                            {
                                helper.Unsubscribe("v1/h/" + host.UniqueID + "/cmd/ack");
                                helper.Disconnect();
                                QueueManager.getInstance().removeRequest(r);
                            }
                            Angel.IOT3.Common.Utility.LogTxt.Write("ClearMask:" + r.status + "    " + r.nodeUnique + "    " + DateTime.Now);
                            return r.status;
                        }
                    }
                    // Reached when no sensor matches or the first match has no positive ModuleID.
                    return "";
                }
            }
            catch (Exception ex)
            {
                // This log line carries only the exception message, without the method name; that
                // message is also the return value.
                Angel.IOT3.Common.Utility.LogTxt.Write(ex.Message);
                return ex.Message;
            }
        }

    }
}
