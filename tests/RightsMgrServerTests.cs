/*
 * Tests the rights-management server end to end over TCP. A shared fixture starts NovelBusServer
 * in-process on the configured port, constructs the server node and registers a TestBusNode. Each
 * test calls TestBusNode helpers, which broadcast a protobuf command and block until the matching
 * result event arrives through the node's notify callback. xUnit builds the fixture once for the
 * class, so every test shares the same server and its logins persist between tests; that is why
 * each test logs in users no other test uses. The bus forwards result events to every subscribed
 * node, so each helper picks its own answer by request ID or by token.
 */
namespace NovelRightsMgrServer.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using Google.Protobuf;
    using NovelBusInterface;
    using NovelBusNodeSocketCS;
    using NovelMedicalPlatformConfigNS;
    using Xunit;

    /// <summary>
    /// 总线替身与权限管理服务，按 src/bin 中的配置启动，供本类所有测试共用
    /// </summary>
    public class RightsMgrServerFixture
    {
        public TestBusNode TestNode { get; }

        public RightsMgrServerFixture()
        {
            // The current directory moves to src/bin so that the relative config path on the next
            // line resolves to src/Config; the folder two levels above the test output folder must
            // contain src.
            Directory.SetCurrentDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "src", "bin"));
            NovelMedicalPlatformConfig.Instance().LoadConfig("..\\Config\\NovelMedicalPlatformConfig.xml");
            // The bus must be listening before any node connects, because TestBusNode's Init
            // returns false when the TCP connection is refused, and that fails the assertion.
            NovelBusServer.Start(NovelMedicalPlatformConfig.Instance().GetConfigValueInt("SystemConfig\\SystemBusConfig\\SystemBusPort"));
            new NovelRightsMgrServerBusNode();
            TestNode = new TestBusNode("RightsMgrTestNode");
        }
    }

    /// <summary>
    /// 测试节点：发送权限管理命令，收取对应的结果事件
    /// </summary>
    public class TestBusNode : INovelBusNodeNotify
    {
        public const string PublicKey = "TestPublicKey";
        public NovelBusNodeSocket BusNode { get; }
        /// <summary>
        /// The notify thread fills this with the names of nodes that left the bus, and tests wait
        /// on it to learn that a departure was announced.
        /// </summary>
        public BlockingCollection<string> QueueUnregist { get; } = new BlockingCollection<string>();
        /// <summary>
        /// Every received message lands here, including results for other requests or other nodes;
        /// Ask takes messages off this queue and throws away those that are not its answer.
        /// </summary>
        private BlockingCollection<BusMessage> queueMessage = new BlockingCollection<BusMessage>();

        public TestBusNode(string sNodeName)
        {
            NovelMedicalPlatformConfig config = NovelMedicalPlatformConfig.Instance();
            // BusNodeNotify is set before Init because Init blocks until the registration result
            // has been passed to OnRegistResult on this object.
            BusNode = new NovelBusNodeSocket(sNodeName) { BusNodeNotify = this };
            Assert.True(BusNode.Init(config.GetConfigValue("SystemConfig\\SystemBusConfig\\SystemBusIP"),
                config.GetConfigValueInt("SystemConfig\\SystemBusConfig\\SystemBusPort"), 30));
        }

        public msgRightsMgrServer_LoginResult_Event Login(string strUserName, string strPassword)
        {
            // A fresh GUID lets Ask tell this login's answer apart from other LoginResult events,
            // such as those caused by another node's logins.
            string sRequestID = Guid.NewGuid().ToString();
            var msgLogin = new msgRightsMgrServer_Login_Command { UserName = strUserName, Password = strPassword, PublicKey = PublicKey, RequestID = sRequestID };
            return Ask("RightsMgrServer_Login_Command", msgLogin, "RightsMgrServer_LoginResult_Event",
                msgRightsMgrServer_LoginResult_Event.Parser, ret => ret.RequestID == sRequestID);
        }

        public msgRightsMgrServer_LogoutResult_Event Logout(string strUserName, string strToken)
        {
            // The logout command carries no request ID, so the answer is matched by the token it
            // echoes; a refusal that did not echo the token would end in a TimeoutException.
            var msgLogout = new msgRightsMgrServer_Logout_Command { UserName = strUserName, UserToken = strToken };
            return Ask("RightsMgrServer_Logout_Command", msgLogout, "RightsMgrServer_LogoutResult_Event",
                msgRightsMgrServer_LogoutResult_Event.Parser, ret => ret.UserToken == strToken);
        }

        public msgRightsMgrServer_IsValidUserResult_Event IsValidUser(string strToken)
        {
            string sRequestID = Guid.NewGuid().ToString();
            var msgIsValid = new msgRightsMgrServer_IsValidUser_Command { UserToken = strToken, RequestID = sRequestID };
            return Ask("RightsMgrServer_IsValidUser_Command", msgIsValid, "RightsMgrServer_IsValidUserResult_Event",
                msgRightsMgrServer_IsValidUserResult_Event.Parser, ret => ret.RequestID == sRequestID);
        }

        /// <summary>
        /// 广播命令，等待属于它的结果事件
        /// </summary>
        private T Ask<T>(string sCommandID, IMessage msgCommand, string sEventID, MessageParser<T> parser, Func<T, bool> isAnswer)
            where T : IMessage<T>
        {
            BusNode.BroadcastMessage(sCommandID, BusNode.BusNodeName, msgCommand.ToByteArray());
            // Each TryTake waits up to 5000 ms, and the wait starts over after every message, so
            // unrelated traffic can make the total wait longer; only 5 s with no message at all
            // throws. Messages that don't match are dropped, not put back.
            while (queueMessage.TryTake(out BusMessage busMessage, 5000))
            {
                if (busMessage.sMessageID == sEventID)
                {
                    T answer = parser.ParseFrom(busMessage.pData);
                    if (isAnswer(answer))
                    {
                        return answer;
                    }
                }
            }
            throw new TimeoutException("No answer to " + sCommandID);
        }

        public void OnRegistResult(INovelBusNode busNode, bool bSuccess, string strErrorInfo)
        {
            // Subscribing inside the registration callback means Init returns only after the
            // result events are subscribed. The blocking SubscribeMessage does not stall the
            // notify thread, because the receive thread queues the subscribe reply directly rather
            // than through the notify queue.
            Assert.Equal(0, busNode.SubscribeMessage(new List<string>
            {
                "RightsMgrServer_LoginResult_Event", "RightsMgrServer_LogoutResult_Event", "RightsMgrServer_IsValidUserResult_Event",
            }));
        }

        public void OnReceiveMessage(INovelBusNode busNode, BusMessage busMessage) => queueMessage.Add(busMessage);
        public void OnOtherBusNodeUnregistNotify(INovelBusNode busNode, string sOtherBusNodeName) => QueueUnregist.Add(sOtherBusNodeName);
        public void OnOtherBusNodeRegistNotify(INovelBusNode busNode, string sOtherBusNodeName) { }
        public void OnUnregistNotify(INovelBusNode busNode) { }
        public void OnDataUpdateNotify(INovelBusNode busNode, bool bDelete, string strDataID) { }
        public void OnReceiveData(INovelBusNode busNode, string sDataID, byte[] pData, int nDataLen) { }
    }

    public class RightsMgrServerTests : IClassFixture<RightsMgrServerFixture>
    {
        private readonly TestBusNode testNode;

        public RightsMgrServerTests(RightsMgrServerFixture fixture)
        {
            testNode = fixture.TestNode;
        }

        [Fact]
        public void Login_KnownUser_GetsTokenWithUserIdAndRights()
        {
            var ret = testNode.Login("doctor", "doctor123");

            Assert.True(ret.LoginResult);
            // The token has to decrypt with the PublicKey sent in the login command, and the
            // pattern fixes every field except the 14-digit one.
            Assert.Matches(@"^2;doctor;\d{14};2;Diagnose;Prescribe;$", NovelCrypto.NovelCrypto.Decryption(ret.UserToken, TestBusNode.PublicKey));
        }

        [Fact]
        public void IsValidUser_TokenFromLogin_IsValid()
        {
            string strToken = testNode.Login("nurse", "nurse123").UserToken;

            var ret = testNode.IsValidUser(strToken);

            Assert.True(ret.ValidResult);
            Assert.Equal(strToken, ret.UserToken);
        }

        [Fact]
        public void Logout_LoggedInUser_DropsTokenAndAllowsLoginAgain()
        {
            string strToken = testNode.Login("admin", "admin123").UserToken;

            Assert.True(testNode.Logout("admin", strToken).LogoutResult);
            Assert.False(testNode.IsValidUser(strToken).ValidResult);
            // A second successful login after logout shows that the server also released the
            // duplicate-login check, not just the token.
            Assert.True(testNode.Login("admin", "admin123").LoginResult);
        }

        [Fact]
        public void NodeLeaving_DropsOnlyTheUsersItLoggedIn()
        {
            string strStayToken = testNode.Login("pharmacist", "pharmacist123").UserToken;
            // This node's login result also reaches testNode, whose later Ask calls skip it
            // because its request ID does not match.
            TestBusNode leavingNode = new TestBusNode("RightsMgrLeavingNode");
            string strLeftToken = leavingNode.Login("guest", "guest123").UserToken;

            // Closing the socket makes the bus's read fail; the bus then removes the node and
            // sends OtherUnregist to the nodes that remain.
            leavingNode.BusNode.UnInit();

            // Waiting for the announcement makes sure the departure has reached the bus before the
            // tokens are checked.
            Assert.True(testNode.QueueUnregist.TryTake(out string sNodeName, 5000));
            Assert.Equal("RightsMgrLeavingNode", sNodeName);
            Assert.False(testNode.IsValidUser(strLeftToken).ValidResult);
            Assert.True(testNode.IsValidUser(strStayToken).ValidResult);
            Assert.True(testNode.Login("guest", "guest123").LoginResult);
        }

        [Fact]
        public void RefusedCommands_AnswerFalseWithReason()
        {
            var refused = testNode.Login("radiologist", "wrong");
            Assert.False(refused.LoginResult);
            // The error text comes back unchanged from the server; this one is the text the
            // UserDao gives for a wrong password.
            Assert.Equal("密码错误", refused.ErrorInfo);

            string strToken = testNode.Login("radiologist", "radiologist123").UserToken;
            // radiologist stays logged in after this test, because the shared server keeps the
            // session.
            var second = testNode.Login("radiologist", "radiologist123");
            Assert.False(second.LoginResult);
            Assert.Equal("当前用户已登录，不能重复登录", second.ErrorInfo);

            // Logout is refused for a token the server does not hold, even though the user is
            // logged in; the answer is still matched because it echoes the token.
            var wrongToken = testNode.Logout("radiologist", "wrong-token");
            Assert.False(wrongToken.LogoutResult);
            Assert.Equal("当前用户未登录，不能登出", wrongToken.ErrorInfo);
            // A valid token paired with a different user name is refused as well.
            Assert.False(testNode.Logout("nobody", strToken).LogoutResult);

            var unknown = testNode.IsValidUser("unknown-token");
            Assert.False(unknown.ValidResult);
            Assert.Equal("unknown-token", unknown.UserToken);
        }
    }
}
