/*
 * Drives a node's relays, LED, error masks, calibration and camera through the SetDeviceState,
 * SetSensorCalibration, GetHostCam and GetNodeState services. Each test checks the message the
 * call publishes, the rows it writes and what later state reads report. Relay commands go to the
 * node's switch/w or switches/w topic, mask clears to the gateway's v1/h/{hostunique}/cmd topic,
 * and calibration to the node's cali topic. The first test also shows a pending getNodeChange call
 * being answered by the switch it waits for.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Middleware.Tests;

public class DrivingTests
{
    [Fact]
    public void SwitchingOneRelayIsLoggedSentAndReported()
    {
        var node = Seed.Node();
        // A fresh node reports eight relays, all at 0.
        Assert.Equal("[\"0\",\"0\",\"0\",\"0\",\"0\",\"0\",\"0\",\"0\"]", Site.Json("GetNodeState", "GetOneNodeDevicesStateForce", "uniqueid", node.UniqueID)["data"]["values"].ToJsonString());
        // getNodeChange blocks until a change arrives, so it runs on another thread. The
        // one-second sleep lets it start waiting before the switch happens.
        var waiting = Task.Run(() => Site.Call("GetNodeState", "getNodeChange", "nodeunique", node.UniqueID, "id", "s1"));
        Thread.Sleep(1000);
        // Relay 5 is switched on; the message addresses it as r/5 with the value as a string.
        var answer = Site.Json("SetDeviceState", "SetOneDeviceStateImmediately", "uniqueid", node.UniqueID, "deviceno", 5, "value", 1);
        Assert.Equal("0", (string)answer["data"]["status"]);
        Assert.Equal("{\"addr\":\"r/5\",\"value\":\"1\"}", Assert.Single(Broker.Sent("v1/n/" + node.UniqueID + "/switch/w")));
        // Single() requires exactly one ControlLog row for the switch.
        Assert.Equal(new object[] { 0, 5, 1, 2, 2 }, Db.Rows("select ILogType, DeviceNo, StartType, EndType, SendState from ControlLog where UniqueID=@p0", node.UniqueID).Single());
        // Parameters are logged as name:value; pairs starting with uniqueid. AsmxURL narrows the
        // match to the SetDeviceState call, leaving out the GetNodeState reads.
        Assert.Equal("SetOneDeviceStateImmediately", Db.Scalar("select Method from iot_APILog where AsmxURL='SetDeviceState' and Parameters like @p0", "uniqueid:" + node.UniqueID + ";%"));
        string values = "[\"0\",\"0\",\"0\",\"0\",\"1\",\"0\",\"0\",\"0\"]";
        // Both the forced read and the waiting getNodeChange see the fifth value set to 1.
        Assert.Equal(values, Site.Json("GetNodeState", "GetOneNodeDevicesStateForce", "uniqueid", node.UniqueID)["data"]["values"].ToJsonString());
        Assert.Equal(values, JsonNode.Parse(waiting.Result)["data"]["values"].ToJsonString());
    }

    [Fact]
    public void LedColourGoesToTheActuatorsSecondAddress()
    {
        var node = Seed.Node();
        // The colour has surrounding spaces, which are trimmed before sending.
        var answer = Site.Json("SetDeviceState", "LedCtr", "uniqueid", node.UniqueID, "deviceno", 2, "value", " FF8800 ");
        Assert.Equal("0", (string)answer["data"]["status"]);
        // LEDs use the led/ prefix instead of r/. len is 3 for the six hex digits FF8800.
        Assert.Equal("{\"addr\":\"led/2\",\"value\":\"FF8800\",\"len\":\"3\"}", Assert.Single(Broker.Sent("v1/n/" + node.UniqueID + "/switch/w")));
        // The LED command is logged with StartType 0, where the relay switch above logs 1.
        Assert.Equal(0, Db.Id("select StartType from ControlLog where UniqueID=@p0", node.UniqueID));
    }

    [Fact]
    public void SwitchingAllRelaysSendsTheValues()
    {
        var node = Seed.Node();
        // value is the eight quoted states without brackets; the service wraps them into the
        // values array it sends.
        Assert.Equal("{\"status\":\"0\"}", Site.Call("SetDeviceState", "SetDevicesStateImmediately", "uniqueid", node.UniqueID, "value", "\"1\",\"1\",\"0\",\"0\",\"1\",\"0\",\"0\",\"1\""));
        Assert.Equal("{\"values\":[\"1\",\"1\",\"0\",\"0\",\"1\",\"0\",\"0\",\"1\"]}", Assert.Single(Broker.Sent("v1/n/" + node.UniqueID + "/switches/w")));
        // The stored state then matches the values sent.
        Assert.Equal("[\"1\",\"1\",\"0\",\"0\",\"1\",\"0\",\"0\",\"1\"]", Site.Json("GetNodeState", "GetOneNodeDevicesStateForce", "uniqueid", node.UniqueID)["data"]["values"].ToJsonString());
    }

    [Fact]
    public void ClearingAWholeGatewaysMaskGoesToTheGateway()
    {
        var node = Seed.Node();
        // sensorno 0 with channel 0 clears the whole gateway, so addr is empty and the command
        // goes to the host topic.
        Assert.Equal("{\"status\":\"0\"}", Site.Call("SetDeviceState", "ClearMask", "nodeuniqueid", node.UniqueID, "sensorno", 0, "channel", 0));
        Assert.Equal("{\"cmd\":\"err\",\"op\":\"clear\",\"addr\":\"\"}", Assert.Single(Broker.Sent("v1/h/" + node.HostUnique + "/cmd")));
    }

    [Fact]
    public void ClearingAModulesActuatorsOrSensorsMaskNamesItsAddress()
    {
        var node = Seed.Node();
        // sensorno 0 with channel -100 targets the node's module, giving addr all/{NodeNo}.
        Site.Call("SetDeviceState", "ClearMask", "nodeuniqueid", node.UniqueID, "sensorno", 0, "channel", -100);
        // sensorno -1 selects an actuator, so channel 6 becomes r/6.
        Site.Call("SetDeviceState", "ClearMask", "nodeuniqueid", node.UniqueID, "sensorno", -1, "channel", 6);
        // A sensor type and channel resolve to the node's address for that sensor: type 1020,
        // channel 0 is s/2.
        Site.Call("SetDeviceState", "ClearMask", "nodeuniqueid", node.UniqueID, "sensorno", 1020, "channel", 0);
        // Type 1020 has no channel 7, so the answer is empty and nothing is sent. That is why only
        // three addresses are listed below.
        Assert.Equal("", Site.Call("SetDeviceState", "ClearMask", "nodeuniqueid", node.UniqueID, "sensorno", 1020, "channel", 7));
        var addresses = Broker.Sent("v1/h/" + node.HostUnique + "/cmd").Select(m => (string)JsonNode.Parse(m)["addr"]);
        Assert.Equal(new[] { "all/" + node.NodeNo, "r/6", "s/2" }, addresses);
    }

    [Fact]
    public void CalibrationIsSentAndSaved()
    {
        var node = Seed.Node();
        // The points for sensor 1001 channel 0 go to the node's cali topic under its address s/1.
        var answer = Site.Json("SetSensorCalibration", "SetNodeCalibration", "uniqueid", node.UniqueID, "sensor", 1001, "channel", 0, "jsonstr", "[{\"x\":\"1\",\"y\":\"2\"}]");
        Assert.Equal("0", (string)answer["data"]["status"]);
        string sent = "{\"addr\":\"s/1\",\"cali\":[{\"x\":\"1\",\"y\":\"2\"}]}";
        Assert.Equal(sent, Assert.Single(Broker.Sent("v1/n/" + node.UniqueID + "/cali")));
        // The same points also become the gateway sensor's DefaultMarket.
        Assert.Equal("[{\"x\":\"1\",\"y\":\"2\"}]", Db.Scalar("select DefaultMarket from s30_HostSensor where HID=@p0 and SensorNo=1001", node.HID));
        // The calibration row keeps the full message that was sent.
        Assert.Equal(new object[] { 1001, 0, "s/1", sent }, Db.Rows("select SensorID, Channel, Address, CalibrationText from s30_UserNodeCalibration where NodeNo=@p0", node.NodeNo).Single());
    }

    [Fact]
    public void CalibrationKeepsTheDefaultPointsItDoesNotGive()
    {
        var node = Seed.Node();
        // Two default points are preset for sensor 1020.
        Db.Rows("update s30_HostSensor set DefaultMarket='[{\"x\":\"1\",\"y\":\"1\"},{\"x\":\"2\",\"y\":\"2\"}]' where HID=@p0 and SensorNo=1020", node.HID);
        // Points merge by position, and an empty object keeps the default at that place. So
        // [{},p2,p3] over [d1,d2] gives [d1,p2,p3], and both the stored and the sent list show
        // that result.
        Site.Call("SetSensorCalibration", "SetNodeCalibration", "uniqueid", node.UniqueID, "sensor", 1020, "channel", 0, "jsonstr", "[{},{\"x\":\"5\",\"y\":\"6\"},{\"x\":\"7\",\"y\":\"8\"}]");
        string merged = "[{\"x\":\"1\",\"y\":\"1\"},{\"x\":\"5\",\"y\":\"6\"},{\"x\":\"7\",\"y\":\"8\"}]";
        Assert.Equal(merged, Db.Scalar("select DefaultMarket from s30_HostSensor where HID=@p0 and SensorNo=1020", node.HID));
        Assert.Equal("{\"addr\":\"s/2\",\"cali\":" + merged + "}", Assert.Single(Broker.Sent("v1/n/" + node.UniqueID + "/cali")));
    }

    [Fact]
    public void CameraPictureComesAsHex()
    {
        var node = Seed.Node();
        // The picture is requested with an img command on the node's cmd topic and answered as
        // uppercase hex. FFD8 and FFD9 are the JPEG start and end markers.
        string hex = Site.Call("GetHostCam", "GetImgHexStr", "uniqueid", node.UniqueID, "camdev", "cam1");
        Assert.StartsWith("FFD8", hex);
        Assert.EndsWith("FFD9", hex);
        Assert.Equal("img", (string)JsonNode.Parse(Assert.Single(Broker.Sent("v1/n/" + node.UniqueID + "/cmd")))["cmd"]);
    }
}
