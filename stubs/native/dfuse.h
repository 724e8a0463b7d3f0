/* Types shared by the DfuSe stand-ins (STDFUFiles.c, STDFUPRT.c), laid out as the callers declare them. */
#include <stdint.h>

typedef struct { uint32_t dwAddress; uint32_t dwDataLength; uint8_t *Data; } DFUIMAGEELEMENT;
typedef struct {
    uint32_t dwStartAddress, dwAliasedAddress, dwSectorIndex, dwSectorSize;
    uint8_t bSectorType; uint8_t UseForOperation;
} MAPPINGSECTOR;
typedef struct { uint8_t nAlternate; char *Name; uint32_t NbSectors; MAPPINGSECTOR *pSectors; } MAPPING;
