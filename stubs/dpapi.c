/* Stand-in for Windows data protection on Linux, built by Konverter/Konverter.csproj
   into crypt32.dll.so and kernel32.dll.so. Protect and unprotect copy the bytes into a new
   buffer (no encryption); LocalFree frees that buffer. */
#include <stdlib.h>
#include <string.h>

typedef struct { int size; unsigned char *data; } blob;

static int copy(const blob *in, blob *out)
{
    out->data = malloc(in->size > 0 ? (size_t)in->size : 1);
    if (!out->data) return 0;
    memcpy(out->data, in->data, (size_t)in->size);
    out->size = in->size;
    return 1;
}

int CryptProtectData(const blob *in, const void *description, const blob *entropy,
                     void *reserved, void *prompt, int flags, blob *out)
{
    return copy(in, out);
}

int CryptUnprotectData(const blob *in, void **description, const blob *entropy,
                       void *reserved, void *prompt, int flags, blob *out)
{
    return copy(in, out);
}

void *LocalFree(void *mem)
{
    free(mem);
    return NULL;
}
