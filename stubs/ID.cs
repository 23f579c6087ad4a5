// stubs/ 替代品:替代作者未公开发布的 Garretor.Distributed.ID 包,仅含 src/ 调用的接口和一个可用的Id生成器。
using System.Threading;

namespace Garretor.Distributed.ID
{
    /// <summary>
    /// Id生成器
    /// </summary>
    public interface IIDGenerator<T>
    {
        T NextId();
    }

    /// <summary>
    /// 线程安全的递增Id生成器
    /// </summary>
    public class IncrementIDGenerator : IIDGenerator<long>
    {
        private long _lastId;

        public long NextId()
        {
            return Interlocked.Increment(ref _lastId);
        }
    }
}
