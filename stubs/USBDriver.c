/*
 * Stand-in for the native USB driver library (USBDriver.dll), which is the host code of the
 * USB SWD bridges and can't be had here. It exports the entry points that the two C# wrappers
 * import. The bridges "plugged in" are the lines of the file named by the environment variable
 * USBDRIVER_DEVICES, one a line, tab-separated:
 *   VID(hex)  PID(hex)  major.minor  device path  manufacturer  product  serial number
 * An opened bridge answers an echo-test report with the identical report. Calls give OK, or a
 * negative code on failure.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>

#define OK 1
#define ERROR (-1)
#define NOT_INITIALISED (-2)
#define TIMEOUT (-3)
#define MAX_PATH 1024
#define MAX_TEXT 128
#define MAX_REPORT 1024
#define VERSION_MAJOR 1
#define VERSION_MINOR 0
#define UNLOCK_KEY 0x5F3E26DAu
#define PACKETTYPE_ECHOTEST 0x05

typedef struct
{
    uint16_t VId;
    uint16_t PId;
    uint8_t BootloaderMajorVer;
    uint8_t BootloaderMinorVer;
    char16_t DevicePath[MAX_PATH];
    char16_t Manufacturer[MAX_TEXT];
    char16_t Product[MAX_TEXT];
    char16_t SerialNumber[MAX_TEXT];
} DEVICE;

typedef uint32_t (*UNLOCKCALLBACK)(uint32_t Value);

typedef struct
{
    int PendingLength;
    uint8_t Pending[MAX_REPORT];
} HANDLE;

static UNLOCKCALLBACK Unlock;
static int Initialised;
static char16_t LastError[256];

static void SetError(const char *Text)
{
    size_t i;
    for (i = 0; Text[i] && i < sizeof(LastError) / 2 - 1; i++) LastError[i] = (unsigned char)Text[i];
    LastError[i] = 0;
}

static void Widen(char16_t *To, const char *From, size_t Size)
{
    size_t i;
    for (i = 0; From[i] && i < Size - 1; i++) To[i] = (unsigned char)From[i];
    To[i] = 0;
}

static int SameText(const char16_t *A, const char16_t *B)
{
    while (*A && *A == *B) { A++; B++; }
    return *A == *B;
}

/* Reads the bridges file into Devices (at most Max); gives the number read. */
static int ReadBridges(DEVICE *Devices, int Max)
{
    const char *Name = getenv("USBDRIVER_DEVICES");
    FILE *File = Name ? fopen(Name, "r") : NULL;
    char Line[2048], Path[MAX_PATH], Manufacturer[MAX_TEXT], Product[MAX_TEXT], Serial[MAX_TEXT];
    unsigned int VId, PId, Major, Minor;
    int Count = 0;
    if (!File) return 0;
    while (Count < Max && fgets(Line, sizeof(Line), File))
    {
        if (sscanf(Line, "%x\t%x\t%u.%u\t%1023[^\t]\t%127[^\t]\t%127[^\t]\t%127[^\t\r\n]",
                   &VId, &PId, &Major, &Minor, Path, Manufacturer, Product, Serial) != 8) continue;
        DEVICE *Device = &Devices[Count++];
        Device->VId = (uint16_t)VId;
        Device->PId = (uint16_t)PId;
        Device->BootloaderMajorVer = (uint8_t)Major;
        Device->BootloaderMinorVer = (uint8_t)Minor;
        Widen(Device->DevicePath, Path, MAX_PATH);
        Widen(Device->Manufacturer, Manufacturer, MAX_TEXT);
        Widen(Device->Product, Product, MAX_TEXT);
        Widen(Device->SerialNumber, Serial, MAX_TEXT);
    }
    fclose(File);
    return Count;
}

/* Both wrappers read one byte from each pointer (one passes uint16, the other byte pointers). */
void USBDriver_Version(uint8_t *Major, uint8_t *Minor)
{
    *Major = VERSION_MAJOR;
    *Minor = VERSION_MINOR;
}

void USBDriver_Init(const char16_t *LPCLink2Firmware, const char16_t *DFUUtil, UNLOCKCALLBACK UnlockCallback)
{
    (void)LPCLink2Firmware;
    (void)DFUUtil;
    Unlock = UnlockCallback;
    Initialised = 1;
}

void USBDriver_DeInit(void)
{
    Unlock = NULL;
    Initialised = 0;
}

/* The runtime frees the returned string, so each call hands out a fresh copy. */
char16_t *USBDriver_GetLastError(void)
{
    char16_t *Copy = malloc(sizeof(LastError));
    memcpy(Copy, LastError, sizeof(LastError));
    return Copy;
}

int USBDriver_ScanForDevices(DEVICE *Devices, int *NumDevices)
{
    if (!Initialised) { SetError("Driver not initialised"); return NOT_INITIALISED; }
    *NumDevices = ReadBridges(Devices, *NumDevices);
    return OK;
}

/* Copies the path of the first bridge for which Match holds into DevicePath. */
static int FindPath(int (*Match)(const DEVICE *, const void *), const void *Key, char16_t *DevicePath, int MaxDevicePathLen)
{
    static DEVICE Devices[100];
    int Count = ReadBridges(Devices, 100);
    for (int i = 0; i < Count; i++)
    {
        if (!Match(&Devices[i], Key)) continue;
        int n = 0;
        for (; Devices[i].DevicePath[n] && n < MaxDevicePathLen - 1; n++) DevicePath[n] = Devices[i].DevicePath[n];
        DevicePath[n] = 0;
        return OK;
    }
    SetError("No such device");
    return ERROR;
}

static int MatchPId(const DEVICE *Device, const void *PId) { return Device->PId == *(const uint16_t *)PId; }
static int MatchSerial(const DEVICE *Device, const void *Serial) { return SameText(Device->SerialNumber, Serial); }
static int MatchPath(const DEVICE *Device, const void *Path) { return SameText(Device->DevicePath, Path); }

int USBDriver_GetDevicePathforPID(uint16_t PId, char16_t *DevicePath, int MaxDevicePathLen)
{
    return FindPath(MatchPId, &PId, DevicePath, MaxDevicePathLen);
}

int USBDriver_GetDevicePathforSerialNumber(const char16_t *SerialNumber, char16_t *DevicePath, int MaxDevicePathLen)
{
    return FindPath(MatchSerial, SerialNumber, DevicePath, MaxDevicePathLen);
}

/* Opening a bridge asks the program to unlock it: the answer to a challenge must be challenge ^ key. */
int USBDriver_Open(const char16_t *DevicePath, HANDLE **Handle)
{
    char16_t Found[MAX_PATH];
    if (FindPath(MatchPath, DevicePath, Found, MAX_PATH) == ERROR) return ERROR;
    uint32_t Challenge = ((uint32_t)rand() << 16) ^ (uint32_t)rand();
    if (!Unlock || Unlock(Challenge) != (Challenge ^ UNLOCK_KEY)) { SetError("Device unlock refused"); return ERROR; }
    *Handle = calloc(1, sizeof(HANDLE));
    return OK;
}

int USBDriver_Close(HANDLE *Handle)
{
    if (!Handle) { SetError("Invalid handle"); return ERROR; }
    free(Handle);
    return OK;
}

int USBDriver_Send(HANDLE *Handle, const uint8_t *Buffer, int Length, int Timeout)
{
    (void)Timeout;
    if (!Handle) { SetError("Invalid handle"); return ERROR; }
    if (Length < 1 || Length > MAX_REPORT) { SetError("Invalid report length"); return ERROR; }
    if (Buffer[0] == PACKETTYPE_ECHOTEST)
    {
        memcpy(Handle->Pending, Buffer, Length);
        Handle->PendingLength = Length;
    }
    return OK;
}

int USBDriver_Recv(HANDLE *Handle, uint8_t *Buffer, int Length, int Timeout)
{
    (void)Timeout;
    if (!Handle) { SetError("Invalid handle"); return ERROR; }
    if (Handle->PendingLength == 0) { SetError("Timeout waiting for a report"); return TIMEOUT; }
    memcpy(Buffer, Handle->Pending, Length < Handle->PendingLength ? Length : Handle->PendingLength);
    Handle->PendingLength = 0;
    return OK;
}
