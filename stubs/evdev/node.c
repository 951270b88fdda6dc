/*
 * Stands in for a joystick device: the evdev event nodes /dev/input/eventN, served through
 * libfuse3's low-level API, and the udev message that announces a plug or unplug.
 *
 * A pad is the directory $EVDEV_STANDIN/eventN: its `pad` file (the lines of a file in pads/,
 * with `down CODE` lines for the keys held down), `queue` (input events, "type code value" lines,
 * waiting to be read) and `log` (each effect uploaded and played).
 *
 * The kernel passes an ioctl on a FUSE file as a restricted one and copies nothing back for an
 * _IOW request, so EVIOCSFF cannot give the caller its effect id: the caller keeps id -1, and
 * the stand-in treats a play of id -1 (0xffff) as a play of the pad's last upload.
 *
 *   node mount DIR            serve the nodes of $EVDEV_STANDIN on DIR
 *   node caps PADFILE         print the pad's sysfs capability masks, "name mask" lines
 *   node send ACTION DEVPATH  send the udev monitor message for an input device
 */
#define FUSE_USE_VERSION 35
#include <fuse_lowlevel.h>
#include <arpa/inet.h>
#include <errno.h>
#include <linux/input.h>
#include <linux/netlink.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/time.h>
#include <time.h>
#include <unistd.h>

#define MAX_PADS 64

struct pad {
    unsigned char bits[EV_CNT][KEY_CNT / 8];
    struct input_absinfo abs[ABS_CNT];
    unsigned char down[KEY_CNT / 8];
    int effects;
};

struct effect {
    int uploaded;
    unsigned short strong, weak;
};

static long taken[MAX_PADS];
static struct effect last[MAX_PADS];

/* Bytes of a type's bit map, as evdev sizes them. */
static size_t map_size(int type) {
    return type == EV_KEY ? KEY_CNT / 8 : type == EV_FF ? FF_CNT / 8 : 8;
}

static void pad_path(char *path, size_t size, int n, const char *file) {
    snprintf(path, size, "%s/event%d/%s", getenv("EVDEV_STANDIN"), n, file);
}

static void set_codes(unsigned char *map, const char *text) {
    int code, used;
    while (sscanf(text, "%d%n", &code, &used) == 1) {
        map[code / 8] |= 1 << (code % 8);
        text += used;
    }
}

static int load(const char *file, struct pad *p) {
    char line[512], key[32];
    int used, t;
    FILE *f = fopen(file, "r");
    if (!f) {
        return -1;
    }
    memset(p, 0, sizeof *p);
    while (fgets(line, sizeof line, f)) {
        if (sscanf(line, "%31s%n", key, &used) != 1) {
            continue;
        }
        const char *rest = line + used;
        if (!strcmp(key, "key")) {
            set_codes(p->bits[EV_KEY], rest);
        } else if (!strcmp(key, "rel")) {
            set_codes(p->bits[EV_REL], rest);
        } else if (!strcmp(key, "ff")) {
            set_codes(p->bits[EV_FF], rest);
        } else if (!strcmp(key, "down")) {
            set_codes(p->down, rest);
        } else if (!strcmp(key, "effects")) {
            p->effects = atoi(rest);
        } else if (!strcmp(key, "abs")) {
            int code, v[5];
            if (sscanf(rest, "%d %d %d %d %d %d", &code, &v[0], &v[1], &v[2], &v[3], &v[4]) == 6 && code >= 0 && code < ABS_CNT) {
                p->bits[EV_ABS][code / 8] |= 1 << (code % 8);
                p->abs[code] = (struct input_absinfo){ v[0], v[1], v[2], v[3], v[4], 0 };
            }
        }
    }
    fclose(f);
    p->bits[EV_SYN][0] = 1;
    for (t = 1; t < EV_CNT; t++) {
        for (size_t i = 0; i < map_size(t); i++) {
            if (p->bits[t][i]) {
                p->bits[EV_SYN][t / 8] |= 1 << (t % 8);
            }
        }
    }
    return 0;
}

/* Inode 1 is the directory; eventN is inode N + 2. */
static int load_node(fuse_ino_t ino, struct pad *p) {
    char path[4096];
    if (ino < 2 || ino - 2 >= MAX_PADS) {
        return -1;
    }
    pad_path(path, sizeof path, (int)ino - 2, "pad");
    return load(path, p);
}

static void append_log(fuse_ino_t ino, const char *text) {
    char path[4096];
    pad_path(path, sizeof path, (int)ino - 2, "log");
    FILE *f = fopen(path, "a");
    if (f) {
        fputs(text, f);
        fclose(f);
    }
}

static void fill_attr(fuse_ino_t ino, struct stat *st) {
    memset(st, 0, sizeof *st);
    st->st_ino = ino;
    st->st_mode = ino == 1 ? S_IFDIR | 0755 : S_IFREG | 0666;
    st->st_nlink = 1;
}

static void node_lookup(fuse_req_t req, fuse_ino_t parent, const char *name) {
    struct fuse_entry_param e;
    struct pad p;
    int n, used = 0;
    if (parent != 1 || sscanf(name, "event%d%n", &n, &used) != 1 || name[used] || load_node(n + 2, &p) < 0) {
        fuse_reply_err(req, ENOENT);
        return;
    }
    memset(&e, 0, sizeof e);
    e.ino = n + 2;
    fill_attr(e.ino, &e.attr);
    fuse_reply_entry(req, &e);
}

static void node_getattr(fuse_req_t req, fuse_ino_t ino, struct fuse_file_info *fi) {
    struct stat st;
    struct pad p;
    if (ino != 1 && load_node(ino, &p) < 0) {
        fuse_reply_err(req, ENOENT);
        return;
    }
    fill_attr(ino, &st);
    fuse_reply_attr(req, &st, 0);
}

static void node_open(fuse_req_t req, fuse_ino_t ino, struct fuse_file_info *fi) {
    struct pad p;
    if (load_node(ino, &p) < 0) {
        fuse_reply_err(req, ENODEV);
        return;
    }
    fi->direct_io = 1;
    fi->nonseekable = 1;
    fuse_reply_open(req, fi);
}

/* Hands out the queued events that fit; never blocks. */
static void node_read(fuse_req_t req, fuse_ino_t ino, size_t size, off_t off, struct fuse_file_info *fi) {
    struct input_event events[64];
    char path[4096], line[128];
    size_t count = 0;
    int n = (int)ino - 2;
    pad_path(path, sizeof path, n, "queue");
    FILE *f = fopen(path, "r");
    if (f) {
        fseek(f, 0, SEEK_END);
        if (ftell(f) < taken[n]) {
            taken[n] = 0;
        }
        fseek(f, taken[n], SEEK_SET);
        while (count < size / sizeof events[0] && count < 64 && fgets(line, sizeof line, f) && strchr(line, '\n')) {
            int type, code, value;
            taken[n] += strlen(line);
            if (sscanf(line, "%d %d %d", &type, &code, &value) != 3) {
                continue;
            }
            memset(&events[count], 0, sizeof events[0]);
            gettimeofday(&events[count].time, NULL);
            events[count].type = type;
            events[count].code = code;
            events[count].value = value;
            count++;
        }
        fclose(f);
    }
    if (count == 0) {
        fuse_reply_err(req, EAGAIN);
        return;
    }
    fuse_reply_buf(req, (const char *)events, count * sizeof events[0]);
}

/* Each EV_FF event written plays (value above 0) or stops (0) an effect. */
static void node_write(fuse_req_t req, fuse_ino_t ino, const char *buf, size_t size, off_t off, struct fuse_file_info *fi) {
    char text[128];
    struct effect *e = &last[ino - 2];
    for (size_t i = 0; i + sizeof(struct input_event) <= size; i += sizeof(struct input_event)) {
        const struct input_event *ev = (const struct input_event *)(buf + i);
        if (ev->type != EV_FF) {
            continue;
        }
        if (ev->code != 0xffff || !e->uploaded) {
            fuse_reply_err(req, EINVAL);
            return;
        }
        snprintf(text, sizeof text, "play strong %u weak %u value %d\n", e->strong, e->weak, ev->value);
        append_log(ino, text);
    }
    fuse_reply_write(req, size);
}

static void node_ioctl(fuse_req_t req, fuse_ino_t ino, unsigned int cmd, void *arg, struct fuse_file_info *fi,
                       unsigned flags, const void *in_buf, size_t in_bufsz, size_t out_bufsz) {
    struct pad p;
    unsigned nr = _IOC_NR(cmd);
    size_t n;
    if (load_node(ino, &p) < 0) {
        fuse_reply_err(req, ENODEV);
        return;
    }
    if (_IOC_TYPE(cmd) != 'E') {
        fuse_reply_err(req, ENOTTY);
    } else if (nr >= 0x20 && nr < 0x20 + EV_CNT) {
        n = out_bufsz < map_size(nr - 0x20) ? out_bufsz : map_size(nr - 0x20);
        fuse_reply_ioctl(req, (int)n, p.bits[nr - 0x20], n);
    } else if (nr >= 0x40 && nr < 0x40 + ABS_CNT && out_bufsz >= sizeof p.abs[0]) {
        fuse_reply_ioctl(req, 0, &p.abs[nr - 0x40], sizeof p.abs[0]);
    } else if (nr == 0x18) {
        n = out_bufsz < sizeof p.down ? out_bufsz : sizeof p.down;
        fuse_reply_ioctl(req, (int)n, p.down, n);
    } else if (nr == 0x84 && out_bufsz >= sizeof p.effects) {
        fuse_reply_ioctl(req, 0, &p.effects, sizeof p.effects);
    } else if (nr == 0x80 && in_bufsz >= sizeof(struct ff_effect)) {
        const struct ff_effect *effect = in_buf;
        char text[128];
        if (effect->type != FF_RUMBLE || !(p.bits[EV_FF][FF_RUMBLE / 8] & 1 << (FF_RUMBLE % 8))) {
            fuse_reply_err(req, EINVAL);
            return;
        }
        last[ino - 2] = (struct effect){ 1, effect->u.rumble.strong_magnitude, effect->u.rumble.weak_magnitude };
        snprintf(text, sizeof text, "upload rumble strong %u weak %u\n", last[ino - 2].strong, last[ino - 2].weak);
        append_log(ino, text);
        fuse_reply_ioctl(req, 0, NULL, 0);
    } else {
        fuse_reply_err(req, EINVAL);
    }
}

static int serve(const char *mountpoint) {
    static const struct fuse_lowlevel_ops ops = {
        .lookup = node_lookup,
        .getattr = node_getattr,
        .open = node_open,
        .read = node_read,
        .write = node_write,
        .ioctl = node_ioctl,
    };
    char *argv[] = { "node", NULL };
    struct fuse_args args = FUSE_ARGS_INIT(1, argv);
    struct fuse_session *se = fuse_session_new(&args, &ops, sizeof ops, NULL);
    if (!se || fuse_set_signal_handlers(se) || fuse_session_mount(se, mountpoint)) {
        return 1;
    }
    int result = fuse_session_loop(se);
    fuse_session_unmount(se);
    fuse_remove_signal_handlers(se);
    fuse_session_destroy(se);
    return result;
}

static int print_caps(const char *file) {
    static const char *names[] = { "ev", "key", "rel", "abs", "msc", "sw", "led", "snd", "ff" };
    static const int types[] = { EV_SYN, EV_KEY, EV_REL, EV_ABS, EV_MSC, EV_SW, EV_LED, EV_SND, EV_FF };
    struct pad p;
    if (load(file, &p) < 0) {
        return 1;
    }
    for (int i = 0; i < 9; i++) {
        unsigned long words[KEY_CNT / 64];
        int top = (int)(map_size(types[i]) / 8) - 1;
        memcpy(words, p.bits[types[i]], map_size(types[i]));
        while (top > 0 && !words[top]) {
            top--;
        }
        printf("%s %lx", names[i], words[top]);
        while (top-- > 0) {
            printf(" %016lx", words[top]);
        }
        printf("\n");
    }
    return 0;
}

/* MurmurHash2 with seed 0, which the monitor's socket filter compares subsystems with. */
static unsigned murmur2(const char *key, int len) {
    const unsigned m = 0x5bd1e995;
    unsigned h = (unsigned)len, k;
    for (; len >= 4; key += 4, len -= 4) {
        memcpy(&k, key, 4);
        k *= m;
        k ^= k >> 24;
        k *= m;
        h = h * m ^ k;
    }
    switch (len) {
    case 3: h ^= (unsigned char)key[2] << 16; /* fall through */
    case 2: h ^= (unsigned char)key[1] << 8; /* fall through */
    case 1: h ^= (unsigned char)key[0]; h *= m;
    }
    h ^= h >> 13;
    h *= m;
    return h ^ h >> 15;
}

static int send_message(const char *action, const char *devpath) {
    char props[1024];
    int length = snprintf(props, sizeof props, "ACTION=%s%cDEVPATH=%s%cSUBSYSTEM=input%cSEQNUM=%ld",
                          action, 0, devpath, 0, 0, (long)time(NULL)) + 1;
    unsigned header[10] = { 0, 0, htonl(0xfeedcafe), 40, 40, (unsigned)length, htonl(murmur2("input", 5)) };
    memcpy(header, "libudev", 8);
    struct sockaddr_nl to = { .nl_family = AF_NETLINK, .nl_groups = 2 };
    struct iovec iov[2] = { { header, sizeof header }, { props, (size_t)length } };
    struct msghdr msg = { .msg_name = &to, .msg_namelen = sizeof to, .msg_iov = iov, .msg_iovlen = 2 };
    int fd = socket(AF_NETLINK, SOCK_RAW | SOCK_CLOEXEC, NETLINK_KOBJECT_UEVENT);
    return fd < 0 || sendmsg(fd, &msg, 0) < 0;
}

int main(int argc, char **argv) {
    if (argc == 3 && !strcmp(argv[1], "mount")) {
        return serve(argv[2]);
    }
    if (argc == 3 && !strcmp(argv[1], "caps")) {
        return print_caps(argv[2]);
    }
    if (argc == 4 && !strcmp(argv[1], "send")) {
        return send_message(argv[2], argv[3]);
    }
    fprintf(stderr, "usage: node mount DIR | node caps PADFILE | node send ACTION DEVPATH\n");
    return 2;
}
