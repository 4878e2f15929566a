/*
 * Constructs the rights-management bus node, then runs a Windows Forms message loop with no form
 * so the process stays alive.
 */
namespace NovelRightsMgrServer
{
    using System.Windows.Forms;

    static class Program
    {
        /// <summary>
        /// 启动权限管理服务节点，并保持消息循环
        /// </summary>
        static void Main()
        {
            new NovelRightsMgrServerBusNode();
            Application.Run();
        }
    }
}
