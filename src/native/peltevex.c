/*
 * Native side of PelteVex: the system constants read by SelvaBex.OsDefs, the epoll event
 * loop behind AlmeLio.RenveroEpollApi and the listener loop behind AlmeLio.RenveroAcceptApi.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <netinet/in.h>
#include <netinet/tcp.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <sys/epoll.h>
#include <sys/prctl.h>
#include <sys/socket.h>
#include <time.h>
#include <unistd.h>

/* ---- system constants (same order as SelvaBex.Defs) ---- */
typedef struct {
    int af_unix, af_local, af_inet, af_inet6, sock_stream, sock_dgram;
    int ipproto_ip, ipproto_tcp, ipproto_udp, ipproto_ipv6, ipv6_v6only;
    int sol_tcp, tcp_nodelay, tcp_cork, tcp_defer_accept;
    int msg_oob, msg_peek, msg_waitall, msg_dontwait, msg_nosignal;
    int o_nonblock, o_creat;
    int so_sndbuf, so_rcvbuf, so_reuseaddr, so_sndtimeo, so_rcvtimeo, so_linger, so_error, sol_socket;
    int path_max, pr_set_name;
} system_defines;

static system_defines g_defines = {
    AF_UNIX, AF_LOCAL, AF_INET, AF_INET6, SOCK_STREAM, SOCK_DGRAM,
    IPPROTO_IP, IPPROTO_TCP, IPPROTO_UDP, IPPROTO_IPV6, IPV6_V6ONLY,
    SOL_TCP, TCP_NODELAY, TCP_CORK, TCP_DEFER_ACCEPT,
    MSG_OOB, MSG_PEEK, MSG_WAITALL, MSG_DONTWAIT, MSG_NOSIGNAL,
    O_NONBLOCK, O_CREAT,
    SO_SNDBUF, SO_RCVBUF, SO_REUSEADDR, SO_SNDTIMEO, SO_RCVTIMEO, SO_LINGER, SO_ERROR, SOL_SOCKET,
    PATH_MAX, PR_SET_NAME
};

system_defines *get_system_defines(void) { return &g_defines; }

/* ---- epoll engine: one registration per fd and direction, each reported once ---- */
enum { EV_NONE = 0, EV_CAN_READ = 1, EV_CAN_WRITE = 2, EV_TIMEOUT = 3, EV_CLOSE_OR_ERROR = 4 };
typedef void (*event_callback)(int fd, int event, void *udata);

typedef struct { int active; void *udata; event_callback cb; long long deadline_ms; } slot;
typedef struct { slot rd, wr; int in_epoll; } fd_entry;
typedef struct { int fd; int event; void *udata; event_callback cb; } fired;

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static fd_entry *g_entries;
static int g_capacity;
static int g_epfd = -1;
static volatile int g_running;

static long long now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000LL + ts.tv_nsec / 1000000;
}

/* Sets the epoll interest of fd to what its active slots ask for. Called with g_lock held. */
static int update_interest(int fd)
{
    fd_entry *e = &g_entries[fd];
    struct epoll_event ev;
    memset(&ev, 0, sizeof ev);
    ev.data.fd = fd;
    if (e->rd.active) ev.events |= EPOLLIN | EPOLLRDHUP;
    if (e->wr.active) ev.events |= EPOLLOUT;
    if (ev.events == 0) {
        if (e->in_epoll) epoll_ctl(g_epfd, EPOLL_CTL_DEL, fd, NULL);
        e->in_epoll = 0;
        return 0;
    }
    int r = epoll_ctl(g_epfd, e->in_epoll ? EPOLL_CTL_MOD : EPOLL_CTL_ADD, fd, &ev);
    if (r != 0 && errno == ENOENT) r = epoll_ctl(g_epfd, EPOLL_CTL_ADD, fd, &ev);
    else if (r != 0 && errno == EEXIST) r = epoll_ctl(g_epfd, EPOLL_CTL_MOD, fd, &ev);
    if (r == 0) e->in_epoll = 1;
    return r;
}

static void take(slot *s, int fd, int event, fired *out, int *n)
{
    if (!s->active) return;
    out[*n].fd = fd; out[*n].event = event; out[*n].udata = s->udata; out[*n].cb = s->cb;
    (*n)++;
    s->active = 0;
}

static void deliver(fired *list, int n)
{
    for (int i = 0; i < n; i++) list[i].cb(list[i].fd, list[i].event, list[i].udata);
}

int RenveroEpoll_Init(void)
{
    if (g_epfd >= 0) return 0;
    g_epfd = epoll_create1(EPOLL_CLOEXEC);
    return g_epfd < 0 ? -1 : 0;
}

static void *epoll_loop(void *arg)
{
    (void)arg;
    struct epoll_event events[128];
    long long last_scan = now_ms();
    int max_fired = 256;
    fired *list = malloc(sizeof(fired) * max_fired);
    g_running = 1;
    while (g_running) {
        int n = epoll_wait(g_epfd, events, 128, 500);
        int nf = 0;
        pthread_mutex_lock(&g_lock);
        for (int i = 0; i < n; i++) {
            int fd = events[i].data.fd;
            if (fd < 0 || fd >= g_capacity) continue;
            fd_entry *e = &g_entries[fd];
            if (nf + 2 > max_fired) {
                max_fired *= 2;
                list = realloc(list, sizeof(fired) * max_fired);
            }
            uint32_t ev = events[i].events;
            if (ev & EPOLLERR) {
                take(&e->rd, fd, EV_CLOSE_OR_ERROR, list, &nf);
                take(&e->wr, fd, EV_CLOSE_OR_ERROR, list, &nf);
            } else {
                /* a hang-up reads as readable: the reader then sees the end of the stream */
                if (ev & (EPOLLIN | EPOLLRDHUP | EPOLLHUP)) take(&e->rd, fd, EV_CAN_READ, list, &nf);
                if (ev & (EPOLLOUT | EPOLLHUP)) take(&e->wr, fd, EV_CAN_WRITE, list, &nf);
            }
            update_interest(fd);
        }
        long long now = now_ms();
        /* timeouts are looked for four times a second */
        if (now - last_scan >= 250) {
            last_scan = now;
            for (int fd = 0; fd < g_capacity; fd++) {
                fd_entry *e = &g_entries[fd];
                if (!e->rd.active && !e->wr.active) continue;
                if (nf + 2 > max_fired) {
                    max_fired *= 2;
                    list = realloc(list, sizeof(fired) * max_fired);
                }
                int changed = 0;
                if (e->rd.active && now >= e->rd.deadline_ms) { take(&e->rd, fd, EV_TIMEOUT, list, &nf); changed = 1; }
                if (e->wr.active && now >= e->wr.deadline_ms) { take(&e->wr, fd, EV_TIMEOUT, list, &nf); changed = 1; }
                if (changed) update_interest(fd);
            }
        }
        pthread_mutex_unlock(&g_lock);
        deliver(list, nf);
    }
    free(list);
    return NULL;
}

int RenveroEpoll_Start(void)
{
    pthread_t th;
    if (g_epfd < 0) { errno = EBADF; return -1; }
    if (g_running) return 0;
    if (pthread_create(&th, NULL, epoll_loop, NULL) != 0) return -1;
    pthread_detach(th);
    return 0;
}

int RenveroEpoll_IsRunning(void) { return g_running; }

int RenveroEpoll_Listen(int fd, int event, void *udata, event_callback cb, unsigned int timeout_sec)
{
    if (fd < 0 || g_epfd < 0 || cb == NULL || (event != EV_CAN_READ && event != EV_CAN_WRITE)) {
        errno = EINVAL;
        return -1;
    }
    pthread_mutex_lock(&g_lock);
    if (fd >= g_capacity) {
        int cap = g_capacity ? g_capacity : 1024;
        while (cap <= fd) cap *= 2;
        fd_entry *grown = realloc(g_entries, sizeof(fd_entry) * cap);
        if (grown == NULL) { pthread_mutex_unlock(&g_lock); errno = ENOMEM; return -1; }
        memset(grown + g_capacity, 0, sizeof(fd_entry) * (cap - g_capacity));
        g_entries = grown;
        g_capacity = cap;
    }
    slot *s = event == EV_CAN_READ ? &g_entries[fd].rd : &g_entries[fd].wr;
    if (s->active) { pthread_mutex_unlock(&g_lock); errno = EBUSY; return -1; }
    s->active = 1;
    s->udata = udata;
    s->cb = cb;
    s->deadline_ms = now_ms() + 1000LL * (timeout_sec ? timeout_sec : 30);
    int r = update_interest(fd);
    if (r != 0) {
        int err = errno;
        s->active = 0;
        update_interest(fd);
        errno = err;
    }
    pthread_mutex_unlock(&g_lock);
    return r;
}

/* Drops fd from the engine; a registration still waiting is reported as closed. */
int RenveroEpoll_Remove(int fd)
{
    fired list[2];
    int nf = 0;
    pthread_mutex_lock(&g_lock);
    if (fd >= 0 && fd < g_capacity) {
        take(&g_entries[fd].rd, fd, EV_CLOSE_OR_ERROR, list, &nf);
        take(&g_entries[fd].wr, fd, EV_CLOSE_OR_ERROR, list, &nf);
        update_interest(fd);
    }
    pthread_mutex_unlock(&g_lock);
    deliver(list, nf);
    return 0;
}

int RenveroEpoll_Close(void)
{
    g_running = 0;
    return 0;
}

/* ---- listener engine ---- */
enum { ACCEPT_EVENT_CONN = 0, ACCEPT_EVENT_ERROR = 1, ACCEPT_EVENT_REMOVED = 2 };
typedef void (*accept_callback)(int fd, int event);

typedef struct { int fd; accept_callback cb; } listener;
static pthread_mutex_t g_accept_lock = PTHREAD_MUTEX_INITIALIZER;
static listener g_listeners[64];
static int g_accept_epfd = -1;

static accept_callback find_listener(int fd, int remove)
{
    accept_callback cb = NULL;
    pthread_mutex_lock(&g_accept_lock);
    for (int i = 0; i < 64; i++) {
        if (g_listeners[i].cb != NULL && g_listeners[i].fd == fd) {
            cb = g_listeners[i].cb;
            if (remove) g_listeners[i].cb = NULL;
            break;
        }
    }
    pthread_mutex_unlock(&g_accept_lock);
    return cb;
}

static void *accept_loop(void *arg)
{
    (void)arg;
    struct epoll_event events[16];
    for (;;) {
        int n = epoll_wait(g_accept_epfd, events, 16, 1000);
        for (int i = 0; i < n; i++) {
            int fd = events[i].data.fd;
            if (events[i].events & (EPOLLERR | EPOLLHUP)) {
                epoll_ctl(g_accept_epfd, EPOLL_CTL_DEL, fd, NULL);
                accept_callback cb = find_listener(fd, 1);
                if (cb) cb(fd, ACCEPT_EVENT_ERROR);
                continue;
            }
            accept_callback cb = find_listener(fd, 0);
            if (cb) cb(fd, ACCEPT_EVENT_CONN);
        }
    }
    return NULL;
}

int Renvero_Accept_Init(void)
{
    pthread_t th;
    if (g_accept_epfd >= 0) return 0;
    g_accept_epfd = epoll_create1(EPOLL_CLOEXEC);
    if (g_accept_epfd < 0) return -1;
    if (pthread_create(&th, NULL, accept_loop, NULL) != 0) return -1;
    pthread_detach(th);
    return 0;
}

int Renvero_Accept_Add(int listenfd, accept_callback cb)
{
    if (g_accept_epfd < 0 || cb == NULL) { errno = EINVAL; return -1; }
    int slot_index = -1;
    pthread_mutex_lock(&g_accept_lock);
    for (int i = 0; i < 64 && slot_index < 0; i++)
        if (g_listeners[i].cb == NULL) slot_index = i;
    if (slot_index >= 0) { g_listeners[slot_index].fd = listenfd; g_listeners[slot_index].cb = cb; }
    pthread_mutex_unlock(&g_accept_lock);
    if (slot_index < 0) { errno = ENOSPC; return -1; }
    struct epoll_event ev;
    memset(&ev, 0, sizeof ev);
    ev.events = EPOLLIN;
    ev.data.fd = listenfd;
    if (epoll_ctl(g_accept_epfd, EPOLL_CTL_ADD, listenfd, &ev) != 0) {
        int err = errno;
        find_listener(listenfd, 1);
        errno = err;
        return -1;
    }
    return 0;
}

int Renvero_Accept_Remove(int listenfd)
{
    epoll_ctl(g_accept_epfd, EPOLL_CTL_DEL, listenfd, NULL);
    accept_callback cb = find_listener(listenfd, 1);
    if (cb) cb(listenfd, ACCEPT_EVENT_REMOVED);
    return 0;
}
