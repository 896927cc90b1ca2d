 /*
  * Connects to an MQTT broker over plain TCP with the M2Mqtt client, subscribes to a topic and
  * turns each incoming message into an entry for QueueManager. Connect followed by Subscribe, or
  * either getData overload, creates the one client this instance holds; Unsubscribe and Disconnect
  * then act on that same client and throw if no client was created. The client delivers messages
  * as events to client_MqttMsgPublishReceived, which picks a branch by topic prefix or suffix,
  * cuts a node identifier out of the topic and calls QueueManager.insertData with that identifier,
  * a payload string and the full topic.
  */
 using Angel.IOT3.Common.Utility;
using System;
using System.Text;
using System.Threading;
using uPLibrary.Networking.M2Mqtt.Messages;
using uPLibrary.Networking.M2Mqtt;
using middleware.galtavex.com.apimodel;
using Newtonsoft.Json.Linq;


namespace middleware.galtavex.com
{
    public class MQTTHelper
    {
        #region 成员变量
 /// <summary>
 /// The single broker connection of this instance; every Connect or getData call replaces it, and a
 /// failed Connect sets it to null.
 /// </summary>
 private MqttClient client;
        //连接断开
 public void client_ConnectionClosedEventHandler(object sender, EventArgs e)
 {
            // Attached to ConnectionClosed on every connect path; it sets the closed field of the
            // client that raised the event, which need not be the client currently held in the
            // field.
            Console.WriteLine("XXXXXXXXXXXXXXXXXX -->");
            ((MqttClient)sender).closed = true;
 }
        private string _subtopic = "";
        //接收消息
        private void client_MqttMsgPublishReceived(object sender, MqttMsgPublishEventArgs e)
        {
            LogTxt.Write(e.Topic + " -->" + Encoding.UTF8.GetString(e.Message));
            // Any exception below, such as invalid JSON, a non-numeric "e" value or a topic too
            // short for the IndexOf arithmetic, is caught and only its message logged, so that
            // message never reaches the queue.
            try
            {
                string rv = System.Text.Encoding.UTF8.GetString(e.Message);
                LogTxt.Write("MessageArrived to: client_MqttMsgPublishReceived:" + rv + ", topic:" + e.Topic);
                // Heartbeat topics under v1/n/beat are skipped and nothing is queued for them.
                if (!e.Topic.StartsWith("v1/n/beat"))
                {
                    // Command result topics end in the node identifier: for v1/n/rs/N42,
                    // LastIndexOf("/") is 7, so the substring from index 8 gives N42. The payload
                    // is queued without any check.
                    if (e.Topic.StartsWith("v1/n/rs/"))
                    {
                        //判断是否节点执行命令状态上报
                        string nodeUnique = e.Topic.Substring(e.Topic.LastIndexOf("/") + 1);
                        // The payload is spliced in as raw text, so the envelope is valid JSON
                        // only if the payload is; time holds the quoted value of
                        // TimeSpanHelper.ConvertDataTimeLong for the current moment.
                        string queueString = "{"
                            + "\"uniqueid\":\"" + nodeUnique + "\""
                            + ",\"data\":" + rv + ""
                            + ",\"time\":\"" + TimeSpanHelper.ConvertDataTimeLong(DateTime.Now) + "\""
                            + "}";
                        LogTxt.Write(string.Format(" {1} client_MqttMsgPublishReceived节点状态上报 {2} {0}", Environment.NewLine, DateTime.Now, nodeUnique) + "");
                        // insertData only marks waiting requests whose nodeUnique and subtopic
                        // equal this node and this exact topic, so a caller must register the full
                        // topic including the node identifier.
                        QueueManager.getInstance().insertData(nodeUnique, queueString, e.Topic);
                    }
                    else if (e.Topic.StartsWith("v1/n/s/"))
                    {//判断是否节点状态上报
                        string nodeUnique = e.Topic.Substring(e.Topic.LastIndexOf("/") + 1);
                        JObject jo = JObject.Parse(rv);
                    // A status report is queued only when "e" is missing, equals #es, or parses as
                    // an integer of zero or more; a negative e drops the report, and a non-integer
                    // e throws into the catch block.
                    if (jo["e"] == null || jo["e"].ToString().Equals("#es") || int.Parse((jo["e"].ToString())) >= 0)
                    {   
                        string queueString = "{"
                            + "\"uniqueid\":\"" + nodeUnique + "\""
                            + ",\"data\":" + rv + ""
                            + ",\"time\":\"" + TimeSpanHelper.ConvertDataTimeLong(DateTime.Now) + "\""
                            + "}";
                        LogTxt.Write(string.Format(" {1} 节点状态上报 {2} {0}", Environment.NewLine, DateTime.Now, nodeUnique) + "");
                        QueueManager.getInstance().insertData(nodeUnique, queueString, e.Topic);
                        }
                    }
                    else if (e.Topic.StartsWith("v1/h/e"))
                    {
                        //判断是否网关状态上报
                    }
                    else
                    {
                        // The remaining topics are told apart by suffix; none of these suffixes
                        // ends with another one in the chain, so reordering the checks does not
                        // change which branch runs.
                        if (e.Topic.EndsWith("cali/ack"))
                        {
                            // Takes the text between the slash found from index 4 and the next
                            // slash: for v1/n/ABC/cali/ack those slashes are at 4 and 8, so
                            // Substring(5, 3) gives ABC. If no slash follows index 5, the length
                            // is negative and Substring throws.
                            string nodeUnique = e.Topic.Substring(e.Topic.IndexOf("/", 4) + 1, e.Topic.IndexOf("/", 5) - e.Topic.IndexOf("/", 4) - 1);
                            string queueString = "{"
                                                          + "\"uniqueid\":\"" + nodeUnique + "\""
                                                          + ",\"data\":" + rv + ""
                                                          + ",\"time\":\"" + TimeSpanHelper.ConvertDataTimeLong(DateTime.Now) + "\""

                                                          + "}";
                            QueueManager.getInstance().insertData(nodeUnique, queueString, e.Topic);
                        }
                        else if (e.Topic.EndsWith("switch/w/ack"))
                        {
                            string nodeUnique = e.Topic.Substring(e.Topic.IndexOf("/", 4) + 1, e.Topic.IndexOf("/", 5) - e.Topic.IndexOf("/", 4) - 1);
                            string queueString = "{"
                                                          + "\"uniqueid\":\"" + nodeUnique + "\""
                                                          + ",\"data\":" + rv + ""
                                                          + ",\"time\":\"" + TimeSpanHelper.ConvertDataTimeLong(DateTime.Now) + "\""

                                                          + "}";
                            QueueManager.getInstance().insertData(nodeUnique, queueString, e.Topic);
                        }
                        else if (e.Topic.EndsWith("switch/r/ack"))
                        {
                            string nodeUnique = e.Topic.Substring(e.Topic.IndexOf("/", 4) + 1, e.Topic.IndexOf("/", 5) - e.Topic.IndexOf("/", 4) - 1);
                            string queueString = "{"
                                                          + "\"uniqueid\":\"" + nodeUnique + "\""
                                                          + ",\"data\":" + rv + ""
                                                          + ",\"time\":\"" + TimeSpanHelper.ConvertDataTimeLong(DateTime.Now) + "\""

                                                          + "}";
                            QueueManager.getInstance().insertData(nodeUnique, queueString, e.Topic);
                        }
                        else if (e.Topic.EndsWith("switches/r/ack"))
                        {
                            string nodeUnique = e.Topic.Substring(e.Topic.IndexOf("/", 4) + 1, e.Topic.IndexOf("/", 5) - e.Topic.IndexOf("/", 4) - 1);
                            string queueString = "{"
                                                          + "\"uniqueid\":\"" + nodeUnique + "\""
                                                          + ",\"data\":" + rv + ""
                                                          + ",\"time\":\"" + TimeSpanHelper.ConvertDataTimeLong(DateTime.Now) + "\""

                                                          + "}";
                            QueueManager.getInstance().insertData(nodeUnique, queueString, e.Topic);
                        }
                        else if (e.Topic.EndsWith("sensors/r/ack"))
                        {
                            // Sensor batch replies pass the same "e" filter as status reports
                            // before anything is queued.
                            JObject jo = JObject.Parse(rv);
                            if (jo["e"] == null || jo["e"].ToString().Equals("#es") || int.Parse((jo["e"].ToString())) >= 0)
                            {
                                string nodeUnique = e.Topic.Substring(e.Topic.IndexOf("/", 4) + 1, e.Topic.IndexOf("/", 5) - e.Topic.IndexOf("/", 4) - 1);
                                // The data field is the JObject serialised again with every line
                                // break and every space removed, spaces inside string values
                                // included, so the envelope stays on one line.
                                string queueString = "{"
                                                              + "\"uniqueid\":\"" + nodeUnique + "\""
                                                              + ",\"data\":" + jo.ToString().Replace("\r\n", "").Replace("\n", "").Replace(" ", "") + ""
                                                              + ",\"time\":\"" + TimeSpanHelper.ConvertDataTimeLong(DateTime.Now) + "\""
                                                              + "}";
                                QueueManager.getInstance().insertData(nodeUnique, queueString, e.Topic);
                            }
                        }
                        else if (e.Topic.EndsWith("sensor/r/ack"))
                        {
                            string nodeUnique = e.Topic.Substring(e.Topic.IndexOf("/", 4) + 1, e.Topic.IndexOf("/", 5) - e.Topic.IndexOf("/", 4) - 1);
                            string queueString = "{"
                                                          + "\"uniqueid\":\"" + nodeUnique + "\""
                                                          + ",\"data\":" + rv + ""
                                                          + ",\"time\":\"" + TimeSpanHelper.ConvertDataTimeLong(DateTime.Now) + "\""

                                                          + "}";
                            QueueManager.getInstance().insertData(nodeUnique, queueString, e.Topic);
                        }
                        else if (e.Topic.EndsWith("cmd/ack"))
                        {
                            // Command and config acknowledgements are queued as the bare payload,
                            // without the uniqueid and time envelope that the branches above add.
                            string nodeUnique = e.Topic.Substring(e.Topic.IndexOf("/", 4) + 1, e.Topic.IndexOf("/", 5) - e.Topic.IndexOf("/", 4) - 1);
                            string queueString = rv;
                            QueueManager.getInstance().insertData(nodeUnique, queueString, e.Topic);
                        }
                        else if (e.Topic.EndsWith("sender/config/ack"))
                        {
                            string nodeUnique = e.Topic.Substring(e.Topic.IndexOf("/", 4) + 1, e.Topic.IndexOf("/", 5) - e.Topic.IndexOf("/", 4) - 1);
                            string queueString = rv;
                            QueueManager.getInstance().insertData(nodeUnique, queueString, e.Topic);
                        }
                        else if (e.Topic.EndsWith("sensor_show/config/ack"))
                        {
                            string nodeUnique = e.Topic.Substring(e.Topic.IndexOf("/", 4) + 1, e.Topic.IndexOf("/", 5) - e.Topic.IndexOf("/", 4) - 1);
                            string queueString = rv;
                            QueueManager.getInstance().insertData(nodeUnique, queueString, e.Topic);
                        }
                        else if (e.Topic.EndsWith("relay_show/config/ack"))
                        {
                            string nodeUnique = e.Topic.Substring(e.Topic.IndexOf("/", 4) + 1, e.Topic.IndexOf("/", 5) - e.Topic.IndexOf("/", 4) - 1);
                            string queueString = rv;
                            QueueManager.getInstance().insertData(nodeUnique, queueString, e.Topic);
                        }
                        else if (e.Topic.EndsWith("nodeid/config/ack"))
                        {
                            string nodeUnique = e.Topic.Substring(e.Topic.IndexOf("/", 4) + 1, e.Topic.IndexOf("/", 5) - e.Topic.IndexOf("/", 4) - 1);
                            string queueString = rv;
                            QueueManager.getInstance().insertData(nodeUnique, queueString, e.Topic);
                        }
                        else
                        {
                            // Every other topic also lands here, so it still needs a slash after
                            // index 5 for the node identifier to be cut out.
                            string nodeUnique = e.Topic.Substring(e.Topic.IndexOf("/", 4) + 1, e.Topic.IndexOf("/", 5) - e.Topic.IndexOf("/", 4) - 1);
                            string queueString = rv;
                            QueueManager.getInstance().insertData(nodeUnique, queueString, e.Topic);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogTxt.Write(ex.Message);
            }
        }
        #endregion

        #region 方法
       /// <summary>
        /// 服务器连接
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="port"></param>
        /// <param name="clientId"></param>
        public void Connect(string ip,int port,string clientId)
        {
            // Plain TCP: secure is false, with no certificates and no SSL protocol. The handlers
            // are attached before Connect so they are in place before the broker can deliver
            // anything.
            client = new MqttClient(ip,port,false,null,null,MqttSslProtocols.None);  
            client.MqttMsgPublishReceived += client_MqttMsgPublishReceived;
            client.ConnectionClosed += new MqttClient.ConnectionClosedEventHandler(client_ConnectionClosedEventHandler);
            try
            {
                client.Connect(clientId);
            }
            catch 
            {
                // On failure the field is cleared, the thread waits 110 ms and the exception goes
                // back to the caller; Subscribe or Disconnect on this instance then throw
                // NullReferenceException until a connect succeeds.
                client = null;
                Thread.Sleep(110);
                throw;
            }
        }
        /// <summary>
        /// 消息订阅
        /// </summary>
        /// <param name="subtopic"></param>
        public void Subscribe(string subtopic)
        {
                _subtopic = subtopic;
                // Subscribes with QoS 2, the MQTT exactly-once level.
                client.Subscribe(new string[] { subtopic }, new byte[] { 2 });
        }

        /// <summary>
        /// Opens its own connection and subscribes to subtopic; Int32.Parse throws on a non-numeric
        /// port before any connection is tried. Unlike Connect, a failed connect is swallowed:
        /// after 110 ms the method returns with the unconnected client left in the field and no
        /// subscription made.
        /// </summary>
        public void getData(string ip, string port, string subtopic)
        {
            _subtopic = subtopic;
            client = new MqttClient(ip, Int32.Parse(port), false, null, null, MqttSslProtocols.None);
            client.MqttMsgPublishReceived += client_MqttMsgPublishReceived;
            client.ConnectionClosed += new MqttClient.ConnectionClosedEventHandler(client_ConnectionClosedEventHandler);
            // A new GUID per call gives each connection a distinct client id, so the broker does
            // not take it for a reconnect of an earlier session.
            string clientId = Guid.NewGuid().ToString();
            try
            {
                client.Connect(clientId);
            }
            catch  
            {
                Thread.Sleep(110);
                return;
            }

            string sss = "--------------------------------------------------------------------";
            int tmp = DateTime.Now.Millisecond;
            for (int x = 0; x < tmp; x++)
            {
                sss += x.ToString();
            }
            client.Subscribe(new string[] { subtopic }, new byte[] { 2 });
        }

        /// <summary>
        /// Same flow as the three-argument overload, then publishes pubmessage to pubtopic. The ip
        /// argument only chooses which configured broker address is used.
        /// </summary>
        public void getData(string ip, string port, string subtopic,string pubtopic,string pubmessage)
        {
            _subtopic = subtopic;
            // mq.broker.example selects the MqttIP appSetting; any other value selects MqttIP2.
            if (ip.Equals("mq.broker.example"))
            {
                client = new MqttClient(System.Configuration.ConfigurationManager.AppSettings["MqttIP"], Int32.Parse(port), false, null, null, MqttSslProtocols.None);     
            }
            else
            {
                client = new MqttClient(System.Configuration.ConfigurationManager.AppSettings["MqttIP2"], Int32.Parse(port), false, null, null, MqttSslProtocols.None);
            }
            client.MqttMsgPublishReceived += client_MqttMsgPublishReceived;
            client.ConnectionClosed += new MqttClient.ConnectionClosedEventHandler(client_ConnectionClosedEventHandler);
            string clientId = Guid.NewGuid().ToString();
            try
            {
                client.Connect(clientId);
            }
            catch  
            {
                Thread.Sleep(110);
                return;
            }

            string sss = "--------------------------------------------------------------------";
            int tmp = DateTime.Now.Millisecond;
            for (int x = 0; x < tmp; x++)
            {
                sss += x.ToString();
            }
            client.Subscribe(new string[] { subtopic }, new byte[] { 2 });
            // Publishing only after the subscription is in place lets a reply on subtopic reach
            // the message handler; the text is sent as UTF-8 with QoS 2 and the retain flag off.
            client.Publish(pubtopic, Encoding.UTF8.GetBytes(pubmessage), 2, false);

        }
        /// <summary>
        /// 取消订阅
        /// </summary>
        /// <param name="topic"></param>
        public void Unsubscribe(string topic)
        {
            // Needs the client from an earlier Connect or getData, otherwise this throws
            // NullReferenceException.
            client.Unsubscribe(new String[] { topic });
        }

        /// <summary>
        /// 服务器断开
        /// </summary>
        public void Disconnect()
        {
            // The message handler is detached first so no further messages are routed to
            // QueueManager; the close handler stays attached.
            client.MqttMsgPublishReceived -= client_MqttMsgPublishReceived;
            client.Disconnect();
        }
        #endregion
    }
}
