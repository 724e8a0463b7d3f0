/*
 * Stand-in for STDFUFiles.dll, the DfuSe file library of the ST DFU tools.
 * Reads and writes real DfuSe .dfu files: the "DfuSe" prefix, the "Target" prefixes (alternate,
 * name) with their elements (address, size, data) and the suffix (bcdDevice, product, vendor,
 * "UFD", CRC). Images live in memory; handles are small indexes, never reused, so that they fit
 * the uint handles of the callers on 64-bit.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "dfuse.h"

#define STDFUFILES_NOERROR 0x12340000u
#define STDFUFILES_ERROR_OFFSET 0x12346000u
#define STDFUFILES_BADSUFFIX (STDFUFILES_ERROR_OFFSET + 0x02)
#define STDFUFILES_UNABLETOOPENFILE (STDFUFILES_ERROR_OFFSET + 0x03)
#define STDFUFILES_BADFORMAT (STDFUFILES_ERROR_OFFSET + 0x05)
#define STDFUFILES_BADPARAMETER (STDFUFILES_ERROR_OFFSET + 0x08)


typedef struct { uint8_t alt; char name[256]; uint32_t count; DFUIMAGEELEMENT *elems; } Image;
typedef struct { char *path; uint16_t vid, pid, bcd; uint32_t count; Image **targets; } DfuFile;

/* Slot 0 is never used, so handle 0 means none. */
static void *images[1 << 16], *files[1 << 12];
static uint32_t nimages = 1, nfiles = 1;

static uint32_t put(void **table, uint32_t *n, uint32_t max, void *p)
{
    if (*n >= max) return 0;
    table[*n] = p;
    return (*n)++;
}

static Image *image(uint32_t h) { return h > 0 && h < nimages ? images[h] : NULL; }
static DfuFile *dfufile(uint32_t h) { return h > 0 && h < nfiles ? files[h] : NULL; }

static uint32_t rd32(const uint8_t *p) { return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24; }
static void wr32(uint8_t *p, uint32_t v) { p[0] = v; p[1] = v >> 8; p[2] = v >> 16; p[3] = v >> 24; }

static uint32_t crc32_raw(const uint8_t *p, size_t n)
{
    uint32_t crc = 0xFFFFFFFFu;
    while (n--) {
        crc ^= *p++;
        for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & -(crc & 1));
    }
    return crc;
}

static void add_element(Image *im, uint32_t addr, uint32_t len, const uint8_t *data)
{
    im->elems = realloc(im->elems, (im->count + 1) * sizeof(DFUIMAGEELEMENT));
    DFUIMAGEELEMENT *e = &im->elems[im->count++];
    e->dwAddress = addr;
    e->dwDataLength = len;
    e->Data = malloc(len ? len : 1);
    if (data) memcpy(e->Data, data, len); else memset(e->Data, 0xFF, len);
}

static Image *copy_image(const Image *src)
{
    Image *im = calloc(1, sizeof(Image));
    im->alt = src->alt;
    memcpy(im->name, src->name, sizeof im->name);
    for (uint32_t i = 0; i < src->count; i++)
        add_element(im, src->elems[i].dwAddress, src->elems[i].dwDataLength, src->elems[i].Data);
    return im;
}

static void free_image(Image *im)
{
    for (uint32_t i = 0; i < im->count; i++) free(im->elems[i].Data);
    free(im->elems);
    free(im);
}

/* Writes prefix, targets and suffix of the file. */
static uint32_t write_file(DfuFile *f)
{
    size_t size = 11;
    for (uint32_t t = 0; t < f->count; t++) {
        size += 274;
        for (uint32_t i = 0; i < f->targets[t]->count; i++) size += 8 + f->targets[t]->elems[i].dwDataLength;
    }
    uint8_t *buf = calloc(1, size + 16), *p = buf + 11;
    memcpy(buf, "DfuSe\x01", 6);
    wr32(buf + 6, size);
    buf[10] = f->count;
    for (uint32_t t = 0; t < f->count; t++) {
        Image *im = f->targets[t];
        uint8_t *tp = p;
        memcpy(p, "Target", 6);
        p[6] = im->alt;
        wr32(p + 7, im->name[0] != 0);
        strncpy((char *)p + 11, im->name, 254);
        p += 274;
        for (uint32_t i = 0; i < im->count; i++) {
            wr32(p, im->elems[i].dwAddress);
            wr32(p + 4, im->elems[i].dwDataLength);
            memcpy(p + 8, im->elems[i].Data, im->elems[i].dwDataLength);
            p += 8 + im->elems[i].dwDataLength;
        }
        wr32(tp + 266, (uint32_t)(p - tp - 274));
        wr32(tp + 270, im->count);
    }
    p[0] = f->bcd; p[1] = f->bcd >> 8; p[2] = f->pid; p[3] = f->pid >> 8;
    p[4] = f->vid; p[5] = f->vid >> 8; p[6] = 0x1A; p[7] = 0x01;
    memcpy(p + 8, "UFD", 3);
    p[11] = 16;
    wr32(p + 12, crc32_raw(buf, size + 12));
    FILE *fp = fopen(f->path, "wb");
    size_t done = fp ? fwrite(buf, 1, size + 16, fp) : 0;
    if (fp) fclose(fp);
    free(buf);
    return done == size + 16 ? STDFUFILES_NOERROR : STDFUFILES_UNABLETOOPENFILE;
}

uint32_t STDFUFILES_OpenExistingDFUFile(const char *path, uint32_t *phFile, uint16_t *pVid, uint16_t *pPid,
                                        uint16_t *pBcd, uint8_t *pNbImages)
{
    FILE *fp = fopen(path, "rb");
    if (!fp) return STDFUFILES_UNABLETOOPENFILE;
    fseek(fp, 0, SEEK_END);
    long n = ftell(fp);
    fseek(fp, 0, SEEK_SET);
    uint8_t *buf = malloc(n > 0 ? n : 1);
    n = fread(buf, 1, n, fp);
    fclose(fp);

    uint32_t err = STDFUFILES_NOERROR;
    const uint8_t *s = buf + n - 16;
    if (n < 27 || memcmp(s + 8, "UFD", 3) != 0 || s[11] != 16 || rd32(s + 12) != crc32_raw(buf, n - 4))
        err = STDFUFILES_BADSUFFIX;
    else if (memcmp(buf, "DfuSe", 5) != 0 || rd32(buf + 6) != (uint32_t)(n - 16))
        err = STDFUFILES_BADFORMAT;
    DfuFile *f = calloc(1, sizeof(DfuFile));
    const uint8_t *p = buf + 11, *end = buf + n - 16;
    for (uint32_t t = 0; err == STDFUFILES_NOERROR && t < buf[10]; t++) {
        if (p + 274 > end || memcmp(p, "Target", 6) != 0) { err = STDFUFILES_BADFORMAT; break; }
        Image *im = calloc(1, sizeof(Image));
        im->alt = p[6];
        if (rd32(p + 7)) memcpy(im->name, p + 11, 255);
        uint32_t count = rd32(p + 270);
        p += 274;
        f->targets = realloc(f->targets, (f->count + 1) * sizeof(Image *));
        f->targets[f->count++] = im;
        for (uint32_t i = 0; i < count; i++) {
            if (p + 8 > end || rd32(p + 4) > (uint32_t)(end - p - 8)) { err = STDFUFILES_BADFORMAT; break; }
            add_element(im, rd32(p), rd32(p + 4), p + 8);
            p += 8 + rd32(p + 4);
        }
    }
    if (err == STDFUFILES_NOERROR) {
        f->bcd = s[0] | s[1] << 8; f->pid = s[2] | s[3] << 8; f->vid = s[4] | s[5] << 8;
        f->path = strdup(path);
        *phFile = put(files, &nfiles, 1 << 12, f);
        if (pVid) *pVid = f->vid;
        if (pPid) *pPid = f->pid;
        if (pBcd) *pBcd = f->bcd;
        if (pNbImages) *pNbImages = f->count;
    } else {
        for (uint32_t t = 0; t < f->count; t++) free_image(f->targets[t]);
        free(f->targets);
        free(f);
    }
    free(buf);
    return err;
}

uint32_t STDFUFILES_CreateNewDFUFile(const char *path, uint32_t *phFile, uint16_t vid, uint16_t pid, uint16_t bcd)
{
    DfuFile *f = calloc(1, sizeof(DfuFile));
    f->path = strdup(path);
    f->vid = vid; f->pid = pid; f->bcd = bcd;
    uint32_t err = write_file(f);
    *phFile = err == STDFUFILES_NOERROR ? put(files, &nfiles, 1 << 12, f) : 0;
    return err;
}

/* Adds a copy of the image as the next target of the file and rewrites the file. */
uint32_t STDFUFILES_AppendImageToDFUFile(uint32_t hFile, uint32_t hImage)
{
    DfuFile *f = dfufile(hFile);
    Image *im = image(hImage);
    if (!f || !im) return STDFUFILES_BADPARAMETER;
    f->targets = realloc(f->targets, (f->count + 1) * sizeof(Image *));
    f->targets[f->count++] = copy_image(im);
    return write_file(f);
}

uint32_t STDFUFILES_CloseDFUFile(uint32_t hFile)
{
    DfuFile *f = dfufile(hFile);
    if (!f) return STDFUFILES_BADPARAMETER;
    for (uint32_t t = 0; t < f->count; t++) free_image(f->targets[t]);
    free(f->targets);
    free(f->path);
    free(f);
    files[hFile] = NULL;
    return STDFUFILES_NOERROR;
}

uint32_t STDFUFILES_ReadImageFromDFUFile(uint32_t hFile, int rank, uint32_t *pImage)
{
    DfuFile *f = dfufile(hFile);
    if (!f || rank < 0 || (uint32_t)rank >= f->count) return STDFUFILES_BADPARAMETER;
    *pImage = put(images, &nimages, 1 << 16, copy_image(f->targets[rank]));
    return STDFUFILES_NOERROR;
}

uint32_t STDFUFILES_CreateImage(uint32_t *pHandle, uint8_t alt)
{
    Image *im = calloc(1, sizeof(Image));
    im->alt = alt;
    *pHandle = put(images, &nimages, 1 << 16, im);
    return STDFUFILES_NOERROR;
}

/* An empty image of the mapping's alternate with one element, erased, per sector. */
uint32_t STDFUFILES_CreateImageFromMapping(uint32_t *pHandle, MAPPING *pMapping)
{
    if (!pMapping) return STDFUFILES_BADPARAMETER;
    STDFUFILES_CreateImage(pHandle, pMapping->nAlternate);
    for (uint32_t i = 0; i < pMapping->NbSectors; i++)
        add_element(image(*pHandle), pMapping->pSectors[i].dwStartAddress, pMapping->pSectors[i].dwSectorSize, NULL);
    return STDFUFILES_NOERROR;
}

uint32_t STDFUFILES_DuplicateImage(uint32_t src, uint32_t *pDst)
{
    Image *im = image(src);
    if (!im) return STDFUFILES_BADPARAMETER;
    *pDst = put(images, &nimages, 1 << 16, copy_image(im));
    return STDFUFILES_NOERROR;
}

/* Keeps the parts of the elements that lie in the sectors of the mapping marked for the operation
 * (all of them when none is marked); with no mapping the image stays as it is. */
uint32_t STDFUFILES_FilterImageForOperation(uint32_t handle, MAPPING *pMapping, uint32_t operation, int truncateLeadFF)
{
    Image *im = image(handle);
    if (!im) return STDFUFILES_BADPARAMETER;
    if (!pMapping) return STDFUFILES_NOERROR;
    int marked = 0;
    for (uint32_t s = 0; s < pMapping->NbSectors; s++) marked |= pMapping->pSectors[s].UseForOperation;
    Image *out = calloc(1, sizeof(Image));
    for (uint32_t i = 0; i < im->count; i++) {
        DFUIMAGEELEMENT *e = &im->elems[i];
        for (uint32_t s = 0; s < pMapping->NbSectors; s++) {
            MAPPINGSECTOR *sec = &pMapping->pSectors[s];
            uint64_t lo = e->dwAddress > sec->dwStartAddress ? e->dwAddress : sec->dwStartAddress;
            uint64_t hi1 = (uint64_t)e->dwAddress + e->dwDataLength, hi2 = (uint64_t)sec->dwStartAddress + sec->dwSectorSize;
            uint64_t hi = hi1 < hi2 ? hi1 : hi2;
            if ((sec->UseForOperation || !marked) && lo < hi) {
                if (out->count && out->elems[out->count - 1].dwAddress + out->elems[out->count - 1].dwDataLength == lo) {
                    DFUIMAGEELEMENT *last = &out->elems[out->count - 1];
                    last->Data = realloc(last->Data, last->dwDataLength + (hi - lo));
                    memcpy(last->Data + last->dwDataLength, e->Data + (lo - e->dwAddress), hi - lo);
                    last->dwDataLength += hi - lo;
                } else {
                    add_element(out, lo, hi - lo, e->Data + (lo - e->dwAddress));
                }
            }
        }
    }
    for (uint32_t i = 0; i < im->count; i++) free(im->elems[i].Data);
    free(im->elems);
    im->elems = out->elems;
    im->count = out->count;
    free(out);
    return STDFUFILES_NOERROR;
}

uint32_t STDFUFILES_DestroyImageElement(uint32_t handle, uint16_t rank)
{
    Image *im = image(handle);
    if (!im || rank >= im->count) return STDFUFILES_BADPARAMETER;
    free(im->elems[rank].Data);
    memmove(&im->elems[rank], &im->elems[rank + 1], (im->count - rank - 1) * sizeof(DFUIMAGEELEMENT));
    im->count--;
    return STDFUFILES_NOERROR;
}

uint32_t STDFUFILES_DestroyImage(uint32_t *pHandle)
{
    Image *im = image(*pHandle);
    if (!im) return STDFUFILES_BADPARAMETER;
    free_image(im);
    images[*pHandle] = NULL;
    *pHandle = 0;
    return STDFUFILES_NOERROR;
}

uint32_t STDFUFILES_GetImageAlternate(uint32_t handle, uint8_t *pAlternate)
{
    Image *im = image(handle);
    if (!im) return STDFUFILES_BADPARAMETER;
    *pAlternate = im->alt;
    return STDFUFILES_NOERROR;
}

uint32_t STDFUFILES_GetImageNbElement(uint32_t handle, uint32_t *pNbElements)
{
    Image *im = image(handle);
    if (!im) return STDFUFILES_BADPARAMETER;
    *pNbElements = im->count;
    return STDFUFILES_NOERROR;
}

/* With Data NULL only the address and length are returned, else the whole data is also copied to
 * Data, which the caller sized from an earlier call. */
uint32_t STDFUFILES_GetImageElement(uint32_t handle, uint32_t rank, DFUIMAGEELEMENT *pElement)
{
    Image *im = image(handle);
    if (!im || rank >= im->count) return STDFUFILES_BADPARAMETER;
    pElement->dwAddress = im->elems[rank].dwAddress;
    pElement->dwDataLength = im->elems[rank].dwDataLength;
    if (pElement->Data) memcpy(pElement->Data, im->elems[rank].Data, im->elems[rank].dwDataLength);
    return STDFUFILES_NOERROR;
}

/* Replaces (bInsert 0) or inserts the element at rank; a rank past the end appends it. */
uint32_t STDFUFILES_SetImageElement(uint32_t handle, uint32_t rank, int bInsert, DFUIMAGEELEMENT element)
{
    Image *im = image(handle);
    if (!im) return STDFUFILES_BADPARAMETER;
    if (rank >= im->count) {
        add_element(im, element.dwAddress, element.dwDataLength, element.Data);
        return STDFUFILES_NOERROR;
    }
    if (bInsert) {
        add_element(im, element.dwAddress, element.dwDataLength, element.Data);
        DFUIMAGEELEMENT e = im->elems[im->count - 1];
        memmove(&im->elems[rank + 1], &im->elems[rank], (im->count - 1 - rank) * sizeof(DFUIMAGEELEMENT));
        im->elems[rank] = e;
        return STDFUFILES_NOERROR;
    }
    DFUIMAGEELEMENT *e = &im->elems[rank];
    e->Data = realloc(e->Data, element.dwDataLength ? element.dwDataLength : 1);
    memcpy(e->Data, element.Data, element.dwDataLength);
    e->dwAddress = element.dwAddress;
    e->dwDataLength = element.dwDataLength;
    return STDFUFILES_NOERROR;
}

uint32_t STDFUFILES_GetImageName(uint32_t handle, char *name)
{
    Image *im = image(handle);
    if (!im) return STDFUFILES_BADPARAMETER;
    strcpy(name, im->name);
    return STDFUFILES_NOERROR;
}

uint32_t STDFUFILES_SetImageName(uint32_t handle, const char *name)
{
    Image *im = image(handle);
    if (!im) return STDFUFILES_BADPARAMETER;
    strncpy(im->name, name, 254);
    return STDFUFILES_NOERROR;
}

uint32_t STDFUFILES_GetImageSize(uint32_t handle)
{
    Image *im = image(handle);
    uint32_t size = 0;
    for (uint32_t i = 0; im && i < im->count; i++) size += im->elems[i].dwDataLength;
    return size;
}
