// Stand-in for the M2Mqtt client (uPLibrary.Networking.M2Mqtt), which no package serves for net48 here:
// only the members MQTTHelper calls, with the MQTT work handed to Debian's libmosquitto1 through DllImport.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using uPLibrary.Networking.M2Mqtt.Messages;

namespace uPLibrary.Networking.M2Mqtt
{
    public enum MqttSslProtocols { None }

    public class MqttClient
    {
        const string lib = "libmosquitto.so.1";
        [DllImport(lib)] static extern int mosquitto_lib_init();
        [DllImport(lib)] static extern IntPtr mosquitto_new(string id, bool cleanSession, IntPtr obj);
        [DllImport(lib)] static extern int mosquitto_connect(IntPtr mosq, string host, int port, int keepalive);
        [DllImport(lib)] static extern int mosquitto_loop_start(IntPtr mosq);
        [DllImport(lib)] static extern int mosquitto_loop_stop(IntPtr mosq, bool force);
        [DllImport(lib)] static extern int mosquitto_disconnect(IntPtr mosq);
        [DllImport(lib)] static extern void mosquitto_destroy(IntPtr mosq);
        [DllImport(lib)] static extern int mosquitto_subscribe(IntPtr mosq, IntPtr mid, string sub, int qos);
        [DllImport(lib)] static extern int mosquitto_unsubscribe(IntPtr mosq, IntPtr mid, string sub);
        [DllImport(lib)] static extern int mosquitto_publish(IntPtr mosq, IntPtr mid, string topic, int payloadlen, byte[] payload, int qos, bool retain);
        [DllImport(lib)] static extern void mosquitto_connect_callback_set(IntPtr mosq, StatusCallback cb);
        [DllImport(lib)] static extern void mosquitto_disconnect_callback_set(IntPtr mosq, StatusCallback cb);
        [DllImport(lib)] static extern void mosquitto_subscribe_callback_set(IntPtr mosq, SubscribeCallback cb);
        [DllImport(lib)] static extern void mosquitto_message_callback_set(IntPtr mosq, MessageCallback cb);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void StatusCallback(IntPtr mosq, IntPtr obj, int rc);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void SubscribeCallback(IntPtr mosq, IntPtr obj, int mid, int count, IntPtr qos);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)] delegate void MessageCallback(IntPtr mosq, IntPtr obj, IntPtr message);

        [StructLayout(LayoutKind.Sequential)]
        struct mosquitto_message { public int mid; public IntPtr topic; public IntPtr payload; public int payloadlen; public int qos; public bool retain; }

        // connected clients stay referenced, with their callbacks, until Disconnect
        static readonly HashSet<MqttClient> live = new HashSet<MqttClient>();
        static int initialized;

        public delegate void MqttMsgPublishEventHandler(object sender, MqttMsgPublishEventArgs e);
        public delegate void ConnectionClosedEventHandler(object sender, EventArgs e);
        public event MqttMsgPublishEventHandler MqttMsgPublishReceived;
        public event ConnectionClosedEventHandler ConnectionClosed;
        public bool closed;

        readonly string host;
        readonly int port;
        IntPtr mosq;
        readonly StatusCallback onConnect, onDisconnect;
        readonly SubscribeCallback onSubscribe;
        readonly MessageCallback onMessage;
        readonly AutoResetEvent connack = new AutoResetEvent(false), suback = new AutoResetEvent(false);
        int connectResult = -1;

        /// <summary>
        /// The secure flag, both certificates and sslProtocol are ignored, so this class always
        /// connects over plain TCP, whereas M2Mqtt uses TLS when secure is true.
        /// </summary>
        public MqttClient(string brokerHostName, int brokerPort, bool secure, object caCert, object clientCert, MqttSslProtocols sslProtocol)
        {
            host = brokerHostName;
            port = brokerPort;
            onConnect = (m, o, rc) => { connectResult = rc; connack.Set(); };
            onDisconnect = (m, o, rc) => { if (ConnectionClosed != null) ConnectionClosed(this, EventArgs.Empty); };
            onSubscribe = (m, o, mid, count, qos) => suback.Set();
            onMessage = received;
        }

        /// <summary>
        /// Returns 0 on success and throws when the broker refuses or sends no CONNACK within five
        /// seconds, whereas M2Mqtt returns the CONNACK return code.
        /// </summary>
        public byte Connect(string clientId)
        {
            if (Interlocked.Exchange(ref initialized, 1) == 0)
                mosquitto_lib_init();
            mosq = mosquitto_new(clientId, true, IntPtr.Zero);
            mosquitto_connect_callback_set(mosq, onConnect);
            mosquitto_disconnect_callback_set(mosq, onDisconnect);
            mosquitto_subscribe_callback_set(mosq, onSubscribe);
            mosquitto_message_callback_set(mosq, onMessage);
            int rc = mosquitto_connect(mosq, host, port, 60);
            if (rc == 0)
                rc = mosquitto_loop_start(mosq);
            if (rc == 0 && (!connack.WaitOne(5000) || connectResult != 0))
                rc = -1;
            if (rc != 0)
            {
                mosquitto_loop_stop(mosq, true);
                mosquitto_destroy(mosq);
                mosq = IntPtr.Zero;
                throw new Exception("MQTT connect to " + host + ":" + port + " failed: " + rc);
            }
            lock (live) live.Add(this);
            return 0;
        }

        /// <summary>
        /// Returns 0 in this stub, while M2Mqtt returns the message identifier of the SUBSCRIBE.
        /// </summary>
        public ushort Subscribe(string[] topics, byte[] qosLevels)
        {
            for (int i = 0; i < topics.Length; i++)
            {
                if (mosquitto_subscribe(mosq, IntPtr.Zero, topics[i], qosLevels[i]) == 0)
                    suback.WaitOne(5000);
            }
            return 0;
        }

        public ushort Unsubscribe(string[] topics)
        {
            foreach (string topic in topics)
                mosquitto_unsubscribe(mosq, IntPtr.Zero, topic);
            return 0;
        }

        /// <summary>
        /// Returns 0 rather than M2Mqtt's message identifier, and the libmosquitto result is
        /// ignored, so a failed publish goes unreported.
        /// </summary>
        public ushort Publish(string topic, byte[] message, byte qosLevel, bool retain)
        {
            mosquitto_publish(mosq, IntPtr.Zero, topic, message.Length, message, qosLevel, retain);
            return 0;
        }

        public void Disconnect()
        {
            if (mosq == IntPtr.Zero)
                return;
            mosquitto_disconnect(mosq);
            mosquitto_loop_stop(mosq, false);
            mosquitto_destroy(mosq);
            mosq = IntPtr.Zero;
            lock (live) live.Remove(this);
        }

        void received(IntPtr m, IntPtr o, IntPtr message)
        {
            mosquitto_message msg = (mosquitto_message)Marshal.PtrToStructure(message, typeof(mosquitto_message));
            int len = 0;
            while (Marshal.ReadByte(msg.topic, len) != 0) len++;
            byte[] topic = new byte[len];
            Marshal.Copy(msg.topic, topic, 0, len);
            byte[] payload = new byte[msg.payloadlen];
            if (msg.payloadlen > 0)
                Marshal.Copy(msg.payload, payload, 0, msg.payloadlen);
            if (MqttMsgPublishReceived != null)
                MqttMsgPublishReceived(this, new MqttMsgPublishEventArgs(Encoding.UTF8.GetString(topic), payload));
        }
    }
}

namespace uPLibrary.Networking.M2Mqtt.Messages
{
    public class MqttMsgPublishEventArgs : EventArgs
    {
        public MqttMsgPublishEventArgs(string topic, byte[] message)
        {
            Topic = topic;
            Message = message;
        }
        public string Topic { get; private set; }
        public byte[] Message { get; private set; }
    }
}
