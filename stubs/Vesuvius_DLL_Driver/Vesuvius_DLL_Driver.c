/*
 * Stand-in for the instrument's driver DLL (Vesuvius_DLL_Driver.dll), a device driver.
 * It holds the instrument's register RAM in memory and answers the eight functions that
 * DataFilter imports. REQUEST_ISR_MESSAGE bytes are commands; a block taken by
 * WD_Vesuvius_Send_Data is kept in a file in the working directory. One more export,
 * WD_Vesuvius_Stub_OutputPower_dBm, gives the power at the source port to the power sensor
 * stand-in. Register numbers and message codes are those of WindriverConstants.
 */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

/* Return codes (WD_Vesuvius_RetType) */
#define STATUS_OK           0
#define FOUND_NO_CARDS      5
#define READ_ERR            11
#define WRITE_ERR           12

/* Request modes */
#define REQUEST_REGISTER_RAM 0xFE
#define REQUEST_ISR_MESSAGE  0xFD

/* Register addresses */
#define WAIT_FLAG           8
#define OUTPUT_POWER_LEVEL  17
#define TEMP_LOW            24
#define OUTPUT_ATTENUATION  40
#define DATA_FIFO           96

/* Message codes */
#define SEND_PWR_LVL_CAL_VALUES 5
#define SET_TIME_STAMP          6
#define TEMP_SENSOR             13

#define REGISTER_RAM_SIZE   4096
/* Board temperature in tenths of a degree Celsius */
#define BOARD_TEMPERATURE   312

static uint8_t registerRam[REGISTER_RAM_SIZE];
/* The message whose block the next Send_Data takes; 0 when none is awaited. */
static uint8_t awaitedBlock;

typedef struct
{
    uint32_t dwUniqueId;
    uint32_t dwSerialNumber;
    uint32_t dwGeographicalAddr;
    uint32_t dwVendorId;
    uint32_t dwSubsystemVendorId;
    uint32_t dwDeviceId;
    uint32_t dwSubsystemDeviceId;
    uint32_t dw_PciVer;
    uint32_t dwBus;
    uint32_t dwSlot;
    uint32_t dwFunction;
    uint32_t dwMsiID;
    uint32_t dwPciBarAddr[6];
    uint32_t dwPciBarSize[6];
    uint32_t dwMaxTransferRate;
    uint32_t dwTransferRate;
    uint32_t dwMaxLinkWidth;
    uint32_t dwLinkWidth;
    uint32_t dwFirmwareRev;
    uint32_t dwOldestCompatibleFwRev;
    uint32_t dwFPGARev;
    uint32_t dwOldestCompatibleFpgaRev;
    uint32_t dwHardwareRev;
    uint32_t dwOldestCompatibleHwRev;
    uint32_t dwCalRev;
    uint32_t dwOldestCompatibleCalRev;
} DeviceInfo;

int WD_Vesuvius_EnumerateDevices(int *numDevices)
{
    *numDevices = 1;
    return STATUS_OK;
}

int WD_Vesuvius_RegisterDevice(uint32_t idx)
{
    return (idx == 0) ? STATUS_OK : FOUND_NO_CARDS;
}

int WD_Vesuvius_UnRegisterDevice(uint32_t idx)
{
    return (idx == 0) ? STATUS_OK : FOUND_NO_CARDS;
}

int WD_Vesuvius_GetDeviceInfo(uint32_t idx, DeviceInfo *info)
{
    if (idx != 0)
        return FOUND_NO_CARDS;
    memset(info, 0, sizeof(*info));
    info->dwUniqueId = idx + 1;
    info->dwSerialNumber = 1;
    info->dwMaxLinkWidth = 1;
    info->dwLinkWidth = 1;
    return STATUS_OK;
}

static void TakeMessage(uint8_t message)
{
    switch (message)
    {
    case TEMP_SENSOR:
        registerRam[TEMP_LOW] = (uint8_t)(BOARD_TEMPERATURE & 0xFF);
        registerRam[TEMP_LOW + 1] = (uint8_t)((BOARD_TEMPERATURE >> 8) & 0xFF);
        break;
    case SEND_PWR_LVL_CAL_VALUES:
    case SET_TIME_STAMP:
        /* Ready for the block: the host waits for the wait flag to drop. */
        awaitedBlock = message;
        registerRam[WAIT_FLAG] = 0;
        break;
    default:
        break;
    }
}

int WD_Vesuvius_Write_Byte(uint32_t idx, int requestMode, uint32_t addr, uint8_t *data)
{
    if (idx != 0)
        return FOUND_NO_CARDS;
    if (requestMode == REQUEST_ISR_MESSAGE)
    {
        TakeMessage(*data);
        return STATUS_OK;
    }
    if (requestMode != REQUEST_REGISTER_RAM || addr >= REGISTER_RAM_SIZE)
        return WRITE_ERR;
    registerRam[addr] = *data;
    return STATUS_OK;
}

int WD_Vesuvius_Read_Byte(uint32_t idx, int requestMode, uint32_t addr, uint8_t *data)
{
    if (idx != 0)
        return FOUND_NO_CARDS;
    if (requestMode != REQUEST_REGISTER_RAM || addr >= REGISTER_RAM_SIZE)
        return READ_ERR;
    *data = registerRam[addr];
    return STATUS_OK;
}

/* The stand-in has no measurement to give: the bytes asked for are filled with zeros. */
int WD_Vesuvius_Get_Data(uint32_t idx, uint8_t *data, int *numBytes, uint32_t isMeasureData)
{
    (void)isMeasureData;
    if (idx != 0)
        return FOUND_NO_CARDS;
    memset(data, 0, (size_t)*numBytes);
    return STATUS_OK;
}

/* Takes the block that the last prepare message announced and keeps it in a file. */
int WD_Vesuvius_Send_Data(uint32_t idx, uint8_t *data, uint32_t numBytes)
{
    const char *fileName;
    FILE *file;
    size_t written;

    if (idx != 0)
        return FOUND_NO_CARDS;
    if (awaitedBlock == SEND_PWR_LVL_CAL_VALUES)
        fileName = "InstrumentFlatPowerCal.bin";
    else if (awaitedBlock == SET_TIME_STAMP)
        fileName = "InstrumentTimeStamp.bin";
    else
        return WRITE_ERR;
    awaitedBlock = 0;

    file = fopen(fileName, "wb");
    if (file == NULL)
        return WRITE_ERR;
    written = fwrite(data, 1, numBytes, file);
    fclose(file);
    return (written == numBytes) ? STATUS_OK : WRITE_ERR;
}

/*
 * Power at the source port in dBm: the level's base power, less the attenuator A count in
 * tenths of a dB, less 0.5 dB per GHz of the frequency configured at DATA_FIFO (in units
 * of 1/100000 MHz). A level other than HIGH (1), LOW (2) or MEDIUM (3) turns the source off.
 */
double WD_Vesuvius_Stub_OutputPower_dBm(void)
{
    double basePower;
    uint32_t attenuation = registerRam[OUTPUT_ATTENUATION] | (registerRam[OUTPUT_ATTENUATION + 1] << 8);
    uint32_t frequency = (uint32_t)registerRam[DATA_FIFO] | ((uint32_t)registerRam[DATA_FIFO + 1] << 8)
        | ((uint32_t)registerRam[DATA_FIFO + 2] << 16) | ((uint32_t)registerRam[DATA_FIFO + 3] << 24);

    switch (registerRam[OUTPUT_POWER_LEVEL])
    {
    case 1: basePower = 21.0; break;
    case 2: basePower = -24.0; break;
    case 3: basePower = -3.0; break;
    default: return -100.0;
    }
    return basePower - attenuation / 10.0 - 0.5 * (frequency / 1e8);
}
