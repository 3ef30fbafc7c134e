/* Stands in for the BURSUlink client library (bursulink_client.dll, the bl_* calls BraromexLinkNative
 * makes) on Linux: a node secret and the node id derived from it, and tunnels to an agent through
 * an HTTP relay. A tunnel listens on a loopback port; each connection made to it asks the program
 * for a pass (the pass callback), opens a stream at the relay with the agent id and the pass, and
 * carries bytes both ways. In fixed mode the relay dials the connection the pass was issued for;
 * in socks mode the port speaks SOCKS5 and the relay dials what each CONNECT names. Relay request:
 * POST <path> with X-Link-Agent, X-Link-Pass, X-Link-Mode (tcp or socks), X-Link-Target (socks)
 * and, for a stream, Upgrade: bursulink; the relay answers 101 and then carries raw bytes, 200 when
 * it only admits, or an error body {"error","message"}. */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <errno.h>
#include <fcntl.h>
#include <netdb.h>
#include <netinet/in.h>
#include <poll.h>
#include <pthread.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <unistd.h>
#include <openssl/evp.h>
#include <openssl/rand.h>

#define MAX_RELAYS 8
#define URL_CAP 512
#define PASS_CAP 1024
#define ERR_CAP 1024

typedef int (*pass_callback)(void *ctx, char *pass_out, int cap);

typedef struct {
    char secret[65];
    char node[65];
    char relays[MAX_RELAYS][URL_CAP];
    int relay_count;
} client_t;

typedef struct tunnel tunnel_t;

typedef struct conn {
    int local, relay;
    tunnel_t *tunnel;
    struct conn *next;
} conn_t;

struct tunnel {
    char agent[129];
    char host[256], port[8], path[URL_CAP];
    pass_callback callback;
    void *ctx;
    int timeout_ms, mode, listener, closing, active;
    pthread_t acceptor;
    pthread_mutex_t lock;
    pthread_cond_t idle;
    conn_t *conns;
    char last_error[ERR_CAP];
};

static void say(char *err, int cap, const char *fmt, ...)
{
    if (!err || cap <= 0) return;
    va_list args;
    va_start(args, fmt);
    vsnprintf(err, (size_t)cap, fmt, args);
    va_end(args);
}

static int is_hex64(const char *s)
{
    if (!s || strlen(s) != 64) return 0;
    for (int i = 0; i < 64; i++)
        if (!strchr("0123456789abcdefABCDEF", s[i])) return 0;
    return 1;
}

static void to_hex(const unsigned char *in, int len, char *out)
{
    for (int i = 0; i < len; i++) sprintf(out + 2 * i, "%02x", in[i]);
}

/* A header value must stay on its line. */
static int fits_header(const char *s) { return s && *s && !strpbrk(s, "\r\n"); }

int bl_generate_secret(char *out, int cap)
{
    unsigned char raw[32];
    if (!out || cap < 65 || RAND_bytes(raw, sizeof raw) != 1) return -1;
    to_hex(raw, 32, out);
    return 64;
}

/* Reads the strings of a JSON array of relay URLs. */
static int read_relays(const char *json, client_t *c)
{
    const char *p = json ? strchr(json, '[') : NULL;
    if (!p) return 0;
    while (c->relay_count < MAX_RELAYS && (p = strchr(p, '"'))) {
        char *o = c->relays[c->relay_count];
        int n = 0;
        for (p++; *p && *p != '"'; p++) {
            if (*p == '\\' && p[1]) p++;
            if (n < URL_CAP - 1) o[n++] = *p;
        }
        if (!*p) return 0;
        o[n] = 0;
        p++;
        c->relay_count++;
    }
    return 1;
}

void *bl_client_new(const char *secret_hex, const char *relay_urls_json, char *err, int cap)
{
    if (!is_hex64(secret_hex)) { say(err, cap, "secret: 64 hex digits expected"); return NULL; }
    client_t *c = calloc(1, sizeof *c);
    if (!c) { say(err, cap, "out of memory"); return NULL; }
    if (!read_relays(relay_urls_json, c)) { say(err, cap, "relay list: a JSON array of strings expected"); free(c); return NULL; }
    memcpy(c->secret, secret_hex, 65);
    /* The node id is the SHA-256 of the secret's bytes: it names the node without giving the secret away. */
    unsigned char raw[32], digest[32];
    for (int i = 0; i < 32; i++) sscanf(secret_hex + 2 * i, "%2hhx", &raw[i]);
    if (EVP_Digest(raw, sizeof raw, digest, NULL, EVP_sha256(), NULL) != 1) {
        say(err, cap, "sha-256 failed");
        free(c);
        return NULL;
    }
    to_hex(digest, 32, c->node);
    OPENSSL_cleanse(raw, sizeof raw);
    return c;
}

int bl_client_node_id(void *client, char *out, int cap)
{
    client_t *c = client;
    if (!c || !out || cap < 65) return -1;
    memcpy(out, c->node, 65);
    return 64;
}

void bl_client_free(void *client)
{
    client_t *c = client;
    if (!c) return;
    OPENSSL_cleanse(c->secret, sizeof c->secret);
    free(c);
}

/* http://host[:port][/path], the host possibly a bracketed IPv6 literal. */
static int parse_relay(tunnel_t *t, const char *url)
{
    if (strncmp(url, "http://", 7) != 0) return 0;
    const char *h = url + 7, *end;
    size_t n;
    if (*h == '[') {
        if (!(end = strchr(h, ']'))) return 0;
        n = (size_t)(end - h - 1);
        h++;
        end++;
    } else {
        end = h + strcspn(h, ":/");
        n = (size_t)(end - h);
    }
    if (n == 0 || n >= sizeof t->host) return 0;
    memcpy(t->host, h, n);
    t->host[n] = 0;
    snprintf(t->port, sizeof t->port, "80");
    if (*end == ':') {
        n = strcspn(end + 1, "/");
        if (n == 0 || n >= sizeof t->port) return 0;
        memcpy(t->port, end + 1, n);
        t->port[n] = 0;
        end += 1 + n;
    }
    snprintf(t->path, sizeof t->path, "%s", *end == '/' ? end : "/");
    return fits_header(t->path);
}

/* Connects within the timeout; the socket stays blocking, with the timeout on its reads and writes. */
static int dial(const char *host, const char *port, int timeout_ms)
{
    struct addrinfo hints = { .ai_socktype = SOCK_STREAM }, *list, *a;
    if (getaddrinfo(host, port, &hints, &list) != 0) return -1;
    int fd = -1;
    for (a = list; a && fd < 0; a = a->ai_next) {
        fd = socket(a->ai_family, a->ai_socktype, a->ai_protocol);
        if (fd < 0) continue;
        int flags = fcntl(fd, F_GETFL);
        fcntl(fd, F_SETFL, flags | O_NONBLOCK);
        int ok = connect(fd, a->ai_addr, a->ai_addrlen) == 0;
        if (!ok && errno == EINPROGRESS) {
            struct pollfd p = { fd, POLLOUT, 0 };
            int soerr = 0;
            socklen_t len = sizeof soerr;
            ok = poll(&p, 1, timeout_ms) == 1 && getsockopt(fd, SOL_SOCKET, SO_ERROR, &soerr, &len) == 0 && soerr == 0;
        }
        fcntl(fd, F_SETFL, flags);
        if (!ok) { close(fd); fd = -1; }
    }
    freeaddrinfo(list);
    if (fd >= 0) {
        struct timeval tv = { timeout_ms / 1000, (timeout_ms % 1000) * 1000 };
        setsockopt(fd, SOL_SOCKET, SO_RCVTIMEO, &tv, sizeof tv);
        setsockopt(fd, SOL_SOCKET, SO_SNDTIMEO, &tv, sizeof tv);
    }
    return fd;
}

static int send_all(int fd, const void *data, size_t len)
{
    const char *p = data;
    while (len > 0) {
        ssize_t n = send(fd, p, len, MSG_NOSIGNAL);
        if (n <= 0) return 0;
        p += n;
        len -= (size_t)n;
    }
    return 1;
}

static int recv_all(int fd, void *data, size_t len)
{
    char *p = data;
    while (len > 0) {
        ssize_t n = recv(fd, p, len, 0);
        if (n <= 0) return 0;
        p += n;
        len -= (size_t)n;
    }
    return 1;
}

/* The string value of "key" in a flat JSON object, or "". */
static void json_field(const char *json, const char *key, char *out, size_t cap)
{
    char quoted[64];
    snprintf(quoted, sizeof quoted, "\"%s\"", key);
    const char *p = strstr(json, quoted);
    size_t n = 0;
    if (p && (p = strchr(p + strlen(quoted), '"')))
        for (p++; *p && *p != '"' && n + 1 < cap; p++) {
            if (*p == '\\' && p[1]) p++;
            out[n++] = *p;
        }
    out[n] = 0;
}

/* What the pass callback's refusal codes mean. */
static const char *pass_refusal(int code)
{
    switch (code) {
    case -2: return "pass_refused";
    case -3: return "pass_two_factor_required";
    case -4: return "pass_transient";
    case -5: return "pass_rate_limited";
    default: return "pass_unavailable";
    }
}

/* Asks for a pass and goes to the relay with it. A stream (upgrade) comes back as a socket carrying
 * raw bytes; an admission only returns 0. On failure returns -1 with the reason in err. */
static int relay_request(tunnel_t *t, const char *target, int upgrade, char *err, int cap)
{
    char pass[PASS_CAP] = { 0 };
    int n = t->callback(t->ctx, pass, PASS_CAP);
    if (n <= 0) { say(err, cap, "%s (%d)", pass_refusal(n), n); return -1; }
    pass[n < PASS_CAP ? n : PASS_CAP - 1] = 0;
    if (!fits_header(pass)) { say(err, cap, "pass_unavailable: the pass is not one line"); return -1; }
    int fd = dial(t->host, t->port, t->timeout_ms);
    if (fd < 0) { say(err, cap, "relay_unreachable: %s:%s (%s)", t->host, t->port, strerror(errno)); return -1; }
    char head[4096];
    int len = snprintf(head, sizeof head,
        "POST %s HTTP/1.1\r\nHost: %s:%s\r\nContent-Length: 0\r\nX-Link-Agent: %s\r\nX-Link-Pass: %s\r\n"
        "X-Link-Mode: %s\r\n%s%s%s%s\r\n",
        t->path, t->host, t->port, t->agent, pass, t->mode == 1 ? "socks" : "tcp",
        target ? "X-Link-Target: " : "", target ? target : "", target ? "\r\n" : "",
        upgrade ? "Connection: Upgrade\r\nUpgrade: bursulink\r\n" : "");
    OPENSSL_cleanse(pass, sizeof pass);
    int sent = len > 0 && len < (int)sizeof head && send_all(fd, head, (size_t)len);
    OPENSSL_cleanse(head, sizeof head);
    /* The answer's head, one byte at a time so nothing past it is taken from the stream. */
    size_t got = 0;
    while (sent && got < sizeof head - 1 && !(got >= 4 && memcmp(head + got - 4, "\r\n\r\n", 4) == 0))
        if (recv(fd, head + got, 1, 0) != 1) sent = 0; else got++;
    head[got] = 0;
    int status = 0;
    if (!sent || sscanf(head, "HTTP/1.%*d %d", &status) != 1) {
        say(err, cap, "relay_unreachable: no answer from %s:%s", t->host, t->port);
        close(fd);
        return -1;
    }
    if (status == (upgrade ? 101 : 200)) {
        if (!upgrade) { close(fd); return 0; }
        struct timeval none = { 0, 0 };
        setsockopt(fd, SOL_SOCKET, SO_RCVTIMEO, &none, sizeof none);
        setsockopt(fd, SOL_SOCKET, SO_SNDTIMEO, &none, sizeof none);
        return fd;
    }
    char body[ERR_CAP] = { 0 }, code[128], message[ERR_CAP];
    const char *cl = strcasestr(head, "\r\nContent-Length:");
    size_t want = cl ? strtoul(cl + 17, NULL, 10) : 0;
    recv_all(fd, body, want < sizeof body - 1 ? want : sizeof body - 1);
    close(fd);
    json_field(body, "error", code, sizeof code);
    json_field(body, "message", message, sizeof message);
    say(err, cap, "%s: %s", *code ? code : "relay_refused", *message ? message : "the relay refused the tunnel");
    return -1;
}

/* Carries bytes both ways until either side ends. */
static void carry(int a, int b)
{
    char buf[16384];
    struct pollfd p[2] = { { a, POLLIN, 0 }, { b, POLLIN, 0 } };
    for (;;) {
        if (poll(p, 2, -1) < 0 && errno != EINTR) return;
        for (int i = 0; i < 2; i++) {
            if (!p[i].revents) continue;
            ssize_t n = recv(p[i].fd, buf, sizeof buf, 0);
            if (n <= 0 || !send_all(p[1 - i].fd, buf, (size_t)n)) return;
        }
    }
}

/* SOCKS5 without authentication, CONNECT only: returns the target as host:port, or 0 after
 * answering the client's refusal. */
static int socks_request(int fd, char *target, size_t cap)
{
    unsigned char b[262];
    if (!recv_all(fd, b, 2) || b[0] != 5 || !recv_all(fd, b + 2, b[1])) return 0;
    int noauth = memchr(b + 2, 0, b[1]) != NULL;
    unsigned char choice[2] = { 5, noauth ? 0 : 0xFF };
    if (!send_all(fd, choice, 2) || !noauth || !recv_all(fd, b, 4) || b[0] != 5) return 0;
    unsigned char refused[10] = { 5, 7, 0, 1 };
    char host[256];
    if (b[3] == 1 || b[3] == 4) {
        int v6 = b[3] == 4;
        if (!recv_all(fd, b + 4, v6 ? 16 : 4)) return 0;
        inet_ntop(v6 ? AF_INET6 : AF_INET, b + 4, host, sizeof host);
    } else if (b[3] == 3) {
        if (!recv_all(fd, b + 4, 1) || !recv_all(fd, host, b[4])) return 0;
        host[b[4]] = 0;
    } else {
        refused[1] = 8;
        send_all(fd, refused, sizeof refused);
        return 0;
    }
    unsigned char port[2];
    if (!recv_all(fd, port, 2)) return 0;
    if (b[1] != 1 || !fits_header(host)) { send_all(fd, refused, sizeof refused); return 0; }
    snprintf(target, cap, strchr(host, ':') ? "[%s]:%u" : "%s:%u", host, port[0] << 8 | port[1]);
    return 1;
}

static void note_error(tunnel_t *t, const char *error)
{
    pthread_mutex_lock(&t->lock);
    snprintf(t->last_error, sizeof t->last_error, "%s", error);
    pthread_mutex_unlock(&t->lock);
}

/* One connection to the loopback port: a relay stream of its own, carried until either end stops. */
static void *serve(void *arg)
{
    conn_t *c = arg;
    tunnel_t *t = c->tunnel;
    char target[300], err[ERR_CAP];
    int socks = t->mode == 1, ok = !socks || socks_request(c->local, target, sizeof target);
    if (ok && !t->closing) {
        int relay = relay_request(t, socks ? target : NULL, 1, err, sizeof err);
        if (relay < 0) note_error(t, err);
        pthread_mutex_lock(&t->lock);
        c->relay = relay;
        if (t->closing && relay >= 0) shutdown(relay, SHUT_RDWR);
        pthread_mutex_unlock(&t->lock);
        if (socks) {
            unsigned char reply[10] = { 5, relay >= 0 ? 0 : 5, 0, 1 };
            ok = send_all(c->local, reply, sizeof reply);
        }
        if (relay >= 0 && ok) carry(c->local, relay);
    }
    pthread_mutex_lock(&t->lock);
    for (conn_t **p = &t->conns; *p; p = &(*p)->next)
        if (*p == c) { *p = c->next; break; }
    if (--t->active == 0) pthread_cond_broadcast(&t->idle);
    pthread_mutex_unlock(&t->lock);
    close(c->local);
    if (c->relay >= 0) close(c->relay);
    free(c);
    return NULL;
}

static void *accept_loop(void *arg)
{
    tunnel_t *t = arg;
    for (;;) {
        int fd = accept(t->listener, NULL, NULL);
        if (fd < 0) {
            if (errno == EINTR || errno == ECONNABORTED) continue;
            return NULL;
        }
        conn_t *c = calloc(1, sizeof *c);
        pthread_t thread;
        pthread_mutex_lock(&t->lock);
        int closing = t->closing;
        if (c && !closing) {
            c->local = fd;
            c->relay = -1;
            c->tunnel = t;
            c->next = t->conns;
            t->conns = c;
            t->active++;
        }
        pthread_mutex_unlock(&t->lock);
        if (!c || closing) { close(fd); free(c); if (closing) return NULL; continue; }
        if (pthread_create(&thread, NULL, serve, c) == 0) {
            pthread_detach(thread);
        } else {
            pthread_mutex_lock(&t->lock);
            t->conns = c->next;
            t->active--;
            pthread_mutex_unlock(&t->lock);
            close(fd);
            free(c);
        }
    }
}

void *bl_tunnel_open2(void *client, const char *agent_id_hex, const char *home_relay, pass_callback callback,
                      void *ctx, int timeout_ms, int mode, uint16_t *port, char *err, int cap)
{
    client_t *c = client;
    if (port) *port = 0;
    if (!c || !callback || !port) { say(err, cap, "no client, callback or port"); return NULL; }
    if (!fits_header(agent_id_hex) || strlen(agent_id_hex) >= 129) { say(err, cap, "agent id: one line of at most 128 characters expected"); return NULL; }
    /* Datagrams (mode 2, High Performance media) are not carried: the caller goes on without them. */
    if (mode == 2) { say(err, cap, "hp_unsupported: this link library carries TCP only"); return NULL; }
    if (mode != 0 && mode != 1) { say(err, cap, "mode %d is not known", mode); return NULL; }
    /* The agent's home relay, else the first of the client's relays. */
    const char *relay = home_relay && *home_relay ? home_relay : c->relay_count > 0 ? c->relays[0] : NULL;
    if (!relay) { say(err, cap, "relay_unknown: no home relay and no relay list"); return NULL; }
    tunnel_t *t = calloc(1, sizeof *t);
    if (!t) { say(err, cap, "out of memory"); return NULL; }
    snprintf(t->agent, sizeof t->agent, "%s", agent_id_hex);
    t->callback = callback;
    t->ctx = ctx;
    t->timeout_ms = timeout_ms > 0 ? timeout_ms : 20000;
    t->mode = mode;
    t->listener = -1;
    if (!parse_relay(t, relay)) { say(err, cap, "relay_unknown: %s is not an http://host[:port]/path address", relay); free(t); return NULL; }
    /* The relay admits the tunnel first, so a refused pass fails the open rather than its first
     * connection. */
    if (relay_request(t, NULL, 0, err, cap) < 0) {
        free(t);
        return NULL;
    }
    struct sockaddr_in addr = { .sin_family = AF_INET, .sin_addr.s_addr = htonl(INADDR_LOOPBACK) };
    socklen_t len = sizeof addr;
    t->listener = socket(AF_INET, SOCK_STREAM, 0);
    if (t->listener < 0 || bind(t->listener, (struct sockaddr *)&addr, sizeof addr) != 0 || listen(t->listener, 16) != 0
        || getsockname(t->listener, (struct sockaddr *)&addr, &len) != 0) {
        say(err, cap, "loopback listener: %s", strerror(errno));
        if (t->listener >= 0) close(t->listener);
        free(t);
        return NULL;
    }
    pthread_mutex_init(&t->lock, NULL);
    pthread_cond_init(&t->idle, NULL);
    if (pthread_create(&t->acceptor, NULL, accept_loop, t) != 0) {
        say(err, cap, "no thread for the tunnel");
        close(t->listener);
        free(t);
        return NULL;
    }
    *port = ntohs(addr.sin_port);
    return t;
}

void *bl_tunnel_open(void *client, const char *agent_id_hex, const char *home_relay, pass_callback callback,
                     void *ctx, int timeout_ms, uint16_t *port, char *err, int cap)
{
    return bl_tunnel_open2(client, agent_id_hex, home_relay, callback, ctx, timeout_ms, 0, port, err, cap);
}

int bl_tunnel_last_error(void *tunnel, char *out, int cap)
{
    tunnel_t *t = tunnel;
    if (!t || !out || cap <= 0) return -1;
    pthread_mutex_lock(&t->lock);
    snprintf(out, (size_t)cap, "%s", t->last_error);
    int n = (int)strlen(out);
    pthread_mutex_unlock(&t->lock);
    return n;
}

/* Stops the listener and every connection, and returns once no thread of the tunnel can call the
 * pass callback any more. */
void bl_tunnel_close(void *tunnel)
{
    tunnel_t *t = tunnel;
    if (!t) return;
    pthread_mutex_lock(&t->lock);
    t->closing = 1;
    for (conn_t *c = t->conns; c; c = c->next) {
        shutdown(c->local, SHUT_RDWR);
        if (c->relay >= 0) shutdown(c->relay, SHUT_RDWR);
    }
    pthread_mutex_unlock(&t->lock);
    shutdown(t->listener, SHUT_RDWR);
    pthread_join(t->acceptor, NULL);
    close(t->listener);
    pthread_mutex_lock(&t->lock);
    while (t->active > 0) pthread_cond_wait(&t->idle, &t->lock);
    pthread_mutex_unlock(&t->lock);
    pthread_mutex_destroy(&t->lock);
    pthread_cond_destroy(&t->idle);
    free(t);
}
