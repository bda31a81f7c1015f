/*
 * Stand-in for Windows' device calls, built into the kernel32 stand-in library (see kernel32.c).
 * It is not Windows code: it plays kernel32's drive and volume calls, Restart Manager's
 * (rstrtmgr.dll) lock-holder lookup and shell32's IsUserAnAdmin for RawCopy.Win32 under Mono.
 * Drives are plain files in the folder named by RAWCOPY_STUB_DRIVES, read again at each call:
 * PhysicalDriveN.img is \\.\PhysicalDriveN, and PhysicalDriveN.txt beside it describes the drive,
 * its volumes and the processes holding them (README.drives.md gives the layout). Only device
 * paths open. A drive handle is the backing file's descriptor; a volume handle names its drive
 * and volume. Failures leave their Win32 code in errno (Mono's Marshal.GetLastWin32Error).
 */
#include <ctype.h>
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>

typedef int BOOL;

#define ERROR_INVALID_FUNCTION 1
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_TOO_MANY_OPEN_FILES 4
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NO_MORE_FILES 18
#define ERROR_SECTOR_NOT_FOUND 27
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122
#define ERROR_NEGATIVE_SEEK 131
#define ERROR_MORE_DATA 234
#define ERROR_UNRECOGNIZED_VOLUME 1005

#define GENERIC_WRITE 0x40000000u
#define IOCTL_STORAGE_QUERY_PROPERTY 0x002D1400u
#define IOCTL_STORAGE_GET_DEVICE_NUMBER 0x002D1080u
#define IOCTL_DISK_GET_DRIVE_GEOMETRY_EX 0x000700A0u
#define IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS 0x00560000u
#define FSCTL_LOCK_VOLUME 0x00090018u
#define FSCTL_DISMOUNT_VOLUME 0x00090020u
#define FSCTL_ALLOW_EXTENDED_DASD_IO 0x00090083u

#define INVALID_HANDLE ((void *)(intptr_t)-1)
#define VOLUME_HANDLE 0x40000000
#define MAX_DRIVES 64
#define MAX_VOLUMES 16
#define MAX_HOLDERS 16
#define MAX_FDS 4096

typedef struct
{
    long long offset, length;
    char letter;
    char label[64], fs[16];
} volume_t;

typedef struct
{
    int volume;
    uint32_t pid;
    char name[64];
    int type;
} holder_t;

typedef struct
{
    int number, bus, removable, sector, volume_count, holder_count;
    uint32_t max_transfer;
    long long size;
    char model[64], firmware[32], serial[64];
    volume_t volumes[MAX_VOLUMES];
    holder_t holders[MAX_HOLDERS];
} drive_t;

/* Drive number + 1 of each open drive descriptor, and its sector size. */
static int fd_drive[MAX_FDS], fd_sector[MAX_FDS];

static BOOL fail(int code)
{
    errno = code;
    return 0;
}

/* STORAGE_BUS_TYPE values by the names the .txt uses. */
static const char *bus_names[] = {
    "Unknown", "SCSI", "ATAPI", "ATA", "1394", "SSA", "Fibre", "USB", "RAID", "iSCSI",
    "SAS", "SATA", "SD", "MMC", "Virtual", "FileBackedVirtual", "Spaces", "NVMe"};

/* RM_APP_TYPE values by name. */
static int app_type(const char *name)
{
    static const char *names[] = {"Unknown", "MainWindow", "OtherWindow", "Service", "Explorer", "Console"};
    for (int i = 0; i < 6; i++)
        if (strcasecmp(name, names[i]) == 0)
            return i;
    return strcasecmp(name, "Critical") == 0 ? 1000 : 0;
}

static int drive_file(int number, const char *extension, char *out, size_t size)
{
    const char *folder = getenv("RAWCOPY_STUB_DRIVES");
    if (folder == NULL || *folder == 0)
        return 0;
    return snprintf(out, size, "%s/PhysicalDrive%d.%s", folder, number, extension) < (int)size;
}

static void trim(char *text)
{
    size_t length = strlen(text);
    while (length > 0 && isspace((unsigned char)text[length - 1]))
        text[--length] = 0;
}

/* Reads PhysicalDriveN.img's size and PhysicalDriveN.txt; 0 when the drive does not exist. */
static int load_drive(int number, drive_t *drive)
{
    char path[4096], line[512], key[32], value[448];
    struct stat info;
    if (number < 0 || number >= MAX_DRIVES || !drive_file(number, "img", path, sizeof path) ||
        stat(path, &info) != 0 || !S_ISREG(info.st_mode))
        return 0;

    memset(drive, 0, sizeof *drive);
    drive->number = number;
    drive->size = info.st_size;
    drive->sector = 512;
    drive->max_transfer = 1024 * 1024;
    snprintf(drive->model, sizeof drive->model, "Stand-in Disk %d", number);

    FILE *text = drive_file(number, "txt", path, sizeof path) ? fopen(path, "r") : NULL;
    while (text != NULL && fgets(line, sizeof line, text) != NULL)
    {
        if (sscanf(line, " %31[a-z] = %447[^\n]", key, value) != 2)
            continue;
        trim(value);
        if (strcmp(key, "model") == 0)
            snprintf(drive->model, sizeof drive->model, "%s", value);
        else if (strcmp(key, "firmware") == 0)
            snprintf(drive->firmware, sizeof drive->firmware, "%s", value);
        else if (strcmp(key, "serial") == 0)
            snprintf(drive->serial, sizeof drive->serial, "%s", value);
        else if (strcmp(key, "removable") == 0)
            drive->removable = value[0] == '1' || tolower((unsigned char)value[0]) == 'y';
        else if (strcmp(key, "sector") == 0)
            drive->sector = atoi(value) > 0 ? atoi(value) : 512;
        else if (strcmp(key, "maxtransfer") == 0)
            drive->max_transfer = (uint32_t)strtoul(value, NULL, 10);
        else if (strcmp(key, "bus") == 0)
        {
            for (int i = 0; i < (int)(sizeof bus_names / sizeof bus_names[0]); i++)
                if (strcasecmp(value, bus_names[i]) == 0)
                    drive->bus = i;
        }
        else if (strcmp(key, "volume") == 0 && drive->volume_count < MAX_VOLUMES)
        {
            volume_t *volume = &drive->volumes[drive->volume_count];
            if (sscanf(value, "%lld %lld %c %63s %15s", &volume->offset, &volume->length, &volume->letter, volume->label, volume->fs) != 5)
                continue;
            volume->letter = volume->letter == '-' ? 0 : (char)toupper((unsigned char)volume->letter);
            if (strcmp(volume->label, "-") == 0)
                volume->label[0] = 0;
            drive->volume_count++;
        }
        else if (strcmp(key, "held") == 0 && drive->holder_count < MAX_HOLDERS)
        {
            holder_t *holder = &drive->holders[drive->holder_count];
            char type[32] = "Unknown";
            if (sscanf(value, "%d %u %63s %31s", &holder->volume, &holder->pid, holder->name, type) < 3)
                continue;
            holder->volume--;
            holder->type = app_type(type);
            drive->holder_count++;
        }
    }

    if (text != NULL)
        fclose(text);
    return 1;
}

/* Drive numbers present in the folder, ascending. */
static int list_drives(int *numbers)
{
    const char *folder = getenv("RAWCOPY_STUB_DRIVES");
    DIR *directory = folder != NULL && *folder != 0 ? opendir(folder) : NULL;
    int count = 0, number;
    char tail[8];
    struct dirent *entry;
    while (directory != NULL && (entry = readdir(directory)) != NULL)
    {
        if (sscanf(entry->d_name, "PhysicalDrive%d.%7s", &number, tail) == 2 && strcmp(tail, "img") == 0 &&
            number >= 0 && number < MAX_DRIVES && count < MAX_DRIVES)
            numbers[count++] = number;
    }

    if (directory != NULL)
        closedir(directory);
    for (int i = 1; i < count; i++)
        for (int j = i; j > 0 && numbers[j - 1] > numbers[j]; j--)
        {
            number = numbers[j];
            numbers[j] = numbers[j - 1];
            numbers[j - 1] = number;
        }
    return count;
}

/* ASCII copy of a UTF-16 string; 0 when it is longer or holds other characters. */
static int narrow(const uint16_t *text, char *out, size_t size)
{
    size_t i = 0;
    for (; text != NULL && text[i] != 0; i++)
    {
        if (text[i] >= 0x80 || i + 1 >= size)
            return 0;
        out[i] = (char)text[i];
    }
    out[i] = 0;
    return text != NULL;
}

static BOOL widen(const char *text, uint16_t *out, size_t size, int double_null)
{
    size_t length = strlen(text);
    if (out == NULL || length + 1 + (double_null ? 1 : 0) > size)
        return fail(double_null ? ERROR_MORE_DATA : ERROR_INSUFFICIENT_BUFFER);
    for (size_t i = 0; i <= length; i++)
        out[i] = (uint16_t)(unsigned char)text[i];
    if (double_null)
        out[length + 1] = 0;
    return 1;
}

static void volume_name(int number, int index, char *out, size_t size)
{
    snprintf(out, size, "\\\\?\\Volume{5354554e-0000-0000-%04x-%012x}\\", number, index + 1);
}

/*
 * Finds the volume that a path names: \\.\E:, \\?\E:, E:\ or \\?\Volume{...}, with or without
 * the trailing backslash.
 */
static int find_volume(const char *path, drive_t *drive, int *index)
{
    int numbers[MAX_DRIVES], count = list_drives(numbers);
    char name[96];
    size_t length = strlen(path);
    if (length > 0 && path[length - 1] == '\\')
        length--;
    for (int d = 0; d < count; d++)
    {
        if (!load_drive(numbers[d], drive))
            continue;
        for (int v = 0; v < drive->volume_count; v++)
        {
            volume_name(drive->number, v, name, sizeof name);
            char letter = drive->volumes[v].letter;
            int letter_match = letter != 0 &&
                ((length == 6 && (strncmp(path, "\\\\.\\", 4) == 0 || strncmp(path, "\\\\?\\", 4) == 0) && toupper((unsigned char)path[4]) == letter && path[5] == ':') ||
                 (length == 2 && toupper((unsigned char)path[0]) == letter && path[1] == ':'));
            if (letter_match || (length == strlen(name) - 1 && strncasecmp(path, name, length) == 0))
            {
                *index = v;
                return 1;
            }
        }
    }
    return 0;
}

static int is_volume_handle(void *handle)
{
    return ((intptr_t)handle & ~(intptr_t)0xFFFFFF) == VOLUME_HANDLE;
}

/* The drive (and volume, -1 for a drive handle) that a handle stands for. */
static int resolve_handle(void *handle, drive_t *drive, int *index)
{
    intptr_t value = (intptr_t)handle;
    if (is_volume_handle(handle))
    {
        *index = (int)(value & 0xFF);
        return load_drive((int)((value >> 8) & 0xFFFF), drive) && *index < drive->volume_count;
    }

    *index = -1;
    return value >= 0 && value < MAX_FDS && fd_drive[value] > 0 && load_drive(fd_drive[value] - 1, drive);
}

void *CreateFileW(const uint16_t *fileName, uint32_t desiredAccess, uint32_t shareMode, void *securityAttributes,
                  uint32_t creationDisposition, uint32_t flagsAndAttributes, void *templateFile)
{
    char path[512];
    drive_t drive;
    int number, index, length = 0;
    (void)shareMode, (void)securityAttributes, (void)creationDisposition, (void)flagsAndAttributes, (void)templateFile;
    if (!narrow(fileName, path, sizeof path))
        return fail(ERROR_FILE_NOT_FOUND), INVALID_HANDLE;

    if (sscanf(path, "\\\\.\\%*1[Pp]hysical%*1[Dd]rive%d%n", &number, &length) == 1 && path[length] == 0)
    {
        char file[4096];
        if (!load_drive(number, &drive) || !drive_file(number, "img", file, sizeof file))
            return fail(ERROR_FILE_NOT_FOUND), INVALID_HANDLE;
        int fd = open(file, (desiredAccess & GENERIC_WRITE) ? O_RDWR : O_RDONLY);
        if (fd < 0 || fd >= MAX_FDS)
        {
            if (fd >= 0)
                close(fd);
            return fail(fd >= 0 ? ERROR_TOO_MANY_OPEN_FILES : ERROR_ACCESS_DENIED), INVALID_HANDLE;
        }
        fd_drive[fd] = number + 1;
        fd_sector[fd] = drive.sector;
        return (void *)(intptr_t)fd;
    }

    if (!find_volume(path, &drive, &index))
        return fail(ERROR_FILE_NOT_FOUND), INVALID_HANDLE;
    return (void *)(intptr_t)(VOLUME_HANDLE | (drive.number << 8) | index);
}

BOOL CloseHandle(void *handle)
{
    intptr_t fd = (intptr_t)handle;
    if (is_volume_handle(handle))
        return 1;
    if (fd < 0 || fd >= MAX_FDS || fd_drive[fd] == 0)
        return fail(ERROR_INVALID_HANDLE);
    fd_drive[fd] = 0;
    return close((int)fd) == 0 ? 1 : fail(ERROR_INVALID_HANDLE);
}

static void put32(uint8_t *buffer, size_t offset, uint32_t value)
{
    memcpy(buffer + offset, &value, 4);
}

static void put64(uint8_t *buffer, size_t offset, long long value)
{
    memcpy(buffer + offset, &value, 8);
}

static BOOL copy_out(const uint8_t *data, uint32_t length, void *out, uint32_t out_size, uint32_t *returned, uint32_t least)
{
    if (out == NULL || out_size < least)
        return fail(out_size == 0 ? ERROR_INSUFFICIENT_BUFFER : ERROR_MORE_DATA);
    uint32_t count = length < out_size ? length : out_size;
    memcpy(out, data, count);
    if (returned != NULL)
        *returned = count;
    return 1;
}

/* STORAGE_DEVICE_DESCRIPTOR (property 0) or STORAGE_ADAPTER_DESCRIPTOR (property 1). */
static BOOL query_property(drive_t *drive, const uint8_t *in, uint32_t in_size, void *out, uint32_t out_size, uint32_t *returned)
{
    uint8_t data[512] = {0};
    uint32_t property, query, length = 36;
    if (in == NULL || in_size < 8)
        return fail(ERROR_INVALID_PARAMETER);
    memcpy(&property, in, 4);
    memcpy(&query, in + 4, 4);
    if (query != 0 || property > 1)
        return fail(ERROR_INVALID_FUNCTION);

    if (property == 1)
    {
        length = 32;
        put32(data, 8, drive->max_transfer);
        put32(data, 12, drive->max_transfer / 4096 + 1);
        put32(data, 16, (uint32_t)drive->sector - 1);
        data[24] = (uint8_t)drive->bus;
    }
    else
    {
        const char *fields[] = {drive->model, drive->firmware, drive->serial};
        data[8] = 0; /* DeviceType: direct-access */
        data[10] = (uint8_t)drive->removable;
        for (int i = 0; i < 3; i++)
        {
            put32(data, 16 + 4 * i, length);
            strcpy((char *)data + length, fields[i]);
            length += (uint32_t)strlen(fields[i]) + 1;
        }
        put32(data, 28, (uint32_t)drive->bus);
    }

    put32(data, 0, length);
    put32(data, 4, length);
    return copy_out(data, length, out, out_size, returned, 8);
}

BOOL DeviceIoControl(void *handle, uint32_t code, void *in, uint32_t in_size, void *out, uint32_t out_size,
                     uint32_t *returned, void *overlapped)
{
    drive_t drive;
    int index;
    uint8_t data[32] = {0};
    (void)overlapped;
    if (returned != NULL)
        *returned = 0;
    if (!resolve_handle(handle, &drive, &index))
        return fail(ERROR_INVALID_HANDLE);

    switch (code)
    {
    case IOCTL_STORAGE_GET_DEVICE_NUMBER:
        put32(data, 0, 7); /* FILE_DEVICE_DISK */
        put32(data, 4, (uint32_t)drive.number);
        put32(data, 8, (uint32_t)(index + 1));
        return copy_out(data, 12, out, out_size, returned, 12);
    case IOCTL_STORAGE_QUERY_PROPERTY:
        return index < 0 ? query_property(&drive, in, in_size, out, out_size, returned) : fail(ERROR_INVALID_FUNCTION);
    case IOCTL_DISK_GET_DRIVE_GEOMETRY_EX:
        if (index >= 0)
            return fail(ERROR_INVALID_FUNCTION);
        put64(data, 0, drive.size / ((long long)drive.sector * 255 * 63));
        put32(data, 8, drive.removable ? 11 : 12); /* RemovableMedia : FixedMedia */
        put32(data, 12, 255);
        put32(data, 16, 63);
        put32(data, 20, (uint32_t)drive.sector);
        put64(data, 24, drive.size);
        return copy_out(data, 32, out, out_size, returned, 32);
    case IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS:
        if (index < 0)
            return fail(ERROR_INVALID_FUNCTION);
        put32(data, 0, 1);
        put32(data, 8, (uint32_t)drive.number);
        put64(data, 16, drive.volumes[index].offset);
        put64(data, 24, drive.volumes[index].length);
        return copy_out(data, 32, out, out_size, returned, 32);
    case FSCTL_LOCK_VOLUME:
        if (index < 0)
            return fail(ERROR_INVALID_FUNCTION);
        /* A volume that a process of the .txt holds open refuses the lock, as Windows does. */
        for (int i = 0; i < drive.holder_count; i++)
            if (drive.holders[i].volume == index)
                return fail(ERROR_ACCESS_DENIED);
        return 1;
    case FSCTL_DISMOUNT_VOLUME:
    case FSCTL_ALLOW_EXTENDED_DASD_IO:
        return index < 0 ? fail(ERROR_INVALID_FUNCTION) : 1;
    default:
        return fail(ERROR_INVALID_FUNCTION);
    }
}

/* Drive handles only: the position and length move in whole sectors, as on a raw disk. */
static int drive_fd(void *handle, uint32_t length, int *fd)
{
    intptr_t value = (intptr_t)handle;
    if (value < 0 || value >= MAX_FDS || fd_drive[value] == 0)
        return fail(ERROR_INVALID_HANDLE);
    *fd = (int)value;
    off_t position = lseek(*fd, 0, SEEK_CUR);
    if (position % fd_sector[value] != 0 || length % (uint32_t)fd_sector[value] != 0)
        return fail(ERROR_INVALID_PARAMETER);
    return 1;
}

BOOL ReadFile(void *handle, void *buffer, uint32_t length, uint32_t *read_count, void *overlapped)
{
    int fd;
    uint32_t done = 0;
    (void)overlapped;
    if (read_count != NULL)
        *read_count = 0;
    if (!drive_fd(handle, length, &fd))
        return 0;
    while (done < length)
    {
        ssize_t count = read(fd, (uint8_t *)buffer + done, length - done);
        if (count < 0)
            return fail(ERROR_SECTOR_NOT_FOUND);
        if (count == 0)
            break;
        done += (uint32_t)count;
    }
    if (read_count != NULL)
        *read_count = done;
    return 1;
}

BOOL WriteFile(void *handle, const void *buffer, uint32_t length, uint32_t *written, void *overlapped)
{
    int fd;
    uint32_t done = 0;
    struct stat info;
    (void)overlapped;
    if (written != NULL)
        *written = 0;
    if (!drive_fd(handle, length, &fd))
        return 0;
    /* A disk does not grow: writing past its end fails. */
    if (fstat(fd, &info) != 0 || lseek(fd, 0, SEEK_CUR) + (off_t)length > info.st_size)
        return fail(ERROR_SECTOR_NOT_FOUND);
    while (done < length)
    {
        ssize_t count = write(fd, (const uint8_t *)buffer + done, length - done);
        if (count <= 0)
            return fail(errno == EBADF ? ERROR_ACCESS_DENIED : ERROR_SECTOR_NOT_FOUND);
        done += (uint32_t)count;
    }
    if (written != NULL)
        *written = done;
    return 1;
}

BOOL SetFilePointerEx(void *handle, long long distance, long long *new_position, uint32_t method)
{
    intptr_t fd = (intptr_t)handle;
    if (fd < 0 || fd >= MAX_FDS || fd_drive[fd] == 0 || method > 2)
        return fail(ERROR_INVALID_HANDLE);
    off_t position = lseek((int)fd, (off_t)distance, (int)method);
    if (position < 0)
        return fail(ERROR_NEGATIVE_SEEK);
    if (new_position != NULL)
        *new_position = position;
    return 1;
}

/* A drive handle syncs its file; a volume handle syncs the file of the drive holding it. */
BOOL FlushFileBuffers(void *handle)
{
    drive_t drive;
    char file[4096];
    int index;
    if (!resolve_handle(handle, &drive, &index))
        return fail(ERROR_INVALID_HANDLE);
    if (index < 0)
        return fsync((int)(intptr_t)handle) == 0 ? 1 : fail(ERROR_ACCESS_DENIED);
    int fd = drive_file(drive.number, "img", file, sizeof file) ? open(file, O_RDONLY) : -1;
    int result = fd >= 0 && fsync(fd) == 0;
    if (fd >= 0)
        close(fd);
    return result ? 1 : fail(ERROR_ACCESS_DENIED);
}

/* Volume enumeration: the handle holds the ordinal of the next volume across all drives. */
static BOOL volume_at(int ordinal, uint16_t *out, uint32_t size)
{
    int numbers[MAX_DRIVES], count = list_drives(numbers);
    drive_t drive;
    char name[96];
    for (int d = 0; d < count; d++)
    {
        if (!load_drive(numbers[d], &drive))
            continue;
        if (ordinal < drive.volume_count)
        {
            volume_name(drive.number, ordinal, name, sizeof name);
            return widen(name, out, size, 0);
        }
        ordinal -= drive.volume_count;
    }
    return fail(ERROR_NO_MORE_FILES);
}

void *FindFirstVolumeW(uint16_t *volumeName, uint32_t size)
{
    int *cursor = malloc(sizeof *cursor);
    if (cursor == NULL || !volume_at(0, volumeName, size))
    {
        int error = cursor == NULL ? ERROR_INSUFFICIENT_BUFFER : errno;
        free(cursor);
        return fail(error), INVALID_HANDLE;
    }
    *cursor = 1;
    return cursor;
}

BOOL FindNextVolumeW(void *find, uint16_t *volumeName, uint32_t size)
{
    int *cursor = find;
    if (cursor == NULL || find == INVALID_HANDLE)
        return fail(ERROR_INVALID_HANDLE);
    if (!volume_at(*cursor, volumeName, size))
        return 0;
    (*cursor)++;
    return 1;
}

BOOL FindVolumeClose(void *find)
{
    if (find == NULL || find == INVALID_HANDLE)
        return fail(ERROR_INVALID_HANDLE);
    free(find);
    return 1;
}

BOOL GetVolumePathNamesForVolumeNameW(const uint16_t *volumeName, uint16_t *names, uint32_t size, uint32_t *length)
{
    char path[512], root[4] = "";
    drive_t drive;
    int index;
    if (!narrow(volumeName, path, sizeof path) || strncmp(path, "\\\\?\\Volume{", 11) != 0 || !find_volume(path, &drive, &index))
        return fail(ERROR_INVALID_PARAMETER);
    if (drive.volumes[index].letter != 0)
        snprintf(root, sizeof root, "%c:\\", drive.volumes[index].letter);
    if (length != NULL)
        *length = (uint32_t)strlen(root) + 2;
    return widen(root, names, size, 1);
}

BOOL GetVolumeInformationW(const uint16_t *rootPath, uint16_t *label, uint32_t labelSize, uint32_t *serial,
                           uint32_t *maxComponent, uint32_t *flags, uint16_t *fileSystem, uint32_t fileSystemSize)
{
    char path[512];
    drive_t drive;
    int index;
    if (!narrow(rootPath, path, sizeof path) || !find_volume(path, &drive, &index))
        return fail(ERROR_FILE_NOT_FOUND);
    volume_t *volume = &drive.volumes[index];
    if (strcmp(volume->fs, "-") == 0 || strcasecmp(volume->fs, "RAW") == 0)
        return fail(ERROR_UNRECOGNIZED_VOLUME);
    if (serial != NULL)
        *serial = 0x53540000u | (uint32_t)(drive.number << 8) | (uint32_t)index;
    if (maxComponent != NULL)
        *maxComponent = 255;
    if (flags != NULL)
        *flags = 0;
    return (label == NULL || widen(volume->label, label, labelSize, 0)) &&
           (fileSystem == NULL || widen(volume->fs, fileSystem, fileSystemSize, 0));
}

/* Restart Manager: a session collects the volumes registered with it; their holders come from the .txt. */
typedef struct
{
    uint32_t pid, start_low, start_high;
    uint16_t app_name[256], service_name[64];
    int32_t type;
    uint32_t status, ts_session;
    int32_t restartable;
} rm_process_info;

#define MAX_SESSIONS 16
static struct
{
    int used, count, drives[MAX_VOLUMES], volumes[MAX_VOLUMES];
} sessions[MAX_SESSIONS];

uint32_t RmStartSession(uint32_t *session, uint32_t flags, uint16_t *sessionKey)
{
    (void)flags;
    for (int i = 0; i < MAX_SESSIONS; i++)
    {
        if (sessions[i].used)
            continue;
        sessions[i].used = 1;
        sessions[i].count = 0;
        *session = (uint32_t)i;
        if (sessionKey != NULL)
        {
            char key[33];
            snprintf(key, sizeof key, "%032x", i);
            widen(key, sessionKey, 33, 0);
        }
        return 0;
    }
    return 353; /* ERROR_MAX_SESSIONS_REACHED */
}

uint32_t RmRegisterResources(uint32_t session, uint32_t fileCount, const uint16_t **files, uint32_t appCount,
                             void *apps, uint32_t serviceCount, const uint16_t **services)
{
    (void)appCount, (void)apps, (void)serviceCount, (void)services;
    if (session >= MAX_SESSIONS || !sessions[session].used)
        return ERROR_INVALID_HANDLE;
    for (uint32_t i = 0; i < fileCount; i++)
    {
        char path[512];
        drive_t drive;
        int index, *count = &sessions[session].count;
        /* Only volume roots are known here; any other path names no file of the stand-in. */
        if (narrow(files[i], path, sizeof path) && find_volume(path, &drive, &index) && *count < MAX_VOLUMES)
        {
            sessions[session].drives[*count] = drive.number;
            sessions[session].volumes[(*count)++] = index;
        }
    }
    return 0;
}

uint32_t RmGetList(uint32_t session, uint32_t *needed, uint32_t *count, rm_process_info *info, uint32_t *rebootReasons)
{
    uint32_t found = 0;
    if (session >= MAX_SESSIONS || !sessions[session].used || needed == NULL || count == NULL)
        return ERROR_INVALID_PARAMETER;
    if (rebootReasons != NULL)
        *rebootReasons = 0;
    for (int r = 0; r < sessions[session].count; r++)
    {
        drive_t drive;
        if (!load_drive(sessions[session].drives[r], &drive))
            continue;
        for (int h = 0; h < drive.holder_count; h++)
        {
            if (drive.holders[h].volume != sessions[session].volumes[r])
                continue;
            if (info != NULL && found < *count)
            {
                memset(&info[found], 0, sizeof info[found]);
                info[found].pid = drive.holders[h].pid;
                info[found].type = drive.holders[h].type;
                widen(drive.holders[h].name, info[found].app_name, 256, 0);
            }
            found++;
        }
    }
    *needed = found;
    if (found > *count)
        return ERROR_MORE_DATA;
    *count = found;
    return 0;
}

uint32_t RmEndSession(uint32_t session)
{
    if (session >= MAX_SESSIONS || !sessions[session].used)
        return ERROR_INVALID_HANDLE;
    sessions[session].used = 0;
    return 0;
}

/* shell32's administrator check: the effective user is root. */
BOOL IsUserAnAdmin(void)
{
    return geteuid() == 0;
}
