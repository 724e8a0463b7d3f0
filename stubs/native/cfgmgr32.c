/*
 * Stand-in for Windows' cfgmgr32.dll, the configuration manager of the device manager
 * (built by Native.targets into libcfgmgr32.so, which Mono loads for "cfgmgr32.dll").
 *
 * Only the root of the device tree is known: CM_Locate_DevNode finds it for a null or empty
 * device ID. CM_Reenumerate_DevNode rescans it and returns CR_SUCCESS, or the configuration
 * manager code held by the environment variable CFGMGR32_REENUMERATE_RESULT
 * (decimal, or hex with 0x), so a test can make the rescan fail.
 */
#include <stdint.h>
#include <stdlib.h>

typedef uint32_t CONFIGRET;
typedef uint32_t DEVINST;

#define CR_SUCCESS 0x00
#define CR_INVALID_POINTER 0x03
#define CR_INVALID_DEVNODE 0x05
#define CR_NO_SUCH_DEVNODE 0x0D
#define ROOT_DEVINST 1

CONFIGRET CM_Locate_DevNode(DEVINST *pdnDevInst, const char *pDeviceID, uint32_t ulFlags)
{
    (void)ulFlags;
    if (pdnDevInst == NULL)
        return CR_INVALID_POINTER;
    if (pDeviceID != NULL && pDeviceID[0] != '\0')
        return CR_NO_SUCH_DEVNODE;
    *pdnDevInst = ROOT_DEVINST;
    return CR_SUCCESS;
}

CONFIGRET CM_Reenumerate_DevNode(DEVINST dnDevInst, uint32_t ulFlags)
{
    const char *result = getenv("CFGMGR32_REENUMERATE_RESULT");
    (void)ulFlags;
    if (dnDevInst != ROOT_DEVINST)
        return CR_INVALID_DEVNODE;
    return result != NULL && result[0] != '\0' ? (CONFIGRET)strtoul(result, NULL, 0) : CR_SUCCESS;
}
