/*
 * Stand-in for STDFUPRT.dll, the DfuSe protocol library of the ST DFU tools: runs the erase,
 * download (upgrade), upload, detach and return operations on the simulated DFU device of the
 * STDFU stand-in (libSTDFU.so), on images of the STDFUFiles stand-in (libSTDFUFiles.so), both
 * found beside this library. An operation advances one half on every status query: 50 %, then
 * 100 % with its work done. A device that goes away ends the operation with STDFUPRT_DFUERROR.
 * Operation codes are small indexes, never reused.
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include "dfuse.h"

#define STDFUPRT_NOERROR 0x12340000u
#define STDFUPRT_ERROR_OFFSET 0x12350000u
#define STDFUPRT_BADPARAMETER (STDFUPRT_ERROR_OFFSET + 0x8)
#define STDFUPRT_UNEXPECTEDERROR (STDFUPRT_ERROR_OFFSET + 0xA)
#define STDFUPRT_DFUERROR (STDFUPRT_ERROR_OFFSET + 0xB)

enum { OPERATION_DETACH, OPERATION_RETURN, OPERATION_UPLOAD, OPERATION_ERASE, OPERATION_UPGRADE };


#pragma pack(push, 1)
typedef struct {
    uint8_t DfuGUID[16], AppGUID[16];
    int32_t Operation;
    uint32_t bDontSendFFTransfersForUpgrade, hImage;
    char szDevLink[260];
    uint32_t dwTag;
    uint8_t Percent;
    uint16_t wTransferSize;
    uint8_t LastDFUStatus[6];
    int32_t CurrentRequest;
    uint32_t CurrentNBlock, CurrentLength, CurrentAddress, CurrentImageElement, ErrorCode, hDevice;
} DFUThreadContext;
#pragma pack(pop)

static struct {
    uint8_t *(*flash)(uint32_t, uint32_t);
    void (*layout)(uint32_t *, uint32_t *, uint32_t *);
    int (*present)(void), (*flaw)(void);
    uint32_t (*nbElement)(uint32_t, uint32_t *);
    uint32_t (*getElement)(uint32_t, uint32_t, DFUIMAGEELEMENT *);
    uint32_t (*setElement)(uint32_t, uint32_t, int, DFUIMAGEELEMENT);
    uint32_t (*destroy)(uint32_t *);
} lib;

static DFUThreadContext *ops[1 << 12];
static uint32_t nops = 1;

static void *open_beside(const char *name)
{
    Dl_info info;
    char path[4096];
    dladdr((void *)open_beside, &info);
    strncpy(path, info.dli_fname, sizeof path - 64);
    char *slash = strrchr(path, '/');
    strcpy(slash ? slash + 1 : path, name);
    return dlopen(path, RTLD_NOW);
}

static int bind(void)
{
    if (lib.destroy) return 1;
    void *dfu = open_beside("libSTDFU.so"), *files = open_beside("libSTDFUFiles.so");
    if (!dfu || !files) return 0;
    lib.flash = dlsym(dfu, "stdfusim_flash");
    lib.layout = dlsym(dfu, "stdfusim_layout");
    lib.present = dlsym(dfu, "stdfusim_present");
    lib.flaw = dlsym(dfu, "stdfusim_flaw");
    lib.nbElement = dlsym(files, "STDFUFILES_GetImageNbElement");
    lib.getElement = dlsym(files, "STDFUFILES_GetImageElement");
    lib.setElement = dlsym(files, "STDFUFILES_SetImageElement");
    lib.destroy = dlsym(files, "STDFUFILES_DestroyImage");
    return 1;
}

uint32_t STDFUPRT_CreateMappingFromDevice(const char *devLink, MAPPING **ppMapping, uint32_t *pNbAlternates)
{
    uint32_t base, size, sector;
    if (!bind() || !lib.present()) return STDFUPRT_UNEXPECTEDERROR;
    lib.layout(&base, &size, &sector);
    MAPPING *map = calloc(2, sizeof(MAPPING));
    map[0].Name = strdup("Internal Flash");
    map[0].NbSectors = size / sector;
    map[0].pSectors = calloc(map[0].NbSectors, sizeof(MAPPINGSECTOR));
    for (uint32_t i = 0; i < map[0].NbSectors; i++) {
        map[0].pSectors[i].dwStartAddress = map[0].pSectors[i].dwAliasedAddress = base + i * sector;
        map[0].pSectors[i].dwSectorIndex = i;
        map[0].pSectors[i].dwSectorSize = sector;
        map[0].pSectors[i].bSectorType = 7;
        map[0].pSectors[i].UseForOperation = 1;
    }
    map[1].nAlternate = 1;
    map[1].Name = strdup("Commands");
    *ppMapping = map;
    *pNbAlternates = 2;
    return STDFUPRT_NOERROR;
}

uint32_t STDFUPRT_DestroyMapping(MAPPING **ppMapping)
{
    for (int a = 0; *ppMapping && a < 2; a++) {
        free((*ppMapping)[a].Name);
        free((*ppMapping)[a].pSectors);
    }
    free(*ppMapping);
    *ppMapping = NULL;
    return STDFUPRT_NOERROR;
}

uint32_t STDFUPRT_LaunchOperation(DFUThreadContext *pContext, uint32_t *pOperation)
{
    uint32_t n;
    if (!bind()) return STDFUPRT_UNEXPECTEDERROR;
    if (pContext->Operation < OPERATION_DETACH || pContext->Operation > OPERATION_UPGRADE) return STDFUPRT_BADPARAMETER;
    if (pContext->Operation >= OPERATION_UPLOAD && lib.nbElement(pContext->hImage, &n) != STDFUPRT_NOERROR)
        return STDFUPRT_BADPARAMETER;
    if (!lib.present()) return STDFUPRT_DFUERROR;
    if (nops >= 1 << 12) return STDFUPRT_UNEXPECTEDERROR;
    DFUThreadContext *op = malloc(sizeof *op);
    *op = *pContext;
    op->Percent = 0;
    op->ErrorCode = STDFUPRT_NOERROR;
    ops[nops] = op;
    *pOperation = nops++;
    return STDFUPRT_NOERROR;
}

/* Erases, writes or reads back every element of the operation's image; 0 when one lies outside
 * the flash. */
static int run(DFUThreadContext *op)
{
    uint32_t n = 0, base, size, sector;
    lib.layout(&base, &size, &sector);
    lib.nbElement(op->hImage, &n);
    for (uint32_t i = 0; i < n; i++) {
        DFUIMAGEELEMENT e = { 0, 0, NULL };
        lib.getElement(op->hImage, i, &e);
        uint8_t *data = malloc(e.dwDataLength ? e.dwDataLength : 1);
        e.Data = data;
        lib.getElement(op->hImage, i, &e);
        uint8_t *flash = lib.flash(e.dwAddress, e.dwDataLength);
        if (flash && op->Operation == OPERATION_ERASE) {
            uint32_t from = (e.dwAddress - base) / sector * sector + base;
            uint32_t to = (e.dwAddress - base + e.dwDataLength + sector - 1) / sector * sector + base;
            memset(lib.flash(from, to - from), 0xFF, to - from);
        } else if (flash && op->Operation == OPERATION_UPGRADE) {
            memcpy(flash, data, e.dwDataLength);
            if (lib.flaw() && e.dwDataLength) flash[e.dwDataLength / 2] = 0xFF;
        } else if (flash && op->Operation == OPERATION_UPLOAD) {
            memcpy(data, flash, e.dwDataLength);
            lib.setElement(op->hImage, i, 0, e);
        }
        free(data);
        if (!flash) return 0;
        op->CurrentImageElement = i;
        op->CurrentAddress = e.dwAddress + e.dwDataLength;
        op->CurrentLength += e.dwDataLength;
    }
    return 1;
}

uint32_t STDFUPRT_GetOperationStatus(uint32_t code, DFUThreadContext *pContext)
{
    DFUThreadContext *op = code < nops ? ops[code] : NULL;
    if (!op) {
        memset(pContext, 0, sizeof *pContext);
        pContext->ErrorCode = STDFUPRT_BADPARAMETER;
        return STDFUPRT_BADPARAMETER;
    }
    if (op->ErrorCode == STDFUPRT_NOERROR && op->Percent < 100) {
        if (!lib.present()) {
            op->ErrorCode = STDFUPRT_DFUERROR;
        } else if (op->Percent == 0) {
            op->Percent = 50;
        } else if (op->Operation >= OPERATION_UPLOAD && !run(op)) {
            op->ErrorCode = STDFUPRT_DFUERROR;
        } else {
            op->Percent = 100;
        }
    }
    *pContext = *op;
    return STDFUPRT_NOERROR;
}

/* Ends the operation; a download's image belongs to the operation and is destroyed with it. */
uint32_t STDFUPRT_StopOperation(uint32_t code, DFUThreadContext *pLastContext)
{
    DFUThreadContext *op = code < nops ? ops[code] : NULL;
    if (!op) return STDFUPRT_BADPARAMETER;
    *pLastContext = *op;
    if (op->Operation == OPERATION_UPGRADE) lib.destroy(&op->hImage);
    free(op);
    ops[code] = NULL;
    return STDFUPRT_NOERROR;
}
