/*
 * Holds the server address, software identity, window title and offline behaviour that the login
 * forms read. Every property has a default except LoadOptions, which stays null unless set.
 */
namespace LordeVik.WinForms
{
    // 登录窗口配置。
    public sealed class QPLoginConfig
    {
        public string Ip { get; set; } = "127.0.0.1";
        public ushort Port { get; set; } = 8085;
        public string Soft { get; set; } = "通用";
        public string Version { get; set; } = "1";
        public int CommKey { get; set; } = 908593599;

        public string AppTitle { get; set; } = "LordeVik 授权登录";

        public bool ExitOnOffline { get; set; } = true;

        public QPLoadOptions LoadOptions { get; set; }
    }
}
