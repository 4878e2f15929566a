// 平台总线客户端库 NovelBusNodeSocketCS 的替身：经 TCP 连接总线替身，注册节点、订阅与广播消息
namespace NovelBusNodeSocketCS
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Net.Sockets;
    using System.Threading;
    using NovelBusInterface;

    /// <summary>
    /// 总线帧：类型、两个参数与数据
    /// </summary>
    class BusFrame
    {
        public string sType;
        public string sArg1;
        public string sArg2;
        public byte[] pData;

        public static void Write(Stream stream, string sType, string sArg1, string sArg2, byte[] pData)
        {
            MemoryStream memory = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(memory);
            writer.Write(sType);
            writer.Write(sArg1 ?? "");
            writer.Write(sArg2 ?? "");
            writer.Write(pData?.Length ?? 0);
            writer.Write(pData ?? new byte[0]);
            stream.Write(memory.ToArray(), 0, (int)memory.Length);
        }

        public static BusFrame Read(BinaryReader reader)
        {
            BusFrame frame = new BusFrame { sType = reader.ReadString(), sArg1 = reader.ReadString(), sArg2 = reader.ReadString() };
            frame.pData = reader.ReadBytes(reader.ReadInt32());
            return frame;
        }
    }

    public class NovelBusNodeSocket : INovelBusNode
    {
        private TcpClient client;
        /// <summary>
        /// 通知依到达顺序在同一线程上发出
        /// </summary>
        private BlockingCollection<Action> queueNotify = new BlockingCollection<Action>();
        private BlockingCollection<int> queueSubscribeResult = new BlockingCollection<int>();
        private ManualResetEvent registEvent = new ManualResetEvent(false);
        private bool bRegisted;

        public string BusNodeName { get; }
        public INovelBusNodeNotify BusNodeNotify { get; set; }

        public NovelBusNodeSocket(string sNodeName)
        {
            BusNodeName = sNodeName;
        }

        /// <summary>
        /// 连接总线并注册节点，注册结果通知处理完后返回是否注册成功
        /// </summary>
        public bool Init(string strIP, int iPort, int iHeartTimeout)
        {
            try
            {
                client = new TcpClient(strIP, iPort);
            }
            catch (SocketException)
            {
                return false;
            }
            new Thread(ReceiveThread) { IsBackground = true }.Start();
            new Thread(() =>
            {
                foreach (Action notify in queueNotify.GetConsumingEnumerable())
                {
                    notify();
                }
            }) { IsBackground = true }.Start();
            Send("Regist", BusNodeName, null);
            registEvent.WaitOne();
            return bRegisted;
        }

        /// <summary>
        /// 断开总线连接
        /// </summary>
        public void UnInit()
        {
            client.Close();
        }

        public int SubscribeMessage(List<string> listMessageID)
        {
            Send("Subscribe", string.Join(";", listMessageID), null);
            return queueSubscribeResult.Take();
        }

        public void BroadcastMessage(string sMessageID, string sFromNodeName, byte[] pData)
        {
            Send("Broadcast", sMessageID, pData);
        }

        private void Send(string sType, string sArg, byte[] pData)
        {
            lock (client)
            {
                BusFrame.Write(client.GetStream(), sType, sArg, null, pData);
            }
        }

        private void ReceiveThread()
        {
            try
            {
                BinaryReader reader = new BinaryReader(client.GetStream());
                while (true)
                {
                    BusFrame frame = BusFrame.Read(reader);
                    switch (frame.sType)
                    {
                        case "RegistResult":
                            queueNotify.Add(() =>
                            {
                                bRegisted = bool.Parse(frame.sArg1);
                                BusNodeNotify.OnRegistResult(this, bRegisted, frame.sArg2);
                                registEvent.Set();
                            });
                            break;
                        case "SubscribeResult":
                            queueSubscribeResult.Add(int.Parse(frame.sArg1));
                            break;
                        case "Message":
                            BusMessage busMessage = new BusMessage { sMessageID = frame.sArg1, sFromNodeName = frame.sArg2, pData = frame.pData };
                            queueNotify.Add(() => BusNodeNotify.OnReceiveMessage(this, busMessage));
                            break;
                        case "OtherRegist":
                            queueNotify.Add(() => BusNodeNotify.OnOtherBusNodeRegistNotify(this, frame.sArg1));
                            break;
                        case "OtherUnregist":
                            queueNotify.Add(() => BusNodeNotify.OnOtherBusNodeUnregistNotify(this, frame.sArg1));
                            break;
                    }
                }
            }
            catch (Exception)
            {
                //连接已断开
                registEvent.Set();
            }
        }
    }
}
