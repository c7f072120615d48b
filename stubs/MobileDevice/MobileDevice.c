/*
 * Stand-in for iTunesMobileDevice.dll and CoreFoundation.dll, the phone library and its string
 * helpers that 002_IPod's MobileDevice.cs calls. No phone can be attached here, so this
 * plain stand-in serves one phone whose file system is a folder on this machine. Built by the
 * build as bin/libMobileDevice.so; Mono finds it through the dllmaps in IPod.dll.config.
 *
 * Settings (environment variables, read when the phone connects):
 *   IPOD_PHONE_ROOT        the folder that holds the phone's file system; unset: no phone.
 *                          The phone connects when the folder appears and disconnects when it
 *                          goes away (a background thread looks twice a second).
 *   IPOD_PHONE_JAILBREAK   set and not "0": com.apple.afc2 serves the whole folder; otherwise
 *                          only com.apple.afc serves <folder>/private/var/mobile/Media as "/".
 *   IPOD_PHONE_SERIAL, IPOD_PHONE_MODEL, IPOD_PHONE_VERSION, IPOD_PHONE_ACTIVATION
 *                          device identifier, model, product version and activation state.
 * Sizes come from statvfs of the folder. Failed file calls return the host's errno.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <limits.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/statvfs.h>
#include <unistd.h>

/* ---- CoreFoundation: strings as MobileDevice.cs reads them (chars at offset 9, zero-ended) */

typedef struct {
    unsigned char base[8];
    unsigned char length;
    char chars[];
} cfstring;

static cfstring *make_string(const char *s)
{
    size_t n = strlen(s);
    cfstring *str = calloc(1, sizeof(cfstring) + n + 1);
    str->length = n > 255 ? 255 : (unsigned char)n;
    memcpy(str->chars, s, n);
    return str;
}

void *__CFStringMakeConstantString(const char *s)
{
    return make_string(s);
}

int CFStringGetLength(cfstring *str)
{
    return (int)strlen(str->chars);
}

/* A string handed out by a Copy call, released by its caller. */
void CFRelease(cfstring *str)
{
    free(str);
}

unsigned char CFStringGetCString(cfstring *str, char *buffer, int length, unsigned int encoding)
{
    (void)encoding; /* kept as UTF-8 bytes */
    int n = (int)strlen(str->chars);
    if (n + 1 > length)
        return 0;
    memcpy(buffer, str->chars, n + 1);
    return 1;
}

/* ---- the phone ---------------------------------------------------------------------------- */

typedef struct {
    char root[PATH_MAX];
    char serial[128], model[128], version[128], activation[128];
    int jailbreak;
} am_device;

typedef struct {
    am_device *dev;
    unsigned int msg; /* 1 connected, 2 disconnected */
} notification_info;

typedef void (*notification_callback)(notification_info *info);

/* An AFC service and its connection: the folder that the phone's "/" stands for. */
typedef struct {
    am_device *dev;
    char root[PATH_MAX];
} afc_conn;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static notification_callback subscriber;
static am_device *attached;
static int watching;

static const char *setting(const char *name, const char *def)
{
    const char *v = getenv(name);
    return v && *v ? v : def;
}

static int folder_exists(const char *path)
{
    struct stat st;
    return path && *path && stat(path, &st) == 0 && S_ISDIR(st.st_mode);
}

static am_device *new_device(const char *root)
{
    am_device *dev = calloc(1, sizeof(am_device));
    snprintf(dev->root, sizeof(dev->root), "%s", root);
    snprintf(dev->serial, sizeof(dev->serial), "%s", setting("IPOD_PHONE_SERIAL", "0123456789abcdef0123456789abcdef01234567"));
    snprintf(dev->model, sizeof(dev->model), "%s", setting("IPOD_PHONE_MODEL", "iPhone3,1"));
    snprintf(dev->version, sizeof(dev->version), "%s", setting("IPOD_PHONE_VERSION", "4.3.3"));
    snprintf(dev->activation, sizeof(dev->activation), "%s", setting("IPOD_PHONE_ACTIVATION", "Activated"));
    dev->jailbreak = strcmp(setting("IPOD_PHONE_JAILBREAK", "0"), "0") != 0;
    return dev;
}

static notification_callback notified;

static void *notify(void *arg)
{
    notified((notification_info *)arg);
    return NULL;
}

/*
 * Looks for the folder and tells the subscriber when the phone comes or goes. The callback runs
 * without the lock held, because it calls back into this library, and on a thread of its own
 * that ends with it: a thread that has run managed code and lives on would keep Mono from
 * exiting. A device is never freed: the caller still reads its serial number after it is gone.
 */
static void *watch(void *arg)
{
    (void)arg;
    for (;;) {
        const char *root = getenv("IPOD_PHONE_ROOT");
        int present = folder_exists(root);
        notification_info info = { NULL, 0 };
        pthread_t thread;

        pthread_mutex_lock(&lock);
        notified = subscriber;
        if (notified && present && !attached) {
            attached = new_device(root);
            info.dev = attached;
            info.msg = 1;
        } else if (notified && !present && attached) {
            info.dev = attached;
            info.msg = 2;
            attached = NULL;
        }
        pthread_mutex_unlock(&lock);

        if (info.dev && pthread_create(&thread, NULL, notify, &info) == 0)
            pthread_join(thread, NULL);
        usleep(500000);
    }
    return NULL;
}

int AMSInitialize(void)
{
    return 0;
}

/* Only the latest subscriber is told (the caller keeps only its latest callback alive); it
 * hears of a phone that is already attached as well. */
int AMDeviceNotificationSubscribe(notification_callback callback, unsigned int unused1,
                                  unsigned int unused2, unsigned int unused3, void **notification)
{
    (void)unused1; (void)unused2; (void)unused3;
    pthread_t thread;
    int ret = 0;

    pthread_mutex_lock(&lock);
    subscriber = callback;
    attached = NULL;
    if (!watching) {
        ret = pthread_create(&thread, NULL, watch, NULL);
        if (ret == 0) {
            pthread_detach(thread);
            watching = 1;
        }
    }
    pthread_mutex_unlock(&lock);
    *notification = &subscriber;
    return ret;
}

/* No phone here is ever in DFU or recovery mode, so these callbacks are never called. */
int AMRestoreRegisterForDeviceNotifications(void *dfu_connect, void *recovery_connect,
                                            void *dfu_disconnect, void *recovery_disconnect,
                                            unsigned int unknown0, void *user_info)
{
    (void)dfu_connect; (void)recovery_connect; (void)dfu_disconnect; (void)recovery_disconnect;
    (void)unknown0; (void)user_info;
    return 0;
}

int AMDeviceConnect(am_device *dev) { (void)dev; return 0; }
int AMDeviceIsPaired(am_device *dev) { (void)dev; return 1; }
int AMDeviceValidatePairing(am_device *dev) { (void)dev; return 0; }
int AMDeviceStartSession(am_device *dev) { (void)dev; return 0; }
int AMDeviceStopSession(am_device *dev) { (void)dev; return 0; }
int AMDeviceDisconnect(am_device *dev) { (void)dev; return 0; }
int AMDevicePair(am_device *dev) { (void)dev; return 0; }

void *AMDeviceCopyDeviceIdentifier(am_device *dev)
{
    return make_string(dev->serial);
}

void *AMDeviceCopyValue(am_device *dev, unsigned int unknown, cfstring *name)
{
    (void)unknown;
    if (strcmp(name->chars, "ActivationState") == 0)
        return make_string(dev->activation);
    if (strcmp(name->chars, "ProductVersion") == 0)
        return make_string(dev->version);
    return NULL;
}

/* com.apple.afc2 exists only on a jailbroken phone. */
int AMDeviceStartService(am_device *dev, cfstring *service_name, afc_conn **handle, void *unknown)
{
    (void)unknown;
    afc_conn *conn;
    if (strcmp(service_name->chars, "com.apple.afc2") == 0 && dev->jailbreak) {
        conn = calloc(1, sizeof(afc_conn));
        snprintf(conn->root, sizeof(conn->root), "%s", dev->root);
    } else if (strcmp(service_name->chars, "com.apple.afc") == 0) {
        conn = calloc(1, sizeof(afc_conn));
        snprintf(conn->root, sizeof(conn->root), "%s/private/var/mobile/Media", dev->root);
    } else {
        return ENOENT;
    }
    conn->dev = dev;
    *handle = conn;
    return 0;
}

int AFCConnectionOpen(afc_conn *handle, unsigned int io_timeout, afc_conn **conn)
{
    (void)io_timeout;
    *conn = handle;
    return 0;
}

/* ---- AFC: files and directories on the folder ---------------------------------------------- */

static char *host_path(afc_conn *conn, const char *path, char *buf)
{
    snprintf(buf, PATH_MAX, "%s%s%s", conn->root, path[0] == '/' ? "" : "/", path);
    return buf;
}

/* A key/value list as AFCKeyValueRead hands it out; a null key ends it. */
typedef struct {
    int pos, count;
    char keys[4][32];
    char values[4][64];
} key_values;

static void add_pair(key_values *kv, const char *key, const char *value)
{
    snprintf(kv->keys[kv->count], sizeof(kv->keys[0]), "%s", key);
    snprintf(kv->values[kv->count], sizeof(kv->values[0]), "%s", value);
    kv->count++;
}

int AFCKeyValueRead(key_values *kv, const char **key, const char **value)
{
    if (kv->pos < kv->count) {
        *key = kv->keys[kv->pos];
        *value = kv->values[kv->pos];
        kv->pos++;
    } else {
        *key = NULL;
        *value = NULL;
    }
    return 0;
}

int AFCKeyValueClose(key_values *kv)
{
    free(kv);
    return 0;
}

int AFCDeviceInfoOpen(afc_conn *conn, key_values **dict)
{
    struct statvfs vfs;
    char num[64];
    if (statvfs(conn->dev->root, &vfs) != 0)
        return errno;
    key_values *kv = calloc(1, sizeof(key_values));
    add_pair(kv, "Model", conn->dev->model);
    snprintf(num, sizeof(num), "%llu", (unsigned long long)vfs.f_blocks * vfs.f_frsize);
    add_pair(kv, "FSTotalBytes", num);
    snprintf(num, sizeof(num), "%llu", (unsigned long long)vfs.f_bavail * vfs.f_frsize);
    add_pair(kv, "FSFreeBytes", num);
    *dict = kv;
    return 0;
}

int AFCFileInfoOpen(afc_conn *conn, const char *path, key_values **dict)
{
    char buf[PATH_MAX], num[64];
    struct stat st;
    if (lstat(host_path(conn, path, buf), &st) != 0)
        return errno;
    key_values *kv = calloc(1, sizeof(key_values));
    snprintf(num, sizeof(num), "%lld", (long long)st.st_size);
    add_pair(kv, "st_size", num);
    add_pair(kv, "st_ifmt", S_ISDIR(st.st_mode) ? "S_IFDIR" : S_ISLNK(st.st_mode) ? "S_IFLNK" : "S_IFREG");
    *dict = kv;
    return 0;
}

int AFCDirectoryOpen(afc_conn *conn, const char *path, DIR **dir)
{
    char buf[PATH_MAX];
    DIR *d = opendir(host_path(conn, path, buf));
    if (!d)
        return errno;
    *dir = d;
    return 0;
}

/* The entry stays valid until the next read; none left: 0 and a null entry. */
int AFCDirectoryRead(afc_conn *conn, DIR *dir, const char **dirent)
{
    (void)conn;
    errno = 0;
    struct dirent *e = readdir(dir);
    if (!e && errno)
        return errno;
    *dirent = e ? e->d_name : NULL;
    return 0;
}

int AFCDirectoryClose(afc_conn *conn, DIR *dir)
{
    (void)conn;
    closedir(dir);
    return 0;
}

int AFCDirectoryCreate(afc_conn *conn, const char *path)
{
    char buf[PATH_MAX];
    return mkdir(host_path(conn, path, buf), 0755) == 0 ? 0 : errno;
}

/* A file, or a directory only when it is empty. */
int AFCRemovePath(afc_conn *conn, const char *path)
{
    char buf[PATH_MAX];
    return remove(host_path(conn, path, buf)) == 0 ? 0 : errno;
}

int AFCRenamePath(afc_conn *conn, const char *old_path, const char *new_path)
{
    char buf1[PATH_MAX], buf2[PATH_MAX];
    return rename(host_path(conn, old_path, buf1), host_path(conn, new_path, buf2)) == 0 ? 0 : errno;
}

/* Modes: 1 read, 2 read/write, 3 write (created, emptied), 4 read/write (created, emptied),
 * 5 append, 6 read/append. The handle is the host's file descriptor. */
int AFCFileRefOpen(afc_conn *conn, const char *path, int mode, int unknown, int64_t *handle)
{
    (void)unknown;
    static const int flags[] = { 0, O_RDONLY, O_RDWR, O_WRONLY | O_CREAT | O_TRUNC,
                                 O_RDWR | O_CREAT | O_TRUNC, O_WRONLY | O_CREAT | O_APPEND,
                                 O_RDWR | O_CREAT | O_APPEND };
    char buf[PATH_MAX];
    if (mode < 1 || mode > 6)
        return EINVAL;
    int fd = open(host_path(conn, path, buf), flags[mode], 0644);
    if (fd < 0)
        return errno;
    *handle = fd;
    return 0;
}

int AFCFileRefClose(afc_conn *conn, int64_t handle)
{
    (void)conn;
    return close((int)handle) == 0 ? 0 : errno;
}

int AFCFileRefRead(afc_conn *conn, int64_t handle, void *buffer, uint32_t *len)
{
    (void)conn;
    ssize_t n = read((int)handle, buffer, *len);
    if (n < 0)
        return errno;
    *len = (uint32_t)n;
    return 0;
}

int AFCFileRefWrite(afc_conn *conn, int64_t handle, const void *buffer, uint32_t len)
{
    (void)conn;
    const char *p = buffer;
    while (len > 0) {
        ssize_t n = write((int)handle, p, len);
        if (n < 0)
            return errno;
        p += n;
        len -= (uint32_t)n;
    }
    return 0;
}

int AFCFlushData(afc_conn *conn, int64_t handle)
{
    (void)conn;
    return fsync((int)handle) == 0 ? 0 : errno;
}

/* origin: 0 from the start, 1 from the current position, 2 from the end */
int AFCFileRefSeek(afc_conn *conn, int64_t handle, uint64_t pos, uint64_t origin)
{
    (void)conn;
    return lseek((int)handle, (off_t)(int64_t)pos, (int)origin) < 0 ? errno : 0;
}

int AFCFileRefTell(afc_conn *conn, int64_t handle, uint64_t *position)
{
    (void)conn;
    off_t p = lseek((int)handle, 0, SEEK_CUR);
    if (p < 0)
        return errno;
    *position = (uint64_t)p;
    return 0;
}

int AFCFileRefSetFileSize(afc_conn *conn, int64_t handle, uint32_t size)
{
    (void)conn;
    return ftruncate((int)handle, size) == 0 ? 0 : errno;
}
