// 平台配置库 NovelMedicalPlatformConfigNS 的替身：按反斜杠分隔的路径读取 XML 配置文件
namespace NovelMedicalPlatformConfigNS
{
    using System.IO;
    using System.Xml;

    public class NovelMedicalPlatformConfig
    {
        private static NovelMedicalPlatformConfig instance = new NovelMedicalPlatformConfig();
        private XmlDocument xmlConfig = new XmlDocument();

        public static NovelMedicalPlatformConfig Instance()
        {
            return instance;
        }

        /// <summary>
        /// 加载配置文件
        /// </summary>
        public void LoadConfig(string strCfgFile)
        {
            xmlConfig.LoadXml(File.ReadAllText(strCfgFile));
        }

        /// <summary>
        /// 读取配置值，路径如 SystemConfig\SystemBusConfig\SystemBusIP
        /// </summary>
        public string GetConfigValue(string strPath)
        {
            return xmlConfig.SelectSingleNode(strPath.Replace('\\', '/'))?.InnerText;
        }

        public int GetConfigValueInt(string strPath)
        {
            return int.Parse(GetConfigValue(strPath));
        }
    }
}
