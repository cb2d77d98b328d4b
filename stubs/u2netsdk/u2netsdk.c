// Replacement for the native network library u2netsdk that ALRALOR.NetDllWrapper binds.
// Named task loops, a thread each: HTTP over plain TCP (honouring http_proxy), WebSocket client
// (ws://, RFC 6455, masked frames, heartbeat) and UDP. What they produce waits in each loop's queue
// of receive records (id, type, content, receive time) that the bridge reads on the main thread.
// Marshalling as NetDllWrapper states: bools are 4-byte ints, out buffers get at most len bytes and
// the count written is returned, int64 results are 64 bits.
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <netdb.h>
#include <poll.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

#define API __attribute__((visibility("default")))
#define SLICE_MS 20

typedef struct Rec {
    struct Rec *next;
    char id[32], type[40];
    char *data, *text;          // content; error text (HTTP) or table (stats)
    int len, ok;
    int64_t time, code;
} Rec;

typedef struct Job {
    struct Job *next;
    char id[32], *url, *data;
    int len, bin, method;
} Job;

enum { K_HTTP = 1, K_WS, K_UDP };

typedef struct Loop {
    struct Loop *next;
    char name[128];
    int kind;
    pthread_t thread;
    pthread_cond_t cv;
    int dying, run_req, quit_req, pause_req, running, active, closed_by_pause;
    Rec *rh, *rt;
    int rn;
    Job *jh, *jt;
    int jn;
    char url[1024], hb[256], host[256];
    int hb_len, hb_period, conn_to, resp_to, port, rise, drop, max, over;
    int stop_on_pause, run_on_resume;
    char *headers[2];           // "Name: value\r\n" lines per EHttpType (GET, POST)
} Loop;

static pthread_mutex_t G = PTHREAD_MUTEX_INITIALIZER;
static Loop *loops;
static Loop stats = { .name = "ON_StatTaskLoop" };
static int inited, report = 1, paused, alive_s = 10;
static int64_t paused_at;
static uint64_t seq;
static char game[128];

static int64_t mono_ms(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t.tv_sec * 1000LL + t.tv_nsec / 1000000; }
static int64_t wall_ms(void) { struct timespec t; clock_gettime(CLOCK_REALTIME, &t); return t.tv_sec * 1000LL + t.tv_nsec / 1000000; }

static uint32_t rnd(void)
{
    static __thread uint64_t s;
    if (!s) s = (uint64_t)wall_ms() * 6364136223846793005ULL ^ (uint64_t)getpid() ^ (uint64_t)(uintptr_t)&s;
    s ^= s << 13; s ^= s >> 7; s ^= s << 17;
    return (uint32_t)s;
}

static char *dup_n(const void *p, int n)
{
    char *d = malloc(n + 1);
    if (n > 0) memcpy(d, p, n);
    d[n] = 0;
    return d;
}

static int out(void *dst, int cap, const char *src, int n)
{
    if (!dst || cap <= 0 || !src || n <= 0) return 0;
    if (n > cap) n = cap;
    memcpy(dst, src, n);
    return n;
}

// ---------------------------------------------------------------- loops and records (under G)

static Loop *find(const char *name)
{
    if (!name) return NULL;
    if (!strcmp(name, stats.name)) return &stats;
    for (Loop *l = loops; l; l = l->next)
        if (!strcmp(l->name, name)) return l;
    return NULL;
}

static Rec *rec_new(const char *type, const void *data, int len)
{
    Rec *r = calloc(1, sizeof(Rec));
    snprintf(r->id, sizeof r->id, "u2-%llu", (unsigned long long)__atomic_add_fetch(&seq, 1, __ATOMIC_RELAXED));
    snprintf(r->type, sizeof r->type, "%s", type);
    r->data = dup_n(data, len > 0 ? len : 0);
    r->len = len > 0 ? len : 0;
    r->time = wall_ms();
    return r;
}

static void rec_free(Rec *r) { free(r->data); free(r->text); free(r); }

static void push(Loop *l, Rec *r)
{
    if (l->rt) l->rt->next = r; else l->rh = r;
    l->rt = r;
    l->rn++;
}

static Rec *rec_by_id(Loop *l, const char *id)
{
    if (!l || !id) return NULL;
    for (Rec *r = l->rh; r; r = r->next)
        if (!strcmp(r->id, id)) return r;
    return NULL;
}

static void clear_recs(Loop *l)
{
    while (l->rh) { Rec *r = l->rh; l->rh = r->next; rec_free(r); }
    l->rt = NULL;
    l->rn = 0;
}

static void clear_jobs(Loop *l)
{
    while (l->jh) { Job *j = l->jh; l->jh = j->next; free(j->url); free(j->data); free(j); }
    l->jt = NULL;
    l->jn = 0;
}

static void stat_row(const char *table, const char *fmt, ...)
{
    if (!report) return;
    char buf[512];
    va_list ap;
    va_start(ap, fmt);
    int n = vsnprintf(buf, sizeof buf, fmt, ap);
    va_end(ap);
    Rec *r = rec_new("OT_StatRST", buf, n < (int)sizeof buf ? n : (int)sizeof buf - 1);
    r->text = dup_n(table, strlen(table));
    push(&stats, r);
}

// A record of the loop's kind, e.g. kind_type(l, "Open") -> "OT_WsOpenRST".
static const char *kind_type(Loop *l, const char *what, char *buf)
{
    sprintf(buf, "OT_%s%sRST", l->kind == K_WS ? "Ws" : "Udp", what);
    return buf;
}

// Queues a record from a loop thread; a final one ends the session.
static void emit(Loop *l, const char *what, const char *data, int len, int final)
{
    char t[40];
    pthread_mutex_lock(&G);
    push(l, rec_new(kind_type(l, what, t), data, len));
    if (final) { l->running = 0; l->active = 0; clear_jobs(l); l->over = 0; }
    pthread_mutex_unlock(&G);
}

// What ends the session now, if anything: quit, a loop pause, or an application pause that is
// set to stop the loop or has outlasted the pause alive time.
static const char *stop_cause(Loop *l, int opened)
{
    const char *c = NULL;
    pthread_mutex_lock(&G);
    if (l->dying || l->quit_req) c = opened || l->kind == K_UDP ? "CloseSelf" : "ConnectCancel";
    else if (l->pause_req || (paused && (l->stop_on_pause || mono_ms() - paused_at >= alive_s * 1000LL))) {
        c = l->pause_req || l->stop_on_pause ? "ClosePause" : "CloseBackground";
        l->closed_by_pause = 1;
    }
    if (c) l->pause_req = l->quit_req = 0;
    pthread_mutex_unlock(&G);
    return c;
}

static Job *take_jobs(Loop *l)
{
    pthread_mutex_lock(&G);
    Job *j = l->jh;
    l->jh = l->jt = NULL;
    l->jn = 0;
    if (l->over) { l->over = 0; push(l, rec_new("OT_WsOverstockDropRST", NULL, 0)); }
    pthread_mutex_unlock(&G);
    return j;
}

// ---------------------------------------------------------------- sockets

static int aborted(Loop *l, int session)
{
    pthread_mutex_lock(&G);
    int a = l->dying || (session && (l->quit_req || l->pause_req));
    pthread_mutex_unlock(&G);
    return a;
}

// Waits for fd to be ready; 1 ready, 0 timed out, -1 aborted.
static int wait_fd(Loop *l, int fd, short ev, int64_t deadline, int session)
{
    for (;;) {
        if (aborted(l, session)) return -1;
        int64_t left = deadline - mono_ms();
        if (left <= 0) return 0;
        struct pollfd p = { fd, ev, 0 };
        int n = poll(&p, 1, left < SLICE_MS ? (int)left : SLICE_MS);
        if (n > 0) return 1;
    }
}

static int send_all(Loop *l, int fd, const char *p, int n)
{
    while (n > 0) {
        ssize_t w = send(fd, p, n, MSG_NOSIGNAL);
        if (w > 0) { p += w; n -= w; continue; }
        if (w < 0 && errno != EAGAIN && errno != EINTR) return -1;
        if (wait_fd(l, fd, POLLOUT, mono_ms() + 10000, 0) <= 0) return -1;
    }
    return 0;
}

// Splits "scheme://authority/path" (scheme optional); the port defaults to def.
static void parse_url(const char *url, char *auth, char *host, int *port, char *path, int def)
{
    const char *p = strstr(url, "://");
    p = p ? p + 3 : url;
    size_t n = strcspn(p, "/?#");
    if (n > 255) n = 255;
    memcpy(auth, p, n);
    auth[n] = 0;
    snprintf(path, 2048, "%s%s", p[n] == '/' ? "" : "/", p + n);
    strcpy(host, auth);
    char *c = strrchr(host, ':');
    *port = def;
    if (c) { *port = atoi(c + 1); *c = 0; }
}

// The proxy for plain HTTP (and ws://) requests, from http_proxy; 0 when none is set.
static int proxy(char *host, int *port)
{
    const char *p = getenv("http_proxy");
    if (!p || !*p) p = getenv("HTTP_PROXY");
    if (!p || !*p) return 0;
    char auth[256], path[2048];
    parse_url(p, auth, host, port, path, 80);
    return 1;
}

// Connects within timeout_s; -1 with err filled on failure.
static int tcp_open(Loop *l, const char *host, int port, int timeout_s, int session, char *err)
{
    struct addrinfo hints = { .ai_family = AF_UNSPEC, .ai_socktype = SOCK_STREAM }, *res, *a;
    char ps[16];
    snprintf(ps, sizeof ps, "%d", port);
    int rc = getaddrinfo(host, ps, &hints, &res);
    if (rc) { snprintf(err, 256, "resolve %s: %s", host, gai_strerror(rc)); return -1; }
    int fd = -1;
    int64_t deadline = mono_ms() + (timeout_s > 0 ? timeout_s : 10) * 1000LL;
    strcpy(err, "connect failed");
    for (a = res; a && fd < 0; a = a->ai_next) {
        fd = socket(a->ai_family, a->ai_socktype | SOCK_NONBLOCK | SOCK_CLOEXEC, a->ai_protocol);
        if (fd < 0) continue;
        int e = 0;
        socklen_t el = sizeof e;
        if (connect(fd, a->ai_addr, a->ai_addrlen) < 0) {
            if (errno != EINPROGRESS) e = errno;
            else if (wait_fd(l, fd, POLLOUT, deadline, session) <= 0) e = ETIMEDOUT;
            else getsockopt(fd, SOL_SOCKET, SO_ERROR, &e, &el);
        }
        if (e) { snprintf(err, 256, "connect %s:%d: %s", host, port, strerror(e)); close(fd); fd = -1; }
    }
    freeaddrinfo(res);
    if (fd >= 0) *err = 0;
    return fd;
}

// ---------------------------------------------------------------- HTTP

static const char *find_header(const char *head, const char *name)
{
    size_t n = strlen(name);
    for (const char *p = strstr(head, "\r\n"); p && p[2] != '\r'; p = strstr(p + 2, "\r\n"))
        if (!strncasecmp(p + 2, name, n) && p[2 + n] == ':') return p + 3 + n + strspn(p + 3 + n, " ");
    return NULL;
}

static int dechunk(char *b, int n)
{
    int o = 0;
    char *p = b, *end = b + n;
    while (p < end) {
        long sz = strtol(p, NULL, 16);
        char *d = strstr(p, "\r\n");
        if (!d || sz <= 0) break;
        d += 2;
        if (d + sz > end) sz = end - d;
        memmove(b + o, d, sz);
        o += sz;
        p = d + sz + 2;
    }
    return o;
}

static void http_do(Loop *l, Job *j)
{
    char auth[256], host[256], path[2048], ph[256], err[256] = "", *buf = NULL;
    int port, pp, n = 0, cap = 0, status = 0;
    parse_url(j->url, auth, host, &port, path, 80);
    pthread_mutex_lock(&G);
    int cto = l->conn_to, rto = l->resp_to;
    char *hdr = dup_n(l->headers[j->method & 1] ? l->headers[j->method & 1] : "", l->headers[j->method & 1] ? strlen(l->headers[j->method & 1]) : 0);
    pthread_mutex_unlock(&G);
    int via = proxy(ph, &pp);
    int64_t t0 = mono_ms();
    int fd = via ? tcp_open(l, ph, pp, cto, 0, err) : tcp_open(l, host, port, cto, 0, err);
    if (fd >= 0) {
        int body = j->method == 1 ? j->len : 0;
        char *req = malloc(4096 + strlen(hdr) + strlen(path));
        int rn = sprintf(req, "%s %s%s%s HTTP/1.1\r\nHost: %s\r\nUser-Agent: u2netsdk/%s\r\nConnection: close\r\n%s",
                         j->method == 1 ? "POST" : "GET", via ? "http://" : "", via ? auth : "", path, auth, game, hdr);
        if (j->method == 1) rn += sprintf(req + rn, "Content-Length: %d\r\n", body);
        rn += sprintf(req + rn, "\r\n");
        if (send_all(l, fd, req, rn) || (body && send_all(l, fd, j->data, body))) strcpy(err, "send failed");
        free(req);
        while (!*err) {
            if (n + 4096 > cap) buf = realloc(buf, cap = cap * 2 + 8192);
            int w = wait_fd(l, fd, POLLIN, mono_ms() + rto * 1000LL, 0);
            if (w <= 0) { strcpy(err, w ? "aborted" : "read timeout"); break; }
            ssize_t r = recv(fd, buf + n, cap - n - 1, 0);
            if (r < 0 && (errno == EAGAIN || errno == EINTR)) continue;
            if (r <= 0) break;
            n += r;
        }
        close(fd);
    }
    Rec *rec = rec_new("OT_HttpRST", NULL, 0);
    snprintf(rec->id, sizeof rec->id, "%s", j->id);
    if (!*err && buf) {
        buf[n] = 0;
        char *sep = strstr(buf, "\r\n\r\n");
        if (sep && sscanf(buf, "HTTP/%*s %d", &status) == 1) {
            *sep = 0;
            char *b = sep + 4;
            int bl = n - (int)(b - buf);
            const char *te = find_header(buf, "Transfer-Encoding");
            const char *cl = find_header(buf, "Content-Length");
            if (te && !strncasecmp(te, "chunked", 7)) bl = dechunk(b, bl);
            else if (cl && atoi(cl) < bl) bl = atoi(cl);
            free(rec->data);
            rec->data = dup_n(b, bl);
            rec->len = bl;
            rec->ok = 1;
            rec->code = status;
        } else strcpy(err, "bad response");
    }
    if (!rec->ok) { rec->code = -1; rec->text = dup_n(err, strlen(err)); }
    free(buf);
    free(hdr);
    pthread_mutex_lock(&G);
    push(l, rec);
    stat_row("u2netsdk_http", "loop=%s&host=%s&code=%lld&cost=%lld", l->name, host, (long long)rec->code, (long long)(mono_ms() - t0));
    pthread_mutex_unlock(&G);
}

// ---------------------------------------------------------------- WebSocket

static void sha1(const unsigned char *m, size_t len, unsigned char out20[20])
{
    uint32_t h[5] = { 0x67452301, 0xEFCDAB89, 0x98BADCFE, 0x10325476, 0xC3D2E1F0 };
    size_t total = ((len + 8) / 64 + 1) * 64;
    unsigned char *b = calloc(total, 1);
    memcpy(b, m, len);
    b[len] = 0x80;
    for (int i = 0; i < 8; i++) b[total - 1 - i] = (unsigned char)(((uint64_t)len * 8) >> (8 * i));
    for (size_t c = 0; c < total; c += 64) {
        uint32_t w[80], a = h[0], bb = h[1], cc = h[2], d = h[3], e = h[4];
        for (int i = 0; i < 16; i++) w[i] = (uint32_t)b[c + 4 * i] << 24 | b[c + 4 * i + 1] << 16 | b[c + 4 * i + 2] << 8 | b[c + 4 * i + 3];
        for (int i = 16; i < 80; i++) { uint32_t x = w[i - 3] ^ w[i - 8] ^ w[i - 14] ^ w[i - 16]; w[i] = x << 1 | x >> 31; }
        for (int i = 0; i < 80; i++) {
            uint32_t f, k;
            if (i < 20) { f = (bb & cc) | (~bb & d); k = 0x5A827999; }
            else if (i < 40) { f = bb ^ cc ^ d; k = 0x6ED9EBA1; }
            else if (i < 60) { f = (bb & cc) | (bb & d) | (cc & d); k = 0x8F1BBCDC; }
            else { f = bb ^ cc ^ d; k = 0xCA62C1D6; }
            uint32_t t = (a << 5 | a >> 27) + f + e + k + w[i];
            e = d; d = cc; cc = bb << 30 | bb >> 2; bb = a; a = t;
        }
        h[0] += a; h[1] += bb; h[2] += cc; h[3] += d; h[4] += e;
    }
    free(b);
    for (int i = 0; i < 20; i++) out20[i] = (unsigned char)(h[i / 4] >> (24 - 8 * (i % 4)));
}

static void base64(const unsigned char *in, int n, char *o)
{
    static const char t[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
    for (int i = 0; i < n; i += 3) {
        uint32_t v = in[i] << 16 | (i + 1 < n ? in[i + 1] << 8 : 0) | (i + 2 < n ? in[i + 2] : 0);
        *o++ = t[v >> 18 & 63];
        *o++ = t[v >> 12 & 63];
        *o++ = i + 1 < n ? t[v >> 6 & 63] : '=';
        *o++ = i + 2 < n ? t[v & 63] : '=';
    }
    *o = 0;
}

static int ws_send(Loop *l, int fd, int opcode, const char *data, int len)
{
    unsigned char h[14];
    int hn = 2;
    h[0] = 0x80 | opcode;
    if (len < 126) h[1] = 0x80 | len;
    else if (len < 65536) { h[1] = 0x80 | 126; h[2] = len >> 8; h[3] = len; hn = 4; }
    else { h[1] = 0x80 | 127; for (int i = 0; i < 8; i++) h[2 + i] = (unsigned char)((uint64_t)len >> (56 - 8 * i)); hn = 10; }
    uint32_t m = rnd();
    memcpy(h + hn, &m, 4);
    char *f = malloc(hn + 4 + len);
    memcpy(f, h, hn + 4);
    for (int i = 0; i < len; i++) f[hn + 4 + i] = data[i] ^ h[hn + i % 4];
    int rc = send_all(l, fd, f, hn + 4 + len);
    free(f);
    return rc;
}

// Opens the connection and does the upgrade; leftover bytes stay in *buf.
static int ws_open(Loop *l, char **buf, int *n, int *cap, char *err)
{
    char url[1024], auth[256], host[256], path[2048], ph[256], key[32], acc[96], want[64];
    int port, pp;
    unsigned char k[16], dg[20];
    pthread_mutex_lock(&G);
    strcpy(url, l->url);
    int cto = l->conn_to;
    pthread_mutex_unlock(&G);
    parse_url(url, auth, host, &port, path, 80);
    int via = proxy(ph, &pp);
    int fd = via ? tcp_open(l, ph, pp, cto, 1, err) : tcp_open(l, host, port, cto, 1, err);
    if (fd < 0) return -1;
    for (int i = 0; i < 16; i++) k[i] = rnd();
    base64(k, 16, key);
    char req[4096];
    int rn = snprintf(req, sizeof req, "GET %s%s%s HTTP/1.1\r\nHost: %s\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n"
                      "Sec-WebSocket-Key: %s\r\nSec-WebSocket-Version: 13\r\nUser-Agent: u2netsdk/%s\r\n\r\n",
                      via ? "http://" : "", via ? auth : "", path, auth, key, game);
    char *sep = NULL;
    int64_t deadline = mono_ms() + (cto > 0 ? cto : 10) * 1000LL;
    if (send_all(l, fd, req, rn) == 0) {
        while (!(sep = *n ? strstr(*buf, "\r\n\r\n") : NULL)) {
            if (*n + 4096 > *cap) *buf = realloc(*buf, *cap = *cap * 2 + 8192);
            if (wait_fd(l, fd, POLLIN, deadline, 1) <= 0) break;
            ssize_t r = recv(fd, *buf + *n, *cap - *n - 1, 0);
            if (r < 0 && (errno == EAGAIN || errno == EINTR)) continue;
            if (r <= 0) break;
            *n += r;
            (*buf)[*n] = 0;
        }
    }
    snprintf(acc, sizeof acc, "%s258EAFA5-E914-47DA-95CA-C5AB0DC85B11", key);
    sha1((unsigned char *)acc, strlen(acc), dg);
    base64(dg, 20, want);
    const char *got = sep ? (*sep = 0, find_header(*buf, "Sec-WebSocket-Accept")) : NULL;
    if (!sep || strncmp(*buf + 9, "101", 3) || !got || strncmp(got, want, strlen(want))) {
        snprintf(err, 256, sep ? "upgrade refused: %.60s" : "no upgrade reply", *buf);
        close(fd);
        return -1;
    }
    int used = (int)(sep + 4 - *buf);
    memmove(*buf, *buf + used, *n - used);
    *n -= used;
    return fd;
}

static void ws_session(Loop *l)
{
    char err[256] = "", *buf = NULL, *msg = NULL;
    int n = 0, cap = 0, mn = 0;
    int64_t t0 = mono_ms();
    int fd = ws_open(l, &buf, &n, &cap, err);
    const char *stop = stop_cause(l, 0);
    if (fd < 0 || stop) {
        pthread_mutex_lock(&G);
        stat_row("u2netsdk_connect", "loop=%s&type=ws&result=%s&cost=%lld", l->name, stop ? "cancel" : "error", (long long)(mono_ms() - t0));
        pthread_mutex_unlock(&G);
        if (fd >= 0) close(fd);
        emit(l, stop ? stop : "ConnectError", err, strlen(err), 1);
        free(buf);
        return;
    }
    pthread_mutex_lock(&G);
    stat_row("u2netsdk_connect", "loop=%s&type=ws&result=open&cost=%lld", l->name, (long long)(mono_ms() - t0));
    int64_t hb_ms = l->hb_period * 1000LL, resp_ms = l->resp_to * 1000LL;
    pthread_mutex_unlock(&G);
    emit(l, "Open", NULL, 0, 0);
    int64_t last_rx = mono_ms(), last_hb = last_rx;
    const char *end = NULL;
    char reason[256] = "";
    while (!end) {
        if ((stop = stop_cause(l, 1))) {
            ws_send(l, fd, 8, "\x03\xe8", 2);
            end = stop;
            break;
        }
        for (Job *j = take_jobs(l), *nx; j; j = nx) {
            nx = j->next;
            if (!end && ws_send(l, fd, j->bin ? 2 : 1, j->data, j->len)) { end = "CloseElse"; strcpy(reason, "send failed"); }
            free(j->data); free(j->url); free(j);
        }
        if (end) break;
        int64_t now = mono_ms();
        pthread_mutex_lock(&G);
        char hb[256];
        int hbl = l->hb_len;
        memcpy(hb, l->hb, hbl);
        pthread_mutex_unlock(&G);
        if (hb_ms > 0 && hbl > 0 && now - last_hb >= hb_ms) { last_hb = now; ws_send(l, fd, 2, hb, hbl); }
        if (resp_ms > 0 && now - last_rx > resp_ms) { end = "CloseTimeout"; strcpy(reason, "WsTimeOut"); break; }
        struct pollfd p = { fd, POLLIN, 0 };
        if (poll(&p, 1, SLICE_MS) > 0) {
            if (n + 4096 > cap) buf = realloc(buf, cap = cap * 2 + 8192);
            ssize_t r = recv(fd, buf + n, cap - n, 0);
            if (r < 0 && (errno == EAGAIN || errno == EINTR)) continue;
            if (r <= 0) { end = "CloseElse"; strcpy(reason, r ? strerror(errno) : "connection closed by peer"); break; }
            n += r;
            last_rx = mono_ms();
        }
        // Whole frames in the buffer: data messages (reassembled), ping, close.
        for (;;) {
            unsigned char *b = (unsigned char *)buf;
            if (n < 2) break;
            int hl = 2, masked = b[1] & 0x80;
            uint64_t len = b[1] & 0x7f;
            if (len == 126) { if (n < 4) break; len = b[2] << 8 | b[3]; hl = 4; }
            else if (len == 127) { if (n < 10) break; len = 0; for (int i = 0; i < 8; i++) len = len << 8 | b[2 + i]; hl = 10; }
            if (masked) hl += 4;
            if ((uint64_t)n < hl + len) break;
            char *pl = buf + hl;
            if (masked) for (uint64_t i = 0; i < len; i++) pl[i] ^= b[hl - 4 + i % 4];
            int op = b[0] & 0x0f, fin = b[0] & 0x80;
            if (op == 9) ws_send(l, fd, 10, pl, (int)len);
            else if (op == 8) {
                end = "CloseElse";
                snprintf(reason, sizeof reason, "%.*s", len > 2 ? (int)len - 2 : 0, pl + 2);
                if (!*reason) strcpy(reason, "closed by server");
                ws_send(l, fd, 8, pl, len >= 2 ? 2 : 0);
            } else if (op <= 2) {
                msg = realloc(msg, mn + len + 1);
                memcpy(msg + mn, pl, len);
                mn += (int)len;
                if (fin) {
                    pthread_mutex_lock(&G);
                    push(l, rec_new("OT_WsDataRST", msg, mn));
                    pthread_mutex_unlock(&G);
                    mn = 0;
                }
            }
            memmove(buf, buf + hl + len, n - hl - len);
            n -= (int)(hl + len);
        }
    }
    close(fd);
    free(buf);
    free(msg);
    emit(l, end, reason, strlen(reason), 1);
}

// ---------------------------------------------------------------- UDP

static void udp_session(Loop *l)
{
    char host[256], ps[16], err[256] = "", buf[65536];
    pthread_mutex_lock(&G);
    strcpy(host, l->host);
    snprintf(ps, sizeof ps, "%d", l->port);
    int64_t hb_ms = l->hb_period * 1000LL, resp_ms = l->resp_to * 1000LL;
    pthread_mutex_unlock(&G);
    struct addrinfo hints = { .ai_family = AF_UNSPEC, .ai_socktype = SOCK_DGRAM }, *res = NULL;
    int fd = -1, rc = getaddrinfo(host, ps, &hints, &res);
    if (rc) snprintf(err, sizeof err, "resolve %s: %s", host, gai_strerror(rc));
    else {
        fd = socket(res->ai_family, SOCK_DGRAM | SOCK_CLOEXEC, 0);
        if (fd < 0 || connect(fd, res->ai_addr, res->ai_addrlen) < 0) {
            snprintf(err, sizeof err, "udp %s:%s: %s", host, ps, strerror(errno));
            if (fd >= 0) close(fd);
            fd = -1;
        }
        freeaddrinfo(res);
    }
    pthread_mutex_lock(&G);
    stat_row("u2netsdk_connect", "loop=%s&type=udp&result=%s", l->name, fd < 0 ? "error" : "open");
    pthread_mutex_unlock(&G);
    if (fd < 0) { emit(l, "ConnectError", err, strlen(err), 1); return; }
    emit(l, "Open", NULL, 0, 0);
    int64_t last_rx = mono_ms(), last_hb = last_rx;
    const char *end = NULL;
    while (!end) {
        if ((end = stop_cause(l, 1))) break;
        for (Job *j = take_jobs(l), *nx; j; j = nx) {
            nx = j->next;
            send(fd, j->data, j->len, MSG_NOSIGNAL);
            free(j->data); free(j->url); free(j);
        }
        int64_t now = mono_ms();
        pthread_mutex_lock(&G);
        char hb[256];
        int hbl = l->hb_len;
        memcpy(hb, l->hb, hbl);
        pthread_mutex_unlock(&G);
        if (hb_ms > 0 && hbl > 0 && now - last_hb >= hb_ms) { last_hb = now; send(fd, hb, hbl, MSG_NOSIGNAL); }
        if (resp_ms > 0 && now - last_rx > resp_ms) { end = "CloseTimeout"; break; }
        struct pollfd p = { fd, POLLIN, 0 };
        if (poll(&p, 1, SLICE_MS) <= 0) continue;
        ssize_t r = recv(fd, buf, sizeof buf, MSG_DONTWAIT);
        if (r < 0 && (errno == EAGAIN || errno == EINTR)) continue;
        if (r < 0) { snprintf(err, sizeof err, "%s", strerror(errno)); end = "CloseElse"; break; }
        last_rx = mono_ms();
        pthread_mutex_lock(&G);
        push(l, rec_new("OT_UdpDataRST", buf, (int)r));
        pthread_mutex_unlock(&G);
    }
    close(fd);
    emit(l, end, err, strlen(err), 1);
}

// ---------------------------------------------------------------- loop threads

static void *loop_main(void *arg)
{
    Loop *l = arg;
    pthread_mutex_lock(&G);
    while (!l->dying) {
        if (l->kind == K_HTTP && l->jh && (l->active || l->jh->bin)) {
            Job *j = l->jh;                 // on an HTTP loop, bin marks an immediate task
            l->jh = j->next;
            if (!l->jh) l->jt = NULL;
            l->jn--;
            pthread_mutex_unlock(&G);
            http_do(l, j);
            free(j->url); free(j->data); free(j);
            pthread_mutex_lock(&G);
            continue;
        }
        if (l->kind != K_HTTP && l->run_req) {
            l->run_req = 0;
            l->running = 1;
            l->closed_by_pause = 0;
            pthread_mutex_unlock(&G);
            if (l->kind == K_WS) ws_session(l); else udp_session(l);
            pthread_mutex_lock(&G);
            continue;
        }
        pthread_cond_wait(&l->cv, &G);
    }
    pthread_mutex_unlock(&G);
    return NULL;
}

static void loop_free(Loop *l)
{
    pthread_mutex_lock(&G);
    l->dying = 1;
    pthread_cond_signal(&l->cv);
    pthread_mutex_unlock(&G);
    pthread_join(l->thread, NULL);
    clear_recs(l);
    clear_jobs(l);
    free(l->headers[0]);
    free(l->headers[1]);
    pthread_cond_destroy(&l->cv);
    free(l);
}

static void run(Loop *l)
{
    l->active = 1;
    if (l->kind != K_HTTP && !l->running) l->run_req = 1;
    pthread_cond_signal(&l->cv);
}

// ---------------------------------------------------------------- exports: lifecycle

#define LOCKED(expr) do { pthread_mutex_lock(&G); expr; pthread_mutex_unlock(&G); } while (0)
#define WITH_LOOP(name, ...) { int rc_ = -1; pthread_mutex_lock(&G); Loop *l = find(name); if (l && l != &stats) { __VA_ARGS__; rc_ = 0; } pthread_mutex_unlock(&G); return rc_; }

API int u2_init(const char *packageName, const char *gameName)
{
    LOCKED(inited = 1; paused = 0; snprintf(game, sizeof game, "%s", gameName ? gameName : ""));
    return 0;
}

API int u2_destroy(void)
{
    pthread_mutex_lock(&G);
    Loop *all = loops;
    loops = NULL;
    inited = 0;
    clear_recs(&stats);
    pthread_mutex_unlock(&G);
    while (all) { Loop *nx = all->next; loop_free(all); all = nx; }
    return 0;
}

API int u2_pause(void) { LOCKED(paused = 1; paused_at = mono_ms()); return 0; }

API int u2_resume(void)
{
    pthread_mutex_lock(&G);
    paused = 0;
    for (Loop *l = loops; l; l = l->next)
        if (l->closed_by_pause && l->run_on_resume) { l->closed_by_pause = 0; run(l); }
    pthread_mutex_unlock(&G);
    return 0;
}

API int u2_setPauseAliveTime(int seconds) { LOCKED(alive_s = seconds); return 0; }
API int u2_setReport(int on) { LOCKED(report = on != 0); return 0; }
API int u2_isReport(void) { return report; }

// ---------------------------------------------------------------- exports: task loops

API int u2_createTaskLoop(const char *type, const char *name)
{
    int kind = !type ? 0 : !strcmp(type, "OT_HttpTaskLoop") ? K_HTTP : !strcmp(type, "OT_BridgeWsTaskLoop") ? K_WS : !strcmp(type, "OT_UdpTaskLoop") ? K_UDP : 0;
    pthread_mutex_lock(&G);
    if (!inited || !kind || !name || find(name)) { pthread_mutex_unlock(&G); return -1; }
    Loop *l = calloc(1, sizeof(Loop));
    snprintf(l->name, sizeof l->name, "%s", name);
    l->kind = kind;
    l->conn_to = 10;
    l->resp_to = kind == K_HTTP ? 25 : 0;
    l->rise = l->drop = l->max = -1;
    pthread_cond_init(&l->cv, NULL);
    pthread_create(&l->thread, NULL, loop_main, l);
    l->next = loops;
    loops = l;
    pthread_mutex_unlock(&G);
    return 0;
}

API int u2_runTaskLoop(const char *name) WITH_LOOP(name, run(l))

// A running session ends itself and queues CloseSelf (ConnectCancel while still connecting); a
// run not yet started is cancelled here.
API int u2_quitTaskLoop(const char *name)
WITH_LOOP(name, {
    char t[40];
    l->active = 0;
    if (l->running) l->quit_req = 1;
    else if (l->run_req) { l->run_req = 0; push(l, rec_new(kind_type(l, l->kind == K_WS ? "ConnectCancel" : "CloseSelf", t), NULL, 0)); }
})

API int u2_destroyTaskLoop(const char *name)
{
    pthread_mutex_lock(&G);
    Loop **pp = &loops;
    while (*pp && strcmp((*pp)->name, name ? name : "")) pp = &(*pp)->next;
    Loop *l = *pp;
    if (l) *pp = l->next;
    pthread_mutex_unlock(&G);
    if (!l) return -1;
    loop_free(l);
    return 0;
}

API int u2_pauseTaskLoop(const char *name)
WITH_LOOP(name, {
    l->active = 0;
    if (l->running) l->pause_req = 1;
    else if (l->run_req) { l->run_req = 0; l->closed_by_pause = 1; }
})

API int u2_resumeTaskLoop(const char *name)
WITH_LOOP(name, {
    if (l->pause_req) { l->pause_req = 0; l->active = 1; }
    else if (l->kind == K_HTTP || l->closed_by_pause) { l->closed_by_pause = 0; run(l); }
})

API int u2_getTaskLoopQueueSize(const char *name, int *size) WITH_LOOP(name, *size = l->jn)
API int u2_clearTaskLoopQueue(const char *name) WITH_LOOP(name, clear_jobs(l))

API int u2_clearRecvTasks(const char *name)
{
    LOCKED(Loop *l = find(name); if (l) clear_recs(l));
    return 0;
}

API int u2_isTaskLoopActive(const char *name)
{
    int a = 0;
    LOCKED(Loop *l = find(name); a = l && l != &stats && l->active);
    return a;
}

API int u2_setStopThreadOnPause(const char *name, int v) WITH_LOOP(name, l->stop_on_pause = v != 0)
API int u2_setRunThreadOnResume(const char *name, int v) WITH_LOOP(name, l->run_on_resume = v != 0)

API int u2_getRecvTaskCount(const char *name)
{
    int n = 0;
    LOCKED(Loop *l = find(name); n = l ? l->rn : 0);
    return n;
}

API int u2_popRecvTask(const char *name)
{
    pthread_mutex_lock(&G);
    Loop *l = find(name);
    Rec *r = l ? l->rh : NULL;
    if (r) { l->rh = r->next; if (!l->rh) l->rt = NULL; l->rn--; rec_free(r); }
    pthread_mutex_unlock(&G);
    return r ? 0 : -1;
}

// ---------------------------------------------------------------- exports: HTTP

API int u2_addHttpHeader(const char *name, int type, const char *header, const char *value)
WITH_LOOP(name, {
    char **h = &l->headers[type & 1];
    size_t old = *h ? strlen(*h) : 0;
    *h = realloc(*h, old + strlen(header) + strlen(value) + 5);
    sprintf(*h + old, "%s: %s\r\n", header, value);
})

API int u2_clearHttpHeader(const char *name, int type) WITH_LOOP(name, { free(l->headers[type & 1]); l->headers[type & 1] = NULL; })
API int u2_setHttpTimeout(const char *name, int c, int r) WITH_LOOP(name, { l->conn_to = c; l->resp_to = r; })

static int post_http(const char *name, int type, const char *url, const char *data, int len, int immediate, char *outbuf, int cap)
{
    int n = 0;
    pthread_mutex_lock(&G);
    Loop *l = find(name);
    if (l && l->kind == K_HTTP && url) {
        Job *j = calloc(1, sizeof(Job));
        snprintf(j->id, sizeof j->id, "u2-%llu", (unsigned long long)__atomic_add_fetch(&seq, 1, __ATOMIC_RELAXED));
        j->url = dup_n(url, strlen(url));
        j->data = dup_n(data, len > 0 ? len : 0);
        j->len = len > 0 ? len : 0;
        j->method = type;
        j->bin = immediate;
        if (immediate) { j->next = l->jh; l->jh = j; if (!l->jt) l->jt = j; }
        else { if (l->jt) l->jt->next = j; else l->jh = j; l->jt = j; }
        l->jn++;
        n = out(outbuf, cap, j->id, strlen(j->id));
        pthread_cond_signal(&l->cv);
    }
    pthread_mutex_unlock(&G);
    return n;
}

API int u2_postHttpTask(const char *name, int type, const char *url, const char *content, char *outbuf, int len)
{ return post_http(name, type, url, content, content ? (int)strlen(content) : 0, 0, outbuf, len); }
API int u2_postHttpTask_Array(const char *name, int type, const char *url, const char *content, int n, char *outbuf, int len)
{ return post_http(name, type, url, content, n, 0, outbuf, len); }
API int u2_postImmediateHttpTask(const char *name, int type, const char *url, const char *content, char *outbuf, int len)
{ return post_http(name, type, url, content, content ? (int)strlen(content) : 0, 1, outbuf, len); }
API int u2_postImmediateHttpTask_Array(const char *name, int type, const char *url, const char *content, int n, char *outbuf, int len)
{ return post_http(name, type, url, content, n, 1, outbuf, len); }

// Front record of a queue: its id, and its fields looked up by id.
static int front_id(const char *name, char *outbuf, int cap)
{
    int n = 0;
    LOCKED(Loop *l = find(name); if (l && l->rh) n = out(outbuf, cap, l->rh->id, strlen(l->rh->id)));
    return n;
}

enum { F_TYPE, F_CONTENT, F_TEXT };
static int field(const char *name, const char *id, int f, char *outbuf, int cap)
{
    int n = 0;
    pthread_mutex_lock(&G);
    Rec *r = rec_by_id(find(name), id);
    if (r) n = f == F_TYPE ? out(outbuf, cap, r->type, strlen(r->type)) : f == F_CONTENT ? out(outbuf, cap, r->data, r->len)
                                                                      : out(outbuf, cap, r->text, r->text ? strlen(r->text) : 0);
    pthread_mutex_unlock(&G);
    return n;
}

static int64_t rec_num(const char *name, const char *id, int what)
{
    int64_t v = 0;
    LOCKED(Rec *r = rec_by_id(find(name), id); if (r) v = what == 0 ? r->ok : what == 1 ? r->code : r->time);
    return v;
}

API int u2_frontHttpRecvTask(const char *name, char *o, int len) { return front_id(name, o, len); }
API int u2_frontHttpRecvTask_success(const char *name, const char *id) { return (int)rec_num(name, id, 0); }
API int64_t u2_frontHttpRecvTask_resultCode(const char *name, const char *id) { return rec_num(name, id, 1); }
API int u2_frontHttpRecvTask_error(const char *name, const char *id, char *o, int len) { return field(name, id, F_TEXT, o, len); }
API int u2_frontHttpRecvTask_content(const char *name, const char *id, char *o, int len) { return field(name, id, F_CONTENT, o, len); }

// ---------------------------------------------------------------- exports: WebSocket and UDP

API int u2_setWebSocketHeartBeat(const char *name, int period) WITH_LOOP(name, l->hb_period = period)
API int u2_setUdpHeartBeat(const char *name, int period) WITH_LOOP(name, l->hb_period = period)
API int u2_setWebSocketHeartBeatData(const char *name, const char *d) WITH_LOOP(name, l->hb_len = out(l->hb, sizeof l->hb, d, d ? strlen(d) : 0))
API int u2_setUdpHeartBeatData(const char *name, const char *d) WITH_LOOP(name, l->hb_len = out(l->hb, sizeof l->hb, d, d ? strlen(d) : 0))
API int u2_setWebSocketTimeout(const char *name, int c, int r) WITH_LOOP(name, { l->conn_to = c; l->resp_to = r; })
API int u2_setUdpTimeout(const char *name, int r) WITH_LOOP(name, l->resp_to = r)
API int u2_setWebSocketThreshold(const char *name, int rise, int drop, int max) WITH_LOOP(name, { l->rise = rise; l->drop = drop; l->max = max; })
API int u2_setWebSocketUrl(const char *name, const char *url) WITH_LOOP(name, snprintf(l->url, sizeof l->url, "%s", url ? url : ""))
API int u2_setUdpAddress(const char *name, const char *host, int port) WITH_LOOP(name, { snprintf(l->host, sizeof l->host, "%s", host ? host : ""); l->port = port; })

// Queues a frame for the session; the overstock records follow the send backlog against the
// thresholds (rise, then drop once sent; at max the frame is refused).
static int post_frame(const char *name, const char *data, int len, int bin)
WITH_LOOP(name, {
    if (l->kind != K_HTTP && l->active && len >= 0) {
        if (l->max > 0 && l->jn >= l->max) push(l, rec_new("OT_WsOverstockMaxRST", NULL, 0));
        else {
            Job *j = calloc(1, sizeof(Job));
            j->data = dup_n(data, len);
            j->len = len;
            j->bin = bin;
            if (l->jt) l->jt->next = j; else l->jh = j;
            l->jt = j;
            if (++l->jn >= l->rise && l->rise > 0 && !l->over && l->kind == K_WS) { l->over = 1; push(l, rec_new("OT_WsOverstockRiseRST", NULL, 0)); }
        }
    }
})

API int u2_postWebSocketTask(const char *name, const char *content, int bin) { return post_frame(name, content, content ? (int)strlen(content) : 0, bin); }
API int u2_postWebSocketTask_Array(const char *name, const char *b, int len, int bin) { return post_frame(name, b, len, bin); }
API int u2_postSocketTask(const char *name, const char *b, int len, int bin) { return post_frame(name, b, len, bin); }

API int u2_frontWebSocketRecvTask(const char *name, char *o, int len) { return front_id(name, o, len); }
API int u2_frontWebSocketRecvTask_type(const char *name, const char *id, char *o, int len) { return field(name, id, F_TYPE, o, len); }
API int u2_frontWebSocketRecvTask_content(const char *name, const char *id, char *o, int len) { return field(name, id, F_CONTENT, o, len); }
API int64_t u2_frontWebSocketRecvTask_recvTime(const char *name, const char *id) { return rec_num(name, id, 2); }
API int u2_frontSocketRecvTask(const char *name, char *o, int len) { return front_id(name, o, len); }
API int u2_frontSocketRecvTask_type(const char *name, const char *id, char *o, int len) { return field(name, id, F_TYPE, o, len); }
API int u2_frontSocketRecvTask_content(const char *name, const char *id, char *o, int len) { return field(name, id, F_CONTENT, o, len); }
API int64_t u2_frontSocketRecvTask_recvTime(const char *name, const char *id) { return rec_num(name, id, 2); }

// ---------------------------------------------------------------- exports: statistics

API int u2_frontStatRecvTask(char *o, int len) { return front_id(stats.name, o, len); }
API int u2_frontStatRecvTask_table(const char *id, char *o, int len) { return field(stats.name, id, F_TEXT, o, len); }
API int u2_frontStatRecvTask_content(const char *id, char *o, int len) { return field(stats.name, id, F_CONTENT, o, len); }
