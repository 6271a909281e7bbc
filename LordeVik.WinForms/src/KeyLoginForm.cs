/*
 * Shows the key-login window. On load it initialises QP through LoginKit, fills in the machine
 * code, bulletin and server time, runs the version check, restores the remembered options and may
 * log in at once. DoLogin and DoUnbind call QP with the trimmed key from the text box. On a
 * successful login the options are written to LocalSettings, Result and LoggedInKey are set and
 * the form closes with OK. An init or version failure closes it with Abort and the Exit button
 * with Cancel, so callers should check DialogResult before reading Result.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace LordeVik.WinForms
{
    /// <summary>
    /// 卡密登录主窗口。
    /// </summary>
    public sealed class KeyLoginForm : Form
    {
        // 本地记忆相关键名
        private const string KRememberKey = "key.remember";
        private const string KAutoLogin   = "key.autologin";
        /// <summary>
        /// KSavedKey holds the key text itself, and it is emptied on the next successful login if
        /// remember is off.
        /// </summary>
        private const string KSavedKey    = "key.saved";

        private readonly QPLoginConfig _cfg;
        private readonly LocalSettings _settings;

        // UI
        private TextBox _txtBulletin, _txtKey, _txtMachine, _txtStatus;
        private CheckBox _chkRemember, _chkAuto;
        private Button _btnLogin, _btnUnbind, _btnCopy, _btnExit;

        /// <summary>登录成功后的登录数据（Form.DialogResult == OK）。</summary>
        public QPLoginData Result { get; private set; }
        /// <summary>登录成功时使用的卡密。</summary>
        public string LoggedInKey { get; private set; }

        public KeyLoginForm(QPLoginConfig cfg)
        {
            _cfg = cfg ?? new QPLoginConfig();
            // The settings file is located by AppTitle, so two configurations with the same title
            // share one file.
            _settings = new LocalSettings(_cfg.AppTitle);
            BuildUi();
            // Initialisation waits for Load instead of running in the constructor, so its message
            // boxes and Close act on a form that is being shown.
            Load += (s, e) => OnFormLoad();
        }

        private void BuildUi()
        {
            Text = _cfg.AppTitle + " - 卡密登录";
            Font = new Font("Microsoft YaHei UI", 9F);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            ClientSize = new Size(444, 404);

            // 公告
            var gbx = new GroupBox { Text = "公告", Left = 12, Top = 8, Width = 420, Height = 118 };
            _txtBulletin = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Left = 10, Top = 22, Width = 400, Height = 84, BackColor = Color.White, BorderStyle = BorderStyle.None
            };
            gbx.Controls.Add(_txtBulletin);
            Controls.Add(gbx);

            // 卡密
            Controls.Add(new Label { Text = "卡　密：", Left = 14, Top = 140, AutoSize = true });
            _txtKey = new TextBox { Left = 74, Top = 136, Width = 358 };
            Controls.Add(_txtKey);

            // 机器码
            Controls.Add(new Label { Text = "机器码：", Left = 14, Top = 176, AutoSize = true });
            _txtMachine = new TextBox { Left = 74, Top = 172, Width = 268, ReadOnly = true };
            _btnCopy = new Button { Text = "复制", Left = 348, Top = 171, Width = 84, Height = 25 };
            _btnCopy.Click += (s, e) => CopyMachine();
            Controls.Add(_txtMachine);
            Controls.Add(_btnCopy);

            // 记忆 / 自动
            _chkRemember = new CheckBox { Text = "记住卡密", Left = 74, Top = 208, AutoSize = true };
            _chkAuto = new CheckBox { Text = "自动登录", Left = 174, Top = 208, AutoSize = true };
            // Auto-login needs the saved key, so ticking it also ticks remember; unticking
            // remember later leaves auto ticked, and the key is then saved as empty.
            _chkAuto.CheckedChanged += (s, e) => { if (_chkAuto.Checked) _chkRemember.Checked = true; };
            Controls.Add(_chkRemember);
            Controls.Add(_chkAuto);

            // 按钮
            _btnLogin = new Button { Text = "登 录", Left = 74, Top = 244, Width = 130, Height = 38 };
            _btnLogin.Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold);
            _btnLogin.Click += (s, e) => DoLogin(true);

            _btnUnbind = new Button { Text = "解 绑", Left = 214, Top = 244, Width = 100, Height = 38 };
            _btnUnbind.Click += (s, e) => DoUnbind();

            _btnExit = new Button { Text = "退 出", Left = 324, Top = 244, Width = 100, Height = 38 };
            // Setting DialogResult before Close lets the caller tell Exit apart from a successful
            // login.
            _btnExit.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            Controls.Add(_btnLogin);
            Controls.Add(_btnUnbind);
            Controls.Add(_btnExit);

            // 状态栏
            _txtStatus = new TextBox
            {
                Left = 12, Top = 298, Width = 420, Height = 92,
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                BackColor = Color.FromArgb(245, 245, 245), BorderStyle = BorderStyle.FixedSingle
            };
            Controls.Add(_txtStatus);

            // Enter in the key box triggers the login button, which means DoLogin with error boxes
            // shown.
            AcceptButton = _btnLogin;
        }

        private void OnFormLoad()
        {
            SetStatus("正在初始化...");
            // EnsureInit has already shown its own error box on failure, so this only closes the
            // form with Abort.
            if (!LoginKit.EnsureInit(_cfg, this))
            {
                DialogResult = DialogResult.Abort;
                Close();
                return;
            }

            // SafeGet turns a throwing or null call into empty text, so a missing machine code or
            // server time does not stop loading.
            _txtMachine.Text = SafeGet(QP.GetMachineCode);
            _txtBulletin.Text = LoginKit.GetBulletin();
            SetStatus("服务器时间：" + SafeGet(QP.GetServerTime));

            // 版本/软停检测
            if (!LoginKit.CheckVersion(_cfg, this))
            {
                DialogResult = DialogResult.Abort;
                Close();
                return;
            }

            // 恢复记忆
            _chkRemember.Checked = _settings.GetBool(KRememberKey, false);
            _chkAuto.Checked     = _settings.GetBool(KAutoLogin, false);
            // The saved key is put back only when remember is on.
            if (_chkRemember.Checked) _txtKey.Text = _settings.Get(KSavedKey, "");

            AppendStatus("初始化完成，请输入卡密登录。");

            // Auto-login runs only when the flag is set and a non-blank key was restored; a key
            // made only of whitespace is skipped.
            if (_chkAuto.Checked && !string.IsNullOrWhiteSpace(_txtKey.Text))
            {
                AppendStatus("检测到自动登录...");
                // On success this closes the form from inside the Load handler.
                DoLogin(showError: true);
            }
        }

        /// <summary>执行卡密登录。成功则关闭窗口且 Result 有值。返回是否成功。</summary>
        internal bool DoLogin(bool showError)
        {
            // Surrounding spaces are removed, so " ABC " logs in as "ABC" and is stored that way.
            string key = (_txtKey.Text ?? "").Trim();
            if (key.Length == 0)
            {
                if (showError) MessageBox.Show(this, "请输入卡密。", _cfg.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            // The button stays disabled during the blocking QP call, and finally re-enables it on
            // every path, including failures and exceptions.
            _btnLogin.Enabled = false;
            try
            {
                AppendStatus("正在登录...");
                // The second argument tags the login with this machine's name.
                if (!QP.KeyLogin(key, "卡密登录-" + Environment.MachineName))
                {
                    AppendStatus("登录失败：" + QP.LastErrorMessage);
                    if (showError) MessageBox.Show(this, "登录失败：\n" + QP.LastErrorMessage, _cfg.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }

                // 记忆设置
                _settings.SetBool(KRememberKey, _chkRemember.Checked);
                _settings.SetBool(KAutoLogin, _chkAuto.Checked);
                // With remember off, the stored key is overwritten with an empty string instead of
                // being removed.
                _settings.Set(KSavedKey, _chkRemember.Checked ? key : "");
                _settings.Save();

                Result = QP.GetLoginData();
                LoggedInKey = key;
                AppendStatus("登录成功！剩余：" + Result.SurplusText);

                DialogResult = DialogResult.OK;
                Close();
                return true;
            }
            finally
            {
                _btnLogin.Enabled = true;
            }
        }

        private void DoUnbind()
        {
            string key = (_txtKey.Text ?? "").Trim();
            if (key.Length == 0)
            {
                MessageBox.Show(this, "请输入要解绑的卡密。", _cfg.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // Answering No, or closing the confirmation box, returns here without any server call.
            var r = MessageBox.Show(this, "确定解绑该卡密？解绑通常会扣除时长。", _cfg.AppTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (r != DialogResult.Yes) return;

            // ui carries the deducted seconds, the remaining unbind count and the old and new
            // expiry times.
            if (QP.Unbind(key, false, out var ui))
            {
                string msg = $"解绑成功！\r\n扣除时长(秒)：{ui.UnbindSubTime}\r\n剩余解绑次数：{ui.SurplusUnbindNumber}\r\n"
                           + $"原到期：{ui.OldExpTime}\r\n新到期：{ui.NewExpTime}";
                // The message box keeps the line breaks, while the status box gets each one
                // replaced by two spaces.
                AppendStatus(msg.Replace("\r\n", "  "));
                MessageBox.Show(this, msg, _cfg.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                AppendStatus("解绑失败：" + QP.LastErrorMessage);
                MessageBox.Show(this, "解绑失败：\n" + QP.LastErrorMessage, _cfg.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void CopyMachine()
        {
            try
            {
                // An empty machine code, for example after a SafeGet failure, is not copied, and
                // clipboard exceptions are swallowed.
                if (!string.IsNullOrEmpty(_txtMachine.Text))
                {
                    Clipboard.SetText(_txtMachine.Text);
                    AppendStatus("机器码已复制到剪贴板。");
                }
            }
            catch { }
        }

        private void SetStatus(string s) { _txtStatus.Text = s; }
        /// <summary>
        /// A line break is added only when the box already holds text, so the first message has no
        /// leading blank line; SetStatus replaces the whole text instead.
        /// </summary>
        private void AppendStatus(string s) { _txtStatus.AppendText((_txtStatus.TextLength > 0 ? "\r\n" : "") + s); }

        private static string SafeGet(Func<string> f)
        {
            try { return f() ?? ""; } catch { return ""; }
        }

        /// <summary>内部自测：直接填入卡密并登录。</summary>
        internal bool SelfTest(string key)
        {
            // The null owner leaves any init error box without a parent. The version is read
            // directly, so no update prompt appears, and only a read error or soft stop fails the
            // test.
            if (!LoginKit.EnsureInit(_cfg, null)) return false;
            _txtMachine.Text = SafeGet(QP.GetMachineCode);
            _txtBulletin.Text = LoginKit.GetBulletin();
            QPVersionInfo ver; if (!QP.GetVersion(out ver) || ver.SoftStop) return false;
            _txtKey.Text = key;
            // Both options are cleared and DoLogin is bypassed, so SelfTest never writes the
            // settings file.
            _chkRemember.Checked = false; _chkAuto.Checked = false;
            if (!QP.KeyLogin(key, "卡密登录-selftest")) return false;
            Result = QP.GetLoginData();
            LoggedInKey = key;
            // Success needs login data with a non-zero SurplusSeconds.
            return Result != null && Result.SurplusSeconds != 0;
        }
    }
}
