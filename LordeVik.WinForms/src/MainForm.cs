/*
 * Shows the login result after a successful login, filling its text box once during construction
 * from QPLoginData and current QP calls. On load it starts the heartbeat, and a one-second timer
 * shows the heartbeat's status. Closing the form by any route stops the timer and the heartbeat,
 * then calls QP.LeaveLogin. Each of these steps has its own try, so one failure does not skip the
 * rest.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LordeVik.WinForms
{
    /// <summary>
    /// 登录成功后的主窗口（示例）。业务开发者可在此扩展。
    /// </summary>
    public sealed class MainForm : Form
    {
        private readonly QPLoginConfig _cfg;
        private readonly QPLoginData _data;
        private readonly string _mode;
        private QPHeartbeatRunner _heartbeat;
        private Label _lblHeartbeat;
        private Timer _timer;

        public MainForm(QPLoginConfig cfg, QPLoginData data, string mode)
        {
            // A null config or null data is replaced with an empty object, so the title and info
            // text can still be built.
            _cfg = cfg ?? new QPLoginConfig();
            _data = data ?? new QPLoginData();
            _mode = mode;
            BuildUi();
            Load += (s, e) => OnFormLoad();
            FormClosing += (s, e) => OnFormClosing();
        }

        private void BuildUi()
        {
            Text = _cfg.AppTitle + " - 主程序（" + _mode + "登录）";
            Font = new Font("Microsoft YaHei UI", 9F);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            ClientSize = new Size(440, 340);

            var txtInfo = new TextBox
            {
                Left = 12, Top = 12, Width = 416, Height = 210,
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                BackColor = Color.White, Font = new Font("Consolas", 9.5F)
            };
            // The info is a snapshot: expiry and remaining time are not refreshed while the form
            // is open.
            txtInfo.Text = BuildInfoText();
            Controls.Add(txtInfo);

            _lblHeartbeat = new Label { Left = 14, Top = 232, Width = 416, Height = 24, Text = "心跳：未启动", AutoSize = false };
            Controls.Add(_lblHeartbeat);

            var btnCopy = new Button { Text = "复制机器码", Left = 12, Top = 262, Width = 130, Height = 40 };
            btnCopy.Click += (s, e) => { try { Clipboard.SetText(QP.GetMachineCode() ?? ""); } catch { } };
            var btnLogout = new Button { Text = "退出登录", Left = 156, Top = 262, Width = 130, Height = 40 };
            // Logout only closes this form, which runs the closing cleanup; anything after that
            // depends on the caller.
            btnLogout.Click += (s, e) => Close();
            var btnExit = new Button { Text = "退出程序", Left = 300, Top = 262, Width = 128, Height = 40 };
            // Close runs OnFormClosing first, so the heartbeat is stopped and LeaveLogin is called
            // before Application.Exit ends the message loops.
            btnExit.Click += (s, e) => { Close(); Application.Exit(); };
            Controls.Add(btnCopy);
            Controls.Add(btnLogout);
            Controls.Add(btnExit);
        }

        private string BuildInfoText()
        {
            return $"登录模式 : {_mode}\r\n"
                 + $"到期时间 : {_data.ExpireTime}\r\n"
                 + $"剩余时间 : {_data.SurplusText}\r\n"
                 + $"剩余秒数 : {_data.SurplusSeconds}\r\n"
                 + $"登录次数 : {_data.LoginCount}\r\n"
                 + $"卡密规则 : {_data.Rule}\r\n"
                 + $"点　　数 : {_data.Points}\r\n"
                 + $"附加数据 : {_data.AttachData}\r\n"
                 + $"机 器 码 : {SafeGet(QP.GetMachineCode)}\r\n"
                 + $"服务器时间: {SafeGet(QP.GetServerTime)}";
        }

        private void OnFormLoad()
        {
            // The heartbeat starts on Load instead of in the constructor, so it runs only while
            // the window is shown and is stopped in OnFormClosing.
            _heartbeat = LoginKit.StartHeartbeat(_cfg);
            _timer = new Timer { Interval = 1000 };
            _timer.Tick += (s, e) =>
            {
                // The timer only polls IsRunning and Ticks, and a null runner is shown as stopped.
                _lblHeartbeat.Text = _heartbeat != null && _heartbeat.IsRunning
                    ? $"心跳：运行中，成功 {_heartbeat.Ticks} 次"
                    : "心跳：已停止";
            };
            _timer.Start();
        }

        private void OnFormClosing()
        {
            try { _timer?.Stop(); } catch { }
            try { _heartbeat?.Stop(); } catch { }
            // LeaveLogin runs last, after the timer and the heartbeat are stopped.
            try { QP.LeaveLogin(); } catch { }
        }

        /// <summary>
        /// A throwing call or a null result becomes an empty string, so BuildInfoText never fails
        /// on these fields.
        /// </summary>
        private static string SafeGet(Func<string> f)
        {
            try { return f() ?? ""; } catch { return ""; }
        }
    }
}
