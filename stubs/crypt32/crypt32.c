/* Stands in for Windows DPAPI (crypt32.dll CryptProtectData/CryptUnprotectData and kernel32.dll
 * LocalFree) on Linux, for the tests: data is sealed with AES-256-GCM under a key kept in the
 * user's profile (~/.config/tm-dpapi/key, made on first use, readable by the user only), with
 * the optional entropy as associated data. Blob: "TMDP" | nonce(12) | tag(16) | cipher text. */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <openssl/evp.h>
#include <openssl/rand.h>

typedef struct { uint32_t cbData; uint8_t *pbData; } DATA_BLOB;

#define KEY_BYTES 32
#define NONCE_BYTES 12
#define TAG_BYTES 16
static const uint8_t Magic[4] = { 'T', 'M', 'D', 'P' };

static int load_key(uint8_t key[KEY_BYTES])
{
    const char *home = getenv("HOME");
    char dir[4000], path[4096];
    if (!home) return 0;
    snprintf(dir, sizeof dir, "%s/.config/tm-dpapi", home);
    snprintf(path, sizeof path, "%s/key", dir);
    int fd = open(path, O_RDONLY);
    if (fd < 0) {
        char parent[4096];
        snprintf(parent, sizeof parent, "%s/.config", home);
        mkdir(parent, 0700);
        mkdir(dir, 0700);
        uint8_t fresh[KEY_BYTES];
        if (RAND_bytes(fresh, KEY_BYTES) != 1) return 0;
        fd = open(path, O_WRONLY | O_CREAT | O_EXCL, 0600);
        if (fd >= 0) {
            int ok = write(fd, fresh, KEY_BYTES) == KEY_BYTES;
            close(fd);
            if (!ok) return 0;
        } else if (errno != EEXIST) {
            return 0;
        }
        fd = open(path, O_RDONLY);
        if (fd < 0) return 0;
    }
    int ok = read(fd, key, KEY_BYTES) == KEY_BYTES;
    close(fd);
    return ok;
}

static int gcm(int encrypt, const uint8_t *key, const uint8_t *nonce, const DATA_BLOB *aad,
               const uint8_t *in, int len, uint8_t *out, uint8_t *tag)
{
    EVP_CIPHER_CTX *ctx = EVP_CIPHER_CTX_new();
    int n = 0, ok = ctx != NULL
        && EVP_CipherInit_ex(ctx, EVP_aes_256_gcm(), NULL, key, nonce, encrypt) == 1;
    if (ok && aad && aad->cbData > 0) ok = EVP_CipherUpdate(ctx, NULL, &n, aad->pbData, (int)aad->cbData) == 1;
    if (ok && len > 0) ok = EVP_CipherUpdate(ctx, out, &n, in, len) == 1;
    if (ok && !encrypt) ok = EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_TAG, TAG_BYTES, tag) == 1;
    if (ok) ok = EVP_CipherFinal_ex(ctx, out + n, &n) == 1;
    if (ok && encrypt) ok = EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_GET_TAG, TAG_BYTES, tag) == 1;
    EVP_CIPHER_CTX_free(ctx);
    return ok;
}

int CryptProtectData(DATA_BLOB *in, const void *descr, DATA_BLOB *entropy, void *reserved,
                     void *prompt, uint32_t flags, DATA_BLOB *out)
{
    (void)descr; (void)reserved; (void)prompt; (void)flags;
    uint8_t key[KEY_BYTES];
    if (!in || !out || !load_key(key)) return 0;
    uint32_t size = 4 + NONCE_BYTES + TAG_BYTES + in->cbData;
    uint8_t *blob = malloc(size ? size : 1);
    if (!blob) return 0;
    memcpy(blob, Magic, 4);
    int ok = RAND_bytes(blob + 4, NONCE_BYTES) == 1
        && gcm(1, key, blob + 4, entropy, in->pbData, (int)in->cbData,
               blob + 4 + NONCE_BYTES + TAG_BYTES, blob + 4 + NONCE_BYTES);
    memset(key, 0, sizeof key);
    if (!ok) { free(blob); return 0; }
    out->cbData = size;
    out->pbData = blob;
    return 1;
}

int CryptUnprotectData(DATA_BLOB *in, void *descr, DATA_BLOB *entropy, void *reserved,
                       void *prompt, uint32_t flags, DATA_BLOB *out)
{
    (void)descr; (void)reserved; (void)prompt; (void)flags;
    uint8_t key[KEY_BYTES];
    if (!in || !out || in->cbData < 4 + NONCE_BYTES + TAG_BYTES || memcmp(in->pbData, Magic, 4) != 0)
        return 0;
    if (!load_key(key)) return 0;
    uint32_t len = in->cbData - 4 - NONCE_BYTES - TAG_BYTES;
    uint8_t *plain = malloc(len ? len : 1);
    if (!plain) return 0;
    int ok = gcm(0, key, in->pbData + 4, entropy, in->pbData + 4 + NONCE_BYTES + TAG_BYTES, (int)len,
                 plain, in->pbData + 4 + NONCE_BYTES);
    memset(key, 0, sizeof key);
    if (!ok) { memset(plain, 0, len); free(plain); return 0; }
    out->cbData = len;
    out->pbData = plain;
    return 1;
}

/* kernel32.dll LocalFree: the blobs above come from malloc. */
void *LocalFree(void *mem)
{
    free(mem);
    return NULL;
}
