// 平台数据库访问库的替身：用户库按 UserTable.json 中的用户表校验登录与登出
namespace NovelDBDefine
{
    /// <summary>
    /// 服务调用结果
    /// </summary>
    public class ServiceResult<T>
    {
        public bool Success { get; set; }
        public string Message { get; set; }
        public T Value { get; set; }
    }
}

namespace NovelDBDefine.SystemParameter
{
    using System.Collections.Generic;

    public class UserRequest
    {
        public string LoginName { get; set; }
        public string Password { get; set; }
        public int UserID { get; set; }
    }

    public class UserResponse
    {
        public int UserID { get; set; }
        public string LoginName { get; set; }
        public List<string> UserRights { get; set; }
    }
}

namespace NovelDB.SystemDB
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Threading.Tasks;
    using Novel.CommonUtil.Helpers;
    using NovelDBDefine;
    using NovelDBDefine.SystemParameter;

    public interface IUserDao
    {
        Task<ServiceResult<UserResponse>> Login(UserRequest req);
        Task<ServiceResult<UserResponse>> Logout(UserRequest req);
    }

    /// <summary>
    /// 用户表中的一行
    /// </summary>
    class UserRow : UserResponse
    {
        public string Password { get; set; }
    }

    class UserDao : IUserDao
    {
        private List<UserRow> listUser = JsonHelper.Deserialize<List<UserRow>>(
            File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserTable.json")));

        /// <summary>
        /// 校验用户名与密码
        /// </summary>
        public Task<ServiceResult<UserResponse>> Login(UserRequest req)
        {
            UserRow user = listUser.Find(item => item.LoginName == req.LoginName);
            ServiceResult<UserResponse> result = new ServiceResult<UserResponse>();
            if (user == null)
            {
                result.Message = "用户不存在";
            }
            else if (user.Password != req.Password)
            {
                result.Message = "密码错误";
            }
            else
            {
                result.Success = true;
                result.Value = user;
            }
            return Task.FromResult(result);
        }

        /// <summary>
        /// 登出已知用户
        /// </summary>
        public Task<ServiceResult<UserResponse>> Logout(UserRequest req)
        {
            UserRow user = listUser.Find(item => item.LoginName == req.LoginName && item.UserID == req.UserID);
            return Task.FromResult(new ServiceResult<UserResponse>
            {
                Success = user != null,
                Message = user == null ? "用户不存在" : "",
                Value = user,
            });
        }
    }
}

namespace NovelDataBase.Helpers
{
    using System.Linq;

    public static class DALFactoryManager
    {
        public static DALFactory SystemDALFactory { get; } = new DALFactory();
    }

    public class DALFactory
    {
        /// <summary>
        /// 创建实现该接口的数据访问对象
        /// </summary>
        public T CreateDAOInstance<T>()
        {
            return (T)System.Activator.CreateInstance(typeof(T).Assembly.GetTypes().First(type => type.IsClass && typeof(T).IsAssignableFrom(type)));
        }
    }
}
