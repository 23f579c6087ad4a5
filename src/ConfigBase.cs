/*
 * Holds the node list and time-sync settings a bus is built from. The bus requires exactly one
 * current node and one master node, with unique ids and names.
 */
using System.Collections.Generic;

namespace Garretor.LanBuses
{
    public class ConfigBase<TNodeInfo>
        where TNodeInfo : NodeInfo
    {
        public List<TNodeInfo> Nodes { get; set; }
        /// <summary>
        /// 时间同步频率,单位:秒
        /// </summary>
        public int TimeSyncFrequency { get; set; } = 3600;
        /// <summary>
        /// 时间同步请求超时时间,单位:毫秒
        /// </summary>
        public int TimeSyncFrequencyTimeout { get; set; } = 6;
        /// <summary>
        /// 获取时间响应失败时同步重试次数
        /// </summary>
        public int TimeSyncRetryTimes { get; set; } = 2;
    }
}
