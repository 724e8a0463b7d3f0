/*
 * Stand-in for Windows' hid.dll, the HID class driver's user-mode library
 * (built by Native.targets into libhid.so, which Mono loads for "hid.dll").
 */
#include <stdint.h>

typedef struct { uint32_t Data1; uint16_t Data2; uint16_t Data3; uint8_t Data4[8]; } GUID;

/* The HID device interface class {4D1E55B2-F16F-11CF-88CB-001111000030}. */
void HidD_GetHidGuid(GUID *hidGuid)
{
    static const GUID hid = { 0x4D1E55B2, 0xF16F, 0x11CF, { 0x88, 0xCB, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 } };
    *hidGuid = hid;
}
