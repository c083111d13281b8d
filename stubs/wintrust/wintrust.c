/*
 * Stand-in for Windows' wintrust.dll, which Mono does not have. It exports WinVerifyTrust with
 * the WINTRUST_DATA and WINTRUST_FILE_INFO layouts that AuthenticodeVerifier marshals, and
 * answers 0 when the PE file named there carries an Authenticode signature (its security
 * directory, data directory entry 4, is not empty), else TRUST_E_NOSIGNATURE. It does not check
 * the signature or chain the certificate to a trusted root: there is no Windows certificate
 * store here.
 */
#include <stdint.h>
#include <stdio.h>

#define TRUST_E_NOSIGNATURE ((int32_t)0x800B0100)

typedef struct {
    uint32_t cbStruct;
    const uint16_t *pcwszFilePath;
    void *hFile;
    void *pgKnownSubject;
} WINTRUST_FILE_INFO;

typedef struct {
    uint32_t cbStruct;
    void *pPolicyCallbackData;
    void *pSIPClientData;
    uint32_t dwUIChoice;
    uint32_t fdwRevocationChecks;
    uint32_t dwUnionChoice;
    WINTRUST_FILE_INFO *pFile;
    uint32_t dwStateAction;
    void *hWVTStateData;
    uint16_t *pwszURLReference;
    uint32_t dwProvFlags;
    uint32_t dwUIContext;
    void *pSignatureSettings;
} WINTRUST_DATA;

/* UTF-16 to UTF-8, for fopen. */
static int to_utf8(const uint16_t *in, char *out, size_t size)
{
    size_t n = 0;
    for (; *in; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000) {
            c = 0x10000 + ((c - 0xD800) << 10) + (in[1] - 0xDC00);
            in++;
        }
        if (n + 5 > size) return 0;
        if (c < 0x80) {
            out[n++] = (char)c;
        } else if (c < 0x800) {
            out[n++] = (char)(0xC0 | (c >> 6));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            out[n++] = (char)(0xE0 | (c >> 12));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        } else {
            out[n++] = (char)(0xF0 | (c >> 18));
            out[n++] = (char)(0x80 | ((c >> 12) & 0x3F));
            out[n++] = (char)(0x80 | ((c >> 6) & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
    return 1;
}

static uint32_t read_u32(FILE *f, long offset, int *ok)
{
    unsigned char b[4];
    if (fseek(f, offset, SEEK_SET) != 0 || fread(b, 1, 4, f) != 4) {
        *ok = 0;
        return 0;
    }
    return b[0] | (b[1] << 8) | (b[2] << 16) | ((uint32_t)b[3] << 24);
}

/* Nonzero when the PE file's security directory has an address and a size. */
static int has_signature(FILE *f)
{
    int ok = 1;
    uint32_t pe = read_u32(f, 0x3C, &ok);
    if (!ok || read_u32(f, pe, &ok) != 0x00004550) return 0; /* "PE\0\0" */
    long optional = (long)pe + 24;
    uint32_t magic = read_u32(f, optional, &ok) & 0xFFFF;
    long directories;
    if (magic == 0x10B) directories = optional + 96;       /* PE32 */
    else if (magic == 0x20B) directories = optional + 112; /* PE32+ */
    else return 0;
    if (read_u32(f, directories - 4, &ok) <= 4 || !ok) return 0; /* NumberOfRvaAndSizes */
    uint32_t address = read_u32(f, directories + 4 * 8, &ok);
    uint32_t size = read_u32(f, directories + 4 * 8 + 4, &ok);
    return ok && address != 0 && size != 0;
}

int32_t WinVerifyTrust(void *hwnd, void *action, WINTRUST_DATA *data)
{
    char path[4096];
    (void)hwnd;
    (void)action;
    if (data == NULL || data->pFile == NULL || data->pFile->pcwszFilePath == NULL ||
        !to_utf8(data->pFile->pcwszFilePath, path, sizeof path))
        return TRUST_E_NOSIGNATURE;
    FILE *f = fopen(path, "rb");
    if (f == NULL) return TRUST_E_NOSIGNATURE;
    int signed_file = has_signature(f);
    fclose(f);
    return signed_file ? 0 : TRUST_E_NOSIGNATURE;
}
