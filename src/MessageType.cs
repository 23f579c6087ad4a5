namespace Garretor.LanBuses
{
    public enum MessageType : byte
    {
        /// <summary>
        /// 推送消息
        /// </summary>
        Push = 1,

        /// <summary>
        /// 请求消息
        /// </summary>
        Request = 2
    }
}
