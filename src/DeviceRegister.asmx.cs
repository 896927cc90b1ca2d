/*
 * Registers IoT modules, found by MAC address, as nodes under gateway hosts, with per-channel
 * sensor and actuator rows in the database, and pushes the matching JSON configuration to the
 * gateway over MQTT. Every web method first writes an API log row (caller IP, method, parameters)
 * and then works through business objects that take SQL where-clause text built by concatenation.
 * DeviceRegist creates the rows and stores four JSON messages on the node and a node list on the
 * host. SendSensorConfiguration must come after it: it reads those stored strings and sends them
 * one by one through getData, which waits up to about two seconds for a reply and on failure sends
 * remove commands for what it already wrote. RemoveRegister only sends remove commands to the
 * gateway, while RemoveRegisterModule deletes the database rows and resets the module so it can be
 * registered again.
 */
using Angel.IOT3.Common;
using Angel.IOT3.NodeModel;
using Angel.IOT3.UserModel;
using middleware.galtavex.com.apimodel;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Timers;
using System.Web;
using System.Web.Script.Serialization;
using System.Web.Script.Services;
using System.Web.Services;

namespace middleware.galtavex.com
{
    /// <summary>
    /// DeviceRegister 的摘要说明
    /// </summary>
    [WebService(Namespace = "http://tempuri.org/")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    [System.ComponentModel.ToolboxItem(false)]
    // 若要允许使用 ASP.NET AJAX 从脚本中调用此 Web 服务，请取消注释以下行。
    [System.Web.Script.Services.ScriptService]
    public class DeviceRegister : System.Web.Services.WebService
    {  
        /// <summary>
        /// One MQTT helper per service instance; getData calls its getData, Unsubscribe and
        /// Disconnect for every request it makes.
        /// </summary>
        MQTTHelper helper = new MQTTHelper();

        #region 用户 引用类
        /// <summary>
        /// Business objects are created per service instance, each bound to
        /// PubConstant.ConnectionString; their GetModel, GetModelList, GetRecordCount, Delete and
        /// Update calls below take raw where-clause text.
        /// </summary>
        Angel.IOT3.UserBussiness.iot_User blluser = new Angel.IOT3.UserBussiness.iot_User(PubConstant.ConnectionString);
        /// <summary>
        /// Each web method adds one row through this logger before any validation or lookup, so
        /// calls that are rejected later are still recorded.
        /// </summary>
        Angel.IOT3.UserBussiness.iot_APILog bllapilog = new Angel.IOT3.UserBussiness.iot_APILog(PubConstant.ConnectionString);
        #endregion

        #region NodeModules 引用类
        /// <summary>
        /// Module type rows supply the name, ProductID and ContactType used in DeviceRegist, and
        /// their ID selects the per-channel s30_ModuleTypeInfo rows that drive sensor and actuator
        /// creation.
        /// </summary>
        Angel.IOT3.NodeBussiness.s30_ModuleType bllmoduletype = new Angel.IOT3.NodeBussiness.s30_ModuleType(PubConstant.ConnectionString);

        Angel.IOT3.NodeBussiness.s30_ModuleTypeInfo bllmoduletypeinfo = new Angel.IOT3.NodeBussiness.s30_ModuleTypeInfo(PubConstant.ConnectionString);

        Angel.IOT3.NodeBussiness.s30_Module bllmodule = new Angel.IOT3.NodeBussiness.s30_Module(PubConstant.ConnectionString);

        /// <summary>
        /// Host rows are gateways: a node stores the host HID as GatewayNo, and the host UniqueID
        /// is embedded in every v1/h/... topic.
        /// </summary>
        Angel.IOT3.NodeBussiness.s30_Host bllhost = new Angel.IOT3.NodeBussiness.s30_Host(PubConstant.ConnectionString);

        Angel.IOT3.NodeBussiness.s30_HostSensor bllhostsensor = new Angel.IOT3.NodeBussiness.s30_HostSensor(PubConstant.ConnectionString);

        Angel.IOT3.NodeBussiness.s30_HostActuator bllhostactuator = new Angel.IOT3.NodeBussiness.s30_HostActuator(PubConstant.ConnectionString);

        Angel.IOT3.UserBussiness.Area bllarea = new Angel.IOT3.UserBussiness.Area(PubConstant.ConnectionString);

        /// <summary>
        /// Node rows hold NodeNo, UniqueID and the JSON configuration strings that DeviceRegist
        /// builds and SendSensorConfiguration sends.
        /// </summary>
        Angel.IOT3.NodeBussiness.Node blls30node = new Angel.IOT3.NodeBussiness.Node(PubConstant.ConnectionString);

        /// <summary>
        /// Used to find the current highest NodeNo below 10000 when numbering a new node.
        /// </summary>
        Angel.IOT3.NodeBussiness.vw_iot_SensorNodeList bllsensornode = new Angel.IOT3.NodeBussiness.vw_iot_SensorNodeList(PubConstant.ConnectionString);

        Angel.IOT3.NodeBussiness.s30_NodeActuator blls30nodeactuator = new Angel.IOT3.NodeBussiness.s30_NodeActuator(PubConstant.ConnectionString);

        Angel.IOT3.NodeBussiness.s30_NodeAStatus blls30nodeactuatorstatus = new Angel.IOT3.NodeBussiness.s30_NodeAStatus(PubConstant.ConnectionString);

        Angel.IOT3.NodeBussiness.s30_NodeSensor blls30nodesensor = new Angel.IOT3.NodeBussiness.s30_NodeSensor(PubConstant.ConnectionString);

        /// <summary>
        /// MQTT broker rows, looked up by a gateway's ServerID to replace the IP and Port from
        /// appSettings.
        /// </summary>
        Angel.IOT3.NodeBussiness.s30_MqttServer bllmqttserver = new Angel.IOT3.NodeBussiness.s30_MqttServer(PubConstant.ConnectionString);

        #endregion


        /// <summary>
        /// 转义SQL字符串中的单引号
        /// </summary>
        private static string SqlSafe(string value)
        {
            // Doubles each single quote so the value can sit inside a quoted SQL literal, e.g.
            // ab'c becomes ab''c; null passes through as null. Only string inputs placed between
            // quotes go through it; numeric ids are concatenated directly.
            return value == null ? null : value.Replace("'", "''");
        }


        /// <summary>
        /// 根据传入的macaddress查找对应设备的信息
        /// </summary>
        /// <param name="serialno">mac地址</param>
        /// <returns>模块信息的json数组，无数据返回[]</returns>
        [WebMethod]
        public string GetDeviceInfo(string serialno)
        {
            HttpRequest request = System.Web.HttpContext.Current.Request;
            // The caller address comes from the Remote_Addr server variable and is stored with the
            // log entry.
            string ip = request.ServerVariables["Remote_Addr"].ToString();
            iot_APILog logmodel = new iot_APILog()
            {
                AsmxURL = "DeviceRegister",
                IP = ip,
                UseTime = DateTime.Now,
                WebURL = "middleware.galtavex.com",
                Method = "GetDeviceInfo",
                Parameters = "serialno:" + (serialno) + ";"

            };
            bllapilog.Add(logmodel);



            // A MAC may match several module rows; each becomes one element of the returned array.
            List<Angel.IOT3.NodeModel.s30_Module> module = bllmodule.GetModelList("MacAddr='" + SqlSafe(serialno) + "'", "");
            // Stays "[]" when the query gives null or no rows.
            string retstr = "[]";
            if (module != null && module.Count > 0)
            {
                retstr = "";
                foreach (Angel.IOT3.NodeModel.s30_Module item in module)
                {
                    if (item != null)
                    {
                        var mm = new middleware.galtavex.com.apimodel.s30_Module(item);
                        // Each non-null row is wrapped in the API model and serialized, followed
                        // by a comma.
                        retstr += JsonHelper.ModelToJsonDefault(mm) + ",";
                    }
                }
                // Removes the trailing comma before bracketing: two modules give "{..},{..}," and
                // then "[{..},{..}]". If every row was null the string is empty and the result is
                // "[]".
                retstr = "[" + retstr.TrimStart(',').TrimEnd(',') + "]";
            }



            return retstr;
        }



        [WebMethod]
        public string GetAllHost(string strAccount)
        {

            HttpRequest request = System.Web.HttpContext.Current.Request;
            string ip = request.ServerVariables["Remote_Addr"].ToString();
            iot_APILog logmodel = new iot_APILog()
            {
                AsmxURL = "DeviceRegister",
                IP = ip,
                UseTime = DateTime.Now,
                WebURL = "middleware.galtavex.com",
                Method = "GetAllHost",
                Parameters = "strAccount:" + (strAccount) + ";"

            };
            bllapilog.Add(logmodel);



            // An unknown account or a user with AreaID 0 gives an empty array rather than an
            // error.
            iot_User user = blluser.GetModel("Account = '" + SqlSafe(strAccount) + "'", "");

            if (user == null || user.AreaID == 0)
            {
                return "[]";
            }
            int areaid = user.AreaID;

            // Only AreaCode is fetched; it is the prefix used to find the sub-areas.
            Area area = bllarea.GetModel("AreaID=" + areaid, "", "AreaCode");

            if (area == null)
            {
                return "[]";
            }
            // Areas form a hierarchy by code prefix: code 01 matches 01, 0102 and 010203, so the
            // user sees hosts in its own area and in every area below it.
            List<Area> areaList = bllarea.GetModelList("AreaCode like '" + area.AreaCode + "%'", "", "AreaID");

            // Joins the matching ids into a list such as 3,7,9 for the IN clause.
            string areas = "";
            foreach (Area are in areaList)
            {
                areas += are.AreaID + ",";
            }
            areas = areas.TrimEnd(',').TrimStart(',');
            List<Angel.IOT3.NodeModel.s30_Host> hostlist = bllhost.GetModelList("AreaID in (" + areas + ")", "");
            string retstr = "[]";
            if (hostlist != null && hostlist.Count > 0)
            {
                retstr = "";
                foreach (Angel.IOT3.NodeModel.s30_Host item in hostlist)
                {
                    if (item != null)
                    {
                        var mm = new middleware.galtavex.com.apimodel.s30_Host(item);
                        retstr += JsonHelper.ModelToJsonDefault(mm) + ",";
                    }
                }
                // Same serialization as GetDeviceInfo: comma-joined objects, trailing comma
                // removed, wrapped in brackets.
                retstr = "[" + retstr.TrimStart(',').TrimEnd(',') + "]";
            }

            return retstr;
        }


        /// <summary>
        /// 注册设备
        /// </summary>
        /// <returns>查询失败返回-1，模块库无此模块返回-2，模块已注册返回-3，无父节点信息返回-4，找不到父节点返回-5，其他返回节点编号</returns>
        [WebMethod]
        public int DeviceRegist(string serialno, string account, string parenthid)
        {

            HttpRequest request = System.Web.HttpContext.Current.Request;
            string ip = request.ServerVariables["Remote_Addr"].ToString();
            iot_APILog logmodel = new iot_APILog()
            {
                AsmxURL = "DeviceRegister",
                IP = ip,
                UseTime = DateTime.Now,
                WebURL = "middleware.galtavex.com",
                Method = "DeviceRegist",
                Parameters = "serialno:" + (serialno) + ";account:" + (account) + ";parenthid:" + (parenthid) + ";"

            };
            bllapilog.Add(logmodel);



            // Checks run in this order and each returns at once: -1 unknown account or no area, -2
            // MAC not in the module table, -3 module already has a node, -4 and -5 problems with
            // the parent gateway; success returns the new positive NodeNo.
            iot_User user = blluser.GetModel("Account = '" + SqlSafe(account) + "'", "");

            if (user == null || user.AreaID == 0)
            {
                return -1;
            }
            int areaid = user.AreaID;

            Angel.IOT3.NodeModel.s30_Module module = bllmodule.GetModel("MacAddr='" + SqlSafe(serialno) + "'", "");
            if (module == null)
            {
                return -2;
            }
            // The type supplies ModuleName, ProductID and ContactType for names, node data and the
            // address prefix below.
            s30_ModuleType moduletype = bllmoduletype.GetModel("ID=" + module.ModuleTypeID);
            // A module counts as registered when any node row references its ID; this blocks a
            // second registration until RemoveRegisterModule deletes that node.
            int recordcount = blls30node.GetRecordCount(" ModuleID=" + module.ID);
            if (recordcount > 0)
            {
                return -3;
            }
            int gatewayhid = 0;

            // A module with its own HID acts as a gateway, so a new host row is created for it and
            // parenthid is ignored; otherwise the caller must name an existing gateway HID.
            if (module.HID != null && module.HID > 0)
            {
                #region 处理新版设备注册，创建网关
                Angel.IOT3.NodeModel.s30_Host s30host = new Angel.IOT3.NodeModel.s30_Host();
                s30host.CreateTime = DateTime.Now;
                s30host.EditTime = DateTime.Now;
                // The gateway name is the module type name followed by the HID, e.g. type name GW
                // and HID 12 give GW12.
                s30host.Name = moduletype.ModuleName + module.HID;
                s30host.UniqueID = module.HID.Value;
                s30host.ModuleID = module.ID;
                // New gateways get ServerID 3, so the broker lookup after the channel loop reads
                // MQTT server row 3 instead of keeping the appSettings default.
                s30host.ServerID = 3;
                s30host.AreaID = areaid;

                // The value returned by Add is used as the host HID from here on: as the node
                // GatewayNo, as the HID of sensor and actuator rows, and in the HID= lookups
                // below.
                gatewayhid = bllhost.Add(s30host);
                // An empty AllAddr makes each channel address the bare type-info Addr.
                module.AllAddr = "";
                #endregion
            }
            else
            {
                #region 处理老版设备注册，手动输入父ID
                // Old-style modules attach to an existing gateway named by the caller; blank input
                // returns -4.
                if (string.IsNullOrWhiteSpace(parenthid))
                {
                    return -4;
                }
                // A non-numeric parenthid leaves gatewayhid at 0, which the next check turns into
                // -5, the same as an unknown HID.
                int.TryParse(parenthid, out gatewayhid);
                if (gatewayhid < 1 || bllhost.GetRecordCount(" HID=" + gatewayhid) < 1)
                {
                    return -5;
                }
                // Channel addresses get a prefix made of the first ContactType entry and the MAC:
                // ContactType zb,uart and MAC A1B2 give zb/A1B2, so channel Addr 3 becomes
                // zb/A1B2/3.
                module.AllAddr = moduletype.ContactType.Split(',')[0] + "/" + module.MacAddr;
                #endregion
            }

            // The node with the highest NodeNo below 10000 sets the next number; nodes numbered
            // 10000 or more are ignored here.
            Angel.IOT3.NodeModel.vw_iot_SensorNodeList checkmodel = bllsensornode.GetModel("NodeNo<10000", "NodeNo desc");

            Angel.IOT3.NodeModel.Node nodemodel = new Angel.IOT3.NodeModel.Node();
            // With no earlier node the sequence starts at NodeNo 1 and UniqueID 10000001.
            if (checkmodel == null)
            {
                int uniqueno = 1;
                string uniqueid = "10000001";
                nodemodel.NodeNo = uniqueno;
                nodemodel.UniqueID = uniqueid;
            }
            else
            {
                // The new UniqueID keeps the first 8 - n characters of the previous UniqueID and
                // appends the new n-digit number, so it stays 8 characters long: previous 10000041
                // with NodeNo 41 gives NodeNo 42, n = 2, 100000 + 42 = 10000042.
                int uniqueno = checkmodel.NodeNo + 1;
                int lens = uniqueno.ToString().Length;
                string uniqueid = checkmodel.UniqueID.Substring(0, 8 - lens) + uniqueno.ToString();
                nodemodel.NodeNo = uniqueno;
                nodemodel.UniqueID = uniqueid;
            }

            nodemodel.AreaID = areaid;
            // Location defaults to the type name followed by the NodeNo.
            nodemodel.Location = moduletype.ModuleName + nodemodel.NodeNo;
            nodemodel.GatewayNo = gatewayhid;
            nodemodel.Remark = "";
            nodemodel.ProductID = moduletype.ProductID;
            nodemodel.OnlineType = "zigbinee";
            nodemodel.ModuleID = module.ID;
            nodemodel.CreateTime = DateTime.Now;
            // RemoveRegister only accepts nodes that carry this GateWay flag.
            nodemodel.NodeHostFlag = (int)NodeHostFlag.GateWay;


            // Add returns the new NodeID, used after the loop to read the stored node back.
            int nodeid = blls30node.Add(nodemodel);

            //传感器config
            string configuration = "";
            // These strings collect comma-terminated JSON fragments, one per channel, and are
            // trimmed and wrapped into full messages after the loop; relayindex and sensorindex
            // count channels of each kind to number the %Ns placeholders.
            string sensorconfiguration = "";
            string sensorshowconfiguration = "";
            string relaconfiguration = "";
            string actconfiguration = "";
            string relaypowerconfiguration = "";
            int relayindex = 0;
            int sensorindex = 0;
            // Each type-info row describes one channel of the module type. Its SensorTypeID picks
            // the branch: -1 takes the actuator branch, any positive value the sensor branch, and
            // any other value adds neither rows nor fragments.
            List<s30_ModuleTypeInfo> typeinfolist = bllmoduletypeinfo.GetModelList(" ModuleTypeID=" + module.ModuleTypeID, "");


            foreach (s30_ModuleTypeInfo item in typeinfolist)
            {
                string addrstr = "";
                // Channel address: the bare Addr for new-style gateways, prefix/Addr for old-style
                // modules.
                if (string.IsNullOrWhiteSpace(module.AllAddr))
                {
                    addrstr = item.Addr;
                }
                else
                {
                    addrstr = module.AllAddr + "/" + item.Addr;
                }
                //继电器数据类型
                if (item.SensorTypeID == -1)
                {
                    #region 处理继电器
                    // Each actuator channel adds three fragments: a display entry, a %Ns
                    // placeholder and a power entry, the last two numbered from 1, so the second
                    // such channel adds "%2s" and index "2".
                    relaconfiguration = relaconfiguration + "{\"addr\": \"" + addrstr + "\",\"name\": \"-adc(-2)\",\"text\": \"" + item.SensorName + "\"}" + ",";
                    actconfiguration = actconfiguration + "\"%" + (relayindex + 1) + "s\"" + ",";
                    relaypowerconfiguration = relaypowerconfiguration + "{\"addr\":\"" + addrstr + "\",\"index\":\"" + (relayindex + 1) + "\",\"event\":\"1\",\"type\":\"int\"}" + ",";
                    relayindex++;

                    #region 操作HostActuator
                    // The host-level actuator row is added first because its new id becomes
                    // ActuatorObjectID of the node actuator row.
                    Angel.IOT3.NodeModel.s30_HostActuator model = new s30_HostActuator();
                    model.Address = addrstr;
                    model.DeviceNo = item.Channel;
                    model.HID = gatewayhid;
                    model.IsUsed = true;
                    model.ModuleID = module.ID;
                    model.Name = item.SensorName;
                    model.DrvInformation = item.DrvInformation;
                    model.DefaultMarket = item.DefaultMarket;
                    // Both actuator rows get DeviceType -1, the same value that selected this
                    // branch.
                    model.DeviceType = -1;
                    int gid = bllhostactuator.Add(model);
                    #endregion
                    #region 操作NodeActuator
                    Angel.IOT3.NodeModel.s30_NodeActuator nodesensor = new s30_NodeActuator();
                    nodesensor.ActuatorName = item.SensorName;
                    nodesensor.ActuatorObjectID = gid;
                    nodesensor.Address = addrstr;
                    nodesensor.DeviceNo = item.Channel;
                    nodesensor.ModuleID = module.ID;
                    nodesensor.NodeNo = nodemodel.NodeNo;
                    nodesensor.State = 0;
                    nodesensor.DeviceType = -1;

                    blls30nodeactuator.Add(nodesensor);
                    #endregion
                    #endregion
                }
                //传感器数据类型
                else if (item.SensorTypeID > 0)
                {
                    #region 处理传感器数据类型
                    // The sensor display fragment carries the address, a fixed name, the text and
                    // the unit.
                    sensorconfiguration = sensorconfiguration + "{\"addr\": \"" + addrstr + "\",\"name\": \"0\",\"text\": \"" + item.SensorName + "\",\"unit\": \"" + item.Unit + "\"}" + ",";


                    // The format key is SensorTypeID_Channel mapped to a %Ns placeholder followed
                    // by the Accuracy text, e.g. type 5 on channel 2 as the first sensor gives
                    // "5_2":"%1s" with Accuracy appended inside the quotes.
                    sensorshowconfiguration = sensorshowconfiguration + "\"" + item.SensorTypeID + "_" + item.Channel + "\"" + ":" + "\"%" + (sensorindex + 1) + "s" + item.Accuracy + "\"" + ",";
                    sensorindex++;
                    // sensorindex is incremented before this fragment, so its index equals the N
                    // of the placeholder written just above (1 for the first sensor).
                    configuration = configuration + "{\"addr\":\"" + addrstr + "\",\"index\":\"" + (sensorindex) + "\",\"save\": \"0\",\"text\": \"" + item.SensorName + "\",\"unit\": \"" + item.Unit + "\",\"type\":\"float\"}" + ",";
                    #region 操作HostSensor
                    // The host sensor row is added first so its id can become CellID of the node
                    // sensor row.
                    s30_HostSensor sensor = new s30_HostSensor();
                    sensor.HID = gatewayhid;
                    sensor.CreateTime = DateTime.Now;
                    sensor.EditTime = DateTime.Now;
                    sensor.ModuleID = module.ID;
                    sensor.SAddress = addrstr;
                    sensor.SensorNo = item.SensorTypeID;
                    sensor.DrvInformation = item.DrvInformation;
                    sensor.DefaultMarket = item.DefaultMarket;
                    sensor.IsSave = true;
                    sensor.Spc = item.Spc;
                    int ssid = bllhostsensor.Add(sensor);
                    #endregion
                    #region 操作NodeSensor
                    Angel.IOT3.NodeModel.s30_NodeSensor nodesensor = new s30_NodeSensor();
                    nodesensor.CellID = ssid;
                    nodesensor.Channel = item.Channel;
                    nodesensor.Address = addrstr;
                    nodesensor.SensorTypeID = item.SensorTypeID;
                    nodesensor.NodeNo = nodemodel.NodeNo;
                    nodesensor.SensorName = item.SensorName;
                    nodesensor.ModuleID = module.ID;
                    blls30nodesensor.Add(nodesensor);
                    #endregion
                    #endregion
                }
            }

            // Reads the saved node back so its stored UniqueID and NodeNo go into the messages.
            var node = blls30node.GetModel("NodeID=" + nodeid);
            //修改设备属性值
            string IP = ConfigurationManager.AppSettings["IP"];
            string Port = ConfigurationManager.AppSettings["Port"];
            Angel.IOT3.NodeModel.s30_Host gatewaydevice = bllhost.GetModel("HID=" + gatewayhid, "");
            // The broker defaults to the IP and Port appSettings; a gateway with ServerID above 1
            // uses its MQTT server row instead when that row exists. SendSensorConfiguration and
            // RemoveRegister make the same choice.
            if (gatewaydevice.ServerID > 1 && gatewaydevice.ServerID != null)
            {
                var mqttServerModel = bllmqttserver.GetModel("ID=" + (gatewaydevice.ServerID), "IP,Port");
                if (mqttServerModel != null)
                {
                    IP = mqttServerModel.IP.Trim();
                    Port = mqttServerModel.Port.ToString();
                }
            }

            // Only the trailing commas matter; TrimStart finds nothing to strip, because every
            // fragment starts with a brace or a quote.
            configuration = configuration.TrimEnd(',');

            sensorshowconfiguration = sensorshowconfiguration.TrimEnd(',').TrimStart(',');

            sensorconfiguration = sensorconfiguration.TrimEnd(',').TrimStart(',');


            string senderjson = "";
            string sensorshowjson = "";
            // Sensor messages are built only when at least one sensor channel exists; otherwise
            // Configuration and Sensorshowconfiguration are stored empty and
            // SendSensorConfiguration skips them.
            if (!string.IsNullOrWhiteSpace(configuration) && !string.IsNullOrWhiteSpace(sensorshowconfiguration) && !string.IsNullOrWhiteSpace(sensorconfiguration))
            {
                // Adds the e and rtc keys to the format object after the per-sensor keys.
                sensorshowconfiguration = sensorshowconfiguration + ",\"e\":\"#es\",\"rtc\":\"0\"";
                // Sender message for the gateway's sender/config: groupid is the node UniqueID,
                // index is the NodeNo, interval and beat_interval both take module.Interval, and
                // the %gid% markers in the topics are sent as literal text.
                senderjson = "{\"cmd\":\"write\",\"groupid\":\"" + node.UniqueID + "\",\"index\":\"" + node.NodeNo + "\",\"port\":\"" + Port + "\",\"interval\":\"" + module.Interval + "\",\"server\":\"" + IP + "\",\"sender_type\":\"1\",\"topic\":\"v1/n/s/%gid%\",\"topic_burst\":\"v1/n/%gid%/sensors/r\",\"topic_burst_ack\":\"v1/n/%gid%/sensors/r/ack\",\"topic_edt\":\"v1/n/%gid%/edit/ssr\",\"topic_edt_ack\":\"v1/n/%gid%/edit/ssr/ack\",\"topic_edt_ack\":\"v1/n/%gid%/edit/ssr/ack\",\"topic_beat\":\"v1/n/beat\",\"beat_format\":{\"id\":\"%gid%\"},\"beat_interval\":\"" + module.Interval + "\",\"alias\":{\"speed\":\"interval\",\"ip\":\"server\",\"port\":\"port\"},\"format\":{" + sensorshowconfiguration.TrimEnd(',').TrimStart(',') + "}, \"sensors\":[" + configuration.TrimEnd(',').TrimStart(',') + "]}";

                // Sensor display message for sensor_show/config, indexed by NodeNo.
                sensorshowjson = "{\"cmd\": \"write\",\"groupid\": \"" + node.UniqueID + "\",\"index\": \"" + node.NodeNo + "\",\"sensors\": [" + sensorconfiguration.TrimEnd(',').TrimStart(',') + "]}";

            }


            string actuatorjson = "";
            string relayshowjson = "";
            relaypowerconfiguration = relaypowerconfiguration.TrimEnd(',');
            actconfiguration = actconfiguration.TrimEnd(',').TrimStart(',');
            relaconfiguration = relaconfiguration.TrimEnd(',').TrimStart(',');
            // Actuator messages are built only when the module type has at least one -1 channel.
            if (!string.IsNullOrWhiteSpace(relaypowerconfiguration) && !string.IsNullOrWhiteSpace(actconfiguration) && !string.IsNullOrWhiteSpace(relaconfiguration))
            {
                // The actuator sender uses index 6000000 + NodeNo, e.g. NodeNo 42 gives 6000042,
                // so it stays apart from the sensor sender stored under index 42; the remove
                // commands elsewhere use the same offset.
                actuatorjson = "{\"cmd\":\"write\",\"groupid\":\"" + node.UniqueID + "\",\"index\":\"" + (6000000 + node.NodeNo) + "\",\"port\":\"" + Port + "\",\"interval\": \"-1\",\"server\":\"" + IP + "\",\"sender_type\": \"2\",\"topic\":\"v1/n/rs/%gid%\",\"topic_burst\": \"v1/n/%gid%/switches/r\",\"topic_burst_ack\":\"v1/n/%gid%/switches/r/ack\",\"topic_set\":\"v1/n/%gid%/switches/w\",\"topic_set_ack\":\"v1/n/%gid%/switches/w/ack\",\"topic_edt\":\"v1/n/%gid%/edit/rly\",\"topic_edt_ack\":\"v1/n/%gid%/edit/rly/ack\",\"alias\": {\"speed\": \"interval\",\"ip\":\"server\",\"port\": \"port\"},\"format\": {\"values\":[" + actconfiguration.TrimEnd(',').TrimStart(',') + "]},\"sensors\":[" + relaypowerconfiguration.TrimEnd(',').TrimStart(',') + "]}";

                // Relay display message for relay_show/config, indexed by NodeNo.
                relayshowjson = "{\"cmd\":\"write\",\"groupid\":\"" + node.UniqueID + "\",\"index\":\"" + node.NodeNo + "\",\"relaies\": [" + relaconfiguration.TrimEnd(',').TrimStart(',') + "]}";
            }

            // All nodes on this gateway, the new one included since it was added above, make up
            // the node list the gateway receives.
            var nodelist = blls30node.GetModelList(" GatewayNo=" + gatewayhid);

            // The result looks like { "cmd": "write", "nodes":["10000001","10000042"]}; with no
            // nodes the brackets stay empty.
            string nodestr = "{ \"cmd\": \"write\", \"nodes\":[";
            foreach (var item in nodelist)
            {
                nodestr += "\"" + item.UniqueID + "\",";
            }
            nodestr = nodestr.TrimEnd(',').TrimStart(',') + "]}";
            // The node keeps all four messages; Beatconfiguration is not written here.
            node.Configuration = senderjson;
            node.Actuatorconfiguration = actuatorjson;
            node.Relayshowconfiguration = relayshowjson;
            node.Sensorshowconfiguration = sensorshowjson;
            blls30node.Update(node);



            // The host is read again and its node list replaced; SendSensorConfiguration sends
            // this list last, to nodeid/config.
            Angel.IOT3.NodeModel.s30_Host hostmodel = bllhost.GetModel("HID=" + gatewayhid, "");
            hostmodel.Nodeconfiguration = nodestr;

            bllhost.Update(hostmodel);

            // Links the module to the gateway HID and marks it Registered; RemoveRegisterModule
            // resets both.
            module.HostID = gatewayhid;
            module.States = (int)ModuleState.Registered;
            bllmodule.Update(module);

            // The positive NodeNo is the success result and is the number SendSensorConfiguration
            // and RemoveRegister look nodes up by.
            return nodemodel.NodeNo;

        }


        /// <summary>
        /// 注册失败回溯专用
        /// </summary>
        [WebMethod(Description = "注册失败回溯专用")]
        public int RemoveRegisterModule(string macaddress)
        {

            HttpRequest request = System.Web.HttpContext.Current.Request;
            string ip = request.ServerVariables["Remote_Addr"].ToString();
            iot_APILog logmodel = new iot_APILog()
            {
                AsmxURL = "DeviceRegister",
                IP = ip,
                UseTime = DateTime.Now,
                WebURL = "middleware.galtavex.com",
                Method = "RemoveRegisterModule",
                Parameters = "macaddress:" + (macaddress) + ";"

            };
            bllapilog.Add(logmodel);


            // Returns -1 for an unknown MAC; once the module is found the method always ends with
            // 1.
            Angel.IOT3.NodeModel.s30_Module model = bllmodule.GetModel("MacAddr='" + SqlSafe(macaddress) + "'", "");
            if (model == null)
            {
                return -1;
            }

            // New-style module with its own HID: if it is linked to a host, every module linked to
            // that host is cleared with it; with HostID 0 only this module is.
            if (model.HID != null && model.HID > 0)
            {
                var modellist = model.HostID > 0 ? bllmodule.GetModelList(" HostID=" + (model.HostID), "") : new List<Angel.IOT3.NodeModel.s30_Module> { model };
                foreach (var item in modellist)
                {
                    // Rows are deleted in this order: host actuators, node actuators, host
                    // sensors, node sensors, then the node and the host rows with this ModuleID.
                    bllhostactuator.Delete(" ModuleID=" + (item.ID));
                    blls30nodeactuator.Delete(" ModuleID=" + (item.ID));
                    bllhostsensor.Delete(" ModuleID=" + (item.ID));
                    blls30nodesensor.Delete(" ModuleID=" + (item.ID));
                    blls30node.Delete(" ModuleID=" + (item.ID));
                    bllhost.Delete(" ModuleID=" + (item.ID));

                    // Back to HasAdd with no host and no address prefix, so DeviceRegist accepts
                    // the MAC again.
                    item.AllAddr = "";
                    item.HostID = 0;
                    item.States = (int)ModuleState.HasAdd;
                    bllmodule.Update(item);
                }

            }
            else
            {

                // Old-style module: the gateway it joined (HostID) is not deleted; its stored node
                // list is rewritten from the node rows that have that GatewayNo when this query
                // runs, before this module's rows are deleted below.
                var nodelist = blls30node.GetModelList(" GatewayNo=" + model.HostID);

                Angel.IOT3.NodeModel.s30_Host gatewaydevice = bllhost.GetModel("HID=" + model.HostID, "");

                string nodestr = "";
                if (gatewaydevice != null)
                {


                    if (nodelist.Count > 0)
                    {
                        nodestr = "{ \"cmd\": \"write\", \"nodes\": [";
                        foreach (var item in nodelist)
                        {
                            nodestr += "\"" + item.UniqueID + "\",";
                        }

                        nodestr = nodestr.TrimEnd(',').TrimStart(',') + "]}";

                        gatewaydevice.Nodeconfiguration = nodestr;



                        bllhost.Update(gatewaydevice);
                    }
                    else
                    {
                        // With no nodes the list is written as a single empty string, the same
                        // form RemoveRegister sends to clear a gateway.
                        string str = "{ \"cmd\": \"write\", \"nodes\": [\"\"]}";

                        gatewaydevice.Nodeconfiguration = str;

                        bllhost.Update(gatewaydevice);
                    }

                }
                // This module's own rows are then deleted by ModuleID in the same order as above,
                // and the module is reset to HasAdd.
                bllhostactuator.Delete(" ModuleID=" + (model.ID));
                blls30nodeactuator.Delete(" ModuleID=" + (model.ID));
                bllhostsensor.Delete(" ModuleID=" + (model.ID));
                blls30nodesensor.Delete(" ModuleID=" + (model.ID));
                blls30node.Delete(" ModuleID=" + (model.ID));
                bllhost.Delete(" ModuleID=" + (model.ID));

                model.AllAddr = "";
                model.HostID = 0;
                model.States = (int)ModuleState.HasAdd;
                bllmodule.Update(model);
            }

            return 1;

        }


        /// <summary>
        /// 与网关进行交互
        /// </summary>
        /// <param name="uniqueid">设备MAC地址，格式：990001010002</param>
        /// <param name="message">内容为json字符串</param>
        /// <param name="ip">mqtt服务器ip地址</param>
        /// <param name="port">mqtt服务器端口</param>
        /// <param name="topic">对应不同的设备有不同的topic</param>
        public string getData(string uniqueid, String ip, String port, String topic, String message)
        {
            // Not marked [WebMethod], so the service does not expose it; the other methods call it
            // directly. One request is tracked by a StatusModel holding the node id, the ack topic
            // (request topic plus /ack) and a fresh GUID.
            StatusModel status = new StatusModel();

            status.nodeUnique = uniqueid;
            status.subtopic = topic + "/ack";
            status.requestid = Guid.NewGuid().ToString();

            try
            {
                // Passes the broker address, ack topic, request topic and message to the MQTT
                // helper, then registers the status object with the QueueManager singleton; the
                // loop below waits for isreturn on that same object.
                helper.getData(ip, port, topic + "/ack", topic, message);
                QueueManager.getInstance().addRequest(status);
                Angel.IOT3.Common.Utility.LogTxt.Write("----------1 getData " + DateTime.Now);
                int i = 0;

                // Checks every 100 ms at most 20 times, so a missing reply returns after about 2
                // seconds with whatever status holds.
                while (status.isreturn != true && i < 20)
                {
                    i++;
                    System.Threading.Thread.Sleep(100);
                }
                Angel.IOT3.Common.Utility.LogTxt.Write("----------2 getData " + DateTime.Now);

            }
            catch (Exception ex)
            {

                Angel.IOT3.Common.Utility.LogTxt.Write("getData ERROR to: " + ex);

            }
            finally
            {
                // Runs even after an exception, so the ack topic is unsubscribed, the helper
                // disconnected and the request removed from the queue on every path.
                helper.Unsubscribe(topic + "/ack");
                helper.Disconnect();
                QueueManager.getInstance().removeRequest(status);
            }

            Angel.IOT3.Common.Utility.LogTxt.Write(" getData" + status.status + "    " + status.nodeUnique + "    " + DateTime.Now);
            // Returns the reply text stored on status; callers treat a blank value as failure and
            // otherwise parse its JSON status field.
            return status.status;
        }




        [WebMethod]
        public string SendSensorConfiguration(string nodeno)
        {

            HttpRequest request = System.Web.HttpContext.Current.Request;
            string ip = request.ServerVariables["Remote_Addr"].ToString();
            iot_APILog logmodel = new iot_APILog()
            {
                AsmxURL = "DeviceRegister",
                IP = ip,
                UseTime = DateTime.Now,
                WebURL = "middleware.galtavex.com",
                Method = "SendSensorConfiguration",
                Parameters = "nodeno:" + (nodeno) + ";"

            };
            bllapilog.Add(logmodel);

            int nodenumber;
            // A non-numeric nodeno, an unknown node or an unknown gateway all return
            // {"status":"-1"}.
            if (!int.TryParse(nodeno, out nodenumber))
            {
                return "{\"status\":\"-1\"}";
            }

            Angel.IOT3.NodeModel.Node node = blls30node.GetModel("NodeNo=" + nodenumber);

            if (node == null)
            {
                return "{\"status\":\"-1\"}";
            }
            else
            {
                // The gateway is the host whose HID equals the node's GatewayNo; its UniqueID
                // forms every topic v1/h/<UniqueID>/...
                Angel.IOT3.NodeModel.s30_Host gatewaydevice = bllhost.GetModel("HID=" + node.GatewayNo, "");

                if (gatewaydevice == null)
                {
                    return "{\"status\":\"-1\"}";
                }
                else
                {
                    //修改设备属性值
                    string IP = ConfigurationManager.AppSettings["IP"];
                    string Port = ConfigurationManager.AppSettings["Port"];
                    // Same broker choice as in DeviceRegist: a ServerID above 1 with an existing
                    // MQTT server row replaces the appSettings values.
                    if (gatewaydevice.ServerID > 1 && gatewaydevice.ServerID != null)
                    {
                        var mqttServerModel = bllmqttserver.GetModel("ID=" + (gatewaydevice.ServerID), "ID,Name,IP,Port");
                        if (mqttServerModel != null)
                        {
                            IP = mqttServerModel.IP.Trim();
                            Port = mqttServerModel.Port.ToString();
                        }
                    }



                    //创建节点
                    bool flag = false;
                    // Six messages are sent in a fixed order, each only after the previous one
                    // succeeded: Configuration to sender/config, Sensorshowconfiguration to
                    // sensor_show/config, Actuatorconfiguration to sender/config,
                    // Relayshowconfiguration to relay_show/config, Beatconfiguration to
                    // sender/config, then the gateway's Nodeconfiguration to nodeid/config. An
                    // empty message counts as success and is not sent.
                    string reqstr = "";
                    if (string.IsNullOrWhiteSpace(node.Configuration))
                    {
                        flag = true;
                    }
                    else
                    {
                        reqstr = "v1/h/" + gatewaydevice.UniqueID + "/sender/config";
                        reqstr = getData((gatewaydevice.UniqueID).ToString(), IP, Port, reqstr, node.Configuration);

                        // A blank reply, as after a timeout, fails the step; otherwise the reply's
                        // status field decides, and any negative value is a failure.
                        if (string.IsNullOrWhiteSpace(reqstr))
                        {
                            flag = false;
                        }
                        else
                        {

                            JObject returnjobj = JObject.Parse(reqstr);

                            if (int.Parse(returnjobj["status"].ToString()) < 0)
                            {
                                flag = false;
                            }
                            else
                            {
                                flag = true;
                            }
                        }
                    }


                    //创建节点显示
                    if (flag)
                    {
                        // Step 2, sensor display, with the same success rule.
                        bool flagsensor = false;
                        string reqstrsensor = "";
                        if (string.IsNullOrWhiteSpace(node.Sensorshowconfiguration))
                        {
                            flagsensor = true;
                        }
                        else
                        {
                            reqstrsensor = "v1/h/" + gatewaydevice.UniqueID + "/sensor_show/config";
                            reqstrsensor = getData((gatewaydevice.UniqueID).ToString(), IP, Port, reqstrsensor, node.Sensorshowconfiguration);

                            if (string.IsNullOrWhiteSpace(reqstrsensor))
                            {
                                flagsensor = false;
                            }
                            else
                            {

                                JObject returnjobj = JObject.Parse(reqstrsensor);

                                if (int.Parse(returnjobj["status"].ToString()) < 0)
                                {
                                    flagsensor = false;
                                }
                                else
                                {
                                    flagsensor = true;
                                }
                            }
                        }
                        if (flagsensor)
                        {
                            //创建节点执行
                            bool flagsensoroper = false;
                            // Step 3, actuator sender config.
                            string reqstrsensoroper = "";
                            if (string.IsNullOrWhiteSpace(node.Actuatorconfiguration))
                            {
                                flagsensoroper = true;
                            }
                            else
                            {
                                reqstrsensoroper = "v1/h/" + gatewaydevice.UniqueID + "/sender/config";
                                reqstrsensoroper = getData((gatewaydevice.UniqueID).ToString(), IP, Port, reqstrsensoroper, node.Actuatorconfiguration);

                                if (string.IsNullOrWhiteSpace(reqstrsensoroper))
                                {
                                    flagsensoroper = false;
                                }
                                else
                                {

                                    JObject returnjobj = JObject.Parse(reqstrsensoroper);

                                    if (int.Parse(returnjobj["status"].ToString()) < 0)
                                    {
                                        flagsensoroper = false;
                                    }
                                    else
                                    {
                                        flagsensoroper = true;
                                    }
                                }
                            }
                            if (flagsensoroper)
                            {
                                bool flagsensoroper2 = false;
                                // Step 4, relay display.
                                string reqstrsensoroper2 = "";
                                if (string.IsNullOrWhiteSpace(node.Relayshowconfiguration))
                                {
                                    flagsensoroper2 = true;
                                }
                                else
                                {
                                    reqstrsensoroper2 = "v1/h/" + gatewaydevice.UniqueID + "/relay_show/config";
                                    reqstrsensoroper2 = getData((gatewaydevice.UniqueID).ToString(), IP, Port, reqstrsensoroper2, node.Relayshowconfiguration);

                                    if (string.IsNullOrWhiteSpace(reqstrsensoroper2))
                                    {
                                        flagsensoroper2 = false;
                                    }
                                    else
                                    {

                                        JObject returnjobj = JObject.Parse(reqstrsensoroper2);

                                        if (int.Parse(returnjobj["status"].ToString()) < 0)
                                        {
                                            flagsensoroper2 = false;
                                        }
                                        else
                                        {
                                            flagsensoroper2 = true;
                                        }
                                    }
                                }
                                if (flagsensoroper2)
                                {

                                    #region 报警
                                    // Step 5, beat sender config from Beatconfiguration, which
                                    // DeviceRegist does not fill.
                                    bool flagsensoroper1 = false;
                                    string reqstrsensoroper1 = "";
                                    if (string.IsNullOrWhiteSpace(node.Beatconfiguration))
                                    {
                                        flagsensoroper1 = true;
                                    }
                                    else
                                    {
                                        reqstrsensoroper1 = "v1/h/" + gatewaydevice.UniqueID + "/sender/config";
                                        reqstrsensoroper1 = getData((gatewaydevice.UniqueID).ToString(), IP, Port, reqstrsensoroper1, node.Beatconfiguration);

                                        if (string.IsNullOrWhiteSpace(reqstrsensoroper1))
                                        {
                                            flagsensoroper1 = false;
                                        }
                                        else
                                        {

                                            JObject returnjobj = JObject.Parse(reqstrsensoroper1);

                                            if (int.Parse(returnjobj["status"].ToString()) < 0)
                                            {
                                                flagsensoroper1 = false;
                                            }
                                            else
                                            {
                                                flagsensoroper1 = true;
                                            }
                                        }
                                    }
                                    if (flagsensoroper1)
                                    {


                                        // Step 6, the gateway's node list.
                                        bool flagsensoroper3 = false;
                                        string reqstrsensoroper3 = "";
                                        if (string.IsNullOrWhiteSpace(gatewaydevice.Nodeconfiguration))
                                        {
                                            flagsensoroper3 = true;
                                        }
                                        else
                                        {
                                            reqstrsensoroper3 = "v1/h/" + gatewaydevice.UniqueID + "/nodeid/config";
                                            reqstrsensoroper3 = getData((gatewaydevice.UniqueID).ToString(), IP, Port, reqstrsensoroper3, gatewaydevice.Nodeconfiguration);

                                            if (string.IsNullOrWhiteSpace(reqstrsensoroper3))
                                            {
                                                flagsensoroper3 = false;
                                            }
                                            else
                                            {

                                                JObject returnjobj = JObject.Parse(reqstrsensoroper3);

                                                if (int.Parse(returnjobj["status"].ToString()) < 0)
                                                {
                                                    flagsensoroper3 = false;
                                                }
                                                else
                                                {
                                                    flagsensoroper3 = true;
                                                }
                                            }
                                        }

                                        if (flagsensoroper3)
                                        {

                                            // Every step either succeeded or had nothing to send.
                                            return "{\"status\":\"0\"}";
                                        }
                                        else
                                        {
                                            // The node list failed, so everything is undone,
                                            // newest first. The gateway's list is cleared entirely
                                            // when the node belongs to the gateway's own module;
                                            // otherwise only this node's UniqueID is cut out.
                                            if (node.ModuleID == gatewaydevice.ModuleID)
                                            {
                                                getData(gatewaydevice.UniqueID.ToString(), IP, Port, "v1/h/" + gatewaydevice.UniqueID + "/nodeid/config", "{\"cmd\":\"write\",\"nodes\": [\"\"]}");
                                            }
                                            else
                                            {
                                                // Cuts the quoted UniqueID out and repairs the
                                                // commas: ["A","B","C"] without B becomes ["A",,"C"]
                                                // and then ["A","C"]; a removed first entry leaves
                                                // [, which becomes [; a removed sole entry leaves
                                                // [].
                                                string NewNodeConfiguration = gatewaydevice.Nodeconfiguration.Replace("\"" + node.UniqueID + "\"", "").Replace(",,", ",").Replace("[,", "[").Replace(",]", "]");
                                                getData(gatewaydevice.UniqueID.ToString(), IP, Port, "v1/h/" + gatewaydevice.UniqueID + "/nodeid/config", NewNodeConfiguration);
                                            }
                                            if (!string.IsNullOrWhiteSpace(node.Beatconfiguration))
                                            {
                                                // Remove commands use the same indexes as the
                                                // writes: 1000000 + NodeNo for the beat sender,
                                                // 6000000 + NodeNo for the actuator sender, and
                                                // NodeNo for the sensor sender and both display
                                                // configs.
                                                getData(gatewaydevice.UniqueID.ToString(), IP, Port, "v1/h/" + gatewaydevice.UniqueID + "/sender/config", "{\"cmd\":\"remove\",\"index\":\"" + (1000000 + node.NodeNo) + "\"}");
                                            }
                                            if (!string.IsNullOrWhiteSpace(node.Relayshowconfiguration))
                                            {
                                                getData(gatewaydevice.UniqueID.ToString(), IP, Port, "v1/h/" + gatewaydevice.UniqueID + "/relay_show/config", "{\"cmd\":\"remove\",\"index\":\"" + (node.NodeNo) + "\"}");
                                            }
                                            if (!string.IsNullOrWhiteSpace(node.Actuatorconfiguration))
                                            {
                                                getData(gatewaydevice.UniqueID.ToString(), IP, Port, "v1/h/" + gatewaydevice.UniqueID + "/sender/config", "{\"cmd\":\"remove\",\"index\":\"" + (6000000 + node.NodeNo) + "\"}");
                                            }
                                            if (!string.IsNullOrWhiteSpace(node.Sensorshowconfiguration))
                                            {
                                                getData(gatewaydevice.UniqueID.ToString(), IP, Port, "v1/h/" + gatewaydevice.UniqueID + "/sensor_show/config", "{\"cmd\":\"remove\",\"index\":\"" + (node.NodeNo) + "\"}");
                                            }
                                            if (!string.IsNullOrWhiteSpace(node.Configuration))
                                            {
                                                getData(gatewaydevice.UniqueID.ToString(), IP, Port, "v1/h/" + gatewaydevice.UniqueID + "/sender/config", "{\"cmd\":\"remove\",\"index\":\"" + (node.NodeNo) + "\"}");
                                            }
                                            // Returns the failing step's reply, here the node-list
                                            // reply.
                                            return reqstrsensoroper3;
                                        }


                                    }
                                    else
                                    {
                                        // Beat step failed: the beat entry itself and the relay
                                        // display, actuator, sensor display and sensor sender
                                        // entries are removed, then the beat reply is returned.
                                        if (!string.IsNullOrWhiteSpace(node.Beatconfiguration))
                                        {
                                            getData(gatewaydevice.UniqueID.ToString(), IP, Port, "v1/h/" + gatewaydevice.UniqueID + "/sender/config", "{\"cmd\":\"remove\",\"index\":\"" + (1000000 + node.NodeNo) + "\"}");
                                        }
                                        if (!string.IsNullOrWhiteSpace(node.Relayshowconfiguration))
                                        {
                                            getData(gatewaydevice.UniqueID.ToString(), IP, Port, "v1/h/" + gatewaydevice.UniqueID + "/relay_show/config", "{\"cmd\":\"remove\",\"index\":\"" + (node.NodeNo) + "\"}");
                                        }
                                        if (!string.IsNullOrWhiteSpace(node.Actuatorconfiguration))
                                        {
                                            getData(gatewaydevice.UniqueID.ToString(), IP, Port, "v1/h/" + gatewaydevice.UniqueID + "/sender/config", "{\"cmd\":\"remove\",\"index\":\"" + (6000000 + node.NodeNo) + "\"}");
                                        }
                                        if (!string.IsNullOrWhiteSpace(node.Sensorshowconfiguration))
                                        {
                                            getData(gatewaydevice.UniqueID.ToString(), IP, Port, "v1/h/" + gatewaydevice.UniqueID + "/sensor_show/config", "{\"cmd\":\"remove\",\"index\":\"" + (node.NodeNo) + "\"}");
                                        }
                                        if (!string.IsNullOrWhiteSpace(node.Configuration))
                                        {
                                            getData(gatewaydevice.UniqueID.ToString(), IP, Port, "v1/h/" + gatewaydevice.UniqueID + "/sender/config", "{\"cmd\":\"remove\",\"index\":\"" + (node.NodeNo) + "\"}");
                                        }
                                        return reqstrsensoroper1;
                                    }
                                }
                                else
                                {
                                    // Relay display failed: it and the earlier entries are removed
                                    // in reverse order of sending.
                                    if (!string.IsNullOrWhiteSpace(node.Relayshowconfiguration))
                                    {
                                        getData(gatewaydevice.UniqueID.ToString(), IP, Port, "v1/h/" + gatewaydevice.UniqueID + "/relay_show/config", "{\"cmd\":\"remove\",\"index\":\"" + (node.NodeNo) + "\"}");
                                    }
                                    if (!string.IsNullOrWhiteSpace(node.Actuatorconfiguration))
                                    {
                                        getData(gatewaydevice.UniqueID.ToString(), IP, Port, "v1/h/" + gatewaydevice.UniqueID + "/sender/config", "{\"cmd\":\"remove\",\"index\":\"" + (6000000 + node.NodeNo) + "\"}");
                                    }
                                    if (!string.IsNullOrWhiteSpace(node.Sensorshowconfiguration))
                                    {
                                        getData(gatewaydevice.UniqueID.ToString(), IP, Port, "v1/h/" + gatewaydevice.UniqueID + "/sensor_show/config", "{\"cmd\":\"remove\",\"index\":\"" + (node.NodeNo) + "\"}");
                                    }
                                    if (!string.IsNullOrWhiteSpace(node.Configuration))
                                    {
                                        getData(gatewaydevice.UniqueID.ToString(), IP, Port, "v1/h/" + gatewaydevice.UniqueID + "/sender/config", "{\"cmd\":\"remove\",\"index\":\"" + (node.NodeNo) + "\"}");
                                    }
                                }
                                    #endregion
                                    // Reached only when step 4 failed, since the branches of steps
                                    // 5 and 6 always return; returns the relay display reply.
                                    return reqstrsensoroper2;
                            }
                            else
                            {
                                // Actuator step failed: the actuator, sensor display and sensor
                                // sender entries are removed.
                                if (!string.IsNullOrWhiteSpace(node.Actuatorconfiguration))
                                {
                                    getData(gatewaydevice.UniqueID.ToString(), IP, Port, "v1/h/" + gatewaydevice.UniqueID + "/sender/config", "{\"cmd\":\"remove\",\"index\":\"" + (6000000 + node.NodeNo) + "\"}");
                                }
                                if (!string.IsNullOrWhiteSpace(node.Sensorshowconfiguration))
                                {
                                    getData(gatewaydevice.UniqueID.ToString(), IP, Port, "v1/h/" + gatewaydevice.UniqueID + "/sensor_show/config", "{\"cmd\":\"remove\",\"index\":\"" + (node.NodeNo) + "\"}");
                                }
                                if (!string.IsNullOrWhiteSpace(node.Configuration))
                                {
                                    getData(gatewaydevice.UniqueID.ToString(), IP, Port, "v1/h/" + gatewaydevice.UniqueID + "/sender/config", "{\"cmd\":\"remove\",\"index\":\"" + (node.NodeNo) + "\"}");
                                }
                            }
                            // Reached only when the actuator step failed; returns that reply.
                            return reqstrsensoroper;
                        }
                        else
                        {
                            // Sensor display failed: it and the sensor sender entry are removed.
                            if (!string.IsNullOrWhiteSpace(node.Sensorshowconfiguration))
                            {
                                getData(gatewaydevice.UniqueID.ToString(), IP, Port, "v1/h/" + gatewaydevice.UniqueID + "/sensor_show/config", "{\"cmd\":\"remove\",\"index\":\"" + (node.NodeNo) + "\"}");
                            }
                            if (!string.IsNullOrWhiteSpace(node.Configuration))
                            {
                                getData(gatewaydevice.UniqueID.ToString(), IP, Port, "v1/h/" + gatewaydevice.UniqueID + "/sender/config", "{\"cmd\":\"remove\",\"index\":\"" + (node.NodeNo) + "\"}");
                            }
                        }

                        // Reached only when the sensor display step failed; returns that reply.
                        return reqstrsensor;
                    }
                    else
                    {
                        // The first step failed, so only the sensor sender entry is removed.
                        if (!string.IsNullOrWhiteSpace(node.Configuration))
                        {
                            getData(gatewaydevice.UniqueID.ToString(), IP, Port, "v1/h/" + gatewaydevice.UniqueID + "/sender/config", "{\"cmd\":\"remove\",\"index\":\"" + (node.NodeNo) + "\"}");
                        }
                    }
                    // Returns the first step's reply, which is blank after a timeout.
                    return reqstr;
                }
            }
        }


        [WebMethod]
        public string RemoveRegister(string nodeno)
        {
            HttpRequest request = System.Web.HttpContext.Current.Request;
            string ip = request.ServerVariables["Remote_Addr"].ToString();
            iot_APILog logmodel = new iot_APILog()
            {
                AsmxURL = "DeviceRegister",
                IP = ip,
                UseTime = DateTime.Now,
                WebURL = "middleware.galtavex.com",
                Method = "RemoveRegister",
                Parameters = "nodeno:" + (nodeno) + ";"

            };
            bllapilog.Add(logmodel);

            int nodenumber;
            if (!int.TryParse(nodeno, out nodenumber))
            {
                return "{\"status\":\"-1\"}";
            }

            Angel.IOT3.NodeModel.Node node = blls30node.GetModel("NodeNo=" + nodenumber);

            // Only nodes flagged GateWay are handled; any other node gets {"status":"-1"}, the
            // same as an unknown node.
            if (node == null || node.NodeHostFlag!=(int)NodeHostFlag.GateWay)
            {
                return "{\"status\":\"-1\"}";
            }
            else
            {
                Angel.IOT3.NodeModel.s30_Host gatewaydevice = bllhost.GetModel("HID=" + node.GatewayNo, "");

                if (gatewaydevice == null)
                {
                    return "{\"status\":\"-1\"}";
                }
                else
                {
                    //修改设备属性值
                    string IP = ConfigurationManager.AppSettings["IP"];
                    string Port = ConfigurationManager.AppSettings["Port"];

                    if (gatewaydevice.ServerID > 1 && gatewaydevice.ServerID != null)
                    {
                        var mqttServerModel = bllmqttserver.GetModel("ID=" + (gatewaydevice.ServerID), "ID,Name,IP,Port");
                        if (mqttServerModel != null)
                        {
                            IP = mqttServerModel.IP.Trim();
                            Port = mqttServerModel.Port.ToString();
                        }
                    }


                    //如果是网关上的节点直接从deviceinfo里面移除
                    if (node.ModuleID == gatewaydevice.ModuleID)
                    {
                        getData(gatewaydevice.UniqueID.ToString(), IP, Port, "v1/h/" + gatewaydevice.UniqueID + "/nodeid/config", "{\"cmd\":\"write\",\"nodes\": [\"\"]}");
                    }
                    else
                    {//如果是非网关节点先真正移除再更新固件信息
                        // Same UniqueID cut-out and comma repair as in SendSensorConfiguration,
                        // e.g. ["A","B"] without B becomes ["A"].
                        string NewNodeConfiguration = gatewaydevice.Nodeconfiguration.Replace("\"" + node.UniqueID + "\"", "").Replace(",,", ",").Replace("[,", "[").Replace(",]", "]");

                        getData((gatewaydevice.UniqueID).ToString(), IP, Port, "v1/h/" + (gatewaydevice.UniqueID) + "/nodeid/config", NewNodeConfiguration);
                    }



                    // Each stored message is then removed from the gateway in the order beat,
                    // relay display, actuator, sensor display, sensor sender, skipping empty ones;
                    // replies are not checked and no database row is changed here.
                    if (!string.IsNullOrWhiteSpace(node.Beatconfiguration))
                    {
                        getData(gatewaydevice.UniqueID.ToString(), IP, Port, "v1/h/" + gatewaydevice.UniqueID + "/sender/config", "{\"cmd\":\"remove\",\"index\":\"" + (1000000 + node.NodeNo) + "\"}");
                    }
                    if (!string.IsNullOrWhiteSpace(node.Relayshowconfiguration))
                    {
                        getData(gatewaydevice.UniqueID.ToString(), IP, Port, "v1/h/" + gatewaydevice.UniqueID + "/relay_show/config", "{\"cmd\":\"remove\",\"index\":\"" + (node.NodeNo) + "\"}");
                    }
                    if (!string.IsNullOrWhiteSpace(node.Actuatorconfiguration))
                    {
                        getData(gatewaydevice.UniqueID.ToString(), IP, Port, "v1/h/" + gatewaydevice.UniqueID + "/sender/config", "{\"cmd\":\"remove\",\"index\":\"" + (6000000 + node.NodeNo) + "\"}");
                    }
                    if (!string.IsNullOrWhiteSpace(node.Sensorshowconfiguration))
                    {
                        getData(gatewaydevice.UniqueID.ToString(), IP, Port, "v1/h/" + gatewaydevice.UniqueID + "/sensor_show/config", "{\"cmd\":\"remove\",\"index\":\"" + (node.NodeNo) + "\"}");
                    }
                    if (!string.IsNullOrWhiteSpace(node.Configuration))
                    {
                        getData(gatewaydevice.UniqueID.ToString(), IP, Port, "v1/h/" + gatewaydevice.UniqueID + "/sender/config", "{\"cmd\":\"remove\",\"index\":\"" + (node.NodeNo) + "\"}");
                    }



                }

                // Returns {"status":"1"} once the gateway was found, whatever the gateway replied;
                // clearing the database rows is left to RemoveRegisterModule.
                return "{\"status\":\"1\"}";
            }


        }


    }
}
