/*
 * Stand-in for Windows' winscard.dll with its readers and cards, for machines without them (see
 * the README). Built as libwinscard.so, which Mono loads for "winscard.dll". Windows' types:
 * DWORD and LONG are 32-bit, SCARDCONTEXT and SCARDHANDLE pointer-sized.
 *
 * The situation is read from the environment at each call, so a run or a test sets its own:
 *   WINSCARD_READERS  readers separated by ';', each "name" (empty) or "name=ATR" (a card, ATR in hex)
 *   WINSCARD_REFUSE   scopes whose context is refused: any of USER, TERMINAL, SYSTEM
 *   WINSCARD_FAIL     calls that fail: any of Transmit, Control
 * A card answers every command with 90 00; a reader answers the escape command (IOCTL_CCID_ESCAPE)
 * with a status byte 00.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef uint32_t DWORD;
typedef int32_t LONG;
typedef uintptr_t SCARDCONTEXT;
typedef uintptr_t SCARDHANDLE;

#define SCARD_S_SUCCESS              0x00000000
#define ERROR_ACCESS_DENIED          0x00000005
#define ERROR_INVALID_FUNCTION       0x00000001
#define SCARD_E_INVALID_HANDLE       0x80100003
#define SCARD_E_INSUFFICIENT_BUFFER  0x80100008
#define SCARD_E_UNKNOWN_READER       0x80100009
#define SCARD_E_NO_SMARTCARD         0x8010000C
#define SCARD_E_NOT_TRANSACTED       0x80100016
#define SCARD_E_NO_READERS_AVAILABLE 0x8010002E
#define SCARD_F_COMM_ERROR           0x80100013

#define SCARD_SHARE_DIRECT   3
#define SCARD_PROTOCOL_T0    1
#define SCARD_PROTOCOL_T1    2
#define SCARD_STATE_CHANGED  0x00000002
#define SCARD_STATE_EMPTY    0x00000010
#define SCARD_STATE_PRESENT  0x00000020
#define IOCTL_CCID_ESCAPE    0x003136B0

typedef struct {
    const char *szReader;
    void *pvUserData;
    DWORD dwCurrentState;
    DWORD dwEventState;
    DWORD cbAtr;
    unsigned char rgbAtr[36];
} SCARD_READERSTATEA;

#define MAX_READERS 16
#define MAX_NAME 128

typedef struct {
    char name[MAX_NAME];
    unsigned char atr[36];
    DWORD atr_len;      /* 0: no card */
} reader_t;

/* A card handle: the reader's index + 1, and 0x100 for a direct connection. */
#define HANDLE_DIRECT 0x100

static SCARDCONTEXT next_context = 0x1000;

static int listed(const char *variable, const char *word)
{
    const char *value = getenv(variable);
    size_t length = strlen(word);
    while (value && (value = strstr(value, word)) != NULL) {
        if (value[length] == '\0' || value[length] == ',' || value[length] == ' ' || value[length] == ';')
            return 1;
        value += length;
    }
    return 0;
}

static int hex(char c)
{
    if (c >= '0' && c <= '9') return c - '0';
    if (c >= 'a' && c <= 'f') return c - 'a' + 10;
    if (c >= 'A' && c <= 'F') return c - 'A' + 10;
    return -1;
}

static int load_readers(reader_t *readers)
{
    const char *value = getenv("WINSCARD_READERS");
    int count = 0;
    while (value && *value && count < MAX_READERS) {
        const char *end = strchr(value, ';');
        size_t length = end ? (size_t)(end - value) : strlen(value);
        const char *equals = memchr(value, '=', length);
        size_t name_length = equals ? (size_t)(equals - value) : length;
        reader_t *reader = &readers[count];
        memset(reader, 0, sizeof(*reader));
        if (name_length >= MAX_NAME)
            name_length = MAX_NAME - 1;
        memcpy(reader->name, value, name_length);
        if (equals) {
            const char *digit = equals + 1;
            while (digit + 1 < value + length && reader->atr_len < sizeof(reader->atr) && hex(digit[0]) >= 0 && hex(digit[1]) >= 0) {
                reader->atr[reader->atr_len++] = (unsigned char)(hex(digit[0]) * 16 + hex(digit[1]));
                digit += 2;
            }
        }
        if (name_length > 0)
            count++;
        value = end ? end + 1 : NULL;
    }
    return count;
}

static int find_reader(reader_t *readers, int count, const char *name)
{
    for (int i = 0; i < count; i++)
        if (name && strcmp(readers[i].name, name) == 0)
            return i;
    return -1;
}

LONG SCardEstablishContext(DWORD dwScope, const void *pvReserved1, const void *pvReserved2, SCARDCONTEXT *phContext)
{
    static const char *scopes[] = { "USER", "TERMINAL", "SYSTEM" };
    (void)pvReserved1; (void)pvReserved2;
    if (dwScope > 2 || listed("WINSCARD_REFUSE", scopes[dwScope]))
        return ERROR_ACCESS_DENIED;
    *phContext = next_context++;
    return SCARD_S_SUCCESS;
}

LONG SCardReleaseContext(SCARDCONTEXT hContext)
{
    return hContext ? SCARD_S_SUCCESS : SCARD_E_INVALID_HANDLE;
}

LONG SCardListReadersA(SCARDCONTEXT hContext, const char *mszGroups, char *mszReaders, DWORD *pcchReaders)
{
    reader_t readers[MAX_READERS];
    int count = load_readers(readers);
    DWORD length = 1;
    (void)mszGroups;
    if (!hContext)
        return SCARD_E_INVALID_HANDLE;
    if (count == 0)
        return SCARD_E_NO_READERS_AVAILABLE;
    for (int i = 0; i < count; i++)
        length += strlen(readers[i].name) + 1;
    if (mszReaders == NULL) {
        *pcchReaders = length;
        return SCARD_S_SUCCESS;
    }
    if (*pcchReaders < length) {
        *pcchReaders = length;
        return SCARD_E_INSUFFICIENT_BUFFER;
    }
    for (int i = 0; i < count; i++) {
        strcpy(mszReaders, readers[i].name);
        mszReaders += strlen(readers[i].name) + 1;
    }
    *mszReaders = '\0';
    *pcchReaders = length;
    return SCARD_S_SUCCESS;
}

LONG SCardGetStatusChangeA(SCARDCONTEXT hContext, DWORD dwTimeout, SCARD_READERSTATEA *rgReaderStates, DWORD cReaders)
{
    reader_t readers[MAX_READERS];
    int count = load_readers(readers);
    (void)dwTimeout;
    if (!hContext)
        return SCARD_E_INVALID_HANDLE;
    for (DWORD i = 0; i < cReaders; i++) {
        int index = find_reader(readers, count, rgReaderStates[i].szReader);
        if (index < 0)
            return SCARD_E_UNKNOWN_READER;
        rgReaderStates[i].cbAtr = readers[index].atr_len;
        memcpy(rgReaderStates[i].rgbAtr, readers[index].atr, readers[index].atr_len);
        rgReaderStates[i].dwEventState = SCARD_STATE_CHANGED | (readers[index].atr_len ? SCARD_STATE_PRESENT : SCARD_STATE_EMPTY);
    }
    return SCARD_S_SUCCESS;
}

LONG SCardConnectA(SCARDCONTEXT hContext, const char *szReader, DWORD dwShareMode, DWORD dwPreferredProtocols, SCARDHANDLE *phCard, DWORD *pdwActiveProtocol)
{
    reader_t readers[MAX_READERS];
    int index = find_reader(readers, load_readers(readers), szReader);
    if (!hContext)
        return SCARD_E_INVALID_HANDLE;
    if (index < 0)
        return SCARD_E_UNKNOWN_READER;
    if (dwShareMode == SCARD_SHARE_DIRECT) {
        *phCard = (SCARDHANDLE)(index + 1) | HANDLE_DIRECT;
        *pdwActiveProtocol = 0;
        return SCARD_S_SUCCESS;
    }
    if (readers[index].atr_len == 0)
        return SCARD_E_NO_SMARTCARD;
    *phCard = (SCARDHANDLE)(index + 1);
    *pdwActiveProtocol = (dwPreferredProtocols & SCARD_PROTOCOL_T1) ? SCARD_PROTOCOL_T1 : SCARD_PROTOCOL_T0;
    return SCARD_S_SUCCESS;
}

LONG SCardDisconnect(SCARDHANDLE hCard, DWORD dwDisposition)
{
    (void)dwDisposition;
    return hCard ? SCARD_S_SUCCESS : SCARD_E_INVALID_HANDLE;
}

LONG SCardTransmit(SCARDHANDLE hCard, const void *pioSendPci, const unsigned char *pbSendBuffer, DWORD cbSendLength,
                   void *pioRecvPci, unsigned char *pbRecvBuffer, DWORD *pcbRecvLength)
{
    (void)pioSendPci; (void)pbSendBuffer; (void)pioRecvPci;
    if (!hCard)
        return SCARD_E_INVALID_HANDLE;
    if ((hCard & HANDLE_DIRECT) || cbSendLength < 4)
        return SCARD_E_NOT_TRANSACTED;
    if (listed("WINSCARD_FAIL", "Transmit"))
        return SCARD_F_COMM_ERROR;
    if (*pcbRecvLength < 2)
        return SCARD_E_INSUFFICIENT_BUFFER;
    pbRecvBuffer[0] = 0x90;
    pbRecvBuffer[1] = 0x00;
    *pcbRecvLength = 2;
    return SCARD_S_SUCCESS;
}

LONG SCardControl(SCARDHANDLE hCard, DWORD dwControlCode, const void *lpInBuffer, DWORD cbInBufferSize,
                  void *lpOutBuffer, DWORD cbOutBufferSize, DWORD *lpBytesReturned)
{
    (void)lpInBuffer;
    if (!hCard)
        return SCARD_E_INVALID_HANDLE;
    if (dwControlCode != IOCTL_CCID_ESCAPE || cbInBufferSize == 0 || listed("WINSCARD_FAIL", "Control"))
        return ERROR_INVALID_FUNCTION;
    if (cbOutBufferSize < 1)
        return SCARD_E_INSUFFICIENT_BUFFER;
    ((unsigned char *)lpOutBuffer)[0] = 0x00;
    *lpBytesReturned = 1;
    return SCARD_S_SUCCESS;
}
