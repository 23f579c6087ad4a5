// stubs/ 替代品:替代作者未公开发布的 Garretor.ReusableObjects 包,仅含 src/ 调用的成员,可真实复用对象。
using System;
using System.Collections.Concurrent;

namespace Garretor.ReusableObjects
{
    /// <summary>
    /// 可复用对象基类,Dispose时清理并归还到取出它的对象池
    /// </summary>
    public abstract class ReusableObjectBase<T> : IDisposable
        where T : ReusableObjectBase<T>, new()
    {
        internal ReusableObjectPool<T> Pool { get; set; }

        /// <summary>
        /// 清理对象状态,以便下次复用
        /// </summary>
        protected abstract void Clear();

        public void Dispose()
        {
            Clear();
            var pool = Pool;
            Pool = null;
            pool?.Return((T)this);
        }
    }

    /// <summary>
    /// 对象池
    /// </summary>
    public class ReusableObjectPool<T>
        where T : ReusableObjectBase<T>, new()
    {
        private readonly ConcurrentBag<T> _objects = new ConcurrentBag<T>();
        private readonly Action<T> _initAction;

        [Obsolete("对象需要初始化时,请使用ReusableObjectPool(Action<T> initAction)")]
        public ReusableObjectPool() { }

        /// <summary>
        /// 对象池
        /// </summary>
        /// <param name="initAction">新建对象时执行一次的初始化动作</param>
        public ReusableObjectPool(Action<T> initAction)
        {
            _initAction = initAction;
        }

        /// <summary>
        /// 取出一个对象,池中没有时新建
        /// </summary>
        public T Get()
        {
            if (!_objects.TryTake(out var item))
            {
                item = new T();
                _initAction?.Invoke(item);
            }
            item.Pool = this;
            return item;
        }

        internal void Return(T item)
        {
            _objects.Add(item);
        }
    }
}
