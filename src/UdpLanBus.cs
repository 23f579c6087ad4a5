/*
 * Carries the bus's packets between the configured nodes as UDP datagrams, using one socket per
 * bus that is bound to the current node's own IP and port. Start binds that socket and starts a
 * receive loop that runs until Stop closes the socket. Each incoming datagram is matched to a
 * configured node by its source address, copied into a pooled packet and handed to OnNewData.
 * Outgoing packets go out through the same socket, so peers see them coming from the sender's
 * configured endpoint, which is what their own receive loops match on.
 */
using Garretor.Distributed.ID;
using Garretor.TimeSetters;
using Microsoft.Extensions.Logging;
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Garretor.LanBuses
{
    public class UdpNodeInfo : NodeInfo
    {
        /// <summary>
        /// 节点IP
        /// </summary>
        public string IP { get; set; }
        /// <summary>
        /// 节点端口
        /// </summary>
        public int Port { get; set; }
    }

    public class UdpNode : NodeBase<UdpNode, UdpNodeInfo>
    {
        /// <summary>
        /// Built on first read and cached, so later changes to NodeInfo.IP or Port are not picked
        /// up. IPAddress.Parse accepts only a literal address, so a host name throws
        /// FormatException.
        /// </summary>
        private IPEndPoint _endPoint;

        /// <summary>
        /// 节点地址
        /// </summary>
        public IPEndPoint EndPoint => _endPoint ?? (_endPoint = new IPEndPoint(IPAddress.Parse(NodeInfo.IP), NodeInfo.Port));
    }

    /// <summary>
    /// 基于UDP的局域网总线
    /// </summary>
    public class UdpLanBus : LanBusBase<ConfigBase<UdpNodeInfo>, UdpNode, UdpNodeInfo>
    {
        /// <summary>
        /// IPv4下UDP数据包的最大数据字节数
        /// </summary>
        private const int MaxUdpDataSize = 65507;

        private UdpClient _udpClient;

        public UdpLanBus(ConfigBase<UdpNodeInfo> config,
            IIDGenerator<long> messageIdGenerator,
            ITimerSetter timerSetter,
            ILogger<LanBusBase<ConfigBase<UdpNodeInfo>, UdpNode, UdpNodeInfo>> logger)
            : base(config, messageIdGenerator, timerSetter, logger)
        {
        }

        protected override int Header2Length => 0;

        public override void Start()
        {
            // The socket is created first because SendToMethodAsync sends through it. Binding
            // throws SocketException when the port is already in use.
            _udpClient = new UdpClient(CurrentNode.EndPoint);
            // Not awaited: the async void method returns at its first await, so Start continues
            // while the loop keeps receiving.
            ReceiveLoop(_udpClient);
            base.Start();
        }

        /// <summary>
        /// 接收数据,直到Stop关闭Socket
        /// </summary>
        private async void ReceiveLoop(UdpClient udpClient)
        {
            while (true)
            {
                UdpReceiveResult result;
                try
                {
                    result = await udpClient.ReceiveAsync();
                }
                catch (ObjectDisposedException)
                {
                    // Stop closes the socket, which ends a pending receive with one of these two
                    // exceptions and so ends the loop.
                    return;
                }
                catch (SocketException)
                {
                    return;
                }
                // Matching compares both IP and port. A datagram from any endpoint that is not
                // configured is dropped.
                var node = Nodes.FirstOrDefault(n => n.EndPoint.Equals(result.RemoteEndPoint));
                if (node == null)
                {
                    continue;
                }
                // Disposing the packet returns it to the pool once OnNewData returns, so its
                // buffer must not be used after that.
                using (var packet = PacketReceivePool.Get())
                {
                    Buffer.BlockCopy(result.Buffer, 0, packet.Buffer.Array, 0, result.Buffer.Length);
                    // The whole datagram is copied to index 0 of the pooled buffer, and this call
                    // records how many of its bytes are valid.
                    packet.SetPacketLength(result.Buffer.Length);
                    packet.Node = node;
                    OnNewData(packet);
                }
            }
        }

        protected override async Task<bool> SendMethodAsync(PacketSend packet, bool includeSender = false)
        {
            var success = true;
            // Nodes are sent to one at a time. With includeSender the current node also gets its
            // own datagram through its socket, and its receive loop raises it like any other. The
            // non-short-circuiting &= still awaits every node after a failure. For example, with
            // three nodes where the second send fails, the third is still sent and the result is
            // false.
            foreach (var node in Nodes.Where(n => includeSender || !n.IsCurrent))
            {
                success &= await SendToMethodAsync(packet, node);
            }
            return success;
        }

        protected override async Task<bool> SendToMethodAsync(PacketSend packet, UdpNode tagNode)
        {
            var buffer = packet.Buffer;
            // Counts as success only when every byte of the segment was sent. The segment's Count
            // bytes are read from index 0 of its array.
            return await _udpClient.SendAsync(buffer.Array, buffer.Count, tagNode.EndPoint) == buffer.Count;
        }

        public override int GetMaxDataSize()
        {
            return MaxUdpDataSize;
        }

        public override void Stop()
        {
            // Closing also frees the bound port. The ?. lets Stop run without a prior Start.
            _udpClient?.Close();
            base.Stop();
        }
    }
}
