/* Stand-in for the wake-on-voice chip's DeviceControl.dll. The chip is present when
 * DEVICECONTROL_FIFO names a FIFO (made when missing); each line written to it is one wake event. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/types.h>
#include <unistd.h>

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static int g_fd = -1;
static int g_cancel;   /* set by CancelRead, cleared by Uninitial, so a cancel is never lost */
static char g_buf[256];
static size_t g_len;

void Initial(const char *logpath, int level)
{
    const char *path = getenv("DEVICECONTROL_FIFO");
    struct stat st;
    (void)logpath; (void)level;
    pthread_mutex_lock(&mu);
    if (g_fd < 0 && path && *path && (!mkfifo(path, 0666) || errno == EEXIST) && !stat(path, &st) && S_ISFIFO(st.st_mode))
        g_fd = open(path, O_RDWR | O_NONBLOCK);
    g_len = 0;
    pthread_mutex_unlock(&mu);
}

int IsDeviceAvailable(void) { return g_fd >= 0; }

/* Blocks until a wake event (1) or until CancelRead (0). */
int ReadWoVData(void)
{
    for (;;) {
        pthread_mutex_lock(&mu);
        char *nl = memchr(g_buf, '\n', g_len);
        int fd = g_fd, result = g_cancel || fd < 0 ? 0 : nl ? 1 : -1;
        if (result == 1) { g_len -= nl + 1 - g_buf; memmove(g_buf, nl + 1, g_len); }
        pthread_mutex_unlock(&mu);
        if (result >= 0) return result;
        struct pollfd p = { fd, POLLIN, 0 };
        if (poll(&p, 1, 200) <= 0) continue;
        pthread_mutex_lock(&mu);
        if (g_len == sizeof g_buf) g_len = 0;
        ssize_t n = g_fd == fd ? read(fd, g_buf + g_len, sizeof g_buf - g_len) : 0;
        if (n > 0) g_len += n;
        pthread_mutex_unlock(&mu);
    }
}

int CancelRead(void)
{
    pthread_mutex_lock(&mu); g_cancel = 1; pthread_mutex_unlock(&mu);
    return 1;
}

void Uninitial(void)
{
    pthread_mutex_lock(&mu);
    if (g_fd >= 0) close(g_fd);
    g_fd = -1; g_cancel = 0; g_len = 0;
    pthread_mutex_unlock(&mu);
}
