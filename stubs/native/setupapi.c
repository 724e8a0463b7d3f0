/*
 * Stand-in for Windows' setupapi.dll, the device installation part of the device manager
 * (built by Native.targets into libsetupapi.so, which Mono loads for "setupapi.dll").
 *
 * The present devices are kept in a plain text file named by the environment variable
 * SETUPAPI_DEVICE_LIST, one device interface path a line, for example
 *     \\?\usb#vid_2453&pid_0100#5&1a2b3c&0&1#{a5dcbf10-6530-11d2-901f-00c04fb951ed}
 * Each line is one device with one interface. The interface class of a line is the {guid} at
 * the end of its path: SetupDiGetClassDevs keeps the lines whose guid equals the class guid asked
 * for, compared case-insensitively (every line with DIGCF_ALLCLASSES); blank lines are skipped,
 * a missing file or unset variable means no devices. The Enumerator argument is not used.
 * A device information set is a snapshot of those lines taken by SetupDiGetClassDevs.
 * SetupDiCallClassInstaller(DIF_REMOVE, ...) deletes the device's line from the file.
 * Strings are the ANSI (char) forms, which Mono passes for CharSet.Auto on this system.
 * Errors go to the last error as on Windows: errno, which Mono reads for GetLastWin32Error.
 */
#include <errno.h>
#include <stddef.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef int BOOL;
typedef uint32_t DWORD;

typedef struct { uint32_t Data1; uint16_t Data2; uint16_t Data3; uint8_t Data4[8]; } GUID;
typedef struct { DWORD cbSize; GUID ClassGuid; DWORD DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;
typedef struct { DWORD cbSize; GUID InterfaceClassGuid; DWORD Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { DWORD cbSize; char DevicePath[1]; } SP_DEVICE_INTERFACE_DETAIL_DATA;
typedef struct { DWORD cbSize; DWORD Flags; DWORD FlagsEx; } SP_DEVINSTALL_PARAMS;

#define DIGCF_ALLCLASSES 0x04
#define DIF_REMOVE 0x05
#define SPINT_ACTIVE 0x01
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_INVALID_USER_BUFFER 1784
#define ERROR_NO_SUCH_DEVINST ((int)0xE000020B)

typedef struct { char *path; GUID guid; int removed; } DEVICE;
typedef struct { DWORD magic; int count; DEVICE *devices; } DEVICE_SET;
#define SET_MAGIC 0x53444556

static BOOL fail(int error)
{
    errno = error;
    return 0;
}

/* Reads the device list file into lines without their line ends; returns the line count. */
static int read_lines(const char *file, char ***lines)
{
    FILE *f = file != NULL ? fopen(file, "r") : NULL;
    char *line = NULL;
    size_t capacity = 0;
    int count = 0;
    *lines = NULL;
    if (f == NULL)
        return 0;
    while (getline(&line, &capacity, f) >= 0)
    {
        line[strcspn(line, "\r\n")] = '\0';
        *lines = realloc(*lines, (count + 1) * sizeof(char *));
        (*lines)[count++] = strdup(line);
    }
    free(line);
    fclose(f);
    return count;
}

static void free_lines(char **lines, int count)
{
    for (int i = 0; i < count; i++)
        free(lines[i]);
    free(lines);
}

/* The interface class of a path: the {guid} at its end. */
static int path_guid(const char *path, GUID *guid)
{
    const char *brace = strrchr(path, '{');
    unsigned int d[11];
    if (brace == NULL || sscanf(brace, "{%8x-%4x-%4x-%2x%2x-%2x%2x%2x%2x%2x%2x}",
                                &d[0], &d[1], &d[2], &d[3], &d[4], &d[5], &d[6], &d[7], &d[8], &d[9], &d[10]) != 11)
        return 0;
    guid->Data1 = d[0];
    guid->Data2 = (uint16_t)d[1];
    guid->Data3 = (uint16_t)d[2];
    for (int i = 0; i < 8; i++)
        guid->Data4[i] = (uint8_t)d[3 + i];
    return 1;
}

static DEVICE_SET *set_of(void *handle)
{
    DEVICE_SET *set = handle;
    return set != NULL && set != (void *)-1 && set->magic == SET_MAGIC ? set : NULL;
}

/* The device an SP_DEVINFO_DATA names: DevInst is its place in the set, counted from 1. */
static DEVICE *device_of(DEVICE_SET *set, const SP_DEVINFO_DATA *data)
{
    if (set == NULL || data == NULL || data->cbSize != sizeof(SP_DEVINFO_DATA)
        || data->DevInst < 1 || data->DevInst > (DWORD)set->count)
        return NULL;
    return &set->devices[data->DevInst - 1];
}

static void fill_devinfo(DEVICE_SET *set, DEVICE *device, SP_DEVINFO_DATA *data)
{
    data->ClassGuid = device->guid;
    data->DevInst = (DWORD)(device - set->devices) + 1;
    data->Reserved = 0;
}

void *SetupDiGetClassDevs(const GUID *classGuid, const char *enumerator, void *hwndParent, DWORD flags)
{
    char **lines;
    int count = read_lines(getenv("SETUPAPI_DEVICE_LIST"), &lines);
    DEVICE_SET *set = calloc(1, sizeof(DEVICE_SET));
    (void)enumerator;
    (void)hwndParent;
    if (classGuid == NULL && !(flags & DIGCF_ALLCLASSES))
    {
        free_lines(lines, count);
        free(set);
        errno = ERROR_INVALID_PARAMETER;
        return (void *)-1;
    }
    set->magic = SET_MAGIC;
    set->devices = calloc(count > 0 ? count : 1, sizeof(DEVICE));
    for (int i = 0; i < count; i++)
    {
        GUID guid = { 0 };
        int known = path_guid(lines[i], &guid);
        if (lines[i][0] == '\0' || (!(flags & DIGCF_ALLCLASSES) && !(known && memcmp(&guid, classGuid, sizeof(GUID)) == 0)))
            continue;
        set->devices[set->count].path = strdup(lines[i]);
        set->devices[set->count].guid = guid;
        set->count++;
    }
    free_lines(lines, count);
    return set;
}

BOOL SetupDiEnumDeviceInfo(void *deviceInfoSet, DWORD memberIndex, SP_DEVINFO_DATA *deviceInfoData)
{
    DEVICE_SET *set = set_of(deviceInfoSet);
    if (set == NULL)
        return fail(ERROR_INVALID_HANDLE);
    if (deviceInfoData == NULL || deviceInfoData->cbSize != sizeof(SP_DEVINFO_DATA))
        return fail(ERROR_INVALID_USER_BUFFER);
    if (memberIndex >= (DWORD)set->count)
        return fail(ERROR_NO_MORE_ITEMS);
    fill_devinfo(set, &set->devices[memberIndex], deviceInfoData);
    return 1;
}

/* Walks the interfaces of the given class, of one device or (deviceInfoData NULL) of the whole set. */
BOOL SetupDiEnumDeviceInterfaces(void *deviceInfoSet, const SP_DEVINFO_DATA *deviceInfoData, const GUID *interfaceClassGuid,
                                 DWORD memberIndex, SP_DEVICE_INTERFACE_DATA *deviceInterfaceData)
{
    DEVICE_SET *set = set_of(deviceInfoSet);
    DEVICE *only = deviceInfoData != NULL ? device_of(set, deviceInfoData) : NULL;
    DWORD seen = 0;
    if (set == NULL)
        return fail(ERROR_INVALID_HANDLE);
    if (interfaceClassGuid == NULL || (deviceInfoData != NULL && only == NULL))
        return fail(ERROR_INVALID_PARAMETER);
    if (deviceInterfaceData == NULL || deviceInterfaceData->cbSize != sizeof(SP_DEVICE_INTERFACE_DATA))
        return fail(ERROR_INVALID_USER_BUFFER);
    for (int i = 0; i < set->count; i++)
    {
        DEVICE *device = &set->devices[i];
        if ((only != NULL && device != only) || memcmp(&device->guid, interfaceClassGuid, sizeof(GUID)) != 0)
            continue;
        if (seen++ == memberIndex)
        {
            deviceInterfaceData->InterfaceClassGuid = device->guid;
            deviceInterfaceData->Flags = SPINT_ACTIVE;
            deviceInterfaceData->Reserved = (uintptr_t)i + 1;
            return 1;
        }
    }
    return fail(ERROR_NO_MORE_ITEMS);
}

BOOL SetupDiGetDeviceInterfaceDetail(void *deviceInfoSet, const SP_DEVICE_INTERFACE_DATA *deviceInterfaceData,
                                     SP_DEVICE_INTERFACE_DETAIL_DATA *deviceInterfaceDetailData, DWORD deviceInterfaceDetailDataSize,
                                     DWORD *requiredSize, SP_DEVINFO_DATA *deviceInfoData)
{
    DEVICE_SET *set = set_of(deviceInfoSet);
    DEVICE *device;
    DWORD needed;
    if (set == NULL)
        return fail(ERROR_INVALID_HANDLE);
    if (deviceInterfaceData == NULL || deviceInterfaceData->Reserved < 1 || deviceInterfaceData->Reserved > (uintptr_t)set->count)
        return fail(ERROR_INVALID_PARAMETER);
    device = &set->devices[deviceInterfaceData->Reserved - 1];
    needed = (DWORD)(offsetof(SP_DEVICE_INTERFACE_DETAIL_DATA, DevicePath) + strlen(device->path) + 1);
    if (requiredSize != NULL)
        *requiredSize = needed;
    if (deviceInfoData != NULL)
    {
        if (deviceInfoData->cbSize != sizeof(SP_DEVINFO_DATA))
            return fail(ERROR_INVALID_USER_BUFFER);
        fill_devinfo(set, device, deviceInfoData);
    }
    if (deviceInterfaceDetailData == NULL)
        return fail(deviceInterfaceDetailDataSize == 0 ? ERROR_INSUFFICIENT_BUFFER : ERROR_INVALID_USER_BUFFER);
    if (deviceInterfaceDetailData->cbSize != sizeof(SP_DEVICE_INTERFACE_DETAIL_DATA))
        return fail(ERROR_INVALID_USER_BUFFER);
    if (deviceInterfaceDetailDataSize < needed)
        return fail(ERROR_INSUFFICIENT_BUFFER);
    strcpy(deviceInterfaceDetailData->DevicePath, device->path);
    return 1;
}

/* DIF_REMOVE deletes the device's line from the device list file; no other function is carried out here. */
BOOL SetupDiCallClassInstaller(DWORD installFunction, void *deviceInfoSet, SP_DEVINFO_DATA *deviceInfoData)
{
    DEVICE_SET *set = set_of(deviceInfoSet);
    DEVICE *device = device_of(set, deviceInfoData);
    const char *file = getenv("SETUPAPI_DEVICE_LIST");
    char **lines;
    int count, found = 0;
    FILE *f;
    if (set == NULL)
        return fail(ERROR_INVALID_HANDLE);
    if (installFunction != DIF_REMOVE || device == NULL)
        return fail(ERROR_INVALID_PARAMETER);
    if (device->removed)
        return fail(ERROR_NO_SUCH_DEVINST);
    count = read_lines(file, &lines);
    for (int i = 0; i < count; i++)
        found |= strcmp(lines[i], device->path) == 0;
    if (!found || (f = fopen(file, "w")) == NULL)
    {
        free_lines(lines, count);
        return fail(ERROR_NO_SUCH_DEVINST);
    }
    for (int i = 0; i < count; i++)
        if (strcmp(lines[i], device->path) != 0)
            fprintf(f, "%s\n", lines[i]);
    fclose(f);
    free_lines(lines, count);
    device->removed = 1;
    return 1;
}

/* The devices here remove without a restart, so no DI_NEEDRESTART or DI_NEEDREBOOT is set. */
BOOL SetupDiGetDeviceInstallParams(void *deviceInfoSet, SP_DEVINFO_DATA *deviceInfoData, SP_DEVINSTALL_PARAMS *deviceInstallParams)
{
    DEVICE_SET *set = set_of(deviceInfoSet);
    if (set == NULL)
        return fail(ERROR_INVALID_HANDLE);
    if (deviceInstallParams == NULL || (deviceInfoData != NULL && device_of(set, deviceInfoData) == NULL))
        return fail(ERROR_INVALID_PARAMETER);
    deviceInstallParams->Flags = 0;
    deviceInstallParams->FlagsEx = 0;
    return 1;
}

BOOL SetupDiDestroyDeviceInfoList(void *deviceInfoSet)
{
    DEVICE_SET *set = set_of(deviceInfoSet);
    if (set == NULL)
        return fail(ERROR_INVALID_HANDLE);
    for (int i = 0; i < set->count; i++)
        free(set->devices[i].path);
    free(set->devices);
    set->magic = 0;
    free(set);
    return 1;
}
