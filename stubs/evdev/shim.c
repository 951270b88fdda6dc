/*
 * Stands in for a joystick device: the pads' sysfs entries sit on a tmpfs, and libudev accepts a
 * syspath only when fstatfs says sysfs. Loaded with LD_PRELOAD, this reports SYSFS_MAGIC for a
 * tmpfs directory under /sys/ and passes everything else through unchanged.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <linux/magic.h>
#include <stdio.h>
#include <string.h>
#include <sys/vfs.h>
#include <unistd.h>

static void as_sysfs(int fd, __fsword_t *type) {
    char link[64], path[8];
    snprintf(link, sizeof link, "/proc/self/fd/%d", fd);
    if (*type == TMPFS_MAGIC && readlink(link, path, sizeof path) >= 5 && !memcmp(path, "/sys/", 5)) {
        *type = SYSFS_MAGIC;
    }
}

int fstatfs(int fd, struct statfs *buf) {
    static int (*real)(int, struct statfs *);
    if (!real) {
        real = (int (*)(int, struct statfs *))dlsym(RTLD_NEXT, "fstatfs");
    }
    int result = real(fd, buf);
    if (result == 0) {
        as_sysfs(fd, &buf->f_type);
    }
    return result;
}

int fstatfs64(int fd, struct statfs64 *buf) {
    static int (*real)(int, struct statfs64 *);
    if (!real) {
        real = (int (*)(int, struct statfs64 *))dlsym(RTLD_NEXT, "fstatfs64");
    }
    int result = real(fd, buf);
    if (result == 0) {
        as_sysfs(fd, &buf->f_type);
    }
    return result;
}
