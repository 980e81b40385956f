/*
 * Stand-in for Windows' setupapi.dll (SetupAPI and the CM_* configuration manager calls) and
 * newdev.dll (DiInstallDevice), for running UsbBlocker's DeviceHandler where Windows is absent.
 * Only the entry points DeviceHandler calls are here, with the structure layouts NativeMethods
 * declares.
 *
 * The devices come from a plain text file named by the environment variable STUB_USB_DEVICES
 * (unset: no devices), one device a line, fields separated by '|':
 *   instance id|description|setup class|service|compatible ids (comma-separated)|connected 1/0|enabled 1/0
 * Lines that start with '#' and blank lines are skipped. Enabling or disabling a device through
 * SetupDiChangeState writes its enabled field back to the file.
 */
#include <ctype.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))

#define MAX_LINE 2048
#define FIELD_COUNT 7

#define SPDRP_DEVICEDESC 0x0
#define SPDRP_COMPATIBLEIDS 0x2
#define SPDRP_SERVICE 0x4
#define SPDRP_CLASS 0x7
#define REG_SZ 1
#define REG_MULTI_SZ 7

#define DICS_ENABLE 1
#define DICS_DISABLE 2

#define CR_SUCCESS 0
#define CR_NO_SUCH_DEVNODE 13
#define DN_STARTED 0x8
#define DN_HAS_PROBLEM 0x400
#define CM_PROB_DISABLED 22

#define ROOT_DEVINST 1u

/* SP_DEVINFO_DATA as NativeMethods declares it: Pack = 1. */
#pragma pack(push, 1)
typedef struct
{
    uint32_t cbSize;
    uint8_t classGuid[16];
    uint32_t devInst;
    void *reserved;
} SP_DEVINFO_DATA;

/* SP_PROPCHANGE_PARAMS: the class install header followed by the state change. */
typedef struct
{
    int32_t cbSize;
    int32_t installFunction;
    int32_t stateChange;
    int32_t scope;
    int32_t hwProfile;
} SP_PROPCHANGE_PARAMS;
#pragma pack(pop)

typedef struct
{
    char id[512];
    char description[512];
    char setupClass[128];
    char service[128];
    char compatibleIds[512];
    int connected;
    int enabled;
} Device;

typedef struct
{
    int inUse;
    int count;
    Device *devices;
    int *pendingState; /* the DICS_* change set by SetupDiSetClassInstallParams, per device */
} DeviceSet;

static pthread_mutex_t storeLock = PTHREAD_MUTEX_INITIALIZER;
static DeviceSet *sets;
static int setCount;

static const char *StorePath(void)
{
    const char *path = getenv("STUB_USB_DEVICES");
    return (path != NULL && path[0] != '\0') ? path : NULL;
}

static uint32_t DevInstOf(const char *id)
{
    uint32_t hash = 2166136261u;
    for (; *id; id++)
    {
        hash = (hash ^ (uint8_t)toupper((unsigned char)*id)) * 16777619u;
    }
    /* Never 0 and never the root's number. */
    return (hash & 0x7ffffffeu) | 2u;
}

static void CopyField(char *target, size_t size, const char *value)
{
    snprintf(target, size, "%s", value);
}

/* Splits one store line into its fields; returns 0 for comments, blank and short lines. */
static int ParseLine(const char *line, Device *device)
{
    char copy[MAX_LINE];
    char *fields[FIELD_COUNT];
    int count = 0;
    char *cursor;

    while (*line == ' ' || *line == '\t')
    {
        line++;
    }
    if (*line == '#' || *line == '\0' || *line == '\n' || *line == '\r')
    {
        return 0;
    }

    CopyField(copy, sizeof(copy), line);
    copy[strcspn(copy, "\r\n")] = '\0';
    cursor = copy;
    while (count < FIELD_COUNT)
    {
        fields[count++] = cursor;
        cursor = strchr(cursor, '|');
        if (cursor == NULL)
        {
            break;
        }
        *cursor++ = '\0';
    }
    if (count < FIELD_COUNT)
    {
        return 0;
    }

    CopyField(device->id, sizeof(device->id), fields[0]);
    CopyField(device->description, sizeof(device->description), fields[1]);
    CopyField(device->setupClass, sizeof(device->setupClass), fields[2]);
    CopyField(device->service, sizeof(device->service), fields[3]);
    CopyField(device->compatibleIds, sizeof(device->compatibleIds), fields[4]);
    device->connected = atoi(fields[5]) != 0;
    device->enabled = atoi(fields[6]) != 0;
    return 1;
}

/* Reads every device of the store; the caller frees the result. */
static Device *ReadStore(int *count)
{
    const char *path = StorePath();
    Device *devices = NULL;
    char line[MAX_LINE];
    FILE *file;

    *count = 0;
    if (path == NULL || (file = fopen(path, "r")) == NULL)
    {
        return NULL;
    }
    while (fgets(line, sizeof(line), file) != NULL)
    {
        Device device;
        if (ParseLine(line, &device))
        {
            devices = realloc(devices, sizeof(Device) * (*count + 1));
            devices[(*count)++] = device;
        }
    }
    fclose(file);
    return devices;
}

static int FindDevice(const Device *devices, int count, uint32_t devInst)
{
    int i;
    for (i = 0; i < count; i++)
    {
        if (DevInstOf(devices[i].id) == devInst)
        {
            return i;
        }
    }
    return -1;
}

/* Rewrites the enabled field of one device's line; the file is replaced in one rename. */
static int WriteEnabled(const char *id, int enabled)
{
    const char *path = StorePath();
    char tempPath[4096];
    char line[MAX_LINE];
    FILE *in;
    FILE *out;
    int found = 0;

    if (path == NULL || (in = fopen(path, "r")) == NULL)
    {
        return 0;
    }
    snprintf(tempPath, sizeof(tempPath), "%s.tmp", path);
    if ((out = fopen(tempPath, "w")) == NULL)
    {
        fclose(in);
        return 0;
    }
    while (fgets(line, sizeof(line), in) != NULL)
    {
        Device device;
        if (ParseLine(line, &device) && strcasecmp(device.id, id) == 0)
        {
            found = 1;
            fprintf(out, "%s|%s|%s|%s|%s|%d|%d\n", device.id, device.description, device.setupClass,
                    device.service, device.compatibleIds, device.connected, enabled);
        }
        else
        {
            fputs(line, out);
        }
    }
    fclose(in);
    fclose(out);
    if (rename(tempPath, path) != 0)
    {
        remove(tempPath);
        return 0;
    }
    return found;
}

static DeviceSet *SetOf(void *handle)
{
    intptr_t slot = (intptr_t)handle - 1;
    if (slot < 0 || slot >= setCount || !sets[slot].inUse)
    {
        return NULL;
    }
    return &sets[slot];
}

static Device *DeviceOf(DeviceSet *set, const SP_DEVINFO_DATA *data, int *index)
{
    int i = set == NULL || data == NULL ? -1 : FindDevice(set->devices, set->count, data->devInst);
    if (index != NULL)
    {
        *index = i;
    }
    return i < 0 ? NULL : &set->devices[i];
}

/* Appends value as UTF-16LE with its terminating NUL; returns the bytes written. */
static uint32_t AppendUtf16(uint8_t *out, const char *value)
{
    const unsigned char *p = (const unsigned char *)value;
    uint32_t size = 0;
    while (*p)
    {
        uint32_t code = *p++;
        if (code >= 0xc0 && (*p & 0xc0) == 0x80)
        {
            if (code >= 0xe0 && (p[1] & 0xc0) == 0x80)
            {
                code = ((code & 0x0f) << 12) | ((p[0] & 0x3f) << 6) | (p[1] & 0x3f);
                p += 2;
            }
            else
            {
                code = ((code & 0x1f) << 6) | (*p++ & 0x3f);
            }
        }
        if (out != NULL)
        {
            out[size] = (uint8_t)(code & 0xff);
            out[size + 1] = (uint8_t)(code >> 8);
        }
        size += 2;
    }
    if (out != NULL)
    {
        out[size] = 0;
        out[size + 1] = 0;
    }
    return size + 2;
}

/* Builds a registry value of the device's property: REG_SZ, or REG_MULTI_SZ for the ids. */
static uint32_t PropertyValue(const Device *device, uint32_t property, uint8_t *out, uint32_t *type)
{
    const char *value;
    char ids[512];
    char *id;
    char *next;
    uint32_t size = 0;

    switch (property)
    {
    case SPDRP_DEVICEDESC:
        value = device->description;
        break;
    case SPDRP_CLASS:
        value = device->setupClass;
        break;
    case SPDRP_SERVICE:
        value = device->service;
        break;
    case SPDRP_COMPATIBLEIDS:
        if (device->compatibleIds[0] == '\0')
        {
            return 0;
        }
        *type = REG_MULTI_SZ;
        CopyField(ids, sizeof(ids), device->compatibleIds);
        for (id = ids; id != NULL; id = next)
        {
            next = strchr(id, ',');
            if (next != NULL)
            {
                *next++ = '\0';
            }
            size += AppendUtf16(out == NULL ? NULL : out + size, id);
        }
        if (out != NULL)
        {
            out[size] = 0;
            out[size + 1] = 0;
        }
        return size + 2;
    default:
        return 0;
    }
    if (value[0] == '\0')
    {
        return 0;
    }
    *type = REG_SZ;
    return AppendUtf16(out, value);
}

/* Opens a set of the store's devices whose instance id starts with the enumerator ("USB", "HID"). */
EXPORT void *SetupDiGetClassDevs(void *classGuid, const char *enumerator, void *hwndParent, uint32_t flags)
{
    int count;
    int i;
    int kept = 0;
    int slot;
    size_t length = enumerator == NULL ? 0 : strlen(enumerator);
    Device *devices;

    pthread_mutex_lock(&storeLock);
    devices = ReadStore(&count);
    for (i = 0; i < count; i++)
    {
        if (length == 0 || (strncasecmp(devices[i].id, enumerator, length) == 0 && devices[i].id[length] == '\\'))
        {
            devices[kept++] = devices[i];
        }
    }
    for (slot = 0; slot < setCount && sets[slot].inUse; slot++)
    {
    }
    if (slot == setCount)
    {
        sets = realloc(sets, sizeof(DeviceSet) * (setCount + 1));
        setCount++;
    }
    sets[slot].inUse = 1;
    sets[slot].count = kept;
    sets[slot].devices = devices;
    sets[slot].pendingState = calloc(kept > 0 ? kept : 1, sizeof(int));
    pthread_mutex_unlock(&storeLock);
    return (void *)(intptr_t)(slot + 1);
}

EXPORT int SetupDiDestroyDeviceInfoList(void *deviceInfoSet)
{
    DeviceSet *set;
    pthread_mutex_lock(&storeLock);
    set = SetOf(deviceInfoSet);
    if (set != NULL)
    {
        free(set->devices);
        free(set->pendingState);
        set->inUse = 0;
    }
    pthread_mutex_unlock(&storeLock);
    return set != NULL;
}

EXPORT int SetupDiEnumDeviceInfo(void *deviceInfoSet, uint32_t memberIndex, SP_DEVINFO_DATA *data)
{
    DeviceSet *set;
    int found;
    pthread_mutex_lock(&storeLock);
    set = SetOf(deviceInfoSet);
    found = set != NULL && memberIndex < (uint32_t)set->count;
    if (found)
    {
        memset(data->classGuid, 0, sizeof(data->classGuid));
        data->devInst = DevInstOf(set->devices[memberIndex].id);
        data->reserved = NULL;
    }
    pthread_mutex_unlock(&storeLock);
    return found;
}

EXPORT int SetupDiGetDeviceInstanceId(void *deviceInfoSet, SP_DEVINFO_DATA *data, char *deviceInstanceId,
                                      int deviceInstanceIdSize, int *requiredSize)
{
    Device *device;
    int length;
    int copied = 0;
    pthread_mutex_lock(&storeLock);
    device = DeviceOf(SetOf(deviceInfoSet), data, NULL);
    if (device != NULL)
    {
        length = (int)strlen(device->id) + 1;
        if (requiredSize != NULL)
        {
            *requiredSize = length;
        }
        if (deviceInstanceId != NULL && deviceInstanceIdSize >= length)
        {
            memcpy(deviceInstanceId, device->id, length);
            copied = 1;
        }
    }
    pthread_mutex_unlock(&storeLock);
    return copied;
}

EXPORT int SetupDiGetDeviceRegistryProperty(void *deviceInfoSet, SP_DEVINFO_DATA *data, uint32_t property,
                                            uint32_t *propertyRegDataType, uint8_t *propertyBuffer,
                                            uint32_t propertyBufferSize, uint32_t *requiredSize)
{
    Device *device;
    uint32_t size = 0;
    uint32_t type = 0;
    int copied = 0;
    pthread_mutex_lock(&storeLock);
    device = DeviceOf(SetOf(deviceInfoSet), data, NULL);
    if (device != NULL)
    {
        size = PropertyValue(device, property, NULL, &type);
        if (size > 0 && propertyBuffer != NULL && propertyBufferSize >= size)
        {
            PropertyValue(device, property, propertyBuffer, &type);
            copied = 1;
        }
    }
    pthread_mutex_unlock(&storeLock);
    if (propertyRegDataType != NULL)
    {
        *propertyRegDataType = type;
    }
    if (requiredSize != NULL)
    {
        *requiredSize = size;
    }
    return copied;
}

EXPORT int SetupDiSetClassInstallParams(void *deviceInfoSet, SP_DEVINFO_DATA *data,
                                        const SP_PROPCHANGE_PARAMS *classInstallParams, int classInstallParamsSize)
{
    DeviceSet *set;
    int index = -1;
    pthread_mutex_lock(&storeLock);
    set = SetOf(deviceInfoSet);
    DeviceOf(set, data, &index);
    if (index >= 0 && classInstallParams != NULL && classInstallParamsSize >= (int)sizeof(SP_PROPCHANGE_PARAMS))
    {
        set->pendingState[index] = classInstallParams->stateChange;
    }
    pthread_mutex_unlock(&storeLock);
    return index >= 0;
}

/* Applies the pending DICS_ENABLE or DICS_DISABLE to the device in the store. */
EXPORT int SetupDiChangeState(void *deviceInfoSet, SP_DEVINFO_DATA *data)
{
    DeviceSet *set;
    Device *device;
    int index = -1;
    int changed = 0;
    pthread_mutex_lock(&storeLock);
    set = SetOf(deviceInfoSet);
    device = DeviceOf(set, data, &index);
    if (device != NULL && (set->pendingState[index] == DICS_ENABLE || set->pendingState[index] == DICS_DISABLE))
    {
        int enabled = set->pendingState[index] == DICS_ENABLE;
        int count;
        Device *current = ReadStore(&count);
        int stored = FindDevice(current, count, data->devInst);
        if (stored >= 0)
        {
            changed = current[stored].enabled == enabled || WriteEnabled(device->id, enabled);
            device->enabled = enabled;
        }
        free(current);
    }
    pthread_mutex_unlock(&storeLock);
    return changed;
}

/* A disabled device reports problem 22; one that is not plugged in has no devnode. */
EXPORT int CM_Get_DevNode_Status(uint32_t *status, uint32_t *problemNumber, uint32_t devInst, int flags)
{
    int count;
    int index;
    int result = CR_NO_SUCH_DEVNODE;
    Device *devices;

    *status = 0;
    *problemNumber = 0;
    if (devInst == ROOT_DEVINST)
    {
        *status = DN_STARTED;
        return CR_SUCCESS;
    }
    pthread_mutex_lock(&storeLock);
    devices = ReadStore(&count);
    index = FindDevice(devices, count, devInst);
    if (index >= 0 && devices[index].connected)
    {
        result = CR_SUCCESS;
        if (devices[index].enabled)
        {
            *status = DN_STARTED;
        }
        else
        {
            *status = DN_HAS_PROBLEM;
            *problemNumber = CM_PROB_DISABLED;
        }
    }
    free(devices);
    pthread_mutex_unlock(&storeLock);
    return result;
}

/* Only the root of the device tree is located. */
EXPORT int CM_Locate_DevNodeA(int *devInst, const char *deviceId, int flags)
{
    if (deviceId != NULL && deviceId[0] != '\0')
    {
        return CR_NO_SUCH_DEVNODE;
    }
    *devInst = ROOT_DEVINST;
    return CR_SUCCESS;
}

/* The store is always current, so there is nothing to enumerate again. */
EXPORT int CM_Reenumerate_DevNode(int devInst, int flags)
{
    return CR_SUCCESS;
}

/* newdev.dll: the device's driver is taken as installed; no restart is needed. */
EXPORT int DiInstallDevice(void *parent, void *deviceInfoSet, SP_DEVINFO_DATA *data, void *driverInfoData,
                           uint32_t flags, int *needReboot)
{
    int found;
    pthread_mutex_lock(&storeLock);
    found = DeviceOf(SetOf(deviceInfoSet), data, NULL) != NULL;
    pthread_mutex_unlock(&storeLock);
    if (needReboot != NULL)
    {
        *needReboot = 0;
    }
    return found;
}
