/*
 * Stand-in for the PC/SC card reader (winscard.dll): a device that can't be had here.
 * One reader; its card is the .DDD image named by LECTEURCARTE_CARTE. The image is split into
 * blocks as DddParser.SplitBlocks does (fid 2 bytes, type, length 2 bytes, data) and the
 * tachograph APDUs that CardReader sends are answered from them. ABI as CardReader declares it:
 * 32-bit DWORD and lengths, UTF-16 reader names, an IO request of two uint.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>

#define OK 0
#define NO_CARD 0x8010000C
#define BAD_HANDLE 0x80100003
#define BUF_SMALL 0x80100008

typedef struct { uint16_t fid; uint8_t type; uint32_t len; const uint8_t *data; } Block;

static const char16_t READER[] = u"Lecteur de carte (simulé) 0";
static uint8_t *image;
static Block blocks[256];
static int nblocks;
static int app = -1;            /* -1 none (root), 0 = G1 application, 2 = G2 application */
static const Block *selected;
static int hashed;

static int load(void)
{
    const char *path = getenv("LECTEURCARTE_CARTE");
    FILE *f = path && *path ? fopen(path, "rb") : NULL;
    if (!f) return 0;
    fseek(f, 0, SEEK_END);
    long n = ftell(f);
    fseek(f, 0, SEEK_SET);
    free(image);
    image = malloc(n > 0 ? n : 1);
    n = (long)fread(image, 1, n, f);
    fclose(f);
    nblocks = 0;
    for (long i = 0; i + 5 <= n && nblocks < 256;)
    {
        Block b = { (uint16_t)(image[i] << 8 | image[i + 1]), image[i + 2], (uint32_t)(image[i + 3] << 8 | image[i + 4]), image + i + 5 };
        if (b.type > 3 || i + 5 + (long)b.len > n) break;
        blocks[nblocks++] = b;
        i += 5 + b.len;
    }
    return nblocks > 0;
}

static const Block *find(uint16_t fid, int type)
{
    for (int i = 0; i < nblocks; i++) if (blocks[i].fid == fid && blocks[i].type == type) return &blocks[i];
    return NULL;
}

static int has_type(int type)
{
    for (int i = 0; i < nblocks; i++) if (blocks[i].type == type && blocks[i].fid != 0x0002 && blocks[i].fid != 0x0005) return 1;
    return 0;
}

int32_t SCardEstablishContext(uint32_t scope, void *r1, void *r2, intptr_t *ctx) { *ctx = 1; return OK; }
int32_t SCardReleaseContext(intptr_t ctx) { return OK; }

int32_t SCardListReadersW(intptr_t ctx, const uint16_t *groups, uint16_t *readers, int32_t *len)
{
    int32_t need = (int32_t)(sizeof READER / sizeof READER[0]) + 1;
    if (!readers) { *len = need; return OK; }
    if (*len < need) return BUF_SMALL;
    memcpy(readers, READER, sizeof READER);
    readers[need - 1] = 0;
    *len = need;
    return OK;
}

int32_t SCardConnectW(intptr_t ctx, const uint16_t *reader, uint32_t share, uint32_t proto, intptr_t *card, uint32_t *active)
{
    if (!load()) return (int32_t)NO_CARD;
    app = -1; selected = NULL; hashed = 0;
    *card = 1; *active = 2;
    return OK;
}

int32_t SCardDisconnect(intptr_t card, uint32_t disp) { return OK; }

typedef struct { uint32_t proto, len; } IoReq;

int32_t SCardTransmit(intptr_t card, IoReq *send, const uint8_t *s, int32_t slen, void *recv, uint8_t *r, int32_t *rlen)
{
    if (card != 1 || !nblocks) return (int32_t)BAD_HANDLE;
    int32_t n = 0;
    uint16_t sw = 0x6D00;
    if (slen >= 4 && s[1] == 0xA4 && s[2] == 0x00) { app = -1; selected = NULL; sw = 0x9000; }   /* SELECT MF */
    else if (slen >= 7 && s[1] == 0xA4 && s[2] == 0x02)                                          /* SELECT EF */
    {
        uint16_t fid = (uint16_t)(s[5] << 8 | s[6]);
        int root = fid == 0x0002 || fid == 0x0005;
        selected = (app < 0) == root ? find(fid, app < 0 ? 0 : app) : NULL;
        hashed = 0;
        sw = selected ? 0x9000 : 0x6A82;
    }
    else if (slen >= 5 && s[1] == 0xA4 && s[2] == 0x04)                                          /* SELECT application */
    {
        int g = slen >= 11 && !memcmp(s + 5, "\xFF\x54\x41\x43\x48\x4F", 6) ? 0 : slen >= 11 && !memcmp(s + 5, "\xFF\x53\x4D\x52\x44\x54", 6) ? 2 : -1;
        if (g >= 0 && has_type(g)) { app = g; selected = NULL; sw = 0x9000; } else sw = 0x6A82;
    }
    else if (slen >= 5 && s[1] == 0xB0)                                                          /* READ BINARY */
    {
        uint32_t off = (uint32_t)((s[2] & 0x7F) << 8 | s[3]), le = s[4] ? s[4] : 256;
        if (!selected) sw = 0x6986;
        else if (off >= selected->len) sw = 0x6B00;
        else { n = (int32_t)(selected->len - off < le ? selected->len - off : le); memcpy(r, selected->data + off, n); sw = 0x9000; }
    }
    else if (slen >= 4 && s[0] == 0x80 && s[1] == 0x2A && s[2] == 0x90) { hashed = selected != NULL; sw = hashed ? 0x9000 : 0x6985; }  /* PSO hash */
    else if (slen >= 4 && s[1] == 0x2A && s[2] == 0x9E)                                          /* PSO compute signature */
    {
        const Block *sig = hashed ? find(selected->fid, selected->type + 1) : NULL;
        if (sig && sig->len <= 256) { n = (int32_t)sig->len; memcpy(r, sig->data, n); sw = 0x9000; } else sw = 0x6A88;
    }
    if (*rlen < n + 2) return (int32_t)BUF_SMALL;
    r[n] = (uint8_t)(sw >> 8); r[n + 1] = (uint8_t)sw;
    *rlen = n + 2;
    return OK;
}
