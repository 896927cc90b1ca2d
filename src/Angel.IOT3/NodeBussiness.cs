/*
 * Binds each NodeModel class to its table or view and its key column by deriving from BllBase, so
 * every read and write on these classes uses BllBase's SQL with that table name.
 * vw_iot_SensorNodeList adds a single-row lookup with an order by. Sensor and s30_NodeAStatus take
 * a connection string but keep it nowhere and offer no operations.
 */
using System.Linq;
using Angel.IOT3.Common;

namespace Angel.IOT3.NodeBussiness
{
    public class Node : BllBase<NodeModel.Node>
    {
        /// <summary>
        /// NodeID is the key, so Add leaves it out and returns the value the database assigns, and
        /// Update(T) matches rows on it.
        /// </summary>
        public Node(string connectionString) : base(connectionString, "Node", "NodeID") { }
    }

    public class s30_Host : BllBase<NodeModel.s30_Host>
    {
        public s30_Host(string connectionString) : base(connectionString, "s30_Host", "HID") { }
    }

    public class s30_MqttServer : BllBase<NodeModel.s30_MqttServer>
    {
        public s30_MqttServer(string connectionString) : base(connectionString, "s30_MqttServer", "ID") { }
    }

    public class s30_Module : BllBase<NodeModel.s30_Module>
    {
        public s30_Module(string connectionString) : base(connectionString, "s30_Module", "ID") { }
    }

    public class s30_ModuleType : BllBase<NodeModel.s30_ModuleType>
    {
        public s30_ModuleType(string connectionString) : base(connectionString, "s30_ModuleType", "ID") { }
    }

    public class s30_ModuleTypeInfo : BllBase<NodeModel.s30_ModuleTypeInfo>
    {
        public s30_ModuleTypeInfo(string connectionString) : base(connectionString, "s30_ModuleTypeInfo", "ID") { }
    }

    public class s30_HostSensor : BllBase<NodeModel.s30_HostSensor>
    {
        public s30_HostSensor(string connectionString) : base(connectionString, "s30_HostSensor", "HSID") { }
    }

    public class s30_HostActuator : BllBase<NodeModel.s30_HostActuator>
    {
        public s30_HostActuator(string connectionString) : base(connectionString, "s30_HostActuator", "HAID") { }
    }

    public class s30_NodeSensor : BllBase<NodeModel.s30_NodeSensor>
    {
        public s30_NodeSensor(string connectionString) : base(connectionString, "s30_NodeSensor", "ID") { }
    }

    public class s30_NodeActuator : BllBase<NodeModel.s30_NodeActuator>
    {
        public s30_NodeActuator(string connectionString) : base(connectionString, "s30_NodeActuator", "ID") { }
    }

    public class s30_UserNodeCalibration : BllBase<NodeModel.s30_UserNodeCalibration>
    {
        public s30_UserNodeCalibration(string connectionString) : base(connectionString, "s30_UserNodeCalibration", "ID") { }
    }

    public class s30_ControlAction : BllBase<NodeModel.s30_ControlAction>
    {
        public s30_ControlAction(string connectionString) : base(connectionString, "s30_ControlAction", "ID") { }
    }

    public class s30_ControlRuleTemplate : BllBase<NodeModel.s30_ControlRuleTemplate>
    {
        public s30_ControlRuleTemplate(string connectionString) : base(connectionString, "s30_ControlRuleTemplate", "ID") { }
    }

    public class ControlLog : BllBase<NodeModel.ControlLog>
    {
        public ControlLog(string connectionString) : base(connectionString, "ControlLog", "ID") { }
    }

    public class vw_iot_SensorNodeList : BllBase<NodeModel.vw_iot_SensorNodeList>
    {
        /// <summary>
        /// A view has no key of its own. NodeNo is used only by Add and Update(T), which leave it
        /// out of the written columns or match rows on it.
        /// </summary>
        public vw_iot_SensorNodeList(string connectionString) : base(connectionString, "vw_iot_SensorNodeList", "NodeNo") { }

        /// <summary>
        /// Hides the base GetModel(strWhere, fields), because here the second string is an order
        /// by. GetModel(w, "NodeNo desc") runs select * with that where, order by NodeNo desc and
        /// limit 1. Called through a BllBase&lt;vw_iot_SensorNodeList&gt; reference, the base
        /// version runs instead and treats the second string as a field list.
        /// </summary>
        public new NodeModel.vw_iot_SensorNodeList GetModel(string strWhere, string orderby)
        {
            return query(strWhere, orderby, "", 1).FirstOrDefault();
        }
    }

    public class Sensor
    {
        public Sensor(string connectionString) { }
    }

    public class s30_NodeAStatus
    {
        public s30_NodeAStatus(string connectionString) { }
    }
}
