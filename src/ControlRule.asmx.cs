/*
 * Exposes web-service calls that create, list, enable and delete control rules for gateway-type
 * nodes, and pushes each rule to the device over MQTT. Every call first writes an API log row. It
 * then looks up the node by its unique ID and checks that it is a gateway. It resolves the broker
 * address from app settings or from the host's server row, and reads actuator and sensor rows to
 * turn device numbers into addresses. The setter calls insert a control-action row first so that
 * its new ID can travel as "index" in the JSON payload. They store that payload, publish it, and
 * poll a shared queue entry for the device's reply for about two seconds before returning its
 * status text.
 */
using System;
using System.Linq;
using Angel.IOT3.NodeModel;
using Angel.IOT3.UserModel;
using System.Web.Services;
using Newtonsoft.Json.Linq;
using System.Web.Script.Serialization;
using System.Text;
using Angel.IOT3.Common;
using Angel.IOT3.Common.Utility;

namespace middleware.galtavex.com
{
    /// <summary>
    /// Marked as a script service so browser script can call the web methods. Every method returns
    /// a string, mostly JSON built by hand. Most report failure as an empty string, a fixed status
    /// object or an exception message rather than a fault.
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    [System.Web.Script.Services.ScriptService]
    public class ControlRule : System.Web.Services.WebService
    {
        /// <summary>
        /// One MQTT helper per service object. Each sending method passes it the broker address and
        /// topics, then unsubscribes and disconnects it in a finally block, so it is released after
        /// each call whether or not a reply came.
        /// </summary>
        MQTTHelper helper = new MQTTHelper();

        /// <summary>
        /// Writes the API log rows that every web method adds before doing any other work, so
        /// rejected calls are recorded too.
        /// </summary>
        Angel.IOT3.UserBussiness.iot_APILog bllapilog = new Angel.IOT3.UserBussiness.iot_APILog(PubConstant.ConnectionString);
        /// <summary>
        /// The data-access objects below share one connection string. They take SQL where-clause
        /// text and, for most reads and writes, a comma-separated list of column names.
        /// </summary>
        Angel.IOT3.NodeBussiness.Node blls30node = new Angel.IOT3.NodeBussiness.Node(PubConstant.ConnectionString);
        Angel.IOT3.NodeBussiness.s30_Host blls30host = new Angel.IOT3.NodeBussiness.s30_Host(PubConstant.ConnectionString);
        Angel.IOT3.NodeBussiness.s30_MqttServer bllmqttserver = new Angel.IOT3.NodeBussiness.s30_MqttServer(PubConstant.ConnectionString);
        Angel.IOT3.NodeBussiness.s30_NodeActuator blls30nodeactuator = new Angel.IOT3.NodeBussiness.s30_NodeActuator(PubConstant.ConnectionString);
        Angel.IOT3.NodeBussiness.s30_NodeSensor blls30nodesensor = new Angel.IOT3.NodeBussiness.s30_NodeSensor(PubConstant.ConnectionString);
        Angel.IOT3.NodeBussiness.Sensor bllsensor = new Angel.IOT3.NodeBussiness.Sensor(PubConstant.ConnectionString);
        /// <summary>
        /// Control-action rows are the rules themselves. The ID assigned on insert becomes the
        /// index that the enable and remove commands later send to the device for that rule.
        /// </summary>
        Angel.IOT3.NodeBussiness.s30_ControlAction blls30controlaction = new Angel.IOT3.NodeBussiness.s30_ControlAction(PubConstant.ConnectionString);
        Angel.IOT3.NodeBussiness.s30_ControlRuleTemplate bllcontrolruletemplate = new Angel.IOT3.NodeBussiness.s30_ControlRuleTemplate(PubConstant.ConnectionString);

        /// <summary>
        /// Prepares text for a single-quoted SQL literal by doubling each apostrophe, so a'b
        /// becomes a''b; null stays null. Callers add the surrounding quotes themselves.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Reduces a device-number list to digits and commas only, so it can be placed inside an
        /// SQL IN (...) clause. For example, "3, 7" becomes "3,7", and letters, spaces and quotes
        /// are dropped. Null returns null.
        /// </summary>
        private static string SqlIdList(string value)
        {
            if (value == null)
            {
                return null;
            }
            StringBuilder sb = new StringBuilder();
            foreach (char ch in value)
            {
                if (char.IsDigit(ch) || ch == ',')
                {
                    sb.Append(ch);
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns, as JSON array text, the rule templates whose IDs are listed in the node's
        /// Ruletemplates column. Returns "[]" when the node is unknown or is not a gateway.
        /// </summary>
        [WebMethod(Description = "获取此水肥机拥有的模板列表")]
        public string getShuiFeiTemplates(string nodeunique)
        {
            // The client's remote address, the method name and the raw parameters are logged
            // before any lookup. The same logging block opens every method in this class.
            System.Web.HttpRequest Request = System.Web.HttpContext.Current.Request;
            String IP = Request.ServerVariables.Get("Remote_Addr").ToString();
            iot_APILog log = new iot_APILog();
            log.AsmxURL = "ControlRule";
            log.IP = IP;
            log.UseTime = System.DateTime.Now;
            log.WebURL = "middleware.galtavex.com";
            log.Method = "getShuiFeiTemplates";
            log.Parameters = "nodeunique:" + nodeunique + ";";
            bllapilog.Add(log);
            // The node is found by its unique ID. SqlText is needed because the value sits inside
            // a quoted SQL literal.
            Node model = blls30node.GetModel("UniqueID='" + SqlText(nodeunique) + "'");
            if (model == null || model.NodeHostFlag != (int)NodeHostFlag.GateWay)//非水肥机
            {
                return "[]";
            }
            // The leading -1 keeps the IN list from being empty. Ruletemplates ",3,5," gives
            // "-1,3,5", and an empty Ruletemplates gives "-1,", which the trim in the query turns
            // into "-1", so the SQL stays well formed.
            string templates = "-1,";
            templates += model.Ruletemplates.Trim().TrimStart(',').TrimEnd(',');
            var templatelist = bllcontrolruletemplate.GetModelList("ID in (" + templates.Trim().TrimStart(',').TrimEnd(',') + ")");
            StringBuilder sb = new StringBuilder();
            foreach (var item in templatelist)
            {
                // Each template becomes one object. TemplateID and ContentText are escaped for a
                // JavaScript string literal, while ID is written as is. The comma after the last
                // object is trimmed when the array is closed.
                sb.Append("{\"ID\":\"" + item.ID + "\",\"TemplateID\":\"" + System.Web.HttpUtility.JavaScriptStringEncode(item.TemplateID) + "\",\"ContentText\":\"" + System.Web.HttpUtility.JavaScriptStringEncode(item.ContentText) + "\"},");
            }
            return "[" + sb.ToString().TrimEnd(',') + "]";
        }

        /// <summary>
        /// Builds, stores and sends a rule for this node. Input actuators take their flags from
        /// icmd_in and output actuators from icmd_out. The EC and pH addresses come from the node's
        /// sensors, and start and stop times arrive as "H:M" text. Returns the device's status
        /// text, an empty string on any validation failure, or an exception message.
        /// </summary>
        [System.Web.Services.WebMethod(Description = "水肥机控制规则，控制器每个分类按照deviceno正序排列")]
        public string SetShuiFeiRule_V3(string nodeunique, string time_start_show, string time_stop_show, string icmd_in, string icmd_out, float fec, float fph, int tmplid)
        {
            System.Web.HttpRequest Request = System.Web.HttpContext.Current.Request;
            String clientIP = Request.ServerVariables.Get("Remote_Addr").ToString();
            iot_APILog log = new iot_APILog();
            log.AsmxURL = "ControlRule";
            log.IP = clientIP;
            log.UseTime = System.DateTime.Now;
            log.WebURL = "middleware.galtavex.com";
            log.Method = "SetShuiFeiRule_V3";
            // The float arguments fec and fph are logged alongside the text ones, so the log row
            // shows every value the payload will carry.
            log.Parameters = "nodeunique:" + nodeunique + ";time_start_show:" + time_start_show + ";time_stop_show:" + time_stop_show + ";icmd_in:" + icmd_in + ";icmd_out:" + icmd_out + ";fec:" + fec + ";fph:" + fph + ";tmplid:" + tmplid + ";";
            bllapilog.Add(log);
            try
            {
                #region Validate

                // Only gateway nodes are accepted. An unknown ID or any other host flag yields an
                // empty string.
                Node model = blls30node.GetModel("UniqueID='" + SqlText(nodeunique) + "'");
                if (model == null || model.NodeHostFlag != (int)NodeHostFlag.GateWay)//非水肥机
                {
                    return "";
                }
                // The gateway's host row decides which MQTT server to use. Without that row no
                // broker can be chosen, so the call returns empty.
                s30_Host modelHost = blls30host.GetModel("HID=" + model.GatewayNo, "");
                if (modelHost == null)
                {
                    return "";
                }
                // Broker defaults come from the IP and Port app settings. A host whose ServerID is
                // above 1 uses that server row's IP and port instead, and keeps the defaults if
                // the row is missing.
                string IP = System.Configuration.ConfigurationManager.AppSettings["IP"];
                string Port = System.Configuration.ConfigurationManager.AppSettings["Port"];
                if (modelHost.ServerID > 1)
                {
                    var mqttmode = bllmqttserver.GetModel("ID=" + modelHost.ServerID, "IP,Port");
                    if (mqttmode != null)
                    {
                        IP = mqttmode.IP.Trim();
                        Port = mqttmode.Port.ToString();
                    }
                }
                string des = "";
                string src = "";
                // All actuators on the node are loaded once and split by DeviceType below. Each
                // group is ordered by DeviceNo, and the icmd_in and icmd_out entries must follow
                // that same order.
                var deviceactuators = blls30nodeactuator.GetModelList(" 1=1 And NodeNo =" + model.NodeNo);
                string devicenos_in = "";
                string devicenos_out = "";
                // icmd_in may arrive as "[1,0,1]" or as "1,0,1". Brackets and edge commas are
                // stripped and the rest is split, giving one flag per input actuator.
                var icmds_in = icmd_in.Trim().TrimStart('[').TrimEnd(']').TrimEnd(',').TrimStart(',').Split(',');
                var actuators_shuif = deviceactuators.Where(r => r.DeviceType == -501).OrderBy(r => r.DeviceNo);//水机及关联
                var actuators_feij = deviceactuators.Where(r => r.DeviceType == -503).OrderBy(r => r.DeviceNo);//肥机及关联
                string iaddr_in = "";//控制地址,入参
                // j indexes icmd_in across both groups. The -501 actuators take the first entries
                // and the -503 actuators take the rest. With two -501 actuators and one -503
                // actuator, icmd_in needs at least three entries, or the call returns empty.
                int j = 0;
                foreach (var item in actuators_shuif)
                {
                    iaddr_in += "\"" + item.Address + "\",";
                    if (j >= icmds_in.Length)
                    {
                        return "";
                    }
                    else if (int.Parse(icmds_in[j]) == 1)
                    {
                        // Only -501 actuators whose flag is 1 are named in src, which later
                        // becomes src_show. A non-numeric flag makes int.Parse throw, and the
                        // outer catch returns its message.
                        src += item.ActuatorName + ",";
                    }
                    devicenos_in += item.DeviceNo + ",";
                    j++;
                }
                foreach (var item in actuators_feij)
                {
                    // The -503 actuators use icmd_in entries only for the length check. Their
                    // flags are not read and their names never go into src.
                    iaddr_in += "\"" + item.Address + "\",";
                    if (j >= icmds_in.Length)
                    {
                        return "";
                    }
                    devicenos_in += item.DeviceNo + ",";
                    j++;
                }
                iaddr_in = iaddr_in.TrimEnd(',').Trim();
                // icmd_out is parsed the same way as icmd_in and indexed by k against the output
                // group.
                var icmds_out = icmd_out.Trim().TrimStart('[').TrimEnd(']').TrimEnd(',').TrimStart(',').Split(',');
                var actuators_ecb = deviceactuators.Where(r => r.DeviceType == -502).OrderBy(r => r.DeviceNo);//EC阀及关联
                string iaddr_out = "";//控制地址 ,出参
                int k = 0;
                // When the node has no -502 actuators, the actuators whose DeviceNo is 1 act as
                // the output group, so icmd_out then needs one entry for each of them. If there is
                // none either, the output lists stay empty.
                if (actuators_ecb.Count() < 1)//加水，肥 只连接一个阀
                {
                    actuators_ecb = deviceactuators.Where(r => r.DeviceNo == 1).OrderBy(r => r.DeviceNo);
                }
                foreach (var item in actuators_ecb)
                {
                    iaddr_out += "\"" + item.Address + "\",";
                    if (k >= icmds_out.Length)
                    {
                        return "";
                    }
                    else if (int.Parse(icmds_out[k]) == 1)
                    {
                        // Output actuators whose flag is 1 are named in des, which later becomes
                        // des_show.
                        des += item.ActuatorName + ",";
                    }
                    devicenos_out += item.DeviceNo + ",";
                    k++;
                }
                // Both sensor lists must be non-empty, or the call returns empty. Only the first
                // row of each list supplies faddr_ec and faddr_ph.
                var feecs = blls30nodesensor.GetModelList(" 1=1 And NodeNo =" + model.NodeNo + " and SensorTypeID=1001");
                var phs = blls30nodesensor.GetModelList(" 1=1 And NodeNo =" + model.NodeNo + " and SensorTypeID=1020");
                string faddr_ec = "";
                string faddr_ph = "";
                if (feecs.Count > 0 && phs.Count > 0)
                {
                    faddr_ec = feecs[0].Address;
                    faddr_ph = phs[0].Address;
                }
                else
                {
                    return "";
                }
                string itime_stop = "";
                string itime_start = "";
                // Each time must have exactly one colon. "08:05" splits into two parts, and
                // int.Parse drops the leading zeros, giving "8,5" for the itime arrays. A value
                // such as "8" or "8:05:00" returns empty.
                var hour_stop_min = time_stop_show.Trim().Split(':');
                var hour_start_min = time_start_show.Trim().Split(':');
                if (hour_start_min.Length != 2 || hour_stop_min.Length != 2)
                {
                    return "";
                }
                else
                {
                    itime_stop = int.Parse(hour_stop_min[0]) + "," + int.Parse(hour_stop_min[1]);
                    itime_start = int.Parse(hour_start_min[0]) + "," + int.Parse(hour_start_min[1]);
                }
                // The row is inserted before the payload is built because the payload's index
                // field needs the ID that Add returns. Configuration is filled in and the row
                // rewritten afterwards.
                s30_ControlAction controlmodel = new s30_ControlAction();
                controlmodel.Mtype = 0; //1 触发1，2触发2，3校准开始，4校准结束
                controlmodel.Tmplid = tmplid;
                // DeviceNos and DeviceNosU hold the comma-terminated DeviceNo lists, such as
                // "2,3,". They follow the same DeviceNo order as the flags.
                controlmodel.DeviceNos = devicenos_in;
                controlmodel.Icmd = icmd_in;
                controlmodel.Fssr = "";
                controlmodel.NodeSensors = "";
                controlmodel.Icmp = "";
                controlmodel.Fvl = "";
                controlmodel.Ilgc = "";
                controlmodel.DeviceNosU = devicenos_out;
                controlmodel.IcmdU = icmd_out;
                controlmodel.Ispn = "";
                controlmodel.IspnU = "";
                controlmodel.NodeUnique = nodeunique;
                controlmodel.StartFlag = 0;
                controlmodel.ID = blls30controlaction.Add(controlmodel, "NodeUnique,DeviceNos,Mtype,Tmplid,Icmd,Ispn,Idays,Itime,Configuration,Fssr,NodeSensors,Icmp,Fvl,Ilgc,DeviceNosU,IcmdU,IspnU,StartFlag");
                // The payload is JSON built by concatenation. Actuator names and sensor addresses
                // go inside quotes, and icmd_in and icmd_out are stripped of brackets again and
                // wrapped in new ones. For example, times "06:30" and "07:00" give "itime_start":
                // [6,30] and "itime_stop": [7,0].
                string configstring = "{\"time_start_show\": \"" + time_start_show.Trim()
                         + "\",\"time_stop_show\": \"" + time_stop_show.Trim()
                        + "\",\"des_show\":\"" + des.Trim().TrimEnd(',')
                        + "\",\"src_show\":\"" + src.Trim().TrimEnd(',')
                        + "\",   \"iaddr_in\": [" + iaddr_in.Trim().TrimEnd(',')
                        + "],\"iaddr_out\":[" + iaddr_out.Trim().TrimEnd(',')
                        + "],\"icmd_in\": [" + icmd_in.Trim().TrimStart('[').TrimEnd(']').TrimEnd(',').TrimStart(',')
                        + "],\"icmd_out\":[" + icmd_out.Trim().TrimStart('[').TrimEnd(']').TrimEnd(',').TrimStart(',')
                        + "],\"fec\":" + fec + ",\"fph\":" + fph + ",\"faddr_ec\":\"" + faddr_ec
                        + "\",\"faddr_ph\":\"" + faddr_ph
                        + "\",\"mtype\": \"0\",\"etype\":\"0\",\"tmplid\":\"" + tmplid
                        + "\",\"itime_start\": [" + itime_start
                        + "],\"itime_stop\": [" + itime_stop
                        + "],\"index\": \"" + controlmodel.ID + "\"" + "}";
                // The stored Configuration is exactly the text that is published. EnableRule later
                // parses it again to add start_flag, so it must remain valid JSON.
                controlmodel.Configuration = configstring;
                blls30controlaction.Update(controlmodel, "ID=" + controlmodel.ID, "NodeUnique,DeviceNos,Mtype,Tmplid,Icmd,Ispn,Idays,Itime,Configuration,Fssr,NodeSensors,Icmp,Fvl,Ilgc,DeviceNosU,IcmdU,IspnU,StartFlag");
                #endregion

                #region mqtt send
                StatusModel status = new StatusModel();
                status.nodeUnique = nodeunique;
                // The command goes to the node's command topic and the reply is expected on its
                // ack topic. StatusModel carries the node ID, the ack topic and a fresh request
                // ID. The wait below relies on something else setting its isreturn and status once
                // a reply arrives.
                status.subtopic = "v1/n/" + nodeunique + "/t/ack";
                status.requestid = System.Guid.NewGuid().ToString();
                try
                {
                    helper.getData(IP, Port, "v1/n/" + nodeunique + "/t/ack",
                   "v1/n/" + nodeunique + "/t", configstring);
                    // The request is queued only after getData returns. The loop then polls
                    // isreturn every 100 ms for at most 20 rounds, so the call waits about two
                    // seconds at most.
                    QueueManager.getInstance().addRequest(status);
                    Angel.IOT3.Common.Utility.LogTxt.Write("----------1 SetShuiFeiRule" + System.DateTime.Now);
                    int seconds = 0;
                    while (status.isreturn == false && seconds < 20)
                    {
                        seconds++;
                        System.Threading.Thread.Sleep(100);
                    }
                    Angel.IOT3.Common.Utility.LogTxt.Write("----------2 SetShuiFeiRule" + System.DateTime.Now);
                }
                catch (Exception ex)
                {
                    // A send or wait failure is only logged. Execution continues through finally,
                    // and the method still returns whatever status holds.
                    Angel.IOT3.Common.Utility.LogTxt.Write("ERROR to: SetShuiFeiRule " + ex);
                }
                finally
                {
                    // Cleanup runs on every path: the ack subscription is dropped, the helper is
                    // disconnected, and the entry is removed from the shared queue.
                    helper.Unsubscribe("v1/n/" + nodeunique + "/t/ack");
                    helper.Disconnect();
                    QueueManager.getInstance().removeRequest(status);
                }
                #endregion
                Angel.IOT3.Common.Utility.LogTxt.Write("SetShuiFeiRule " + status.status + "    " + status.nodeUnique + "    " + DateTime.Now);
                // status.status is returned as received. If no reply arrived in time, it is
                // whatever StatusModel started with. The stored row is kept regardless of the
                // reply.
                return status.status;
            }
            catch (Exception ex)
            {
                Angel.IOT3.Common.Utility.LogTxt.Write("SetShuiFeiRule " + ex.Message);
                // Exceptions outside the send block, such as a failed int.Parse or a null icmd_in,
                // come back to the caller as the exception message text.
                return ex.Message;
            }
        }

        /// <summary>
        /// Stores and sends a rule for the listed actuators, passing mtype, tmplid, icmd, ispn,
        /// idays and itime through. icmd and ispn, and idays and itime when present, go into the
        /// payload as raw JSON, so callers must send them as JSON values such as "[1,0]".
        /// </summary>
        [System.Web.Services.WebMethod(Description = "设置节点继电器操作")]
        public string SetRuleTiming_V3(string uniqueid, string devicenos, Int32 mtype, Int32 tmplid, string icmd, string ispn, string idays, string itime)
        {
            System.Web.HttpRequest Request = System.Web.HttpContext.Current.Request;
            String clientIP = Request.ServerVariables.Get("Remote_Addr").ToString();
            iot_APILog log = new iot_APILog();
            log.AsmxURL = "ControlRule";
            log.IP = clientIP;
            log.UseTime = System.DateTime.Now;
            log.WebURL = "middleware.galtavex.com";
            log.Method = "SetRuleTiming_V3";
            log.Parameters = "uniqueid:" + uniqueid + ";devicenos:" + devicenos + ";mtype:" + mtype + ";tmplid:" + tmplid + ";icmd:" + icmd + ";ispn:" + ispn + ";idays:" + idays + ";itime:" + itime + ";";
            bllapilog.Add(log);
            try
            {
                Node model = blls30node.GetModel("UniqueID='" + SqlText(uniqueid) + "'");
                if (model == null || model.NodeHostFlag != (int)NodeHostFlag.GateWay)//非水肥机
                {
                    return "";
                }
                s30_Host modelHost = blls30host.GetModel("HID=" + model.GatewayNo, "");
                if (modelHost == null)
                {
                    return "";
                }
                string IP = System.Configuration.ConfigurationManager.AppSettings["IP"];
                string Port = System.Configuration.ConfigurationManager.AppSettings["Port"];
                if (modelHost.ServerID > 1)
                {
                    // This lookup also requests the ID and Name columns, but only IP and Port are
                    // read from the result.
                    var mqttmode = bllmqttserver.GetModel("ID=" + modelHost.ServerID, "ID,Name,IP,Port");
                    if (mqttmode != null)
                    {
                        IP = mqttmode.IP.Trim();
                        Port = mqttmode.Port.ToString();
                    }
                }
                //执行器
                var deviceactuators = blls30nodeactuator.GetModelList(" 1=1 And NodeNo =" + model.NodeNo + " and  DeviceNo in (" + SqlIdList(devicenos.TrimEnd(',').TrimStart(',').Trim()) + ")");
                if (deviceactuators.Count < 1)
                {
                    return "";
                }
                string iaddr = "";
                foreach (var item in deviceactuators)
                {
                    iaddr += "\"" + item.Address + "\",";
                }
                iaddr = iaddr.TrimEnd(',').Trim(); ;
                s30_ControlAction model1 = new s30_ControlAction();
                model1.Mtype = mtype; //1 触发1，2触发2，3校准开始，4校准结束
                model1.Tmplid = tmplid;
                model1.DeviceNos = devicenos;
                model1.Icmd = icmd;
                model1.Idays = idays;
                model1.Ispn = ispn;
                model1.Itime = itime;
                model1.NodeUnique = uniqueid;
                model1.StartFlag =0;
                // The row is inserted first to obtain the ID used as the payload's index, then
                // rewritten with Configuration.
                model1.ID = blls30controlaction.Add(model1, "NodeUnique,DeviceNos,Mtype,Tmplid,Icmd,Ispn,Idays,Itime,Configuration,Fssr,NodeSensors,Icmp,Fvl,Ilgc,DeviceNosU,IcmdU,IspnU,StartFlag");
                // For example, mtype 1, tmplid 2, ID 15 and actuators at "A1" and "A2" start the
                // payload as {"mtype":"1","tmplid":"2","index":"15","iaddr":["A1","A2"]. idays and
                // itime follow if given, then icmd, ispn and the closing brace.
                string configstring = "{\"mtype\":\"" + mtype + "\",\"tmplid\":\"" + tmplid + "\",\"index\":\"" + model1.ID + "\",\"iaddr\":[" + iaddr + "]";
                // idays and itime are optional. Null or empty omits the key, and any other text is
                // inserted verbatim as the key's value.
                if (!string.IsNullOrEmpty(idays))
                {
                    configstring += ",\"idays\":" + idays;
                }
                if (!string.IsNullOrEmpty(itime))
                {
                    configstring += ",\"itime\":" + itime;
                }
                // icmd and ispn are always written, so they must be non-empty JSON values for the
                // payload to parse.
                configstring += ",\"icmd\":" + icmd + ",\"ispn\":" + ispn + "}";
                model1.Configuration = configstring;
                blls30controlaction.Update(model1, "ID=" + model1.ID, "NodeUnique,DeviceNos,Mtype,Tmplid,Icmd,Ispn,Idays,Itime,Configuration,Fssr,NodeSensors,Icmp,Fvl,Ilgc,DeviceNosU,IcmdU,IspnU,StartFlag");
                Angel.IOT3.Common.Utility.LogTxt.Write("SetRuleTiming called !" + uniqueid + " " + configstring);
                // This is the same send-and-wait sequence as the other setters: about two seconds
                // of polling, cleanup in finally, and the raw status text returned. The stored row
                // is kept whatever the reply.
                StatusModel status = new StatusModel();
                status.nodeUnique = uniqueid;
                status.subtopic = "v1/n/" + uniqueid + "/t/ack";
                status.requestid = System.Guid.NewGuid().ToString();
                try
                {
                    helper.getData(IP, Port, "v1/n/" + uniqueid + "/t/ack",
                  "v1/n/" + uniqueid + "/t", configstring);
                    QueueManager.getInstance().addRequest(status);
                    Angel.IOT3.Common.Utility.LogTxt.Write("----------1 SetRuleTiming" + System.DateTime.Now);
                    int seconds = 0;
                    while (status.isreturn == false && seconds < 20)
                    {
                        seconds++;
                        System.Threading.Thread.Sleep(100);
                    }
                    Angel.IOT3.Common.Utility.LogTxt.Write("----------2 SetRuleTiming" + System.DateTime.Now);
                }
                catch (Exception ex)
                {
                    Angel.IOT3.Common.Utility.LogTxt.Write("ERROR to: SetRuleTiming" + ex);
                }
                finally
                {
                    helper.Unsubscribe("v1/n/" + uniqueid + "/t/ack");
                    helper.Disconnect();
                    QueueManager.getInstance().removeRequest(status);
                }
                Angel.IOT3.Common.Utility.LogTxt.Write(" SetRuleTiming " + status.status + "    " + status.nodeUnique + "    " + DateTime.Now);
                return status.status;
            }
            catch (Exception ex)
            {
                Angel.IOT3.Common.Utility.LogTxt.Write(" SetRuleTiming " + ex.Message);
                return ex.Message;
            }
        }

        /// <summary>
        /// Lists the stored rules of a node as JSON produced by JavaScriptSerializer. A deviceno
        /// above zero narrows the list to rules whose DeviceNos contains that number.
        /// </summary>
        [System.Web.Services.WebMethod(Description = "查询节点继电器操作，deviceno为0，是该节点上的所有")]
        public string GetCtrRules_V3(string uniqueid, int deviceno)
        {
            System.Web.HttpRequest Request = System.Web.HttpContext.Current.Request;
            String IP = Request.ServerVariables.Get("Remote_Addr").ToString();
            iot_APILog log = new iot_APILog();
            log.AsmxURL = "ControlRule";
            log.IP = IP;
            log.UseTime = System.DateTime.Now;
            log.WebURL = "middleware.galtavex.com";
            log.Method = "GetCtrRules_V3";
            log.Parameters = "uniqueid:" + uniqueid + ";deviceno:" + deviceno + ";";
            bllapilog.Add(log);
            try
            {
                string strWhere = " ";
                if (deviceno > 0)
                {
                    // Both sides are wrapped in commas so that only whole numbers match. DeviceNos
                    // "3,11" becomes ",3,11,", which contains ",11," but not ",1,", so deviceno 1
                    // does not pick up device 11. A trailing comma in DeviceNos only adds an empty
                    // item and still matches.
                    strWhere = " 1=1 And NodeUnique ='" + SqlText(uniqueid) + "' and  charindex(',"+ deviceno + ",',(','+DeviceNos+','))>0";
                }
                else if (deviceno < 1)
                {
                    // A zero or negative deviceno returns every rule of the node. Together with
                    // the branch above, every int is covered, so the initial blank filter is
                    // always replaced.
                    strWhere = " 1=1 And NodeUnique ='" + SqlText(uniqueid) + "'";
                }
                // DeviceNames is read here in addition to the columns that the setters write.
                var rules = blls30controlaction.GetModelList(strWhere, "ID,NodeUnique,DeviceNos,Mtype,Tmplid,Icmd,Ispn,Idays,Itime,Configuration,Fssr,NodeSensors,Icmp,Fvl,Ilgc,DeviceNosU,IcmdU,IspnU,StartFlag,DeviceNames");
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                // An empty converter array registers nothing, so the models are serialized with
                // the serializer's default handling.
                serializer.RegisterConverters(new JavaScriptConverter[]{ });
                return serializer.Serialize(rules);
            }
            catch (Exception ex)
            {
                Angel.IOT3.Common.Utility.LogTxt.Write(" SetRuleTiming " + ex.Message);
                return ex.Message;
            }
        }

        /// <summary>
        /// Asks the device to remove rule index, and deletes the stored row only when the device
        /// answers with a status of zero or more. An unknown index, a non-gateway node or no reply
        /// leaves the table unchanged.
        /// </summary>
        [System.Web.Services.WebMethod(Description = "删除节点继电器操作")]
        public string DeleteCtrRule_V3(int index)
        {
            System.Web.HttpRequest Request = System.Web.HttpContext.Current.Request;
            String clientIP = Request.ServerVariables.Get("Remote_Addr").ToString();
            iot_APILog log = new iot_APILog();
            log.AsmxURL = "ControlRule";
            log.IP = clientIP;
            log.UseTime = System.DateTime.Now;
            log.WebURL = "middleware.galtavex.com";
            log.Method = "DeleteCtrRule_V3";
            log.Parameters = "index:" + index + ";";
            bllapilog.Add(log);
            // The rule row supplies the node's unique ID, so the device is reached through the
            // node the rule was created for.
            var controlmodel = blls30controlaction.GetModel("ID=" + index, "ID,NodeUnique,DeviceNos,Mtype,Tmplid,Icmd,Ispn,Idays,Itime,Configuration,Fssr,NodeSensors,Icmp,Fvl,Ilgc,DeviceNosU,IcmdU,IspnU,StartFlag");
            if (controlmodel != null)
            {
                try
                {
                    // The node is checked again because its host flag or gateway may differ from
                    // when the rule was stored.
                    Node model = blls30node.GetModel("UniqueID='" + SqlText(controlmodel.NodeUnique) + "'");
                    if (model == null || model.NodeHostFlag != (int)NodeHostFlag.GateWay)//非水肥机
                    {
                        return "";
                    }
                    s30_Host modelHost = blls30host.GetModel("HID=" + model.GatewayNo, "");
                    if (modelHost == null)
                    {
                        return "";
                    }
                    string IP = System.Configuration.ConfigurationManager.AppSettings["IP"];
                    string Port = System.Configuration.ConfigurationManager.AppSettings["Port"];
                    if (modelHost.ServerID > 1)
                    {
                        var mqttmode = bllmqttserver.GetModel("ID=" + modelHost.ServerID, "IP,Port");
                        if (mqttmode != null)
                        {
                            IP = mqttmode.IP.Trim();
                            Port = mqttmode.Port.ToString();
                        }
                    }
                    // The remove command carries only the cmd and the index, for example
                    // {"cmd":"remove","index":"15"}. The same text is logged together with both
                    // topic names.
                    Angel.IOT3.Common.Utility.LogTxt.Write("DeleteCtrRule called !"+"v1/n/" + controlmodel.NodeUnique + "/t/ack"+"v1/n/" + controlmodel.NodeUnique + "/t"+ "{\"cmd\":\"remove\",\"index\":\"" + index + "\"}");
                    StatusModel status = new StatusModel();
                    status.nodeUnique = controlmodel.NodeUnique;
                    status.subtopic = "v1/n/" + controlmodel.NodeUnique + "/t/ack";
                    status.requestid = System.Guid.NewGuid().ToString();
                    try
                    {
                        helper.getData(IP, Port, "v1/n/" + controlmodel.NodeUnique + "/t/ack",
                      "v1/n/" + controlmodel.NodeUnique + "/t", "{\"cmd\":\"remove\",\"index\":\"" + index + "\"}");
                        QueueManager.getInstance().addRequest(status);
                        Angel.IOT3.Common.Utility.LogTxt.Write("----------1 DeleteCtrRule" + System.DateTime.Now);
                        int seconds = 0;
                        while (status.isreturn == false && seconds < 20)
                        {
                            seconds++;
                            System.Threading.Thread.Sleep(100);
                        }
                        Angel.IOT3.Common.Utility.LogTxt.Write("----------2 DeleteCtrRule" + System.DateTime.Now);
                    }
                    catch (Exception ex)
                    {
                        Angel.IOT3.Common.Utility.LogTxt.Write("ERROR to: DeleteCtrRule" + ex);
                    }
                    finally
                    {
                        helper.Unsubscribe("v1/n/" + controlmodel.NodeUnique + "/t/ack");
                        helper.Disconnect();
                        QueueManager.getInstance().removeRequest(status);
                    }
                    Angel.IOT3.Common.Utility.LogTxt.Write("DeleteCtrRule " + status.status + "    " + status.nodeUnique + "    " + DateTime.Now);
                    // No reply, or an empty one, is reported as {"status":"-1"}, and the row is
                    // kept.
                    if (string.IsNullOrWhiteSpace(status.status))
                    {
                        return "{\"status\":\"-1\"}";
                    }
                    // The reply must be JSON with a numeric status field. Otherwise Parse or
                    // int.Parse throws, and the catch returns the message without deleting
                    // anything. A status of 0 or more counts as success.
                    var stusObj = JObject.Parse(status.status);
                    if (int.Parse(stusObj["status"].ToString()) >= 0)
                    {
                        blls30controlaction.Delete("ID="+index);
                    }
                    // The device's reply text is returned unchanged, whether or not the row was
                    // deleted.
                    return status.status;
                }
                catch (Exception ex)
                {
                    Angel.IOT3.Common.Utility.LogTxt.Write("DeleteCtrRule " + ex.Message);
                    return ex.Message;
                }
            }
            else
            {
                // An unknown index gets the same failure object as a missing reply, so callers
                // cannot tell the two apart.
                return "{\"status\":\"-1\"}";
            }
        }

        /// <summary>
        /// Creates a trigger rule with the main actuator list devicenos and an optional second list
        /// devices_ideu, stores it and sends it. The stored row is deleted only if the device
        /// answers with a negative status.
        /// </summary>
        [System.Web.Services.WebMethod(Description = "触发控制1")]
        public string SetRuleTriggerOne_V3(string uniqueid, string devicenos, Int32 mtype, Int32 tmplid, string icmd, string ispn, string fssr, string nodesensors, string icmp, string fvl, string ilgc, string devices_ideu, string icmdu, string ispnu)
        {
            System.Web.HttpRequest Request = System.Web.HttpContext.Current.Request;
            String clientIP = Request.ServerVariables.Get("Remote_Addr").ToString();
            iot_APILog log = new iot_APILog();
            log.AsmxURL = "ControlRule";
            log.IP = clientIP;
            log.UseTime = System.DateTime.Now;
            log.WebURL = "middleware.galtavex.com";
            log.Method = "SetRuleTriggerOne_V3";
            log.Parameters = "uniqueid:" + uniqueid + ";devicenos:" + devicenos + ";mtype:" + mtype + ";tmplid:" + tmplid + ";icmd:" + icmd + ";ispn:" + ispn + ";fssr:" + fssr + ";nodesensors:" + nodesensors + ";icmp:" + icmp + ";fvl:" + fvl + ";ilgc:" + ilgc + ";devices_ideu:" + devices_ideu + ";icmdu:" + icmdu + ";ispnu:" + ispnu + ";";
            bllapilog.Add(log);
            try
            {
                Node model = blls30node.GetModel("UniqueID='" + SqlText(uniqueid) + "'");
                if (model == null || model.NodeHostFlag != (int)NodeHostFlag.GateWay)//非水肥机
                {
                    return "";
                }
                s30_Host modelHost = blls30host.GetModel("HID=" + model.GatewayNo, "");
                if (modelHost == null)
                {
                    return "";
                }
                string IP = System.Configuration.ConfigurationManager.AppSettings["IP"];
                string Port = System.Configuration.ConfigurationManager.AppSettings["Port"];
                if (modelHost.ServerID > 1)
                {
                    var mqttmode = bllmqttserver.GetModel("ID=" + modelHost.ServerID, "IP,Port");
                    if (mqttmode != null)
                    {
                        IP = mqttmode.IP.Trim();
                        Port = mqttmode.Port.ToString();
                    }
                }
                string iaddr_ctr_u = "";
                // The second list is optional. When it is blank, or none of its numbers are
                // actuators on this node, iaddr_ctr_u stays empty and the ideu key is left out of
                // the payload.
                if (!string.IsNullOrWhiteSpace(devices_ideu))
                {
                    //判断执行器是否在该节点
                    var deviceactuators_ctr_u = blls30nodeactuator.GetModelList(" 1=1 And NodeNo =" + model.NodeNo + " and  DeviceNo in (" + SqlIdList(devices_ideu.TrimEnd(',').TrimStart(',').Trim()) + ")");
                    if (deviceactuators_ctr_u.Count > 0)//保证执行器在该节点中
                    {
                        foreach (var item in deviceactuators_ctr_u)
                        {
                            iaddr_ctr_u += "\"" + item.Address + "\",";
                        }
                        iaddr_ctr_u = iaddr_ctr_u.TrimEnd(',').Trim();
                    }
                }
                //执行器
                //判断执行器是否在该节点
                string iaddr_ctr = "";
                // devicenos must match at least one actuator on this node; otherwise nothing is
                // stored and an empty string is returned. Addresses follow the order of the
                // returned list.
                var deviceactuators = blls30nodeactuator.GetModelList(" 1=1 And NodeNo =" + model.NodeNo + " and  DeviceNo in (" + SqlIdList(devicenos.TrimEnd(',').TrimStart(',').Trim()) + ")");
                if (deviceactuators.Count < 1)
                {
                    return "";
                }
                foreach (var item in deviceactuators)
                {
                    iaddr_ctr += "\"" + item.Address + "\",";
                }
                iaddr_ctr = iaddr_ctr.TrimEnd(',').Trim();
                s30_ControlAction model1 = new s30_ControlAction();
                model1.Mtype = mtype; //1 触发1，2触发2，3校准开始，4校准结束
                model1.Tmplid = tmplid;
                model1.DeviceNos = devicenos;
                model1.Icmd = icmd;
                // fssr, icmp, fvl, ilgc, icmd and ispn are stored as received and copied into the
                // payload without quotes. Each must already be JSON text, such as an array or a
                // number.
                model1.Fssr = fssr;
                // NodeSensors is kept on the row only; the payload does not include it.
                model1.NodeSensors = nodesensors;
                model1.Icmp = icmp;
                model1.Fvl = fvl;
                model1.Ilgc = ilgc;
                model1.DeviceNosU = devices_ideu;
                model1.IcmdU = icmdu;
                model1.Ispn = ispn;
                model1.IspnU = ispnu;
                model1.NodeUnique = uniqueid;
                model1.StartFlag = 0;
                model1.ID = blls30controlaction.Add(model1, "NodeUnique,DeviceNos,Mtype,Tmplid,Icmd,Ispn,Idays,Itime,Configuration,Fssr,NodeSensors,Icmp,Fvl,Ilgc,DeviceNosU,IcmdU,IspnU,StartFlag");
                // For example, ID 20, mtype 1, tmplid 3, fssr "[25]", icmp "[1]", fvl "[0]", ilgc
                // "[0]" and one actuator at "A1" give
                // {"mtype":"1","tmplid":"3","index":"20","fssr":[25],"icmp":[1],"fvl":[0],"ilgc":[0],"idev":["A1"].
                // The optional ideu, then icmd and ispn, follow.
                string configstring = "{\"mtype\":\"" + model1.Mtype + "\",\"tmplid\":\"" + model1.Tmplid +
                    "\",\"index\":\"" + model1.ID + "\",\"fssr\":" + model1.Fssr + ",\"icmp\":" + model1.Icmp +
                    ",\"fvl\":" + model1.Fvl + ",\"ilgc\":" + model1.Ilgc +
                    ",\"idev\":[" + iaddr_ctr + "]";
                if (!string.IsNullOrEmpty(iaddr_ctr_u))
                {
                    configstring += ",\"ideu\":[" + iaddr_ctr_u + "]";
                }
                configstring += ",\"icmd\":" + model1.Icmd + ",\"ispn\":" + model1.Ispn;
                // icmdu and ispnu are each added only when non-empty, independently of each other
                // and of ideu.
                if (!string.IsNullOrEmpty(model1.IcmdU))
                {
                    configstring += ",\"icmdu\":" + model1.IcmdU;
                }
                if (!string.IsNullOrEmpty(model1.IspnU))
                {
                    configstring += ",\"ispnu\":" + model1.IspnU;
                }
                configstring += "}";
                model1.Configuration = configstring;
                blls30controlaction.Update(model1, "ID=" + model1.ID, "NodeUnique,DeviceNos,Mtype,Tmplid,Icmd,Ispn,Idays,Itime,Configuration,Fssr,NodeSensors,Icmp,Fvl,Ilgc,DeviceNosU,IcmdU,IspnU,StartFlag");
                StatusModel status = new StatusModel();
                status.nodeUnique = uniqueid;
                status.subtopic = "v1/n/" + uniqueid + "/t/ack";
                status.requestid = System.Guid.NewGuid().ToString();
                try
                {
                    helper.getData(IP, Port, "v1/n/" + uniqueid + "/t/ack",
                          "v1/n/" + uniqueid + "/t", configstring);
                    QueueManager.getInstance().addRequest(status);
                    Angel.IOT3.Common.Utility.LogTxt.Write("----------1 SetRuleTriggerOne" + System.DateTime.Now);
                    int seconds = 0;
                    while (status.isreturn == false && seconds < 20)
                    {
                        seconds++;
                        System.Threading.Thread.Sleep(100);
                    }
                    Angel.IOT3.Common.Utility.LogTxt.Write("----------2 SetRuleTriggerOne" + System.DateTime.Now);
                }
                catch (Exception ex)
                {
                    Angel.IOT3.Common.Utility.LogTxt.Write("ERROR to: SetRuleTriggerOne" + ex);
                }
                finally
                {
                    helper.Unsubscribe("v1/n/" + uniqueid + "/t/ack");
                    helper.Disconnect();
                    QueueManager.getInstance().removeRequest(status);
                }
                Angel.IOT3.Common.Utility.LogTxt.Write("SetRuleTriggerOne " + status.status + "    " + status.nodeUnique + "    " + DateTime.Now);
                // When there is no reply, the method returns an empty string and keeps the stored
                // row, because the check below needs a parsed status.
                if (string.IsNullOrWhiteSpace(status.status))
                {
                    return "";
                }
                var stusObj = JObject.Parse(status.status);
                // A negative device status removes the row just inserted, so only rules the device
                // did not reject, or did not answer, remain stored. This is the reverse of
                // DeleteCtrRule_V3, which deletes on a non-negative status.
                if (int.Parse(stusObj["status"].ToString()) < 0)
                {
                    blls30controlaction.Delete("ID=" + model1.ID);
                }
                return status.status;
            }
            catch (Exception ex)
            {
                Angel.IOT3.Common.Utility.LogTxt.Write("SetRuleTriggerOne " + ex.Message);
                return ex.Message;
            }
        }

        /// <summary>
        /// Works like SetRuleTriggerOne_V3, with a second set of condition values: fssru, icmpu,
        /// fvlu and ilgcu. Here every optional key is always written, with an empty JSON array
        /// where a value is missing, and addresses follow the order of the caller's lists.
        /// </summary>
        [System.Web.Services.WebMethod(Description = "触发控制2")]
        public string SetRuleTriggerTwo_V3(string uniqueid, string devicenos, Int32 mtype, Int32 tmplid, string icmd, string ispn, string fssr, string nodesensors, string icmp, string fvl, string ilgc, string devices_ideu, string icmdu, string ispnu, string fssru, string nodesensorsu, string icmpu, string fvlu, string ilgcu)
        {
            System.Web.HttpRequest Request = System.Web.HttpContext.Current.Request;
            String clientIP = Request.ServerVariables.Get("Remote_Addr").ToString();
            iot_APILog log = new iot_APILog();
            log.AsmxURL = "ControlRule";
            log.IP = clientIP;
            log.UseTime = System.DateTime.Now;
            log.WebURL = "middleware.galtavex.com";
            log.Method = "SetRuleTriggerTwo_V3";
            log.Parameters = "uniqueid:" + uniqueid + ";devicenos:" + devicenos + ";mtype:" + mtype + ";tmplid:" + tmplid + ";icmd:" + icmd + ";ispn:" + ispn + ";fssr:" + fssr + ";nodesensors:" + nodesensors + ";icmp:" + icmp + ";fvl:" + fvl + ";ilgc:" + ilgc + ";devices_ideu:" + devices_ideu + ";icmdu:" + icmdu + ";ispnu:" + ispnu + ";fssru:" + fssru + ";nodesensorsu:" + nodesensorsu + ";icmpu:" + icmpu + ";fvlu:" + fvlu + ";ilgcu:" + ilgcu + ";";
            bllapilog.Add(log);
            try
            {
                Node model = blls30node.GetModel("UniqueID='" + SqlText(uniqueid) + "'");
                if (model == null || model.NodeHostFlag != (int)NodeHostFlag.GateWay)//非水肥机
                {
                    return "";
                }
                s30_Host modelHost = blls30host.GetModel("HID=" + model.GatewayNo, "");
                if (modelHost == null)
                {
                    return "";
                }
                string IP = System.Configuration.ConfigurationManager.AppSettings["IP"];
                string Port = System.Configuration.ConfigurationManager.AppSettings["Port"];
                if (modelHost.ServerID > 1)
                {
                    var mqttmode = bllmqttserver.GetModel("ID=" + modelHost.ServerID, "IP,Port");
                    if (mqttmode != null)
                    {
                        IP = mqttmode.IP.Trim();
                        Port = mqttmode.Port.ToString();
                    }
                }
                string iaddr_ctr_u = "";
                if (!string.IsNullOrWhiteSpace(devices_ideu))
                {
                    //判断执行器是否在该节点
                    var deviceactuators_ctr_u = blls30nodeactuator.GetModelList(" 1=1 And NodeNo =" + model.NodeNo + " and  DeviceNo in (" + SqlIdList(devices_ideu.TrimEnd(',').TrimStart(',').Trim()) + ")");
                    if (deviceactuators_ctr_u.Count > 0)//保证执行器在该节点中
                    {
                        // Addresses are emitted in the order of devices_ideu, not in the order of
                        // the query result. For "5,2", the address of actuator 5 comes first. A
                        // number repeated in the list adds its address twice, and a number not on
                        // the node adds none.
                        var ideus = devices_ideu.TrimEnd(',').TrimStart(',').Trim().Split(',');
                        foreach (var item in ideus)
                        {
                            foreach (var item1 in deviceactuators_ctr_u)
                            {
                                if (item.Trim() == item1.DeviceNo.ToString())
                                {
                                    iaddr_ctr_u += "\"" + item1.Address + "\",";
                                }
                            }
                        }
                        iaddr_ctr_u = iaddr_ctr_u.TrimEnd(',').Trim();
                    }
                }
                //执行器
                //判断执行器是否在该节点
                string iaddr_ctr = "";
                var deviceactuators = blls30nodeactuator.GetModelList(" 1=1 And NodeNo =" + model.NodeNo + " and  DeviceNo in (" + SqlIdList(devicenos.TrimEnd(',').TrimStart(',').Trim()) + ")");
                if (deviceactuators.Count < 1)
                {
                    return "";
                }
                // The main list is walked the same way, so the addresses in idev follow the order
                // of the devicenos numbers that exist on the node.
                var idevs = devicenos.TrimEnd(',').TrimStart(',').Trim().Split(',');
                foreach (var item in idevs)
                {
                    foreach (var item1 in deviceactuators)
                    {
                        if (item.Trim() == item1.DeviceNo.ToString())
                        {
                            iaddr_ctr += "\"" + item1.Address + "\",";
                        }
                    }
                }

                iaddr_ctr = iaddr_ctr.TrimEnd(',').Trim();
                s30_ControlAction model1 = new s30_ControlAction();
                model1.Mtype = mtype; //1 触发1，2触发2，3校准开始，4校准结束
                model1.Tmplid = tmplid;
                model1.DeviceNos = devicenos;
                model1.Icmd = icmd;
                model1.Fssr = fssr;
                model1.NodeSensors = nodesensors;
                model1.Icmp = icmp;
                model1.Fvl = fvl;
                model1.Ilgc = ilgc;
                model1.DeviceNosU = devices_ideu;
                model1.IcmdU = icmdu;
                model1.Ispn = ispn;
                model1.IspnU = ispnu;
                model1.NodeUnique = uniqueid;
                model1.StartFlag = 0;
                model1.ID = blls30controlaction.Add(model1, "NodeUnique,DeviceNos,Mtype,Tmplid,Icmd,Ispn,Idays,Itime,Configuration,Fssr,NodeSensors,Icmp,Fvl,Ilgc,DeviceNosU,IcmdU,IspnU,StartFlag");
                string configstring = "{\"mtype\":\"" + model1.Mtype + "\",\"tmplid\":\"" + model1.Tmplid +
                    "\",\"index\":\"" + model1.ID + "\",\"fssr\":" + model1.Fssr + ",\"icmp\":" + model1.Icmp +
                    ",\"fvl\":" + model1.Fvl + ",\"ilgc\":" + model1.Ilgc +
                    ",\"idev\":[" + iaddr_ctr + "]";
                if (!string.IsNullOrEmpty(iaddr_ctr_u))
                {
                    configstring += ",\"ideu\":[" + iaddr_ctr_u + "]";
                }
                else
                {
                    // Unlike the single-trigger call, a missing value still writes the key, as an
                    // empty array, for example "ideu":[].
                    configstring += ",\"ideu\":[]";
                }
                configstring += ",\"icmd\":" + model1.Icmd + ",\"ispn\":" + model1.Ispn;
                if (!string.IsNullOrEmpty(model1.IcmdU))
                {
                    configstring += ",\"icmdu\":" + model1.IcmdU;
                }
                else
                {
                    configstring += ",\"icmdu\":[]";
                }
                if (!string.IsNullOrEmpty(model1.IspnU))
                {
                    configstring += ",\"ispnu\":" + model1.IspnU;
                }
                else
                {
                    configstring += ",\"ispnu\":[]";
                }
                // The second-side values are written under keys with an underscore: fssr_u,
                // icmp_u, fvl_u and ilgc_u. They are not set on the row's own columns; only the
                // Configuration text keeps them.
                if (!string.IsNullOrEmpty(fssru))
                {
                    configstring += ",\"fssr_u\":" + fssru;
                }
                else
                {
                    configstring += ",\"fssr_u\":[]";
                }
                if (!string.IsNullOrEmpty(icmpu))
                {
                    configstring += ",\"icmp_u\":" + icmpu;
                }
                else
                {
                    configstring += ",\"icmp_u\":[]";
                }
                if (!string.IsNullOrEmpty(fvlu))
                {
                    configstring += ",\"fvl_u\":" + fvlu;
                }
                else
                {
                    configstring += ",\"fvl_u\":[]";
                }
                if (!string.IsNullOrEmpty(ilgcu))
                {
                    configstring += ",\"ilgc_u\":" + ilgcu;
                }
                else
                {
                    configstring += ",\"ilgc_u\":[]";
                }
                configstring += "}";
                model1.Configuration = configstring;
                blls30controlaction.Update(model1, "ID=" + model1.ID, "NodeUnique,DeviceNos,Mtype,Tmplid,Icmd,Ispn,Idays,Itime,Configuration,Fssr,NodeSensors,Icmp,Fvl,Ilgc,DeviceNosU,IcmdU,IspnU,StartFlag");
                StatusModel status = new StatusModel();
                status.nodeUnique = uniqueid;
                status.subtopic = "v1/n/" + uniqueid + "/t/ack";
                status.requestid = System.Guid.NewGuid().ToString();
                try
                {
                    helper.getData(IP, Port, "v1/n/" + uniqueid + "/t/ack",
                          "v1/n/" + uniqueid + "/t", configstring);
                    QueueManager.getInstance().addRequest(status);
                    Angel.IOT3.Common.Utility.LogTxt.Write("----------1 SetRuleTriggerTwo" + System.DateTime.Now);
                    int seconds = 0;
                    while (status.isreturn == false && seconds < 20)
                    {
                        seconds++;
                        System.Threading.Thread.Sleep(100);
                    }
                    Angel.IOT3.Common.Utility.LogTxt.Write("----------2 SetRuleTriggerTwo" + System.DateTime.Now);
                }
                catch (Exception ex)
                {
                    Angel.IOT3.Common.Utility.LogTxt.Write("SetRuleTriggerTwo ERROR to: " + ex);
                }
                finally
                {
                    helper.Unsubscribe("v1/n/" + uniqueid + "/t/ack");
                    helper.Disconnect();
                    QueueManager.getInstance().removeRequest(status);
                }
                Angel.IOT3.Common.Utility.LogTxt.Write("SetRuleTriggerTwo " + status.status + "    " + status.nodeUnique + "    " + DateTime.Now);
                if (string.IsNullOrWhiteSpace(status.status))
                {
                    return "";
                }
                var stusObj = JObject.Parse(status.status);
                // The rule is the same as in the single-trigger call: a negative status deletes
                // the inserted row, and anything else keeps it.
                if (int.Parse(stusObj["status"].ToString()) < 0)
                {
                    blls30controlaction.Delete("ID=" + model1.ID);
                }
                return status.status;
            }
            catch (Exception ex)
            {
                Angel.IOT3.Common.Utility.LogTxt.Write("SetRuleTriggerTwo " + ex.Message);
                return ex.Message;
            }
        }

        /// <summary>
        /// Turns a stored rule on or off by resending its stored Configuration with a start_flag
        /// key set to startflag as text. The StartFlag column is written before the device is
        /// contacted, so it holds the requested value whatever the reply.
        /// </summary>
        [System.Web.Services.WebMethod(Description = "开启或关闭控制")]
        public string EnableRule(Int32 index, int startflag)
        {
            System.Web.HttpRequest Request = System.Web.HttpContext.Current.Request;
            String clientIP = Request.ServerVariables.Get("Remote_Addr").ToString();
            iot_APILog log = new iot_APILog();
            log.AsmxURL = "ControlRule";
            log.IP = clientIP;
            log.UseTime = System.DateTime.Now;
            log.WebURL = "middleware.galtavex.com";
            log.Method = "EnableRule";
            log.Parameters = "index:" + index + ";startflag:" + startflag + ";";
            bllapilog.Add(log);
            try
            {
                // The rule row supplies both the node ID used to find the broker and the
                // Configuration that is resent.
                var model = blls30controlaction.GetModel("ID=" + index, "ID,NodeUnique,DeviceNos,Mtype,Tmplid,Icmd,Ispn,Idays,Itime,Configuration,Fssr,NodeSensors,Icmp,Fvl,Ilgc,DeviceNosU,IcmdU,IspnU,StartFlag,DeviceNames");
                if (model == null)
                {
                    return "";
                }
                Node modelNode = blls30node.GetModel("UniqueID='" + SqlText(model.NodeUnique) + "'");
                if (modelNode == null || modelNode.NodeHostFlag != (int)NodeHostFlag.GateWay)//非水肥机
                {
                    return "";
                }
                s30_Host modelHost = blls30host.GetModel("HID=" + modelNode.GatewayNo, "");
                if (modelHost == null)
                {
                    return "";
                }
                string IP = System.Configuration.ConfigurationManager.AppSettings["IP"];
                string Port = System.Configuration.ConfigurationManager.AppSettings["Port"];
                if (modelHost.ServerID > 1)
                {
                    var mqttmode = bllmqttserver.GetModel("ID=" + modelHost.ServerID, "IP,Port");
                    if (mqttmode != null)
                    {
                        IP = mqttmode.IP.Trim();
                        Port = mqttmode.Port.ToString();
                    }
                }
                // Configuration must be valid JSON. A null or malformed value throws, and the
                // catch returns the message before anything is written.
                var configjson = JObject.Parse(model.Configuration.Trim());
                if (configjson["start_flag"] == null)//判断json对象是否存在指定的键
                {
                    // start_flag is added as a string such as "1"; if the key already exists, it
                    // is overwritten instead. Only the message gets the key, because the stored
                    // Configuration column is not rewritten.
                    configjson.Add("start_flag", startflag.ToString());
                }
                else
                {
                    configjson["start_flag"] = startflag.ToString();
                }
                model.StartFlag = startflag;
                // Only the StartFlag column is written, leaving Configuration and the other
                // columns as they were.
                blls30controlaction.Update(model, "ID=" + model.ID, "StartFlag");
                StatusModel status = new StatusModel();
                status.nodeUnique = model.NodeUnique;
                status.subtopic = "v1/n/" + model.NodeUnique + "/t/ack";
                status.requestid = System.Guid.NewGuid().ToString();
                try
                {
                    // JObject.ToString produces indented text, so line breaks and spaces are
                    // removed to send a compact single-line payload.
                    helper.getData(IP, Port, "v1/n/" + model.NodeUnique + "/t/ack",
                          "v1/n/" + model.NodeUnique + "/t", configjson.ToString().Replace("\r\n", "").Replace("\n", "").Replace(" ", ""));
                    QueueManager.getInstance().addRequest(status);
                    Angel.IOT3.Common.Utility.LogTxt.Write("----------1 EnableRule " + System.DateTime.Now);
                    int seconds = 0;
                    while (status.isreturn == false && seconds < 20)
                    {
                        seconds++;
                        System.Threading.Thread.Sleep(100);
                    }
                    Angel.IOT3.Common.Utility.LogTxt.Write("----------2 EnableRule " + System.DateTime.Now);
                }
                catch (Exception ex)
                {
                    Angel.IOT3.Common.Utility.LogTxt.Write("EnableRule ERROR to: " + ex);
                }
                finally
                {
                    helper.Unsubscribe("v1/n/" + model.NodeUnique + "/t/ack");
                    helper.Disconnect();
                    QueueManager.getInstance().removeRequest(status);
                }
                Angel.IOT3.Common.Utility.LogTxt.Write("EnableRule " + status.status + "    " + status.nodeUnique + "    " + DateTime.Now);
                // The reply text is returned without parsing, so success or failure is left for
                // the caller to read from it.
                return status.status;
            }
            catch (Exception ex)
            {
                Angel.IOT3.Common.Utility.LogTxt.Write("EnableRule " + ex.Message);
                return ex.Message;
            }
        }


        /// <summary>
        /// Lists every node that shares the given node's gateway, each with its sensors, as JSON
        /// array text. An unknown node number gives "[]".
        /// </summary>
        [System.Web.Services.WebMethod(Description = "获取传感器")]
        public string getInHostDevices(int nodeno)
        {
            System.Web.HttpRequest Request = System.Web.HttpContext.Current.Request;
            string IP = Request.ServerVariables.Get("Remote_Addr").ToString();
            iot_APILog log = new iot_APILog();
            log.AsmxURL = "ControlRule";
            log.IP = IP;
            log.UseTime = System.DateTime.Now;
            log.WebURL = "middleware.galtavex.com";
            log.Method = "getInHostDevices";
            log.Parameters = "nodeno:" + nodeno + ";";
            bllapilog.Add(log);
            string ss = "";
            // This method has no try block, so a database error propagates to the caller instead
            // of being returned as text.
            var q = blls30node.GetModel("NodeNo=" + nodeno);
            if (q == null)
            {
                return "[" + ss + "]";
            }
            // The given node's row is used only to find its GatewayNo. The result therefore
            // includes that node itself and every other node under the same gateway.
            var nodelist = blls30node.GetModelList("GatewayNo=" + q.GatewayNo);
            foreach (var item in nodelist)
            {
                ss += "{\"NodeNo\":\"" + item.NodeNo + "\",\"UniqueID\":\"" + item.UniqueID + "\",\"Devices\":[";
                var list = blls30nodesensor.GetModelList("NodeNo=" + item.NodeNo);
                foreach (var sensor in list)
                {
                    // Each sensor object carries SensorTypeID as DeviceTypeNo, plus channel, name,
                    // unit and address, all written inside quotes as they are stored.
                    ss += "{\"DeviceTypeNo\":\"" + sensor.SensorTypeID + "\",\"Channel\":\"" + sensor.Channel + "\",\"SensorName\":\"" + sensor.SensorName + "\",\"Unit\":\"" + sensor.Unit + "\",\"Address\":\"" + sensor.Address + "\"},";
                }

                // Dropping the comma after the last sensor closes the device array cleanly. A node
                // with no sensors yields "Devices":[].
                ss = ss.Trim().TrimEnd(',');
                ss += "]},";
            }
            // The final trim removes the comma after the last node, so two nodes give
            // [{...},{...}].
            ss = ss.Trim().TrimEnd(',');
            return "[" + ss + "]";
        }
    }
}
