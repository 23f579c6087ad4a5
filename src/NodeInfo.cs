namespace Garretor.LanBuses
{
    public class NodeInfo
    {
        /// <summary>
        /// 节点Id
        /// </summary>
        public int NodeId { get; set; }
        /// <summary>
        /// 节点名称
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// 是否是当前节点
        /// </summary>
        public bool IsCurrent { get; set; }

        /// <summary>
        /// 是否是主节点
        /// </summary>
        public bool IsMaster { get; set; }
    }
}
