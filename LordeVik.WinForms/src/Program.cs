using System;
using System.Text;
using System.Windows.Forms;

namespace LordeVik.WinForms
{
    // 入口 + WinForms 登录窗体（卡密登录 + 用户登录，C# / .NET 8 WinForms）。
    //
    // LordeVik 客户端 C# WinForms SDK
    //
    // 启动时根据参数选择模式（卡密 Key 或 用户 User），未指定时弹出"选择登录方式"。
    // 运行：
    //     dotnet run -c Release
    //     dotnet run -c Release key      （强制卡密模式）
    //     dotnet run -c Release user     （强制用户模式）
    // =============================================================================
    internal static class Program
    {
        private const string DefaultTestKey = "YOUR_TEST_CARD_KEY";

        /// <summary>
        /// Every form and the self-test share this one config instance, so a value changed here
        /// reaches all of them.
        /// </summary>
        private static QPLoginConfig CreateConfig()
        {
            return new QPLoginConfig
            {
                Ip = "127.0.0.1",
                Port = 8085,
                Soft = "通用",
                Version = "1",
                CommKey = 908593599,
                AppTitle = "LordeVik 授权登录",
            };
        }

        /// <summary>
        /// WinForms dialogs and the clipboard copy in UserLoginForm need a single-threaded
        /// apartment.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            // Both calls must run before any window is created; SetCompatibleTextRenderingDefault
            // throws once one exists.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Any failure is ignored so startup continues with the default DPI behaviour.
#if NETCOREAPP3_0_OR_GREATER
            try { Application.SetHighDpiMode(HighDpiMode.SystemAware); } catch { }
#endif

            QPLoginConfig cfg = CreateConfig();
            // The flag is matched case-sensitively and before the mode is lowercased; the
            // self-test result becomes the process exit code.
            if (args.Length > 0 && args[0] == "--selftest") return RunSelfTest(cfg, args);

            // The mode is lowercased, so "KEY" also works. No argument or an unknown word opens
            // the chooser.
            string mode = args.Length > 0 ? args[0].ToLowerInvariant() : null;
            if (mode != "key" && mode != "user") mode = ChooseMode();
            // ChooseMode returns null when the chooser is closed without a button, and then
            // neither branch runs.
            if (mode == "key") RunKey(cfg);
            else if (mode == "user") RunUser(cfg);
            return 0;
        }

        /// <summary>
        /// MainForm starts only when the dialog returns OK; Cancel or Abort ends the program with
        /// exit code 0.
        /// </summary>
        private static void RunKey(QPLoginConfig cfg)
        {
            using var dlg = new KeyLoginForm(cfg);
            if (dlg.ShowDialog() == DialogResult.OK)
                Application.Run(new MainForm(cfg, dlg.Result, "卡密"));
        }

        private static void RunUser(QPLoginConfig cfg)
        {
            using var dlg = new UserLoginForm(cfg);
            if (dlg.ShowDialog() == DialogResult.OK)
                Application.Run(new MainForm(cfg, dlg.Result, "用户"));
        }

        /// <summary>
        /// Returns "key", "user", or null if the window is closed from the title bar.
        /// </summary>
        private static string ChooseMode()
        {
            using var f = new Form
            {
                Text = "选择登录方式",
                Font = new System.Drawing.Font("Microsoft YaHei UI", 9f),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterScreen,
                MaximizeBox = false, MinimizeBox = false,
                ClientSize = new System.Drawing.Size(300, 150),
            };
            string sel = null;
            var btnKey = new Button { Text = "卡密登录", Left = 28, Top = 34, Width = 112, Height = 72,
                Font = new System.Drawing.Font("Microsoft YaHei UI", 10f) };
            btnKey.Click += (s, e) => { sel = "key"; f.DialogResult = DialogResult.OK; };
            var btnUser = new Button { Text = "用户登录", Left = 160, Top = 34, Width = 112, Height = 72,
                Font = new System.Drawing.Font("Microsoft YaHei UI", 10f) };
            btnUser.Click += (s, e) => { sel = "user"; f.DialogResult = DialogResult.OK; };
            f.Controls.Add(btnKey); f.Controls.Add(btnUser);
            f.ShowDialog();
            return sel;
        }

        /// <summary>
        /// Accepted forms are "user &lt;name&gt; &lt;pass&gt;", "reguser &lt;card&gt;" and "key
        /// &lt;card&gt;". Anything else, including a short user line, runs the key test with
        /// DefaultTestKey.
        /// </summary>
        private static int RunSelfTest(QPLoginConfig cfg, string[] args)
        {
            // UTF-8 lets the Chinese labels print; without a console this may throw, and that is
            // ignored.
            try { Console.OutputEncoding = Encoding.UTF8; } catch { }
            string mode = args.Length >= 2 ? args[1] : "";
            if (mode == "user" && args.Length >= 4)
                return SelfTestUserLogin(cfg, args[2], args[3]);
            if (mode == "reguser" && args.Length >= 3)
                return SelfTestRegUser(cfg, args[2]);
            string key = (mode == "key" && args.Length >= 3) ? args[2] : DefaultTestKey;
            return SelfTestKeyLogin(cfg, key);
        }

        /// <summary>
        /// Exit code 0 means PASS and 1 means FAIL. An exception from the form or the test is
        /// printed as FAIL instead of ending the run.
        /// </summary>
        private static int SelfTestKeyLogin(QPLoginConfig cfg, string key)
        {
            bool ok = false; string detail;
            try
            {
                using var f = new KeyLoginForm(cfg);
                ok = f.SelfTest(key);
                detail = ok ? "剩余=" + f.Result.SurplusText : "err=" + QP.LastErrorMessage;
            }
            catch (Exception ex) { detail = "EX: " + ex.Message; }
            Console.WriteLine("[selftest] KeyLoginForm = " + (ok ? "PASS" : "FAIL") + "   " + detail);
            return ok ? 0 : 1;
        }

        private static int SelfTestUserLogin(QPLoginConfig cfg, string user, string pass)
        {
            bool ok = false; string detail;
            try
            {
                using var f = new UserLoginForm(cfg);
                ok = f.SelfTest(user, pass);
                detail = ok ? "剩余=" + f.Result.SurplusText : "err=" + QP.LastErrorMessage;
            }
            catch (Exception ex) { detail = "EX: " + ex.Message; }
            Console.WriteLine("[selftest] UserLoginForm = " + (ok ? "PASS" : "FAIL") + "   " + detail);
            return ok ? 0 : 1;
        }

        /// <summary>
        /// Returns 3 when init fails and 1 when registration fails; otherwise it returns the number
        /// of later failures (0 to 2).
        /// </summary>
        private static int SelfTestRegUser(QPLoginConfig cfg, string card)
        {
            if (!LoginKit.EnsureInit(cfg, null)) return 3;
            // For example, 14:03:07 gives sdkuser_140307, and the same clock second on another day
            // yields the same name.
            string uname = "sdkuser_" + DateTime.Now.ToString("HHmmss");
            string pwd = "sdk123456";
            int fails = 0;
            bool r = QP.UserRegister(uname, pwd, card, "sdk@test.example", "super123", "", out string rem);
            Console.WriteLine($"[selftest] UserRegister({uname}) = {(r ? "PASS" : "FAIL")}   {(r ? "剩余=" + rem : "err=" + QP.LastErrorMessage)}");
            if (!r) return 1;
            using (var lf = new UserLoginForm(cfg))
            {
                r = lf.SelfTest(uname, pwd);
                Console.WriteLine("[selftest] UserLogin = " + (r ? "PASS" : "FAIL") + "   " + (r ? "剩余=" + lf.Result.SurplusText : "err=" + QP.LastErrorMessage));
            }
            // A login failure is counted, but the info query still runs.
            if (!r) fails++;
            if (QP.UserQueryInfo(uname, out QPUserInfo info))
                Console.WriteLine($"[selftest] UserQueryInfo: 状态={info.StatusText} 到期={info.ExpireTime} 剩余={info.SurplusTime}");
            else
            {
                Console.WriteLine("[selftest] UserQueryInfo = FAIL  err=" + QP.LastErrorMessage);
                fails++;
            }
            Console.WriteLine("[selftest] 已创建测试账号：" + uname + " / " + pwd);
            return fails;
        }
    }
}
