/*
 * Covers the read side: sensor data through GetNodeData and relay states through GetNodeState. The
 * tests cover cached data and device files, the long-polling getNodeChange call, answers for
 * unknown nodes, and the API log row each call writes. Forced methods ask the node. An unforced
 * one serves a cached file that is a minute old without a request, but asks the node when the file
 * is 400 seconds old. Requests are told apart by counting the messages on the node's sensors/r and
 * switches/r topics.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Middleware.Tests;

public class ReadingTests
{
    /// <summary>
    /// Current Unix time in seconds, the unit of the time field in answers and cached files.
    /// </summary>
    static long now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

    [Fact]
    public void AllSensorDataIsAskedOfTheNode()
    {
        var node = Seed.Node();
        // The test writes no cached file here, and the two requests counted below show that both
        // methods ask the node.
        foreach (var method in new[] { "GetOneNodeDataForce", "GetOneNodeData" })
        {
            var answer = Site.Json("GetNodeData", method, "uniqueid", node.UniqueID);
            Assert.Equal(node.UniqueID, (string)answer["uniqueid"]);
            // Values are keyed type_channel; the node's value for type 1020, channel 0 must lie in
            // this range.
            Assert.InRange(double.Parse((string)answer["data"]["1020_0"]), 6.0, 7.6);
            Assert.Equal("0", (string)answer["data"]["e"]);
            // time is stamped when the value is read, so it falls within the last few seconds.
            Assert.InRange(long.Parse((string)answer["time"]), now - 5, now + 1);
        }
        Assert.Equal(2, Broker.Sent("v1/n/" + node.UniqueID + "/sensors/r").Count);
    }

    [Fact]
    public void OneSensorIsItsTypeAndChannelEntry()
    {
        var node = Seed.Node();
        // Writes the cached data file; the exact 6.45 answer below shows the single-sensor read
        // takes its 1020_0 entry from it.
        File.WriteAllText(Site.DataFile("data", node.UniqueID), "{\"uniqueid\":\"" + node.UniqueID + "\",\"data\":{\"1001_0\":\"1.23\",\"1020_0\":\"6.45\",\"e\":\"0\"},\"time\":\"" + now + "\"}");
        var answer = Site.Json("GetNodeData", "GetOneSensorData", "uniqueid", node.UniqueID, "sensorno", 1020, "channel", 0);
        Assert.Equal("6.45", (string)answer["data"]);
    }

    [Fact]
    public void AdcIsAskedAtTheAddressPlusThree()
    {
        var node = Seed.Node();
        // Type 1020, channel 0 has address s/2, and its ADC is requested at s/5, the index plus
        // three.
        var answer = Site.Json("GetNodeData", "GetSensorAdc", "uniqueid", node.UniqueID, "sensor", 1020, "channel", 0);
        Assert.Equal("s/5", (string)answer["data"]["addr"]);
        Assert.Equal("{\"addr\":\"s/5\"}", Assert.Single(Broker.Sent("v1/n/" + node.UniqueID + "/sensor/r")));
    }

    [Fact]
    public void RelayStatesAreAskedOfTheNode()
    {
        var node = Seed.Node();
        // Relay 2 is switched on first, so both reads must show the second value set.
        Site.Call("SetDeviceState", "SetOneDeviceStateImmediately", "uniqueid", node.UniqueID, "deviceno", 2, "value", 1);
        foreach (var method in new[] { "GetOneNodeDevicesStateForce", "GetOneNodeDevicesState" })
        {
            var answer = Site.Json("GetNodeState", method, "uniqueid", node.UniqueID);
            Assert.Equal("[\"0\",\"1\",\"0\",\"0\",\"0\",\"0\",\"0\",\"0\"]", answer["data"]["values"].ToJsonString());
        }
        Assert.Equal(2, Broker.Sent("v1/n/" + node.UniqueID + "/switches/r").Count);
    }

    [Fact]
    public void OneRelayStateIsItsPlaceInTheValues()
    {
        var node = Seed.Node();
        Site.Call("SetDeviceState", "SetOneDeviceStateImmediately", "uniqueid", node.UniqueID, "deviceno", 3, "value", 1);
        // A relay's state is its 1-based position in values; the answer may carry whitespace,
        // hence Trim.
        Assert.Equal("1", ((string)Site.Json("GetNodeState", "GetNodeOneDeviceState", "uniqueid", node.UniqueID, "deviceno", 3)["data"]).Trim());
        Assert.Equal("0", ((string)Site.Json("GetNodeState", "GetNodeOneDeviceState", "uniqueid", node.UniqueID, "deviceno", 4)["data"]).Trim());
        // Relay 9 lies beyond the eight values, so the answer is empty.
        Assert.Equal("", Site.Call("GetNodeState", "GetNodeOneDeviceState", "uniqueid", node.UniqueID, "deviceno", 9));
    }

    // Application_Start's subscription to v1/n/rs/# hands the report to the waiting call; one that comes between calls is kept
    [Fact]
    public void NodeChangeWaitsForTheNodesReport()
    {
        var node = Seed.Node();
        var waiting = Task.Run(() => Site.Call("GetNodeState", "getNodeChange", "nodeunique", node.UniqueID, "id", "w1"));
        // The call may not be waiting yet when the first report goes out. So the report is
        // republished every half-second until the call returns, for up to ten seconds.
        for (int i = 0; i < 20 && !waiting.Wait(500); i++)
            Broker.Publish("v1/n/rs/" + node.UniqueID, "{\"values\":[\"1\",\"0\"]}");
        var answer = JsonNode.Parse(waiting.Result);
        Assert.Equal(node.UniqueID, (string)answer["uniqueid"]);
        Assert.Equal("[\"1\",\"0\"]", answer["data"]["values"].ToJsonString());

        // This report arrives while no call is waiting; it is kept for the next call with id w1.
        Broker.Publish("v1/n/rs/" + node.UniqueID, "{\"values\":[\"0\",\"1\"]}");
        Thread.Sleep(500);
        var started = DateTime.Now;
        answer = Site.Json("GetNodeState", "getNodeChange", "nodeunique", node.UniqueID, "id", "w1");
        Assert.Equal("[\"0\",\"1\"]", answer["data"]["values"].ToJsonString());
        // The second call is answered from the kept report, without waiting for a new one.
        Assert.True(DateTime.Now - started < TimeSpan.FromSeconds(5));
    }

    [Fact]
    public void FreshCachedFileIsServedAndStaleOneAsksTheNode()
    {
        var node = Seed.Node();
        // Cached data one minute old counts as fresh: the file is returned verbatim and no request
        // is sent.
        string fresh = "{\"uniqueid\":\"" + node.UniqueID + "\",\"data\":{\"1001_0\":\"9.99\",\"e\":\"0\"},\"time\":\"" + (now - 60) + "\"}";
        File.WriteAllText(Site.DataFile("data", node.UniqueID), fresh);
        Assert.Equal(fresh, Site.Call("GetNodeData", "GetOneNodeData", "uniqueid", node.UniqueID));
        Assert.Empty(Broker.Sent("v1/n/" + node.UniqueID + "/sensors/r"));

        // A device file 400 seconds old is stale, so the node is asked and its eight values
        // replace the cached single one.
        File.WriteAllText(Site.DataFile("device", node.UniqueID), "{\"uniqueid\":\"" + node.UniqueID + "\",\"data\":{\"values\":[\"1\"]},\"time\":\"" + (now - 400) + "\"}");
        var answer = Site.Json("GetNodeState", "GetOneNodeDevicesState", "uniqueid", node.UniqueID);
        Assert.Equal(8, answer["data"]["values"].AsArray().Count);
        Assert.Single(Broker.Sent("v1/n/" + node.UniqueID + "/switches/r"));
    }

    [Fact]
    public void UnknownNodeIsAnsweredEmpty()
    {
        // Unknown nodes get empty text, except the forced data read, which answers a single space.
        Assert.Equal("", Site.Call("GetNodeData", "GetOneNodeData", "uniqueid", "nosuchnode"));
        Assert.Equal(" ", Site.Call("GetNodeData", "GetOneNodeDataForce", "uniqueid", "nosuchnode"));
        Assert.Equal("", Site.Call("GetNodeState", "GetOneNodeDevicesStateForce", "uniqueid", "nosuchnode"));
        Assert.Equal("", Site.Call("SetDeviceState", "SetOneDeviceStateImmediately", "uniqueid", "nosuchnode", "deviceno", 1, "value", 1));
        Assert.Equal("", Site.Call("SetSensorCalibration", "SetNodeCalibration", "uniqueid", "nosuchnode", "sensor", 1001, "channel", 0, "jsonstr", "[]"));
    }

    [Fact]
    public void EveryCallIsRecordedInTheApiLog()
    {
        // A quote and a GUID make the parameter unusual and unique, so exactly one log row matches
        // and it must hold the value as given.
        string uniqueid = "logged'" + Guid.NewGuid();
        Site.Call("GetNodeData", "GetSensorAdc", "uniqueid", uniqueid, "sensor", 7, "channel", 2);
        var row = Db.Rows("select AsmxURL, IP, Method, Parameters, WebURL, UseTime from iot_APILog where Parameters like @p0", "uniqueid:" + uniqueid + "%").Single();
        // Parameters are logged as name:value; pairs in call order, each pair ending in a
        // semicolon.
        Assert.Equal(new object[] { "GetNodeData", "127.0.0.1", "GetSensorAdc", "uniqueid:" + uniqueid + ";sensor:7;channel:2;", "middleware.galtavex.example" }, row.Take(5));
        // UseTime holds the local time of the call, within the last minute.
        Assert.InRange((DateTime)row[5], DateTime.Now.AddMinutes(-1), DateTime.Now);
    }
}
