/*
 * Stand-in for the Windows display driver that user32.dll talks to. Built as libuser32.so, it
 * exports the five display calls NativeDisplay declares and keeps one adapter's state: the modes
 * the driver lists, the current mode, the monitors attached (1 panel, 2 panel and projector) and
 * the topology. With PROJECTOR_DISPLAY_STATE naming a text file, the state is read from it at
 * each call and written to it at each change; what the file leaves out, or a missing file, takes
 * the default in set_defaults. Lines of the file:
 *   monitors 2
 *   topology extend            (single, clone or extend)
 *   current 1920 1080 32 60    (width height bits-per-pixel refresh)
 *   mode 1024 768 32 60        (one line a listed mode)
 * Layouts and codes follow the Windows headers (little-endian, UTF-16 strings).
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define DM_BITSPERPEL 0x00040000
#define DM_PELSWIDTH 0x00080000
#define DM_PELSHEIGHT 0x00100000
#define DM_DISPLAYFREQUENCY 0x00400000
#define DISP_CHANGE_SUCCESSFUL 0
#define DISP_CHANGE_BADMODE (-2)
#define QDC_ONLY_ACTIVE_PATHS 0x2
#define SDC_TOPOLOGY_INTERNAL 0x1
#define SDC_TOPOLOGY_CLONE 0x2
#define SDC_TOPOLOGY_EXTEND 0x4
#define SDC_USE_SUPPLIED_DISPLAY_CONFIG 0x20
#define SDC_APPLY 0x80
#define ERROR_SUCCESS 0
#define ERROR_GEN_FAILURE 31
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_BAD_CONFIGURATION 1610
#define PATH_SIZE 72
#define MODE_SIZE 64
#define ADAPTER_LUID 0x1D0A
#define MAX_MODES 64

enum { SINGLE, CLONE, EXTEND };
static const char *topology_names[] = { "single", "clone", "extend" };

typedef struct { int width, height, bits, refresh; } Mode;

static Mode modes[MAX_MODES];
static int mode_count;
static Mode current;
static int monitors;
static int topology;
static int loaded;

static void set_defaults(void)
{
    static const Mode list[] = {
        { 1920, 1080, 32, 60 }, { 1280, 720, 32, 60 }, { 1024, 768, 16, 60 },
        { 1024, 768, 32, 75 }, { 1024, 768, 32, 60 }, { 800, 600, 32, 60 }
    };
    mode_count = sizeof list / sizeof list[0];
    memcpy(modes, list, sizeof list);
    current = list[0];
    monitors = 2;
    topology = EXTEND;
}

static int read_mode(FILE *file, Mode *mode)
{
    return fscanf(file, "%d %d %d %d", &mode->width, &mode->height, &mode->bits, &mode->refresh) == 4;
}

/* Without a file the state in memory stays; a file's state starts from the default, and a value
   it leaves out keeps the default. Its mode lines replace the whole list. */
static void load(void)
{
    const char *path = getenv("PROJECTOR_DISPLAY_STATE");
    FILE *file = path ? fopen(path, "r") : NULL;
    char key[16];
    int listed = 0;
    if (!loaded || path) set_defaults();
    loaded = 1;
    if (!file) return;
    while (fscanf(file, "%15s", key) == 1) {
        if (!strcmp(key, "monitors")) {
            if (fscanf(file, "%d", &monitors) != 1) break;
        } else if (!strcmp(key, "topology")) {
            if (fscanf(file, "%15s", key) != 1) break;
            for (topology = EXTEND; topology > SINGLE && strcmp(key, topology_names[topology]); topology--) { }
        } else if (!strcmp(key, "current")) {
            if (!read_mode(file, &current)) break;
        } else if (!strcmp(key, "mode")) {
            if (!listed++) mode_count = 0;
            if (mode_count == MAX_MODES || !read_mode(file, &modes[mode_count])) break;
            mode_count++;
        } else {
            break;
        }
    }
    fclose(file);
}

static void save(void)
{
    const char *path = getenv("PROJECTOR_DISPLAY_STATE");
    FILE *file = path ? fopen(path, "w") : NULL;
    int i;
    if (!file) return;
    fprintf(file, "monitors %d\ntopology %s\ncurrent %d %d %d %d\n", monitors, topology_names[topology],
        current.width, current.height, current.bits, current.refresh);
    for (i = 0; i < mode_count; i++)
        fprintf(file, "mode %d %d %d %d\n", modes[i].width, modes[i].height, modes[i].bits, modes[i].refresh);
    fclose(file);
}

static int get32(const unsigned char *p, int offset) { int v; memcpy(&v, p + offset, 4); return v; }
static void put32(unsigned char *p, int offset, int v) { memcpy(p + offset, &v, 4); }

/* The first listed mode that matches every value above zero. */
static const Mode *find_mode(int width, int height, int bits, int refresh)
{
    int i;
    for (i = 0; i < mode_count; i++) {
        const Mode *m = &modes[i];
        if ((!width || m->width == width) && (!height || m->height == height)
            && (!bits || m->bits == bits) && (!refresh || m->refresh == refresh))
            return m;
    }
    return NULL;
}

int EnumDisplaySettingsEx(const void *device, int mode_number, unsigned char *dev_mode, unsigned int flags)
{
    const Mode *m;
    load();
    if (mode_number < 0) m = &current;
    else if (mode_number < mode_count) m = &modes[mode_number];
    else return 0;
    put32(dev_mode, 72, DM_BITSPERPEL | DM_PELSWIDTH | DM_PELSHEIGHT | DM_DISPLAYFREQUENCY);
    put32(dev_mode, 168, m->bits);
    put32(dev_mode, 172, m->width);
    put32(dev_mode, 176, m->height);
    put32(dev_mode, 184, m->refresh);
    return 1;
}

int ChangeDisplaySettingsEx(const void *device, unsigned char *dev_mode, void *hwnd, unsigned int flags, void *param)
{
    int fields = get32(dev_mode, 72);
    const Mode *m;
    load();
    m = find_mode(fields & DM_PELSWIDTH ? get32(dev_mode, 172) : 0, fields & DM_PELSHEIGHT ? get32(dev_mode, 176) : 0,
        fields & DM_BITSPERPEL ? get32(dev_mode, 168) : 0, fields & DM_DISPLAYFREQUENCY ? get32(dev_mode, 184) : 0);
    if (!m) return DISP_CHANGE_BADMODE;
    current = *m;
    save();
    return DISP_CHANGE_SUCCESSFUL;
}

static unsigned int source_count(void) { return topology == EXTEND ? 2 : 1; }
static unsigned int path_count(void) { return topology == SINGLE ? 1 : 2; }

int GetDisplayConfigBufferSizes(unsigned int flags, unsigned int *paths, unsigned int *mode_infos)
{
    if (flags != QDC_ONLY_ACTIVE_PATHS || !paths || !mode_infos) return ERROR_INVALID_PARAMETER;
    load();
    *paths = path_count();
    *mode_infos = source_count() + path_count();
    return ERROR_SUCCESS;
}

/* Source modes come first in the mode array, one target mode a path after them. */
int QueryDisplayConfig(unsigned int flags, unsigned int *paths, unsigned char *path_array,
    unsigned int *mode_infos, unsigned char *mode_array, void *topology_id)
{
    unsigned int sources, count, i;
    if (flags != QDC_ONLY_ACTIVE_PATHS || topology_id || !paths || !mode_infos || !path_array || !mode_array)
        return ERROR_INVALID_PARAMETER;
    load();
    sources = source_count();
    count = path_count();
    if (*paths < count || *mode_infos < sources + count) return ERROR_INSUFFICIENT_BUFFER;
    memset(path_array, 0, count * PATH_SIZE);
    memset(mode_array, 0, (sources + count) * MODE_SIZE);
    for (i = 0; i < sources; i++) {
        unsigned char *m = mode_array + i * MODE_SIZE;
        put32(m, 0, 1);
        put32(m, 4, i);
        put32(m, 8, ADAPTER_LUID);
        put32(m, 16, current.width);
        put32(m, 20, current.height);
        put32(m, 24, current.bits / 8);
        put32(m, 28, i * current.width);
    }
    for (i = 0; i < count; i++) {
        unsigned char *p = path_array + i * PATH_SIZE;
        unsigned char *m = mode_array + (sources + i) * MODE_SIZE;
        unsigned int source = topology == EXTEND ? i : 0;
        put32(m, 0, 2);
        put32(m, 4, i);
        put32(m, 8, ADAPTER_LUID);
        put32(p, 0, ADAPTER_LUID);
        put32(p, 8, source);
        put32(p, 12, source);
        put32(p, 16, 1);
        put32(p, 20, ADAPTER_LUID);
        put32(p, 28, i);
        put32(p, 32, sources + i);
        put32(p, 36, i == 0 ? (int)0x80000000 : 5);
        put32(p, 40, 1);
        put32(p, 44, 1);
        put32(p, 48, current.refresh);
        put32(p, 52, 1);
        put32(p, 56, 1);
        put32(p, 60, 1);
        put32(p, 64, 1);
        put32(p, 68, 1);
    }
    *paths = count;
    *mode_infos = sources + count;
    return ERROR_SUCCESS;
}

/* Supplied arrays: the topology comes from how many paths share a source, the mode from the
   first path's source mode. */
static int apply_supplied(unsigned int paths, const unsigned char *path_array, unsigned int mode_infos,
    const unsigned char *mode_array)
{
    unsigned int sources = 0, i, j, index;
    const unsigned char *m;
    const Mode *found;
    if (!paths || !path_array) return ERROR_INVALID_PARAMETER;
    if (paths > (unsigned int)monitors) return ERROR_BAD_CONFIGURATION;
    for (i = 0; i < paths; i++) {
        for (j = 0; j < i && memcmp(path_array + i * PATH_SIZE, path_array + j * PATH_SIZE, 12); j++) { }
        if (j == i) sources++;
    }
    index = get32(path_array, 12);
    if (!mode_array || index >= mode_infos || get32(mode_array + index * MODE_SIZE, 0) != 1)
        return ERROR_INVALID_PARAMETER;
    m = mode_array + index * MODE_SIZE;
    found = find_mode(get32(m, 16), get32(m, 20), get32(m, 24) * 8, 0);
    if (!found) return ERROR_GEN_FAILURE;
    if (current.width != found->width || current.height != found->height || current.bits != found->bits)
        current = *found;
    topology = paths == 1 ? SINGLE : sources < paths ? CLONE : EXTEND;
    return ERROR_SUCCESS;
}

int SetDisplayConfig(unsigned int paths, const unsigned char *path_array, unsigned int mode_infos,
    const unsigned char *mode_array, unsigned int flags)
{
    int result = ERROR_SUCCESS;
    if (!(flags & SDC_APPLY)) return ERROR_INVALID_PARAMETER;
    load();
    if (flags & SDC_USE_SUPPLIED_DISPLAY_CONFIG) result = apply_supplied(paths, path_array, mode_infos, mode_array);
    else if (flags & SDC_TOPOLOGY_INTERNAL) topology = SINGLE;
    else if (!(flags & (SDC_TOPOLOGY_CLONE | SDC_TOPOLOGY_EXTEND))) result = ERROR_INVALID_PARAMETER;
    else if (monitors < 2) result = ERROR_BAD_CONFIGURATION;
    else topology = flags & SDC_TOPOLOGY_CLONE ? CLONE : EXTEND;
    if (result == ERROR_SUCCESS) save();
    return result;
}
