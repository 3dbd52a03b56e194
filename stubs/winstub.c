/*
 * Stand-in for Windows' kernel32.dll, setupapi.dll and cfgmgr32.dll and for a Thunderbolt device,
 * so that the TBT Device Adapter's own P/Invoke runs on Linux. It is not Windows: it exports just
 * the entry points that NativeMethods declares, under Windows' names.
 *
 * The present devices are the lines of the file named by STUB_DEVICES, read again whenever a call
 * needs them: interface path <TAB> device description <TAB> location. Strings of CreateFile and
 * SetupDi calls are UTF-8, as .NET marshals CharSet.Auto on Linux; notification data is UTF-16.
 * A failing call sets errno to Windows' error code, which Marshal.GetLastWin32Error reads.
 * The device itself copies the input buffer of DeviceIoControl into its output buffer.
 */
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef void *HANDLE;
typedef struct { uint32_t Data1; uint16_t Data2, Data3; uint8_t Data4[8]; } GUID;
typedef struct { DWORD cbSize; GUID InterfaceClassGuid; DWORD Flags; uintptr_t Reserved; } SP_DEVICE_INTERFACE_DATA;
typedef struct { DWORD cbSize; GUID ClassGuid; DWORD DevInst; uintptr_t Reserved; } SP_DEVINFO_DATA;
typedef struct
{
    DWORD cbSize, Flags, FilterType, Reserved;
    union { GUID ClassGuid; HANDLE hTarget; uint16_t InstanceId[200]; } u;
} CM_NOTIFY_FILTER;
typedef DWORD (*PCM_NOTIFY_CALLBACK)(HANDLE hNotify, void *Context, int Action, void *EventData, DWORD EventDataSize);

#define INVALID_HANDLE_VALUE ((HANDLE)(intptr_t)-1)
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_TOO_MANY_OPEN_FILES 4
#define ERROR_INVALID_HANDLE 6
#define ERROR_INVALID_DATA 13
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NO_MORE_ITEMS 259
#define ERROR_NO_SUCH_DEVICE_INTERFACE 0xE000020B
#define SPINT_ACTIVE 1
#define SPDRP_DEVICEDESC 0
#define SPDRP_LOCATION_INFORMATION 13
#define REG_SZ 1
#define CR_SUCCESS 0
#define CR_INVALID_POINTER 3
#define CM_NOTIFY_FILTER_TYPE_DEVICEINTERFACE 0
#define CM_NOTIFY_FILTER_TYPE_DEVICEHANDLE 1
#define CM_NOTIFY_FILTER_TYPE_DEVICEINSTANCE 2
#define CM_NOTIFY_ACTION_DEVICEINTERFACEARRIVAL 0
#define CM_NOTIFY_ACTION_DEVICEINTERFACEREMOVAL 1
#define CM_NOTIFY_ACTION_DEVICEREMOVECOMPLETE 5
#define CM_NOTIFY_ACTION_DEVICEINSTANCESTARTED 8
#define CM_NOTIFY_ACTION_DEVICEINSTANCEREMOVED 9

#define MAX_DEVICES 64
#define MAX_HANDLES 1024
#define MAX_PATH_LENGTH 512

struct device { char path[MAX_PATH_LENGTH], description[256], location[256]; };

/* A device information set: the devices it was given */
struct device_list { int count; struct device devices[MAX_DEVICES]; };

struct registration
{
    uintptr_t id;
    CM_NOTIFY_FILTER filter;
    PCM_NOTIFY_CALLBACK callback;
    void *context;
    char handlePath[MAX_PATH_LENGTH];   /* a handle filter's device */
    struct device_list seen;            /* the devices present when last looked */
    struct registration *next;
};

struct event { uintptr_t id; int action; DWORD size; unsigned char data[24 + 2 * MAX_PATH_LENGTH]; };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t called = PTHREAD_COND_INITIALIZER;
static char *opened[MAX_HANDLES];      /* the device path of each descriptor that CreateFile gave */
static struct registration *registrations;
static uintptr_t lastId, callingId;
static int polling;
static pthread_t poller;

static BOOL fail(DWORD error)
{
    errno = (int)error;
    return 0;
}

static void read_devices(struct device_list *list)
{
    const char *name = getenv("STUB_DEVICES");
    FILE *file = name ? fopen(name, "r") : NULL;
    char line[MAX_PATH_LENGTH + 512];

    list->count = 0;
    while (file && list->count < MAX_DEVICES && fgets(line, sizeof line, file))
    {
        char *description = strchr(line, '\t');
        char *location = description ? strchr(description + 1, '\t') : NULL;
        struct device *device = &list->devices[list->count];

        if (!location)
            continue;
        *description++ = 0;
        *location++ = 0;
        location[strcspn(location, "\r\n")] = 0;
        snprintf(device->path, sizeof device->path, "%s", line);
        snprintf(device->description, sizeof device->description, "%s", description);
        snprintf(device->location, sizeof device->location, "%s", location);
        list->count++;
    }
    if (file)
        fclose(file);
}

static const struct device *find_device(const struct device_list *list, const char *path)
{
    for (int i = 0; i < list->count; i++)
        if (strcasecmp(list->devices[i].path, path) == 0)
            return &list->devices[i];
    return NULL;
}

/* The device's interface class is the {GUID} at the end of its path */
static int of_class(const struct device *device, const GUID *guid)
{
    const char *end = strrchr(device->path, '#');
    char text[40];

    snprintf(text, sizeof text, "{%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x}",
             guid->Data1, guid->Data2, guid->Data3, guid->Data4[0], guid->Data4[1], guid->Data4[2],
             guid->Data4[3], guid->Data4[4], guid->Data4[5], guid->Data4[6], guid->Data4[7]);
    return end && strcasecmp(end + 1, text) == 0;
}

/* The instance ID is the path without \\?\ and its #{GUID} end, each # turned into \ */
static void instance_id(const struct device *device, char *id)
{
    const char *start = strncmp(device->path, "\\\\?\\", 4) == 0 ? device->path + 4 : device->path;
    const char *end = strrchr(start, '#');
    size_t length = end ? (size_t)(end - start) : strlen(start);

    for (size_t i = 0; i < length; i++)
        id[i] = start[i] == '#' ? '\\' : start[i];
    id[length] = 0;
}

/* The set's member of a 1-based index, as kept in SP_DEVICE_INTERFACE_DATA.Reserved and SP_DEVINFO_DATA.DevInst */
static const struct device *member(const struct device_list *set, uintptr_t index)
{
    if (!set || set == INVALID_HANDLE_VALUE || index < 1 || index > (uintptr_t)set->count)
        return NULL;
    return &set->devices[index - 1];
}

static BOOL copy_string(const char *value, char *buffer, DWORD size, DWORD *requiredSize)
{
    DWORD needed = (DWORD)strlen(value) + 1;

    if (requiredSize)
        *requiredSize = needed;
    if (!buffer || size < needed)
        return fail(ERROR_INSUFFICIENT_BUFFER);
    memcpy(buffer, value, needed);
    return 1;
}

HANDLE CreateFile(const char *lpFileName, DWORD dwDesiredAccess, DWORD dwShareMode, void *lpSecurityAttributes,
                  DWORD dwCreationDisposition, DWORD dwFlagsAndAttributes, HANDLE hTemplateFile)
{
    struct device_list present;
    const struct device *device;
    int fd;

    read_devices(&present);
    device = find_device(&present, lpFileName);
    if (!device)
    {
        fail(ERROR_FILE_NOT_FOUND);
        return INVALID_HANDLE_VALUE;
    }
    fd = open("/dev/null", O_RDWR | O_CLOEXEC);
    if (fd < 0 || fd >= MAX_HANDLES)
    {
        if (fd >= 0)
            close(fd);
        fail(ERROR_TOO_MANY_OPEN_FILES);
        return INVALID_HANDLE_VALUE;
    }
    pthread_mutex_lock(&lock);
    free(opened[fd]);
    opened[fd] = strdup(device->path);
    pthread_mutex_unlock(&lock);
    return (HANDLE)(intptr_t)fd;
}

BOOL DeviceIoControl(HANDLE hDevice, DWORD dwIoControlCode, void *lpInBuffer, DWORD nInBufferSize,
                     void *lpOutBuffer, DWORD nOutBufferSize, DWORD *lpBytesReturned, void *lpOverlapped)
{
    intptr_t fd = (intptr_t)hDevice;
    DWORD count = nInBufferSize < nOutBufferSize ? nInBufferSize : nOutBufferSize;
    int known;

    pthread_mutex_lock(&lock);
    known = fd >= 0 && fd < MAX_HANDLES && opened[fd];
    pthread_mutex_unlock(&lock);
    if (!known)
        return fail(ERROR_INVALID_HANDLE);
    if (count)
        memcpy(lpOutBuffer, lpInBuffer, count);
    if (lpBytesReturned)
        *lpBytesReturned = count;
    return 1;
}

HANDLE SetupDiGetClassDevs(const GUID *ClassGuid, const char *Enumerator, HANDLE hwndParent, DWORD Flags)
{
    struct device_list *set = calloc(1, sizeof *set);
    struct device_list present;

    read_devices(&present);
    for (int i = 0; i < present.count; i++)
        if (of_class(&present.devices[i], ClassGuid))
            set->devices[set->count++] = present.devices[i];
    return set;
}

HANDLE SetupDiCreateDeviceInfoList(const GUID *ClassGuid, HANDLE hwndParent)
{
    return calloc(1, sizeof(struct device_list));
}

BOOL SetupDiDestroyDeviceInfoList(struct device_list *DeviceInfoSet)
{
    if (!DeviceInfoSet || DeviceInfoSet == INVALID_HANDLE_VALUE)
        return fail(ERROR_INVALID_HANDLE);
    free(DeviceInfoSet);
    return 1;
}

BOOL SetupDiEnumDeviceInterfaces(const struct device_list *DeviceInfoSet, SP_DEVINFO_DATA *DeviceInfoData,
                                 const GUID *InterfaceClassGuid, DWORD MemberIndex, SP_DEVICE_INTERFACE_DATA *DeviceInterfaceData)
{
    for (uintptr_t index = 1; member(DeviceInfoSet, index); index++)
    {
        if (of_class(member(DeviceInfoSet, index), InterfaceClassGuid) && MemberIndex-- == 0)
        {
            DeviceInterfaceData->InterfaceClassGuid = *InterfaceClassGuid;
            DeviceInterfaceData->Flags = SPINT_ACTIVE;
            DeviceInterfaceData->Reserved = index;
            return 1;
        }
    }
    return fail(ERROR_NO_MORE_ITEMS);
}

BOOL SetupDiOpenDeviceInterface(struct device_list *DeviceInfoSet, const char *DevicePath, DWORD OpenFlags,
                                SP_DEVICE_INTERFACE_DATA *DeviceInterfaceData)
{
    struct device_list present;
    const struct device *device;

    if (!DeviceInfoSet || DeviceInfoSet == INVALID_HANDLE_VALUE || DeviceInfoSet->count == MAX_DEVICES)
        return fail(ERROR_INVALID_HANDLE);
    read_devices(&present);
    device = find_device(&present, DevicePath);
    if (!device)
        return fail(ERROR_NO_SUCH_DEVICE_INTERFACE);
    DeviceInfoSet->devices[DeviceInfoSet->count++] = *device;
    if (DeviceInterfaceData)
    {
        DeviceInterfaceData->Flags = SPINT_ACTIVE;
        DeviceInterfaceData->Reserved = (uintptr_t)DeviceInfoSet->count;
    }
    return 1;
}

/* The detail data holds the path at offset 4; a size query also fills the SP_DEVINFO_DATA */
BOOL SetupDiGetDeviceInterfaceDetail(const struct device_list *DeviceInfoSet, const SP_DEVICE_INTERFACE_DATA *DeviceInterfaceData,
                                     char *DeviceInterfaceDetailData, DWORD DeviceInterfaceDetailDataSize,
                                     DWORD *RequiredSize, SP_DEVINFO_DATA *DeviceInfoData)
{
    const struct device *device = member(DeviceInfoSet, DeviceInterfaceData->Reserved);
    DWORD needed;

    if (!device)
        return fail(ERROR_INVALID_PARAMETER);
    needed = 4 + (DWORD)strlen(device->path) + 1;
    if (DeviceInfoData)
        DeviceInfoData->DevInst = (DWORD)DeviceInterfaceData->Reserved;
    if (RequiredSize)
        *RequiredSize = needed;
    if (!DeviceInterfaceDetailData || DeviceInterfaceDetailDataSize < needed)
        return fail(ERROR_INSUFFICIENT_BUFFER);
    memcpy(DeviceInterfaceDetailData + 4, device->path, needed - 4);
    return 1;
}

BOOL SetupDiGetDeviceRegistryProperty(const struct device_list *DeviceInfoSet, const SP_DEVINFO_DATA *DeviceInfoData, DWORD Property,
                                      DWORD *PropertyRegDataType, char *PropertyBuffer, DWORD PropertyBufferSize, DWORD *RequiredSize)
{
    const struct device *device = member(DeviceInfoSet, DeviceInfoData->DevInst);

    if (!device)
        return fail(ERROR_INVALID_PARAMETER);
    if (Property != SPDRP_DEVICEDESC && Property != SPDRP_LOCATION_INFORMATION)
        return fail(ERROR_INVALID_DATA);
    if (PropertyRegDataType)
        *PropertyRegDataType = REG_SZ;
    return copy_string(Property == SPDRP_DEVICEDESC ? device->description : device->location,
                       PropertyBuffer, PropertyBufferSize, RequiredSize);
}

BOOL SetupDiGetDeviceInstanceId(const struct device_list *DeviceInfoSet, const SP_DEVINFO_DATA *DeviceInfoData,
                                char *DeviceInstanceId, DWORD DeviceInstanceIdSize, DWORD *RequiredSize)
{
    const struct device *device = member(DeviceInfoSet, DeviceInfoData->DevInst);
    char id[MAX_PATH_LENGTH];

    if (!device)
        return fail(ERROR_INVALID_PARAMETER);
    instance_id(device, id);
    return copy_string(id, DeviceInstanceId, DeviceInstanceIdSize, RequiredSize);
}

/* Writes text as UTF-16 with its terminator (device paths and instance IDs are ASCII); returns its size */
static DWORD widen(const char *text, unsigned char *out)
{
    DWORD size = 0;

    do
    {
        out[size++] = (unsigned char)*text;
        out[size++] = 0;
    } while (*text++);
    return size;
}

/* Adds to events what a device's arrival or removal raises for one registration, in CM_NOTIFY_EVENT_DATA */
static void add_event(struct event **events, int *count, const struct registration *r, const struct device *device, int arrived)
{
    struct event event = { r->id, -1, 0, { 0 } };
    char id[MAX_PATH_LENGTH], filterId[200];

    memcpy(event.data, &r->filter.FilterType, 4);
    switch (r->filter.FilterType)
    {
    case CM_NOTIFY_FILTER_TYPE_DEVICEINTERFACE:
        if (of_class(device, &r->filter.u.ClassGuid))
        {
            event.action = arrived ? CM_NOTIFY_ACTION_DEVICEINTERFACEARRIVAL : CM_NOTIFY_ACTION_DEVICEINTERFACEREMOVAL;
            memcpy(event.data + 8, &r->filter.u.ClassGuid, 16);
            event.size = 24 + widen(device->path, event.data + 24);
        }
        break;

    case CM_NOTIFY_FILTER_TYPE_DEVICEHANDLE:
        if (!arrived && strcasecmp(device->path, r->handlePath) == 0)
        {
            int32_t nameOffset = -1;

            event.action = CM_NOTIFY_ACTION_DEVICEREMOVECOMPLETE;
            memcpy(event.data + 24, &nameOffset, 4);
            event.size = 32;
        }
        break;

    case CM_NOTIFY_FILTER_TYPE_DEVICEINSTANCE:
        for (int i = 0; i < 200; i++)
            filterId[i] = (char)r->filter.u.InstanceId[i];
        filterId[199] = 0;
        instance_id(device, id);
        if (strcasecmp(id, filterId) == 0)
        {
            event.action = arrived ? CM_NOTIFY_ACTION_DEVICEINSTANCESTARTED : CM_NOTIFY_ACTION_DEVICEINSTANCEREMOVED;
            event.size = 8 + widen(id, event.data + 8);
        }
        break;
    }
    if (event.action < 0)
        return;
    *events = realloc(*events, (size_t)(*count + 1) * sizeof **events);
    (*events)[(*count)++] = event;
}

/* Reads the device file about every 100 ms while a notification is registered and, for each change,
   calls back each registration whose filter it matches, in the order they were registered */
static void *poll_devices(void *unused)
{
    struct device_list present;

    for (;;)
    {
        struct event *events = NULL;
        int count = 0;

        usleep(100000);
        read_devices(&present);
        pthread_mutex_lock(&lock);
        if (!registrations)
        {
            polling = 0;
            pthread_mutex_unlock(&lock);
            return NULL;
        }
        for (struct registration *r = registrations; r; r = r->next)
        {
            for (int i = 0; i < r->seen.count; i++)
                if (!find_device(&present, r->seen.devices[i].path))
                    add_event(&events, &count, r, &r->seen.devices[i], 0);
            for (int i = 0; i < present.count; i++)
                if (!find_device(&r->seen, present.devices[i].path))
                    add_event(&events, &count, r, &present.devices[i], 1);
            r->seen = present;
        }
        for (int i = 0; i < count; i++)
        {
            struct registration *r = registrations;

            while (r && r->id != events[i].id)
                r = r->next;
            if (!r)
                continue;
            callingId = r->id;
            pthread_mutex_unlock(&lock);
            r->callback((HANDLE)events[i].id, r->context, events[i].action, events[i].data, events[i].size);
            pthread_mutex_lock(&lock);
            callingId = 0;
            pthread_cond_broadcast(&called);
        }
        pthread_mutex_unlock(&lock);
        free(events);
    }
}

DWORD CM_Register_Notification(const CM_NOTIFY_FILTER *pFilter, void *pContext, PCM_NOTIFY_CALLBACK pCallback, HANDLE *pNotifyContext)
{
    struct registration *r = calloc(1, sizeof *r), **link = &registrations;

    r->filter = *pFilter;
    r->callback = pCallback;
    r->context = pContext;
    read_devices(&r->seen);
    pthread_mutex_lock(&lock);
    if (pFilter->FilterType == CM_NOTIFY_FILTER_TYPE_DEVICEHANDLE)
    {
        intptr_t fd = (intptr_t)pFilter->u.hTarget;

        if (fd >= 0 && fd < MAX_HANDLES && opened[fd])
            snprintf(r->handlePath, sizeof r->handlePath, "%s", opened[fd]);
    }
    r->id = ++lastId;
    while (*link)
        link = &(*link)->next;
    *link = r;
    if (!polling)
    {
        polling = 1;
        pthread_create(&poller, NULL, poll_devices, NULL);
        pthread_detach(poller);
    }
    pthread_mutex_unlock(&lock);
    *pNotifyContext = (HANDLE)r->id;
    return CR_SUCCESS;
}

/* Waits for a callback of the registration that is running, unless that callback is the caller */
DWORD CM_Unregister_Notification(HANDLE NotifyContext)
{
    struct registration **link = &registrations, *r;

    pthread_mutex_lock(&lock);
    while (*link && (*link)->id != (uintptr_t)NotifyContext)
        link = &(*link)->next;
    r = *link;
    if (r)
    {
        *link = r->next;
        while (callingId == r->id && !pthread_equal(pthread_self(), poller))
            pthread_cond_wait(&called, &lock);
    }
    pthread_mutex_unlock(&lock);
    if (!r)
        return CR_INVALID_POINTER;
    free(r);
    return CR_SUCCESS;
}
