// Device stand-in: plays the nodes and gateways on the broker, so that the services' requests are answered here.
// It is not a device's firmware: it answers each request topic on topic + "/ack" with what the services parse.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;
using uPLibrary.Networking.M2Mqtt;

namespace DeviceStandIn
{
    class Program
    {
        static MqttClient client;
        static readonly Dictionary<string, string[]> relays = new Dictionary<string, string[]>();
        static readonly List<string[]> sensors = new List<string[]>();
        static readonly Random random = new Random();

        static void Main(string[] args)
        {
            foreach (string line in File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sensors.txt")))
            {
                if (line.Trim().Length > 0 && !line.StartsWith("#"))
                    sensors.Add(line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            }
            client = new MqttClient(args.Length > 0 ? args[0] : "127.0.0.1", args.Length > 1 ? int.Parse(args[1]) : 1883, false, null, null, MqttSslProtocols.None);
            client.MqttMsgPublishReceived += (s, e) =>
            {
                string payload = Encoding.UTF8.GetString(e.Message);
                ThreadPool.QueueUserWorkItem(o =>
                {
                    try
                    {
                        answer(e.Topic, payload);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(e.Topic + ": " + ex.Message);
                    }
                });
            };
            client.Connect("device-stand-in-" + Guid.NewGuid());
            client.Subscribe(new[] { "v1/n/#", "v1/h/#" }, new byte[] { 2, 2 });
            Console.WriteLine("device stand-in ready");
            Thread.Sleep(Timeout.Infinite);
        }

        static void answer(string topic, string payload)
        {
            string[] parts = topic.Split('/');
            if (parts.Length < 4 || topic.EndsWith("/ack") || parts[2] == "rs" || parts[2] == "s" || parts[2] == "beat")
                return;
            string id = parts[2];
            string request = string.Join("/", parts.Skip(3));
            Thread.Sleep(100 + random.Next(100));
            JObject json;
            try
            {
                json = JObject.Parse(payload);
            }
            catch (Exception)
            {
                publish(topic + "/ack", "{\"status\":\"-1\"}");
                return;
            }
            string reply = "{\"status\":\"0\"}";
            string state = null;
            if (parts[1] == "n")
            {
                lock (relays)
                {
                    string[] values;
                    if (!relays.TryGetValue(id, out values))
                        relays[id] = values = Enumerable.Repeat("0", 8).ToArray();
                    if (request == "sensors/r")
                    {
                        double t = DateTime.Now.TimeOfDay.TotalSeconds / 60;
                        JObject data = new JObject();
                        foreach (string[] s in sensors)
                            data[s[0]] = (double.Parse(s[2]) + double.Parse(s[3]) * Math.Sin(t + s[0].Length) + (random.NextDouble() - 0.5) * double.Parse(s[3]) / 10).ToString("0.00");
                        data["e"] = "0";
                        reply = data.ToString(Newtonsoft.Json.Formatting.None);
                    }
                    else if (request == "sensor/r")
                        reply = new JObject { { "addr", json["addr"] }, { "value", (1.5 + random.NextDouble()).ToString("0.000") } }.ToString(Newtonsoft.Json.Formatting.None);
                    else if (request == "switches/r")
                        reply = new JObject { { "values", new JArray(values) } }.ToString(Newtonsoft.Json.Formatting.None);
                    else if (request == "switch/w" && json["len"] == null)
                    {
                        string addr = (string)json["addr"];
                        values[int.Parse(addr.Substring(addr.LastIndexOf('/') + 1)) - 1] = (string)json["value"];
                        state = "";
                    }
                    else if (request == "switches/w")
                    {
                        JArray set = (JArray)json["values"];
                        for (int i = 0; i < set.Count && i < values.Length; i++)
                            values[i] = set[i].ToString().Trim();
                        state = "";
                    }
                    else if (request == "cmd" && (string)json["cmd"] == "img")
                        reply = placeholderJpegHex();
                    if (state != null)
                        state = new JObject { { "values", new JArray(values) } }.ToString(Newtonsoft.Json.Formatting.None);
                }
            }
            publish(topic + "/ack", reply);
            if (state != null)
                publish("v1/n/rs/" + id, state);
        }

        static string placeholderJpegHex()
        {
            using (Bitmap bitmap = new Bitmap(8, 8))
            using (MemoryStream stream = new MemoryStream())
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                    g.Clear(Color.White);
                bitmap.Save(stream, ImageFormat.Jpeg);
                return BitConverter.ToString(stream.ToArray()).Replace("-", "");
            }
        }

        static void publish(string topic, string message)
        {
            lock (client)
                client.Publish(topic, Encoding.UTF8.GetBytes(message), 2, false);
        }
    }
}
