/*
 * Holds one clock-sync exchange and packs or unpacks its body. A request carries the message id; a
 * response carries the id and the master's ticks as two 64-bit values. The requester awaits
 * ReceiveTask, which the response handler starts, and compares RequestTime with ResponseTime to
 * get the round trip.
 */
using Garretor.ReusableObjects;
using System;
using System.Threading.Tasks;

namespace Garretor.LanBuses
{
    internal class TimeSync : ReusableObjectBase<TimeSync>
    {
        internal long MessageId { get; set; }
        //自己的请求时间
        internal DateTime RequestTime { get; set; }
        //自己的响应时间
        internal DateTime ResponseTime { get; set; }
        /// <summary>
        /// The master's DateTime ticks, taken when it answered.
        /// </summary>
        internal long Ticks { get; set; }

        /// <summary>
        /// Created unstarted with a cancel timeout by the requester, and started when the matching
        /// response arrives.
        /// </summary>
        internal Task ReceiveTask { get; set; }

        /// <summary>
        /// Disposing the task on reuse keeps a stale task from carrying into the next exchange.
        /// </summary>
        protected override void Clear()
        {
            MessageId = default;
            RequestTime = default;
            ResponseTime = default;
            Ticks = default;
            ReceiveTask?.Dispose();
            ReceiveTask = null;
        }

        internal void PackagingDataForRequest(IPacket packet)
        {
            int packetLength = 0;
            packetLength += packet.WriteLong(MessageId);
            packet.DataLength = packetLength;
        }

        internal void UnpackingDataFromRequest(IPacket packet)
        {
            MessageId = packet.ReadLong();
        }

        /// <summary>
        /// Body layout is message id then ticks, 8 + 8 = 16 bytes, so DataLength ends up 16.
        /// </summary>
        internal void PackagingDataForResponse(IPacket packet)
        {
            int packetLength = 0;
            packetLength += packet.WriteLong(MessageId);
            packetLength += packet.WriteLong(Ticks);
            packet.DataLength = packetLength;
        }

        /// <summary>
        /// Static because the handler needs the message id before it can look up the pending
        /// instance.
        /// </summary>
        internal static (long messageId, long ticks) UnpackingDataFromResponse(IPacket packet)
        {
            var messageId= packet.ReadLong();
            var ticks= packet.ReadLong();
            return (messageId, ticks);
        }
    }

    enum PacketType : byte
    {
        TimeRequest = 1,
        TimeResponse = 2,
        Data = 3
    }
}
