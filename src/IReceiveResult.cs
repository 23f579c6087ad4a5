/*
 * A received payload paired with the node that sent it.
 */
using System;

namespace Garretor.LanBuses
{
    public interface IReceiveResult<TNode> where TNode : INode
    {
        TNode Node { get; set; }
        ArraySegment<byte> Data { get; }
    }
}
