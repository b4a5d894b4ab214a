/* Stand-in for Windows, built by stubs/host into libwintrust.so. Loaded with LD_PRELOAD it makes
 * uname report Windows 10's version, which Environment.OSVersion reads under Mono; found through
 * LD_LIBRARY_PATH it answers PublisherTrust's DllImport "wintrust.dll" by having osslsigncode
 * verify the file's Authenticode signature against the roots named by WINTRUST_ROOTS. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <fcntl.h>
#include <unistd.h>
#include <sys/utsname.h>
#include <sys/wait.h>

int uname(struct utsname *name)
{
    int (*real)(struct utsname *) = (int (*)(struct utsname *))dlsym(RTLD_NEXT, "uname");
    int result = real(name);
    if (result == 0) strcpy(name->release, "10.0.19045");
    return result;
}

/* The layouts that PublisherTrust marshals. */
struct file_info { uint32_t size; const uint16_t *path; void *file, *subject; };
struct trust_data {
    uint32_t size; void *policy, *sip; uint32_t ui, revocation, choice; struct file_info *file;
    uint32_t state; void *state_data, *url; uint32_t flags, context; void *signature_settings;
};

int32_t WinVerifyTrust(void *window, void *action, struct trust_data *data)
{
    if (data->state == 2) return 0;
    char path[4096]; size_t length = 0;
    /* UTF-16 to UTF-8, for the characters of the basic plane. */
    for (const uint16_t *c = data->file->path; *c && length + 3 < sizeof path; c++) {
        if (*c < 0x80) path[length++] = (char)*c;
        else if (*c < 0x800) { path[length++] = (char)(0xC0 | *c >> 6); path[length++] = (char)(0x80 | (*c & 0x3F)); }
        else { path[length++] = (char)(0xE0 | *c >> 12); path[length++] = (char)(0x80 | (*c >> 6 & 0x3F)); path[length++] = (char)(0x80 | (*c & 0x3F)); }
    }
    path[length] = 0;
    const char *roots = getenv("WINTRUST_ROOTS");
    pid_t child = fork();
    if (child == 0) {
        int quiet = open("/dev/null", O_WRONLY);
        dup2(quiet, 1); dup2(quiet, 2);
        execlp("osslsigncode", "osslsigncode", "verify", "-in", path, "-CAfile", roots ? roots : "", (char *)NULL);
        _exit(127);
    }
    int status;
    if (child < 0 || waitpid(child, &status, 0) != child || !WIFEXITED(status) || WEXITSTATUS(status) != 0) return (int32_t)0x800B0100;
    return 0;
}
