/*
 * Stand-in for winscard.dll (PC/SC) and for the reader and the card or tag on it, so that the
 * Jalnovel RFID driver runs under Mono on Linux without hardware. It is not the PC/SC library:
 * it plays one OMNIKEY reader and at most one card, described in the text file that the
 * environment variable JALNOVEL_READER_FILE names:
 *
 *   reader=OMNIKEY CardMan 5x21-CL 0      (or HID Global OMNIKEY 5022 Smart Card Reader 0, or none)
 *   card=mifare1k                         (mifare1k: 64 blocks of 16 bytes; iso15693: 28 blocks of
 *                                          4 bytes; none)
 *   uid=04A1B2C3                          (hex)
 *   atr=01                                (the ATR's card-name byte, hex)
 *   block7=FFFFFFFFFFFFFF078069FFFFFFFFFFFF   (a block's bytes, hex; blocks not named are blank:
 *                                          zeros, Mifare sector trailers with the transport keys)
 *
 * The file is read again at every call, so editing it puts a card on the reader or takes it off;
 * writes to the card are written back to it. Each connect opens a connection of its own, at most 16
 * at a time on a context as pcsc-lite allows; releasing the context closes its connections. Mifare blocks are read and written only after an
 * authentication with a key loaded into the reader that matches the sector trailer's key A or B.
 * A status-change wait with no timeout returns a timeout after one second, so that a caller that
 * has been cancelled can end.
 */
#include <ctype.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef uint32_t DWORD;

#define SCARD_S_SUCCESS 0x0
#define SCARD_E_CANCELLED 0x80100002
#define SCARD_E_INVALID_HANDLE 0x80100003
#define SCARD_E_NO_MEMORY 0x80100006
#define SCARD_E_INSUFFICIENT_BUFFER 0x80100008
#define SCARD_E_UNKNOWN_READER 0x80100009
#define SCARD_E_TIMEOUT 0x8010000A
#define SCARD_E_NO_SMARTCARD 0x8010000C
#define SCARD_E_UNSUPPORTED_FEATURE 0x80100022
#define SCARD_E_NO_READERS_AVAILABLE 0x8010002E
#define SCARD_W_REMOVED_CARD 0x80100069

#define SCARD_STATE_CHANGED 0x02
#define SCARD_STATE_EMPTY 0x10
#define SCARD_STATE_PRESENT 0x20

#define READER_5X21 "OMNIKEY CardMan 5x21-CL 0"
#define READER_5022 "HID Global OMNIKEY 5022 Smart Card Reader 0"
#define PNP_NOTIFICATION "\\\\?PnP?\\Notification"

#define CARD_NONE 0
#define CARD_MIFARE1K 1
#define CARD_ISO15693 2
#define MAX_CONTEXTS 65536
#define FIRST_HANDLE 0x100
#define MAX_HANDLES 4096
#define MAX_CONTEXT_HANDLES 16

typedef struct
{
    const char *reader;
    void *userData;
    DWORD currentState;
    DWORD eventState;
    DWORD atrLength;
    uint8_t atr[36];
} READERSTATE;

typedef struct
{
    DWORD protocol;
    DWORD pciLength;
} IO_REQUEST;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char reader[128];
static int card;
static uint8_t uid[10];
static int uidLength;
static uint8_t atrName;
static uint8_t memory[1024];
static char signature[256];
static DWORD changes;
static uint8_t keys[32][6];
static uint8_t keyLoaded[32];
static int authenticatedSector = -1;
static int nextContext = 1;
static uint8_t contextState[MAX_CONTEXTS];
static intptr_t handleContext[MAX_HANDLES];

static int block_size(void) { return card == CARD_MIFARE1K ? 16 : 4; }
static int block_count(void) { return card == CARD_MIFARE1K ? 64 : 28; }
static int has_reader(void) { return reader[0] != 0; }
static int has_card(void) { return has_reader() && card != CARD_NONE; }

static int parse_hex(const char *text, uint8_t *bytes, int max)
{
    int count = 0;
    while (count < max && isxdigit((unsigned char)text[0]) && isxdigit((unsigned char)text[1]))
    {
        unsigned value;
        sscanf(text, "%2x", &value);
        bytes[count++] = (uint8_t)value;
        text += 2;
    }
    return count;
}

static void blank_memory(void)
{
    memset(memory, 0, sizeof(memory));
    if (card != CARD_MIFARE1K)
    {
        return;
    }
    static const uint8_t trailer[16] = { 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0x07, 0x80, 0x69,
                                         0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF };
    for (int sector = 0; sector < 16; sector++)
    {
        memcpy(memory + (sector * 4 + 3) * 16, trailer, 16);
    }
    memcpy(memory, uid, uidLength);
}

/* Reads the file; a change of reader or card counts as a card event and ends any authentication. */
static void load(void)
{
    const char *path = getenv("JALNOVEL_READER_FILE");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[512];
    char blocks[64][80];
    int blockNumbers[64];
    int blockLines = 0;
    reader[0] = 0;
    card = CARD_NONE;
    uidLength = 0;
    atrName = 0;
    while (file && fgets(line, sizeof(line), file))
    {
        line[strcspn(line, "\r\n")] = 0;
        char *value = strchr(line, '=');
        if (line[0] == '#' || !value)
        {
            continue;
        }
        *value++ = 0;
        if (strcmp(line, "reader") == 0)
        {
            snprintf(reader, sizeof(reader), "%s", strcmp(value, "none") == 0 ? "" : value);
        }
        else if (strcmp(line, "card") == 0)
        {
            card = strcmp(value, "mifare1k") == 0 ? CARD_MIFARE1K : strcmp(value, "iso15693") == 0 ? CARD_ISO15693 : CARD_NONE;
        }
        else if (strcmp(line, "uid") == 0)
        {
            uidLength = parse_hex(value, uid, sizeof(uid));
        }
        else if (strcmp(line, "atr") == 0)
        {
            parse_hex(value, &atrName, 1);
        }
        else if (strncmp(line, "block", 5) == 0 && blockLines < 64)
        {
            blockNumbers[blockLines] = atoi(line + 5);
            snprintf(blocks[blockLines++], sizeof(blocks[0]), "%s", value);
        }
    }
    if (file)
    {
        fclose(file);
    }
    blank_memory();
    for (int i = 0; i < blockLines; i++)
    {
        if (blockNumbers[i] >= 0 && blockNumbers[i] < block_count())
        {
            parse_hex(blocks[i], memory + blockNumbers[i] * block_size(), block_size());
        }
    }
    char now[256];
    snprintf(now, sizeof(now), "%s|%d|%d|%02X|%02X%02X%02X%02X%02X%02X%02X%02X", reader, card, uidLength, atrName,
             uid[0], uid[1], uid[2], uid[3], uid[4], uid[5], uid[6], uid[7]);
    if (strcmp(now, signature) != 0)
    {
        strcpy(signature, now);
        changes++;
        authenticatedSector = -1;
    }
}

static void save(void)
{
    const char *path = getenv("JALNOVEL_READER_FILE");
    char temporary[4096];
    snprintf(temporary, sizeof(temporary), "%s.tmp", path);
    FILE *file = fopen(temporary, "w");
    if (!file)
    {
        return;
    }
    fprintf(file, "reader=%s\ncard=%s\nuid=", reader, card == CARD_MIFARE1K ? "mifare1k" : "iso15693");
    for (int i = 0; i < uidLength; i++)
    {
        fprintf(file, "%02X", uid[i]);
    }
    fprintf(file, "\natr=%02X\n", atrName);
    for (int block = 0; block < block_count(); block++)
    {
        fprintf(file, "block%d=", block);
        for (int i = 0; i < block_size(); i++)
        {
            fprintf(file, "%02X", memory[block * block_size() + i]);
        }
        fprintf(file, "\n");
    }
    fclose(file);
    rename(temporary, path);
}

/* A PC/SC storage-card ATR: standard byte 0x03 (ISO 14443 A) or 0x0B (ISO 15693), then the card name. */
static DWORD build_atr(uint8_t *atr)
{
    static const uint8_t prefix[12] = { 0x3B, 0x8F, 0x80, 0x01, 0x80, 0x4F, 0x0C, 0xA0, 0x00, 0x00, 0x03, 0x06 };
    memset(atr, 0, 20);
    memcpy(atr, prefix, sizeof(prefix));
    atr[12] = card == CARD_ISO15693 ? 0x0B : 0x03;
    atr[14] = atrName;
    for (int i = 1; i < 19; i++)
    {
        atr[19] ^= atr[i];
    }
    return 20;
}

static int context_valid(intptr_t context)
{
    return context > 0 && context < MAX_CONTEXTS && contextState[context] == 1;
}

static int handle_valid(intptr_t handle)
{
    return handle >= FIRST_HANDLE && handle < FIRST_HANDLE + MAX_HANDLES && handleContext[handle - FIRST_HANDLE] != 0;
}

/* Opens a connection on the context: a new handle, or 0 when the context holds its most. */
static intptr_t open_handle(intptr_t context)
{
    int open = 0;
    int free = -1;
    for (int i = 0; i < MAX_HANDLES; i++)
    {
        open += handleContext[i] == context;
        free = free < 0 && handleContext[i] == 0 ? i : free;
    }
    if (open >= MAX_CONTEXT_HANDLES || free < 0)
    {
        return 0;
    }
    handleContext[free] = context;
    return FIRST_HANDLE + free;
}

DWORD SCardEstablishContext(DWORD scope, void *reserved1, void *reserved2, intptr_t *context)
{
    pthread_mutex_lock(&lock);
    DWORD result = SCARD_E_NO_READERS_AVAILABLE;
    if (nextContext < MAX_CONTEXTS)
    {
        *context = nextContext;
        contextState[nextContext++] = 1;
        result = SCARD_S_SUCCESS;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

DWORD SCardReleaseContext(intptr_t context)
{
    pthread_mutex_lock(&lock);
    DWORD result = context_valid(context) ? SCARD_S_SUCCESS : SCARD_E_INVALID_HANDLE;
    if (result == SCARD_S_SUCCESS)
    {
        contextState[context] = 2;
        for (int i = 0; i < MAX_HANDLES; i++)
        {
            handleContext[i] = handleContext[i] == context ? 0 : handleContext[i];
        }
    }
    pthread_mutex_unlock(&lock);
    return result;
}

DWORD SCardIsValidContext(intptr_t context)
{
    pthread_mutex_lock(&lock);
    DWORD result = context_valid(context) ? SCARD_S_SUCCESS : SCARD_E_INVALID_HANDLE;
    pthread_mutex_unlock(&lock);
    return result;
}

/* A length too small for the names is taken as a request for the length needed. */
DWORD SCardListReadersA(intptr_t context, const char *groups, char *readers, DWORD *length)
{
    pthread_mutex_lock(&lock);
    load();
    DWORD result = SCARD_E_NO_READERS_AVAILABLE;
    DWORD needed = (DWORD)strlen(reader) + 2;
    if (!context_valid(context))
    {
        result = SCARD_E_INVALID_HANDLE;
    }
    else if (has_reader())
    {
        if (readers && *length >= needed)
        {
            memcpy(readers, reader, needed - 1);
            readers[needed - 1] = 0;
        }
        *length = needed;
        result = SCARD_S_SUCCESS;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

DWORD SCardConnectA(intptr_t context, const char *readerName, DWORD shareMode, DWORD protocols, intptr_t *cardHandle, intptr_t *activeProtocol)
{
    pthread_mutex_lock(&lock);
    load();
    DWORD result = SCARD_S_SUCCESS;
    if (!context_valid(context))
    {
        result = SCARD_E_INVALID_HANDLE;
    }
    else if (!has_reader() || strcmp(readerName ? readerName : "", reader) != 0)
    {
        result = SCARD_E_UNKNOWN_READER;
    }
    else if (!has_card())
    {
        result = SCARD_E_NO_SMARTCARD;
    }
    else if ((*cardHandle = open_handle(context)) == 0)
    {
        result = SCARD_E_NO_MEMORY;
    }
    else
    {
        *activeProtocol = 2;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

DWORD SCardDisconnect(intptr_t cardHandle, DWORD disposition)
{
    pthread_mutex_lock(&lock);
    DWORD result = handle_valid(cardHandle) ? SCARD_S_SUCCESS : SCARD_E_INVALID_HANDLE;
    if (result == SCARD_S_SUCCESS)
    {
        handleContext[cardHandle - FIRST_HANDLE] = 0;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

DWORD SCardStatusA(intptr_t cardHandle, const char *readerName, int32_t *readerLength, int32_t *state, int32_t *protocol, uint8_t *atr, int32_t *atrLength)
{
    pthread_mutex_lock(&lock);
    load();
    DWORD result = !handle_valid(cardHandle) ? SCARD_E_INVALID_HANDLE : has_card() ? SCARD_S_SUCCESS : SCARD_W_REMOVED_CARD;
    if (result == SCARD_S_SUCCESS)
    {
        *readerLength = (int32_t)strlen(reader) + 1;
        *state = 6;
        *protocol = 2;
        uint8_t cardAtr[20];
        DWORD length = build_atr(cardAtr);
        memcpy(atr, cardAtr, *atrLength < (int32_t)length ? (size_t)*atrLength : length);
        *atrLength = (int32_t)length;
    }
    pthread_mutex_unlock(&lock);
    return result;
}

static DWORD elapsed_ms(const struct timespec *start)
{
    struct timespec now;
    clock_gettime(CLOCK_MONOTONIC, &now);
    return (DWORD)((now.tv_sec - start->tv_sec) * 1000 + (now.tv_nsec - start->tv_nsec) / 1000000);
}

/* Returns at once when a state differs from the caller's current state, else polls the file. */
DWORD SCardGetStatusChangeA(intptr_t context, int32_t timeout, READERSTATE *states, int32_t count)
{
    struct timespec start;
    clock_gettime(CLOCK_MONOTONIC, &start);
    DWORD limit = timeout < 0 ? 1000 : (DWORD)timeout;
    for (;;)
    {
        pthread_mutex_lock(&lock);
        load();
        DWORD result = SCARD_E_TIMEOUT;
        if (!context_valid(context))
        {
            result = contextState[context > 0 && context < MAX_CONTEXTS ? context : 0] == 2 ? SCARD_E_CANCELLED : SCARD_E_INVALID_HANDLE;
        }
        for (int i = 0; i < count && result == SCARD_E_TIMEOUT; i++)
        {
            DWORD event;
            states[i].atrLength = 0;
            memset(states[i].atr, 0, sizeof(states[i].atr));
            if (states[i].reader && strcmp(states[i].reader, PNP_NOTIFICATION) == 0)
            {
                event = has_reader() ? 0x10000 : 0;
            }
            else if (!has_reader() || !states[i].reader || strcmp(states[i].reader, reader) != 0)
            {
                result = SCARD_E_UNKNOWN_READER;
                break;
            }
            else
            {
                event = (changes << 16) | (has_card() ? SCARD_STATE_PRESENT : SCARD_STATE_EMPTY);
                if (has_card())
                {
                    states[i].atrLength = build_atr(states[i].atr);
                }
            }
            states[i].eventState = event;
            if (event != (states[i].currentState & ~(DWORD)SCARD_STATE_CHANGED))
            {
                states[i].eventState = event | SCARD_STATE_CHANGED;
                result = SCARD_S_SUCCESS;
            }
        }
        pthread_mutex_unlock(&lock);
        if (result != SCARD_E_TIMEOUT || elapsed_ms(&start) >= limit)
        {
            return result;
        }
        usleep(50000);
    }
}

static int reply(uint8_t *answer, int length, uint8_t sw1, uint8_t sw2)
{
    answer[length] = sw1;
    answer[length + 1] = sw2;
    return length + 2;
}

static int authenticate(int block, uint8_t keyType, uint8_t slot, uint8_t *answer)
{
    authenticatedSector = -1;
    if (card != CARD_MIFARE1K)
    {
        return reply(answer, 0, 0x6A, 0x81);
    }
    if (block >= 64 || slot >= 32 || !keyLoaded[slot] || (keyType != 0x60 && keyType != 0x61))
    {
        return reply(answer, 0, 0x63, 0x00);
    }
    const uint8_t *trailer = memory + ((block / 4) * 4 + 3) * 16;
    if (memcmp(keyType == 0x60 ? trailer : trailer + 10, keys[slot], 6) != 0)
    {
        return reply(answer, 0, 0x63, 0x00);
    }
    authenticatedSector = block / 4;
    return reply(answer, 0, 0x90, 0x00);
}

static int read_block(int block, uint8_t *answer)
{
    if (block >= block_count())
    {
        return reply(answer, 0, 0x6B, 0x00);
    }
    if (card == CARD_MIFARE1K && authenticatedSector != block / 4)
    {
        return reply(answer, 0, 0x69, 0x82);
    }
    memcpy(answer, memory + block * block_size(), block_size());
    if (card == CARD_MIFARE1K && block % 4 == 3)
    {
        memset(answer, 0, 6);
    }
    return reply(answer, block_size(), 0x90, 0x00);
}

static int write_block(int block, int length, const uint8_t *data, uint8_t *answer, int *modified)
{
    if (block >= block_count() || length != block_size() || (card == CARD_MIFARE1K && block == 0))
    {
        return reply(answer, 0, 0x6B, 0x00);
    }
    if (card == CARD_MIFARE1K && authenticatedSector != block / 4)
    {
        return reply(answer, 0, 0x69, 0x82);
    }
    memcpy(memory + block * block_size(), data, block_size());
    *modified = 1;
    return reply(answer, 0, 0x90, 0x00);
}

DWORD SCardTransmit(intptr_t cardHandle, IO_REQUEST *sendPci, const uint8_t *send, int32_t sendLength, IO_REQUEST *receivePci, uint8_t *receive, int32_t *receiveLength)
{
    uint8_t answer[300];
    int length = 0;
    int modified = 0;
    pthread_mutex_lock(&lock);
    load();
    DWORD result = !handle_valid(cardHandle) ? SCARD_E_INVALID_HANDLE : has_card() ? SCARD_S_SUCCESS : SCARD_W_REMOVED_CARD;
    if (result == SCARD_S_SUCCESS)
    {
        if (sendLength < 5 || send[0] != 0xFF)
        {
            length = reply(answer, 0, 0x6E, 0x00);
        }
        else if (send[1] == 0xCA)
        {
            memcpy(answer, uid, uidLength);
            length = reply(answer, uidLength, 0x90, 0x00);
        }
        else if (send[1] == 0x82 && sendLength >= 11 && send[3] < 32 && send[4] == 6)
        {
            memcpy(keys[send[3]], send + 5, 6);
            keyLoaded[send[3]] = 1;
            length = reply(answer, 0, 0x90, 0x00);
        }
        else if (send[1] == 0x88 && sendLength >= 6)
        {
            length = authenticate(send[3], send[4], send[5], answer);
        }
        else if (send[1] == 0x86 && sendLength >= 10)
        {
            length = authenticate(send[7], send[8], send[9], answer);
        }
        else if (send[1] == 0xB0)
        {
            length = read_block(send[3], answer);
        }
        else if (send[1] == 0xD6 && sendLength >= 5 + send[4])
        {
            length = write_block(send[3], send[4], send + 5, answer, &modified);
        }
        else if (send[1] == 0x68 && strcmp(reader, READER_5022) == 0)
        {
            /* The 5022's mode switch resets the card. */
            changes++;
            authenticatedSector = -1;
            length = reply(answer, 0, 0x90, 0x00);
        }
        else
        {
            length = reply(answer, 0, 0x6D, 0x00);
        }
        if (*receiveLength < length)
        {
            result = SCARD_E_INSUFFICIENT_BUFFER;
        }
        else
        {
            memcpy(receive, answer, length);
            *receiveLength = length;
        }
        if (modified)
        {
            save();
        }
    }
    pthread_mutex_unlock(&lock);
    return result;
}

/* Only the 5x21's mode switch (interface 0x04): it resets the card. */
DWORD SCardControl(intptr_t cardHandle, DWORD controlCode, const uint8_t *in, int32_t inLength, uint8_t *out, int32_t outLength, intptr_t *bytesReturned)
{
    pthread_mutex_lock(&lock);
    load();
    DWORD result = !handle_valid(cardHandle) ? SCARD_E_INVALID_HANDLE : has_card() ? SCARD_S_SUCCESS : SCARD_W_REMOVED_CARD;
    if (result == SCARD_S_SUCCESS)
    {
        if (strcmp(reader, READER_5X21) != 0 || controlCode != 0x00313234 || inLength < 5 || in[0] != 0x04)
        {
            result = SCARD_E_UNSUPPORTED_FEATURE;
        }
        else
        {
            changes++;
            authenticatedSector = -1;
            *bytesReturned = 0;
        }
    }
    pthread_mutex_unlock(&lock);
    return result;
}
