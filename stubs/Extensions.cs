// stubs/ 替代品:替代作者未公开发布的工具包中 src/ 调用的两个扩展方法 NotNull 和 WriteInt64。
using System;
using System.IO;

namespace Garretor
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// 值为null时抛出ArgumentNullException
        /// </summary>
        public static void NotNull<T>(this T value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }
    }

    public static class StreamExtensions
    {
        /// <summary>
        /// 按BitConverter的字节序写入long,返回写入的字节数
        /// </summary>
        public static int WriteInt64(this Stream stream, long value)
        {
            stream.Write(BitConverter.GetBytes(value), 0, 8);
            return 8;
        }
    }
}
