/* Stand-in for Windows' kernel32.dll: FormatMessage, with the system's text for an errno value. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define FORMAT_MESSAGE_ALLOCATE_BUFFER 0x0100
#define FORMAT_MESSAGE_IGNORE_INSERTS 0x0200
#define FORMAT_MESSAGE_FROM_SYSTEM 0x1000

/* Writes the text in UTF-16 to a buffer from malloc (the caller frees it) and returns its length. */
int FormatMessage(uint32_t dwFlags, const void *lpSource, uint32_t dwMessageId, uint32_t dwLanguageId,
                  uint16_t **lpBuffer, uint32_t nSize, void *Arguments)
{
    if (dwFlags != (FORMAT_MESSAGE_ALLOCATE_BUFFER | FORMAT_MESSAGE_FROM_SYSTEM | FORMAT_MESSAGE_IGNORE_INSERTS))
        return 0;
    const char *text = strerror((int)dwMessageId);
    size_t length = strlen(text);
    uint16_t *buffer = malloc((length + 1) * sizeof(uint16_t));
    if (buffer == NULL)
        return 0;
    for (size_t i = 0; i <= length; i++)
        buffer[i] = (unsigned char)text[i];
    *lpBuffer = buffer;
    return (int)length;
}
