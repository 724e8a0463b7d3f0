/*
 * Stand-in for STDFU.dll, the ST DFU driver library, and for the DFU device behind it: one simulated
 * DfuSe device held in memory. The file named by the environment variable STDFU_DEVICE describes it,
 * one key=value a line; the device is present while that file exists:
 *   name=TOUCH     product name         dfu=2.10   DFU version (2.10 = Rev 2.1, 2.0 = Rev 2.0)
 *   app=7.18       application version (absent: unnamed device)
 *   slaves=2       slaves behind a Rev 2.1 master
 *   flaw=1         a flash byte that keeps its erased value (verify then fails)
 *   error=1        the device stays in dfuERROR: CLRSTATUS does not end it and UPLOAD stalls
 * It answers status/state (dfuIDLE), DNLOAD block 0 commands (address pointer, SETDFUMODE,
 * SELECTSLAVE, SETSLAVESNUM, FINALIZE, RESET) and UPLOAD of block 1 ("VER" + DFU version + app
 * version + name, each version as the characters '0' + major, '0' + minor) and block 2 (slave
 * inventory: configured count, found count, slave ids).
 * The flash of the master and of each slave is exported to the STDFUPRT stand-in (stdfusim_*).
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define STDFU_NOERROR 0x12340000u
#define STDFU_BADPARAMETER (STDFU_NOERROR + 0x2)
#define STDFU_OPENDRIVERERROR (STDFU_NOERROR + 0x5)
#define STDFU_ERRORWHILEREADING (STDFU_NOERROR + 0xD)

#define FLASH_BASE 0x08000000u
#define FLASH_SIZE 0x00040000u
#define SECTOR_SIZE 0x800u
#define TARGETS 17 /* the master, then slaves 0..15 */

typedef struct { uint8_t bStatus, dummy1, dummy2, dummy3, bState, iString; } DFUSTATUS;
typedef struct {
    uint8_t bLength, bDescriptorType, bcdUSB, bDeviceClass, bDeviceSubClass, bDeviceProtocol, bMaxPacketSize0;
    uint16_t idVendor, idProduct, bcdDevice;
    uint8_t iManufacturer, iProduct, iSerialNumber, bNumConfigurations;
} USB_DEVICE_DESCRIPTOR;

static struct {
    char path[1024];
    char name[64];
    int named, slaves, flaw, error, scan, target, alt;
    unsigned dfuMajor, dfuMinor, dfu;
    uint8_t major[TARGETS], minor[TARGETS];
    uint8_t *flash[TARGETS];
} dev;

static int present(void)
{
    const char *path = getenv("STDFU_DEVICE");
    struct stat st;
    return path && stat(path, &st) == 0;
}

/* Loads the device description when the setting names another file than the one loaded. */
static int load(void)
{
    const char *path = getenv("STDFU_DEVICE");
    if (!present()) return 0;
    if (strcmp(path, dev.path) == 0) return 1;
    for (int t = 0; t < TARGETS; t++) free(dev.flash[t]);
    memset(&dev, 0, sizeof dev);
    strncpy(dev.path, path, sizeof dev.path - 1);
    dev.dfuMajor = 2;
    dev.dfuMinor = 10;
    dev.scan = 16;
    dev.target = -1;
    FILE *fp = fopen(path, "r");
    char line[256];
    unsigned a, b;
    while (fp && fgets(line, sizeof line, fp)) {
        line[strcspn(line, "\r\n")] = 0;
        if (strncmp(line, "name=", 5) == 0) strncpy(dev.name, line + 5, sizeof dev.name - 1);
        else if (sscanf(line, "dfu=%u.%u", &dev.dfuMajor, &dev.dfuMinor) == 2) continue;
        else if (sscanf(line, "app=%u.%u", &a, &b) == 2) {
            dev.named = 1;
            for (int t = 0; t < TARGETS; t++) { dev.major[t] = a; dev.minor[t] = b; }
        }
        else if (sscanf(line, "slaves=%d", &dev.slaves) == 1) continue;
        else if (sscanf(line, "flaw=%d", &dev.flaw) == 1) continue;
        else if (sscanf(line, "error=%d", &dev.error) == 1) continue;
    }
    if (fp) fclose(fp);
    dev.dfu = dev.dfuMajor * 100 + dev.dfuMinor;
    return 1;
}

/* Exported to STDFUPRT: the flash of the selected target at addr, or NULL outside of it. */
uint8_t *stdfusim_flash(uint32_t addr, uint32_t len)
{
    if (!load() || addr < FLASH_BASE || len > FLASH_SIZE || addr - FLASH_BASE > FLASH_SIZE - len) return NULL;
    int t = dev.target + 1;
    if (!dev.flash[t]) {
        dev.flash[t] = malloc(FLASH_SIZE);
        memset(dev.flash[t], 0xFF, FLASH_SIZE);
    }
    return dev.flash[t] + (addr - FLASH_BASE);
}

/* Exported to STDFUPRT: the flash layout and whether a byte stays erased. */
void stdfusim_layout(uint32_t *base, uint32_t *size, uint32_t *sector) { *base = FLASH_BASE; *size = FLASH_SIZE; *sector = SECTOR_SIZE; }
int stdfusim_present(void) { return load(); }
int stdfusim_flaw(void) { return load() && dev.flaw; }

uint32_t STDFU_Open(const char *path, uint32_t *phDevice)
{
    if (!path || !load()) return STDFU_OPENDRIVERERROR;
    *phDevice = 1;
    return STDFU_NOERROR;
}

uint32_t STDFU_Close(uint32_t *phDevice)
{
    *phDevice = 0;
    return STDFU_NOERROR;
}

uint32_t STDFU_GetDeviceDescriptor(uint32_t *phDevice, USB_DEVICE_DESCRIPTOR *pDesc)
{
    if (!load()) return STDFU_OPENDRIVERERROR;
    memset(pDesc, 0, sizeof *pDesc);
    pDesc->bLength = 18;
    pDesc->bDescriptorType = 1;
    pDesc->idVendor = 0x0483;
    pDesc->idProduct = 0xDF11;
    pDesc->bcdDevice = 0x2200;
    pDesc->bNumConfigurations = 1;
    return STDFU_NOERROR;
}

uint32_t STDFU_SelectCurrentConfiguration(uint32_t *phDevice, uint32_t config, uint32_t intf, uint32_t alt)
{
    if (!load()) return STDFU_OPENDRIVERERROR;
    if (alt > 1) return STDFU_BADPARAMETER;
    dev.alt = alt;
    return STDFU_NOERROR;
}

uint32_t STDFU_Getstatus(uint32_t *phDevice, DFUSTATUS *pStatus)
{
    memset(pStatus, 0, sizeof *pStatus);
    pStatus->bState = 2; /* dfuIDLE: every request completes at once */
    if (load() && dev.error) pStatus->bState = 10; /* dfuERROR */
    return load() ? STDFU_NOERROR : STDFU_OPENDRIVERERROR;
}

uint32_t STDFU_Clrstatus(uint32_t *phDevice)
{
    return load() ? STDFU_NOERROR : STDFU_OPENDRIVERERROR;
}

uint32_t STDFU_Dnload(uint32_t *phDevice, uint8_t *buf, uint32_t n, uint16_t block)
{
    if (!load()) return STDFU_OPENDRIVERERROR;
    if (block != 0 || n == 0) return STDFU_BADPARAMETER;
    int slave = dev.dfu >= 210 && n >= 2 && buf[1] < dev.slaves && buf[1] < dev.scan;
    switch (buf[0]) {
    case 0x21: /* set address pointer */
        return STDFU_NOERROR;
    case 0x33: /* SETDFUMODE: master, or 0x11 + size + slave id */
        if (dev.dfu < 210) return STDFU_BADPARAMETER;
        if (n >= 7 && buf[1] == 0x11) {
            if (buf[6] >= dev.slaves) return STDFU_BADPARAMETER;
            dev.target = buf[6];
        } else {
            dev.target = -1;
        }
        return STDFU_NOERROR;
    case 0x36: /* SELECTSLAVE */
        if (!slave) return STDFU_BADPARAMETER;
        dev.target = buf[1];
        return STDFU_NOERROR;
    case 0x37: /* SETSLAVESNUM */
        if (dev.dfu < 210 || n < 2) return STDFU_BADPARAMETER;
        dev.scan = buf[1];
        return STDFU_NOERROR;
    case 0x34: /* FINALIZE: stores the new version of the selected target */
        if (dev.dfu < 210 || n < 3) return STDFU_BADPARAMETER;
        dev.major[dev.target + 1] = buf[1];
        dev.minor[dev.target + 1] = buf[2];
        if (dev.target < 0) dev.named = 1;
        return STDFU_NOERROR;
    case 0x35: /* RESET */
        dev.target = -1;
        return STDFU_NOERROR;
    default:
        return STDFU_BADPARAMETER;
    }
}

uint32_t STDFU_Upload(uint32_t *phDevice, uint8_t *buf, uint32_t n, uint16_t block)
{
    if (!load()) return STDFU_OPENDRIVERERROR;
    if (dev.alt != 1 || n < 8 || dev.error) return STDFU_ERRORWHILEREADING;
    memset(buf, 0, n);
    if (block == 1) {
        snprintf((char *)buf, n, "VER%c%c", '0' + dev.dfuMajor, '0' + dev.dfuMinor);
        buf[5] = dev.named ? '0' + dev.major[0] : 0xFF;
        buf[6] = dev.named ? '0' + dev.minor[0] : 0xFF;
        strncpy((char *)buf + 7, dev.name, n - 8);
        return STDFU_NOERROR;
    }
    if (block == 2 && dev.dfu >= 210) {
        int found = dev.slaves < dev.scan ? dev.slaves : dev.scan;
        buf[0] = dev.scan;
        buf[1] = found;
        for (int i = 0; i < found && i + 2 < (int)n; i++) buf[i + 2] = i;
        return STDFU_NOERROR;
    }
    return STDFU_ERRORWHILEREADING;
}
