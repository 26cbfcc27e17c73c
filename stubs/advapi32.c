/* Stand-in for the Windows registry API (Advapi32) as RegisterHelper.cs calls it.
 * HKEY_LOCAL_MACHINE is the folder named by env var HKLM_ROOT; a key is a sub-folder
 * (backslashes in the sub-key become '/'); a value is a regular file in the key's
 * folder, named as the value, holding the string. Strings arrive as UTF-8 char*. */
#include <dirent.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

#define HKEY_LOCAL_MACHINE ((uintptr_t)0x80000002)
#define ERROR_SUCCESS 0
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_MORE_DATA 234
#define ERROR_NO_MORE_ITEMS 259
#define REG_SZ 1

/* Handle n is paths[n - 1]; NULL once closed. Numbers are never reused. */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char **paths;
static uintptr_t count;

/* A malloc'd copy of the key's folder, or NULL for a bad handle. */
static char *key_path(uintptr_t h)
{
    char *p = NULL;
    if (h == HKEY_LOCAL_MACHINE) {
        const char *root = getenv("HKLM_ROOT");
        return root ? strdup(root) : NULL;
    }
    pthread_mutex_lock(&lock);
    if (h >= 1 && h <= count && paths[h - 1])
        p = strdup(paths[h - 1]);
    pthread_mutex_unlock(&lock);
    return p;
}

/* dir + "/" + name with '\' turned into '/'; malloc'd. */
static char *join(const char *dir, const char *name)
{
    char *s, *c;
    if (!name)
        name = "";
    s = malloc(strlen(dir) + strlen(name) + 2);
    sprintf(s, "%s/%s", dir, name);
    for (c = s; *c; c++)
        if (*c == '\\')
            *c = '/';
    return s;
}

int RegOpenKeyEx(uintptr_t hKey, const char *lpSubKey, unsigned ulOptions, int samDesired,
                 uintptr_t *phkResult)
{
    struct stat st;
    char *base = key_path(hKey), *p;
    *phkResult = 0;
    if (!base)
        return hKey == HKEY_LOCAL_MACHINE ? ERROR_FILE_NOT_FOUND : ERROR_INVALID_HANDLE;
    p = join(base, lpSubKey);
    free(base);
    if (stat(p, &st) != 0 || !S_ISDIR(st.st_mode)) {
        free(p);
        return ERROR_FILE_NOT_FOUND;
    }
    pthread_mutex_lock(&lock);
    paths = realloc(paths, (count + 1) * sizeof *paths);
    paths[count++] = p;
    *phkResult = count;
    pthread_mutex_unlock(&lock);
    return ERROR_SUCCESS;
}

int RegCloseKey(uintptr_t hKey)
{
    int r = ERROR_INVALID_HANDLE;
    if (hKey == HKEY_LOCAL_MACHINE)
        return ERROR_SUCCESS;
    pthread_mutex_lock(&lock);
    if (hKey >= 1 && hKey <= count && paths[hKey - 1]) {
        free(paths[hKey - 1]);
        paths[hKey - 1] = NULL;
        r = ERROR_SUCCESS;
    }
    pthread_mutex_unlock(&lock);
    return r;
}

int RegQueryValueEx(uintptr_t hKey, const char *lpValueName, int lpReserved, unsigned *lpType,
                    char *lpData, unsigned *lpcbData)
{
    struct stat st;
    char *base = key_path(hKey), *p;
    FILE *f;
    size_t n;
    if (!base)
        return ERROR_INVALID_HANDLE;
    p = join(base, lpValueName);
    free(base);
    if (stat(p, &st) != 0 || !S_ISREG(st.st_mode) || !(f = fopen(p, "rb"))) {
        free(p);
        return ERROR_FILE_NOT_FOUND;
    }
    free(p);
    n = (size_t)st.st_size;
    if (lpType)
        *lpType = REG_SZ;
    if (!lpData || n + 1 > *lpcbData) {
        *lpcbData = n + 1;
        fclose(f);
        return lpData ? ERROR_MORE_DATA : ERROR_SUCCESS;
    }
    n = fread(lpData, 1, n, f);
    fclose(f);
    lpData[n] = '\0';
    *lpcbData = n + 1;
    return ERROR_SUCCESS;
}

int RegSetValueEx(uintptr_t hKey, const char *lpValueName, int lpReserved, unsigned dwType,
                  const char *lpData, unsigned cbData)
{
    char *base = key_path(hKey), *p;
    FILE *f;
    size_t n = lpData ? strlen(lpData) : 0;
    if (!base)
        return ERROR_INVALID_HANDLE;
    p = join(base, lpValueName);
    free(base);
    f = fopen(p, "wb");
    free(p);
    if (!f)
        return ERROR_ACCESS_DENIED;
    if (fwrite(lpData, 1, n, f) != n) {
        fclose(f);
        return ERROR_ACCESS_DENIED;
    }
    return fclose(f) == 0 ? ERROR_SUCCESS : ERROR_ACCESS_DENIED;
}

static int by_name(const void *a, const void *b)
{
    return strcmp(*(char *const *)a, *(char *const *)b);
}

int RegEnumKeyEx(uintptr_t hKey, int index, char *lpName, int *lpcchName, int lpReserved,
                 int lpClass, int lpcchClass, unsigned lpftLastWriteTime)
{
    struct stat st;
    struct dirent *e;
    char *base = key_path(hKey), *p, **names = NULL;
    int n = 0, i, r;
    DIR *d;
    if (!base)
        return ERROR_INVALID_HANDLE;
    if (!(d = opendir(base))) {
        free(base);
        return ERROR_FILE_NOT_FOUND;
    }
    while ((e = readdir(d))) {
        if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, ".."))
            continue;
        p = join(base, e->d_name);
        if (stat(p, &st) == 0 && S_ISDIR(st.st_mode)) {
            names = realloc(names, (n + 1) * sizeof *names);
            names[n++] = strdup(e->d_name);
        }
        free(p);
    }
    closedir(d);
    free(base);
    qsort(names, n, sizeof *names, by_name);
    if (index < 0 || index >= n) {
        r = ERROR_NO_MORE_ITEMS;
    } else if ((int)strlen(names[index]) + 1 > *lpcchName) {
        r = ERROR_MORE_DATA;
    } else {
        strcpy(lpName, names[index]);
        *lpcchName = (int)strlen(names[index]);
        r = ERROR_SUCCESS;
    }
    for (i = 0; i < n; i++)
        free(names[i]);
    free(names);
    return r;
}
