// stubs/ 替代品:替代作者未公开发布的 Garretor.TimeSetters 包。RecordingTimerSetter 不修改本机时间,只记下最后一次设置的时间。
using System;

namespace Garretor.TimeSetters
{
    /// <summary>
    /// 本机时间设置器
    /// </summary>
    public interface ITimerSetter
    {
        void SetLocalTime(DateTime time);
    }

    /// <summary>
    /// 不修改本机时间的替代品,记下最后一次设置的时间
    /// </summary>
    public class RecordingTimerSetter : ITimerSetter
    {
        /// <summary>
        /// 最后一次设置的时间,未设置过时为null
        /// </summary>
        public DateTime? LastTime { get; private set; }

        public void SetLocalTime(DateTime time)
        {
            LastTime = time;
        }
    }
}
