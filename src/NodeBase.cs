/*
 * Wraps each configured node as an object that reads its identity from NodeInfo and sends through
 * the bus it was bound to. The bus sets NodeInfo and LanBus when it builds the nodes, and calls
 * NewDataEvent when data arrives from that node. NodeCollection holds the bus's nodes and allows
 * lookup by name.
 */
using System.Threading.Tasks;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Garretor.LanBuses
{
    public abstract class NodeBase<TNode, TNodeInfo> : INode, INode<TNode>
        where TNode : NodeBase<TNode, TNodeInfo>
        where TNodeInfo : NodeInfo
    {
        /// <summary>
        /// Set once by the bus constructor; the identity properties below read from it.
        /// </summary>
        internal TNodeInfo NodeInfo { get; set; }

        /// <summary>
        /// 节点Id
        /// </summary>
        public int NodeId => NodeInfo.NodeId;

        /// <summary>
        /// 节点名称
        /// </summary>
        public string Name => NodeInfo.Name;

        /// <summary>
        /// 是否是当前节点
        /// </summary>
        public bool IsCurrent => NodeInfo.IsCurrent;

        /// <summary>
        /// 是否是主节点
        /// </summary>
        public bool IsMaster => NodeInfo.IsMaster;

        /// <summary>
        /// Assigned by the bus constructor to the bus that created this node.
        /// </summary>
        public ILanBus LanBus { get; internal set; }

        /// <summary>
        /// 发送数据[异步]
        /// </summary>
        /// <param name="buffer">数据缓存区域</param>
        /// <returns>是否发送成功</returns>
        public virtual async Task<bool> SendAsync(byte[] buffer)
        {
            return await SendAsync(buffer, 0, buffer.Length);
        }

        /// <summary>
        /// 发送数据[异步]
        /// </summary>
        /// <param name="buffer">数据缓存区域</param>
        /// <param name="offset">数据缓存区域开始部分</param>
        /// <param name="count">发送字节</param>
        /// <returns>是否发送成功</returns>
        public virtual async Task<bool> SendAsync(byte[] buffer, int offset, int count)
        {
            // Delegates to the bus's unicast send with this node as the target; if LanBus doesn't
            // implement ILanBusExtra<TNode>, the cast throws.
            return await ((ILanBusExtra<TNode>)LanBus).SendToAsync((TNode)this, buffer, offset, count);
        }

        public event EventHandler<IReceiveResult<TNode>> NewData;

        /// <summary>
        /// Invoked by the bus's OnNewData after the bus-wide event, for packets sent by this node.
        /// </summary>
        internal void NewDataEvent(IReceiveResult<TNode> e)
        {
            NewData?.Invoke(this, e);
        }
    }

    public class NodeCollection<TNode> : IEnumerable<TNode>
        where TNode : INode
    {
        private readonly List<TNode> _nodes;

        internal NodeCollection(IEnumerable<TNode> nodes)
        {
            // Copies the sequence, so later changes to the source don't affect the collection.
            _nodes = new List<TNode>(nodes);
        }

        internal void AddNode(TNode node)
        {
            _nodes.Add(node);
        }

        /// <summary>
        /// Returns the first node with a matching name, or default (null for reference types) when
        /// no node has that name.
        /// </summary>
        public TNode this[string name] => _nodes.FirstOrDefault(n => n.Name == name);

        public IEnumerator<TNode> GetEnumerator()
        {
            return _nodes.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _nodes.GetEnumerator();
        }
    }
}
