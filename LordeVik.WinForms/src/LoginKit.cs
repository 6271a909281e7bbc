/*
 * Wraps the QP calls shared by the forms. EnsureInit loads the QP library if needed and connects
 * with the config. CheckVersion decides whether startup may continue after a soft stop or version
 * check. GetBulletin returns display text even on failure, and StartHeartbeat reacts to offline
 * events. Failures are reported by a message box to the given owner plus a false result, so
 * callers only need to close or stop, and the forms call EnsureInit before the other calls.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace LordeVik.WinForms
{
    /// <summary>
    /// 登录流程公共支持：初始化、公告、版本、软停、心跳等。
    /// </summary>
    public static class LoginKit
    {
        /// <summary>加载并初始化。失败时弹出错误对话框并返回 false。</summary>
        public static bool EnsureInit(QPLoginConfig cfg, IWin32Window owner)
        {
            try
            {
                // Loading happens once per process; repeat calls skip it and only run Init again.
                if (!QP.IsLoaded) QP.Load(cfg.LoadOptions);
                if (!QP.Init(cfg.Ip, cfg.Port, cfg.Soft, cfg.Version, cfg.CommKey))
                {
                    MessageBox.Show(owner, "初始化失败：" + QP.LastErrorMessage, cfg.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Any exception from loading or init becomes a false result with its message
                // shown, so callers never see it thrown.
                MessageBox.Show(owner, "加载/初始化异常：\n" + ex.Message, cfg.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>获取公告，用于窗口显示。</summary>
        public static string GetBulletin()
        {
            // A null bulletin counts as a failure, and the last QP error is shown in its place.
            try { return QP.GetBulletin() ?? ("[公告获取失败] " + QP.LastErrorMessage); }
            catch (Exception ex) { return "[异常] " + ex.Message; }
        }

        /// <summary>版本检查，返回 false 表示应该阻止程序继续（软停/强制更新）。</summary>
        public static bool CheckVersion(QPLoginConfig cfg, IWin32Window owner)
        {
            if (!QP.GetVersion(out var ver))
            {
                MessageBox.Show(owner, "版本获取失败：" + QP.LastErrorMessage, cfg.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            if (ver.SoftStop)
            {
                MessageBox.Show(owner, "软件已停用！", cfg.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            // Any difference from cfg.Version, newer or older, triggers the prompt.
            if (ver.Version != cfg.Version)
            {
                string msg = $"检测到新版本\r\n当前版本：{cfg.Version}\r\n最新版本：{ver.Version}\r\n"
                           + $"更新内容：{ver.UpdateContent}\r\n\r\n是否前往更新？";
                // The update address is opened only when the user answers Yes and the address is
                // not empty; start errors are ignored.
                if (MessageBox.Show(owner, msg, "更新提示", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes
                    && !string.IsNullOrEmpty(ver.UpdateAddress))
                {
                    try { Process.Start(new ProcessStartInfo(ver.UpdateAddress) { UseShellExecute = true }); } catch { }
                }
                // Without ForceUpdate the program continues on the current version, whatever the
                // user answered.
                if (ver.ForceUpdate) return false;
            }
            return true;
        }

        /// <summary>开启心跳。冲突/授权失效时提示并退出。</summary>
        public static QPHeartbeatRunner StartHeartbeat(QPLoginConfig cfg)
        {
            return QP.StartHeartbeat(() =>
            {
                // 尽量在当前活动窗口的 UI 线程上提示
                Action exit = () =>
                {
                    MessageBox.Show("检测到掉线 / 被顶下线 / 授权到期，程序将退出。", cfg.AppTitle,
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Without ExitOnOffline the warning is shown but the process keeps running.
                    if (cfg.ExitOnOffline) Environment.Exit(0);
                };

                // The notice goes to the active form's UI thread through BeginInvoke; with no
                // active form, no handle, or a throwing BeginInvoke, it runs directly on the
                // calling thread.
                var form = Form.ActiveForm;
                try
                {
                    if (form != null && form.IsHandleCreated) form.BeginInvoke(exit);
                    else exit();
                }
                catch { exit(); }
            });
        }
    }
}
