/* Stand-in for the Windows shell (shell32.dll) on machines without it: Mono loads this libshell32.so from the
   application's folder. It keeps the process's AppUserModelID that the application sets and hands back a copy. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

static uint16_t *identity;

static size_t length(const uint16_t *text)
{
    size_t count = 0;
    while (text[count]) count++;
    return count;
}

static uint16_t *copy(const uint16_t *text)
{
    size_t bytes = (length(text) + 1) * sizeof(uint16_t);
    uint16_t *result = malloc(bytes);
    if (result) memcpy(result, text, bytes);
    return result;
}

int SetCurrentProcessExplicitAppUserModelID(const uint16_t *value)
{
    uint16_t *kept = copy(value);
    if (!kept) return 0x8007000E; /* E_OUTOFMEMORY */
    free(identity);
    identity = kept;
    return 0;
}

/* The copy is allocated with malloc, which Marshal.FreeCoTaskMem frees under Mono. */
int GetCurrentProcessExplicitAppUserModelID(uint16_t **value)
{
    *value = identity ? copy(identity) : NULL;
    if (!identity) return 0x80070490; /* HRESULT_FROM_WIN32(ERROR_NOT_FOUND) */
    return *value ? 0 : 0x8007000E;
}
