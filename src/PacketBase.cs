/*
 * Provides reusable packets over a fixed-size MemoryStream, tracking header and body lengths so
 * the send and receive sides can expose the right byte ranges. Writers append bytes and set
 * DataLength; receivers fill the buffer, call SetPacketLength, and then rewind to read. Clear
 * resets the lengths and the position for pool reuse but leaves the buffer bytes in place.
 */
using Garretor.ReusableObjects;
using System;
using System.IO;
using System.Runtime.CompilerServices;

namespace Garretor.LanBuses
{
    public abstract class PacketBase<TPacket> : ReusableObjectBase<TPacket>, IPacket
        where TPacket : ReusableObjectBase<TPacket>, new()
    {
        protected MemoryStream Stream;

        internal void InitBuffer(int length)
        {
            // The stream is fixed-size and publicly visible: GetBuffer works, but writing past the
            // length throws NotSupportedException.
            Stream = new MemoryStream(new byte[length], 0, length, true, true);
        }

        #region 提供给上层数据

        /// <summary>
        /// 数据缓存区域
        /// </summary>
        public abstract ArraySegment<byte> Buffer { get; }

        #endregion

        #region 分包管理(内部实现,发送/接收数据包)

        /// <summary>
        /// 包头1包长度
        /// </summary>
        protected internal int Header1Length { get; set; }

        /// <summary>
        /// 包体包长度
        /// </summary>
        public int DataLength { get; set; }

        /// <summary>
        /// 包头2包长度 //此类固定为0.需要加密,拆包,解包实现,才可以继承该类。
        /// </summary>
        public int Header2Length { get; set; }

        /// <summary>
        /// Stream的真实长度
        /// </summary>
        protected internal int PacketLength { get; set; }

        /// <summary>
        /// Packet类型
        /// </summary>
        internal PacketType PacketType { get; set; }

        /// <summary>
        /// Called after bytes have been placed in the buffer; it also moves the position to the
        /// end, so reads must seek back first.
        /// </summary>
        public void SetPacketLength(int packetLength)
        {
            PacketLength = packetLength;
            Stream.Position = packetLength;
        }

        #endregion

        public int WriteByte(byte value)
        {
            Stream.WriteByte(value);
            return 1;
        }

        private void Write(byte[] buffer, int offset, int count)
        {
            Stream.Write(buffer, offset, count);
        }


        public int WriteLong(long value)
        {
            // Returns the byte count written, which TimeSync adds up into DataLength.
            return Stream.WriteInt64(value);
        }

        public void WriteData(byte[] buffer, int offset, int count)
        {
            Write(buffer, offset, count);
            // DataLength reflects only this call's count; it does not accumulate across writes.
            DataLength = count;
        }

        /// <summary>
        /// 当前指针
        /// </summary>
        public int Position
        {
            get { return (int)Stream.Position; }
            set { Stream.Position = value; }
        }

        /// <summary>
        /// 根据偏移量设置当前指针
        /// </summary>
        /// <param name="offset">偏移量</param>
        /// <param name="loc">设置模式</param>
        public int Seek(int offset, SeekOrigin loc)
        {
            return (int)Stream.Seek(offset, loc);
        }

        /// <summary>
        /// 读取 byte
        /// </summary>
        public int ReadByte()
        {
            return Stream.ReadByte();
        }

        /// <summary>
        /// 读取 long
        /// </summary>
        public long ReadLong()
        {
            // Reads 8 bytes straight from the backing array at the current position, in machine
            // byte order, then advances the position by 8.
            long result = BitConverter.ToInt64(Stream.GetBuffer(), (int)Stream.Position);
            Stream.Seek(8, SeekOrigin.Current);
            return result;
        }

        /// <summary>
        /// Resets the lengths and the position but not PacketType or the buffer contents.
        /// </summary>
        protected override void Clear()
        {
            Header1Length = default;
            DataLength = default;
            Header2Length = default;
            PacketLength = default;
            Stream.Position = default;
        }
    }

    public class PacketReceive<TNode> : PacketBase<PacketReceive<TNode>>, IReceiveResult<TNode> where TNode : INode
    {
        internal ulong Id { get; set; }

        public TNode Node { get; set; }


        /// <summary>
        /// Body bytes only; e.g. PacketLength 100, Header1Length 1 and Header2Length 0 give offset
        /// 1 and count 99.
        /// </summary>
        public ArraySegment<byte> Data => new ArraySegment<byte>(Stream.GetBuffer(), Header1Length, PacketLength - Header1Length - Header2Length);

        /// <summary>
        /// Covers the whole stream length, i.e. the full allocated buffer rather than just the
        /// received bytes.
        /// </summary>
        public override ArraySegment<byte> Buffer => new ArraySegment<byte>(Stream.GetBuffer(), 0, (int)Stream.Length);

    }

    /// <summary>
    /// Buffer spans header plus body; e.g. a time request is 1 + 8 + 0 = 9 bytes.
    /// </summary>
    public class PacketSend : PacketBase<PacketSend>
    {
        public PacketSend() { }

        public PacketSend(int length)
        {
            InitBuffer(length);
        }

        /// <summary>
        /// 数据缓存区域
        /// </summary>
        public override ArraySegment<byte> Buffer => new ArraySegment<byte>(Stream.GetBuffer(), 0, Header1Length + DataLength + Header2Length);
    }
}
