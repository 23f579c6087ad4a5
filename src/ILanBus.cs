using System;
using System.Threading.Tasks;

namespace Garretor.LanBuses
{
    public interface ILanBus
    {
        /// <summary>
        /// 启动总线
        /// </summary>
        void Start();

        /// <summary>
        /// 异步广播字节数组[异步]
        /// </summary>
        /// <param name="buffer">数据字节缓存区域</param>
        /// <returns>是否发送成功</returns>
        Task<bool> SendAsync(byte[] buffer, bool includeSender = false);

        /// <summary>
        /// 异步广播字节数组[异步]
        /// </summary>
        /// <param name="buffer">数据字节缓存区域</param>
        /// <param name="offset">数组部分要广播的起始位置</param>
        /// <param name="count">数组部分要广播的长度</param>
        /// <returns>是否发送成功</returns>
        Task<bool> SendAsync(byte[] buffer, int offset, int count, bool includeSender = false);

        /// <summary>
        /// 停止总线
        /// </summary>
        void Stop();
    }

    public interface ILanBus<TNode> : ILanBus
        where TNode : INode
    {
        TNode CurrentNode { get; }
        TNode MasterNode { get; }

        NodeCollection<TNode> Nodes { get; }

        event EventHandler<IReceiveResult<TNode>> NewData;
    }

    public interface ILanBusExtra<TNode> where TNode : INode
    {
        /// <summary>
        /// 异步发送字节数组[异步]
        /// </summary>
        /// <param name="buffer">数据字节缓存区域</param>
        /// <param name="tagNode">目标节点</param>
        /// <param name="offset">数组部分要发送的起始位置</param>
        /// <param name="count">数组部分要发送的长度</param>
        /// <returns>是否发送成功</returns>
        Task<bool> SendToAsync(TNode tagNode, byte[] buffer, int offset, int count);
        /// <summary>
        /// 异步发送字节数组[异步]
        /// </summary>
        /// <param name="buffer">数据字节缓存区域</param>
        /// <param name="tagNode">目标节点</param>
        /// <returns>是否发送成功</returns>
        Task<bool> SendToAsync(TNode tagNode, byte[] buffer);

        /// <summary>
        /// 获取每次发送/接收的最大数据字节数(该最大值是根据机器内存而不断调整,没有固定值)
        /// </summary>
        /// <returns></returns>
        int GetMaxDataSize();
    }
}
