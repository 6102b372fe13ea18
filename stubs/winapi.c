/*
 * Stand-in, off Windows only, for the parts of setupapi.dll and kernel32.dll that CS calls,
 * and for the USB HID device (VID 04D8, PID 003F) that they reach. It is not the real API
 * and talks to no hardware: it lists the hardware IDs below as attached HID interfaces,
 * and each interface echoes the last 65-byte report written to it.
 *
 * HID_STUB_DEVICES, read at each enumeration and each CreateFile, replaces the default list:
 * hardware IDs separated by ';' (empty: nothing attached).
 * Mono reads the last error from errno after each call, so each function sets it.
 */
#include <ctype.h>
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define ERROR_FILE_NOT_FOUND 2
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INVALID_USER_BUFFER 1784
#define REG_MULTI_SZ 7
#define MAX_DEVICES 16
#define MAX_ID 128
#define REPORT_SIZE 65
#define HANDLE_BASE 0x7e000000

static const char *default_ids = "HID\\VID_04D8&PID_003F&MI_00;HID\\VID_04D8&PID_003F&MI_01";
static const char *path_suffix = "#{4d1e55b2-f16f-11cf-88cb-001111000030}";

typedef uint16_t WCHAR;
typedef int BOOL;

/* As in setupapi.h: Reserved is pointer-sized, and each call rejects a cbSize other than the
 * size of its structure in this process (the detail data: 8 bytes in 64 bits, 6 in 32). */
typedef struct { uint32_t cbSize; uint8_t guid[16]; uint32_t Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { uint32_t cbSize; uint8_t guid[16]; uint32_t DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;
#define DETAIL_DATA_SIZE (sizeof(void *) == 8 ? 8u : 6u)

typedef struct { int count; char ids[MAX_DEVICES][MAX_ID]; } DeviceSet;

/* An opened interface, found again by its device path. */
static struct { char path[MAX_ID + 64]; uint8_t report[REPORT_SIZE]; } opened[MAX_DEVICES];
static int opened_count;

static void load_devices(DeviceSet *set)
{
    const char *list = getenv("HID_STUB_DEVICES");
    if (list == NULL)
        list = default_ids;
    set->count = 0;
    while (*list != '\0' && set->count < MAX_DEVICES) {
        size_t len = strcspn(list, ";");
        if (len > 0 && len < MAX_ID) {
            memcpy(set->ids[set->count], list, len);
            set->ids[set->count][len] = '\0';
            set->count++;
        }
        list += len;
        if (*list == ';')
            list++;
    }
}

/* \\?\hid#vid_04d8&pid_003f&mi_00#{class guid}, as Windows names a HID interface. */
static void device_path(const char *id, char *path)
{
    char *p = path + strlen(strcpy(path, "\\\\?\\"));
    for (; *id != '\0'; id++)
        *p++ = (*id == '\\') ? '#' : (char)tolower((unsigned char)*id);
    strcpy(p, path_suffix);
}

static void widen(const char *text, WCHAR *out)
{
    while ((*out++ = (unsigned char)*text++) != 0)
        ;
}

static BOOL done(BOOL result, int error)
{
    errno = error;
    return result;
}

void *SetupDiGetClassDevsW(const void *classGuid, const void *enumerator, void *hwndParent, uint32_t flags)
{
    DeviceSet *set = malloc(sizeof(DeviceSet));
    load_devices(set);
    errno = 0;
    return set;
}

BOOL SetupDiDestroyDeviceInfoList(void *deviceInfoSet)
{
    free(deviceInfoSet);
    return done(1, 0);
}

BOOL SetupDiEnumDeviceInterfaces(void *deviceInfoSet, void *deviceInfoData, const void *interfaceClassGuid,
                                 uint32_t memberIndex, SP_DEVICE_INTERFACE_DATA *data)
{
    if (data->cbSize != sizeof *data)
        return done(0, ERROR_INVALID_USER_BUFFER);
    if (memberIndex >= (uint32_t)((DeviceSet *)deviceInfoSet)->count)
        return done(0, ERROR_NO_MORE_ITEMS);
    memcpy(data->guid, interfaceClassGuid, sizeof data->guid);
    data->Flags = 1;
    data->Reserved = memberIndex;
    return done(1, 0);
}

BOOL SetupDiEnumDeviceInfo(void *deviceInfoSet, uint32_t memberIndex, SP_DEVINFO_DATA *data)
{
    if (data->cbSize != sizeof *data)
        return done(0, ERROR_INVALID_USER_BUFFER);
    if (memberIndex >= (uint32_t)((DeviceSet *)deviceInfoSet)->count)
        return done(0, ERROR_NO_MORE_ITEMS);
    memset(data->guid, 0, sizeof data->guid);
    data->DevInst = memberIndex;
    return done(1, 0);
}

/* SPDRP_HARDWAREID as a UTF-16 multi-string: the ID, then two NULs. */
BOOL SetupDiGetDeviceRegistryPropertyW(void *deviceInfoSet, SP_DEVINFO_DATA *data, uint32_t property,
                                       uint32_t *regDataType, uint8_t *buffer, uint32_t bufferSize,
                                       uint32_t *requiredSize)
{
    if (data->cbSize != sizeof *data)
        return done(0, ERROR_INVALID_USER_BUFFER);
    const char *id = ((DeviceSet *)deviceInfoSet)->ids[data->DevInst];
    uint32_t size = (uint32_t)(strlen(id) + 2) * sizeof(WCHAR);
    if (regDataType != NULL)
        *regDataType = REG_MULTI_SZ;
    if (requiredSize != NULL)
        *requiredSize = size;
    if (buffer == NULL || bufferSize < size)
        return done(0, ERROR_INSUFFICIENT_BUFFER);
    widen(id, (WCHAR *)buffer);
    ((WCHAR *)buffer)[size / sizeof(WCHAR) - 1] = 0;
    return done(1, 0);
}

/* SP_DEVICE_INTERFACE_DETAIL_DATA: a 4-byte cbSize, then the UTF-16 path. */
BOOL SetupDiGetDeviceInterfaceDetailW(void *deviceInfoSet, SP_DEVICE_INTERFACE_DATA *data, uint8_t *detail,
                                      uint32_t detailSize, uint32_t *requiredSize, void *deviceInfoData)
{
    char path[MAX_ID + 64];
    if (data->cbSize != sizeof *data || (detail != NULL && *(uint32_t *)detail != DETAIL_DATA_SIZE))
        return done(0, ERROR_INVALID_USER_BUFFER);
    device_path(((DeviceSet *)deviceInfoSet)->ids[data->Reserved], path);
    uint32_t size = 4 + (uint32_t)(strlen(path) + 1) * sizeof(WCHAR);
    if (requiredSize != NULL)
        *requiredSize = size;
    if (detail == NULL || detailSize < size)
        return done(0, ERROR_INSUFFICIENT_BUFFER);
    widen(path, (WCHAR *)(detail + 4));
    return done(1, 0);
}

void *CreateFileW(const WCHAR *fileName, uint32_t access, uint32_t shareMode, void *securityAttributes,
                  uint32_t creationDisposition, uint32_t flagsAndAttributes, void *templateFile)
{
    char name[MAX_ID + 64], path[MAX_ID + 64];
    size_t n = 0;
    for (; fileName[n] != 0 && n < sizeof name - 1; n++)
        name[n] = fileName[n] < 128 ? (char)fileName[n] : '?';
    name[n] = '\0';

    DeviceSet set;
    load_devices(&set);
    for (int i = 0; i < set.count; i++) {
        device_path(set.ids[i], path);
        if (strcmp(path, name) != 0)
            continue;
        int slot = 0;
        while (slot < opened_count && strcmp(opened[slot].path, path) != 0)
            slot++;
        if (slot == MAX_DEVICES)
            break;
        if (slot == opened_count)
            strcpy(opened[opened_count++].path, path);
        errno = 0;
        return (void *)(intptr_t)(HANDLE_BASE + 4 * slot);
    }
    errno = ERROR_FILE_NOT_FOUND;
    return (void *)(intptr_t)-1;
}

static uint8_t *report_of(void *handle)
{
    return opened[((intptr_t)handle - HANDLE_BASE) / 4].report;
}

BOOL WriteFile(void *file, const uint8_t *buffer, uint32_t count, uint32_t *written, void *overlapped)
{
    uint32_t n = count < REPORT_SIZE ? count : REPORT_SIZE;
    memcpy(report_of(file), buffer, n);
    *written = n;
    return done(1, 0);
}

BOOL ReadFile(void *file, uint8_t *buffer, uint32_t count, uint32_t *read, void *overlapped)
{
    uint32_t n = count < REPORT_SIZE ? count : REPORT_SIZE;
    memcpy(buffer, report_of(file), n);
    *read = n;
    return done(1, 0);
}
