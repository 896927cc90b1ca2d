/*
 * Test helpers that call a running web site the way its callers do, read and seed its PostgreSQL
 * database directly, and record what is published on the MQTT broker. Site.Call posts form fields
 * to service.asmx/method, asserts a success status and returns the text inside the XML root, which
 * Json parses further. Each call first touches Broker, so the broker subscription exists before
 * the request runs. Seed and Registration insert test rows under numbers from counters that start
 * above values read from the database at first use. Test parallelization is disabled for the whole
 * assembly.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using MQTTnet;
using Npgsql;
using Xunit;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Middleware.Tests;

// the running site, called as its callers do: form fields posted to /X.asmx/Method
static class Site
{
    /// <summary>
    /// Service paths are relative and resolve against this base address; a slow call fails after 60
    /// seconds.
    /// </summary>
    static readonly HttpClient http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:8085/"), Timeout = TimeSpan.FromSeconds(60) };

    public static string Call(string service, string method, params object[] nameValues)
    {
        // Listen has an empty body; calling it forces Broker's static constructor to connect and
        // subscribe before this request, so publications it triggers are captured.
        Broker.Listen();
        var fields = new List<KeyValuePair<string, string>>();
        // Arguments alternate name and value; an odd count makes the last name index past the end
        // and throw.
        for (int i = 0; i < nameValues.Length; i += 2)
            fields.Add(new KeyValuePair<string, string>((string)nameValues[i], nameValues[i + 1].ToString()));
        var answer = http.PostAsync(service + ".asmx/" + method, new FormUrlEncodedContent(fields)).Result;
        string body = answer.Content.ReadAsStringAsync().Result;
        Assert.True(answer.IsSuccessStatusCode, body);
        // Root.Value joins all text under the root element, and PreserveWhitespace keeps leading
        // or trailing spaces in that text.
        return XDocument.Parse(body, LoadOptions.PreserveWhitespace).Root.Value;
    }

    public static JsonNode Json(string service, string method, params object[] nameValues)
    {
        return JsonNode.Parse(Call(service, method, nameValues));
    }

    public static string DataFile(string folder, string uniqueid)
    {
        // SITE_DIR overrides the default path, which is relative to the working directory; folder
        // "a" and id "20010" give <site>/datatext/a/20010.txt.
        return Path.Combine(Environment.GetEnvironmentVariable("SITE_DIR") ?? "../../../../../src", "datatext", folder, uniqueid + ".txt");
    }
}

static class Db
{
    const string connectionString = "Host=127.0.0.1;Database=galtavex;Username=galtavex;Password=galtavex";

    public static List<object[]> Rows(string sql, params object[] args)
    {
        using var conn = new NpgsqlConnection(connectionString);
        conn.Open();
        using var cmd = new NpgsqlCommand(sql, conn);
        for (int i = 0; i < args.Length; i++)
            cmd.Parameters.AddWithValue("p" + i, args[i] ?? DBNull.Value);
        using var reader = cmd.ExecuteReader();
        var rows = new List<object[]>();
        while (reader.Read())
        {
            var row = new object[reader.FieldCount];
            reader.GetValues(row);
            rows.Add(row);
        }
        return rows;
    }

    public static object Scalar(string sql, params object[] args)
    {
        var rows = Rows(sql, args);
        // Returns null when the query yields no rows.
        return rows.Count > 0 ? rows[0][0] : null;
    }

    public static int Id(string sql, params object[] args)
    {
        // Convert.ToInt32(null) is 0, so a query returning no row gives 0 rather than throwing.
        return Convert.ToInt32(Scalar(sql, args));
    }
}

// what the services publish, as the broker hands it on
static class Broker
{
    /// <summary>
    /// The queue is never cleared, so Sent sees every matching message since the first call in the
    /// run, including those from earlier tests.
    /// </summary>
    static readonly ConcurrentQueue<(string topic, string payload)> seen = new();
    static readonly IMqttClient client = new MqttClientFactory().CreateMqttClient();

    static Broker()
    {
        client.ApplicationMessageReceivedAsync += e =>
        {
            seen.Enqueue((e.ApplicationMessage.Topic, e.ApplicationMessage.ConvertPayloadToString()));
            return Task.CompletedTask;
        };
        // If the connect or subscribe fails, the static constructor throws, and every later
        // Site.Call fails with a type initialization error.
        client.ConnectAsync(new MqttClientOptionsBuilder().WithTcpServer("127.0.0.1", 1883).Build()).Wait();
        client.SubscribeAsync("v1/#").Wait();
    }

    public static void Listen()
    {
    }

    public static List<string> Sent(string topic)
    {
        return seen.Where(m => m.topic == topic).Select(m => m.payload).ToList();
    }

    public static void Publish(string topic, string payload)
    {
        client.PublishStringAsync(topic, payload).Wait();
    }
}

record SeededNode(int NodeNo, string UniqueID, int HID, int HostUnique, int ModuleID);

static class Seed
{
    /// <summary>
    /// The counter starts at the table maximum or 20000, whichever is larger, and each Node call
    /// advances it by 10.
    /// </summary>
    static int next = Db.Id("select greatest(max(NodeNo), 20000) from Node");

    // a node with NodeHostFlag 3 on a gateway of its own: relays 1-8 at r/1…r/8 (LEDs at led/1…), sensors 1001_0, 1020_0, 1_0
    public static SeededNode Node(int gatewayHid = 0)
    {
        // For example, a counter at 20000 gives node number 20010.
        int nodeNo = Interlocked.Add(ref next, 10);
        int moduleId = Db.Id("insert into s30_Module (ModuleTypeID, MacAddr, AllAddr) values (1, @p0, @p1) returning ID", "mac" + nodeNo, "all/" + nodeNo);
        // A new gateway's UniqueID is 5000000 plus the node number, so node 20010 gets 5020010.
        int hid = gatewayHid > 0 ? gatewayHid : Db.Id("insert into s30_Host (UniqueID, Name, ModuleID, Nodeconfiguration) values (@p0, 'gw', @p1, '') returning HID", 5000000 + nodeNo, moduleId);
        int hostUnique = Db.Id("select UniqueID from s30_Host where HID=@p0", hid);
        Db.Id("insert into Node (NodeNo, UniqueID, NodeHostFlag, GatewayNo, ModuleID) values (@p0, @p1, 3, @p2, @p3) returning NodeID", nodeNo, nodeNo.ToString(), hid, moduleId);
        for (int i = 1; i <= 8; i++)
            Db.Id("insert into s30_NodeActuator (NodeNo, DeviceNo, ModuleID, ActuatorName, Address, Addr2) values (@p0, @p1, @p2, @p3, @p4, @p5) returning ID", nodeNo, i, moduleId, "relay" + i, "r/" + i, "led/" + i);
        int address = 1;
        foreach (int type in new[] { 1001, 1020, 1 })
        {
            // The sensor types get addresses s/1, s/2 and s/3 in order, matching the address
            // stored on the node sensor below.
            int cell = Db.Id("insert into s30_HostSensor (HID, ModuleID, SAddress, SensorNo, DefaultMarket) values (@p0, @p1, @p2, @p3, '') returning HSID", hid, moduleId, "s/" + address, type);
            Db.Id("insert into s30_NodeSensor (NodeNo, CellID, ModuleID, SensorTypeID, Channel, SensorName, Unit, Address) values (@p0, @p1, @p2, @p3, 0, @p4, 'u', @p5) returning ID", nodeNo, cell, moduleId, type, "sensor" + type, "s/" + address++);
        }
        return new SeededNode(nodeNo, nodeNo.ToString(), hid, hostUnique, moduleId);
    }
}

static class Registration
{
    /// <summary>
    /// This counter is shared by Module and Account; a maximum module ID of 42 starts it at 700420.
    /// </summary>
    static int next = Db.Id("select coalesce(max(ID), 0) from s30_Module") * 10 + 700000;

    // a module type with relays at 1 and 2 and sensors 1001_0 at 3 and 1020_0 at 4
    public static int ModuleType()
    {
        int type = Db.Id("insert into s30_ModuleType (ModuleName, ContactType, ProductID) values ('Valve', 'zb,x', 9) returning ID");
        Db.Rows("insert into s30_ModuleTypeInfo (ModuleTypeID, Addr, SensorTypeID, Channel, SensorName, Unit, Accuracy) values " +
            "(@p0, '1', -1, 1, 'pump', '', ''), (@p0, '2', -1, 2, 'valve', '', ''), (@p0, '3', 1001, 0, 'EC', 'mS', '.2'), (@p0, '4', 1020, 0, 'pH', '', '.1')", type);
        return type;
    }

    // a module of that type, new-style (with an HID of its own) or old-style; returns its MAC address
    public static string Module(bool newStyle)
    {
        int number = Interlocked.Increment(ref next);
        // Every module gets a freshly inserted type. A new-style module takes the counter value as
        // its HID, and an old-style module has a NULL HID.
        Db.Rows("insert into s30_Module (ModuleTypeID, MacAddr, HID, States, AllAddr, Interval) values (@p0, @p1, @p2, 1, '', 60)", ModuleType(), "m" + number, newStyle ? number : null);
        return "m" + number;
    }

    public static string Account()
    {
        string account = "user" + Interlocked.Increment(ref next);
        int area = Db.Id("insert into Area (AreaCode) values ('') returning AreaID");
        // The area code is set to the area's own ID as text, which is only known after the insert.
        Db.Rows("update Area set AreaCode=@p0 where AreaID=@p1", area.ToString(), area);
        Db.Rows("insert into iot_User (Account, AreaID) values (@p0, @p1)", account, area);
        return account;
    }

    public static int Regist(string mac, string account, string parenthid = "")
    {
        // The response text must be an integer, or int.Parse throws.
        return int.Parse(Site.Call("DeviceRegister", "DeviceRegist", "serialno", mac, "account", account, "parenthid", parenthid));
    }
}
