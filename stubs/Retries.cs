// stubs/ 替代品:替代作者未公开发布的 Garretor.Retries 包,仅含 src/ 调用的成员。
using System;
using System.Threading.Tasks;

namespace Garretor.Retries
{
    public static class Retry
    {
        /// <summary>
        /// 执行动作,返回false或抛出异常时最多再重试retryTimes次,结果为最后一次的结果
        /// </summary>
        public static async Task<bool> ExecuteAsync(Func<Task<bool>> action, int retryTimes)
        {
            for (var i = 0; ; i++)
            {
                try
                {
                    var result = await action();
                    if (result || i >= retryTimes)
                    {
                        return result;
                    }
                }
                catch (Exception) when (i < retryTimes) { }
            }
        }
    }
}
