 /*
  * Flat data models built from the Angel.IOT3.NodeModel host, node, sensor and actuator types.
  * Each copying constructor takes the fields it needs and escapes text fields with the same two
  * Replace calls, so those strings can sit between quotes in JSON assembled by hand; time stamps
  * become the long values of TimeSpanHelper.ConvertDataTimeLong.
  */
 using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace middleware.galtavex.com.apimodel
{
    [Serializable]
    public class s30_Host
    {
        public s30_Host() { }
        public s30_Host(Angel.IOT3.NodeModel.s30_Host tmp)
        {
            this.HID = tmp.HID;
            this.UniqueID = tmp.UniqueID;
            // Backslashes are doubled before quotes are escaped; in the other order the backslash
            // put in front of each quote would be doubled again. Example: a"b\c becomes a\"b\\c.
            // Name and Nodeconfiguration must be non-null in the source, as Replace is called on
            // them.
            this.Name = tmp.Name.Replace("\\", "\\\\").Replace("\"", "\\\"");
            this.CreateTime = Angel.IOT3.Common.Utility.TimeSpanHelper.ConvertDataTimeLong(tmp.CreateTime);
            this.EditTime = Angel.IOT3.Common.Utility.TimeSpanHelper.ConvertDataTimeLong(tmp.EditTime);
            this.ModuleID = tmp.ModuleID;
            this.Nodeconfiguration = tmp.Nodeconfiguration.Replace("\\", "\\\\").Replace("\"", "\\\"");
            this.AreaID = tmp.AreaID;
            this.ServerID = tmp.ServerID;
        }
        public int HID
        {
            get;
            set;
        }

        public int UniqueID
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }

        public long CreateTime
        {
            get;
            set;
        }

        public long EditTime
        {
            get;
            set;
        }

        public int? ModuleID
        {
            get;
            set;
        }

        public string Nodeconfiguration
        {
            get;
            set;
        }

        public int? AreaID
        {
            get; set;
        }

        public int? ServerID
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Devices is not filled by the Node constructor and stays null until set.
    /// </summary>
    public class HostNode
    {
        public int NodeNo;
        public string UniqueID;
        public List<HostNodeSensor> Devices;
        public HostNode() { }
        public HostNode(Angel.IOT3.NodeModel.Node tmp)
        {
            this.NodeNo = tmp.NodeNo;
            this.UniqueID =tmp.UniqueID;
        }
    }
    public class HostNodeSensor
    {
        public int DeviceTypeNo;
        /// <summary>
        /// 传感器数据通道
        /// </summary>
        public int Channel;
        public string SensorName;
        public string Unit;
        public string Address;
        public HostNodeSensor() { }
        /// <summary>
        /// The source SensorTypeID is stored as DeviceTypeNo; SensorName and Unit are escaped and
        /// must be non-null, while Address is copied unescaped.
        /// </summary>
        public HostNodeSensor(Angel.IOT3.NodeModel.s30_NodeSensor tmp)
        {
            this.DeviceTypeNo = tmp.SensorTypeID;
            this.Channel = tmp.Channel;
            this.SensorName = tmp.SensorName.Replace("\\", "\\\\").Replace("\"", "\\\"");
            this.Unit = tmp.Unit.Replace("\\", "\\\\").Replace("\"", "\\\"");
            this.Address = tmp.Address;
        }
    }

    public class HostResource
    {
        public int ID;
        public int SensorTypeID;
        public string Addr;
        public string DrvInformation;
        public string DefaultMarket;
        public string SensorName;
        public HostResource() { }
        /// <summary>
        /// Built from a host sensor: HSID becomes ID, SensorNo becomes SensorTypeID and ShortName
        /// becomes SensorName, with every text field escaped.
        /// </summary>
        public HostResource(Angel.IOT3.NodeModel.s30_HostSensor tmp)
        {
            this.ID = tmp.HSID;
            this.SensorTypeID = tmp.SensorNo;
            this.Addr = tmp.SAddress.Replace("\\", "\\\\").Replace("\"", "\\\"");
            this.DrvInformation = tmp.DrvInformation.Replace("\\", "\\\\").Replace("\"", "\\\"");
            this.DefaultMarket = tmp.DefaultMarket.Replace("\\", "\\\\").Replace("\"", "\\\"");
            this.SensorName =tmp.ShortName.Replace("\\", "\\\\").Replace("\"", "\\\"");

        }
        /// <summary>
        /// Built from a host actuator: only ID and the three text fields are set, so SensorTypeID
        /// stays 0 and SensorName stays null.
        /// </summary>
        public HostResource(Angel.IOT3.NodeModel.s30_HostActuator tmp)
        {
            this.ID = tmp.HAID;
            this.Addr = tmp.Address.Replace("\\", "\\\\").Replace("\"", "\\\"");
            this.DrvInformation = tmp.DrvInformation.Replace("\\", "\\\\").Replace("\"", "\\\"");
            this.DefaultMarket = tmp.DefaultMarket.Replace("\\", "\\\\").Replace("\"", "\\\"");

        }
    }
}
