/*
 * Tests UdpLanBus by running several buses in one process on loopback ports that were free a
 * moment earlier. Each started bus logs, in one queue per bus, every NewData raised by the bus and
 * by each of its nodes. WaitUntil polls those queues until the expected datagrams have arrived.
 * The tests cover config checks, broadcast and targeted sends, the largest payload, clock sync
 * from the master, and releasing the port on Stop.
 */
using Garretor.Distributed.ID;
using Garretor.LanBuses;
using Garretor.TimeSetters;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

public class UdpLanBusTests
{
    private static int[] FreePorts(int count)
    {
        // All sockets are open at the same time, so binding each to port 0 makes the OS pick
        // distinct ports. They are closed so that the buses can bind them.
        var clients = Enumerable.Range(0, count).Select(_ => new UdpClient(new IPEndPoint(IPAddress.Loopback, 0))).ToList();
        var ports = clients.Select(c => ((IPEndPoint)c.Client.LocalEndPoint).Port).ToArray();
        clients.ForEach(c => c.Close());
        return ports;
    }

    /// <summary>
    /// Node i is named "n"+i and has NodeId i+1. Node 0 is the master, and the node at index
    /// current is the bus's own node.
    /// </summary>
    private static ConfigBase<UdpNodeInfo> Config(int[] ports, int current) => new ConfigBase<UdpNodeInfo>
    {
        Nodes = ports.Select((port, i) => new UdpNodeInfo
        {
            NodeId = i + 1, Name = "n" + i, IP = "127.0.0.1", Port = port, IsMaster = i == 0, IsCurrent = i == current
        }).ToList(),
        TimeSyncFrequencyTimeout = 1000,
        TimeSyncRetryTimes = 10
    };

    private static UdpLanBus Bus(ConfigBase<UdpNodeInfo> config, ITimerSetter setter = null) =>
        new UdpLanBus(config, new IncrementIDGenerator(), setter ?? new RecordingTimerSetter(), null);

    /// <summary>Starts one bus per port; each records "bus|node sender:text" for every NewData it raises.</summary>
    private static (UdpLanBus[] buses, ConcurrentQueue<string>[] received) StartBuses(int count)
    {
        var ports = FreePorts(count);
        var buses = Enumerable.Range(0, count).Select(i => Bus(Config(ports, i))).ToArray();
        var received = buses.Select(_ => new ConcurrentQueue<string>()).ToArray();
        for (var i = 0; i < count; i++)
        {
            var queue = received[i];
            // Decodes only the segment's Offset and Count range, so the test sees exactly the
            // payload bytes.
            string Text(IReceiveResult<UdpNode> e) => e.Node.Name + ":" + Encoding.ASCII.GetString(e.Data.Array, e.Data.Offset, e.Data.Count);
            buses[i].NewData += (s, e) => queue.Enqueue("bus " + Text(e));
            foreach (var node in buses[i].Nodes)
            {
                // A node event raised with a different sender gets a suffix, so the equality
                // asserts fail on it.
                node.NewData += (s, e) => queue.Enqueue("node " + Text(e) + (s == node ? "" : " wrong sender"));
            }
            buses[i].Start();
        }
        return (buses, received);
    }

    private static async Task WaitUntil(Func<bool> condition)
    {
        // Gives up after 500 polls of 10 ms, about five seconds, and then fails through the final
        // assert.
        for (var i = 0; i < 500 && !condition(); i++)
        {
            await Task.Delay(10);
        }
        Assert.True(condition());
    }

    [Fact]
    public void ConfigIsReadAndBadConfigRefused()
    {
        // Ports 1 to 3 are never bound because Start is not called, so they only have to show up
        // in EndPoint.
        var bus = Bus(Config(new[] { 1, 2, 3 }, 1));
        Assert.Equal("n1", bus.CurrentNode.Name);
        Assert.Equal("n0", bus.MasterNode.Name);
        Assert.Equal(3, bus.Nodes["n2"].EndPoint.Port);

        Assert.Throws<ArgumentNullException>(() => Bus(null));
        // In order: a duplicate NodeId, a duplicate name, two masters, no master, two current
        // nodes and no current node.
        var refused = new List<Action<List<UdpNodeInfo>>>
        {
            nodes => nodes[1].NodeId = 1,
            nodes => nodes[1].Name = "n0",
            nodes => nodes[1].IsMaster = true,
            nodes => nodes[0].IsMaster = false,
            nodes => nodes[0].IsCurrent = true,
            nodes => nodes[1].IsCurrent = false
        };
        foreach (var change in refused)
        {
            var config = Config(new[] { 1, 2 }, 1);
            change(config.Nodes);
            // xUnit's Assert.Throws matches the exact type, so each of these must fail with a
            // plain Exception, not a subclass.
            Assert.Throws<Exception>(() => Bus(config));
        }
    }

    [Fact]
    public async Task BroadcastReachesOthersAndSenderOnlyWhenIncluded()
    {
        var (buses, received) = StartBuses(3);
        Assert.True(await buses[1].SendAsync(Encoding.ASCII.GetBytes("one")));
        // Offset 1 and count 3 send "two" out of "xtwox". The flag includes the sender, so bus n1
        // logs "two" but not "one".
        Assert.True(await buses[1].SendAsync(Encoding.ASCII.GetBytes("xtwox"), 1, 3, true));

        var expected = new[] { "bus n1:one", "node n1:one", "bus n1:two", "node n1:two" };
        // Each bus logs two entries per datagram, one from the bus event and one from the node
        // event, hence the 2.
        await WaitUntil(() => received.All(q => q.Count(r => r.EndsWith("two")) == 2));
        Assert.Equal(expected, received[0]);
        Assert.Equal(expected.Skip(2), received[1]);
        Assert.Equal(expected, received[2]);
        Array.ForEach(buses, b => b.Stop());
    }

    [Fact]
    public async Task SendToOneNodeReachesOnlyThatNode()
    {
        var (buses, received) = StartBuses(3);
        // Offset 2 and count 3 send "one" out of "xxonex", to n2 only.
        Assert.True(await buses[1].Nodes["n2"].SendAsync(Encoding.ASCII.GetBytes("xxonex"), 2, 3));
        Assert.True(await buses[1].SendToAsync(buses[1].Nodes["n2"], Encoding.ASCII.GetBytes("two")));
        // "end" goes to every bus, sender included. Once it has arrived everywhere, the absence of
        // "one" and "two" on n0 and n1 shows those two sends reached only n2.
        Assert.True(await buses[1].SendAsync(Encoding.ASCII.GetBytes("end"), true));

        await WaitUntil(() => received.All(q => q.Count(r => r.EndsWith("end")) == 2));
        Assert.Equal(new[] { "bus n1:end", "node n1:end" }, received[0]);
        Assert.Equal(new[] { "bus n1:end", "node n1:end" }, received[1]);
        Assert.Equal(new[] { "bus n1:one", "node n1:one", "bus n1:two", "node n1:two", "bus n1:end", "node n1:end" }, received[2]);
        Array.ForEach(buses, b => b.Stop());
    }

    [Fact]
    public async Task PacketOfMaxDataSizeArrives()
    {
        var (buses, received) = StartBuses(2);
        // The payload is one byte less than the maximum because the bus adds a one-byte packet
        // type header.
        var data = new byte[buses[0].GetMaxDataSize() - 1]; // 1字节包类型头
        Assert.True(await buses[0].SendToAsync(buses[0].Nodes["n1"], data));

        await WaitUntil(() => received[1].Count == 2);
        // ASCII decodes each zero byte to one character, so the logged text length minus the
        // prefix equals the byte count.
        Assert.Equal(data.Length, received[1].First().Length - "bus n0:".Length);
        Array.ForEach(buses, b => b.Stop());
    }

    [Fact]
    public async Task NodeTakesMasterTime()
    {
        var ports = FreePorts(2);
        var masterSetter = new RecordingTimerSetter();
        var nodeSetter = new RecordingTimerSetter();
        var master = Bus(Config(ports, 0), masterSetter);
        var node = Bus(Config(ports, 1), nodeSetter);
        master.Start();
        node.Start();

        await WaitUntil(() => nodeSetter.LastTime != null);
        // Only the node's setter is called, with a time from the last five seconds. The master
        // never sets its own clock.
        Assert.InRange(nodeSetter.LastTime.Value, DateTime.Now.AddSeconds(-5), DateTime.Now);
        Assert.Null(masterSetter.LastTime);
        node.Stop();
        master.Stop();
    }

    [Fact]
    public async Task NoTimeSetWithoutMaster()
    {
        var setter = new RecordingTimerSetter();
        // Node n0, the master, is never started, so nothing answers the time sync during the
        // second of waiting.
        var node = Bus(Config(FreePorts(2), 1), setter);
        node.Start();

        await Task.Delay(1000);
        Assert.Null(setter.LastTime);
        node.Stop();
    }

    [Fact]
    public void StopFreesThePort()
    {
        var ports = FreePorts(1);
        var bus = Bus(Config(ports, 0));
        bus.Start();
        // While the bus holds the port, a second bind fails. After Stop the same bind succeeds.
        Assert.Throws<SocketException>(() => new UdpClient(new IPEndPoint(IPAddress.Loopback, ports[0])));
        bus.Stop();
        new UdpClient(new IPEndPoint(IPAddress.Loopback, ports[0])).Close();
    }
}
