/*
 * Stand-in for the Windows system calls that ymc imports and these machines lack, built into
 * libkernel32.so on non-Windows only; ymc.exe.config beside it sends kernel32.dll and
 * Wintrust.dll here. Mono passes strings as UTF-8.
 *
 * - SetDefaultDllDirectories accepts.
 * - CreateFile and DeviceIoControl stand in for the two drivers that DeviceControl opens:
 *   "\\.\NAME" opens the file NAME in the folder that YMC_DEVICES names (the current folder when
 *   unset), and each control request appends a line to it: the code and the input bytes in hex.
 * - WinVerifyTrust stands in for Windows' trust provider: it accepts a PE image that carries an
 *   Authenticode signature and checks no chain.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define INVALID_HANDLE_VALUE ((void *)(intptr_t)-1)
/* Far above any file descriptor, so Mono's own handle table owns none of these. */
#define DEVICE_HANDLE_BASE 0x40000000
#define MAX_DEVICES 64
#define TRUST_E_NOSIGNATURE 0x800B0100u

typedef struct
{
    uint32_t cbStruct;
    const char *pcwszFilePath;
    void *hFile;
    void *pgKnownSubject;
} WINTRUST_FILE_INFO;

typedef struct
{
    uint32_t cbStruct;
    void *pPolicyCallbackData;
    void *pSIPCallbackData;
    uint32_t dwUIChoice;
    uint32_t fdwRevocationChecks;
    uint32_t dwUnionChoice;
    WINTRUST_FILE_INFO *pFile;
} WINTRUST_DATA;

static pthread_mutex_t device_lock = PTHREAD_MUTEX_INITIALIZER;
static char *device_paths[MAX_DEVICES];
static int device_count;

int SetDefaultDllDirectories(uint32_t directory_flags)
{
    (void)directory_flags;
    return 1;
}

/* One handle per device file, handed out again when the same file is opened again. */
void *CreateFile(const char *file_name, uint32_t desired_access, uint32_t share_mode,
                 void *security_attributes, uint32_t creation_disposition,
                 uint32_t flags_and_attributes, void *template_file)
{
    const char *folder = getenv("YMC_DEVICES");
    char path[4096];
    void *handle = INVALID_HANDLE_VALUE;
    int i;

    if (strncmp(file_name, "\\\\.\\", 4) != 0)
    {
        return INVALID_HANDLE_VALUE;
    }
    snprintf(path, sizeof path, "%s/%s", folder != NULL ? folder : ".", file_name + 4);
    if (access(path, F_OK) != 0)
    {
        return INVALID_HANDLE_VALUE;
    }
    pthread_mutex_lock(&device_lock);
    for (i = 0; i < device_count && strcmp(device_paths[i], path) != 0; ++i)
    {
    }
    if (i < MAX_DEVICES)
    {
        if (i == device_count)
        {
            device_paths[device_count++] = strdup(path);
        }
        handle = (void *)(intptr_t)(DEVICE_HANDLE_BASE + i);
    }
    pthread_mutex_unlock(&device_lock);
    return handle;
}

int DeviceIoControl(void *device, uint32_t io_control_code, const unsigned char *in_buffer,
                    uint32_t in_buffer_size, void *out_buffer, uint32_t out_buffer_size,
                    uint32_t *bytes_returned, void *overlapped)
{
    intptr_t index = (intptr_t)device - DEVICE_HANDLE_BASE;
    const char *path = NULL;
    FILE *file;
    uint32_t i;

    pthread_mutex_lock(&device_lock);
    if (index >= 0 && index < device_count)
    {
        path = device_paths[index];
    }
    pthread_mutex_unlock(&device_lock);
    if (path == NULL || (file = fopen(path, "a")) == NULL)
    {
        return 0;
    }
    fprintf(file, "%08X", io_control_code);
    if (in_buffer_size > 0)
    {
        fputc(' ', file);
    }
    for (i = 0; i < in_buffer_size; ++i)
    {
        fprintf(file, "%02X", in_buffer[i]);
    }
    fputc('\n', file);
    fclose(file);
    *bytes_returned = 0;
    return 1;
}

static uint32_t read_u32(const unsigned char *p)
{
    return p[0] | (p[1] << 8) | (p[2] << 16) | ((uint32_t)p[3] << 24);
}

/* Zero for a PE image with a non-empty certificate table among its data directories. */
uint32_t WinVerifyTrust(void *window, void *action_id, WINTRUST_DATA *data)
{
    unsigned char dos[64];
    unsigned char nt[4 + 20 + 240];
    uint32_t magic, directories, security_size = 0;
    FILE *file = fopen(data->pFile->pcwszFilePath, "rb");

    if (file == NULL)
    {
        return TRUST_E_NOSIGNATURE;
    }
    if (fread(dos, 1, sizeof dos, file) == sizeof dos && dos[0] == 'M' && dos[1] == 'Z'
        && fseek(file, read_u32(dos + 0x3C), SEEK_SET) == 0
        && fread(nt, 1, sizeof nt, file) == sizeof nt && memcmp(nt, "PE\0\0", 4) == 0)
    {
        /* The optional header follows the signature and the 20-byte file header. */
        const unsigned char *optional = nt + 24;
        magic = optional[0] | (optional[1] << 8);
        /* PE32 keeps its directory count at 92, PE32+ at 108; the directories follow it. */
        directories = magic == 0x20B ? 108 : magic == 0x10B ? 92 : 0;
        if (directories != 0 && read_u32(optional + directories) > 4)
        {
            security_size = read_u32(optional + directories + 4 + 4 * 8 + 4);
        }
    }
    fclose(file);
    return security_size != 0 ? 0 : TRUST_E_NOSIGNATURE;
}
