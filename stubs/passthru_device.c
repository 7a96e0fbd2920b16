/*
 * Stand-in for a pass-through interface and its vendor's J2534 04.04 function library: a loopback
 * device with no hardware behind it. Device and channel ids count from 1. A written message of the
 * channel's protocol goes into the channel's receive queue when a pass or flow-control filter
 * matches it and no block filter does. Periodic messages are only kept, never sent. The battery
 * reading is the millivolts in the environment variable PASSTHRU_STUB_VBATT_MV (12000 when unset).
 * Windows' unsigned long is 32 bits, so every field and count here is too.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct {
    uint32_t ProtocolID, RxStatus, TxFlags, Timestamp, DataSize, ExtraDataIndex;
    unsigned char Data[4128];
} PASSTHRU_MSG;

typedef struct { uint32_t Parameter, Value; } SCONFIG;
typedef struct { uint32_t NumOfParams; SCONFIG *ConfigPtr; } SCONFIG_LIST;

enum {
    STATUS_NOERROR = 0x00, ERR_NOT_SUPPORTED = 0x01, ERR_INVALID_CHANNEL_ID = 0x02,
    ERR_INVALID_PROTOCOL_ID = 0x03, ERR_NULL_PARAMETER = 0x04, ERR_EXCEEDED_LIMIT = 0x0C,
    ERR_INVALID_MSG_ID = 0x0D, ERR_INVALID_IOCTL_ID = 0x0F, ERR_BUFFER_EMPTY = 0x10,
    ERR_BUFFER_FULL = 0x11, ERR_PIN_INVALID = 0x13, ERR_MSG_PROTOCOL_ID = 0x15,
    ERR_INVALID_FILTER_ID = 0x16, ERR_INVALID_DEVICE_ID = 0x1A
};

enum { PASS_FILTER = 1, BLOCK_FILTER = 2, FLOW_CONTROL_FILTER = 3 };

enum {
    SET_CONFIG = 0x02, READ_VBATT = 0x03, CLEAR_TX_BUFFER = 0x07, CLEAR_RX_BUFFER = 0x08,
    CLEAR_PERIODIC_MSGS = 0x09, CLEAR_MSG_FILTERS = 0x0A, CLEAR_FUNCT_MSG_LOOKUP_TABLE = 0x0B,
    READ_PROG_VOLTAGE = 0x0E, J1962_PINS = 0x8001
};

#define MAX_DEVICES 4
#define MAX_CHANNELS 8
#define MAX_FILTERS 10
#define MAX_PERIODIC 10
#define QUEUE_SIZE 16

struct filter { int used; uint32_t type; PASSTHRU_MSG mask, pattern; };

struct channel {
    int used;
    uint32_t device, protocol;
    struct filter filters[MAX_FILTERS];
    int periodic[MAX_PERIODIC];
    PASSTHRU_MSG queue[QUEUE_SIZE];
    uint32_t queued;
};

struct device { int open; uint32_t programmingVoltage; };

static struct device devices[MAX_DEVICES];
static struct channel channels[MAX_CHANNELS];
static char lastError[80];

#define FAIL(code, what, id) fail(code, __func__, what, id)

static int32_t fail(int32_t code, const char *call, const char *what, uint32_t id)
{
    snprintf(lastError, sizeof lastError, "%s refused %s %u", call, what, id);
    return code;
}

static struct device *findDevice(uint32_t id)
{
    return id >= 1 && id <= MAX_DEVICES && devices[id - 1].open ? &devices[id - 1] : NULL;
}

static struct channel *findChannel(uint32_t id)
{
    return id >= 1 && id <= MAX_CHANNELS && channels[id - 1].used ? &channels[id - 1] : NULL;
}

static int matches(const struct filter *f, const PASSTHRU_MSG *msg)
{
    if (msg->DataSize < f->mask.DataSize) return 0;
    for (uint32_t i = 0; i < f->mask.DataSize; i++) {
        if ((msg->Data[i] & f->mask.Data[i]) != f->pattern.Data[i]) return 0;
    }
    return 1;
}

static int letThrough(const struct channel *ch, const PASSTHRU_MSG *msg)
{
    int pass = 0;
    for (int i = 0; i < MAX_FILTERS; i++) {
        if (!ch->filters[i].used || !matches(&ch->filters[i], msg)) continue;
        if (ch->filters[i].type == BLOCK_FILTER) return 0;
        pass = 1;
    }
    return pass;
}

int32_t PassThruOpen(void *name, uint32_t *pDeviceID)
{
    (void)name;
    for (uint32_t i = 0; i < MAX_DEVICES; i++) {
        if (!devices[i].open) {
            devices[i].open = 1;
            devices[i].programmingVoltage = 0;
            *pDeviceID = i + 1;
            return STATUS_NOERROR;
        }
    }
    return FAIL(ERR_EXCEEDED_LIMIT, "device count", MAX_DEVICES);
}

int32_t PassThruClose(uint32_t DeviceID)
{
    struct device *dev = findDevice(DeviceID);
    if (!dev) return FAIL(ERR_INVALID_DEVICE_ID, "device id", DeviceID);
    for (int i = 0; i < MAX_CHANNELS; i++) {
        if (channels[i].device == DeviceID) channels[i].used = 0;
    }
    dev->open = 0;
    return STATUS_NOERROR;
}

int32_t PassThruConnect(uint32_t DeviceID, uint32_t ProtocolID, uint32_t Flags, uint32_t BaudRate, uint32_t *pChannelID)
{
    (void)Flags; (void)BaudRate;
    if (!findDevice(DeviceID)) return FAIL(ERR_INVALID_DEVICE_ID, "device id", DeviceID);
    if (ProtocolID < 1 || ProtocolID > 10) return FAIL(ERR_INVALID_PROTOCOL_ID, "protocol id", ProtocolID);
    for (uint32_t i = 0; i < MAX_CHANNELS; i++) {
        if (!channels[i].used) {
            memset(&channels[i], 0, sizeof channels[i]);
            channels[i].used = 1;
            channels[i].device = DeviceID;
            channels[i].protocol = ProtocolID;
            *pChannelID = i + 1;
            return STATUS_NOERROR;
        }
    }
    return FAIL(ERR_EXCEEDED_LIMIT, "device id", DeviceID);
}

int32_t PassThruDisconnect(uint32_t ChannelID)
{
    struct channel *ch = findChannel(ChannelID);
    if (!ch) return FAIL(ERR_INVALID_CHANNEL_ID, "channel id", ChannelID);
    ch->used = 0;
    return STATUS_NOERROR;
}

int32_t PassThruReadMsgs(uint32_t ChannelID, PASSTHRU_MSG *pMsg, uint32_t *pNumMsgs, uint32_t Timeout)
{
    (void)Timeout;
    struct channel *ch = findChannel(ChannelID);
    if (!ch) return FAIL(ERR_INVALID_CHANNEL_ID, "channel id", ChannelID);
    uint32_t count = *pNumMsgs < ch->queued ? *pNumMsgs : ch->queued;
    memcpy(pMsg, ch->queue, count * sizeof(PASSTHRU_MSG));
    memmove(ch->queue, ch->queue + count, (ch->queued - count) * sizeof(PASSTHRU_MSG));
    ch->queued -= count;
    *pNumMsgs = count;
    if (count == 0) return FAIL(ERR_BUFFER_EMPTY, "channel id", ChannelID);
    return STATUS_NOERROR;
}

int32_t PassThruWriteMsgs(uint32_t ChannelID, PASSTHRU_MSG *pMsg, uint32_t *pNumMsgs, uint32_t Timeout)
{
    (void)Timeout;
    struct channel *ch = findChannel(ChannelID);
    if (!ch) return FAIL(ERR_INVALID_CHANNEL_ID, "channel id", ChannelID);
    for (uint32_t i = 0; i < *pNumMsgs; i++) {
        if (pMsg[i].ProtocolID != ch->protocol) {
            *pNumMsgs = i;
            return FAIL(ERR_MSG_PROTOCOL_ID, "protocol id", pMsg[i].ProtocolID);
        }
        if (!letThrough(ch, &pMsg[i])) continue;
        if (ch->queued == QUEUE_SIZE) {
            *pNumMsgs = i;
            return FAIL(ERR_BUFFER_FULL, "channel id", ChannelID);
        }
        ch->queue[ch->queued++] = pMsg[i];
    }
    return STATUS_NOERROR;
}

int32_t PassThruStartPeriodicMsg(uint32_t ChannelID, PASSTHRU_MSG *pMsg, uint32_t *pMsgID, uint32_t TimeInterval)
{
    (void)pMsg; (void)TimeInterval;
    struct channel *ch = findChannel(ChannelID);
    if (!ch) return FAIL(ERR_INVALID_CHANNEL_ID, "channel id", ChannelID);
    for (uint32_t i = 0; i < MAX_PERIODIC; i++) {
        if (!ch->periodic[i]) {
            ch->periodic[i] = 1;
            *pMsgID = i + 1;
            return STATUS_NOERROR;
        }
    }
    return FAIL(ERR_EXCEEDED_LIMIT, "channel id", ChannelID);
}

int32_t PassThruStopPeriodicMsg(uint32_t ChannelID, uint32_t MsgID)
{
    struct channel *ch = findChannel(ChannelID);
    if (!ch) return FAIL(ERR_INVALID_CHANNEL_ID, "channel id", ChannelID);
    if (MsgID < 1 || MsgID > MAX_PERIODIC || !ch->periodic[MsgID - 1]) {
        return FAIL(ERR_INVALID_MSG_ID, "message id", MsgID);
    }
    ch->periodic[MsgID - 1] = 0;
    return STATUS_NOERROR;
}

int32_t PassThruStartMsgFilter(uint32_t ChannelID, uint32_t FilterType, PASSTHRU_MSG *pMaskMsg, PASSTHRU_MSG *pPatternMsg, PASSTHRU_MSG *pFlowControlMsg, uint32_t *pFilterID)
{
    struct channel *ch = findChannel(ChannelID);
    if (!ch) return FAIL(ERR_INVALID_CHANNEL_ID, "channel id", ChannelID);
    if (FilterType == FLOW_CONTROL_FILTER && !pFlowControlMsg) return FAIL(ERR_NULL_PARAMETER, "filter type", FilterType);
    for (uint32_t i = 0; i < MAX_FILTERS; i++) {
        if (!ch->filters[i].used) {
            ch->filters[i].used = 1;
            ch->filters[i].type = FilterType;
            ch->filters[i].mask = *pMaskMsg;
            ch->filters[i].pattern = *pPatternMsg;
            *pFilterID = i + 1;
            return STATUS_NOERROR;
        }
    }
    return FAIL(ERR_EXCEEDED_LIMIT, "channel id", ChannelID);
}

int32_t PassThruStopMsgFilter(uint32_t ChannelID, uint32_t FilterID)
{
    struct channel *ch = findChannel(ChannelID);
    if (!ch) return FAIL(ERR_INVALID_CHANNEL_ID, "channel id", ChannelID);
    if (FilterID < 1 || FilterID > MAX_FILTERS || !ch->filters[FilterID - 1].used) {
        return FAIL(ERR_INVALID_FILTER_ID, "filter id", FilterID);
    }
    ch->filters[FilterID - 1].used = 0;
    return STATUS_NOERROR;
}

int32_t PassThruSetProgrammingVoltage(uint32_t DeviceID, uint32_t PinNumber, uint32_t Voltage)
{
    struct device *dev = findDevice(DeviceID);
    if (!dev) return FAIL(ERR_INVALID_DEVICE_ID, "device id", DeviceID);
    if (PinNumber != 0 && PinNumber != 6 && PinNumber != 9 && (PinNumber < 11 || PinNumber > 15)) {
        return FAIL(ERR_PIN_INVALID, "pin", PinNumber);
    }
    dev->programmingVoltage = Voltage;
    return STATUS_NOERROR;
}

int32_t PassThruReadVersion(uint32_t DeviceID, char *pFirmwareVersion, char *pDllVersion, char *pApiVersion)
{
    if (!findDevice(DeviceID)) return FAIL(ERR_INVALID_DEVICE_ID, "device id", DeviceID);
    strcpy(pFirmwareVersion, "loopback firmware 1.0");
    strcpy(pDllVersion, "loopback library 1.0");
    strcpy(pApiVersion, "04.04");
    return STATUS_NOERROR;
}

int32_t PassThruGetLastError(char *pErrorDescription)
{
    strcpy(pErrorDescription, lastError);
    return STATUS_NOERROR;
}

static int32_t setConfig(const SCONFIG_LIST *list)
{
    for (uint32_t i = 0; i < list->NumOfParams; i++) {
        uint32_t value = list->ConfigPtr[i].Value, high = value >> 8, low = value & 0xFF;
        if (list->ConfigPtr[i].Parameter != J1962_PINS) {
            return fail(ERR_NOT_SUPPORTED, "PassThruIoctl", "parameter", list->ConfigPtr[i].Parameter);
        }
        if (high < 1 || high > 16 || low < 1 || low > 16 || high == low) {
            return fail(ERR_PIN_INVALID, "PassThruIoctl", "J1962 pins", value);
        }
    }
    return STATUS_NOERROR;
}

int32_t PassThruIoctl(uint32_t ChannelID, uint32_t IoctlID, void *pInput, void *pOutput)
{
    if (IoctlID == READ_VBATT || IoctlID == READ_PROG_VOLTAGE) {
        struct device *dev = findDevice(ChannelID);
        if (!dev) return FAIL(ERR_INVALID_DEVICE_ID, "device id", ChannelID);
        const char *battery = getenv("PASSTHRU_STUB_VBATT_MV");
        *(uint32_t *)pOutput = IoctlID == READ_PROG_VOLTAGE ? dev->programmingVoltage
            : battery ? (uint32_t)strtoul(battery, NULL, 10) : 12000;
        return STATUS_NOERROR;
    }
    struct channel *ch = findChannel(ChannelID);
    if (!ch) return FAIL(ERR_INVALID_CHANNEL_ID, "channel id", ChannelID);
    switch (IoctlID) {
    case SET_CONFIG: return setConfig(pInput);
    case CLEAR_RX_BUFFER: ch->queued = 0; return STATUS_NOERROR;
    case CLEAR_PERIODIC_MSGS: memset(ch->periodic, 0, sizeof ch->periodic); return STATUS_NOERROR;
    case CLEAR_MSG_FILTERS: memset(ch->filters, 0, sizeof ch->filters); return STATUS_NOERROR;
    case CLEAR_TX_BUFFER:
    case CLEAR_FUNCT_MSG_LOOKUP_TABLE: return STATUS_NOERROR;
    default: return FAIL(ERR_INVALID_IOCTL_ID, "ioctl id", IoctlID);
    }
}
