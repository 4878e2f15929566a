// 平台总线接口库 NovelBusInterface 的替身：总线消息、总线节点与节点通知接口
namespace NovelBusInterface
{
    using System.Collections.Generic;

    /// <summary>
    /// 总线消息
    /// </summary>
    public class BusMessage
    {
        public string sMessageID;
        public byte[] pData;
        public string sFromNodeName;
    }

    /// <summary>
    /// 总线节点
    /// </summary>
    public interface INovelBusNode
    {
        string BusNodeName { get; }
        /// <summary>
        /// 订阅消息，成功返回0
        /// </summary>
        int SubscribeMessage(List<string> listMessageID);
        void BroadcastMessage(string sMessageID, string sFromNodeName, byte[] pData);
    }

    /// <summary>
    /// 总线节点通知
    /// </summary>
    public interface INovelBusNodeNotify
    {
        void OnReceiveMessage(INovelBusNode busNode, BusMessage busMessage);
        void OnOtherBusNodeRegistNotify(INovelBusNode busNode, string sOtherBusNodeName);
        void OnOtherBusNodeUnregistNotify(INovelBusNode busNode, string sOtherBusNodeName);
        void OnRegistResult(INovelBusNode busNode, bool bSuccess, string strErrorInfo);
        void OnUnregistNotify(INovelBusNode busNode);
        void OnDataUpdateNotify(INovelBusNode busNode, bool bDelete, string strDataID);
        void OnReceiveData(INovelBusNode busNode, string sDataID, byte[] pData, int nDataLen);
    }
}
