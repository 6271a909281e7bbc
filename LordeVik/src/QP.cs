/*
 * Exposes a native licensing library as static .NET methods covering agent and card-key
 * management, key and user login, login data, heartbeat, cloud calculation and commands, remote
 * files, version and init queries, and machine-code callbacks. Nearly every method first calls
 * QPNative.EnsureLoaded, encodes string arguments with QPNative.Enc, calls the matching QPNative
 * import, and turns returned pointers into strings or byte arrays with DecFree, Dec or
 * DecBytesFree. Out parameters are set to null before the native call, so a false return always
 * leaves them null. Init, Load and Unload manage loading, and QPNative.MachineCodeCallbackRef is
 * the one piece of state this class writes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using LordeVik.Native;

namespace LordeVik
{
    public static class QP
    {
        /// <summary>
        /// Returns false with info null when the native call fails; otherwise Balance is taken as
        /// the native number and the discount and card-type pointers are each decoded into strings.
        /// </summary>
        public static bool AgentReadInfo(string user, string pass, out QPAgentInfo info)
        {
            QPNative.EnsureLoaded();
            // Assigned before the call because C# requires out parameters to be set on every path,
            // including the early false return.
            info = null;
            if (!QPNative.QPAgentReadInfo(QPNative.Enc(user), QPNative.Enc(pass), out var balance, out var pDiscount, out var pCardTypes))
                return false;
            info = new QPAgentInfo { Balance = balance, Discount = QPNative.DecFree(pDiscount), CardTypes = QPNative.DecFree(pCardTypes) };
            return true;
        }

        /// <summary>
        /// The sum is passed to the native call unchanged as an int; only the returned key list
        /// pointer is decoded.
        /// </summary>
        public static bool AgentCreateKey(string user, string pass, string rule, int sum, string remark, out string keyList)
        {
            QPNative.EnsureLoaded();
            keyList = null;
            if (!QPNative.QPAgentCreateKey(QPNative.Enc(user), QPNative.Enc(pass), QPNative.Enc(rule), sum, QPNative.Enc(remark), out var p))
                return false;
            keyList = QPNative.DecFree(p);
            return true;
        }

        public static bool AgentGetKeyList(string user, string pass, string rule, string type, string status, out string keyList)
        {
            QPNative.EnsureLoaded();
            keyList = null;
            if (!QPNative.QPAgentGetKeyList(QPNative.Enc(user), QPNative.Enc(pass), QPNative.Enc(rule), QPNative.Enc(type), QPNative.Enc(status), out var p))
                return false;
            keyList = QPNative.DecFree(p);
            return true;
        }

        /// <summary>
        /// The fuzzyQuery flag goes straight to the native call as a bool, unlike
        /// AgentQuerySalesVolume, which converts its flag to 1 or 0.
        /// </summary>
        public static bool AgentRemarkGetKeyList(string user, string pass, string remark, bool fuzzyQuery, out string keyList)
        {
            QPNative.EnsureLoaded();
            keyList = null;
            if (!QPNative.QPAgentRemarkGetKeyList(QPNative.Enc(user), QPNative.Enc(pass), QPNative.Enc(remark), fuzzyQuery, out var p))
                return false;
            keyList = QPNative.DecFree(p);
            return true;
        }

        public static bool AgentQueryKey(string user, string pass, string keyList, string childAgent, out string returnKey)
        {
            QPNative.EnsureLoaded();
            returnKey = null;
            // The childAgent argument comes after the out pointer here, so the argument order must
            // match the native signature rather than this method's parameter order.
            if (!QPNative.QPAgentQueryKey(QPNative.Enc(user), QPNative.Enc(pass), QPNative.Enc(keyList), out var p, QPNative.Enc(childAgent)))
                return false;
            returnKey = QPNative.DecFree(p);
            return true;
        }

        public static bool AgentKeyOper(string user, string pass, string keyList, QPKeyOper oper, string reasonForBan, out string returnKey)
        {
            QPNative.EnsureLoaded();
            returnKey = null;
            // The operation is sent as the enum's integer value, so QPKeyOper values must stay
            // numerically in step with the codes the native library expects.
            if (!QPNative.QPAgentKeyOper(QPNative.Enc(user), QPNative.Enc(pass), QPNative.Enc(keyList), (int)oper, QPNative.Enc(reasonForBan), out var p))
                return false;
            returnKey = QPNative.DecFree(p);
            return true;
        }

        public static bool AgentFilterKey(string user, string pass, string rule, string type, string status, out string returnKey)
        {
            QPNative.EnsureLoaded();
            returnKey = null;
            if (!QPNative.QPAgentFilterKey(QPNative.Enc(user), QPNative.Enc(pass), QPNative.Enc(rule), QPNative.Enc(type), QPNative.Enc(status), out var p))
                return false;
            returnKey = QPNative.DecFree(p);
            return true;
        }

        /// <summary>
        /// Returns the native result directly with no output. The balance and discount are passed
        /// as encoded strings, not numbers.
        /// </summary>
        public static bool AgentAddChild(string user, string pass, string childUser, string childPass, string clearingBalance, string discount, string type, string childRemark, string childQQ)
        {
            QPNative.EnsureLoaded();
            return QPNative.QPAgentAddChild(QPNative.Enc(user), QPNative.Enc(pass), QPNative.Enc(childUser), QPNative.Enc(childPass), QPNative.Enc(clearingBalance), QPNative.Enc(discount), QPNative.Enc(type), QPNative.Enc(childRemark), QPNative.Enc(childQQ));
        }

        public static bool AgentChild(string user, string pass, out string children)
        {
            QPNative.EnsureLoaded();
            children = null;
            if (!QPNative.QPAgentChild(QPNative.Enc(user), QPNative.Enc(pass), out var p)) return false;
            children = QPNative.DecFree(p);
            return true;
        }

        public static bool AgentDetailInfo(string user, string pass, out QPAgentChildDetail detail)
        {
            QPNative.EnsureLoaded();
            detail = null;
            // The native call fills seven separate string pointers, and each is decoded on its own
            // into the matching QPAgentChildDetail property.
            if (!QPNative.QPAgentDetailInfo(QPNative.Enc(user), QPNative.Enc(pass),
                    out var pUser, out var pPass, out var pCardMakingType, out var pOffspringBalance, out var pBargainRates, out var pRemark, out var pQQ))
                return false;
            detail = new QPAgentChildDetail
            {
                User = QPNative.DecFree(pUser),
                Pass = QPNative.DecFree(pPass),
                CardMakingType = QPNative.DecFree(pCardMakingType),
                OffspringBalance = QPNative.DecFree(pOffspringBalance),
                BargainRates = QPNative.DecFree(pBargainRates),
                Remark = QPNative.DecFree(pRemark),
                QQ = QPNative.DecFree(pQQ),
            };
            return true;
        }

        public static bool AgentSetChildInfo(string user, string pass, string childUser, string childPass, string cardMakingType, string offspringBalance, string bargainRates, string childRemark, string childQQ, out string parentBalance)
        {
            QPNative.EnsureLoaded();
            parentBalance = null;
            if (!QPNative.QPAgentSetChildinfo(QPNative.Enc(user), QPNative.Enc(pass), QPNative.Enc(childUser), QPNative.Enc(childPass),
                    QPNative.Enc(cardMakingType), QPNative.Enc(offspringBalance), QPNative.Enc(bargainRates), QPNative.Enc(childRemark), QPNative.Enc(childQQ), out var p))
                return false;
            parentBalance = QPNative.DecFree(p);
            return true;
        }

        public static bool AgentDelete(string user, string pass, string childUser, out string parentBalance)
        {
            QPNative.EnsureLoaded();
            parentBalance = null;
            if (!QPNative.QPAgentDelete(QPNative.Enc(user), QPNative.Enc(pass), QPNative.Enc(childUser), out var p))
                return false;
            parentBalance = QPNative.DecFree(p);
            return true;
        }

        public static bool AgentQuerySalesVolume(string user, string pass, string childUser, string startTime, string endTime, string queryRule, string queryStatus, bool includeChildren, out string salesVolume)
        {
            QPNative.EnsureLoaded();
            salesVolume = null;
            // includeChildren is converted to 1 for true and 0 for false before crossing into
            // native code.
            if (!QPNative.QPAgentQuerySalesVolume(QPNative.Enc(user), QPNative.Enc(pass), QPNative.Enc(childUser), QPNative.Enc(startTime), QPNative.Enc(endTime),
                    QPNative.Enc(queryRule), QPNative.Enc(queryStatus), includeChildren ? 1 : 0, out var p))
                return false;
            salesVolume = QPNative.DecFree(p);
            return true;
        }

        public static bool AgentQueryBlacklist(string user, string pass, out string blacklist)
        {
            QPNative.EnsureLoaded();
            blacklist = null;
            if (!QPNative.QPAgentQueryBlacklist(QPNative.Enc(user), QPNative.Enc(pass), out var p)) return false;
            blacklist = QPNative.DecFree(p);
            return true;
        }

        /// <summary>
        /// The restriction type is passed as its integer enum value together with the encoded
        /// machine code or IP and the reason.
        /// </summary>
        public static bool AgentBlacklist(string user, string pass, QPRestrictType type, string machineOrIp, string reason)
        {
            QPNative.EnsureLoaded();
            return QPNative.QPAgentBlacklist(QPNative.Enc(user), QPNative.Enc(pass), (int)type, QPNative.Enc(machineOrIp), QPNative.Enc(reason));
        }

        /// <summary>
        /// heartbeatRemark defaults to an empty string, so an encoded empty value is sent when the
        /// caller gives none.
        /// </summary>
        public static bool KeyLogin(string key, string heartbeatRemark = "")
        {
            QPNative.EnsureLoaded();
            return QPNative.QPKeyLogin(QPNative.Enc(key), QPNative.Enc(heartbeatRemark));
        }

        public static bool QueryKeyInfo(string key, out QPKeyInfo info)
        {
            QPNative.EnsureLoaded();
            info = null;
            // Status and time type come back as plain ints, while the expiry and remaining-time
            // values come back as string pointers.
            if (!QPNative.QPQueryKeyInfo(QPNative.Enc(key), out int status, out var pExp, out var pSur, out int keyTime, out int keyTimeType))
                return false;

            // The status and time-unit texts come from two further native lookups via
            // GetStatusText and GetTimeUnitText. Unknown integer codes are still cast into the
            // enums without any check.
            info = new QPKeyInfo
            {
                Status = (QPKeyStatus)status,
                StatusText = GetStatusText(status),
                ExpireTime = QPNative.DecFree(pExp),
                SurplusTime = QPNative.DecFree(pSur),
                KeyTime = keyTime,
                TimeType = (QPTimeUnit)keyTimeType,
                TimeTypeText = GetTimeUnitText(keyTimeType),
            };
            return true;
        }

        public static bool UserLogin(string user, string pass, string heartbeatRemark = "")
        {
            QPNative.EnsureLoaded();
            return QPNative.QPUserLogin(QPNative.Enc(user), QPNative.Enc(pass), QPNative.Enc(heartbeatRemark));
        }

        public static bool UserRegister(string user, string pass, string key, string email, string superPass, string bindInfo, out string surplusTime)
        {
            QPNative.EnsureLoaded();
            surplusTime = null;
            if (!QPNative.QPUserRegister(QPNative.Enc(user), QPNative.Enc(pass), QPNative.Enc(key), QPNative.Enc(email), QPNative.Enc(superPass), QPNative.Enc(bindInfo), out var p))
                return false;
            surplusTime = QPNative.DecFree(p);
            return true;
        }

        public static bool UserSetPass(string user, string superPass, string newPass)
        {
            QPNative.EnsureLoaded();
            return QPNative.QPUserSetPass(QPNative.Enc(user), QPNative.Enc(superPass), QPNative.Enc(newPass));
        }

        public static bool UserPay(string user, string key)
        {
            QPNative.EnsureLoaded();
            return QPNative.QPUserPay(QPNative.Enc(user), QPNative.Enc(key));
        }

        public static bool UserQueryInfo(string user, out QPUserInfo info)
        {
            QPNative.EnsureLoaded();
            info = null;
            if (!QPNative.QPUserQueryInfo(QPNative.Enc(user), out int status, out var pExp, out var pSur))
                return false;
            // StatusText is chosen here rather than by a native lookup. A status of 0 gives the
            // first literal, and any other value, such as 1 or -1, gives the second.
            info = new QPUserInfo
            {
                Status = (QPUserStatus)status,
                StatusText = status == 0 ? "正常" : "已停封",
                ExpireTime = QPNative.DecFree(pExp),
                SurplusTime = QPNative.DecFree(pSur),
            };
            return true;
        }

        public static string GetLoginRaw(QPLoginDataCode code)
        {
            QPNative.EnsureLoaded();
            // Decodes whatever the native login-data slot holds for the given code, without
            // parsing it.
            return QPNative.DecFree(QPNative.QPGetLoginData((int)code));
        }

        public static int GetSurplusSeconds()
        {
            QPNative.EnsureLoaded();
            // The surplus-seconds slot is converted to an int by QPToInt, not decoded as text.
            return QPNative.QPToInt(QPNative.QPGetLoginData((int)QPLoginDataCode.SurplusSeconds));
        }

        public static QPLoginData GetLoginData()
        {
            QPNative.EnsureLoaded();
            // The seconds are read once and reused for both SurplusSeconds and SurplusText, so the
            // number and its formatted text always agree. Every other field is a separate native
            // read.
            int sec = QPNative.QPToInt(QPNative.QPGetLoginData((int)QPLoginDataCode.SurplusSeconds));
            return new QPLoginData
            {
                ExpireTime = QPNative.DecFree(QPNative.QPGetLoginData((int)QPLoginDataCode.ExpireTime)),
                LoginCount = ParseIntSafe(QPNative.DecFree(QPNative.QPGetLoginData((int)QPLoginDataCode.LoginCount))),
                SurplusSeconds = sec,
                SurplusText = SecToDay(sec),
                Points = ParseIntSafe(QPNative.DecFree(QPNative.QPGetLoginData((int)QPLoginDataCode.Points))),
                AttachData = QPNative.DecFree(QPNative.QPGetLoginData((int)QPLoginDataCode.AttachData)),
                Rule = QPNative.DecFree(QPNative.QPGetLoginData((int)QPLoginDataCode.Rule)),
                BindData = QPNative.DecFree(QPNative.QPGetLoginData((int)QPLoginDataCode.BindData)),
            };
        }

        /// <summary>
        /// Null becomes empty and surrounding whitespace is trimmed, and anything that does not
        /// parse as an int gives 0. For example, " 42 " gives 42, while "abc", null or a value
        /// beyond int range gives 0.
        /// </summary>
        private static int ParseIntSafe(string s)
            => int.TryParse((s ?? "").Trim(), out int v) ? v : 0;

        public static bool Unbind(string userOrKey, bool userMode, out QPUnbindResult result)
        {
            QPNative.EnsureLoaded();
            result = null;
            // The userMode flag is passed through as is. The native call returns the time deducted
            // and the remaining unbind count as ints, and four time strings as pointers.
            if (!QPNative.QPUnBind(QPNative.Enc(userOrKey), userMode, out int subTime, out int remain,
                    out var oldExp, out var newExp, out var oldSur, out var newSur))
                return false;
            result = new QPUnbindResult
            {
                UnbindSubTime = subTime,
                SurplusUnbindNumber = remain,
                OldExpTime = QPNative.DecFree(oldExp),
                NewExpTime = QPNative.DecFree(newExp),
                OldSurplusTime = QPNative.DecFree(oldSur),
                NewSurplusTime = QPNative.DecFree(newSur),
            };
            return true;
        }

        public static bool GetHeartbeatConfig(out QPHeartbeatConfig config)
        {
            QPNative.EnsureLoaded();
            config = null;
            // The flags come back as bytes, and any nonzero byte is treated as true below.
            if (!QPNative.QPGetHearBeatConfig(out byte start, out byte autoExit, out int intervalMs))
                return false;
            config = new QPHeartbeatConfig
            {
                Start = start != 0,
                AutoExit = autoExit != 0,
                IntervalMs = intervalMs < 0 ? 1000 : intervalMs,
            };
            return true;
        }

        public static bool SendHeartBeat()
        {
            QPNative.EnsureLoaded();
            return QPNative.QPSendHearBeat();
        }

        public static void LocalExpVerify()
        {
            QPNative.EnsureLoaded();
            QPNative.QPLocalExpVerify();
        }

        public static bool LeaveLogin()
        {
            QPNative.EnsureLoaded();
            return QPNative.QPLeaveLogin();
        }

        public static QPHeartbeatRunner StartHeartbeat(Action onOffline = null)
        {
            QPNative.EnsureLoaded();
            // The bool result is ignored; when the call fails, cfg is left null and the next line
            // supplies defaults.
            GetHeartbeatConfig(out var cfg);
            // The fallback config has heartbeat on, no auto-exit, and a 1000 ms interval.
            cfg ??= new QPHeartbeatConfig { Start = true, AutoExit = false, IntervalMs = 1000 };
            // The runner is already started when it is returned, and the caller holds the only
            // reference handed out.
            var runner = new QPHeartbeatRunner(cfg, onOffline);
            runner.Start();
            return runner;
        }

        public static string GetVar()
        {
            QPNative.EnsureLoaded();
            // Returns null when the native call fails, so callers cannot tell a failure apart from
            // an absent value by the type alone.
            if (!QPNative.QPGetVar(out var p)) return null;
            return QPNative.DecFree(p);
        }

        public static string GetVars(string name)
        {
            QPNative.EnsureLoaded();
            if (!QPNative.QPGetVars(QPNative.Enc(name), out var p)) return null;
            return QPNative.DecFree(p);
        }

        public static bool GetPointNumber(out int surplusPoints)
        {
            QPNative.EnsureLoaded();
            return QPNative.QPGetPointNumber(out surplusPoints);
        }

        public static QPDeductResult DeductPoints(int deductPoints, out int surplusPoints)
        {
            QPNative.EnsureLoaded();
            // The native integer result is cast to QPDeductResult without validation, and
            // surplusPoints is written directly by the native call.
            return (QPDeductResult)QPNative.QPDeductPoints(deductPoints, out surplusPoints);
        }

        public static QPCloudCalcResult CloudCalc(string cmdString, byte[] cmdBytes, int sign, QPCloudMode mode)
        {
            QPNative.EnsureLoaded();
            // A null string becomes empty and null bytes become an empty array, so the native call
            // always receives a non-null buffer along with its true length.
            var cmdStringBytes = QPNative.Enc(cmdString ?? "");
            var cmdData = cmdBytes ?? Array.Empty<byte>();
            if (!QPNative.QPCloudCalc(cmdStringBytes, cmdData, cmdData.Length, sign, (int)mode,
                    out var pStr, out var pBytes, out int outLen))
                return null;

            // The mode decides which native output is read. String modes decode pStr, and byte
            // modes copy outLen bytes from pBytes, while the other pointer is left untouched.
            if (mode == QPCloudMode.StringAfterLogin || mode == QPCloudMode.StringBeforeLogin)
                return new QPCloudCalcResult { IsString = true, Text = QPNative.DecFree(pStr) };

            return new QPCloudCalcResult { IsString = false, Bytes = QPNative.DecBytesFree(pBytes, outLen) };
        }

        /// <summary>
        /// Passes null bytes, which CloudCalc turns into an empty array. The ?.Text gives null when
        /// the native call fails.
        /// </summary>
        public static string CloudCalcString(string cmd, int sign, bool beforeLogin = false)
            => CloudCalc(cmd, null, sign, beforeLogin ? QPCloudMode.StringBeforeLogin : QPCloudMode.StringAfterLogin)?.Text;

        /// <summary>
        /// Sends an empty command string, and the ?.Bytes gives null when the native call fails.
        /// </summary>
        public static byte[] CloudCalcBytes(byte[] cmd, int sign, bool beforeLogin = false)
            => CloudCalc("", cmd, sign, beforeLogin ? QPCloudMode.BytesBeforeLogin : QPCloudMode.BytesAfterLogin)?.Bytes;

        public static string CallRemoteJS(string jsCmd)
        {
            QPNative.EnsureLoaded();
            // No success flag is checked; the returned pointer is decoded directly.
            return QPNative.DecFree(QPNative.QPCallRemoteJS(QPNative.Enc(jsCmd)));
        }
        public static byte[] CloudCmd(byte[] cmd)
        {
            QPNative.EnsureLoaded();
            // A null command is sent as an empty buffer, and its length is passed as a
            // native-sized unsigned integer.
            if (cmd == null) cmd = Array.Empty<byte>();
            if (!QPNative.QPCloudCmd(cmd, (nuint)cmd.Length, out var pOut, out int len))
                return null;
            return QPNative.DecBytesFree(pOut, len);
        }

        /// <summary>
        /// The string is encoded with QPNative.Gbk, and CloudCmdText decodes the reply with the
        /// same encoding, so text round-trips consistently.
        /// </summary>
        public static byte[] CloudCmd(string cmd)
            => CloudCmd(QPNative.Gbk.GetBytes(cmd ?? ""));

        public static string CloudCmdText(string cmd)
        {
            var b = CloudCmd(cmd);
            // A null byte result, meaning the command failed, becomes a null string instead of
            // being decoded.
            return b == null ? null : QPNative.Gbk.GetString(b);
        }

        public static QPUpdateLinkInfo GetVersionUpdateInfo()
        {
            // Sends cloud command "5" and splits the reply on '|'. Missing fields become "", so a
            // reply of "1|a.exe" gives LineLink true, DownRun "a.exe", and empty RunArg and
            // Decompression.
            var raw = CloudCmdText("5");
            if (raw == null) return null;
            var arr = raw.Split('|');
            return new QPUpdateLinkInfo
            {
                Raw = raw,
                LineLink = arr.Length > 0 && (arr[0] == "1" || arr[0] == "真" || string.Equals(arr[0], "true", StringComparison.OrdinalIgnoreCase)),
                DownRun = arr.Length > 1 ? arr[1] : "",
                RunArg = arr.Length > 2 ? arr[2] : "",
                Decompression = arr.Length > 3 ? arr[3] : "",
            };
        }

        public static List<QPOnlineInfo> GetOnlineInfo(string soft, QPMarkType markType, string markContent)
        {
            // Builds the command as 6|soft,markType,markContent. For example, soft "A", a markType
            // value of 1 and content "x" give "6|A,1,x".
            var raw = CloudCmdText("6|" + soft + "," + (int)markType + "," + markContent);
            if (raw == null) return null;
            var list = new List<QPOnlineInfo>();
            // The reply is split on CRLF. Empty lines and lines with fewer than eight '|' fields
            // are skipped, and any fields past the eighth are ignored.
            foreach (var line in raw.Split(new[] { "\r\n" }, StringSplitOptions.None))
            {
                if (string.IsNullOrEmpty(line)) continue;
                var f = line.Split('|');
                if (f.Length < 8) continue;
                list.Add(new QPOnlineInfo
                {
                    Uptime = f[0],
                    OnlineTime = f[1],
                    MachineCode = f[2],
                    Ip = f[3],
                    Token = f[4],
                    ComputerName = f[5],
                    SystemVersion = f[6],
                    HeartbeatRemark = f[7],
                });
            }
            // An empty list means the command succeeded but no line had enough fields; null means
            // the command itself failed.
            return list;
        }

        public static bool Offline(string soft, QPMarkType markType, string markContent, string token)
        {
            // Success here means only that CloudCmd returned a non-null reply; the reply content
            // is not inspected.
            return CloudCmd("7|" + soft + "," + ((int)markType) + "," + markContent + "," + token) != null;
        }

        public static bool RefRemoteFile()
        {
            QPNative.EnsureLoaded();
            return QPNative.QPRefRemoteFile();
        }

        public static bool DownRemoteFile(string fileName, out byte[] data)
        {
            QPNative.EnsureLoaded();
            data = null;
            // The native call returns a pointer and a byte count, and DecBytesFree copies that
            // many bytes into data.
            if (!QPNative.QPDownRemoteFile(QPNative.Enc(fileName), out var p, out int len)) return false;
            data = QPNative.DecBytesFree(p, len);
            return true;
        }

        public static void SetUserData(int index, string data)
        {
            QPNative.EnsureLoaded();
            // Stores the encoded string under the given index; no result is returned.
            QPNative.QPSetUserData(index, QPNative.Enc(data));
        }

        public static string GetUserData(int index)
        {
            QPNative.EnsureLoaded();
            // Decoded with Dec rather than DecFree, like GetStatusText, GetTimeUnitText and the
            // string slots of GetInitData.
            return QPNative.Dec(QPNative.QPGetUserData(index));
        }

        public static bool CalcVMProtectSerial(string product, string machineId, out string serial)
        {
            QPNative.EnsureLoaded();
            serial = null;
            // The serial pointer is decoded only on success; on failure, serial stays null.
            if (!QPNative.QPCalcVMProtectSerial(QPNative.Enc(product), QPNative.Enc(machineId), out var p))
                return false;
            serial = QPNative.DecFree(p);
            return true;
        }
        public const string SdkVersion = "1.0.0";
        /// <summary>
        /// Both properties forward QPNative state and do not trigger a load.
        /// </summary>
        public static bool IsLoaded => QPNative.IsLoaded;
        public static string LoadedFrom => QPNative.LoadedFrom;

        public static void Load(QPLoadOptions options = null)
            => QPNative.Load(options);

        public static void Unload()
            => QPNative.Unload();

        /// <summary>
        /// Unlike the other methods, Init loads the library on demand with default (null) options
        /// instead of calling EnsureLoaded, so it can be the first call made.
        /// </summary>
        public static bool Init(string ip, ushort port, string soft = "通用", string version = "1", int commKey = 0)
        {
            if (!QPNative.IsLoaded)
                QPNative.Load(null);
            return QPNative.QPInit(QPNative.Enc(ip), port, QPNative.Enc(soft), QPNative.Enc(version), commKey);
        }

        public static string LastErrorMessage
        {
            get
            {
                QPNative.EnsureLoaded();
                // Reads the native error text; the code is read separately through LastErrorCode.
                return QPNative.DecFree(QPNative.QPGetLastErrorString());
            }
        }

        public static int LastErrorCode
        {
            get
            {
                QPNative.EnsureLoaded();
                return QPNative.QPGetLastErrorCode();
            }
        }

        public static string GetBulletin()
        {
            QPNative.EnsureLoaded();
            if (!QPNative.QPGetBulletin(out var p)) return null;
            return QPNative.DecFree(p);
        }

        public static bool GetVersion(out QPVersionInfo info)
        {
            QPNative.EnsureLoaded();
            info = null;
            // The force-update and stop flags come back as bytes, and nonzero is treated as true.
            if (!QPNative.QPGetVersion(out var pVer, out var pUrl, out var pContent, out byte force, out byte stop))
                return false;

            info = new QPVersionInfo
            {
                Version = QPNative.DecFree(pVer),
                UpdateAddress = QPNative.DecFree(pUrl),
                UpdateContent = QPNative.DecFree(pContent),
                ForceUpdate = force != 0,
                SoftStop = stop != 0,
            };
            return true;
        }

        public static string GetServerTime()
        {
            QPNative.EnsureLoaded();
            return QPNative.DecFree(QPNative.QPGetServerTime());
        }

        public static string GetMachineCode()
        {
            QPNative.EnsureLoaded();
            return QPNative.DecFree(QPNative.QPGetMachineCode());
        }

        public static string GetInitData(QPInitDataIndex index)
        {
            QPNative.EnsureLoaded();
            // For the Port index, the returned pointer is not a string. Its numeric value is
            // truncated to ushort and formatted, so a value of 8080 gives "8080".
            var p = QPNative.QPGetInitData((int)index);
            if (index == QPInitDataIndex.Port)
                return ((ushort)p.ToInt64()).ToString();
            return QPNative.Dec(p);
        }

        public static string InitIp => GetInitData(QPInitDataIndex.Ip);
        public static ushort InitPort
        {
            get
            {
                QPNative.EnsureLoaded();
                // Reads the same port slot as GetInitData, returning the truncated ushort itself
                // instead of its text.
                return (ushort)QPNative.QPGetInitData((int)QPInitDataIndex.Port).ToInt64();
            }
        }
        public static string InitSoft => GetInitData(QPInitDataIndex.Soft);
        public static string InitVersion => GetInitData(QPInitDataIndex.Version);
        public static void SetMachineFeature(byte[] feature)
        {
            QPNative.EnsureLoaded();
            // A null feature is sent as an empty array, with its length passed explicitly.
            if (feature == null) feature = Array.Empty<byte>();
            QPNative.QPSetMachineFeature(feature, feature.Length);
        }

        /// <summary>
        /// A null string becomes an empty array; otherwise the text is encoded with QPNative.Gbk.
        /// </summary>
        public static void SetMachineFeature(string feature)
            => SetMachineFeature(feature == null ? Array.Empty<byte>() : QPNative.Gbk.GetBytes(feature));
        public static void SetMachineCodeProvider(Func<string> provider)
        {
            QPNative.EnsureLoaded();
            if (provider == null) throw new ArgumentNullException(nameof(provider));

            // The delegate is kept in a static field because the native side holds only a function
            // pointer, and the delegate must stay referenced or the garbage collector may reclaim
            // it. Each call replaces the earlier callback.
            QPNative.MachineCodeCallbackRef = pMem =>
            {
                string s;
                // A null result or an exception from the provider becomes an empty string, so no
                // exception leaves the callback.
                try { s = provider() ?? ""; }
                catch { s = ""; }
                var bytes = QPNative.Gbk.GetBytes(s);
                // At most 1023 bytes are copied, and a zero byte is written at offset n, so the
                // callback writes at most 1024 bytes. A 2000-byte code is cut to 1023 bytes with
                // the terminator at offset 1023.
                int n = Math.Min(bytes.Length, 1023);
                if (n > 0) Marshal.Copy(bytes, 0, pMem, n);
                Marshal.WriteByte(pMem, n, 0);
            };

            // The function pointer is taken from the stored delegate, so the pointer and the kept
            // reference refer to the same object.
            var fp = Marshal.GetFunctionPointerForDelegate(QPNative.MachineCodeCallbackRef);
            QPNative.QPSetGetMachineCallBack(fp);
        }

        public static void SetMachineCodeCallback(QPMachineCodeCallback callback)
        {
            QPNative.EnsureLoaded();
            if (callback == null) throw new ArgumentNullException(nameof(callback));
            // Stored before the pointer is taken, for the same reason as in
            // SetMachineCodeProvider: the delegate must outlive the native registration.
            QPNative.MachineCodeCallbackRef = callback;
            var fp = Marshal.GetFunctionPointerForDelegate(callback);
            QPNative.QPSetGetMachineCallBack(fp);
        }

        public static string GetStatusText(int statusCode)
        {
            QPNative.EnsureLoaded();
            return QPNative.Dec(QPNative.QPGetStatusC(statusCode));
        }

        public static string GetTimeUnitText(int timeType)
        {
            QPNative.EnsureLoaded();
            return QPNative.Dec(QPNative.QPGetTimeC(timeType));
        }

        /// <summary>
        /// Takes a double, so GetLoginData's int seconds widen implicitly; the formatted text comes
        /// from native code.
        /// </summary>
        public static string SecToDay(double seconds)
        {
            QPNative.EnsureLoaded();
            return QPNative.DecFree(QPNative.SecToDay(seconds));
        }

        public static bool CmpTime(string t1, string t2)
        {
            QPNative.EnsureLoaded();
            // Both times are encoded and compared natively, and the bool is returned unchanged.
            return QPNative.CmpTime(QPNative.Enc(t1), QPNative.Enc(t2));
        }

        public static string TimeInterval(string t1, string t2)
        {
            QPNative.EnsureLoaded();
            // Both times are encoded, and the native interval text is decoded with DecFree.
            return QPNative.DecFree(QPNative.SecToDayForTimeInterForSec(QPNative.Enc(t1), QPNative.Enc(t2)));
        }

        /// <summary>
        /// Converts a native pointer to an int through QPToInt without decoding it as text.
        /// </summary>
        internal static int ToIntFree(IntPtr p) => QPNative.QPToInt(p);
    }
}
