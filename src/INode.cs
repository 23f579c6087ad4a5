using System;
using System.Threading.Tasks;

namespace Garretor.LanBuses
{
    public interface INode
    {
        /// <summary>
        /// 节点Id
        /// </summary>
        int NodeId { get; }
        /// <summary>
        /// 节点名称
        /// </summary>
        string Name { get; }
        /// <summary>
        /// 是否是当前节点
        /// </summary>
        bool IsCurrent { get; }
        /// <summary>
        /// 是否是主节点
        /// </summary>
        bool IsMaster { get; }

        ILanBus LanBus { get; }

        /// <summary>
        /// 异步发送字节数组
        /// </summary>
        /// <param name="buffer">数据字节缓存区域</param>
        /// <returns>是否发送成功</returns>
        Task<bool> SendAsync(byte[] buffer);
        /// <summary>
        /// 异步发送字节数组
        /// </summary>
        /// <param name="buffer">数据字节缓存区域</param>
        /// <param name="offset">数组部分要发送的起始位置</param>
        /// <param name="count">数组部分要发送的长度</param>
        /// <returns>是否发送成功</returns>
        Task<bool> SendAsync(byte[] buffer, int offset, int count);
    }

    public interface INode<TNode> where TNode : INode
    {
        event EventHandler<IReceiveResult<TNode>> NewData;
    }
}
