/* Stand-in for the Windows version number, used with LD_PRELOAD: a uname() that keeps
 * every real field but sets release to env var UNAME_RELEASE, else "6.1.7601"
 * (Windows 7 SP1), so Mono's Environment.OSVersion reports that version. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdlib.h>
#include <string.h>
#include <sys/utsname.h>

int uname(struct utsname *buf)
{
    static int (*real_uname)(struct utsname *);
    const char *release = getenv("UNAME_RELEASE");
    int r;
    if (!real_uname)
        real_uname = (int (*)(struct utsname *))dlsym(RTLD_NEXT, "uname");
    r = real_uname(buf);
    if (r == 0) {
        strncpy(buf->release, release ? release : "6.1.7601", sizeof buf->release - 1);
        buf->release[sizeof buf->release - 1] = '\0';
    }
    return r;
}
