// Two nodes of one LAN bus on loopback: a master and a node, each with its own UdpLanBus.
using Garretor.Distributed.ID;
using Garretor.LanBuses;
using Garretor.TimeSetters;
using Microsoft.Extensions.Logging;
using System.Text;

using var loggerFactory = LoggerFactory.Create(builder => builder.AddConsole());
var logger = loggerFactory.CreateLogger<LanBusBase<ConfigBase<UdpNodeInfo>, UdpNode, UdpNodeInfo>>();

ConfigBase<UdpNodeInfo> Config(string current) => new()
{
    Nodes =
    [
        new() { NodeId = 1, Name = "master", IP = "127.0.0.1", Port = 9001, IsMaster = true, IsCurrent = current == "master" },
        new() { NodeId = 2, Name = "node", IP = "127.0.0.1", Port = 9002, IsCurrent = current == "node" }
    ],
    // the first round trips of a program that is still warming up may take longer than TimeSyncFrequencyTimeout
    TimeSyncRetryTimes = 10
};

// RecordingTimerSetter (stubs/) keeps the time it is given instead of changing this machine's clock.
var nodeTime = new RecordingTimerSetter();
var master = new UdpLanBus(Config("master"), new IncrementIDGenerator(), new RecordingTimerSetter(), logger);
var node = new UdpLanBus(Config("node"), new IncrementIDGenerator(), nodeTime, logger);
foreach (var bus in new[] { master, node })
{
    bus.NewData += (_, e) => Console.WriteLine($"{bus.CurrentNode.Name} received from {e.Node.Name}: {Encoding.UTF8.GetString(e.Data)}");
    bus.Start();
}

await master.SendAsync(Encoding.UTF8.GetBytes("hello, everyone"), includeSender: true);
await node.Nodes["master"].SendAsync(Encoding.UTF8.GetBytes("hello, master"));

for (var i = 0; i < 50 && nodeTime.LastTime == null; i++)
{
    await Task.Delay(100);
}
Console.WriteLine($"node's clock set to the master's: {nodeTime.LastTime?.ToString("HH:mm:ss.fff") ?? "not synced"}");

master.Stop();
node.Stop();
