/* Stand-in for the Windows shell32 ShellExecute, as MainForm calls it to open a web
 * address or a help file. It prints what it was asked to open; a web address or an
 * existing file is handed to xdg-open when that is on PATH, and reported as opened (42,
 * above 32 means success). Anything else gives ERROR_FILE_NOT_FOUND (2). */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>

/* Full path of xdg-open on PATH into buf, or 0 when it is not there. */
static int find_xdg_open(char *buf, size_t size)
{
    const char *path = getenv("PATH"), *end;
    while (path && *path) {
        end = strchr(path, ':');
        if (!end)
            end = path + strlen(path);
        snprintf(buf, size, "%.*s/xdg-open", (int)(end - path), path);
        if (end > path && access(buf, X_OK) == 0)
            return 1;
        path = *end ? end + 1 : end;
    }
    return 0;
}

intptr_t ShellExecute(void *hwnd, const char *lpOperation, const char *lpFile,
                      const char *lpParameters, const char *lpDirectory, int nShowCmd)
{
    struct stat st;
    char xdg[4096], *file = strdup(lpFile ? lpFile : ""), *c;
    int web;
    pid_t pid;
    for (c = file; *c; c++)
        if (*c == '\\')
            *c = '/';
    printf("ShellExecute %s: %s\n", lpOperation ? lpOperation : "open", file);
    fflush(stdout);
    web = !strncmp(file, "http://", 7) || !strncmp(file, "https://", 8) || !strncmp(file, "www.", 4);
    if (!web && stat(file, &st) != 0) {
        free(file);
        return 2;
    }
    if (find_xdg_open(xdg, sizeof xdg)) {
        /* Double fork so the opener is not left as a zombie child of the caller. */
        pid = fork();
        if (pid == 0) {
            if (fork() == 0) {
                execl(xdg, "xdg-open", file, (char *)NULL);
                _exit(127);
            }
            _exit(0);
        }
        if (pid > 0)
            waitpid(pid, NULL, 0);
    }
    free(file);
    return 42;
}
