/* Stand-in for the native cloud voice engine VoiceCore.dll (recognition, understanding,
 * speech, transcription, translation, account, billing). It keeps the callbacks and
 * answers from its own state; it cannot recognise or translate. The engine's own part
 * is played from outside: write lines "<event> <value> <message>" to the FIFO named in
 * VOICECORE_FIFO, or call the export RaiseEngineEvent. vsi_connected carries what the
 * engine was started with, transcribe_start the service it was asked for. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <time.h>
#include <uchar.h>
#include <unistd.h>

typedef void (*RecognizeCallback)(int evt, const char16_t *result, int value);
typedef void (*TTSCallback)(int evt, const char *text);

enum { VSI_CONNECTED = 1, VSI_AUTHORIZED = 3, RECOGNIZE_START = 21, RECOGNIZE_STOP = 24,
       SPEECH_START = 31, SPEECH_FINAL = 32, SPEECH_CANCEL = 33, SPEECH_ERROR = 34,
       TRANSCRIBE_START = 41, TRANSCRIBE_STOP = 43, TRANSCRIBE_TEXT = 46 };
enum { ERR_SUCCESS = 0, ERR_NOT_INITIAL = 1, ERR_INVAILD_PARAMETER = 7 };

static const struct { const char *name; int code; } events[] = {
    {"vsi_connected", 1}, {"vsi_disconnect", 2}, {"vsi_authorized", 3}, {"vsi_authorize_failed", 4},
    {"cui_gettoken_error", 6}, {"trigger_authorized", 11}, {"trigger_success", 12},
    {"trigger_error", 13}, {"asr_result", 16}, {"asr_delta", 17}, {"voice_start", 18},
    {"voice_stop", 19}, {"voice_error", 20}, {"recognize_start", 21}, {"recognize_delta", 22},
    {"recognize_complete", 23}, {"recognize_stop", 24}, {"recognize_error", 25},
    {"recognize_result", 26}, {"template_result", 27}, {"speech_start", 31}, {"speech_final", 32},
    {"speech_cancel", 33}, {"speech_error", 34}, {"transcribe_start", 41}, {"transcribe_data", 42},
    {"transcribe_stop", 43}, {"transcribe_error", 44}, {"transcribe_alarm", 45},
    {"transcribe_text", 46}, {"sound_intensity", 51}, {"account_change", 52}, {"mva_request", 56},
    {"conferencemachine_blackboard", 61},
};

/* ---- UTF-8 / UTF-16 / JSON helpers ---- */
static char16_t *u8to16(const char *s)
{
    if (!s) return NULL;
    const unsigned char *p = (const unsigned char *)s;
    char16_t *out = malloc((strlen(s) + 1) * sizeof(char16_t)), *o = out;
    while (*p) {
        uint32_t c = *p++; int n;
        if (c < 0x80) n = 0;
        else if (c >= 0xC2 && c < 0xE0) { c &= 0x1F; n = 1; }
        else if (c >= 0xE0 && c < 0xF0) { c &= 0x0F; n = 2; }
        else if (c >= 0xF0 && c < 0xF5) { c &= 0x07; n = 3; }
        else { *o++ = 0xFFFD; continue; }
        for (; n && (*p & 0xC0) == 0x80; n--) c = c << 6 | (*p++ & 0x3F);
        if (n || c > 0x10FFFF || (c >= 0xD800 && c < 0xE000)) c = 0xFFFD;
        if (c >= 0x10000) { c -= 0x10000; *o++ = 0xD800 | c >> 10; *o++ = 0xDC00 | (c & 0x3FF); }
        else *o++ = c;
    }
    *o = 0; return out;
}

static char *u16to8(const char16_t *s)
{
    if (!s) return NULL;
    size_t n = 0; while (s[n]) n++;
    char *out = malloc(n * 3 + 1), *o = out;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        else if (c >= 0xD800 && c < 0xE000) c = 0xFFFD;
        if (c < 0x80) *o++ = c;
        else if (c < 0x800) { *o++ = 0xC0 | c >> 6; *o++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *o++ = 0xE0 | c >> 12; *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
        else { *o++ = 0xF0 | c >> 18; *o++ = 0x80 | (c >> 12 & 0x3F);
               *o++ = 0x80 | (c >> 6 & 0x3F); *o++ = 0x80 | (c & 0x3F); }
    }
    *o = 0; return out;
}

static void jstr(FILE *f, const char *s)   /* writes s as a quoted JSON string */
{
    fputc('"', f);
    for (const unsigned char *p = (const unsigned char *)(s ? s : ""); *p; p++) {
        if (*p == '"' || *p == '\\') fprintf(f, "\\%c", *p);
        else if (*p == '\n') fputs("\\n", f);
        else if (*p == '\r') fputs("\\r", f);
        else if (*p == '\t') fputs("\\t", f);
        else if (*p < 0x20) fprintf(f, "\\u%04x", *p);
        else fputc(*p, f);
    }
    fputc('"', f);
}

/* ---- state (guarded by mu) ---- */
static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static RecognizeCallback g_cb;
static TTSCallback g_scb, g_tcb;          /* session speech callback, callback of speech in progress */
static int g_init, g_conn, g_listening, g_trans, g_transParam, g_speaking;
static unsigned g_sess, g_gen, g_dlg, g_anon;
static char *g_user, *g_token, *g_ttext;

static void setstr(char **d, const char *s) { free(*d); *d = s ? strdup(s) : NULL; }
static void setstr16(char **d, const char16_t *s) { free(*d); *d = u16to8(s); }

/* ---- asynchronous reports: one dispatcher thread, queue ordered by due time ---- */
struct node {                           /* gen != 0: speech report valid only for that speech */
    struct node *next; int64_t due; unsigned sess, gen; int evt, value, speech;
    char *m8; char16_t *m16; TTSCallback tcb;
};
static pthread_mutex_t qmu = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t qcv;
static struct node *qhead;
static int q_run, disp_alive, fifo_alive;   /* guarded by qmu; threads run while initialized */

static int64_t now_ms(void)
{
    struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t);
    return t.tv_sec * 1000LL + t.tv_nsec / 1000000;
}

/* Call with mu held. Speech reports go to tcb with UTF-8 text, others to the recognize callback. */
static void post(int delay, int evt, int value, const char *msg, int speech, TTSCallback tcb, unsigned gen)
{
    struct node *n = calloc(1, sizeof *n), **pp;
    n->due = now_ms() + delay;
    n->sess = g_sess; n->gen = gen; n->evt = evt; n->value = value; n->speech = speech; n->tcb = tcb;
    if (speech) n->m8 = msg ? strdup(msg) : NULL;
    else n->m16 = u8to16(msg);
    pthread_mutex_lock(&qmu);
    for (pp = &qhead; *pp && (*pp)->due <= n->due; pp = &(*pp)->next) ;
    n->next = *pp; *pp = n;
    pthread_cond_signal(&qcv);
    pthread_mutex_unlock(&qmu);
}

/* Runs until UnintRecognition, so that no thread the runtime knows outlives the engine. */
static void *dispatcher(void *arg)
{
    (void)arg;
    pthread_mutex_lock(&qmu);
    for (;;) {
        while (q_run && (!qhead || qhead->due > now_ms())) {
            if (!qhead) { pthread_cond_wait(&qcv, &qmu); continue; }
            struct timespec t = { qhead->due / 1000, qhead->due % 1000 * 1000000 };
            pthread_cond_timedwait(&qcv, &qmu, &t);
        }
        if (!q_run) break;
        struct node *n = qhead; qhead = n->next;
        pthread_mutex_unlock(&qmu);

        RecognizeCallback cb = NULL; TTSCallback tcb = NULL;
        pthread_mutex_lock(&mu);
        if (g_init && n->sess == g_sess) {
            if (!n->speech) cb = g_cb;
            else if (!n->gen || (n->gen == g_gen && g_speaking)) {
                tcb = n->tcb;
                if (n->evt == SPEECH_FINAL) { g_speaking = 0; g_tcb = NULL; free(g_ttext); g_ttext = NULL; }
            }
        }
        pthread_mutex_unlock(&mu);
        if (cb) cb(n->evt, n->m16, n->value);
        if (tcb) tcb(n->evt, n->m8);
        free(n->m8); free(n->m16); free(n);
        pthread_mutex_lock(&qmu);
    }
    disp_alive = 0;
    pthread_mutex_unlock(&qmu);
    return NULL;
}

/* ---- events played from outside ---- */
static void raise_event(int evt, const char *msg, int value)
{
    RecognizeCallback cb = NULL; TTSCallback scb = NULL;
    int speech = evt >= SPEECH_START && evt <= SPEECH_ERROR;
    pthread_mutex_lock(&mu);
    if (g_init) { if (speech) scb = g_scb; else cb = g_cb; }
    pthread_mutex_unlock(&mu);
    if (scb) scb(evt, msg);
    if (cb) { char16_t *m = u8to16(msg); cb(evt, m, value); free(m); }
}

static int parse_line(char *p, int *evt, int *value, char **msg)
{
    char *e;
    p += strspn(p, " \t");
    size_t k = strcspn(p, " \t");
    if (!k) return 0;
    long v = strtol(p, &e, 10);
    if (e != p + k) {
        size_t i = 0;
        while (i < sizeof events / sizeof *events && (strncmp(events[i].name, p, k) || events[i].name[k])) i++;
        if (i == sizeof events / sizeof *events) return 0;
        v = events[i].code;
    }
    *evt = (int)v;
    p += k + strspn(p + k, " \t");
    v = strtol(p, &e, 10);
    if (e == p || (*e && *e != ' ' && *e != '\t')) return 0;
    *value = (int)v;
    e += *e != 0;
    *msg = *e ? e : NULL;
    return 1;
}

static int running(void)
{
    pthread_mutex_lock(&qmu); int r = q_run; pthread_mutex_unlock(&qmu); return r;
}

static void *fifo_reader(void *arg)
{
    char buf[8192], *nl, *msg; size_t len = 0; int evt, value, fd = -1;
    if (!mkfifo(arg, 0666) || errno == EEXIST) fd = open(arg, O_RDWR | O_NONBLOCK);
    while (fd >= 0 && running()) {
        struct pollfd p = { fd, POLLIN, 0 };
        ssize_t n = poll(&p, 1, 200) > 0 ? read(fd, buf + len, sizeof buf - 1 - len) : 0;
        if (n <= 0) continue;
        len += n;
        while ((nl = memchr(buf, '\n', len))) {
            *nl = 0;
            if (nl > buf && nl[-1] == '\r') nl[-1] = 0;
            if (parse_line(buf, &evt, &value, &msg)) raise_event(evt, msg, value);
            len -= nl + 1 - buf; memmove(buf, nl + 1, len);
        }
        if (len == sizeof buf - 1) len = 0;   /* an overlong line is dropped */
    }
    if (fd >= 0) close(fd);
    free(arg);
    pthread_mutex_lock(&qmu); fifo_alive = 0; pthread_mutex_unlock(&qmu);
    return NULL;
}

static pthread_once_t once = PTHREAD_ONCE_INIT;
static void init_cond(void)
{
    pthread_condattr_t a;
    pthread_condattr_init(&a);
    pthread_condattr_setclock(&a, CLOCK_MONOTONIC);
    pthread_cond_init(&qcv, &a);
}

static void start_threads(void)
{
    pthread_t t; const char *path = getenv("VOICECORE_FIFO");
    pthread_once(&once, init_cond);
    pthread_mutex_lock(&qmu);
    q_run = 1;
    if (!disp_alive && !pthread_create(&t, NULL, dispatcher, NULL)) { pthread_detach(t); disp_alive = 1; }
    if (!fifo_alive && path && *path && !pthread_create(&t, NULL, fifo_reader, strdup(path))) { pthread_detach(t); fifo_alive = 1; }
    pthread_mutex_unlock(&qmu);
}

static void stop_threads(void)
{
    pthread_mutex_lock(&qmu); q_run = 0; pthread_cond_broadcast(&qcv); pthread_mutex_unlock(&qmu);
}

/* ---- exports ---- */
static void post_auth(void)   /* mu held */
{
    char anon[48], *buf; size_t len;
    int named = g_token && *g_token;
    if (!named) snprintf(anon, sizeof anon, "anon-%d-%u", (int)getpid(), ++g_anon);
    FILE *f = open_memstream(&buf, &len);
    fputs("{\"uid\":", f); jstr(f, named && g_user && *g_user ? g_user : "anonymous");
    fputs(",\"token\":", f); jstr(f, named ? g_token : anon);
    fputc('}', f); fclose(f);
    post(0, VSI_AUTHORIZED, 0, buf, 0, NULL, 0); free(buf);
}

int InitRecognition(RecognizeCallback cb, const char *appName, unsigned modules, const char *epRegion,
                    const char *language, const char *servType, int enable, const char *user,
                    const char *token, const char *device, const char *appId)
{
    start_threads();
    pthread_mutex_lock(&mu);
    (void)appName; (void)enable; (void)device; (void)appId;
    g_cb = cb; setstr(&g_user, user); setstr(&g_token, token);
    g_init = g_conn = 1; g_sess++;
    char *buf; size_t len; FILE *f = open_memstream(&buf, &len);
    fprintf(f, "{\"modules\":%u,\"region\":", modules); jstr(f, epRegion);
    fputs(",\"language\":", f); jstr(f, language); fputs(",\"servType\":", f); jstr(f, servType);
    fputc('}', f); fclose(f);
    post(0, VSI_CONNECTED, 0, buf, 0, NULL, 0); free(buf);
    post_auth();
    pthread_mutex_unlock(&mu);
    return 1;
}

void UnintRecognition(void)
{
    pthread_mutex_lock(&mu);
    g_init = g_conn = g_listening = g_trans = g_speaking = 0;
    g_cb = NULL; g_scb = g_tcb = NULL; g_gen++;
    pthread_mutex_unlock(&mu);
    stop_threads();
}

int SwitchRegion(unsigned modules, const char *epRegion, const char *language, const char *servType)
{
    (void)modules; (void)epRegion; (void)language; (void)servType;
    pthread_mutex_lock(&mu);
    int r = g_init;
    pthread_mutex_unlock(&mu);
    return r;
}

void SetVoiceStatus(int status, unsigned nParam, const char16_t *sParam)
{ (void)status; (void)nParam; (void)sParam; }

void UpdateVSIAccount(const char16_t *user, const char16_t *ticket, const char16_t *deviceId, const char16_t *appId)
{
    pthread_mutex_lock(&mu);
    (void)deviceId; (void)appId;
    setstr16(&g_user, user); setstr16(&g_token, ticket);
    if (g_init) post_auth();
    pthread_mutex_unlock(&mu);
}

int IsVSIAvailable(int tryConnect)
{ (void)tryConnect; pthread_mutex_lock(&mu); int r = g_conn; pthread_mutex_unlock(&mu); return r; }

int EnableVSITTS(int enable) { (void)enable; return 1; }

int RecognizeStart(int activationType, unsigned short speechExpire, unsigned short silenceExpire)
{
    (void)speechExpire; (void)silenceExpire;
    pthread_mutex_lock(&mu);
    int r = g_init ? ERR_SUCCESS : ERR_NOT_INITIAL;
    const char *how = activationType == 0 ? "passive" : activationType == 1 ? "wake_keyword" : "activation";
    if (g_init) { g_listening = 1; post(0, RECOGNIZE_START, 0, how, 0, NULL, 0); }
    pthread_mutex_unlock(&mu);
    return r;
}

int RecognizeStop(int isQuitSession)
{
    (void)isQuitSession;
    pthread_mutex_lock(&mu);
    if (g_listening) { g_listening = 0; post(0, RECOGNIZE_STOP, 0, NULL, 0, NULL, 0); }
    pthread_mutex_unlock(&mu);
    return 1;
}

static char *service_json(unsigned transType, const char16_t *serviceId)   /* caller frees */
{
    char *id = u16to8(serviceId), *buf; size_t len; FILE *f = open_memstream(&buf, &len);
    fprintf(f, "{\"transType\":%u,\"serviceId\":", transType); jstr(f, id); fputc('}', f); fclose(f);
    free(id);
    return buf;
}

int TranscribeStart(unsigned inputSource, unsigned transType, const char16_t *serviceId, const char16_t *src,
                    const char16_t *dst, const char16_t *savingPath, int userParam, const char16_t *inDev,
                    const char16_t *outDev)
{
    (void)inputSource; (void)src; (void)dst; (void)savingPath; (void)inDev; (void)outDev;
    char *service = service_json(transType, serviceId);
    pthread_mutex_lock(&mu);
    int r = g_init ? ERR_SUCCESS : ERR_NOT_INITIAL;
    if (g_init) { g_trans = 1; g_transParam = userParam; post(0, TRANSCRIBE_START, userParam, service, 0, NULL, 0); }
    pthread_mutex_unlock(&mu);
    free(service);
    return r;
}

int TranscribeFile(unsigned transType, const char16_t *serviceId, const char16_t *src, const char16_t *dst,
                   const char16_t *path, int userParam)
{
    (void)src; (void)dst;
    char *p = u16to8(path), *service = service_json(transType, serviceId);
    int ok = p && access(p, F_OK) == 0;
    free(p);
    pthread_mutex_lock(&mu);
    int r = !g_init ? ERR_NOT_INITIAL : !ok ? ERR_INVAILD_PARAMETER : ERR_SUCCESS;
    if (r == ERR_SUCCESS) { post(0, TRANSCRIBE_START, userParam, service, 0, NULL, 0); post(0, TRANSCRIBE_STOP, userParam, NULL, 0, NULL, 0); }
    pthread_mutex_unlock(&mu);
    free(service);
    return r;
}

int TranscribeStop(void)
{
    pthread_mutex_lock(&mu);
    int r = g_init;
    if (g_trans) { g_trans = 0; post(0, TRANSCRIBE_STOP, g_transParam, NULL, 0, NULL, 0); }
    pthread_mutex_unlock(&mu);
    return r;
}

int TranscribeText(const char16_t *src, const char16_t *dst, const char16_t *text, char16_t *dialogId, int dialogIdLen)
{
    if (!src || !dst || !text || !dialogId) return 0;
    pthread_mutex_lock(&mu);
    if (!g_init) { pthread_mutex_unlock(&mu); return 0; }
    char id[32], *s = u16to8(src), *d = u16to8(dst), *t = u16to8(text), *buf; size_t len; int i = 0;
    snprintf(id, sizeof id, "dlg-%u", ++g_dlg);
    for (; i < dialogIdLen - 1 && id[i]; i++) dialogId[i] = id[i];
    if (dialogIdLen > 0) dialogId[i] = 0;
    FILE *f = open_memstream(&buf, &len);
    fprintf(f, "{\"dialogID\":\"%s\",\"transcribeTextClass\":{\"sourceText\":", id); jstr(f, t);
    fputs(",\"language\":{\"source\":", f); jstr(f, s);
    fputs(",\"target\":", f); jstr(f, d);
    fputs("},\"targetText\":", f); jstr(f, t);   /* cannot translate: target = source */
    fputs("}}", f); fclose(f);
    post(50, TRANSCRIBE_TEXT, 0, buf, 0, NULL, 0);
    pthread_mutex_unlock(&mu);
    free(buf); free(s); free(d); free(t);
    return 1;
}

static void cancel_speech(void)   /* mu held */
{
    if (g_speaking && g_tcb) post(0, SPEECH_CANCEL, 0, g_ttext, 1, g_tcb, 0);
    g_speaking = 0; g_tcb = NULL; g_gen++;
    free(g_ttext); g_ttext = NULL;
}

int SpeechText(const char16_t *text, TTSCallback cb)
{
    pthread_mutex_lock(&mu);
    if (!g_init) { pthread_mutex_unlock(&mu); return ERR_NOT_INITIAL; }
    cancel_speech();
    g_ttext = u16to8(text); g_tcb = cb; g_speaking = cb != NULL;
    if (cb) { post(100, SPEECH_START, 0, g_ttext, 1, cb, g_gen); post(200, SPEECH_FINAL, 0, g_ttext, 1, cb, g_gen); }
    pthread_mutex_unlock(&mu);
    return ERR_SUCCESS;
}

int SpeechStop(void) { pthread_mutex_lock(&mu); cancel_speech(); pthread_mutex_unlock(&mu); return 1; }

int SetSpeechCallback(TTSCallback cb) { pthread_mutex_lock(&mu); g_scb = cb; pthread_mutex_unlock(&mu); return 1; }

int SetVSILocation(const char16_t *country, const char16_t *province, const char16_t *city)
{ (void)country; (void)province; (void)city; return 1; }

static const char *const speakers[] = { "xjingf", "xfeng", "xmeng" };

int SetTtsSpeaker(const char16_t *id)
{
    char *s = u16to8(id);
    int r = 0;
    for (size_t i = 0; s && i < sizeof speakers / sizeof *speakers; i++)
        if (!strcasecmp(s, speakers[i])) r = 1;
    free(s);
    return r;
}

const char16_t *GetTtsConfigW(void)
{
    static const char16_t cfg[] =
        u"[{\"tts_id\":\"xjingf\",\"tts_type\":\"female\",\"tts_name\":\"晓静\",\"ssml_support\":\"true\",\"icon_url\":\"\"},"
        u"{\"tts_id\":\"xfeng\",\"tts_type\":\"male\",\"tts_name\":\"晓峰\",\"ssml_support\":\"true\",\"icon_url\":\"\"},"
        u"{\"tts_id\":\"xmeng\",\"tts_type\":\"child\",\"tts_name\":\"晓萌\",\"ssml_support\":\"true\",\"icon_url\":\"\"}]";
    return cfg;
}

const char16_t *GetVoiceToTextConfig(void)
{
    static const char16_t cfg[] =
        u"{\"language\":[{\"id\":\"zh-CN\",\"name\":\"Chinese\",\"nativeName\":\"中文\"},"
        u"{\"id\":\"en-US\",\"name\":\"English\",\"nativeName\":\"English\"}],"
        u"\"service\":[{\"id\":\"20001\",\"type\":\"translation\",\"description\":\"translation\","
        u"\"support\":[{\"source\":\"zh-CN\",\"target\":\"en-US\"},{\"source\":\"en-US\",\"target\":\"zh-CN\"}]},"
        u"{\"id\":\"10001\",\"type\":\"transcribe\",\"description\":\"transcription\","
        u"\"support\":[{\"source\":\"zh-CN\",\"target\":\"zh-CN\"},{\"source\":\"en-US\",\"target\":\"en-US\"}]}],"
        u"\"defaultservice\":{\"id\":\"10001\",\"type\":\"transcribe\",\"description\":\"transcription\"}}";
    return cfg;
}

/* billing: the account is unpaid and every charge is refused */
const char16_t *GetAccountBalance(void) { return u"0"; }

const char *AccountCharge(const char16_t *code)
{
    static char *last;
    char *c = u16to8(code), *buf; size_t len;
    FILE *f = open_memstream(&buf, &len);
    fputs("{\"result\":\"fail\",\"code\":", f); jstr(f, c);
    fputs(",\"message\":\"refused\"}", f); fclose(f); free(c);
    pthread_mutex_lock(&mu); free(last); last = buf; pthread_mutex_unlock(&mu);
    return buf;
}

const char *GetPaymentAddress(void) { return NULL; }

int SetContext(const char *content)
{
    (void)content;
    pthread_mutex_lock(&mu);
    int r = g_init;
    pthread_mutex_unlock(&mu);
    return r;
}

int UpdateCertSymbolList(void *buffer, int length) { return buffer ? length : 0; }

void RaiseEngineEvent(int evt, const char16_t *message, int value)
{
    char *m = u16to8(message);
    raise_event(evt, m && *m ? m : NULL, value);
    free(m);
}
