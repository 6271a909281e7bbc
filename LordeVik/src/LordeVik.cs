/*
 * Declares the data shapes for a wrapper around a native library. Each result class is sealed and
 * has public getters with internal setters, so only code in this assembly can assign its
 * properties and callers can only read them. QPLoadOptions is the one type whose property callers
 * set directly. QPMachineCodeCallback fixes the delegate signature that native code invokes with a
 * buffer pointer. The enums give the integer codes used for arguments and results; some of them
 * pin explicit values and others rely on implicit numbering from zero.
 */
using System;

namespace LordeVik {
    public sealed class QPVersionInfo {
        public string Version { get; internal set; }
        public string UpdateAddress { get; internal set; }
        public string UpdateContent { get; internal set; }
        public bool ForceUpdate { get; internal set; }
        public bool SoftStop { get; internal set; }
    }

    public sealed class QPKeyInfo {
        public QPKeyStatus Status { get; internal set; }
        public string StatusText { get; internal set; }
        public string ExpireTime { get; internal set; }
        public string SurplusTime { get; internal set; }
        public int KeyTime { get; internal set; }
        public QPTimeUnit TimeType { get; internal set; }
        public string TimeTypeText { get; internal set; }
    }

    public sealed class QPUserInfo {
        public QPUserStatus Status { get; internal set; }
        public string StatusText { get; internal set; }
        public string ExpireTime { get; internal set; }
        public string SurplusTime { get; internal set; }
    }

    public sealed class QPUnbindResult {
        public int UnbindSubTime { get; internal set; }
        public int SurplusUnbindNumber { get; internal set; }
        public string OldExpTime { get; internal set; }
        public string NewExpTime { get; internal set; }
        public string OldSurplusTime { get; internal set; }
        public string NewSurplusTime { get; internal set; }
    }

    public sealed class QPHeartbeatConfig {
        public bool Start { get; internal set; }
        public bool AutoExit { get; internal set; }
        public int IntervalMs { get; internal set; }
    }

    public sealed class QPLoginData {
        public string ExpireTime { get; internal set; }
        public int LoginCount { get; internal set; }
        public int SurplusSeconds { get; internal set; }
        public string SurplusText { get; internal set; }
        public int Points { get; internal set; }
        public string AttachData { get; internal set; }
        public string Rule { get; internal set; }
        public string BindData { get; internal set; }
    }

    public sealed class QPCloudCalcResult {
        public bool IsString { get; internal set; }
        public string Text { get; internal set; }
        /// <summary>
        /// The internal setter only guards which array the property refers to, so a caller that
        /// reads Bytes can still change the elements of that same array.
        /// </summary>
        public byte[] Bytes { get; internal set; }
    }

    public sealed class QPAgentInfo {
        public int Balance { get; internal set; }
        public string Discount { get; internal set; }
        public string CardTypes { get; internal set; }
    }

    public sealed class QPAgentChildDetail {
        public string User { get; internal set; }
        public string Pass { get; internal set; }
        public string CardMakingType { get; internal set; }
        public string OffspringBalance { get; internal set; }
        public string BargainRates { get; internal set; }
        public string Remark { get; internal set; }
        public string QQ { get; internal set; }
    }

    public sealed class QPUpdateLinkInfo {
        public string Raw { get; internal set; }
        public bool LineLink { get; internal set; }
        public string DownRun { get; internal set; }
        public string RunArg { get; internal set; }
        public string Decompression { get; internal set; }
    }

    public sealed class QPOnlineInfo {
        public string Uptime { get; internal set; }
        public string OnlineTime { get; internal set; }
        public string MachineCode { get; internal set; }
        public string Ip { get; internal set; }
        public string Token { get; internal set; }
        public string ComputerName { get; internal set; }
        public string SystemVersion { get; internal set; }
        public string HeartbeatRemark { get; internal set; }
    }

    /// <summary>
    /// Unlike the result classes, this has a public setter, so callers build an instance and assign
    /// LibraryPath themselves before handing it on.
    /// </summary>
    public sealed class QPLoadOptions {
        /// <summary>
        /// Full path of the native library; null loads the default file beside the program.
        /// </summary>
        public string LibraryPath { get; set; }
    }

    /// <summary>
    /// Native code passes a 1024-byte buffer that receives the zero-terminated GBK machine code.
    /// </summary>
    public delegate void QPMachineCodeCallback(IntPtr pMem);

    /// <summary>
    /// The values are written out, so a member keeps its integer if members are reordered; Ip maps
    /// to 0 and Version maps to 3.
    /// </summary>
    public enum QPInitDataIndex { Ip = 0, Port = 1, Soft = 2, Version = 3 }
    /// <summary>
    /// Numbering starts at 1, so default(QPLoginDataCode) is 0, and 0 matches no named member. An
    /// unset field of this type therefore does not equal ExpireTime.
    /// </summary>
    public enum QPLoginDataCode { ExpireTime = 1, LoginCount = 2, SurplusSeconds = 3, Points = 4, AttachData = 5, Rule = 6, BindData = 7 }
    /// <summary>
    /// No values are given, so the members number from zero in declaration order: StringAfterLogin
    /// is 0 and BytesBeforeLogin is 3. Inserting or reordering members changes the integers of the
    /// members that follow.
    /// </summary>
    public enum QPCloudMode { StringAfterLogin, StringBeforeLogin, BytesAfterLogin, BytesBeforeLogin }
    public enum QPUserStatus { Normal = 0, Banned = 1 }
    public enum QPKeyStatus { Normal = 0, Banned = 1 }
    /// <summary>
    /// The members number implicitly from Minute as 0 to Year as 5, so their order fixes each
    /// integer.
    /// </summary>
    public enum QPTimeUnit { Minute, Hour, Day, Week, Month, Year }
    /// <summary>
    /// Ban is 0 and Unban is 1 by declaration order, so the default value of this type is Ban.
    /// </summary>
    public enum QPKeyOper { Ban, Unban }
    public enum QPRestrictType { Machine, Ip }
    public enum QPMarkType { Key, User }
    /// <summary>
    /// The values are explicit, and 0 is Failed. An uninitialized QPDeductResult therefore reads as
    /// Failed rather than Success.
    /// </summary>
    public enum QPDeductResult { Failed = 0, Success = 1, NotEnough = 2 }
}
