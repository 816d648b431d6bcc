/*
 * Stand-in for SIRT_Driver_Win32_PC.dll, the vendor driver of the SIRT radio stick.
 * The stick is a device and is not rebuilt here: this plain stand-in only lets SIRTCOM run.
 * The stick counts as attached when the environment variable SIRT_AIR names a readable file;
 * that file is what the meters in radio range send: one received frame a line, in hex
 * (spaces allowed), laid out as the REC response buffer (the rest of the 246 bytes is zero).
 * Built by gcc as libSIRT_Driver_Win32_PC.so, which Mono loads for "SIRT_Driver_Win32_PC.dll".
 */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>

#define BUFLEN 246
#define PLACES 5
#define FREE 0xFFFFFFFFu

enum { ACK = 0, USB_BT_FAILURE = 1, STACK_EMPTY = 3, PAM_STACK_FULL = 6, NOT_OPEN = 10, ALREADY_OPEN = 11 };

#pragma pack(push, 1)
typedef struct { uint8_t P12_01; uint8_t P12_02; } SirtReponse2Bytes;
typedef struct { uint8_t P12, VS0, VS1, VS2, VS3; } SirtSResVersion;
typedef struct { uint8_t P12_01; uint8_t ResponseBuffer[BUFLEN]; } SirtsResRec;
typedef struct { uint8_t Length; uint8_t CMD[BUFLEN]; } SirtsWritePamCmd;
typedef struct { uint8_t lengthCMD; uint8_t CMD[BUFLEN]; uint8_t lengthACK; uint8_t ResponseBuffer[BUFLEN]; } SirtTransparentCmd;
#pragma pack(pop)

static int is_open;
static uint8_t (*air)[BUFLEN];     /* the frames of the SIRT_AIR file */
static int air_count;
static uint32_t pam_register[PLACES];
static int *heard;                 /* indexes into air of the frames heard in this poll round */
static int heard_count, heard_next, in_round;

static uint32_t frame_address(const uint8_t *frame)
{
    return ((uint32_t)frame[3] << 24) | ((uint32_t)frame[4] << 16) | ((uint32_t)frame[5] << 8) | frame[6];
}

static int register_place(const uint32_t *places, uint32_t adr)
{
    for (int i = 0; i < PLACES; i++)
        if (places[i] == adr) return i;
    return -1;
}

static int read_air(const char *path)
{
    FILE *f = path ? fopen(path, "r") : NULL;
    char line[4096];
    if (!f) return 0;
    while (fgets(line, sizeof line, f)) {
        uint8_t frame[BUFLEN] = {0};
        int digits = 0;
        for (char *c = line; *c && digits < 2 * BUFLEN; c++) {
            if (!isxdigit((unsigned char)*c)) continue;
            int v = isdigit((unsigned char)*c) ? *c - '0' : tolower((unsigned char)*c) - 'a' + 10;
            frame[digits / 2] |= (uint8_t)(digits % 2 ? v : v << 4);
            digits++;
        }
        if (digits == 0) continue;
        air = realloc(air, (size_t)(air_count + 1) * BUFLEN);
        heard = realloc(heard, (size_t)(air_count + 1) * sizeof *heard);
        memcpy(air[air_count++], frame, BUFLEN);
    }
    fclose(f);
    return 1;
}

const char16_t *SIRT_GetDLLVersion(void)
{
    return u"SIRT driver stand-in 1.0";
}

uint16_t SIRT_Open(uint8_t comPort, uint8_t ctrl00, uint16_t interfaceTimeout, uint8_t *p12)
{
    *p12 = 0;
    if (is_open) return ALREADY_OPEN;
    air_count = 0;
    if (!read_air(getenv("SIRT_AIR"))) return USB_BT_FAILURE;
    for (int i = 0; i < PLACES; i++) pam_register[i] = FREE;
    heard_count = heard_next = in_round = 0;
    is_open = 1;
    return ACK;
}

uint16_t SIRT_Close(uint8_t *p12)
{
    *p12 = 0;
    if (!is_open) return NOT_OPEN;
    is_open = 0;
    return ACK;
}

uint16_t SIRT_Activate_SIRT(uint8_t modul1, uint8_t modul2, uint8_t actTimeout, SirtReponse2Bytes *response)
{
    response->P12_01 = response->P12_02 = 0;
    return is_open ? ACK : NOT_OPEN;
}

uint16_t SIRT_Deactivate_SIRT(uint8_t *p12)
{
    *p12 = 0;
    return is_open ? ACK : NOT_OPEN;
}

uint16_t SIRT_Get_Version(SirtSResVersion *version)
{
    if (!is_open) return NOT_OPEN;
    version->P12 = 0;
    version->VS0 = 1;
    version->VS1 = 0;
    version->VS2 = 0;
    version->VS3 = 0;
    return ACK;
}

uint16_t SIRT_Get_REC(uint8_t recParameter, SirtsResRec *rec)
{
    memset(rec, 0, sizeof *rec);
    if (!is_open) return NOT_OPEN;
    if (recParameter != 1) {
        heard_count = heard_next = in_round = 0;
        return ACK;
    }
    if (!in_round) {
        /* a new poll round: every BUP, and every SEMI or DEBUG whose address stands in the register now */
        uint32_t at_start[PLACES];
        memcpy(at_start, pam_register, sizeof at_start);
        heard_count = heard_next = 0;
        for (int i = 0; i < air_count; i++) {
            uint8_t appcode = air[i][8];
            int place = register_place(at_start, frame_address(air[i]));
            if (appcode == 0 || appcode == 1) {
                heard[heard_count++] = i;
            } else if ((appcode == 8 || appcode == 11) && place >= 0) {
                heard[heard_count++] = i;
                pam_register[place] = FREE; /* its PAM was delivered */
            }
        }
        in_round = 1;
    }
    if (heard_next < heard_count) {
        memcpy(rec->ResponseBuffer, air[heard[heard_next++]], BUFLEN);
        return ACK;
    }
    in_round = 0;
    return STACK_EMPTY;
}

uint16_t SIRT_Write_PAM(uint8_t p811, uint8_t p812, uint32_t adr, SirtsWritePamCmd cmd, uint8_t level,
                        uint32_t pin, const uint8_t *key, uint8_t *p12)
{
    int place = register_place(pam_register, adr);
    *p12 = 0;
    if (!is_open) return NOT_OPEN;
    if (p811 & 0x80) {
        for (int i = 0; i < PLACES; i++) pam_register[i] = FREE;
    } else if (p811 & 0x40) {
        if (place >= 0) pam_register[place] = FREE;
    } else if (place < 0) {
        place = register_place(pam_register, FREE);
        if (place < 0) return PAM_STACK_FULL;
        pam_register[place] = adr;
    }
    return ACK;
}

uint16_t SIRT_Read_PAMreg(uint8_t p82_1, uint8_t p82_2, uint32_t adr, SirtsResRec *rec)
{
    memset(rec, 0, sizeof *rec);
    if (!is_open) return NOT_OPEN;
    for (int i = 0; i < PLACES; i++)
        for (int b = 0; b < 4; b++)
            rec->ResponseBuffer[1 + 4 * i + b] = (uint8_t)(pam_register[i] >> (24 - 8 * b));
    return ACK;
}

uint16_t SIRT_SendTransparent(SirtTransparentCmd *cmd)
{
    if (!is_open) return NOT_OPEN;
    memcpy(cmd->ResponseBuffer, cmd->CMD, BUFLEN);
    cmd->lengthACK = cmd->lengthCMD;
    return ACK;
}

/* the stand-in's meters send in clear: the buffer stays as it is */
uint16_t SIRT_Decrypt(uint8_t *cryptBuffer, const uint8_t *cryptKey)
{
    return is_open ? ACK : NOT_OPEN;
}
