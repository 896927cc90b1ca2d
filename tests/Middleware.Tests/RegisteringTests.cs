/*
 * Covers module registration through DeviceRegister and DeviceRegisterAll: MAC lookup, gateways
 * listed by an account's area, registering gateways and nodes, undoing a registration, and pushing
 * configurations to a gateway. A registered gateway's HID is what a later node registration names
 * as its gateway. The node then appears in the gateway's Nodeconfiguration list. Configuration is
 * pushed over four v1/h/{gateway}/ topics: sender, sensor_show, relay_show, then nodeid. When one
 * step fails, remove commands undo the steps already sent.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Middleware.Tests;

public class RegisteringTests
{
    [Fact]
    public void ModuleIsLookedUpByMac()
    {
        string mac = Registration.Module(false);
        // ModuleTypeID is made to differ from ID, so the two answer fields cannot be confused.
        Db.Rows("update s30_Module set ModuleTypeID=ID+1000 where MacAddr=@p0", mac);
        var module = Db.Rows("select ID, ModuleTypeID from s30_Module where MacAddr=@p0", mac).Single();
        // The answer is an array; an unknown MAC gives [].
        var answer = Site.Json("DeviceRegister", "GetDeviceInfo", "serialno", mac).AsArray();
        Assert.Equal(module[0].ToString(), (string)answer.Single()["ID"]);
        Assert.Equal(module[1].ToString(), (string)answer.Single()["ModuleTypeID"]);
        Assert.Equal(mac, (string)answer.Single()["MacAddr"]);
        Assert.Equal("[]", Site.Call("DeviceRegister", "GetDeviceInfo", "serialno", "no-such-mac"));
    }

    [Fact]
    public void AccountsGatewaysAreThoseOfItsAreaAndTheAreasUnder()
    {
        string account = Registration.Account();
        int area = Db.Id("select AreaID from iot_User where Account=@p0", account);
        // An area whose code is the account's AreaID with 01 appended must be listed; one with x
        // in front must not.
        int under = Db.Id("insert into Area (AreaCode) values (@p0) returning AreaID", area + "01");
        int other = Db.Id("insert into Area (AreaCode) values (@p0) returning AreaID", "x" + area);
        foreach (int a in new[] { area, under, other })
            Db.Rows("insert into s30_Host (UniqueID, Name, AreaID, Nodeconfiguration) values (@p0, @p1, @p0, '')", a, "host\"" + a);
        var answer = Site.Json("DeviceRegister", "GetAllHost", "strAccount", account).AsArray();
        // Only the account's own area and the one under it come back, in that order.
        Assert.Equal(new[] { area.ToString(), under.ToString() }, answer.Select(h => (string)h["UniqueID"]));
        Assert.Equal("host\"" + area, (string)answer[0]["Name"]);
        Assert.Equal("[]", Site.Call("DeviceRegister", "GetAllHost", "strAccount", "nobody"));
    }

    [Fact]
    public void RegisteringMakesTheGatewayNodesAndTheirConfigurations()
    {
        string account = Registration.Account(), gatewayMac = Registration.Module(true), mac = Registration.Module(false);
        // Node numbers below 10000 are handed out as the highest plus one, so the gateway gets the
        // next number and the node the one after.
        int expected = Db.Id("select coalesce(max(NodeNo), 0) from Node where NodeNo<10000") + 1;
        int gatewayNo = Registration.Regist(gatewayMac, account);
        Assert.Equal(expected, gatewayNo);
        var gateway = Db.Rows("select h.HID, h.UniqueID, m.HID, m.ID, h.ServerID from s30_Host h, s30_Module m where h.ModuleID=m.ID and m.MacAddr=@p0", gatewayMac).Single();
        // The gateway host's UniqueID equals the module's HID.
        Assert.Equal(gateway[2], gateway[1]);
        int nodeNo = Registration.Regist(mac, account, gateway[0].ToString());
        Assert.Equal(expected + 1, nodeNo);

        // UniqueIDs are 10000000 plus the node number, so node 12 becomes 10000012.
        string uid = (10000000 + nodeNo).ToString(), gatewayUid = (10000000 + gatewayNo).ToString();
        var node = Db.Rows("select UniqueID, GatewayNo, NodeHostFlag, Configuration, Actuatorconfiguration, Relayshowconfiguration, Sensorshowconfiguration from Node where NodeNo=@p0", nodeNo).Single();
        // GatewayNo is the gateway's HID.
        Assert.Equal(new object[] { uid, gateway[0], 3 }, node.Take(3));
        string configuration = (string)node[3];
        Assert.Contains("\"groupid\":\"" + uid + "\"", configuration);
        Assert.Contains("\"format\":{\"1001_0\":\"%1s.2\",\"1020_0\":\"%2s.1\",\"e\":\"#es\",\"rtc\":\"0\"}", configuration);
        Assert.Contains("{\"addr\":\"zb/" + mac + "/4\",\"index\":\"2\"", configuration);
        Assert.Equal("[\"%1s\",\"%2s\"]", JsonNode.Parse((string)node[4])["format"]["values"].ToJsonString());
        Assert.Equal("valve", (string)JsonNode.Parse((string)node[5])["relaies"][1]["text"]);
        Assert.Equal("EC", (string)JsonNode.Parse((string)node[6])["sensors"][0]["text"]);
        // Actuators get addresses zb/{mac}/1 and zb/{mac}/2 in DeviceNo order.
        Assert.Equal(new[] { "zb/" + mac + "/1", "zb/" + mac + "/2" }, Db.Rows("select Address from s30_NodeActuator where NodeNo=@p0 order by DeviceNo", nodeNo).Select(r => r[0]));
        // Both new sensors and both actuators link to rows of the gateway host.
        Assert.Equal(2, Db.Id("select count(*) from s30_NodeSensor s, s30_HostSensor h where s.CellID=h.HSID and s.NodeNo=@p0 and h.HID=@p1", nodeNo, gateway[0]));
        Assert.Equal(2, Db.Id("select count(*) from s30_NodeActuator s, s30_HostActuator h where s.ActuatorObjectID=h.HAID and s.NodeNo=@p0 and h.HID=@p1", nodeNo, gateway[0]));
        // The gateway's node list holds the gateway first, then the node, by UniqueID.
        Assert.Equal("{ \"cmd\": \"write\", \"nodes\":[\"" + gatewayUid + "\",\"" + uid + "\"]}", Db.Scalar("select Nodeconfiguration from s30_Host where HID=@p0", gateway[0]));
        // The registered module gets States 2, the gateway's HID and its zb/ address.
        Assert.Equal(new object[] { 2, gateway[0], "zb/" + mac }, Db.Rows("select States, HostID, AllAddr from s30_Module where MacAddr=@p0", mac).Single());
    }

    [Fact]
    public void RegisteringRefusesWhatItCannotPlace()
    {
        string account = Registration.Account(), mac = Registration.Module(false);
        // Refusal codes: unknown account -1, unknown MAC -2, blank gateway -4, and gateway 0 or
        // nonexistent -5.
        Assert.Equal(-1, Registration.Regist(mac, "nobody", "1"));
        Assert.Equal(-2, Registration.Regist("no-such-mac", account, "1"));
        Assert.Equal(-4, Registration.Regist(mac, account, " "));
        Assert.Equal(-5, Registration.Regist(mac, account, "0"));
        Assert.Equal(-5, Registration.Regist(mac, account, int.MaxValue.ToString()));
        Registration.Regist(mac, account, Seed.Node().HID.ToString());
        // After a successful registration, registering the same MAC again is refused with -3.
        Assert.Equal(-3, Registration.Regist(mac, account, "1"));
    }

    [Fact]
    public void UndoingARegistrationFreesTheModule()
    {
        string account = Registration.Account(), mac = Registration.Module(false);
        int nodeNo = Registration.Regist(mac, account, Seed.Node().HID.ToString());
        // Removing answers 1, deletes the node with its sensors and actuators, and resets the
        // module to States 1, HostID 0 and empty AllAddr.
        Assert.Equal("1", Site.Call("DeviceRegister", "RemoveRegisterModule", "macaddress", mac));
        Assert.Equal(0, Db.Id("select count(*) from Node where NodeNo=@p0", nodeNo));
        Assert.Equal(0, Db.Id("select (select count(*) from s30_NodeSensor where NodeNo=@p0) + (select count(*) from s30_NodeActuator where NodeNo=@p0)", nodeNo));
        Assert.Equal(new object[] { 1, 0, "" }, Db.Rows("select States, HostID, AllAddr from s30_Module where MacAddr=@p0", mac).Single());
        Assert.Equal("-1", Site.Call("DeviceRegister", "RemoveRegisterModule", "macaddress", "no-such-mac"));

        // a new-style module that was never registered undoes only itself, not every module with HostID 0
        string gatewayMac = Registration.Module(true), other = Registration.Module(false);
        // Both modules now look unregistered with HostID 0; removing the gateway module must reset
        // only that module.
        Db.Rows("update s30_Module set HostID=0, States=0, AllAddr='zb/x' where MacAddr in (@p0, @p1)", gatewayMac, other);
        Assert.Equal("1", Site.Call("DeviceRegister", "RemoveRegisterModule", "macaddress", gatewayMac));
        Assert.Equal(new object[] { 1, 0, "" }, Db.Rows("select States, HostID, AllAddr from s30_Module where MacAddr=@p0", gatewayMac).Single());
        Assert.Equal(new object[] { 0, 0, "zb/x" }, Db.Rows("select States, HostID, AllAddr from s30_Module where MacAddr=@p0", other).Single());
    }

    [Fact]
    public void ConfigurationIsPushedToTheGatewayStepByStep()
    {
        string account = Registration.Account(), mac = Registration.Module(true);
        int nodeNo = Registration.Regist(mac, account);
        var node = Db.Rows("select Configuration, Actuatorconfiguration, Sensorshowconfiguration, Relayshowconfiguration, h.Nodeconfiguration, h.UniqueID from Node n, s30_Host h where n.GatewayNo=h.HID and NodeNo=@p0", nodeNo).Single();
        Assert.Equal("{\"status\":\"0\"}", Site.Call("DeviceRegister", "SendSensorConfiguration", "nodeno", nodeNo));
        // Pushing by node number and then by MAC publishes the same set twice.
        Assert.Equal("{\"status\":\"0\"}", Site.Call("DeviceRegisterAll", "SendSensorConfiguration", "macaddress", mac));
        string topic = "v1/h/" + node[5] + "/";
        // sender/config gets Configuration and then Actuatorconfiguration on each push, so four
        // messages over the two pushes.
        Assert.Equal(new[] { node[0], node[1], node[0], node[1] }, Broker.Sent(topic + "sender/config"));
        Assert.Equal(new[] { node[2], node[2] }, Broker.Sent(topic + "sensor_show/config"));
        Assert.Equal(new[] { node[3], node[3] }, Broker.Sent(topic + "relay_show/config"));
        Assert.Equal(new[] { node[4], node[4] }, Broker.Sent(topic + "nodeid/config"));
        // A non-numeric node number or an unknown MAC answers status -1.
        Assert.Equal("{\"status\":\"-1\"}", Site.Call("DeviceRegister", "SendSensorConfiguration", "nodeno", "x1"));
        Assert.Equal("{\"status\":\"-1\"}", Site.Call("DeviceRegisterAll", "SendSensorConfiguration", "macaddress", "no-such-mac"));
    }

    [Fact]
    public void AFailingGatewayStepUndoesTheEarlierOnes()
    {
        string account = Registration.Account(), mac = Registration.Module(true);
        int nodeNo = Registration.Regist(mac, account);
        // Broken relay show configuration is still published, but it makes that step fail.
        Db.Rows("update Node set Relayshowconfiguration='not json' where NodeNo=@p0", nodeNo);
        int gateway = Db.Id("select HID from s30_Module where MacAddr=@p0", mac);
        Assert.Equal("{\"status\":\"-1\"}", Site.Call("DeviceRegister", "SendSensorConfiguration", "nodeno", nodeNo));
        string topic = "v1/h/" + gateway + "/", remove = "{\"cmd\":\"remove\",\"index\":\"";
        // After the two configurations, sender/config gets removes for index 6000000 plus the node
        // number and for the node number itself; node 12 would give 6000012 and 12.
        Assert.Equal(new[] { remove + (6000000 + nodeNo) + "\"}", remove + nodeNo + "\"}" }, Broker.Sent(topic + "sender/config").Skip(2));
        Assert.Equal(remove + nodeNo + "\"}", Broker.Sent(topic + "sensor_show/config").Last());
        Assert.Equal(new[] { "not json", remove + nodeNo + "\"}" }, Broker.Sent(topic + "relay_show/config"));
        // The nodeid step comes after the failing one and is never sent.
        Assert.Empty(Broker.Sent(topic + "nodeid/config"));
    }

    [Fact]
    public void RemovingANodeTakesItOffItsGateway()
    {
        string account = Registration.Account(), gatewayMac = Registration.Module(true), mac = Registration.Module(false);
        int gatewayNo = Registration.Regist(gatewayMac, account);
        var gateway = Db.Rows("select HID, UniqueID from s30_Host where UniqueID=(select HID from s30_Module where MacAddr=@p0)", gatewayMac).Single();
        int nodeNo = Registration.Regist(mac, account, gateway[0].ToString());
        Assert.Equal("{\"status\":\"1\"}", Site.Call("DeviceRegister", "RemoveRegister", "nodeno", nodeNo));
        string topic = "v1/h/" + gateway[1] + "/", remove = "{\"cmd\":\"remove\",\"index\":\"";
        // The gateway's node list is rewritten without the removed node, leaving only the gateway.
        Assert.Equal("{ \"cmd\": \"write\", \"nodes\":[\"" + (10000000 + gatewayNo) + "\"]}", Assert.Single(Broker.Sent(topic + "nodeid/config")));
        // The same two sender removes as on a failed push, one per configuration.
        Assert.Equal(new[] { remove + (6000000 + nodeNo) + "\"}", remove + nodeNo + "\"}" }, Broker.Sent(topic + "sender/config"));
        Assert.Equal(remove + nodeNo + "\"}", Assert.Single(Broker.Sent(topic + "relay_show/config")));
        Assert.Equal(remove + nodeNo + "\"}", Assert.Single(Broker.Sent(topic + "sensor_show/config")));
        // A node number with no node answers status -1.
        Assert.Equal("{\"status\":\"-1\"}", Site.Call("DeviceRegister", "RemoveRegister", "nodeno", Seed.Node().NodeNo + 5));
    }
}
