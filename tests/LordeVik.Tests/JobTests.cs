/*
 * Integration tests that drive the QP wrapper and the WinForms login helpers against a live server
 * configuration. Each test first runs LoginKit.EnsureInit with one shared QPLoginConfig. The tests
 * then check initialisation state, refused logins and account operations together with the
 * server's error text, the self-test command line, the machine-code provider, heartbeat failure,
 * and unloading and reloading. Tests run one at a time because all of them share the process-wide
 * native state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using LordeVik.WinForms;
using Xunit;

// QP is process-wide state over one native library, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LordeVik.Tests
{
    public class JobTests
    {
        /// <summary>
        /// A single static config is shared by every test, so all of them start against the same
        /// server and soft settings.
        /// </summary>
        private static readonly QPLoginConfig Cfg = new QPLoginConfig();

        /// <summary>
        /// xUnit creates a new instance for each test, so this constructor's EnsureInit runs before
        /// every test.
        /// </summary>
        public JobTests()
        {
            Assert.True(LoginKit.EnsureInit(Cfg, null));
        }

        [Fact]
        public void InitRecordsTheProgramsConfig()
        {
            Assert.True(QP.IsLoaded);
            Assert.Equal(Cfg.Ip, QP.InitIp);
            Assert.Equal(Cfg.Port, QP.InitPort);
            // The port comes back from the native init data as text, so it is compared with the
            // config port rendered by ToString.
            Assert.Equal(Cfg.Port.ToString(), QP.GetInitData(QPInitDataIndex.Port));
            Assert.Equal(Cfg.Soft, QP.InitSoft);
            Assert.Equal(Cfg.Version, QP.InitVersion);
        }

        [Fact]
        public void NoticeAndVersionCheckPass()
        {
            string bulletin = LoginKit.GetBulletin();
            // The kit's bulletin must match a direct call to QP.GetBulletin.
            Assert.Equal(QP.GetBulletin(), bulletin);
            Assert.False(string.IsNullOrEmpty(bulletin));
            Assert.True(LoginKit.CheckVersion(Cfg, null));
        }

        [Fact]
        public void KeyLoginIsRefusedAndABlankKeyNeverReachesTheServer()
        {
            using (var f = new KeyLoginForm(Cfg))
            {
                // A key the server does not know fails self-test, leaves the server's message in
                // LastErrorMessage and sets no Result.
                Assert.False(f.SelfTest("NO-SUCH-KEY"));
                Assert.Equal("卡密不存在", QP.LastErrorMessage);
                Assert.Null(f.Result);
            }
            // Init runs again before the blank-key check. The later empty LastErrorMessage then
            // shows that DoLogin refused before any server call could leave a message.
            Assert.True(QP.Init(Cfg.Ip, Cfg.Port, Cfg.Soft, Cfg.Version, Cfg.CommKey));
            using (var f = new KeyLoginForm(Cfg))
            {
                Assert.False(f.DoLogin(false));
                Assert.Equal("", QP.LastErrorMessage);
            }
        }

        [Fact]
        public void UserLoginIsRefusedAndBlankCredentialsNeverReachTheServer()
        {
            using (var f = new UserLoginForm(Cfg))
            {
                Assert.False(f.SelfTest("nobody", "secret"));
                Assert.Equal("用户不存在", QP.LastErrorMessage);
                Assert.Null(f.Result);
            }
            Assert.True(QP.Init(Cfg.Ip, Cfg.Port, Cfg.Soft, Cfg.Version, Cfg.CommKey));
            using (var f = new UserLoginForm(Cfg))
            {
                Assert.False(f.DoLogin(false));
                Assert.Equal("", QP.LastErrorMessage);
            }
        }

        [Fact]
        public void AccountJobsAndUnbindAreRefusedWithAReason()
        {
            // Each refused operation leaves its out value null and sets an error message.
            Assert.False(QP.UserRegister("u", "p", "NO-SUCH-KEY", "", "s", "", out var surplus));
            Assert.Null(surplus);
            Assert.Equal("卡密不存在", QP.LastErrorMessage);
            Assert.False(QP.UserSetPass("u", "s", "n"));
            Assert.Equal("用户不存在", QP.LastErrorMessage);
            Assert.False(QP.UserPay("u", "NO-SUCH-KEY"));
            Assert.NotEqual("", QP.LastErrorMessage);
            Assert.False(QP.UserQueryInfo("u", out var info));
            Assert.Null(info);
            // Unbind is called with userMode false, so the argument is treated as a key.
            Assert.False(QP.Unbind("NO-SUCH-KEY", false, out var unbind));
            Assert.Null(unbind);
            Assert.Equal("卡密不存在", QP.LastErrorMessage);
            Assert.NotEqual(0, QP.LastErrorCode);
        }

        [Theory]
        [InlineData("[selftest] KeyLoginForm = FAIL   err=卡密不存在", "key", "X")]
        [InlineData("[selftest] UserLoginForm = FAIL   err=用户不存在", "user", "A", "B")]
        [InlineData(") = FAIL   err=卡密不存在", "reguser", "X")]
        public void SelfTestCommandPrintsFailAndExitsWithOne(string expected, params string[] args)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LordeVik.WinForms.exe");
            var psi = new ProcessStartInfo("mono", "\"" + exe + "\" --selftest " + string.Join(" ", args))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
            };
            using (var p = Process.Start(psi))
            {
                // Standard output is read to the end before WaitForExit, so a full pipe cannot
                // block the child while the test waits.
                string output = p.StandardOutput.ReadToEnd();
                Assert.True(p.WaitForExit(60000));
                Assert.Contains(expected, output);
                Assert.Equal(1, p.ExitCode);
            }
        }

        [Fact]
        public void MachineCodeComesFromTheProviderWithinTheNativeBuffer()
        {
            QP.SetMachineCodeProvider(() => "机器-ABC");
            Assert.Equal("机器-ABC", QP.GetMachineCode());
            QP.SetMachineCodeProvider(() => new string('A', 2000));
            // A 2000-character answer comes back cut to 1023 characters, the limit of the native
            // buffer.
            Assert.Equal(new string('A', 1023), QP.GetMachineCode());
            QP.SetMachineCodeProvider(() => throw new InvalidOperationException());
            // A provider that throws yields an empty machine code rather than an exception.
            Assert.Equal("", QP.GetMachineCode());
        }

        [Fact]
        public void HeartbeatAgainstARefusingServerReportsOfflineOnce()
        {
            int offline = 0;
            var done = new ManualResetEventSlim();
            var runner = QP.StartHeartbeat(() => { Interlocked.Increment(ref offline); done.Set(); });
            Assert.True(done.Wait(10000));
            // The extra 1.5 seconds leaves room for a further beat, so that a second offline
            // report or a running loop would show up.
            Thread.Sleep(1500);
            Assert.Equal(1, offline);
            Assert.False(runner.IsRunning);
            Assert.Equal(0, runner.Ticks);

            // A zero interval waits the default second instead of beating in a tight loop.
            var zero = new QPHeartbeatRunner(new QPHeartbeatConfig { IntervalMs = 0 }, null);
            // The config is built here with a zero interval, so the loop falls back to 1000 ms and
            // cannot finish a beat within the 500 ms sleep.
            zero.Start();
            Thread.Sleep(500);
            zero.Stop();
            Assert.Equal(0, zero.Ticks);
        }

        [Fact]
        public void LoadAndUnload()
        {
            // After Unload, wrapped calls throw InvalidOperationException through EnsureLoaded.
            QP.Unload();
            Assert.False(QP.IsLoaded);
            Assert.Null(QP.LoadedFrom);
            Assert.Throws<InvalidOperationException>(() => QP.GetServerTime());
            // A load from a path that does not exist throws and leaves the library unloaded.
            Assert.ThrowsAny<Exception>(() => QP.Load(new QPLoadOptions { LibraryPath = "/no/such/libLordeVikNative.so" }));
            Assert.False(QP.IsLoaded);
            // Init loads the library again from the default path next to the base directory, as
            // the following assertions check.
            Assert.True(QP.Init(Cfg.Ip, Cfg.Port));
            Assert.True(QP.IsLoaded);
            Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libLordeVikNative.so"), QP.LoadedFrom);
        }

        [Fact]
        public void CallsBehindALoginAreRefusedAndParsersGiveNull()
        {
            // Without a login, each call fails or returns null, and the server's refusal text is
            // kept in LastErrorMessage.
            Assert.False(QP.GetPointNumber(out _));
            Assert.Equal("未登录", QP.LastErrorMessage);
            Assert.Equal(QPDeductResult.Failed, QP.DeductPoints(1, out _));
            Assert.Null(QP.GetVar());
            Assert.Null(QP.GetVars("v"));
            Assert.Null(QP.CloudCalcString("c", 1));
            Assert.Null(QP.CloudCalcBytes(new byte[] { 1 }, 1));
            Assert.Null(QP.CallRemoteJS("f()"));
            Assert.False(QP.RefRemoteFile());
            Assert.False(QP.DownRemoteFile("f", out var data));
            Assert.Null(data);
            Assert.Null(QP.GetVersionUpdateInfo());
            Assert.Null(QP.GetOnlineInfo(Cfg.Soft, QPMarkType.Key, "k"));
            Assert.False(QP.Offline(Cfg.Soft, QPMarkType.Key, "k", "t"));
            Assert.False(QP.SendHeartBeat());
            Assert.False(QP.GetHeartbeatConfig(out var hb));
            Assert.Null(hb);
            Assert.Equal("未登录", QP.LastErrorMessage);
            Assert.False(QP.AgentReadInfo("a", "p", out var agent));
            Assert.Null(agent);
            Assert.False(QP.AgentCreateKey("a", "p", "r", 1, "", out var keys));
            Assert.Null(keys);
            Assert.Equal("代理不存在", QP.LastErrorMessage);
            Assert.False(QP.QueryKeyInfo("NO-SUCH-KEY", out var keyInfo));
            Assert.Null(keyInfo);
        }
    }
}
