/*
 * Handles a script-callable web method that calibrates one sensor channel of a node and returns
 * the node's reply status. It logs the call and blanks a per-node text file. It then looks up the
 * node, its host, the MQTT server, the node sensor and the host sensor record, returning an empty
 * string when the node, host, node sensor or host sensor record is missing. The stored calibration
 * list on the host sensor is merged entry by entry with the caller's list and published to the
 * node's cali topic. A StatusModel queued with QueueManager is polled for up to about two seconds
 * before the merged list and a calibration record are saved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Services;
using Angel.IOT3.UserModel;
using Angel.IOT3.NodeModel;
using System.Configuration;
using Angel.IOT3.Common;
using Angel.IOT3.Common.Utility;
using System.IO;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Threading;

namespace middleware.galtavex.com
{
    /// <summary>
    /// SetSensorCalibration 的摘要说明
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class SetSensorCalibration : System.Web.Services.WebService
    {
        /// <summary>
        /// Opens one publish/subscribe exchange per call; the finally block unsubscribes and
        /// disconnects it whatever the outcome.
        /// </summary>
        MQTTHelper helper = new MQTTHelper();
        Angel.IOT3.UserBussiness.iot_APILog bllapilog = new Angel.IOT3.UserBussiness.iot_APILog(PubConstant.ConnectionString);
        Angel.IOT3.NodeBussiness.Node blls30node = new Angel.IOT3.NodeBussiness.Node(PubConstant.ConnectionString);
        Angel.IOT3.NodeBussiness.s30_Host blls30host = new Angel.IOT3.NodeBussiness.s30_Host(PubConstant.ConnectionString);
        Angel.IOT3.NodeBussiness.s30_NodeSensor blls30nodesensor = new Angel.IOT3.NodeBussiness.s30_NodeSensor(PubConstant.ConnectionString);
        Angel.IOT3.NodeBussiness.s30_HostSensor bllhostsensor = new Angel.IOT3.NodeBussiness.s30_HostSensor(PubConstant.ConnectionString);
        Angel.IOT3.NodeBussiness.s30_MqttServer bllmqttserver = new Angel.IOT3.NodeBussiness.s30_MqttServer(PubConstant.ConnectionString);
        Angel.IOT3.NodeBussiness.s30_UserNodeCalibration blls30nodecalibration = new Angel.IOT3.NodeBussiness.s30_UserNodeCalibration(PubConstant.ConnectionString);

        [WebMethod(Description = "标定节点的某一传感器，参数为节点号,传感器类型，通道号，标定的xy值组成的json数据,如果返回的为空值,没有该传感器")]
        public string SetNodeCalibration(string uniqueid, int sensor, int channel, string jsonstr)
        {

            // The caller's address and every raw parameter are logged before any validation, so
            // calls that later return empty are still recorded.
            HttpRequest HR = HttpContext.Current.Request;
            string IP = HR.ServerVariables.Get("Remote_Addr").ToString();
            
            iot_APILog logmodel = new iot_APILog() { AsmxURL = "SetSensorCalibration", IP = IP, UseTime = DateTime.Now, WebURL = "middleware.galtavex.com", Method = "SetNodeCalibration", Parameters = "uniqueid:" + uniqueid + ";sensor:" + sensor + ";channel:" + channel + ";jsonstr:" + jsonstr + ";" };
            bllapilog.Add(logmodel);

            try
            {
                try
                {

                    // Resets the per-node text file to empty, but only when the resolved path
                    // starts with the resolved data directory, so a uniqueid that resolves outside
                    // it writes nothing. Any exception here is swallowed and calibration
                    // continues.
                    string data_dir = ConfigurationManager.AppSettings["datatext"] + "\\data\\";
                    string file_path_text = data_dir + uniqueid + ".txt";
                    string full_data_dir = Path.GetFullPath(data_dir);
                    string full_file_path = Path.GetFullPath(file_path_text);
                    if (full_file_path.StartsWith(full_data_dir, StringComparison.OrdinalIgnoreCase))
                    {
                        using (StreamWriter sw = new StreamWriter(full_file_path))
                        {
                            sw.Write("");
                            //关闭输出流
                            sw.Close();
                        }
                    }

                }
                catch (Exception ex1) { }  



                // Single quotes in uniqueid are doubled because the value is spliced into a
                // SQL-style where clause; a null uniqueid becomes an empty string.
                Node node = blls30node.GetModel("UniqueID='" + (uniqueid ?? "").Replace("'", "''") + "'");
                // Continues only when NodeHostFlag has a value equal to NodeHostFlag.GateWay; the
                // host is then found through the node's GatewayNo.
                if (node == null || (node.NodeHostFlag != (int)NodeHostFlag.GateWay || !node.NodeHostFlag.HasValue)) { return ""; }
                s30_Host host = blls30host.GetModel("HID=" + node.GatewayNo, "");
                if (host == null) { return ""; }

                // Broker address defaults to the IP and Port app settings; a host whose ServerID
                // is above 1 uses that server record's IP and Port instead, if the record exists.
                string ip = ConfigurationManager.AppSettings["IP"], port = ConfigurationManager.AppSettings["Port"];
                if (host.ServerID > 1 && host.ServerID.HasValue)
                {
                    s30_MqttServer retmodel = bllmqttserver.GetModel("ID=" + host.ServerID, "ID,Name,IP,Port");
                    if (retmodel != null)
                    {
                        ip = retmodel.IP.Trim(); port = retmodel.Port.ToString();
                    }
                }

                string strwhere = " 1=1 And NodeNo =" + node.NodeNo + " and  SensorTypeID=" + sensor + " and  Channel=" + channel;
                List<s30_NodeSensor> sesnodelist = blls30nodesensor.GetModelList(strwhere);
                // Only the first sensor row matching node, sensor type and channel is used.
                if (sesnodelist.Count < 1) { return ""; }
                s30_NodeSensor nodesensor = sesnodelist[0];

                s30_HostSensor hsrmodel = bllhostsensor.GetModel("HSID=" + nodesensor.CellID, "");
                if (hsrmodel == null) { return ""; }
                string strDefaultMarket = "";
                if (!string.IsNullOrWhiteSpace(hsrmodel.DefaultMarket))
                {                                  
                   // Both lists are split by stripping the outer brackets and cutting at "},{",
                   // which relies on entries being joined exactly that way. Example: stored
                   // "[{a},{b},{c}]" and caller "[{x},{}]" give ["{a","b","c}"] and ["{x","}"];
                   // index 0 takes x, index 1 has an empty caller entry so b is kept, index 2 has
                   // no caller entry so c is kept, giving "{x},{b},{c},".
                   string [] socketJsonArray = hsrmodel.DefaultMarket.Trim().TrimStart('[').TrimEnd(']').Replace("},{", "#").Split('#');
                   string[] microNodeJsonArray = jsonstr.Trim().TrimStart('[').TrimEnd(']').Replace("},{", "#").Split('#');
                    for (int i = 0; i < socketJsonArray.Length; i++)
                    {
                        if (microNodeJsonArray.Length <= i)
                        {
                            strDefaultMarket += "{" + socketJsonArray[i].Trim().TrimStart('{').TrimEnd('}') + "},";
                            continue;
                        }
                        
                        string txtJson = microNodeJsonArray[i].Trim().TrimStart('{');
                        if (string.IsNullOrWhiteSpace(txtJson.TrimEnd('}')))
                        {
                            strDefaultMarket += "{" + socketJsonArray[i].Trim().TrimStart('{').TrimEnd('}') + "},";
                        }
                        else
                        {
                            strDefaultMarket += "{" + microNodeJsonArray[i].Trim().TrimStart('{').TrimEnd('}') + "},";
                        }
                    }

                    // Caller entries beyond the stored list's length are appended after the merged
                    // ones.
                    if (microNodeJsonArray.Length > socketJsonArray.Length)
                    {
                        for (int i = socketJsonArray.Length; i < microNodeJsonArray.Length; i++)
                        {
                            strDefaultMarket += "{" + microNodeJsonArray[i].Trim().TrimStart('{').TrimEnd('}') + "},";
                        }
                    }
                }
                else
                {                  
                    // With no stored list, the caller's list is taken as is, minus its outer
                    // brackets.
                    strDefaultMarket = jsonstr.Trim().TrimStart('[').TrimEnd(']');
                }
               

                s30_UserNodeCalibration calibrationModel = new s30_UserNodeCalibration();
                // Payload sent to the node has the form {"addr":"<address>","cali":[...]}, with
                // stray leading or trailing commas from the merge trimmed.
                string _temp = "{\"addr\":\"" + nodesensor.Address + "\",\"cali\":[" + strDefaultMarket.Trim().TrimStart('[').TrimEnd(']').TrimStart(',').TrimEnd(',') + "]}";



                if (!string.IsNullOrWhiteSpace(hsrmodel.Spc) && !string.IsNullOrWhiteSpace(hsrmodel.DrvInformation))
                {
                    var drv = JObject.Parse(hsrmodel.DrvInformation);
                    string _msg = "{\"type\":\"3\",\"addr\":\"" + nodesensor.Address + "\",\"drv\":\"" + drv["drv"].ToString() + "\",\"spc\":[" + hsrmodel.Spc.Trim().TrimStart('[').TrimEnd(']').TrimStart(',').TrimEnd(',') + "],\"cali\":[" + strDefaultMarket.Trim().TrimStart('[').TrimEnd(']').TrimStart(',').TrimEnd(',') + "]}";
                }
                              


                calibrationModel.NodeNo = node.NodeNo;
                calibrationModel.SensorID = sensor;
                calibrationModel.Channel = channel;
                calibrationModel.Address = nodesensor.Address;
                calibrationModel.CalibrationText = _temp;
                calibrationModel.CreateTime = DateTime.Now;
                LogTxt.Write("SetNodeCalibration to Topic" + uniqueid + "  Message :" + _temp);
                // The reply is matched through this model: it is registered with QueueManager
                // after publishing and removed in the finally block.
                var model = new StatusModel() { nodeUnique = uniqueid, subtopic = "v1/n/" + uniqueid + "/cali/ack", requestid = Guid.NewGuid().ToString() };   
                try
                {
                    // Subscribes to the node's cali/ack topic and publishes the payload to its
                    // cali topic on the chosen broker.
                    helper.getData(ip, port, "v1/n/" + uniqueid + "/cali/ack", "v1/n/" + uniqueid + "/cali", _temp);
                    QueueManager.getInstance().addRequest(model);
                    LogTxt.Write("----------1 SetNodeCalibration" + DateTime.Now);
                    // Waits at most 20 polls of 100 ms, about 2 seconds, stopping early once
                    // isreturn becomes true.
                    int i = 0;
                    while (!model.isreturn && i < 20)
                    {
                        i++;
                        System.Threading.Thread.Sleep(100);
                    }
                    LogTxt.Write("----------2 SetNodeCalibration" + DateTime.Now);  
                }
                catch (Exception ex4)
                {
                    LogTxt.Write("ERROR to: SetNodeCalibration" + ex4);
                }
                finally
                { 
                    helper.Unsubscribe("v1/n/" + uniqueid + "/cali/ack"); 
                    helper.Disconnect();
                    QueueManager.getInstance().removeRequest(model);
                }

                LogTxt.Write("SetNodeCalibration " + model.status + "    " + model.nodeUnique + "    " + DateTime.Now);
                LogTxt.Write("SetNodeCalibration " + model.status + "    " + model.nodeUnique + "    " + DateTime.Now);
                // If status is never set, the empty default is returned.
                string result = model.status;

                // The merged list is stored back with fresh outer brackets and the calibration
                // record is added even when no reply arrived.
                hsrmodel.DefaultMarket = "[" + strDefaultMarket.Trim().TrimStart(',').TrimEnd(',').Trim() + "]";
                bllhostsensor.Update(hsrmodel);
                blls30nodecalibration.Add(calibrationModel);
                return result;
            }
            catch (Exception ex)
            {
                LogTxt.Write(ex.Message);
                return ex.Message;
            }
        }

    }
    /// <summary>
    /// Holds one pending calibration request: its node, reply topic and request id, and the reply
    /// flag and status read by SetNodeCalibration.
    /// </summary>
    public class StatusModel
    {
        /// <summary>
        /// Read by the wait loop as the signal that a reply arrived.
        /// </summary>
        public Boolean isreturn = false;
        public String requestid = "";
        public String nodeUnique = "";
        public String subtopic = "";
        /// <summary>
        /// Returned to the caller of SetNodeCalibration; it stays empty unless something sets it.
        /// </summary>
        public String status = "";
        public DateTime datetime = DateTime.Now;
    }
}
