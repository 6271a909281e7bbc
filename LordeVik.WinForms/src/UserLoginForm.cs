/*
 * A modal user-login dialog built around QP's user calls. On Load it initializes through LoginKit,
 * fills the machine code, bulletin and server time, runs the version check, restores remembered
 * credentials from LocalSettings, and may log in automatically. A successful DoLogin stores Result
 * and LoggedInUser and closes with OK, so callers read Result only after ShowDialog returns OK.
 * The register, change-password and pay buttons collect input through InputDialog, call QP
 * directly and leave the dialog open. SelfTest takes the same init, version and login path with no
 * window and no saved settings.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;

namespace LordeVik.WinForms
{
    // 用户登录窗体（用户登录 + 注册 + 改密 + 充值）。
    public sealed class UserLoginForm : Form
    {
        /// <summary>
        /// These four keys name the values kept in LocalSettings. The password is stored as
        /// ProtectPass output, not as typed.
        /// </summary>
        private const string KRemember = "user.remember";
        private const string KAuto = "user.autologin";
        private const string KUser = "user.saved.name";
        private const string KPass = "user.saved.pass";

        private readonly QPLoginConfig _cfg;
        private readonly LocalSettings _settings;
        private TextBox _txtBulletin, _txtUser, _txtPass, _txtMachine, _txtStatus;
        private CheckBox _chkRemember, _chkAuto;
        private Button _btnLogin, _btnReg, _btnChgPwd, _btnPay, _btnExit, _btnCopy;

        /// <summary>
        /// Stays null until a login succeeds, either through DoLogin or SelfTest.
        /// </summary>
        public QPLoginData Result { get; private set; }
        public string LoggedInUser { get; private set; }

        public UserLoginForm(QPLoginConfig cfg)
        {
            // A null config falls back to the class defaults, so the form can still build its
            // title and settings.
            _cfg = cfg ?? new QPLoginConfig();
            _settings = new LocalSettings(_cfg.AppTitle);
            BuildUi();
            // Startup work runs on Load rather than in the constructor. SelfTest builds the form
            // without showing it, so none of this runs there.
            Load += (_, __) => OnFormLoad();
        }

        // --------------------------
        // 界面
        // --------------------------
        private void BuildUi()
        {
            Text = _cfg.AppTitle + " - 用户登录";
            Font = new System.Drawing.Font("Microsoft YaHei UI", 9f);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            ClientSize = new System.Drawing.Size(444, 452);

            var gb = new GroupBox { Text = "公告", Left = 12, Top = 8, Width = 420, Height = 110 };
            _txtBulletin = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Left = 10, Top = 22, Width = 400, Height = 76, BackColor = System.Drawing.Color.White,
                BorderStyle = BorderStyle.None,
            };
            gb.Controls.Add(_txtBulletin);
            Controls.Add(gb);

            Controls.Add(new Label { Text = "账　号：", Left = 14, Top = 132, AutoSize = true });
            _txtUser = new TextBox { Left = 74, Top = 128, Width = 358 };
            Controls.Add(_txtUser);

            Controls.Add(new Label { Text = "密　码：", Left = 14, Top = 168, AutoSize = true });
            _txtPass = new TextBox { Left = 74, Top = 164, Width = 358, UseSystemPasswordChar = true };
            Controls.Add(_txtPass);

            Controls.Add(new Label { Text = "机器码：", Left = 14, Top = 204, AutoSize = true });
            _txtMachine = new TextBox { Left = 74, Top = 200, Width = 268, ReadOnly = true };
            _btnCopy = new Button { Text = "复制", Left = 348, Top = 199, Width = 84, Height = 25 };
            _btnCopy.Click += (_, __) => CopyMachine();
            Controls.Add(_txtMachine);
            Controls.Add(_btnCopy);

            _chkRemember = new CheckBox { Text = "记住账号密码", Left = 74, Top = 234, AutoSize = true };
            _chkAuto = new CheckBox { Text = "自动登录", Left = 204, Top = 234, AutoSize = true };
            // Auto-login depends on credentials that OnFormLoad restores only when Remember is
            // set, so checking Auto also checks Remember. Unchecking Remember later does not clear
            // Auto.
            _chkAuto.CheckedChanged += (_, __) => { if (_chkAuto.Checked) _chkRemember.Checked = true; };
            Controls.Add(_chkRemember);
            Controls.Add(_chkAuto);

            // 登录 + 退出
            _btnLogin = new Button { Text = "登 录", Left = 74, Top = 266, Width = 210, Height = 40,
                Font = new System.Drawing.Font("Microsoft YaHei UI", 10f, System.Drawing.FontStyle.Bold) };
            _btnLogin.Click += (_, __) => DoLogin(true);
            _btnExit = new Button { Text = "退 出", Left = 294, Top = 266, Width = 138, Height = 40 };
            // Cancel tells the caller that the user left without logging in.
            _btnExit.Click += (_, __) => { DialogResult = DialogResult.Cancel; Close(); };
            Controls.Add(_btnLogin);
            Controls.Add(_btnExit);

            // 第二行：注册/改密/充值
            _btnReg = new Button { Text = "注 册", Left = 74, Top = 314, Width = 112, Height = 32 };
            _btnReg.Click += (_, __) => DoRegister();
            _btnChgPwd = new Button { Text = "改 密", Left = 196, Top = 314, Width = 112, Height = 32 };
            _btnChgPwd.Click += (_, __) => DoChangePwd();
            _btnPay = new Button { Text = "充 值", Left = 318, Top = 314, Width = 114, Height = 32 };
            _btnPay.Click += (_, __) => DoPay();
            Controls.Add(_btnReg);
            Controls.Add(_btnChgPwd);
            Controls.Add(_btnPay);

            _txtStatus = new TextBox
            {
                Left = 12, Top = 354, Width = 420, Height = 86,
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                BackColor = System.Drawing.Color.FromArgb(245, 245, 245),
                BorderStyle = BorderStyle.FixedSingle,
            };
            Controls.Add(_txtStatus);

            // Enter anywhere in the form triggers the login button.
            AcceptButton = _btnLogin;
        }

        // --------------------------
        // 行为
        // --------------------------
        private void OnFormLoad()
        {
            SetStatus("正在初始化...");
            // Abort marks an init failure, as distinct from the user's Cancel. Program's Run
            // methods treat any result other than OK as no login.
            if (!LoginKit.EnsureInit(_cfg, this)) { DialogResult = DialogResult.Abort; Close(); return; }
            // A failure or null from QP shows as an empty box instead of breaking the load.
            _txtMachine.Text = SafeGet(() => QP.GetMachineCode());
            _txtBulletin.Text = LoginKit.GetBulletin();
            SetStatus("服务器时间：" + SafeGet(() => QP.GetServerTime()));

            // A failed version check also closes with Abort, after the bulletin and server time
            // have already been filled in.
            if (!LoginKit.CheckVersion(_cfg, this)) { DialogResult = DialogResult.Abort; Close(); return; }

            _chkRemember.Checked = _settings.GetBool(KRemember, false);
            _chkAuto.Checked = _settings.GetBool(KAuto, false);
            // Saved name and password are restored only if Remember was stored as true at the last
            // successful login.
            if (_chkRemember.Checked)
            {
                _txtUser.Text = _settings.Get(KUser, "");
                _txtPass.Text = UnprotectPass(_settings.Get(KPass, ""));
            }
            AppendStatus("初始化完成，请登录或注册。");
            // Auto-login needs the flag plus a non-empty name and password. A successful DoLogin
            // closes the form while still inside Load.
            if (_chkAuto.Checked && _txtUser.Text.Length > 0 && _txtPass.Text.Length > 0)
            {
                AppendStatus("检测到自动登录...");
                DoLogin(true);
            }
        }

        /// <summary>
        /// With showError false, failures only go to the status box. The user name is trimmed, but
        /// the password is used exactly as typed.
        /// </summary>
        internal bool DoLogin(bool showError)
        {
            string u = (_txtUser.Text ?? "").Trim();
            string p = _txtPass.Text ?? "";
            if (u.Length == 0 || p.Length == 0)
            {
                if (showError) MessageBox.Show(this, "请输入账号和密码。", _cfg.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }
            // The button is disabled during the blocking call so that a second click cannot start
            // another login. The finally block re-enables it on every return path and on
            // exceptions.
            _btnLogin.Enabled = false;
            try
            {
                AppendStatus("正在登录...");
                if (!QP.UserLogin(u, p, "用户登录-" + Environment.MachineName))
                {
                    AppendStatus("登录失败：" + QP.LastErrorMessage);
                    if (showError) MessageBox.Show(this, "登录失败：\n" + QP.LastErrorMessage, _cfg.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return false;
                }
                // Settings are written only after a successful login, so a failed attempt leaves
                // the remembered state unchanged. With Remember unchecked, both the stored name
                // and the stored password are blanked.
                _settings.SetBool(KRemember, _chkRemember.Checked);
                _settings.SetBool(KAuto, _chkAuto.Checked);
                _settings.Set(KUser, _chkRemember.Checked ? u : "");
                _settings.Set(KPass, _chkRemember.Checked ? ProtectPass(p) : "");
                _settings.Save();
                // Result must be set before DialogResult, because setting DialogResult on a modal
                // form ends ShowDialog.
                Result = QP.GetLoginData();
                LoggedInUser = u;
                AppendStatus("登录成功！剩余：" + Result.SurplusText);
                DialogResult = DialogResult.OK;
                Close();
                return true;
            }
            finally { _btnLogin.Enabled = true; }
        }

        private void DoRegister()
        {
            var fields = InputDialog.Show(this, "用户注册", new[]
            {
                new InputField("用户名"),
                new InputField("密码", password: true),
                new InputField("卡密（用于开通）"),
                new InputField("邮箱（选填）"),
                new InputField("超级密码（找回/改密用）", password: true),
                new InputField("绑定信息（选填）"),
            });
            // Null means the dialog was cancelled. Otherwise the entries come back in the order
            // the fields were declared, so fields[2] is the card and fields[4] is the super
            // password.
            if (fields == null) return;
            if (QP.UserRegister(fields[0], fields[1], fields[2], fields[3], fields[4], fields[5], out string rem))
            {
                // A successful registration only pre-fills the login boxes. The user still has to
                // press login.
                _txtUser.Text = fields[0]; _txtPass.Text = fields[1];
                AppendStatus("注册成功：" + fields[0] + "  剩余：" + rem);
                MessageBox.Show(this, "注册成功！\r\n用户名：" + fields[0] + "\r\n剩余时间：" + rem, _cfg.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                AppendStatus("注册失败：" + QP.LastErrorMessage);
                MessageBox.Show(this, "注册失败：\n" + QP.LastErrorMessage, _cfg.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void DoChangePwd()
        {
            // The user name starts as the login box text. Its edited value, not the login box, is
            // what gets sent.
            var f = InputDialog.Show(this, "修改密码", new[]
            {
                new InputField("用户名", text: _txtUser.Text),
                new InputField("超级密码 / 旧密码", password: true),
                new InputField("新密码", password: true),
            });
            if (f == null) return;
            if (QP.UserSetPass(f[0], f[1], f[2]))
            {
                AppendStatus("密码修改成功。");
                MessageBox.Show(this, "密码修改成功！", _cfg.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                AppendStatus("改密失败：" + QP.LastErrorMessage);
                MessageBox.Show(this, "改密失败：\n" + QP.LastErrorMessage, _cfg.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void DoPay()
        {
            var f = InputDialog.Show(this, "用户充值", new[]
            {
                new InputField("用户名", text: _txtUser.Text),
                new InputField("充值卡密"),
            });
            if (f == null) return;
            if (QP.UserPay(f[0], f[1]))
            {
                string sp = "";
                // If the info query fails, sp stays empty and the recharge is still reported as a
                // success, just without a remaining time.
                if (QP.UserQueryInfo(f[0], out QPUserInfo info)) sp = "\r\n剩余：" + info.SurplusTime;
                // The line break is swapped for a space so that the status log gets one line,
                // while the message box keeps two.
                AppendStatus("充值成功。" + sp.Replace("\r\n", " "));
                MessageBox.Show(this, "充值成功！" + sp, _cfg.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            else
            {
                AppendStatus("充值失败：" + QP.LastErrorMessage);
                MessageBox.Show(this, "充值失败：\n" + QP.LastErrorMessage, _cfg.AppTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void CopyMachine()
        {
            // An empty machine code copies nothing. A clipboard error, such as the clipboard being
            // held by another process, is swallowed with no status line.
            try { if (!string.IsNullOrEmpty(_txtMachine.Text)) { Clipboard.SetText(_txtMachine.Text); AppendStatus("机器码已复制到剪贴板。"); } } catch { }
        }

        /// <summary>
        /// SetStatus replaces the whole log. AppendStatus below adds a line break only when the box
        /// already has text, so the first line has no leading blank.
        /// </summary>
        private void SetStatus(string s)
        {
            _txtStatus.Text = s;
        }

        private void AppendStatus(string s)
        {
            _txtStatus.AppendText((_txtStatus.TextLength > 0 ? "\r\n" : "") + s);
        }

        private static string SafeGet(Func<string> f)
        {
            // Both a thrown exception and a null result become "".
            try { return f() ?? ""; } catch { return ""; }
        }

        /// <summary>
        /// The text is encrypted with Windows DPAPI under CurrentUser scope and no extra entropy,
        /// so only the same Windows user can decrypt it. Base64 turns the blob into text for
        /// LocalSettings, and an empty password is stored as "".
        /// </summary>
        private static string ProtectPass(string p)
        {
            if (string.IsNullOrEmpty(p)) return "";
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(p), null, DataProtectionScope.CurrentUser);
            return Convert.ToBase64String(data);
        }

        private static string UnprotectPass(string s)
        {
            // Null returns "" and empty returns empty, so neither reaches Base64 decoding.
            if (string.IsNullOrEmpty(s)) return s ?? "";
            try
            {
                // A value that is not Base64 (FormatException) or cannot be decrypted, for example
                // under another Windows account (CryptographicException), is returned unchanged
                // and used as the password text.
                byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(s), null, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(data);
            }
            catch (FormatException) { return s; }
            catch (CryptographicException) { return s; }
        }

        // --------------------------
        // 自测
        // --------------------------
        internal bool SelfTest(string user, string pass)
        {
            // EnsureInit gets a null owner because no window exists here, and the settings and
            // status box are left untouched.
            if (!LoginKit.EnsureInit(_cfg, null)) return false;
            _txtMachine.Text = SafeGet(() => QP.GetMachineCode());
            // Unlike the form's load path, the self-test fails outright when the version query
            // fails or the software is marked stopped.
            if (!QP.GetVersion(out QPVersionInfo vi) || vi.SoftStop) return false;
            if (!QP.UserLogin(user, pass, "用户登录-selftest")) return false;
            Result = QP.GetLoginData();
            LoggedInUser = user;
            // A successful QP.UserLogin still counts as a failure if GetLoginData returns null.
            return Result != null;
        }
    }
}
