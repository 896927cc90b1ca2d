/*
 * Declares the row classes that BllBase maps to and from PostgreSQL. On reads, each column fills
 * the public property whose name matches it, ignoring case, and on writes each property whose name
 * matches a table column becomes a parameter. Nullable properties read NULL as null, strings read
 * it as an empty string, and a plain int, bool or DateTime keeps its default. Each class's key,
 * given in NodeBussiness, is never inserted.
 */
using System;

namespace Angel.IOT3.NodeModel
{
    public class Node
    {
        public int NodeID { get; set; }
        public int NodeNo { get; set; }
        public string UniqueID { get; set; }
        /// <summary>
        /// Nullable, so a NULL column stays null on read and is written back as NULL. The
        /// NodeHostFlag enum in Common names the value 3 GateWay.
        /// </summary>
        public int? NodeHostFlag { get; set; }
        public int GatewayNo { get; set; }
        public int? ModuleID { get; set; }
        public int AreaID { get; set; }
        public string Location { get; set; }
        public string Remark { get; set; }
        public int ProductID { get; set; }
        public string OnlineType { get; set; }
        /// <summary>
        /// A NULL column leaves DateTime.MinValue here, and a later Add or Update(T) sends that
        /// value rather than NULL.
        /// </summary>
        public DateTime CreateTime { get; set; }
        public string Configuration { get; set; }
        public string Actuatorconfiguration { get; set; }
        public string Relayshowconfiguration { get; set; }
        public string Sensorshowconfiguration { get; set; }
        public string Beatconfiguration { get; set; }
        public string Ruletemplates { get; set; }
    }

    public class vw_iot_SensorNodeList
    {
        /// <summary>
        /// Only NodeNo and UniqueID are mapped, so any other column of the view is skipped on read.
        /// </summary>
        public int NodeNo { get; set; }
        public string UniqueID { get; set; }
    }

    public class s30_Host
    {
        public int HID { get; set; }
        /// <summary>
        /// An int here, unlike the string Node.UniqueID, so a stored value that Convert.ChangeType
        /// cannot turn into an int throws while rows are read.
        /// </summary>
        public int UniqueID { get; set; }
        public string Name { get; set; }
        public DateTime CreateTime { get; set; }
        public DateTime EditTime { get; set; }
        public int? ModuleID { get; set; }
        public string Nodeconfiguration { get; set; }
        public int? AreaID { get; set; }
        public int? ServerID { get; set; }
    }

    public class s30_MqttServer
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public string IP { get; set; }
        /// <summary>
        /// A plain int, so a NULL port reads as 0.
        /// </summary>
        public int Port { get; set; }
    }

    public class s30_Module
    {
        public int ID { get; set; }
        public int ModuleTypeID { get; set; }
        public string MacAddr { get; set; }
        public int? HID { get; set; }
        public int States { get; set; }
        public string AllAddr { get; set; }
        public int? HostID { get; set; }
        public string QrImage { get; set; }
        /// <summary>
        /// Nullable, so a missing interval stays null instead of reading as 0.
        /// </summary>
        public int? Interval { get; set; }
        public string ChipSerialNumber { get; set; }
        public string ModuleTypeName { get; set; }
        public string ContactType { get; set; }
        /// <summary>
        /// A NULL here reads as false, and Update(T) then sends false back, since only nullable
        /// properties can carry NULL.
        /// </summary>
        public bool IsCustomize { get; set; }
        public bool IsMain { get; set; }
        public int ProductID { get; set; }
    }

    public class s30_ModuleType
    {
        public int ID { get; set; }
        public string ModuleName { get; set; }
        public string ContactType { get; set; }
        public int ProductID { get; set; }
    }

    public class s30_ModuleTypeInfo
    {
        public int ID { get; set; }
        public int ModuleTypeID { get; set; }
        public string Addr { get; set; }
        public int SensorTypeID { get; set; }
        public int Channel { get; set; }
        public string SensorName { get; set; }
        public string Unit { get; set; }
        public string Accuracy { get; set; }
        public string DrvInformation { get; set; }
        public string DefaultMarket { get; set; }
        public string Spc { get; set; }
    }

    public class s30_HostSensor
    {
        /// <summary>
        /// HSID is the key given to BllBase, so HID is written like any other column.
        /// </summary>
        public int HSID { get; set; }
        public int HID { get; set; }
        public int? ModuleID { get; set; }
        public string SAddress { get; set; }
        public int SensorNo { get; set; }
        public string ShortName { get; set; }
        public string DrvInformation { get; set; }
        public string DefaultMarket { get; set; }
        public string Spc { get; set; }
        public bool IsSave { get; set; }
        public DateTime CreateTime { get; set; }
        public DateTime EditTime { get; set; }
    }

    public class s30_HostActuator
    {
        public int HAID { get; set; }
        public int HID { get; set; }
        public int? ModuleID { get; set; }
        public string Address { get; set; }
        public int DeviceNo { get; set; }
        public int DeviceType { get; set; }
        public string Name { get; set; }
        public string DrvInformation { get; set; }
        public string DefaultMarket { get; set; }
        public bool IsUsed { get; set; }
    }

    public class s30_NodeSensor
    {
        public int ID { get; set; }
        public int NodeNo { get; set; }
        public int CellID { get; set; }
        public int? ModuleID { get; set; }
        public int SensorTypeID { get; set; }
        public int Channel { get; set; }
        public string SensorName { get; set; }
        public string Unit { get; set; }
        public string Address { get; set; }
    }

    public class s30_NodeActuator
    {
        public int ID { get; set; }
        public int NodeNo { get; set; }
        public int ActuatorObjectID { get; set; }
        public int? ModuleID { get; set; }
        public int DeviceNo { get; set; }
        public int DeviceType { get; set; }
        public string ActuatorName { get; set; }
        public string Address { get; set; }
        public string Addr2 { get; set; }
        public int State { get; set; }
    }

    public class s30_UserNodeCalibration
    {
        public int ID { get; set; }
        public int NodeNo { get; set; }
        public int SensorID { get; set; }
        public int Channel { get; set; }
        public string Address { get; set; }
        public string CalibrationText { get; set; }
        public DateTime CreateTime { get; set; }
    }

    public class s30_ControlAction
    {
        public int ID { get; set; }
        public string NodeUnique { get; set; }
        public string DeviceNos { get; set; }
        public int Mtype { get; set; }
        public int Tmplid { get; set; }
        public string Icmd { get; set; }
        public string Ispn { get; set; }
        public string Idays { get; set; }
        public string Itime { get; set; }
        public string Configuration { get; set; }
        public string Fssr { get; set; }
        public string NodeSensors { get; set; }
        public string Icmp { get; set; }
        public string Fvl { get; set; }
        public string Ilgc { get; set; }
        public string DeviceNosU { get; set; }
        public string IcmdU { get; set; }
        public string IspnU { get; set; }
        public int StartFlag { get; set; }
        public string DeviceNames { get; set; }
    }

    public class s30_ControlRuleTemplate
    {
        public int ID { get; set; }
        public string TemplateID { get; set; }
        public string ContentText { get; set; }
    }

    public class ControlLog
    {
        public int ID { get; set; }
        public int ILogType { get; set; }
        /// <summary>
        /// An alias of ILogType with no storage of its own. A column named logtype or ilogtype
        /// fills the same value on read, and on write each such column in the table gets ILogType's
        /// value.
        /// </summary>
        public int LogType { get { return ILogType; } set { ILogType = value; } }
        public string UniqueID { get; set; }
        public int DeviceNo { get; set; }
        public int StartType { get; set; }
        public int StartValue { get; set; }
        public int RunTime { get; set; }
        public int EndType { get; set; }
        public int EndValue { get; set; }
        public int SendState { get; set; }
        public DateTime CreateTime { get; set; }
        /// <summary>
        /// Unlike CreateTime, this is nullable, so a NULL reads as null and a null is written as
        /// NULL.
        /// </summary>
        public DateTime? EditTime { get; set; }
        public int TimeSpan { get; set; }
    }
}
