/* Stand-in for the Win32 calls the program makes (user32, dwmapi, advapi32 Cred*, shell32), built by gcc
 * with the app and mapped with <dllmap>. Credentials are kept one file each in the user's data folder,
 * so a remembered sign-in survives a restart; strings are UTF-16 as on Windows. */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef uint16_t wchar;
typedef struct { uint32_t Flags, Type; wchar *TargetName, *Comment; uint32_t LastWritten[2]; uint32_t CredentialBlobSize;
    uint8_t *CredentialBlob; uint32_t Persist, AttributeCount; void *Attributes; wchar *TargetAlias, *UserName; } Credential;

static struct { intptr_t window; uint32_t affinity; } affinities[64];

int SetWindowDisplayAffinity(intptr_t window, uint32_t affinity) {
    int i = 0;
    while (i < 63 && affinities[i].window && affinities[i].window != window) i++;
    affinities[i].window = window;
    affinities[i].affinity = affinity;
    return 1;
}

int GetWindowDisplayAffinity(intptr_t window, uint32_t *affinity) {
    for (int i = 0; i < 64; i++) if (affinities[i].window == window) { *affinity = affinities[i].affinity; return 1; }
    *affinity = 0;
    return 1;
}

int DwmSetWindowAttribute(intptr_t window, int attribute, const void *value, int size) {
    return window && value && size > 0 ? 0 : (int)0x80070057;
}

static size_t wlen(const wchar *s) { size_t n = 0; while (s && s[n]) n++; return n; }

static int path_for(const wchar *target, char *path, size_t size) {
    const char *data = getenv("XDG_DATA_HOME"), *home = getenv("HOME");
    int used = data && *data ? snprintf(path, size, "%s/win32-credentials", data)
                             : snprintf(path, size, "%s/.local/share/win32-credentials", home ? home : ".");
    for (char *slash = strchr(path + 1, '/'); slash; slash = strchr(slash + 1, '/')) { *slash = 0; mkdir(path, 0700); *slash = '/'; }
    mkdir(path, 0700);
    uint64_t hash = 14695981039346656037ULL; /* FNV-1a of the UTF-16 target name */
    for (size_t i = 0; i < wlen(target); i++) hash = (hash ^ target[i]) * 1099511628211ULL;
    used += snprintf(path + used, size - used, "/%016llx", (unsigned long long)hash);
    return used < (int)size;
}

int CredWrite(Credential *value, uint32_t flags) {
    char path[4096];
    if (!value || !value->TargetName || !path_for(value->TargetName, path, sizeof path)) { errno = 87; return 0; }
    FILE *file = fopen(path, "wb");
    if (!file) return 0;
    uint32_t user = (uint32_t)wlen(value->UserName) * 2;
    fwrite(&user, 4, 1, file);
    fwrite(value->UserName, 1, user, file);
    fwrite(&value->CredentialBlobSize, 4, 1, file);
    fwrite(value->CredentialBlob, 1, value->CredentialBlobSize, file);
    chmod(path, 0600);
    return fclose(file) == 0;
}

int CredRead(const wchar *target, uint32_t type, uint32_t flags, Credential **result) {
    char path[4096];
    uint32_t user = 0, blob = 0;
    FILE *file = path_for(target, path, sizeof path) ? fopen(path, "rb") : NULL;
    if (!file) { errno = 1168; return 0; }
    size_t name = (wlen(target) + 1) * 2;
    if (fread(&user, 4, 1, file) != 1 || user > 65536) { fclose(file); errno = 13; return 0; }
    Credential *value = calloc(1, sizeof(Credential) + name + user + 2 + 65536);
    uint8_t *cursor = (uint8_t *)(value + 1);
    value->Type = type;
    value->TargetName = (wchar *)cursor; memcpy(cursor, target, name); cursor += name;
    value->UserName = (wchar *)cursor;
    int ok = fread(cursor, 1, user, file) == user; cursor += user + 2;
    ok = ok && fread(&blob, 4, 1, file) == 1 && blob <= 65536;
    value->CredentialBlob = cursor;
    value->CredentialBlobSize = blob;
    ok = ok && fread(cursor, 1, blob, file) == blob;
    fclose(file);
    if (!ok) { free(value); errno = 13; return 0; }
    *result = value;
    return 1;
}

int CredDelete(const wchar *target, uint32_t type, uint32_t flags) {
    char path[4096];
    if (!path_for(target, path, sizeof path) || remove(path) != 0) { errno = 1168; return 0; }
    return 1;
}

void CredFree(void *value) { free(value); }

/* Only FOLDERID_Downloads {374DE290-123F-4565-9164-39C4925E467B} is known. */
int SHGetKnownFolderPath(const uint8_t *id, uint32_t flags, intptr_t token, wchar **result) {
    static const uint8_t downloads[16] = { 0x90, 0xE2, 0x3D, 0x37, 0x3F, 0x12, 0x65, 0x45, 0x91, 0x64, 0x39, 0xC4, 0x92, 0x5E, 0x46, 0x7B };
    char path[4096];
    const char *home = getenv("HOME"), *named = getenv("XDG_DOWNLOAD_DIR");
    *result = NULL;
    if (memcmp(id, downloads, 16) != 0) return (int)0x80070002;
    snprintf(path, sizeof path, "%s", named && *named ? named : "");
    if (!*path) snprintf(path, sizeof path, "%s/Downloads", home ? home : "");
    const unsigned char *s = (const unsigned char *)path;
    wchar *out = malloc((strlen(path) + 1) * 2), *w = out;
    while (*s) {
        uint32_t c = *s++;
        if (c >= 0xF0) { c = (c & 7) << 18 | (s[0] & 63) << 12 | (s[1] & 63) << 6 | (s[2] & 63); s += 3; }
        else if (c >= 0xE0) { c = (c & 15) << 12 | (s[0] & 63) << 6 | (s[1] & 63); s += 2; }
        else if (c >= 0xC0) { c = (c & 31) << 6 | (s[0] & 63); s += 1; }
        if (c > 0xFFFF) { c -= 0x10000; *w++ = (wchar)(0xD800 | c >> 10); *w++ = (wchar)(0xDC00 | (c & 1023)); }
        else *w++ = (wchar)c;
    }
    *w = 0;
    *result = out;
    return 0;
}
