// 平台总线服务器的替身：按节点名注册节点，把广播转发给订阅了该消息的节点，并通知节点的注册与离开
namespace NovelBusNodeSocketCS
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;
    using NovelLogManagement;

    public static class NovelBusServer
    {
        /// <summary>
        /// 已注册节点：节点名 -> 连接
        /// </summary>
        private static Dictionary<string, Stream> dictNode = new Dictionary<string, Stream>();
        /// <summary>
        /// 节点订阅的消息：节点名 -> 消息ID
        /// </summary>
        private static Dictionary<string, HashSet<string>> dictSubscribe = new Dictionary<string, HashSet<string>>();

        /// <summary>
        /// 用法：NovelPlatformStubs.exe 端口
        /// </summary>
        static void Main(string[] args)
        {
            Start(int.Parse(args[0]));
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// 在本机所有地址的该端口上监听
        /// </summary>
        public static void Start(int iPort)
        {
            TcpListener listener = new TcpListener(IPAddress.Any, iPort);
            listener.Start();
            NovelLog.WriteLog(Log4NetLevel.INFO, "NovelBusServer", "NovelBus", "Listening on port {0}.", iPort);
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => ServeNode(client.GetStream())) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        private static void ServeNode(Stream stream)
        {
            string sNodeName = null;
            try
            {
                BinaryReader reader = new BinaryReader(stream);
                while (true)
                {
                    BusFrame frame = BusFrame.Read(reader);
                    lock (dictNode)
                    {
                        switch (frame.sType)
                        {
                            case "Regist":
                                if (dictNode.ContainsKey(frame.sArg1))
                                {
                                    Send(stream, "RegistResult", false.ToString(), "节点名已注册", null);
                                    break;
                                }
                                sNodeName = frame.sArg1;
                                NovelLog.WriteLog(Log4NetLevel.INFO, "NovelBusServer", "NovelBus", "Node {0} registered.", sNodeName);
                                Send(stream, "RegistResult", true.ToString(), "", null);
                                NotifyNodes("OtherRegist", sNodeName);
                                dictNode[sNodeName] = stream;
                                dictSubscribe[sNodeName] = new HashSet<string>();
                                break;
                            case "Subscribe":
                                if (sNodeName == null)
                                {
                                    Send(stream, "SubscribeResult", "-1", "", null);
                                    break;
                                }
                                dictSubscribe[sNodeName].UnionWith(frame.sArg1.Split(';'));
                                NovelLog.WriteLog(Log4NetLevel.INFO, "NovelBusServer", "NovelBus", "Node {0} subscribed {1}.", sNodeName, frame.sArg1);
                                Send(stream, "SubscribeResult", "0", "", null);
                                break;
                            case "Broadcast":
                                foreach (var item in dictSubscribe)
                                {
                                    if (item.Value.Contains(frame.sArg1))
                                    {
                                        Send(dictNode[item.Key], "Message", frame.sArg1, sNodeName, frame.pData);
                                    }
                                }
                                break;
                        }
                    }
                }
            }
            catch (Exception)
            {
                //连接已断开
            }
            lock (dictNode)
            {
                if (sNodeName != null)
                {
                    dictNode.Remove(sNodeName);
                    dictSubscribe.Remove(sNodeName);
                    NovelLog.WriteLog(Log4NetLevel.INFO, "NovelBusServer", "NovelBus", "Node {0} left.", sNodeName);
                    NotifyNodes("OtherUnregist", sNodeName);
                }
            }
        }

        /// <summary>
        /// 通知已注册的节点某节点注册或离开
        /// </summary>
        private static void NotifyNodes(string sType, string sNodeName)
        {
            foreach (Stream nodeStream in dictNode.Values)
            {
                Send(nodeStream, sType, sNodeName, "", null);
            }
        }

        /// <summary>
        /// 写给一个节点；写不进的连接由它自己的读线程清理
        /// </summary>
        private static void Send(Stream stream, string sType, string sArg1, string sArg2, byte[] pData)
        {
            try
            {
                BusFrame.Write(stream, sType, sArg1, sArg2, pData);
            }
            catch (IOException)
            {
            }
        }
    }
}
