/*
 * Stand-in for the user32.dll call of the upgrade engine: RegisterDeviceNotification. It records
 * the window and the device interface class asked for and hands out a small notification handle;
 * nothing here sends WM_DEVICECHANGE.
 */
#include <stdint.h>
#include <string.h>

#define DBT_DEVTYP_DEVICEINTERFACE 5

typedef struct {
    uint32_t dbcc_size, dbcc_devicetype, dbcc_reserved;
    uint8_t dbcc_classguid[16];
} DEV_BROADCAST_DEVICEINTERFACE;

static struct { void *window; uint8_t guid[16]; } registrations[256];
static int count;

void *RegisterDeviceNotification(void *hRecipient, DEV_BROADCAST_DEVICEINTERFACE *filter, uint32_t flags)
{
    if (!filter || filter->dbcc_devicetype != DBT_DEVTYP_DEVICEINTERFACE || count >= 255) return 0;
    registrations[++count].window = hRecipient;
    memcpy(registrations[count].guid, filter->dbcc_classguid, 16);
    return (void *)(intptr_t)count;
}
