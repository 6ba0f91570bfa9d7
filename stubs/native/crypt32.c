/*
 * Stand-in for Windows DPAPI in crypt32.dll (CryptProtectData / CryptUnprotectData), for Linux.
 * Built with gcc into the program folder as crypt32.dll (stubs/native/NativeStandIns.targets); used by
 * the desktop's LordarioSecureTokenStore. A plain stand-in for the OS's protection: the protected blob is
 * a header, a digest of the optional entropy and the bytes themselves, so it is NOT secret. Unprotect
 * refuses a blob that is not one of these or was made with other entropy, as DPAPI does. The output
 * buffer is malloc'd, for kernel32.dll's LocalFree (stubs/native/kernel32.c) to free.
 */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef int BOOL;

typedef struct {
    uint32_t length;
    uint8_t *data;
} DATA_BLOB;

static const uint8_t Magic[8] = { 'R', 'R', 'D', 'P', 'A', 'P', 'I', '1' };
enum { HeaderLength = sizeof(Magic) + sizeof(uint64_t) };

static uint64_t digest(const DATA_BLOB *entropy)
{
    uint64_t hash = 14695981039346656037ULL; /* FNV-1a */
    if (entropy != NULL && entropy->data != NULL)
        for (uint32_t index = 0; index < entropy->length; index++)
            hash = (hash ^ entropy->data[index]) * 1099511628211ULL;
    return hash;
}

BOOL CryptProtectData(const DATA_BLOB *input, const void *description, const DATA_BLOB *entropy,
                      void *reserved, void *prompt, uint32_t flags, DATA_BLOB *output)
{
    (void)description; (void)reserved; (void)prompt; (void)flags;
    if (input == NULL || output == NULL || (input->length > 0 && input->data == NULL)) {
        errno = EINVAL;
        return 0;
    }
    uint8_t *buffer = malloc((size_t)HeaderLength + input->length);
    if (buffer == NULL) {
        errno = ENOMEM;
        return 0;
    }
    uint64_t hash = digest(entropy);
    memcpy(buffer, Magic, sizeof(Magic));
    memcpy(buffer + sizeof(Magic), &hash, sizeof(hash));
    if (input->length > 0)
        memcpy(buffer + HeaderLength, input->data, input->length);
    output->length = HeaderLength + input->length;
    output->data = buffer;
    return 1;
}

BOOL CryptUnprotectData(const DATA_BLOB *input, void **description, const DATA_BLOB *entropy,
                        void *reserved, void *prompt, uint32_t flags, DATA_BLOB *output)
{
    (void)reserved; (void)prompt; (void)flags;
    uint64_t hash = digest(entropy);
    if (description != NULL)
        *description = NULL;
    if (input == NULL || output == NULL || input->data == NULL || input->length < HeaderLength ||
        memcmp(input->data, Magic, sizeof(Magic)) != 0 ||
        memcmp(input->data + sizeof(Magic), &hash, sizeof(hash)) != 0) {
        errno = EINVAL;
        return 0;
    }
    uint32_t length = input->length - HeaderLength;
    uint8_t *buffer = malloc(length > 0 ? length : 1);
    if (buffer == NULL) {
        errno = ENOMEM;
        return 0;
    }
    memcpy(buffer, input->data + HeaderLength, length);
    output->length = length;
    output->data = buffer;
    return 1;
}
