/*
 * Stand-in for GraphicsCardCtrl.dll, the graphics-card vendor library that reaches a display's
 * DDC lines through the GPU driver. It is a device stand-in: the card named by
 * GRAPHICSCARDCTRL_GPU (AMD, NVIDIA or INTEL; none when unset) with the displays whose EDID image
 * files GRAPHICSCARDCTRL_EDID lists, separated by ':', in port order. Each display answers, by
 * 8-bit slave address:
 *   0xA0/0xA1  its 256-byte EDID EEPROM, written back to its file after each write;
 *   0xB2/0xB3  the scaler's debug port and its registers (bank:addr, all 0 at the start);
 *   0x92/0x93  the ISP port with an SPI flash kept in memory, JEDEC ID from
 *              GRAPHICSCARDCTRL_FLASH_ID (six hex digits, C22016 when unset);
 *   0x6E/0x6F  DDC/CI, firmware version from GRAPHICSCARDCTRL_FW ("major.minor", 1.0 when unset).
 * GRAPHICSCARDCTRL_LOG names an optional file that gets one line per DDCWrite and DDCRead.
 * Settings are read when CreateGraphicCardCtrl runs. Only the functions that GraphicCardI2CCtrl
 * calls are here.
 */
#include <stdbool.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define MAX_DISPLAYS 8

typedef struct
{
    char path[1024];
    unsigned char edid[256];
    unsigned char edidPointer;
    unsigned char regs[0x10000];
    unsigned short regPointer;
    unsigned char reply[64];
    int replyLength;
    unsigned char edidXor;
    unsigned char edidOffset;
    bool inIsp;
    bool selected;
    unsigned char command[4 + 256];
    unsigned int clocked;
    unsigned char status;
    unsigned char *flash;
    unsigned long flashSize;
} Display;

static struct
{
    bool live;
    int gpu;
    int count;
    int current;
    unsigned char fwMajor;
    unsigned char fwMinor;
    unsigned char flashId[3];
    char logPath[1024];
    Display displays[MAX_DISPLAYS];
} card;

static bool Live(void *handle)
{
    return handle != NULL && handle == (void *)&card && card.live;
}

static void Log(char direction, unsigned char addr, const unsigned char *buf, unsigned int len, bool ack)
{
    FILE *f;
    unsigned int i;

    if (card.logPath[0] == 0 || (f = fopen(card.logPath, "a")) == NULL)
        return;
    fprintf(f, "%c %02X", direction, addr);
    for (i = 0; i < len; i++)
        fprintf(f, " %02X", buf[i]);
    fprintf(f, " %s\n", ack ? "ACK" : "NAK");
    fclose(f);
}

/* Stores bytes into the EEPROM from offset on, wrapping at 256, writes its file back and
   returns the offset after the last byte. */
static unsigned char StoreEdid(Display *d, unsigned char offset, const unsigned char *data, unsigned int n)
{
    unsigned int i;
    FILE *f;

    for (i = 0; i < n; i++)
        d->edid[offset++] = data[i];
    if (n > 0 && (f = fopen(d->path, "wb")) != NULL)
    {
        fwrite(d->edid, 1, sizeof d->edid, f);
        fclose(f);
    }
    return offset;
}

/* The monitor-name descriptor's text (tag 0xFC) up to its line feed, the rest of the 13 bytes 0. */
static void MonitorName(const Display *d, unsigned char name[13])
{
    int i, k;

    memset(name, 0, 13);
    for (i = 54; i < 126; i += 18)
    {
        if (d->edid[i] == 0 && d->edid[i + 1] == 0 && d->edid[i + 3] == 0xFC)
        {
            for (k = 0; k < 13 && d->edid[i + 5 + k] != 0x0A; k++)
                name[k] = d->edid[i + 5 + k];
            return;
        }
    }
}

void DisposeGraphicCardCtrl(void)
{
    int i;

    for (i = 0; i < card.count; i++)
        free(card.displays[i].flash);
    card.count = 0;
    card.live = false;
}

void *CreateGraphicCardCtrl(int type)
{
    static const char *names[] = { "", "AMD", "NVIDIA", "INTEL" };
    const char *gpu = getenv("GRAPHICSCARDCTRL_GPU");
    const char *setting;
    char *files, *file;
    unsigned long id = 0xC22016;
    unsigned int major = 1, minor = 0;
    int present = 0, i;
    FILE *f;

    for (i = 1; i <= 3; i++)
        if (gpu != NULL && strcasecmp(gpu, names[i]) == 0)
            present = i;
    /* A type outside 1 to 3 asks for whichever card is there. */
    if (present == 0 || (type >= 1 && type <= 3 && type != present))
        return NULL;

    DisposeGraphicCardCtrl();
    card.gpu = present;
    card.current = 0;
    setting = getenv("GRAPHICSCARDCTRL_FW");
    if (setting != NULL)
        sscanf(setting, "%u.%u", &major, &minor);
    card.fwMajor = (unsigned char)major;
    card.fwMinor = (unsigned char)minor;
    setting = getenv("GRAPHICSCARDCTRL_FLASH_ID");
    if (setting != NULL)
        id = strtoul(setting, NULL, 16);
    card.flashId[0] = (unsigned char)(id >> 16);
    card.flashId[1] = (unsigned char)(id >> 8);
    card.flashId[2] = (unsigned char)id;
    setting = getenv("GRAPHICSCARDCTRL_LOG");
    snprintf(card.logPath, sizeof card.logPath, "%s", setting != NULL ? setting : "");

    setting = getenv("GRAPHICSCARDCTRL_EDID");
    files = strdup(setting != NULL ? setting : "");
    for (file = strtok(files, ":"); file != NULL && card.count < MAX_DISPLAYS; file = strtok(NULL, ":"))
    {
        Display *d = &card.displays[card.count++];

        memset(d, 0, sizeof *d);
        snprintf(d->path, sizeof d->path, "%s", file);
        memset(d->edid, 0xFF, sizeof d->edid);
        if ((f = fopen(file, "rb")) != NULL)
        {
            fread(d->edid, 1, sizeof d->edid, f);
            fclose(f);
        }
        d->flashSize = 1UL << (card.flashId[2] & 31);
        d->flash = malloc(d->flashSize);
        memset(d->flash, 0xFF, d->flashSize);
    }
    free(files);
    card.live = true;
    return &card;
}

void SetCallBack(void *callBack)
{
    (void)callBack;
}

bool InitGraphicCardCtrl(void *handle)
{
    return Live(handle);
}

/* In GRAPHIC_CARD's numbers: INTEL 0, AMD 1, NVIDIA 2, NA 4. */
int DllGetGraphicCardType(void *handle)
{
    static const int types[] = { 4, 1, 2, 0 };

    return Live(handle) ? types[card.gpu] : 4;
}

/* HDMI (1) when the display's CEA extension has an HDMI vendor block, else DISPALYPORT (2). */
int GetPortType(void *handle, unsigned char idx)
{
    const unsigned char *e;
    int i;

    if (!Live(handle) || idx >= card.count)
        return 0;
    e = card.displays[idx].edid;
    if (e[128] == 0x02)
    {
        for (i = 132; i < 128 + e[130] && i + 3 < 256; i += (e[i] & 0x1F) + 1)
        {
            if ((e[i] >> 5) == 3 && e[i + 1] == 0x03 && e[i + 2] == 0x0C && e[i + 3] == 0x00)
                return 1;
        }
    }
    return 2;
}

unsigned char InitConnectedMTKMonitor(void *handle)
{
    return Live(handle) ? (unsigned char)card.count : 0;
}

void GetMonitorNameByIndex(void *handle, unsigned char idx, unsigned char *name)
{
    if (Live(handle) && idx < card.count)
        MonitorName(&card.displays[idx], name);
}

void SetConnectedMonitorIndex(void *handle, unsigned char idx)
{
    if (Live(handle) && idx < card.count)
        card.current = idx;
}

/* ---- ISP port: an SPI flash behind 0x92/0x93 ---- */

static unsigned long FlashAddress(const Display *d)
{
    return ((unsigned long)d->command[1] << 16 | d->command[2] << 8 | d->command[3]) & (d->flashSize - 1);
}

static void FlashErase(Display *d, unsigned long unit)
{
    unsigned long size = unit < d->flashSize ? unit : d->flashSize;

    memset(d->flash + (FlashAddress(d) & ~(size - 1)), 0xFF, size);
}

/* The byte that the flash shifts out while the next byte of the transfer is clocked. */
static unsigned char FlashShiftOut(Display *d)
{
    unsigned int pos = d->clocked++;

    if (!d->selected || pos == 0)
        return 0xFF;
    switch (d->command[0])
    {
    case 0x9F:
        return pos <= 3 ? card.flashId[pos - 1] : 0xFF;
    case 0x05:
        return d->status;
    case 0x03:
        return pos >= 4 ? d->flash[(FlashAddress(d) + pos - 4) & (d->flashSize - 1)] : 0xFF;
    }
    return 0xFF;
}

/* Deselecting the flash ends the command; erase, program and write status need the latch. */
static void FlashDeselect(Display *d)
{
    unsigned int n = d->clocked < sizeof d->command ? d->clocked : sizeof d->command;
    unsigned long addr = FlashAddress(d);
    bool latch = (d->status & 0x02) != 0;
    unsigned int i;

    d->selected = false;
    switch (d->command[0])
    {
    case 0x06:
        d->status |= 0x02;
        return;
    case 0x04:
        break;
    case 0x01:
        if (latch && n >= 2)
            d->status = d->command[1] & 0xFC;
        break;
    case 0x20:
        if (latch && n >= 4)
            FlashErase(d, 0x1000);
        break;
    case 0xD8:
        if (latch && n >= 4)
            FlashErase(d, 0x10000);
        break;
    case 0x02:
        for (i = 4; latch && i < n; i++)
            d->flash[(addr & ~0xFFUL) | ((addr + i - 4) & 0xFF)] &= d->command[i];
        break;
    default:
        return;
    }
    d->status &= ~0x02;
}

static bool IspWrite(Display *d, const unsigned char *buf, unsigned int len)
{
    unsigned int i;

    if (!d->inIsp)
    {
        d->inIsp = len == 5 && memcmp(buf, "MSTAR", 5) == 0;
        return d->inIsp;
    }
    switch (buf[0])
    {
    case 0x10:
        if (!d->selected)
        {
            d->selected = true;
            d->clocked = 0;
        }
        for (i = 1; i < len; i++, d->clocked++)
        {
            if (d->clocked < sizeof d->command)
                d->command[d->clocked] = buf[i];
        }
        break;
    case 0x12:
        if (d->selected)
            FlashDeselect(d);
        break;
    case 0x24:
        d->inIsp = false;
        d->selected = false;
        break;
    }
    return true;
}

/* ---- DDC/CI at 0x6E/0x6F ---- */

static void SetReply(Display *d, const unsigned char *payload, int length)
{
    unsigned char check = 0x50;
    int i;

    d->reply[0] = 0x6E;
    d->reply[1] = (unsigned char)(0x80 | length);
    memcpy(d->reply + 2, payload, length);
    for (i = 0; i < length + 2; i++)
        check ^= d->reply[i];
    d->reply[length + 2] = check;
    d->replyLength = length + 3;
}

static bool DdcCiWrite(Display *d, const unsigned char *buf, unsigned int len)
{
    unsigned int n = len >= 2 ? buf[1] & 0x7F : 0;
    const unsigned char *p = buf + 2;
    unsigned char payload[16];
    int length = 0, i;

    if (len < n + 2 || n < 2)
        n = 0;
    if (n > 0 && p[0] == 0x01)
    {
        unsigned int current = p[1] == 0xC9 ? (unsigned int)(card.fwMajor << 8 | card.fwMinor) : 0;
        unsigned char vcp[8] = { 0x02, 0x00, p[1], 0x00, 0xFF, 0xFF, (unsigned char)(current >> 8), (unsigned char)current };

        memcpy(payload, vcp, sizeof vcp);
        length = sizeof vcp;
    }
    else if (n > 0 && p[0] == 0xCC && p[1] == 0xDF)
    {
        MonitorName(d, payload);
        length = (int)strnlen((const char *)payload, 13) + 1;
    }
    else if (n >= 35 && p[0] == 0xCC && p[1] == 0x20)
    {
        d->edidOffset = p[2];
        d->edidXor = 0;
        for (i = 0; i < 32; i++)
            d->edidXor ^= p[3 + i];
        StoreEdid(d, p[2], p + 3, 32);
    }
    else if (n > 0 && p[0] == 0xCC && p[1] == 0x8E)
    {
        payload[0] = d->edidXor;
        payload[1] = d->edidOffset;
        length = 2;
    }
    SetReply(d, payload, length);
    return true;
}

/* ---- The DDC lines ---- */

bool DDCWrite(void *handle, unsigned char slaveAddr, unsigned int wrLen, const unsigned char *wrBuf)
{
    bool ack = false;
    unsigned int i;

    if (Live(handle) && card.count > 0 && wrLen > 0)
    {
        Display *d = &card.displays[card.current];

        switch (slaveAddr)
        {
        case 0xA0:
            d->edidPointer = StoreEdid(d, wrBuf[0], wrBuf + 1, wrLen - 1);
            ack = true;
            break;
        case 0xB2:
            if (wrBuf[0] == 0x10 && wrLen >= 3)
            {
                d->regPointer = (unsigned short)(wrBuf[1] << 8 | wrBuf[2]);
                for (i = 3; i < wrLen; i++)
                    d->regs[(unsigned short)(d->regPointer + i - 3)] = wrBuf[i];
            }
            ack = true;
            break;
        case 0x92:
            ack = IspWrite(d, wrBuf, wrLen);
            break;
        case 0x6E:
            ack = DdcCiWrite(d, wrBuf, wrLen);
            break;
        }
    }
    Log('W', slaveAddr, wrBuf, wrLen, ack);
    return ack;
}

bool DDCRead(void *handle, unsigned char slaveAddr, unsigned int rdLen, unsigned char *rdBuf)
{
    bool ack = false;
    unsigned int i;

    if (Live(handle) && card.count > 0)
    {
        Display *d = &card.displays[card.current];

        ack = true;
        switch (slaveAddr)
        {
        case 0xA1:
            for (i = 0; i < rdLen; i++)
                rdBuf[i] = d->edid[d->edidPointer++];
            break;
        case 0xB3:
            for (i = 0; i < rdLen; i++)
                rdBuf[i] = d->regs[(unsigned short)(d->regPointer + i)];
            break;
        case 0x93:
            ack = d->inIsp;
            for (i = 0; ack && i < rdLen; i++)
                rdBuf[i] = FlashShiftOut(d);
            break;
        case 0x6F:
            if (d->replyLength == 0)
                SetReply(d, d->reply, 0);
            for (i = 0; i < rdLen; i++)
                rdBuf[i] = (int)i < d->replyLength ? d->reply[i] : 0;
            break;
        default:
            ack = false;
            break;
        }
    }
    Log('R', slaveAddr, rdBuf, rdLen, ack);
    return ack;
}
