/*
 * Exercises the ControlRule service end to end. Each test seeds a node, calls a service method,
 * then checks the JSON answer, the s30_ControlAction row and the message on the node's
 * v1/n/{uniqueid}/t topic. The rule-setting tests check that device numbers become relay addresses
 * such as r/1, and that the stored Configuration is the same text that was sent. The delete,
 * enable and list tests work on rows inserted directly through the rule helper. The refusal test
 * shows that a rule which fails is still published once and then no row is left for the node.
 */
using System.Text.Json.Nodes;
using Xunit;

namespace Middleware.Tests;

public class ControlRuleTests
{
    /// <summary>
    /// The answer every successful ControlRule call here returns; the failing calls in these tests
    /// answer status -1 instead.
    /// </summary>
    const string ok = "{\"status\":\"0\"}";

    /// <summary>
    /// Inserts a control action with Mtype 1 and Tmplid 0 and returns its generated ID. Tests that
    /// only list, delete or enable rules can then skip a Set call.
    /// </summary>
    static int rule(SeededNode node, string deviceNos, string configuration)
    {
        return Db.Id("insert into s30_ControlAction (NodeUnique, DeviceNos, Mtype, Tmplid, Configuration) values (@p0, @p1, 1, 0, @p2) returning ID", node.UniqueID, deviceNos, configuration);
    }

    /// <summary>
    /// Reads the Configuration by node alone. This works because every test that calls it seeds a
    /// fresh node and gives it a single rule.
    /// </summary>
    static string storedConfiguration(string uniqueid)
    {
        return (string)Db.Scalar("select Configuration from s30_ControlAction where NodeUnique=@p0", uniqueid);
    }

    [Fact]
    public void FertigationTemplatesAreTheNodesOwn()
    {
        var node = Seed.Node();
        // Each template's content holds a quote, a backslash and a newline, so the answer must
        // escape them and the parsed text must come back unchanged.
        int[] ids = Enumerable.Range(1, 3).Select(i => Db.Id("insert into s30_ControlRuleTemplate (TemplateID, ContentText) values (@p0, @p1) returning ID", "T" + i, "say \"" + i + "\" \\\n")).ToArray();
        // Ruletemplates is a comma-delimited ID list with leading and trailing commas. Only the
        // first and third IDs are listed, so the second template must be left out.
        Db.Rows("update Node set Ruletemplates=@p0 where NodeNo=@p1", "," + ids[0] + "," + ids[2] + ",", node.NodeNo);
        var answer = Site.Json("ControlRule", "getShuiFeiTemplates", "nodeunique", node.UniqueID).AsArray();
        // Order() keeps the check independent of the row order the service returns.
        Assert.Equal(new[] { ids[0].ToString(), ids[2].ToString() }, answer.Select(t => (string)t["ID"]).Order());
        Assert.Equal("T3", (string)answer.Single(t => (string)t["ID"] == ids[2].ToString())["TemplateID"]);
        Assert.Equal("say \"3\" \\\n", (string)answer.Single(t => (string)t["ID"] == ids[2].ToString())["ContentText"]);
    }

    [Fact]
    public void FertigationRuleNamesItsValvesAndProbes()
    {
        var node = Seed.Node();
        // Relays 1 and 2, relay 3 and relay 4 each get their own device type, and all others get
        // type 0. The rule must then put relays 1, 2 and 3 in DeviceNos and relay 4 in DeviceNosU.
        Db.Rows("update s30_NodeActuator set DeviceType=case when DeviceNo<3 then -501 when DeviceNo=3 then -503 when DeviceNo=4 then -502 else 0 end where NodeNo=@p0", node.NodeNo);
        // Times arrive as HH:MM text; the start 06:30 is stored as [6,30] in itime_start.
        Assert.Equal(ok, Site.Call("ControlRule", "SetShuiFeiRule_V3", "nodeunique", node.UniqueID, "time_start_show", "06:30", "time_stop_show", "07:45",
            "icmd_in", "[1,0,1]", "icmd_out", "[1]", "fec", "1.5", "fph", "6.5", "tmplid", 2));
        var row = Db.Rows("select ID, DeviceNos, DeviceNosU, Configuration from s30_ControlAction where NodeUnique=@p0", node.UniqueID).Single();
        // Skip(1).Take(2) compares DeviceNos and DeviceNosU, each ending in a comma.
        Assert.Equal(new object[] { "1,2,3,", "4," }, row.Skip(1).Take(2));
        // The stored Configuration and the only message on the node's t topic must be identical
        // text.
        Assert.Equal((string)row[3], Assert.Single(Broker.Sent("v1/n/" + node.UniqueID + "/t")));
        var configuration = JsonNode.Parse((string)row[3]);
        // No probe addresses were passed, so s/1 and s/2 come from the seeded node's sensors.
        Assert.Equal("s/1", (string)configuration["faddr_ec"]);
        Assert.Equal("s/2", (string)configuration["faddr_ph"]);
        Assert.Equal("[\"r/1\",\"r/2\",\"r/3\"]", configuration["iaddr_in"].ToJsonString());
        Assert.Equal("[\"r/4\"]", configuration["iaddr_out"].ToJsonString());
        // src_show and des_show name the first _in relay and the _out relay as relay1 and relay4.
        Assert.Equal("relay1", (string)configuration["src_show"]);
        Assert.Equal("relay4", (string)configuration["des_show"]);
        Assert.Equal("[6,30]", configuration["itime_start"].ToJsonString());
        // index is the new row's own ID as a string, so the row has to exist before the
        // configuration is built.
        Assert.Equal(row[0].ToString(), (string)configuration["index"]);
    }

    [Fact]
    public void TimingRuleIsStoredAndSent()
    {
        var node = Seed.Node();
        // devicenos 1,2 must become iaddr r/1,r/2, and the JSON array parameters are copied into
        // the configuration as given.
        Assert.Equal(ok, Site.Call("ControlRule", "SetRuleTiming_V3", "uniqueid", node.UniqueID, "devicenos", "1,2", "mtype", 1, "tmplid", 3,
            "icmd", "[1,0]", "ispn", "[10,20]", "idays", "[1,2,3]", "itime", "[[8,0]]"));
        int id = Db.Id("select ID from s30_ControlAction where NodeUnique=@p0", node.UniqueID);
        // Exact text, including key order: mtype, tmplid, index, iaddr, then the schedule and
        // command arrays. mtype and tmplid end up as strings although they were passed as numbers.
        string expected = "{\"mtype\":\"1\",\"tmplid\":\"3\",\"index\":\"" + id + "\",\"iaddr\":[\"r/1\",\"r/2\"],\"idays\":[1,2,3],\"itime\":[[8,0]],\"icmd\":[1,0],\"ispn\":[10,20]}";
        Assert.Equal(expected, storedConfiguration(node.UniqueID));
        Assert.Equal(expected, Assert.Single(Broker.Sent("v1/n/" + node.UniqueID + "/t")));
    }

    [Fact]
    public void TriggerRulesAreStoredAndSent()
    {
        var node = Seed.Node();
        // One condition group (fssr, icmp, fvl, ilgc) and two device sets: devicenos become idev
        // and devices_ideu becomes ideu, each with its own icmd and ispn arrays.
        Assert.Equal(ok, Site.Call("ControlRule", "SetRuleTriggerOne_V3", "uniqueid", node.UniqueID, "devicenos", "1", "mtype", 1, "tmplid", 0, "icmd", "[1]", "ispn", "[5]",
            "fssr", "[\"s/1\"]", "nodesensors", "1001_0", "icmp", "[1]", "fvl", "[2.5]", "ilgc", "[0]", "devices_ideu", "2", "icmdu", "[0]", "ispnu", "[6]"));
        int id = Db.Id("select ID from s30_ControlAction where NodeUnique=@p0", node.UniqueID);
        // nodesensors does not appear in the configuration; only the listed keys do, in this
        // order.
        Assert.Equal("{\"mtype\":\"1\",\"tmplid\":\"0\",\"index\":\"" + id + "\",\"fssr\":[\"s/1\"],\"icmp\":[1],\"fvl\":[2.5],\"ilgc\":[0],\"idev\":[\"r/1\"],\"ideu\":[\"r/2\"],\"icmd\":[1],\"ispn\":[5],\"icmdu\":[0],\"ispnu\":[6]}",
            storedConfiguration(node.UniqueID));

        var other = Seed.Node();
        // The Two variant adds a second condition group stored under _u keys. Empty strings such
        // as devices_ideu or ilgcu become empty arrays, and devicenos 3,1 keeps its order as
        // r/3,r/1.
        Assert.Equal(ok, Site.Call("ControlRule", "SetRuleTriggerTwo_V3", "uniqueid", other.UniqueID, "devicenos", "3,1", "mtype", 2, "tmplid", 0, "icmd", "[1,1]", "ispn", "[5]",
            "fssr", "[\"s/1\"]", "nodesensors", "1001_0", "icmp", "[1]", "fvl", "[2.5]", "ilgc", "[0]", "devices_ideu", "", "icmdu", "", "ispnu", "",
            "fssru", "[\"s/2\"]", "nodesensorsu", "1020_0", "icmpu", "[2]", "fvlu", "[7]", "ilgcu", ""));
        var configuration = JsonNode.Parse(storedConfiguration(other.UniqueID));
        Assert.Equal("[\"r/3\",\"r/1\"]", configuration["idev"].ToJsonString());
        Assert.Equal("[]", configuration["ideu"].ToJsonString());
        Assert.Equal("[\"s/2\"]", configuration["fssr_u"].ToJsonString());
        Assert.Equal("[]", configuration["ilgc_u"].ToJsonString());
        Assert.Equal(storedConfiguration(other.UniqueID), Assert.Single(Broker.Sent("v1/n/" + other.UniqueID + "/t")));
    }

    [Fact]
    public void TriggerRuleTheNodeRefusesIsDeletedAgain()
    {
        var node = Seed.Node();
        // fssr is not JSON, and the call answers status -1.
        Assert.Equal("{\"status\":\"-1\"}", Site.Call("ControlRule", "SetRuleTriggerOne_V3", "uniqueid", node.UniqueID, "devicenos", "1", "mtype", 1, "tmplid", 0, "icmd", "[1]", "ispn", "[5]",
            "fssr", "not json", "nodesensors", "", "icmp", "[1]", "fvl", "[1]", "ilgc", "[0]", "devices_ideu", "", "icmdu", "", "ispnu", ""));
        // One message still goes out on the node's topic. The count of zero afterwards shows the
        // rule row was deleted again.
        Assert.Single(Broker.Sent("v1/n/" + node.UniqueID + "/t"));
        Assert.Equal(0, Db.Id("select count(*) from s30_ControlAction where NodeUnique=@p0", node.UniqueID));
    }

    [Fact]
    public void RulesAreListedForTheNodeOrForOneRelay()
    {
        var node = Seed.Node();
        int first = rule(node, "1,2", "{}"), second = rule(node, "3", "{}");
        // deviceno 0 lists every rule of the node.
        var all = Site.Json("ControlRule", "GetCtrRules_V3", "uniqueid", node.UniqueID, "deviceno", 0).AsArray();
        Assert.Equal(new[] { first, second }, all.Select(r => (int)r["ID"]).Order());
        // deviceno 2 matches only the rule whose DeviceNos includes 2, not the rule for relay 3.
        var one = Site.Json("ControlRule", "GetCtrRules_V3", "uniqueid", node.UniqueID, "deviceno", 2).AsArray();
        Assert.Equal("1,2", (string)Assert.Single(one)["DeviceNos"]);
    }

    [Fact]
    public void DeletingARuleRemovesItFromTheNode()
    {
        var node = Seed.Node();
        int id = rule(node, "1", "{}");
        // Delete takes only the rule ID, yet the remove command reaches the right node topic, so
        // the node comes from the row.
        Assert.Equal(ok, Site.Call("ControlRule", "DeleteCtrRule_V3", "index", id));
        Assert.Equal("{\"cmd\":\"remove\",\"index\":\"" + id + "\"}", Assert.Single(Broker.Sent("v1/n/" + node.UniqueID + "/t")));
        Assert.Equal(0, Db.Id("select count(*) from s30_ControlAction where ID=@p0", id));
        // A second delete finds no row and answers status -1.
        Assert.Equal("{\"status\":\"-1\"}", Site.Call("ControlRule", "DeleteCtrRule_V3", "index", id));
    }

    [Fact]
    public void EnablingARuleSetsItsStartFlag()
    {
        var node = Seed.Node();
        // The Configuration is stored with spaces. The published text is compact with start_flag
        // appended as a string, which shows the JSON is parsed and re-serialised rather than
        // edited as text.
        int id = rule(node, "1", "{\"mtype\": \"1\", \"index\": \"7\"}");
        Assert.Equal(ok, Site.Call("ControlRule", "EnableRule", "index", id, "startflag", 1));
        Assert.Equal("{\"mtype\":\"1\",\"index\":\"7\",\"start_flag\":\"1\"}", Assert.Single(Broker.Sent("v1/n/" + node.UniqueID + "/t")));
        // The StartFlag column is set to the same value that was sent.
        Assert.Equal(1, Db.Id("select StartFlag from s30_ControlAction where ID=@p0", id));
    }

    [Fact]
    public void GatewaysNodesAreListedWithTheirSensors()
    {
        var node = Seed.Node();
        // The second node shares the first node's gateway HID, so that gateway has two nodes.
        var other = Seed.Node(node.HID);
        // Asking with one node's number returns every node on its gateway.
        var answer = Site.Json("ControlRule", "getInHostDevices", "nodeno", other.NodeNo).AsArray();
        Assert.Equal(new[] { node.UniqueID, other.UniqueID }, answer.Select(n => (string)n["UniqueID"]).Order());
        var devices = answer.Single(n => (string)n["UniqueID"] == other.UniqueID)["Devices"].AsArray();
        // Each node carries its sensors with addresses s/1 to s/3, and s/2 reports DeviceTypeNo
        // 1020 as text.
        Assert.Equal(new[] { "s/1", "s/2", "s/3" }, devices.Select(d => (string)d["Address"]).Order());
        Assert.Equal("1020", (string)devices.Single(d => (string)d["Address"] == "s/2")["DeviceTypeNo"]);
    }
}
