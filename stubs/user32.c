/* Stand-in for the display device behind user32's display calls (DisplayApi in config.exe).
 * Built as libuser32.so beside config.exe, where Mono loads it for DllImport("user32.dll").
 * It reports the monitors and modes listed in a plain text file: user32-modes.txt beside the
 * library, or the file that USER32_MODES names. A line "monitor ID NAME" starts a monitor, and each
 * following "WIDTH HEIGHT HZ" line is one of its modes; the first mode is its current one. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { /* DEVMODEA */
    char deviceName[32]; unsigned short specVersion, driverVersion, size, driverExtra; unsigned int fields;
    int positionX, positionY; unsigned int orientation, fixedOutput;
    short color, duplex, yResolution, ttOption, collate; char formName[32];
    unsigned short logPixels; unsigned int bitsPerPel, width, height, displayFlags, frequency, rest[8];
} Mode;
typedef struct { /* DISPLAY_DEVICEA */
    int size; char name[32]; char description[128]; int stateFlags; char id[128]; char key[128];
} Device;

/* Calls func(monitor index, id, name, mode index, w, h, hz) for each mode line, until it returns 1. */
static int walk(int (*func)(void *, int, const char *, const char *, int, unsigned, unsigned, unsigned), void *arg) {
    char path[4096], line[512], id[64] = "", name[128] = ""; const char *file = getenv("USER32_MODES");
    Dl_info info;
    if (!file && dladdr((void *)walk, &info) && info.dli_fname) {
        snprintf(path, sizeof path, "%s", info.dli_fname);
        char *slash = strrchr(path, '/'); snprintf(slash ? slash + 1 : path, sizeof path - (slash ? slash + 1 - path : 0), "user32-modes.txt");
        file = path;
    }
    FILE *f = file ? fopen(file, "r") : NULL; if (!f) return 0;
    int monitor = -1, mode = 0, found = 0; unsigned w, h, hz;
    while (!found && fgets(line, sizeof line, f)) {
        if (strncmp(line, "monitor ", 8) == 0) {
            monitor++; mode = 0; name[0] = 0;
            if (sscanf(line + 8, "%63s %127[^\r\n]", id, name) < 1) id[0] = 0;
        } else if (monitor >= 0 && sscanf(line, "%u %u %u", &w, &h, &hz) == 3) {
            found = func(arg, monitor, id, name, mode++, w, h, hz);
        }
    }
    fclose(f); return found;
}

struct device_query { unsigned index; Device *out; };
static int device_found(void *arg, int monitor, const char *id, const char *name, int mode, unsigned w, unsigned h, unsigned hz) {
    struct device_query *q = arg; (void)w; (void)h; (void)hz;
    if ((unsigned)monitor != q->index || mode != 0) return 0;
    snprintf(q->out->name, sizeof q->out->name, "%s", id);
    snprintf(q->out->description, sizeof q->out->description, "%s", name);
    q->out->stateFlags = 1 | (monitor == 0 ? 4 : 0); /* attached to the desktop; the first is primary */
    return 1;
}
int EnumDisplayDevicesA(const char *device, unsigned index, Device *out, unsigned flags) {
    struct device_query q = { index, out }; (void)flags;
    if (device) return 0; /* only adapters are listed, not the monitors behind them */
    return walk(device_found, &q);
}

struct mode_query { const char *device; int index; Mode *out; };
static int mode_found(void *arg, int monitor, const char *id, const char *name, int mode, unsigned w, unsigned h, unsigned hz) {
    struct mode_query *q = arg; (void)monitor; (void)name;
    int wanted = q->index == -1 ? 0 : q->index; /* ENUM_CURRENT_SETTINGS is the first mode */
    if (strcasecmp(id, q->device) != 0 || mode != wanted) return 0;
    q->out->width = w; q->out->height = h; q->out->frequency = hz; q->out->bitsPerPel = 32;
    q->out->fields = 0x40000 | 0x80000 | 0x400000 | 0x100000;
    return 1;
}
int EnumDisplaySettingsA(const char *device, int index, Mode *out) {
    struct mode_query q = { device, index, out };
    return device && out ? walk(mode_found, &q) : 0;
}

int SetProcessDPIAware(void) { return 1; }
