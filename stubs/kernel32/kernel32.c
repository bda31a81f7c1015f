/*
 * Stand-in for Windows' kernel32.dll, for running RawCopy.Win32 under Mono off Windows.
 * It is not Windows code: each function does the real work with the host's calls.
 * RawCopy.Win32.dll.config maps kernel32.dll to this library (os="!windows").
 * Strings arrive as UTF-16 (the W entry points); a failure leaves its Win32 error code in
 * errno, which Mono hands to Marshal.GetLastWin32Error.
 */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <sys/statvfs.h>

typedef int BOOL;

#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_NOT_ENOUGH_MEMORY 8
#define ERROR_NOT_READY 21
#define ERROR_INVALID_PARAMETER 87

static int win32_error_from_errno(int error)
{
    switch (error)
    {
    case ENOENT: return ERROR_PATH_NOT_FOUND;
    case ENOTDIR: return ERROR_PATH_NOT_FOUND;
    case EACCES: return ERROR_ACCESS_DENIED;
    case EIO: return ERROR_NOT_READY;
    default: return ERROR_INVALID_PARAMETER;
    }
}

/* UTF-16 to a new UTF-8 string (caller frees); NULL when out of memory. */
static char *utf16_to_utf8(const uint16_t *text)
{
    size_t length = 0;
    while (text[length] != 0)
        length++;

    char *result = malloc(length * 3 + 1);
    if (result == NULL)
        return NULL;

    char *out = result;
    for (size_t i = 0; i < length; i++)
    {
        uint32_t code = text[i];
        if (code >= 0xD800 && code <= 0xDBFF && i + 1 < length && text[i + 1] >= 0xDC00 && text[i + 1] <= 0xDFFF)
        {
            code = 0x10000 + ((code - 0xD800) << 10) + (text[i + 1] - 0xDC00);
            i++;
        }

        if (code < 0x80)
            *out++ = (char)code;
        else if (code < 0x800)
        {
            *out++ = (char)(0xC0 | (code >> 6));
            *out++ = (char)(0x80 | (code & 0x3F));
        }
        else if (code < 0x10000)
        {
            *out++ = (char)(0xE0 | (code >> 12));
            *out++ = (char)(0x80 | ((code >> 6) & 0x3F));
            *out++ = (char)(0x80 | (code & 0x3F));
        }
        else
        {
            *out++ = (char)(0xF0 | (code >> 18));
            *out++ = (char)(0x80 | ((code >> 12) & 0x3F));
            *out++ = (char)(0x80 | ((code >> 6) & 0x3F));
            *out++ = (char)(0x80 | (code & 0x3F));
        }
    }

    *out = 0;
    return result;
}

/* Free, total and caller-available bytes of the file system holding the directory. */
BOOL GetDiskFreeSpaceExW(
    const uint16_t *directoryName,
    uint64_t *freeBytesAvailableToCaller,
    uint64_t *totalNumberOfBytes,
    uint64_t *totalNumberOfFreeBytes)
{
    if (directoryName == NULL)
    {
        errno = ERROR_INVALID_PARAMETER;
        return 0;
    }

    char *path = utf16_to_utf8(directoryName);
    if (path == NULL)
    {
        errno = ERROR_NOT_ENOUGH_MEMORY;
        return 0;
    }

    struct statvfs info;
    int result = statvfs(path, &info);
    int error = errno;
    free(path);
    if (result != 0)
    {
        errno = win32_error_from_errno(error);
        return 0;
    }

    if (freeBytesAvailableToCaller != NULL)
        *freeBytesAvailableToCaller = (uint64_t)info.f_bavail * info.f_frsize;
    if (totalNumberOfBytes != NULL)
        *totalNumberOfBytes = (uint64_t)info.f_blocks * info.f_frsize;
    if (totalNumberOfFreeBytes != NULL)
        *totalNumberOfFreeBytes = (uint64_t)info.f_bfree * info.f_frsize;
    return 1;
}
