/*
 * Pushes one device's stored configuration to its gateway over MQTT in a fixed series of stages,
 * and undoes earlier stages when one fails. SendSensorConfiguration logs the call and resolves the
 * MAC address to module, node and host records. It then chooses the broker address and sends each
 * non-empty configuration string through getData, which publishes on a topic under v1/h/<host
 * UniqueID>/ and waits briefly for a reply on that topic plus /ack. A stage fails when its reply
 * is blank or carries a negative status. The method then sends remove commands, newest first, for
 * each non-empty stage up to and including the failing one, and returns that reply.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.Services;
using System.Threading;

using Angel.IOT3.UserModel;
using Angel.IOT3.UserBussiness;
using Angel.IOT3.NodeModel;
using Angel.IOT3.NodeBussiness;
using Angel.IOT3.Common;
using Angel.IOT3.Common.Utility;

using System.Net.Sockets;



using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace middleware.galtavex.com
{
    /// <summary>
    /// DeviceRegisterAll 的摘要说明
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.Web.Script.Services.ScriptService]
    public class DeviceRegisterAll : System.Web.Services.WebService
    {
        /// <summary>
        /// One helper per service instance, used by every getData call in the request; getData
        /// unsubscribes and disconnects it in its finally block after each exchange.
        /// </summary>
        MQTTHelper helper = new MQTTHelper();

        #region 业务对象
        /// <summary>
        /// Writes one audit row per web method call, built from the caller's address, method name
        /// and parameters.
        /// </summary>
        Angel.IOT3.UserBussiness.iot_APILog bllapilog = new Angel.IOT3.UserBussiness.iot_APILog(PubConstant.ConnectionString);

        /// <summary>
        /// Data-access objects for the module, host, node and broker tables; each lookup below
        /// passes them a raw SQL filter string.
        /// </summary>
        Angel.IOT3.NodeBussiness.s30_Module blls30module = new Angel.IOT3.NodeBussiness.s30_Module(PubConstant.ConnectionString);
        Angel.IOT3.NodeBussiness.s30_Host blls30host = new Angel.IOT3.NodeBussiness.s30_Host(PubConstant.ConnectionString);
        Angel.IOT3.NodeBussiness.Node blls30node = new Angel.IOT3.NodeBussiness.Node(PubConstant.ConnectionString);
        Angel.IOT3.NodeBussiness.s30_MqttServer bllmqttserver = new Angel.IOT3.NodeBussiness.s30_MqttServer(PubConstant.ConnectionString);
        #endregion

        #region GMSL生产流程
        /// <summary>
        /// Returns a JSON string: {"status":"-1"} when the module, node or host lookup fails,
        /// {"status":"0"} when every stage succeeds, otherwise the failing stage's raw reply, which
        /// may be empty if no reply arrived.
        /// </summary>
        [WebMethod]
        public string SendSensorConfiguration(string macaddress)
        {
            HttpRequest request = HttpContext.Current.Request;
            // The caller's address as reported by the server, stored only in the audit log.
            string IP = request.ServerVariables.Get("Remote_Addr").ToString();

            #region 记录日志
            Angel.IOT3.UserModel.iot_APILog mapilog = new Angel.IOT3.UserModel.iot_APILog();
            mapilog.AsmxURL = "DeviceRegisterAll";
            mapilog.IP = IP;
            mapilog.UseTime = DateTime.Now;
            mapilog.WebURL = "middleware.galtavex.com";
            mapilog.Method = "SendSensorConfiguration";
            mapilog.Parameters = "macaddress:" + macaddress + ";";
            bllapilog.Add(mapilog);
            #endregion

            // Single quotes in the MAC are doubled before going into the filter, and a null MAC
            // becomes an empty match, so both end in the -1 result.
            Angel.IOT3.NodeModel.s30_Module mModule = blls30module.GetModel("MacAddr='" + (macaddress ?? "").Replace("'", "''") + "'", "");
            if (mModule == null)
            {
                return "{\"status\":\"-1\"}";
            }

            // A module may have several nodes; only the first returned is configured, so the order
            // the data layer returns decides which node is used.
            List<Angel.IOT3.NodeModel.Node> lsNode = blls30node.GetModelList(" ModuleID=" + mModule.ID);
            if (lsNode.Count < 1)
            {
                return "{\"status\":\"-1\"}";
            }

            Angel.IOT3.NodeModel.Node mNode = lsNode[0];

            // The node's GatewayNo is matched against the host's HID to find the gateway whose
            // topics receive every command below.
            Angel.IOT3.NodeModel.s30_Host mHost = blls30host.GetModel("HID=" + mNode.GatewayNo, "");
            if (mHost == null)
            {
                return "{\"status\":\"-1\"}";
            }

            // Broker address defaults to the IP and Port app settings; a host with ServerID above
            // 1 and a matching broker row uses that row's IP (trimmed) and port instead.
            string ip = System.Configuration.ConfigurationManager.AppSettings["IP"];
            string port = System.Configuration.ConfigurationManager.AppSettings["Port"];
            if (mHost.ServerID > 1 && mHost.ServerID != null)
            {
                Angel.IOT3.NodeModel.s30_MqttServer mServer = bllmqttserver.GetModel("ID=" + mHost.ServerID, "ID,Name,IP,Port");
                if (mServer != null)
                {
                    ip = mServer.IP.Trim();
                    port = mServer.Port + "";
                }
            }

            // Stage 1: the node's Configuration goes to sender/config. An empty configuration
            // counts as success, so the stage is skipped with no message sent.
            bool isgmslsuc = false;
            string recdata = "";
            if (string.IsNullOrWhiteSpace(mNode.Configuration))
            {
                isgmslsuc = true;
            }
            else
            {
                recdata = getData(mHost.UniqueID.ToString(), ip, port, "v1/h/" + mHost.UniqueID + "/sender/config", mNode.Configuration);
                if (string.IsNullOrWhiteSpace(recdata))
                {
                    isgmslsuc = false;
                }
                else
                {
                    //反序列化JSON
                    JObject tjo = JObject.Parse(recdata);
                    // The reply must be JSON with a status field; a value below zero marks
                    // failure, while zero or above, including the "0" this method returns, counts
                    // as success.
                    if (int.Parse(tjo["status"].ToString()) < 0)
                    {
                        isgmslsuc = false;
                    }
                    else
                    {
                        isgmslsuc = true;
                    }
                }

            }

            // On failure, a remove for this node's index is sent only if a configuration was
            // actually sent, and the raw reply is returned without trying later stages.
            if (isgmslsuc == false)
            {
                if (!string.IsNullOrWhiteSpace(mNode.Configuration))
                {
                    getData(mHost.UniqueID.ToString(), ip, port, "v1/h/" + mHost.UniqueID + "/sender/config", "{\"cmd\":\"remove\",\"index\":\"" + mNode.NodeNo + "\"}");
                }

                return recdata;
            }

            // Stage 2: Sensorshowconfiguration goes to sensor_show/config. On failure it removes
            // its own entry, then stage 1's entry.
            bool issensorshowconfigurationsuc = false;
            string recsensorshowconfigurationdata = "";
            if (string.IsNullOrWhiteSpace(mNode.Sensorshowconfiguration))
            {
                issensorshowconfigurationsuc = true;
            }
            else
            {
                recsensorshowconfigurationdata = getData(mHost.UniqueID.ToString(), ip, port, "v1/h/" + mHost.UniqueID + "/sensor_show/config", mNode.Sensorshowconfiguration);
                
                if (string.IsNullOrWhiteSpace(recsensorshowconfigurationdata))
                {
                    issensorshowconfigurationsuc = false;
                }
                else
                {
                    //反序列化JSON
                    JObject tjo = JObject.Parse(recsensorshowconfigurationdata);
                    if (int.Parse(tjo["status"].ToString()) < 0)
                    {
                        issensorshowconfigurationsuc = false;
                    }
                    else
                    {
                        issensorshowconfigurationsuc = true;
                    }
                }
            }

            if (issensorshowconfigurationsuc == false)
            {
                if (!string.IsNullOrWhiteSpace(mNode.Sensorshowconfiguration))
                {
                    getData(mHost.UniqueID.ToString(), ip, port, "v1/h/" + mHost.UniqueID + "/sensor_show/config", "{\"cmd\":\"remove\",\"index\":\"" + mNode.NodeNo + "\"}");
                }

                if (!string.IsNullOrWhiteSpace(mNode.Configuration))
                {
                    getData(mHost.UniqueID.ToString(), ip, port, "v1/h/" + mHost.UniqueID + "/sender/config", "{\"cmd\":\"remove\",\"index\":\"" + mNode.NodeNo + "\"}");
                }

                return recsensorshowconfigurationdata;
            }

            // Stage 3: Actuatorconfiguration is sent on sender/config, the same topic as stage 1,
            // so its remove command uses a separate index to avoid clearing stage 1's entry.
            bool isActuatorconfigurationsuc = false;
            string recActuatorconfigurationdate = "";
            if (string.IsNullOrWhiteSpace(mNode.Actuatorconfiguration))
            {
                isActuatorconfigurationsuc = true;
            }
            else
            {
                recActuatorconfigurationdate = getData(mHost.UniqueID.ToString(), ip, port, "v1/h/" + mHost.UniqueID + "/sender/config", mNode.Actuatorconfiguration);
                if (string.IsNullOrWhiteSpace(recActuatorconfigurationdate))
                {
                    isActuatorconfigurationsuc = false;
                }
                else
                {
                    //反序列化JSON
                    JObject tjo = JObject.Parse(recActuatorconfigurationdate);
                    if (int.Parse(tjo["status"].ToString()) < 0)
                    {
                        isActuatorconfigurationsuc = false;
                    }
                    else
                    {
                        isActuatorconfigurationsuc = true;
                    }
                }
            }

            if (isActuatorconfigurationsuc == false)
            {
                if (!string.IsNullOrWhiteSpace(mNode.Actuatorconfiguration))
                {
                    // The actuator entry's index is NodeNo plus 6000000, e.g. NodeNo 12 gives
                    // "6000012"; stage 1's entry uses plain "12".
                    getData(mHost.UniqueID.ToString(), ip, port, "v1/h/" + mHost.UniqueID + "/sender/config", "{\"cmd\":\"remove\",\"index\":\"" + (6000000 + mNode.NodeNo) + "\"}");
                }

                if (!string.IsNullOrWhiteSpace(mNode.Sensorshowconfiguration))
                {
                    getData(mHost.UniqueID.ToString(), ip, port, "v1/h/" + mHost.UniqueID + "/sensor_show/config", "{\"cmd\":\"remove\",\"index\":\"" + mNode.NodeNo + "\"}");
                }

                if (!string.IsNullOrWhiteSpace(mNode.Configuration))
                {
                    getData(mHost.UniqueID.ToString(), ip, port, "v1/h/" + mHost.UniqueID + "/sender/config", "{\"cmd\":\"remove\",\"index\":\"" + mNode.NodeNo + "\"}");
                }

                return recActuatorconfigurationdate;
            }

            // Stage 4: Relayshowconfiguration goes to relay_show/config. Rollback runs in reverse
            // order: relay, actuator, sensor display, then stage 1.
            bool isRelayshowconfigurationsuc = false;
            string recRelayshowconfigurationdata = "";
            if (string.IsNullOrWhiteSpace(mNode.Relayshowconfiguration))
            {
                isRelayshowconfigurationsuc = true;
            }
            else
            {
                recRelayshowconfigurationdata = getData(mHost.UniqueID.ToString(), ip, port, "v1/h/" + mHost.UniqueID + "/relay_show/config", mNode.Relayshowconfiguration);
                if (string.IsNullOrWhiteSpace(recRelayshowconfigurationdata))
                {
                    isRelayshowconfigurationsuc = false;
                }
                else
                {
                    //反序列化JSON
                    JObject tjo = JObject.Parse(recRelayshowconfigurationdata);
                    if (int.Parse(tjo["status"].ToString()) < 0)
                    {
                        isRelayshowconfigurationsuc = false;
                    }
                    else
                    {
                        isRelayshowconfigurationsuc = true;
                    }
                }
            }

            if (isRelayshowconfigurationsuc == false)
            {
                if (!string.IsNullOrWhiteSpace(mNode.Relayshowconfiguration))
                {
                    getData(mHost.UniqueID.ToString(), ip, port, "v1/h/" + mHost.UniqueID + "/relay_show/config", "{\"cmd\":\"remove\",\"index\":\"" + mNode.NodeNo + "\"}");
                }

                if (!string.IsNullOrWhiteSpace(mNode.Actuatorconfiguration))
                {
                    getData(mHost.UniqueID.ToString(), ip, port, "v1/h/" + mHost.UniqueID + "/sender/config", "{\"cmd\":\"remove\",\"index\":\"" + (6000000 + mNode.NodeNo) + "\"}");
                }

                if (!string.IsNullOrWhiteSpace(mNode.Sensorshowconfiguration))
                {
                    getData(mHost.UniqueID.ToString(), ip, port, "v1/h/" + mHost.UniqueID + "/sensor_show/config", "{\"cmd\":\"remove\",\"index\":\"" + mNode.NodeNo + "\"}");
                }

                if (!string.IsNullOrWhiteSpace(mNode.Configuration))
                {
                    getData(mHost.UniqueID.ToString(), ip, port, "v1/h/" + mHost.UniqueID + "/sender/config", "{\"cmd\":\"remove\",\"index\":\"" + mNode.NodeNo + "\"}");
                }

                return recRelayshowconfigurationdata;
            }

            // Stage 5: Beatconfiguration also goes to sender/config. Its remove uses NodeNo plus
            // 1000000, e.g. NodeNo 12 gives "1000012", keeping it apart from the stage 1 and
            // actuator entries.
            bool isBeatconfigurationsuc = false;
            string recBeatnfigurationdata = "";
            if (string.IsNullOrWhiteSpace(mNode.Beatconfiguration))
            {
                isBeatconfigurationsuc = true;
            }
            else
            {
                recBeatnfigurationdata = getData(mHost.UniqueID.ToString(), ip, port, "v1/h/" + mHost.UniqueID + "/sender/config", mNode.Beatconfiguration);
                if (string.IsNullOrWhiteSpace(recBeatnfigurationdata))
                {
                    isBeatconfigurationsuc = false;
                }
                else
                {
                    //反序列化JSON
                    JObject tjo = JObject.Parse(recBeatnfigurationdata);
                    if (int.Parse(tjo["status"].ToString()) < 0)
                    {
                        isBeatconfigurationsuc = false;
                    }
                    else
                    {
                        isBeatconfigurationsuc = true;
                    }
                }
            }

            if (isBeatconfigurationsuc == false)
            {
                if (!string.IsNullOrWhiteSpace(mNode.Beatconfiguration))
                {
                    getData(mHost.UniqueID.ToString(), ip, port, "v1/h/" + mHost.UniqueID + "/sender/config", "{\"cmd\":\"remove\",\"index\":\"" + (1000000 + mNode.NodeNo) + "\"}");
                }

                if (!string.IsNullOrWhiteSpace(mNode.Relayshowconfiguration))
                {
                    getData(mHost.UniqueID.ToString(), ip, port, "v1/h/" + mHost.UniqueID + "/relay_show/config", "{\"cmd\":\"remove\",\"index\":\"" + mNode.NodeNo + "\"}");
                }

                if (!string.IsNullOrWhiteSpace(mNode.Actuatorconfiguration))
                {
                    getData(mHost.UniqueID.ToString(), ip, port, "v1/h/" + mHost.UniqueID + "/sender/config", "{\"cmd\":\"remove\",\"index\":\"" + (6000000 + mNode.NodeNo) + "\"}");
                }

                if (!string.IsNullOrWhiteSpace(mNode.Sensorshowconfiguration))
                {
                    getData(mHost.UniqueID.ToString(), ip, port, "v1/h/" + mHost.UniqueID + "/sensor_show/config", "{\"cmd\":\"remove\",\"index\":\"" + mNode.NodeNo + "\"}");
                }

                if (!string.IsNullOrWhiteSpace(mNode.Configuration))
                {
                    getData(mHost.UniqueID.ToString(), ip, port, "v1/h/" + mHost.UniqueID + "/sender/config", "{\"cmd\":\"remove\",\"index\":\"" + mNode.NodeNo + "\"}");
                }

                return recBeatnfigurationdata;
            }

            bool isNodeconfigurationsuc = false;
            string recNodeconfigurationdate = "";
            // Stage 6 sends the host's own Nodeconfiguration, not the node's, to nodeid/config. An
            // empty value again counts as success.
            if (string.IsNullOrWhiteSpace(mHost.Nodeconfiguration))
            {
                isNodeconfigurationsuc = true;
            }
            else
            {
                recNodeconfigurationdate = getData(mHost.UniqueID.ToString(), ip, port, "v1/h/" + mHost.UniqueID + "/nodeid/config", mHost.Nodeconfiguration);
                if (string.IsNullOrWhiteSpace(recNodeconfigurationdate))
                {
                    isNodeconfigurationsuc = false;
                }
                else
                {
                    //反序列化JSON
                    JObject tjo = JObject.Parse(recNodeconfigurationdate);
                    if (int.Parse(tjo["status"].ToString()) < 0)
                    {
                        isNodeconfigurationsuc = false;
                    }
                    else
                    {
                        isNodeconfigurationsuc = true;
                    }
                }
            }

            if (isNodeconfigurationsuc == false)
            {
                // When the node belongs to the same module as the host, the node list is
                // overwritten with a single empty entry. Otherwise only this node's quoted
                // UniqueID is cut out of the host's list.
                if (mNode.ModuleID == mHost.ModuleID)
                {
                    getData(mHost.UniqueID.ToString(), ip, port, "v1/h/" + mHost.UniqueID + "/nodeid/config", "{\"cmd\":\"write\",\"nodes\": [\"\"]}");
                    
                }
                else
                {
                    // String surgery on the list: removing "b" from ["a","b","c"] leaves
                    // ["a",,"c"], and ",," becomes ",". If the node is first or last, the "[," or
                    // ",]" left behind is trimmed.
                    string tmpstr = mHost.Nodeconfiguration.Replace("\"" + mNode.UniqueID + "\"", "").Replace(",,", ",").Replace("[,", "[").Replace(",]", "]");
                    getData(mHost.UniqueID.ToString(), ip, port, "v1/h/" + mHost.UniqueID + "/nodeid/config", tmpstr);
                }

                // After the node list is restored, the same reverse-order removes as the earlier
                // stages follow, from beat back to stage 1.
                if (!string.IsNullOrWhiteSpace(mNode.Beatconfiguration))
                {
                    getData(mHost.UniqueID.ToString(), ip, port, "v1/h/" + mHost.UniqueID + "/sender/config", "{\"cmd\":\"remove\",\"index\":\"" + (1000000 + mNode.NodeNo) + "\"}");
                }

                if (!string.IsNullOrWhiteSpace(mNode.Relayshowconfiguration))
                {
                    getData(mHost.UniqueID.ToString(), ip, port, "v1/h/" + mHost.UniqueID + "/relay_show/config", "{\"cmd\":\"remove\",\"index\":\"" + mNode.NodeNo + "\"}");
                }

                if (!string.IsNullOrWhiteSpace(mNode.Actuatorconfiguration))
                {
                    getData(mHost.UniqueID.ToString(), ip, port, "v1/h/" + mHost.UniqueID + "/sender/config", "{\"cmd\":\"remove\",\"index\":\"" + (6000000 + mNode.NodeNo) + "\"}");
                }

                if (!string.IsNullOrWhiteSpace(mNode.Sensorshowconfiguration))
                {
                    getData(mHost.UniqueID.ToString(), ip, port, "v1/h/" + mHost.UniqueID + "/sensor_show/config", "{\"cmd\":\"remove\",\"index\":\"" + mNode.NodeNo + "\"}");
                }

                if (!string.IsNullOrWhiteSpace(mNode.Configuration))
                {
                    getData(mHost.UniqueID.ToString(), ip, port, "v1/h/" + mHost.UniqueID + "/sender/config", "{\"cmd\":\"remove\",\"index\":\"" + mNode.NodeNo + "\"}");
                }

                return recNodeconfigurationdate;
            }
            else
            {
                // Only reached when all six stages succeeded or were skipped as empty.
                return "{\"status\":\"0\"}";
            }           
        }
        #endregion
        
        #region 获取实时数据
        /// <summary>
        /// Sends one MQTT message and waits up to about two seconds for a reply. The result is
        /// whatever string StatusModel.status holds when the wait ends, and SendSensorConfiguration
        /// treats a blank result as failure.
        /// </summary>
        public string getData(string uniqueid,string ip,string port,string topic, string message)
        {
            StatusModel statusmodel = new StatusModel();
            statusmodel.nodeUnique = uniqueid;
            // The reply topic is the command topic plus "/ack", e.g. v1/h/7/sender/config/ack; the
            // same string is passed to the helper and unsubscribed in finally.
            statusmodel.subtopic = topic + "/ack";
            statusmodel.requestid = (Guid.NewGuid().ToString());

            try
            {
                // Gets the broker address, the reply topic, the command topic and the payload, in
                // that order.
                helper.getData(ip, port, topic + "/ack", topic, message);
                // Registers the request with the process-wide QueueManager; isreturn and status
                // are set outside this method, and the loop below only reads them.
                QueueManager.getInstance().addRequest(statusmodel);

                LogTxt.Write("----------1 getData" + DateTime.Now);

                int iDelay = 0;
                // Polls at most 20 times with 100 ms sleeps, so a missing reply costs roughly 2
                // seconds per call before returning.
                while (!statusmodel.isreturn && iDelay < 20)
                {
                    iDelay++;
                    System.Threading.Thread.Sleep(100);
                }

                LogTxt.Write("----------2 getData" + DateTime.Now);
            }
            catch (Exception ex)
            {
                LogTxt.Write("getData ERROR to: " + ex);
            }
            finally
            {
                // Runs even if the publish throws: it drops the reply subscription, disconnects
                // the shared helper and removes the request so the queue does not keep stale
                // entries.
                helper.Unsubscribe(topic + "/ack");
                helper.Disconnect();
                QueueManager.getInstance().removeRequest(statusmodel);
            }
            LogTxt.Write("getData " + statusmodel.status + "    " + statusmodel.nodeUnique + "    " + DateTime.Now);
            // Exceptions are logged and swallowed, so failures reach the caller only through the
            // status value.
            return statusmodel.status;
            
        }
        #endregion

    }
}
