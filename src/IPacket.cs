/*
 * Minimal packet contract that time sync relies on: 64-bit reads and writes, plus the body length
 * set after writing.
 */
namespace Garretor.LanBuses
{
    public interface IPacket
    {
        #region 数据处理

        #region long

        long ReadLong();
        int WriteLong(long value);
        #endregion

        #endregion
        #region 分包管理

        /// <summary>
        /// 包体包长度
        /// </summary>
        int DataLength { get; set; }

        #endregion
    }

}
