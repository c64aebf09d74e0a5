/* Stand-in for the firmware hot-key watcher NativeHelper.dll. Key codes are pressed by
 * writing them, one integer per line, to the FIFO named in NATIVEHELPER_FIFO. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/types.h>
#include <unistd.h>

typedef void (*KeyCallback)(int value);

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static KeyCallback g_cb;
static int g_alive;   /* the reader runs while watching, so it never outlives the watcher */

static void *reader(void *arg)
{
    char buf[256], *nl, *e; size_t len = 0; int fd = -1;
    if (!mkfifo(arg, 0666) || errno == EEXIST) fd = open(arg, O_RDWR | O_NONBLOCK);
    for (;;) {
        pthread_mutex_lock(&mu);
        KeyCallback cb = g_cb;
        if (!cb || fd < 0) g_alive = 0;
        pthread_mutex_unlock(&mu);
        if (!cb || fd < 0) break;
        struct pollfd p = { fd, POLLIN, 0 };
        ssize_t n = poll(&p, 1, 200) > 0 ? read(fd, buf + len, sizeof buf - 1 - len) : 0;
        if (n <= 0) continue;
        len += n;
        while ((nl = memchr(buf, '\n', len))) {
            *nl = 0;
            long v = strtol(buf, &e, 10);
            if (e != buf && !e[strspn(e, " \t\r")]) cb((int)v);
            len -= nl + 1 - buf; memmove(buf, nl + 1, len);
        }
        if (len == sizeof buf - 1) len = 0;
    }
    if (fd >= 0) close(fd);
    free(arg);
    return NULL;
}

int GetIfSupportOrVersion(void) { return 1; }

int StartWatcher(KeyCallback cb)
{
    const char *path = getenv("NATIVEHELPER_FIFO");
    pthread_t t;
    pthread_mutex_lock(&mu);
    g_cb = cb;
    if (!g_alive && path && *path && !pthread_create(&t, NULL, reader, strdup(path))) { pthread_detach(t); g_alive = 1; }
    pthread_mutex_unlock(&mu);
    return 1;
}

void StopWatcher(void)
{
    pthread_mutex_lock(&mu); g_cb = NULL; pthread_mutex_unlock(&mu);
}
