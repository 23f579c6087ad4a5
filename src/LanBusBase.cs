/*
 * Provides an abstract LAN bus that builds its nodes from the config and frames every outgoing
 * packet with a one-byte packet type header, then leaves actual transport to subclasses. Received
 * packets from a subclass go to OnNewData, which reads the type byte and either answers a time
 * request, completes a pending time sync, or raises data events on the bus and the sending node.
 * On a non-master node, Start runs a timer that sends a request to the master, waits briefly for
 * the matching response by message id, and sets the local clock. Send and receive packets come
 * from pools sized by GetMaxDataSize.
 */
using Garretor.Distributed.ID;
using Garretor.ReusableObjects;
using Garretor.Retries;
using Garretor.TimeSetters;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Garretor.LanBuses
{
    public abstract class LanBusBase<TConfig, TNode, TNodeInfo> : ILanBus<TNode>, ILanBusExtra<TNode>
        where TConfig : ConfigBase<TNodeInfo>
        where TNode : NodeBase<TNode, TNodeInfo>, new()
        where TNodeInfo : NodeInfo
    {
        /// <summary>
        /// 协议头中数据包类型(定义:LanBusHeader.PacketType)所占用的字节长度,目前固定为1.
        /// </summary>
        protected static int HeaderDefineLength => _headerLength;
        /// <summary>
        /// Computed once by packing a header into a scratch packet and reading the resulting
        /// position, so it always matches what PackagingHeaderDefine writes.
        /// </summary>
        private static readonly int _headerLength = CalculateHeaderDefineLength();

        private readonly ILogger _logger;
        protected readonly IIDGenerator<long> MessageIdGenerator;

        protected readonly ReusableObjectPool<PacketSend> PacketSendPool;
        protected readonly ReusableObjectPool<PacketReceive<TNode>> PacketReceivePool;

        private readonly ReusableObjectPool<TimeSync> _timeSyncPool;
        /// <summary>
        /// Pending time syncs keyed by message id; created only when the current node isn't the
        /// master, since only non-masters send time requests.
        /// </summary>
        private readonly ConcurrentDictionary<long, TimeSync> _timeSyncs;
        private Timer _timeSyncTimer;
        private readonly ITimerSetter _timerSetter;


        protected LanBusBase(TConfig config,
            IIDGenerator<long> messageIdGenerator,
            ITimerSetter timerSetter,
            ILogger<LanBusBase<TConfig, TNode, TNodeInfo>> logger)
        {
            CheckConfig(config);
            PacketSendPool = new ReusableObjectPool<PacketSend>(packet => packet.InitBuffer(GetMaxDataSize()));
            PacketReceivePool = new ReusableObjectPool<PacketReceive<TNode>>(packet => packet.InitBuffer(GetMaxDataSize()));
            Config = config;
            // Each config entry becomes a TNode bound to this bus, so node-level sends route back
            // through SendToAsync.
            Nodes = new NodeCollection<TNode>(config.Nodes.Select(nodeInfo => new TNode()
            {
                NodeInfo = nodeInfo,
                LanBus = this
            }));
            // CheckConfig has already ensured exactly one current node and one master node, so
            // these First calls find a match.
            CurrentNode = Nodes.First(node => node.IsCurrent);
            MasterNode = Nodes.First(node => node.IsMaster);
#pragma warning disable CS0618 // 类型或成员已过时
            // The warning suppression covers the obsolete parameterless pool constructor.
            _timeSyncPool = new ReusableObjectPool<TimeSync>();
#pragma warning restore CS0618 // 类型或成员已过时
            if (!CurrentNode.IsMaster)
            {
                _timeSyncs = new ConcurrentDictionary<long, TimeSync>();
            }
            _timerSetter = timerSetter;
            MessageIdGenerator = messageIdGenerator;
            _logger = logger;
        }

        private void CheckConfig(TConfig config)
        {
            config.NotNull(nameof(config));
            // Unset ids all default to 0, so two nodes without an id form a group of 2 and are
            // rejected the same way as a real duplicate.
            if (config.Nodes.GroupBy(n => n.NodeId).Any(g => g.Count() > 1))
            {
                throw new Exception($"{nameof(LanBusBase<TConfig, TNode, TNodeInfo>)}配置有误,Nodes中包含相同的id,或者节点id没有设置");
            }
            // Missing names group together as null, so two unnamed nodes also count as duplicates.
            if (config.Nodes.GroupBy(n => n.Name).Any(g => g.Count() > 1))
            {
                throw new Exception($"{nameof(LanBusBase<TConfig, TNode, TNodeInfo>)}配置有误,Nodes中包含相同名称的节点,或者节点名称没有设置");
            }
            if (config.Nodes.Count(n => n.IsMaster) != 1)
            {
                throw new Exception($"{nameof(LanBusBase<TConfig, TNode, TNodeInfo>)}配置有误,Nodes主节点配置不正确,有且只能有1个主节点");
            }
            if (config.Nodes.Count(n => n.IsCurrent) != 1)
            {
                throw new Exception($"{nameof(LanBusBase<TConfig, TNode, TNodeInfo>)}配置有误,Nodes当前节点配置不正确,有且只能有1个当前节点");
            }
        }

        protected TConfig Config { get; private set; }

        public TNode CurrentNode { get; }

        public TNode MasterNode { get; }

        public NodeCollection<TNode> Nodes { get; }

        protected abstract int Header2Length { get; }

        public event EventHandler<IReceiveResult<TNode>> NewData;

        public virtual void Start()
        {
            if (!CurrentNode.IsMaster)
            {
                // Disposing any previous timer keeps a repeated Start from leaving two sync loops
                // running.
                _timeSyncTimer?.Dispose();
                _timeSyncTimer = new Timer(TimeSyncCallback);
                // The first sync fires after 50 ms, then repeats every TimeSyncFrequency seconds,
                // e.g. 3600 → 3,600,000 ms.
                _timeSyncTimer.Change(50, Config.TimeSyncFrequency * 1000);
            }
        }

        protected virtual void OnNewData(PacketReceive<TNode> e)
        {
            // Rewinds to 0, reads the type byte and sets DataLength, leaving the stream positioned
            // at the body for the handlers below.
            var header = UnpackingHeaderDefine(e);
            switch (header.PacketType)
            {
                case PacketType.TimeRequest:
                    // The reply is not awaited. Every read of the received packet in
                    // ResponseTimeRequest happens before its first await, so those reads finish
                    // before OnNewData returns.
                    ResponseTimeRequest(e);
                    break;
                case PacketType.TimeResponse:
                    HandleTimeResponse(e);
                    break;
                case PacketType.Data:
                    // Data packets are raised first on the bus-wide event, then on the sending
                    // node's own event.
                    NewData?.Invoke(this, e);
                    e.Node.NewDataEvent(e);
                    break;
                // Packets of any other type are dropped silently.
                default:
                    break;
            }
        }

        private void TimeSyncCallback(object state)
        {
            // Pausing the timer prevents overlapping sync rounds while one is in flight; the
            // continuation at the end re-arms it.
            _timeSyncTimer.Change(-1, 0);
            // The lambda returns true on a successful clock set and false on any failure;
            // TimeSyncRetryTimes is passed as the retry count.
            Retry.ExecuteAsync(async () =>
            {
                using (var timeSync = _timeSyncPool.Get())
                {
                    // The fresh id lets HandleTimeResponse match the master's reply to this
                    // request.
                    timeSync.MessageId = MessageIdGenerator.NextId();
                    timeSync.RequestTime = DateTime.Now;
                    using (var packet = PacketSendPool.Get())
                    {
                        PackagingHeaderDefine(packet, PacketType.TimeRequest);
                        timeSync.PackagingDataForRequest(packet);
                        // ReceiveTask is never started here. HandleTimeResponse starts it when a
                        // reply arrives; otherwise the 50 ms token cancels the unstarted task.
                        // Either way the continuation below completes, which bounds the wait to
                        // about 50 ms.
                        var cancellationTokenSource = new CancellationTokenSource(50);
                        timeSync.ReceiveTask = new Task(() => { }, cancellationTokenSource.Token);
                        // Registered before sending so that a fast reply can already find the
                        // pending entry.
                        _timeSyncs.TryAdd(timeSync.MessageId, timeSync);

                        if (!await SendToMethodAsync(packet, MasterNode))
                        {
                            _timeSyncs.TryRemove(timeSync.MessageId, out _);
                            _logger?.LogInformation("设置系统时间失败,失败原因:发送时间请求失败");
                            return false;
                        }
                        // Maps a reply (task ran to completion) to true, and a timeout (task
                        // canceled) to false.
                        var taskAfterReceiveTask = timeSync.ReceiveTask.ContinueWith(t =>
                        {
                            if (t.Status == TaskStatus.RanToCompletion)
                            {
                                return true;
                            }
                            return false;
                        });
                        bool result = await taskAfterReceiveTask;
                        taskAfterReceiveTask.Dispose();
                        if (result)
                        {
                            // Example: a round trip of 4 ms with a 6 ms limit passes, and the
                            // clock is set to the master's ticks plus 2 ms; half the round trip
                            // estimates the one-way delay.
                            var totalMs = (timeSync.ResponseTime - timeSync.RequestTime).TotalMilliseconds;
                            // A round trip longer than the limit is treated as too imprecise to
                            // use.
                            if (totalMs <= Config.TimeSyncFrequencyTimeout)
                            {
                                var curTime = new DateTime(timeSync.Ticks).AddMilliseconds(totalMs / 2);
                                _timerSetter.SetLocalTime(curTime);
                                _logger?.LogInformation($"设置系统时间为:{curTime},请求耗时:{totalMs}");
                                return true;
                            }
                            _logger?.LogInformation($"设置系统时间失败,失败原因:接收时间响应超时,耗时:{totalMs}ms");
                            return false;
                        }
                        else //无效的响应
                        {
                            // Removing the entry on timeout means a late reply finds no entry in
                            // HandleTimeResponse and is ignored. On success, HandleTimeResponse
                            // has already removed it.
                            _timeSyncs.TryRemove(timeSync.MessageId, out _);
                            _logger?.LogInformation($"设置系统时间失败,失败原因:接收时间响应失败");
                            return false;
                        }
                    }
                }
            }, Config.TimeSyncRetryTimes).ContinueWith(t =>
            {
                // Runs after the retries finish, whether they succeeded or not, and restores the
                // regular period.
                _timeSyncTimer.Change(Config.TimeSyncFrequency * 1000, Config.TimeSyncFrequency * 1000);
            });
        }

        /// <summary>
        /// Master-side reply: echoes the request's message id together with the master's current
        /// ticks, sent back to the requesting node.
        /// </summary>
        private async Task<bool> ResponseTimeRequest(PacketReceive<TNode> packetReceive)
        {
            using (var timeSync = _timeSyncPool.Get())
            {
                timeSync.UnpackingDataFromRequest(packetReceive);
                timeSync.Ticks = DateTime.Now.Ticks;
                using (var packetSend = PacketSendPool.Get())
                {
                    PackagingHeaderDefine(packetSend, PacketType.TimeResponse);
                    timeSync.PackagingDataForResponse(packetSend);
                    return await SendToMethodAsync(packetSend, packetReceive.Node);
                }
            }
        }

        /// <summary>
        /// TryRemove ensures that only the first reply for a pending id is used; replies with
        /// unknown, duplicate or late ids do nothing.
        /// </summary>
        private void HandleTimeResponse(PacketReceive<TNode> packetReceive)
        {
            (long messageId, long ticks) = TimeSync.UnpackingDataFromResponse(packetReceive);
            if (_timeSyncs.TryRemove(messageId, out var timeSync))
            {
                timeSync.ResponseTime = DateTime.Now;
                timeSync.Ticks = ticks;
                try
                {
                    // The catch covers cancellation landing between this check and Start, since
                    // starting a canceled task throws.
                    if (!timeSync.ReceiveTask.IsCanceled)
                    {
                        timeSync.ReceiveTask.Start();
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Sends the whole array; a null buffer fails on buffer.Length.
        /// </summary>
        public async Task<bool> SendAsync(byte[] buffer, bool includeSender = false)
        {
            return await SendAsync(buffer, 0, buffer.Length, includeSender);
        }

        /// <summary>
        /// The packet is disposed only after the awaited send completes, so the subclass send must
        /// be done with its buffer by then.
        /// </summary>
        public async Task<bool> SendAsync(byte[] buffer, int offset, int count, bool includeSender = false)
        {
            using (var packet = PacketSendPool.Get())
            {
                PackagingDataPacket(packet, buffer, offset, count);
                return await SendMethodAsync(packet, includeSender);
            }
        }

        /// <summary>
        /// Unicast counterpart of the broadcast overloads, sending the whole array to a single
        /// node.
        /// </summary>
        public async Task<bool> SendToAsync(TNode tagNode, byte[] buffer)
        {
            return await SendToAsync(tagNode, buffer, 0, buffer.Length);
        }


        public async Task<bool> SendToAsync(TNode tagNode, byte[] buffer, int offset, int count)
        {
            using (var packet = PacketSendPool.Get())
            {
                PackagingDataPacket(packet, buffer, offset, count);
                return await SendToMethodAsync(packet, tagNode);
            }
        }

        #region 内部处理代码

        /// <summary>
        /// 打包数据包
        /// </summary>
        /// <param name="packet"></param>
        /// <param name="buffer"></param>
        /// <param name="offset"></param>
        /// <param name="count"></param>
        /// <returns></returns>
        private void PackagingDataPacket(PacketSend packet, byte[] buffer, int offset, int count)
        {
            // Wire layout: one type byte followed by the caller's bytes; WriteData sets DataLength
            // to count.
            PackagingHeaderDefine(packet, PacketType.Data);
            packet.WriteData(buffer, offset, count);
        }

        /// <summary>
        /// 打包协议头定义
        /// </summary>
        /// <param name="packet"></param>
        /// <param name="packetType"></param>
        private static void PackagingHeaderDefine(PacketSend packet, PacketType packetType)
        {
            packet.WriteByte((byte)packetType);
            // Recording Header1Length lets PacketSend.Buffer cover the header plus the body.
            packet.Header1Length = HeaderDefineLength;
        }

        /// <summary>
        /// 解除协议头定义
        /// </summary>
        /// <param name="packet"></param>
        private static LanBusHeader UnpackingHeaderDefine(PacketReceive<TNode> packet)
        {
            // Position is reset to 0 because the receiver leaves it at the end of the received
            // bytes.
            packet.Seek(0, System.IO.SeekOrigin.Begin);
            PacketType packetType = (PacketType)packet.ReadByte();
            packet.Header1Length = HeaderDefineLength;
            // Example: a 100-byte packet with Header2Length 0 gives DataLength 100 − 1 − 0 = 99.
            packet.DataLength = packet.PacketLength - packet.Header1Length - packet.Header2Length;
            return new LanBusHeader()
            {
                PacketType = packetType
            };
        }

        /// <summary>
        /// 计算协议头定义长度
        /// </summary>
        /// <returns></returns>
        private static int CalculateHeaderDefineLength()
        {
            // The 65,535-byte scratch packet is used only for measuring; default is PacketType
            // value 0.
            var packet = new PacketSend(ushort.MaxValue);
            PackagingHeaderDefine(packet, default);
            return packet.Position;
        }

        #endregion


        public abstract int GetMaxDataSize();

        /// <summary>
        /// Subclasses implement the transport: SendMethodAsync broadcasts and SendToMethodAsync
        /// unicasts an already framed packet.
        /// </summary>
        protected abstract Task<bool> SendMethodAsync(PacketSend packet, bool includeSender = false);
        protected abstract Task<bool> SendToMethodAsync(PacketSend packet, TNode tagNode);

        /// <summary>
        /// Only the sync timer is released here; subclasses stop their own transport.
        /// </summary>
        public virtual void Stop()
        {
            _timeSyncTimer?.Dispose();
        }
    }

    /// <summary>
    /// Parsed header carrying only the packet type read from the first byte.
    /// </summary>
    internal struct LanBusHeader
    {
        internal PacketType PacketType { get; set; }
    }
}
