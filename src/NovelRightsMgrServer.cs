/*
 * Runs the rights-management service as a node on the system bus. The bus node loads the platform
 * config and connects a socket. Once registration succeeds, it subscribes to login, logout and
 * user-validation commands and hands each such message to the implementation class. The
 * implementation keeps an in-memory table of logged-in users keyed by user name, checks
 * credentials through the user DAO, issues an encrypted token per login and answers each command
 * by broadcasting a result event. When another node unregisters, every user that logged in from
 * that node is dropped from the table.
 */
using NovelDataBase.Helpers;
using NovelDB.SystemDB;
using NovelDBDefine.SystemParameter;

namespace NovelRightsMgrServer
{
    using NovelBusInterface;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Windows.Forms;
    using NovelBusNodeSocketCS;
    using NovelLogManagement;
    using NovelMedicalPlatformConfigNS;
    using Google.Protobuf;

    /// <summary>
    /// 集线器客户端节点
    /// </summary>
    public class NovelRightsMgrServerBusNode : INovelBusNodeNotify
    {
        /// <summary>
        /// Holds the session table and the DAO; every dispatched bus command and every unregister
        /// notice is forwarded to this one object.
        /// </summary>
        NovelRightsMgrServerImpl rightsMgrServerImpl;
        #region 获取本机第一个IP
        /// <summary>
        /// 获取本机第一个IP
        /// </summary>
        /// <returns></returns>
        public string GetLocalIp()
        {
            IPAddress localIP = null;
            IPAddress[] ipArray;

            // If name resolution throws, or the host has no IPv4 address (First then throws
            // InvalidOperationException), the error is logged below and the loopback fallback is
            // used.
            try
            {
                //获取本机IP
                ipArray = Dns.GetHostAddresses(Dns.GetHostName());

                // 返回本机可用的第一个IPV4
                localIP = ipArray.First(ip => ip.AddressFamily == AddressFamily.InterNetwork);
            }
            catch (Exception ex)
            {
                NovelLog.WriteLog(Log4NetLevel.ERROR, "NovelUserRightServer", "NovelRightsMgr", "Can not get local IP, error:{0}", ex.Message);
            }

            // localIP stays null only when the try block threw, so the returned string is never
            // null.
            if (localIP == null)
            {
                localIP = IPAddress.Parse("127.0.0.1");
            }

            string strIP = localIP.ToString();

            return strIP;
        }
        #endregion
        /// <summary>
        /// Set by the constructor, so it refers to the most recently constructed node and is null
        /// until one has been created.
        /// </summary>
        private static NovelRightsMgrServerBusNode instance;
        public static NovelRightsMgrServerBusNode Instance
        {
            get { return instance; }
        }
        #region 构造函数，初始化变量及配置文件
        /// <summary>
        /// 构造函数，初始化变量及配置文件
        /// </summary>
        public NovelRightsMgrServerBusNode()
        {
            // The implementation object must exist before InitConfig runs, because InitConfig
            // assigns its UserDao.
            rightsMgrServerImpl = new NovelRightsMgrServerImpl();
            instance = this;
            // A failed init is only logged; the object is still constructed and Instance still
            // points to it.
            bool bResult = this.InitConfig();
            if (!bResult)
            {
                NovelLog.WriteLog(Log4NetLevel.ERROR, "NovelUserRightServer", "NovelRightsMgr", "Init config failed!");
            }
        }
        #endregion
        private bool InitConfig()
        {
            bool bResult = true;
            // The config path is relative to the process working directory, not the executable's
            // folder, so starting the process from another directory changes which file is loaded.
            string appPath = System.IO.Directory.GetCurrentDirectory();
            string strCfgFile = System.IO.Path.Combine(appPath, "..\\Config\\NovelMedicalPlatformConfig.xml");
            NovelLog.WriteLog(Log4NetLevel.INFO, "NovelUserRightServer", "NovelRightsMgr", "Load plaform config file：{0}.", strCfgFile);
            NovelMedicalPlatformConfig.Instance().LoadConfig(strCfgFile);

            // A loopback bus address is replaced by this host's first IPv4 address; the localhost
            // comparison is case-sensitive, so only the exact lower-case spelling matches.
            string strIP = NovelMedicalPlatformConfig.Instance().GetConfigValue("SystemConfig\\SystemBusConfig\\SystemBusIP");
            if ((strIP == "127.0.0.1")
                || (string.Compare(strIP, "localhost", false) == 0))
            {
                strIP = this.GetLocalIp();
            }

            int iPort = NovelMedicalPlatformConfig.Instance().GetConfigValueInt("SystemConfig\\SystemBusConfig\\SystemBusPort");
            int iHeartTimeout = NovelMedicalPlatformConfig.Instance().GetConfigValueInt("SystemConfig\\SystemBusConfig\\SystemBusHeartTimeout");
            // The port is cast to ushort without a range check, so in an unchecked context a
            // configured 70000 becomes 70000 − 65536 = 4464.
            if (!this.InitBusSocket(strIP, (ushort)iPort, iHeartTimeout))
            {
                bResult = false;
            }
            // The DAO is created even when the bus socket failed; only the socket result decides
            // the return value.
            var factory = DALFactoryManager.SystemDALFactory;
            rightsMgrServerImpl.UserDao = factory.CreateDAOInstance<IUserDao>();
            return bResult;
        }
        #region 初始化客户端
        /// <summary>
        /// 初始化客户端
        /// </summary>
        /// <param name="IP"></param>
        /// <param name="uPort"></param>
        /// <param name="nHeartTimeoutTime"></param>
        /// <returns></returns>
        private bool InitBusSocket(string IP, ushort uPort, int nHeartTimeoutTime)
        {
            bool bResult = false;

            //创建客户端对象
            NovelBusNodeSocket BusNode = new NovelBusNodeSocket("NovelRightsMgrServer");
            if (BusNode != null)
            {
                // The notify target is set before Init so that registration and message callbacks
                // reach this node.
                BusNode.BusNodeNotify = this;
                bResult = BusNode.Init(IP, uPort, nHeartTimeoutTime);

            }
            return bResult;
        }
        #endregion

        /// <summary>
        /// 收到总线消息通知
        /// </summary>
        /// <param name="busNode">节点实例对象指针</param>
        /// <param name="busMessage"></param>
        public void OnReceiveMessage(INovelBusNode busNode, BusMessage busMessage)
        {
            // Only the three command IDs subscribed in OnRegistResult are handled here; any other
            // message ID is ignored.
            switch (busMessage.sMessageID)
            {
                case "RightsMgrServer_Login_Command":
                    rightsMgrServerImpl.onRevLoginCommandMsg(busNode, busMessage);
                    break;
                case "RightsMgrServer_Logout_Command":
                    rightsMgrServerImpl.onRevLogoutCommandMsg(busNode, busMessage);
                    break;
                case "RightsMgrServer_IsValidUser_Command":
                    rightsMgrServerImpl.onRevIsValidUserCommandMsg(busNode, busMessage);
                    break;
            }
        }

        /// <summary>
        /// 收到其他节点注册通知
        /// </summary>
        /// <param name="busNode">节点实例对象指针</param>
        /// <param name="sOtherBusNodeName">其他节点名称</param>
        public void OnOtherBusNodeRegistNotify(INovelBusNode busNode, string sOtherBusNodeName)
        {
        }
        /// <summary>
        /// 其他节点反注册通知
        /// </summary>
        /// <param name="busNode">节点实例对象指针</param>
        /// <param name="sOtherBusNodeName">其他节点名称</param>
        public void OnOtherBusNodeUnregistNotify(INovelBusNode busNode, string sOtherBusNodeName)
        {
            // Drops every session whose LoginNodeName matches the departing node, so the tokens
            // issued to that node's users stop validating.
            rightsMgrServerImpl.OnOneNodeUnregist(sOtherBusNodeName);
        }
        /// <summary>
        /// 收到总线节点注册通知
        /// </summary>
        /// <param name="busNode"></param>
        /// <param name="bSuccess"></param>
        /// <param name="strErrorInfo"></param>
        public void OnRegistResult(INovelBusNode busNode, bool bSuccess, string strErrorInfo)
        {
            // Subscription happens only after a successful registration, and the list must stay in
            // step with the cases in OnReceiveMessage. A non-zero result shows a message box,
            // which blocks the calling thread until it is dismissed.
            if (bSuccess)
            {
                List<string> subscribeMessageList = new List<string>();
                subscribeMessageList.Add("RightsMgrServer_Login_Command");
                subscribeMessageList.Add("RightsMgrServer_Logout_Command");
                subscribeMessageList.Add("RightsMgrServer_IsValidUser_Command");
                int iRe = busNode.SubscribeMessage(subscribeMessageList);
                if (iRe != 0)
                    MessageBox.Show("订阅消息失败");
            }
        }
        /// <summary>
        /// 收到总线节点反注册通知
        /// </summary>
        /// <param name="busNode"></param>
        public void OnUnregistNotify(INovelBusNode busNode)
        {
        }
        /// <summary>
        /// 数据更新通知
        /// </summary>
        /// <param name="busNode">节点实例对象指针</param>
        /// <param name="bDelete">是否为删除</param>
        /// <param name="strDataID">数据ID</param>
        public void OnDataUpdateNotify(INovelBusNode busNode, bool bDelete, string strDataID)
        {
        }
        /// <summary>
        /// 收到共享数据
        /// </summary>
        /// <param name="busNode">节点实例对象指针</param>
        /// <param name="sDataID">共享数据ID</param>
        /// <param name="pData">收到的共享数据</param>
        /// <param name="nDataLen">数据长度</param>
        public void OnReceiveData(INovelBusNode busNode, string sDataID, byte[] pData, int nDataLen)
        {
        }
    }

    #region 定义变量
    /// <summary>
    /// Session record for one user in the implementation's table. RequestID is echoed in the login
    /// reply, PublicKey encrypts and decrypts the token, and LoginNodeName ties the session to the
    /// node that sent the login.
    /// </summary>
    class UserInfo
    {
        /// <summary>
        /// 用户名
        /// </summary>
        public string UserName { get; set; }
        /// <summary>
        /// 用户ID
        /// </summary>
        public int UserID { get; set; }
        /// <summary>
        /// 公钥
        /// </summary>
        public string PublicKey { get; set; }
        /// <summary>
        /// 登入请求ID
        /// </summary>
        public string RequestID { get; set; }
        /// <summary>
        /// 验证口令
        /// </summary>
        public string UserToken { get; set; }
        /// <summary>
        /// 登入节点名
        /// </summary>
        public string LoginNodeName { get; set; }
    }
    #endregion
    #region
    /// <summary>
    /// 类名: NovelRightsMgrServerImpl
    /// 功能描述： 权限管理服务主类
    /// </summary>
    class NovelRightsMgrServerImpl
    {
        /// <summary>
        /// Session table keyed by user name; a name appears at most once, which is what makes a
        /// second login for the same user fail.
        /// </summary>
        private Dictionary<string, UserInfo> dictUserInfo = new Dictionary<string, UserInfo>();
        private UserResponse _userLoginRsp;
        public UserResponse UserLoginRsp { get { return _userLoginRsp; } }
        public IUserDao UserDao { get; set; }
        #region 订阅消息处理
        /// <summary>
        /// 接收登入命令msg处理
        /// </summary>
        /// <param name="BusNode"></param>
        /// <param name="busMessage"></param>
        public void onRevLoginCommandMsg(INovelBusNode BusNode, BusMessage busMessage)
        {
            // Parses the protobuf payload; a malformed payload makes ParseFrom throw, and then no
            // result event is sent.
            msgRightsMgrServer_Login_Command msgLoginReq = msgRightsMgrServer_Login_Command.Parser.ParseFrom(busMessage.pData);
            UserRequest req = new UserRequest()
            {
                LoginName = msgLoginReq.UserName,
                Password = msgLoginReq.Password
            };
            // A user already in the table gets a failure reply carrying the new RequestID, and the
            // existing session is left untouched.
            if (dictUserInfo.Keys.Contains(msgLoginReq.UserName))
            {
                //返回错误：当前用户已登录
                msgRightsMgrServer_LoginResult_Event msgLoginRet = new msgRightsMgrServer_LoginResult_Event();
                //回传请求ID
                msgLoginRet.RequestID = msgLoginReq.RequestID;
                msgLoginRet.LoginResult = false;
                msgLoginRet.ErrorInfo = "当前用户已登录，不能重复登录";
                BusNode.BroadcastMessage("RightsMgrServer_LoginResult_Event", BusNode.BusNodeName, msgLoginRet.ToByteArray());
            }
            else
            {
                //存入认证信息：为了解决异步问题，此时还没认证成功
                UserInfo userInfo = new UserInfo
                {
                    UserName = msgLoginReq.UserName,
                    PublicKey = msgLoginReq.PublicKey,
                    RequestID = msgLoginReq.RequestID,
                    UserToken = Guid.NewGuid().ToString(),
                    LoginNodeName = busMessage.sFromNodeName,
                };
                // The GUID set above is a placeholder token that success replaces. Login returns a
                // task whose Result is read synchronously, so this handler waits for the DAO
                // before replying.
                var result = UserDao?.Login(req);
                msgRightsMgrServer_LoginResult_Event msgLoginRet = new msgRightsMgrServer_LoginResult_Event();
                var info = result.Result;
                var loginRsp = info?.Value;
                //认证成功时返回认证成功指令
                if (info?.Success ?? false)
                {
                    // The session is stored only when the DAO reports success; a failed check
                    // never leaves an entry behind.
                    dictUserInfo.Add(msgLoginReq.UserName, userInfo);
                    //回传请求ID
                    msgLoginRet.RequestID = dictUserInfo[loginRsp!.LoginName].RequestID;
                    msgLoginRet.LoginResult = true;
                    // The token is encrypted with the public key from the login request and then
                    // replaces the placeholder GUID, so later logout and validation must present
                    // this exact string.
                    msgLoginRet.UserToken = __CreateToken(loginRsp, dictUserInfo[loginRsp!.LoginName].PublicKey);
                    dictUserInfo[loginRsp!.LoginName].UserToken = msgLoginRet.UserToken;
                    dictUserInfo[loginRsp!.LoginName].UserID = loginRsp.UserID;
                }
                else
                {
                    // On failure the table is unchanged, and the DAO message becomes the error
                    // text, or an empty string when there is none.
                    msgLoginRet.RequestID = msgLoginReq.RequestID;
                    msgLoginRet.LoginResult = false;
                    msgLoginRet.ErrorInfo = info?.Message ?? "";
                }
                // Replies are broadcast from this node rather than addressed to the sender;
                // receivers pair them with their request by RequestID.
                BusNode.BroadcastMessage("RightsMgrServer_LoginResult_Event", BusNode.BusNodeName, msgLoginRet.ToByteArray());
            }
        }
        /// <summary>
        /// 接收登出命令msg处理
        /// </summary>
        /// <param name="BusNode"></param>
        /// <param name="busMessage"></param>
        public void onRevLogoutCommandMsg(INovelBusNode BusNode, BusMessage busMessage)
        {
            msgRightsMgrServer_Logout_Command msgLogout = msgRightsMgrServer_Logout_Command.Parser.ParseFrom(busMessage.pData);
            // Logout needs both a known user name and the exact token issued at login; either
            // mismatch yields a failure reply that echoes the caller's token.
            if (!dictUserInfo.Keys.Contains(msgLogout.UserName)
                || dictUserInfo[msgLogout.UserName].UserToken != msgLogout.UserToken)
            {
                //返回错误：当前用户未登录
                msgRightsMgrServer_LogoutResult_Event msgLogoutRet = new msgRightsMgrServer_LogoutResult_Event();
                msgLogoutRet.UserToken = msgLogout.UserToken;
                msgLogoutRet.LogoutResult = false;
                msgLogoutRet.ErrorInfo = "当前用户未登录，不能登出";
                BusNode.BroadcastMessage("RightsMgrServer_LogoutResult_Event", BusNode.BusNodeName, msgLogoutRet.ToByteArray());
            }
            else
            {
                // The UserID stored at login is passed to the DAO, not a value taken from the
                // logout message.
                UserRequest req = new UserRequest
                {
                    LoginName = msgLogout.UserName,
                    UserID = dictUserInfo[msgLogout.UserName].UserID,
                };
                var result = UserDao?.Logout(req);
                msgRightsMgrServer_LogoutResult_Event msgLogoutRet = new msgRightsMgrServer_LogoutResult_Event();
                msgLogoutRet.UserToken = msgLogout.UserToken;
                var info = result.Result;
                // The session is removed only when the DAO confirms the logout; on failure it
                // stays, and its token remains valid.
                if (info?.Success ?? false)
                {
                    msgLogoutRet.LogoutResult = true;
                    //移出用户认证信息
                    dictUserInfo.Remove(req.LoginName);
                }
                else
                {
                    msgLogoutRet.LogoutResult = false;
                    msgLogoutRet.ErrorInfo = info?.Message ?? "";
                }
                BusNode.BroadcastMessage("RightsMgrServer_LogoutResult_Event", BusNode.BusNodeName, msgLogoutRet.ToByteArray());
            }
        }
        /// <summary>
        /// 验证口令识别处理
        /// </summary>
        /// <param name="BusNode"></param>
        /// <param name="busMessage"></param>
        public void onRevIsValidUserCommandMsg(INovelBusNode BusNode, BusMessage busMessage)
        {
            msgRightsMgrServer_IsValidUser_Command msgIsValid = msgRightsMgrServer_IsValidUser_Command.Parser.ParseFrom(busMessage.pData);
            msgRightsMgrServer_IsValidUserResult_Event msgIsValidRet = new msgRightsMgrServer_IsValidUserResult_Event();
            // Token and RequestID are echoed so the requester can pair the verdict with its query;
            // validation changes no session state.
            msgIsValidRet.UserToken = msgIsValid.UserToken;
            msgIsValidRet.RequestID = msgIsValid.RequestID;
            //认证登入用户
            if (__IsValidUser(msgIsValid.UserToken))
            {
                msgIsValidRet.ValidResult = true;
            }
            else
            {
                msgIsValidRet.ValidResult = false;
            }
            BusNode.BroadcastMessage("RightsMgrServer_IsValidUserResult_Event", BusNode.BusNodeName, msgIsValidRet.ToByteArray());
        }
        #endregion
        #region 数据库处理结果处理
        /// <summary>
        /// 接收数据库管理登入响应msg处理
        /// </summary>
        /// <param name="BusNode"></param>
        /// <param name="busMessage"></param>
        public void onRevDBLoginEventMsg(INovelBusNode BusNode, BusMessage busMessage)
        {
            NovelDBAccess.msgDataServerRsp msgLoginRes = NovelDBAccess.msgDataServerRsp.Parser.ParseFrom(busMessage.pData);
            msgRightsMgrServer_LoginResult_Event msgLoginRet = new msgRightsMgrServer_LoginResult_Event();
            // Reads the first JSON string of the data-server response as a ServiceResult and uses
            // its LoginName to find the pending session; a name missing from the table makes the
            // dictionary indexer throw.
            var info = Novel.CommonUtil.Helpers.JsonHelper.Deserialize<NovelDBDefine.ServiceResult<UserResponse>>(msgLoginRes.JsonRsp[0]);
            var loginRsp = info?.Value;
            msgLoginRet.RequestID = dictUserInfo[loginRsp!.LoginName].RequestID;
            //登入权限管理系统成功时返回认证成功指令
            if (msgLoginRes.Status)
            {
                msgLoginRet.LoginResult = true;
                msgLoginRet.UserToken = __CreateToken(loginRsp, dictUserInfo[loginRsp!.LoginName].PublicKey);
                dictUserInfo[loginRsp!.LoginName].UserToken = msgLoginRet.UserToken;
                dictUserInfo[loginRsp!.LoginName].UserID = loginRsp.UserID;
            }
            else//登入权限管理系统失败
            {
                msgLoginRet.LoginResult = false;
                msgLoginRet.ErrorInfo = msgLoginRes.Msg;
                //移出用户认证信息
                dictUserInfo.Remove(loginRsp!.LoginName);
            }
            BusNode.BroadcastMessage("RightsMgrServer_LoginResult_Event", BusNode.BusNodeName, msgLoginRet.ToByteArray());
        }
        /// <summary>
        /// 接收数据库管理权限管理系统登出响应响应消息msg处理
        /// </summary>
        /// <param name="BusNode"></param>
        /// <param name="busMessage"></param>
        public void onRevDBLogoutEventMsg(INovelBusNode BusNode, BusMessage busMessage)
        {
            NovelDBAccess.msgDataServerRsp msgLogoutRes = NovelDBAccess.msgDataServerRsp.Parser.ParseFrom(busMessage.pData);
            msgRightsMgrServer_LogoutResult_Event msgLogoutRet = new msgRightsMgrServer_LogoutResult_Event();
            // Here the first JSON string is read as a bare UserResponse, and the reply carries the
            // stored session token rather than one taken from the message.
            var info = Novel.CommonUtil.Helpers.JsonHelper.Deserialize<UserResponse>(msgLogoutRes.JsonRsp[0]);
            msgLogoutRet.UserToken = dictUserInfo[info.LoginName].UserToken;
            //登出权限管理系统成功时
            if (msgLogoutRes.Status)
            {
                msgLogoutRet.LogoutResult = true;
                //移出用户认证信息
                dictUserInfo.Remove(info.LoginName);
            }
            else//登出权限管理系统失败
            {
                msgLogoutRet.LogoutResult = false;
                msgLogoutRet.ErrorInfo = msgLogoutRes.Msg;

            }
            BusNode.BroadcastMessage("RightsMgrServer_LogoutResult_Event", BusNode.BusNodeName, msgLogoutRet.ToByteArray());
        }
        #endregion

        #region 其他方法
        /// <summary>
        /// 节点反注册后清除登录信息
        /// </summary>
        /// <param name="strNodeName"></param>
        public void OnOneNodeUnregist(string strNodeName)
        {
            // Selects every session that logged in from the departing node; the query is lazy and
            // runs only when materialised below.
            var loginNode = dictUserInfo.Where(item => item.Value?.LoginNodeName == strNodeName);
            if (loginNode is null)
            {
                return;
            }
            // ToList snapshots the matching pairs first, so the dictionary is not modified while
            // the query is still enumerating it.
            loginNode?.ToList()?.ForEach(item=>dictUserInfo.Remove(item.Key));
        }
        /// <summary>
        /// 根据验籍和秘钥创建验证口令
        /// </summary>
        /// <param name="info"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        private string __CreateToken(UserResponse info, string key)
        {
            string strToken = "";
            //拉串包含ID;用户名;时间;权限数量;权限1;权限2;等
            string strRights = info.UserRights.Count+";";
            foreach(var item in info.UserRights)
            {
                strRights += item + ";";
            }
            // __IsValidUser compares field index 1 (LoginName) after decryption, so the order of
            // these fields must not change.
            strToken = info.UserID + ";"
                    + info.LoginName + ";"
                    + DateTime.Now.ToString("yyyyMMddHHmmss") + ";"
                    + strRights;
            //与公钥进行加密
            strToken = NovelCrypto.NovelCrypto.Encryption(strToken, key);
            return strToken;
        }
        /// <summary>
        /// 认证用户是否合法
        /// </summary>
        /// <param name="strToken">认证口令</param>
        /// <returns></returns>
        private bool __IsValidUser(string strToken)
        {
            bool userVaild = false;
            string strKey = "";
            string strUserName = "";
            //根据验证口令查找对应用户
            foreach (var item in dictUserInfo)
            {
                // Linear scan: the first session whose stored token equals the given string
                // supplies the user name and key, so the cost grows with the number of logged-in
                // users.
                if (item.Value.UserToken == strToken)
                {
                    strUserName = item.Value.UserName;
                    strKey = item.Value.PublicKey;
                    break;
                }
            }
            //认证用户
            if (strKey != "")
            {
                //解密认证串
                string strUserInfo = NovelCrypto.NovelCrypto.Decryption(strToken, strKey);
                // The token is accepted only if it decrypts to at least two fields and the second
                // field equals the session's user name; only that field is compared.
                string[] info = strUserInfo.Split(';');
                if (info.Length > 1 && strUserName == info[1])
                {
                    userVaild = true;
                }
            }
            return userVaild;
        }
        #endregion
    }
    #endregion
}
