/*
 * Binds the user-side models to their tables through BllBase. Area also exposes query's order by,
 * so it can fetch one row or a list in a chosen order with a chosen field list.
 */
using System.Collections.Generic;
using System.Linq;
using Angel.IOT3.Common;

namespace Angel.IOT3.UserBussiness
{
    public class iot_APILog : BllBase<UserModel.iot_APILog>
    {
        public iot_APILog(string connectionString) : base(connectionString, "iot_APILog", "ID") { }
    }

    public class iot_User : BllBase<UserModel.iot_User>
    {
        public iot_User(string connectionString) : base(connectionString, "iot_User", "ID") { }
    }

    public class Area : BllBase<UserModel.Area>
    {
        public Area(string connectionString) : base(connectionString, "Area", "AreaID") { }

        /// <summary>
        /// A blank orderby adds no ordering, and a blank fields selects *.
        /// </summary>
        public UserModel.Area GetModel(string strWhere, string orderby, string fields)
        {
            return query(strWhere, orderby, fields, 1).FirstOrDefault();
        }

        public List<UserModel.Area> GetModelList(string strWhere, string orderby, string fields)
        {
            return query(strWhere, orderby, fields, 0);
        }
    }
}
