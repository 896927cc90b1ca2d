 /*
  * Supplies the database connection string, read from configuration in some hosts and set by the
  * caller in others.
  */
 using System;
using System.Configuration;

namespace middleware.galtavex.com
{
    public class PubConstant
    {
        private static string _connectionString = string.Empty;
        /// <summary>
        /// 获取连接字符串
        /// </summary>
        public static string ConnectionString
        {
            get
            {                
                // When the AppDomain friendly name contains no "exe", the ConnectionString
                // appSetting is read again on every get and overwrites any value set before;
                // otherwise the last set value, initially empty, is returned.
                if (!(System.AppDomain.CurrentDomain.FriendlyName.ToLower().IndexOf("exe") > -1))
                {
                    _connectionString = ConfigurationManager.AppSettings["ConnectionString"];
                    return _connectionString;

                }
                return _connectionString;

            }
            set
            {
                _connectionString = value;
            }
        }
    }
}
