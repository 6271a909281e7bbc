/*
 * Local stand-in for the native verification library and its licence server. It grants no
 * licence: it holds no keys, users or agents, and every licence decision is refused with a
 * reason. It opens no connection. What needs no licence (init data, notice, version, server
 * time, error texts, machine code, user data slots, time texts) it answers locally.
 *
 * Conventions (as LordeVik.Native.QPNative declares them): strings come in as zero-terminated
 * GBK and go out as pointers; bools are 4-byte ints; the out flags are single bytes. Strings the
 * wrapper decodes with DecFree are malloc'ed per call and released through QPFree; those it reads
 * with Dec stay owned here. Built with -fexec-charset=GBK, so its text is GBK.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

enum { ERR_NONE = 0, ERR_NOT_INIT = 1, ERR_NO_KEY = 2, ERR_NO_USER = 3, ERR_NO_AGENT = 4, ERR_NOT_LOGGED_IN = 5 };

typedef void (*machine_cb)(void *mem);
typedef const char *S;
typedef char **P;

static int g_inited, g_port, g_err;
static char *g_ip, *g_soft, *g_version;
static char g_errmsg[128];
static char *g_userdata[64];
static unsigned char g_feature[256];
static int g_feature_len;
static machine_cb g_machine_cb;

static char *dup_str(S s) { return strdup(s ? s : ""); }

static void set_err(int code, S msg)
{
    g_err = code;
    snprintf(g_errmsg, sizeof g_errmsg, "%s", msg);
}

/* Every refusal: before QPInit the reason is always that nothing is initialised. */
static int refuse(int code, S msg)
{
    if (!g_inited) set_err(ERR_NOT_INIT, "未初始化");
    else set_err(code, msg);
    return 0;
}

#define NO_KEY()    refuse(ERR_NO_KEY, "卡密不存在")
#define NO_USER()   refuse(ERR_NO_USER, "用户不存在")
#define NO_AGENT()  refuse(ERR_NO_AGENT, "代理不存在")
#define NO_LOGIN()  refuse(ERR_NOT_LOGGED_IN, "未登录")

/* ---- init and what needs no licence ---- */

int QPInit(S ip, unsigned short port, S soft, S version, int commKey)
{
    free(g_ip); free(g_soft); free(g_version);
    g_ip = dup_str(ip); g_soft = dup_str(soft); g_version = dup_str(version);
    g_port = port;
    g_inited = 1;
    set_err(ERR_NONE, "");
    return 1;
}

void *QPGetInitData(int index)
{
    switch (index) {
    case 0: return g_ip;
    case 1: return (void *)(size_t)g_port;
    case 2: return g_soft;
    case 3: return g_version;
    default: return NULL;
    }
}

int QPGetBulletin(P out)
{
    if (!g_inited) return refuse(0, "");
    *out = dup_str("本地替身：不连接授权服务器，不授予任何授权。");
    return 1;
}

int QPGetVersion(P ver, P url, P content, unsigned char *force, unsigned char *stop)
{
    if (!g_inited) return refuse(0, "");
    *ver = dup_str(g_version); *url = dup_str(""); *content = dup_str("");
    *force = 0; *stop = 0;
    return 1;
}

char *QPGetServerTime(void)
{
    char buf[32];
    time_t now = time(NULL);
    strftime(buf, sizeof buf, "%Y-%m-%d %H:%M:%S", localtime(&now));
    return dup_str(buf);
}

int QPGetLastErrorCode(void) { return g_err; }
char *QPGetLastErrorString(void) { return dup_str(g_errmsg); }
void QPFree(void *p) { free(p); }

int QPToInt(char *p)
{
    int v = p ? atoi(p) : 0;
    free(p);
    return v;
}

void QPSetMachineFeature(const unsigned char *data, int len)
{
    g_feature_len = len < 0 ? 0 : len > (int)sizeof g_feature ? (int)sizeof g_feature : len;
    if (g_feature_len) memcpy(g_feature, data, g_feature_len);
}

void QPSetGetMachineCallBack(machine_cb cb) { g_machine_cb = cb; }

static unsigned long long fnv1a(unsigned long long h, const void *data, size_t n)
{
    const unsigned char *p = data;
    while (n--) { h ^= *p++; h *= 1099511628211ULL; }
    return h;
}

/* From the callback, else a stable hash of the machine id, the host name and the feature. */
char *QPGetMachineCode(void)
{
    char buf[1024] = { 0 };
    if (g_machine_cb) {
        g_machine_cb(buf);
        return dup_str(buf);
    }
    FILE *f = fopen("/etc/machine-id", "r");
    if (f) { if (!fgets(buf, 64, f)) buf[0] = 0; fclose(f); }
    size_t n = strlen(buf);
    gethostname(buf + n, 256);
    unsigned long long h1 = fnv1a(14695981039346656037ULL, buf, strlen(buf));
    h1 = fnv1a(h1, g_feature, g_feature_len);
    unsigned long long h2 = fnv1a(h1 ^ 0x9e3779b97f4a7c15ULL, buf, strlen(buf));
    snprintf(buf, sizeof buf, "%016llX%016llX", h1, h2);
    return dup_str(buf);
}

void QPSetUserData(int index, S data)
{
    if (index < 0 || index >= 64) return;
    free(g_userdata[index]);
    g_userdata[index] = dup_str(data);
}

char *QPGetUserData(int index) { return index >= 0 && index < 64 ? g_userdata[index] : NULL; }

char *QPGetStatusC(int status)
{
    static char *texts[] = { "正常", "已停封" };
    return status >= 0 && status < 2 ? texts[status] : "未知";
}

char *QPGetTimeC(int unit)
{
    static char *texts[] = { "分钟", "小时", "天", "周", "月", "年" };
    return unit >= 0 && unit < 6 ? texts[unit] : "未知";
}

char *SecToDay(double seconds)
{
    char buf[96];
    long long s = (long long)seconds, a = s < 0 ? -s : s;
    long long d = a / 86400, h = a % 86400 / 3600, m = a % 3600 / 60, sec = a % 60;
    int n = snprintf(buf, sizeof buf, "%s", s < 0 ? "-" : "");
    if (d) n += snprintf(buf + n, sizeof buf - n, "%lld天", d);
    if (h) n += snprintf(buf + n, sizeof buf - n, "%lld小时", h);
    if (m) n += snprintf(buf + n, sizeof buf - n, "%lld分", m);
    if (sec || !(d || h || m)) snprintf(buf + n, sizeof buf - n, "%lld秒", sec);
    return dup_str(buf);
}

/* Seconds since the epoch of "yyyy-MM-dd HH:mm:ss", read as UTC; 0 when it does not parse. */
static long long parse_time(S t)
{
    struct tm tm = { 0 };
    if (!t || sscanf(t, "%d-%d-%d %d:%d:%d", &tm.tm_year, &tm.tm_mon, &tm.tm_mday,
                     &tm.tm_hour, &tm.tm_min, &tm.tm_sec) < 3) return 0;
    tm.tm_year -= 1900; tm.tm_mon -= 1;
    return (long long)timegm(&tm);
}

int CmpTime(S t1, S t2) { return parse_time(t1) > parse_time(t2); }

char *SecToDayForTimeInterForSec(S t1, S t2)
{
    long long d = parse_time(t2) - parse_time(t1);
    return SecToDay((double)(d < 0 ? -d : d));
}

/* ---- login data: empty while nobody is logged in, which is always ---- */

char *QPGetLoginData(int code) { return dup_str(""); }
void QPLocalExpVerify(void) { }

/* ---- licence decisions: always refused ---- */

int QPKeyLogin(S key, S remark) { return NO_KEY(); }
int QPQueryKeyInfo(S key, int *status, P exp, P sur, int *keyTime, int *keyTimeType) { return NO_KEY(); }
int QPUnBind(S userOrKey, int userMode, int *subTime, int *remain, P oldExp, P newExp, P oldSur, P newSur) { return userMode ? NO_USER() : NO_KEY(); }

int QPUserLogin(S user, S pass, S remark) { return NO_USER(); }
int QPUserRegister(S user, S pass, S key, S email, S superPass, S bindInfo, P surplus) { return NO_KEY(); }
int QPUserSetPass(S user, S superPass, S newPass) { return NO_USER(); }
int QPUserPay(S user, S key) { return NO_USER(); }
int QPUserQueryInfo(S user, int *status, P exp, P sur) { return NO_USER(); }

int QPAgentReadInfo(S u, S p, int *balance, P a, P b) { return NO_AGENT(); }
int QPAgentCreateKey(S u, S p, S rule, int sum, S remark, P out) { return NO_AGENT(); }
int QPAgentGetKeyList(S u, S p, S rule, S type, S status, P out) { return NO_AGENT(); }
int QPAgentRemarkGetKeyList(S u, S p, S remark, int fuzzy, P out) { return NO_AGENT(); }
int QPAgentQueryKey(S u, S p, S keys, P out, S child) { return NO_AGENT(); }
int QPAgentKeyOper(S u, S p, S keys, int oper, S reason, P out) { return NO_AGENT(); }
int QPAgentFilterKey(S u, S p, S rule, S type, S status, P out) { return NO_AGENT(); }
int QPAgentAddChild(S u, S p, S cu, S cp, S bal, S disc, S type, S remark, S qq) { return NO_AGENT(); }
int QPAgentChild(S u, S p, P out) { return NO_AGENT(); }
int QPAgentDetailInfo(S u, S p, P a, P b, P c, P d, P e, P f, P g) { return NO_AGENT(); }
int QPAgentSetChildinfo(S u, S p, S cu, S cp, S type, S bal, S rates, S remark, S qq, P out) { return NO_AGENT(); }
int QPAgentDelete(S u, S p, S cu, P out) { return NO_AGENT(); }
int QPAgentQuerySalesVolume(S u, S p, S cu, S start, S end, S rule, S status, int children, P out) { return NO_AGENT(); }
int QPAgentQueryBlacklist(S u, S p, P out) { return NO_AGENT(); }
int QPAgentBlacklist(S u, S p, int type, S what, S reason) { return NO_AGENT(); }

int QPGetHearBeatConfig(unsigned char *start, unsigned char *autoExit, int *intervalMs) { return NO_LOGIN(); }
int QPSendHearBeat(void) { return NO_LOGIN(); }
int QPLeaveLogin(void) { return NO_LOGIN(); }
int QPGetVar(P out) { return NO_LOGIN(); }
int QPGetVars(S name, P out) { return NO_LOGIN(); }
int QPGetPointNumber(int *points) { *points = 0; return NO_LOGIN(); }
int QPDeductPoints(int deduct, int *points) { *points = 0; return NO_LOGIN(); /* QPDeductResult.Failed */ }
int QPCloudCalc(S cmd, const unsigned char *data, int len, int sign, int mode, P str, P bytes, int *outLen) { return NO_LOGIN(); }
char *QPCallRemoteJS(S js) { NO_LOGIN(); return NULL; }
int QPCloudCmd(const unsigned char *cmd, size_t len, P out, int *outLen) { return NO_LOGIN(); }
int QPRefRemoteFile(void) { return NO_LOGIN(); }
int QPDownRemoteFile(S name, P out, int *len) { return NO_LOGIN(); }
int QPCalcVMProtectSerial(S product, S machineId, P out) { return NO_LOGIN(); }
