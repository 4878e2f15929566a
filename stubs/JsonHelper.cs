// 平台公共库 Novel.CommonUtil 的替身：JSON 反序列化交给 Newtonsoft.Json
namespace Novel.CommonUtil.Helpers
{
    using Newtonsoft.Json;

    public static class JsonHelper
    {
        public static T Deserialize<T>(string strJson)
        {
            return JsonConvert.DeserializeObject<T>(strJson);
        }
    }
}
