/*
 * Copies a module record from Angel.IOT3.NodeModel into a serializable API object, passing numeric
 * and flag fields across unchanged and escaping backslashes and double quotes in each of its six
 * string fields.
 */
using System;
using System.Web;

namespace middleware.galtavex.com.apimodel
{
    [Serializable]
    public class s30_Module
    {
        public s30_Module() { }
        /// <summary>
        /// All six source string fields must be non-null, since Replace is called on each; the
        /// nullable ints HID, HostID and Interval pass through as they are.
        /// </summary>
        public s30_Module(Angel.IOT3.NodeModel.s30_Module tmp)
        {
            ID = tmp.ID;
            ModuleTypeID = tmp.ModuleTypeID;
            // Backslashes are doubled before quotes are escaped, so a"b\ becomes a\"b\\ here; with
            // the order reversed the backslash added before the quote would also be doubled,
            // giving a\\"b\\.
            MacAddr = tmp.MacAddr.Replace("\\", "\\\\").Replace("\"", "\\\"");
            HID = tmp.HID;
            States = tmp.States;
            AllAddr = tmp.AllAddr.Replace("\\", "\\\\").Replace("\"", "\\\"");
            HostID = tmp.HostID;
            QrImage = tmp.QrImage.Replace("\\", "\\\\").Replace("\"", "\\\"");
            Interval = tmp.Interval;
            ChipSerialNumber = tmp.ChipSerialNumber.Replace("\\", "\\\\").Replace("\"", "\\\"");
            ModuleTypeName = tmp.ModuleTypeName.Replace("\\", "\\\\").Replace("\"", "\\\"");
            ContactType = tmp.ContactType.Replace("\\", "\\\\").Replace("\"", "\\\"");
            IsCustomize = tmp.IsCustomize;
            IsMain = tmp.IsMain;
            ProductID = tmp.ProductID;
        }
        //基础数据
        public int ID { get; set; }
        public int ModuleTypeID { get; set; }
        public string MacAddr { get; set; }
        public int? HID { get; set; }
        public int States { get; set; }
        public string AllAddr { get; set; }
        public int? HostID { get; set; }

        public string QrImage { get; set; }

        public int? Interval { get; set; }

        public string ChipSerialNumber { get; set; }

        public string ModuleTypeName { get; set; }

        public string ContactType { get; set; }
        public int ProductID { get; set; }
        public bool IsCustomize
        {
            get;
            set;
        }
        public bool IsMain
        {
            get;
            set;
        }
    }
}
