/*
 * Stand-in, not the real thing: Windows' HID stack (hid.dll, setupapi.dll), the kernel32.dll calls
 * that HIDXpress and DetectBranoRenHID make, the vendor's NeoHidToVolumeGuid.dll and the device
 * itself, so that they run on Linux under Mono (see README.md, "Stand-ins").
 *
 * Each subfolder of $NEO_DEVICES is one attached device, named by its serial number; its files are
 * the device's storage volume. A file .vid in it holding a hex vendor id makes it another maker's
 * device. Creating a folder plugs a device in, removing it unplugs it. Error codes go through errno,
 * which Mono reads as the Win32 error of a SetLastError=true import.
 */
#include <dirent.h>
#include <errno.h>
#include <limits.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

typedef int BOOL;
typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;
typedef struct { uintptr_t Internal, InternalHigh; uint32_t Offset, OffsetHigh; void *hEvent; } OVERLAPPED;
typedef struct { uint32_t cbSize; GUID InterfaceClassGuid; uint32_t Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { uint32_t Size; uint16_t VendorID, ProductID, VersionNumber; } HIDD_ATTRIBUTES;

#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)
#define HANDLE_BASE 0x4E000000 /* far from the small numbers of Mono's own handles */
#define REPORT 65
#define PARAMETER_COUNT 58 /* NeoParameters 0..57 */
#define STATUS_PENDING 0x103
#define STATUS_CANCELLED 0xC0000120
enum { OK = 0, INVALID_ID = 1, WRONG_TYPE = 3, BAD_CRC = 5, NOT_SUPPORTED = 6 };
enum { CSTRING = 9 };

static const GUID hid_guid = {0x4d1e55b2, 0xf16f, 0x11cf, {0x88, 0xcb, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30}};

struct device {
    char serial[NAME_MAX + 1];
    uint8_t reply[REPORT];
    int has_reply;
    int frame_for;                              /* parameter whose framed value comes next, or -1 */
    uint8_t value[PARAMETER_COUNT][REPORT - 2]; /* type tag and value last written; NULL tag if never */
};

struct handle {
    int kind; /* 0 closed, 1 device, 2 event */
    struct device *device;
    int signalled;
    OVERLAPPED *pending;
};

struct device_list {
    int count;
    char **paths;
};

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static struct handle *handles;
static int handle_count;
static struct device **devices;
static int device_count;

static BOOL fail(int code)
{
    errno = code;
    return 0;
}

static int device_dir(const char *serial, char *dir)
{
    struct stat st;
    const char *root = getenv("NEO_DEVICES");
    if (!root || !*serial || strchr(serial, '/'))
        return 0;
    snprintf(dir, PATH_MAX, "%s/%s", root, serial);
    return stat(dir, &st) == 0 && S_ISDIR(st.st_mode);
}

static unsigned vendor_of(const char *serial)
{
    char path[PATH_MAX];
    unsigned vendor = 0x167F;
    device_dir(serial, path);
    strncat(path, "/.vid", sizeof path - strlen(path) - 1);
    FILE *f = fopen(path, "r");
    if (f) {
        if (fscanf(f, "%x", &vendor) != 1)
            vendor = 0x167F;
        fclose(f);
    }
    return vendor;
}

/* The volume GUID of a device, derived from its serial number. */
static void volume_guid(const char *serial, char *guid)
{
    uint64_t a = 14695981039346656037ULL, b = 1099511628211ULL * 31;
    for (const char *c = serial; *c; c++) {
        a = (a ^ (uint8_t)*c) * 1099511628211ULL;
        b = (b ^ (uint8_t)*c) * 1099511628211ULL + 7;
    }
    sprintf(guid, "%08x-%04x-%04x-%04x-%012llx", (unsigned)(a >> 32), (unsigned)(a >> 16) & 0xFFFF,
            (unsigned)a & 0xFFFF, (unsigned)(b >> 48), (unsigned long long)b & 0xFFFFFFFFFFFFULL);
}

/* The serial number in \\?\hid#vid_167f&pid_0001#<serial>#{...}, if that device is present. */
static int serial_of_path(const char *path, char *serial)
{
    char dir[PATH_MAX];
    const char *start = path ? strchr(path, '#') : NULL;
    start = start ? strchr(start + 1, '#') : NULL;
    const char *end = start ? strchr(start + 1, '#') : NULL;
    if (!end || end - start - 1 > NAME_MAX)
        return 0;
    memcpy(serial, start + 1, end - start - 1);
    serial[end - start - 1] = 0;
    return device_dir(serial, dir);
}

static struct device_list *list_devices(void)
{
    struct device_list *list = calloc(1, sizeof *list);
    struct dirent **names;
    char dir[PATH_MAX];
    const char *root = getenv("NEO_DEVICES");
    int n = root ? scandir(root, &names, NULL, alphasort) : -1;
    for (int i = 0; i < n; i++) {
        if (names[i]->d_name[0] != '.' && device_dir(names[i]->d_name, dir)) {
            list->paths = realloc(list->paths, (list->count + 1) * sizeof(char *));
            list->paths[list->count] = malloc(strlen(names[i]->d_name) + 80);
            sprintf(list->paths[list->count++], "\\\\?\\hid#vid_%04x&pid_0001#%s#{4d1e55b2-f16f-11cf-88cb-001111000030}",
                    vendor_of(names[i]->d_name), names[i]->d_name);
        }
        free(names[i]);
    }
    if (n >= 0)
        free(names);
    return list;
}

static struct device *find_device(const char *serial)
{
    for (int i = 0; i < device_count; i++)
        if (strcmp(devices[i]->serial, serial) == 0)
            return devices[i];
    struct device *device = calloc(1, sizeof *device);
    strcpy(device->serial, serial);
    device->frame_for = -1;
    device->value[10][0] = CSTRING; /* SERIAL_NUMBER */
    snprintf((char *)device->value[10] + 1, REPORT - 3, "%.60s", serial);
    devices = realloc(devices, (device_count + 1) * sizeof *devices);
    return devices[device_count++] = device;
}

static void *new_handle(int kind, struct device *device, int signalled)
{
    handles = realloc(handles, (handle_count + 1) * sizeof *handles);
    handles[handle_count] = (struct handle){kind, device, signalled, NULL};
    return (void *)(intptr_t)(HANDLE_BASE + 4 * handle_count++);
}

static struct handle *get_handle(void *h, int kind)
{
    intptr_t index = ((intptr_t)h - HANDLE_BASE) / 4;
    if ((intptr_t)h < HANDLE_BASE || index >= handle_count || handles[index].kind != kind)
        return NULL;
    return &handles[index];
}

/* A handle to a device still plugged in, or NULL with errno set. */
static struct handle *present(void *h)
{
    char dir[PATH_MAX];
    struct handle *handle = get_handle(h, 1);
    if (!handle)
        errno = 6; /* ERROR_INVALID_HANDLE */
    else if (!device_dir(handle->device->serial, dir))
        return errno = 1167, NULL; /* ERROR_DEVICE_NOT_CONNECTED */
    return handle;
}

static uint16_t crc_ccitt(const uint8_t *data, int length)
{
    uint16_t crc = 0xFFFF;
    for (int i = 0; i < length; i++) {
        crc ^= data[i] << 8;
        for (int bit = 0; bit < 8; bit++)
            crc = crc & 0x8000 ? (crc << 1) ^ 0x1021 : crc << 1;
    }
    return crc;
}

/* Length of a type tag and its value, as HIDXpressDevice encodes them; -1 for an unknown type. */
static int value_length(const uint8_t *value, int available)
{
    static const int lengths[] = {2, 2, 2, 3, 3, 5, 5, 9, 9, 0, -1, 3, 2, 7};
    if (value[0] == CSTRING) {
        const uint8_t *end = memchr(value + 1, 0, available - 1);
        return end ? end - value + 1 : -1;
    }
    return value[0] < sizeof lengths / sizeof *lengths ? lengths[value[0]] : -1;
}

static void answer(struct device *device, int status)
{
    memset(device->reply, 0, REPORT);
    device->reply[1] = status;
    device->has_reply = 1;
}

/* The device's handling of one report from HIDXpressDevice. */
static void receive(struct device *device, const uint8_t *report, int length)
{
    if (length < 4)
        return;
    if (device->frame_for >= 0) {
        int parameter = device->frame_for, size = value_length(report + 1, length - 1);
        device->frame_for = -1;
        if (size < 0 || size + 3 > length || size > REPORT - 2)
            answer(device, WRONG_TYPE);
        else if (crc_ccitt(report + 1, size) != (report[1 + size] << 8 | report[2 + size]))
            answer(device, BAD_CRC);
        else {
            memset(device->value[parameter], 0, REPORT - 2);
            memcpy(device->value[parameter], report + 1, size);
            answer(device, OK);
        }
        return;
    }
    uint8_t parameter = report[2];
    if (report[1] != 0x3F && report[1] != 0x3D)
        answer(device, NOT_SUPPORTED);
    else if (parameter >= PARAMETER_COUNT || (report[3] ^ parameter) != 0xFF)
        answer(device, INVALID_ID);
    else {
        answer(device, OK);
        if (report[1] == 0x3F)
            memcpy(device->reply + 2, device->value[parameter], REPORT - 2);
        else
            device->frame_for = parameter;
    }
}

/* setupapi.dll */

void *SetupDiGetClassDevs(const GUID *guid, const char *enumerator, void *parent, uint32_t flags)
{
    struct device_list *list = list_devices();
    if (memcmp(guid, &hid_guid, sizeof hid_guid) != 0)
        list->count = 0;
    return list;
}

BOOL SetupDiEnumDeviceInterfaces(struct device_list *list, void *info, const GUID *guid, uint32_t index, SP_DEVICE_INTERFACE_DATA *data)
{
    if (index >= (uint32_t)list->count)
        return fail(259); /* ERROR_NO_MORE_ITEMS */
    data->InterfaceClassGuid = hid_guid;
    data->Flags = 1;
    data->Reserved = index;
    return 1;
}

BOOL SetupDiGetDeviceInterfaceDetail(struct device_list *list, SP_DEVICE_INTERFACE_DATA *data, void *detail, uint32_t size, uint32_t *required, void *info)
{
    const char *path = list->paths[data->Reserved];
    uint32_t needed = 4 + strlen(path) + 1;
    if (required)
        *required = needed;
    if (!detail || size < needed)
        return fail(122); /* ERROR_INSUFFICIENT_BUFFER */
    strcpy((char *)detail + 4, path);
    return 1;
}

BOOL SetupDiDestroyDeviceInfoList(struct device_list *list)
{
    for (int i = 0; i < list->count; i++)
        free(list->paths[i]);
    free(list->paths);
    free(list);
    return 1;
}

/* hid.dll */

void HidD_GetHidGuid(GUID *guid)
{
    *guid = hid_guid;
}

BOOL HidD_GetAttributes(void *h, HIDD_ATTRIBUTES *attributes)
{
    pthread_mutex_lock(&lock);
    struct handle *handle = present(h);
    if (handle) {
        attributes->VendorID = vendor_of(handle->device->serial);
        attributes->ProductID = 0x0001;
        attributes->VersionNumber = 0x0100;
    }
    pthread_mutex_unlock(&lock);
    return handle != NULL;
}

/* kernel32.dll */

void *CreateFile(const char *name, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, int template)
{
    char serial[NAME_MAX + 1];
    if (!serial_of_path(name, serial))
        return errno = 2, INVALID_HANDLE_VALUE; /* ERROR_FILE_NOT_FOUND */
    pthread_mutex_lock(&lock);
    void *h = new_handle(1, find_device(serial), 0);
    pthread_mutex_unlock(&lock);
    return h;
}

BOOL WriteFile(void *h, const uint8_t *buffer, uint32_t length, uint32_t *written, OVERLAPPED *overlapped)
{
    pthread_mutex_lock(&lock);
    struct handle *handle = present(h);
    int code = errno;
    if (handle)
        receive(handle->device, buffer, length);
    pthread_mutex_unlock(&lock);
    if (!handle)
        return fail(code);
    if (written)
        *written = length;
    return 1;
}

BOOL ReadFile(void *h, uint8_t *buffer, uint32_t length, uint32_t *read, OVERLAPPED *overlapped)
{
    pthread_mutex_lock(&lock);
    int code = 0, count = length < REPORT ? length : REPORT;
    struct handle *handle = present(h), *event = overlapped ? get_handle(overlapped->hEvent, 2) : NULL;
    if (!handle)
        code = errno;
    else if (!handle->device->has_reply) {
        code = 997; /* ERROR_IO_PENDING: nothing to answer yet */
        if (overlapped) {
            overlapped->Internal = STATUS_PENDING;
            handle->pending = overlapped;
        }
    } else {
        memcpy(buffer, handle->device->reply, count);
        handle->device->has_reply = 0;
        if (read)
            *read = count;
        if (overlapped) {
            overlapped->Internal = 0;
            overlapped->InternalHigh = count;
        }
        if (event)
            event->signalled = 1;
    }
    pthread_mutex_unlock(&lock);
    return code ? fail(code) : 1;
}

void *CreateEvent(void *security, BOOL manual_reset, BOOL initial_state, const char *name)
{
    pthread_mutex_lock(&lock);
    void *h = new_handle(2, NULL, initial_state);
    pthread_mutex_unlock(&lock);
    return h;
}

uint32_t WaitForSingleObject(void *h, uint32_t milliseconds)
{
    for (uint32_t waited = 0;; waited += 10) {
        pthread_mutex_lock(&lock);
        struct handle *event = get_handle(h, 2);
        int signalled = event && event->signalled;
        if (signalled)
            event->signalled = 0;
        pthread_mutex_unlock(&lock);
        if (!event)
            return fail(6), 0xFFFFFFFF; /* WAIT_FAILED */
        if (signalled)
            return 0;
        if (waited >= milliseconds)
            return 0x102; /* WAIT_TIMEOUT */
        usleep(10000);
    }
}

BOOL CancelIo(void *h)
{
    pthread_mutex_lock(&lock);
    struct handle *handle = get_handle(h, 1);
    if (handle && handle->pending) {
        handle->pending->Internal = STATUS_CANCELLED;
        handle->pending = NULL;
    }
    pthread_mutex_unlock(&lock);
    return handle ? 1 : fail(6);
}

BOOL GetOverlappedResult(void *h, OVERLAPPED *overlapped, uint32_t *transferred, BOOL wait)
{
    if (overlapped->Internal == STATUS_CANCELLED)
        return fail(995); /* ERROR_OPERATION_ABORTED */
    if (overlapped->Internal == STATUS_PENDING)
        return fail(996); /* ERROR_IO_INCOMPLETE */
    *transferred = overlapped->InternalHigh;
    return 1;
}

BOOL CloseHandle(void *h)
{
    pthread_mutex_lock(&lock);
    struct handle *handle = get_handle(h, 1) ? get_handle(h, 1) : get_handle(h, 2);
    if (handle)
        handle->kind = 0;
    pthread_mutex_unlock(&lock);
    return handle ? 1 : fail(6);
}

/* A mount point: path with backslashes read as '/', without its trailing one. */
static void mount_path(const char *mount_point, char *path)
{
    snprintf(path, PATH_MAX, "%s", mount_point);
    for (char *c = path; *c; c++)
        if (*c == '\\')
            *c = '/';
    for (size_t n = strlen(path); n > 1 && path[n - 1] == '/'; n--)
        path[n - 1] = 0;
}

BOOL SetVolumeMountPoint(const char *mount_point, const char *volume_name)
{
    char path[PATH_MAX], dir[PATH_MAX], target[PATH_MAX], serial[NAME_MAX + 1], guid[40];
    const char *open = strchr(volume_name, '{');
    struct device_list *list = list_devices();
    struct stat st;
    int found = 0;
    for (int i = 0; i < list->count && !found; i++) {
        serial_of_path(list->paths[i], serial);
        volume_guid(serial, guid);
        found = open && strncmp(open + 1, guid, strlen(guid)) == 0 && open[1 + strlen(guid)] == '}' &&
                device_dir(serial, dir) && realpath(dir, target);
    }
    SetupDiDestroyDeviceInfoList(list);
    if (!found)
        return fail(2); /* ERROR_FILE_NOT_FOUND: no such volume */
    mount_path(mount_point, path);
    if (lstat(path, &st) != 0 || !S_ISDIR(st.st_mode))
        return fail(S_ISLNK(st.st_mode) ? 0x91 : 3); /* ERROR_DIR_NOT_EMPTY for a mount, else ERROR_PATH_NOT_FOUND */
    if (rmdir(path) != 0)
        return fail(errno == ENOTEMPTY || errno == EEXIST ? 0x91 : 5);
    if (symlink(target, path) != 0) {
        mkdir(path, 0755);
        return fail(5); /* ERROR_ACCESS_DENIED */
    }
    return 1;
}

BOOL DeleteVolumeMountPoint(const char *mount_point)
{
    char path[PATH_MAX];
    struct stat st;
    mount_path(mount_point, path);
    if (lstat(path, &st) != 0 || !S_ISLNK(st.st_mode) || unlink(path) != 0)
        return fail(4390); /* ERROR_NOT_A_REPARSE_POINT */
    mkdir(path, 0755);
    return 1;
}

/* NeoHidToVolumeGuid.dll */

BOOL NeoHidToVolumeGuid(const char *hid_path, char *volume_guid_path)
{
    char serial[NAME_MAX + 1], guid[40];
    if (!serial_of_path(hid_path, serial))
        return fail(2);
    volume_guid(serial, guid);
    sprintf(volume_guid_path, "\\\\?\\Volume{%s}\\", guid);
    return 1;
}
