/*
 * Plain classes that BllBase fills by matching column names to property names, ignoring case. The
 * key property, ID or AreaID, is skipped on insert.
 */
using System;

namespace Angel.IOT3.UserModel
{
    public class iot_APILog
    {
        public int ID { get; set; }
        public string AsmxURL { get; set; }
        public string IP { get; set; }
        public string Method { get; set; }
        public string Parameters { get; set; }
        public DateTime UseTime { get; set; }
        public string WebURL { get; set; }
    }

    public class iot_User
    {
        public int ID { get; set; }
        public string Account { get; set; }
        public int AreaID { get; set; }
    }

    public class Area
    {
        public int AreaID { get; set; }
        public string AreaCode { get; set; }
    }
}
