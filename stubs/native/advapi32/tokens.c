/* Stand-in for the advapi32.dll token and process calls of LowIntegrityHelper and
   UserSandboxHelper (AlveVik/src/LowIntegrity/), which start a game with a changed copy of the
   client's token. There are no Windows tokens or integrity levels here, so the game simply runs
   as this user:
   - OpenProcessToken, DuplicateTokenEx, CreateRestrictedToken: 1 and a non-NULL pseudo token
     handle (kernel32's CloseHandle stand-in accepts it). SetTokenInformation: 1, nothing kept.
   - AllocateAndInitializeSid builds a real SID in memory (revision 1, the authority and the
     sub-authorities given), GetLengthSid answers its size, FreeSid frees it.
   - CreateProcessAsUserW really starts the command line: it is split by the Windows rules (the
     program is the quoted first token, or the shortest space-separated prefix naming an existing
     file), a program ending in .exe is run by "mono", anything else is executed directly, in
     lpCurrentDirectory when given, with no open files of the client but the standard streams
     (handles are not inherited). The child is this process's own child: a thread waits for it,
     so it leaves no zombie behind. Mono sees that the game exited, but cannot read its exit
     code, because Mono did not start the process itself. PROCESS_INFORMATION gets the child's
     pid as dwProcessId, so Process.GetProcessById finds it, and pseudo process/thread handles. */
#define _GNU_SOURCE
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/types.h>
#include <sys/resource.h>
#include <sys/wait.h>
#include <unistd.h>

typedef uint16_t WCHAR;

typedef struct { uint8_t Value[6]; } SID_IDENTIFIER_AUTHORITY;

typedef struct
{
    void *hProcess;
    void *hThread;
    uint32_t dwProcessId;
    uint32_t dwThreadId;
} PROCESS_INFORMATION;

static int token;

int OpenProcessToken(void *process, uint32_t access, void **token_out)
{
    *token_out = &token;
    return 1;
}

int DuplicateTokenEx(void *existing, uint32_t access, void *attributes, int level, int type,
                     void **token_out)
{
    *token_out = &token;
    return 1;
}

int CreateRestrictedToken(void *existing, uint32_t flags, uint32_t disable_count, void *disable,
                          uint32_t delete_count, void *privileges, uint32_t restrict_count,
                          void *restrict_sids, void **token_out)
{
    *token_out = &token;
    return 1;
}

int SetTokenInformation(void *token_handle, int info_class, void *info, uint32_t length)
{
    return 1;
}

int AllocateAndInitializeSid(SID_IDENTIFIER_AUTHORITY *authority, uint8_t count, uint32_t s0,
                             uint32_t s1, uint32_t s2, uint32_t s3, uint32_t s4, uint32_t s5,
                             uint32_t s6, uint32_t s7, void **sid_out)
{
    uint32_t sub[8] = { s0, s1, s2, s3, s4, s5, s6, s7 };
    if (count > 8) return 0;
    uint8_t *sid = calloc(1, 8 + 4 * (size_t)count);
    if (!sid) return 0;
    sid[0] = 1;
    sid[1] = count;
    memcpy(sid + 2, authority->Value, 6);
    memcpy(sid + 8, sub, 4 * (size_t)count);
    *sid_out = sid;
    return 1;
}

uint32_t GetLengthSid(void *sid)
{
    return sid ? 8 + 4 * (uint32_t)((uint8_t *)sid)[1] : 0;
}

void *FreeSid(void *sid)
{
    free(sid);
    return NULL;
}

/* UTF-16 (as Mono marshals CharSet.Unicode strings) to a new UTF-8 string; NULL stays NULL. */
static char *to_utf8(const WCHAR *w)
{
    if (!w) return NULL;
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(4 * n + 1), *p = s;
    if (!s) return NULL;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = 0xC0 | (c >> 6); *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) {
            *p++ = 0xE0 | (c >> 12); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F);
        } else {
            *p++ = 0xF0 | (c >> 18); *p++ = 0x80 | ((c >> 12) & 0x3F);
            *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F);
        }
    }
    *p = 0;
    return s;
}

/* Splits the arguments after the program by the CommandLineToArgvW rules: blanks separate,
   quotes group, 2n backslashes before a quote give n and a quoting quote, 2n+1 give n and a
   literal quote, "" inside quotes gives a quote. */
static char **split_arguments(const char *s, int *count)
{
    size_t len = strlen(s);
    char **argv = calloc(len / 2 + 2, sizeof *argv);
    int argc = 0;
    while (argv) {
        while (*s == ' ' || *s == '\t') s++;
        if (!*s) break;
        char *arg = malloc(len + 1), *out = arg;
        int quoted = 0;
        while (*s && (quoted || (*s != ' ' && *s != '\t'))) {
            if (*s == '\\') {
                size_t slashes = 0;
                while (*s == '\\') { slashes++; s++; }
                if (*s == '"') {
                    for (size_t i = 0; i < slashes / 2; i++) *out++ = '\\';
                    if (slashes % 2) *out++ = *s++;
                } else {
                    for (size_t i = 0; i < slashes; i++) *out++ = '\\';
                }
            } else if (*s == '"') {
                s++;
                if (quoted && *s == '"') *out++ = *s++;
                else quoted = !quoted;
            } else {
                *out++ = *s++;
            }
        }
        *out = 0;
        argv[argc++] = arg;
    }
    *count = argc;
    return argv;
}

static int is_file(const char *path)
{
    struct stat st;
    return stat(path, &st) == 0 && S_ISREG(st.st_mode);
}

/* Takes the program off the front of the command line; *rest points after it. */
static char *split_program(const char *line, const char **rest)
{
    while (*line == ' ' || *line == '\t') line++;
    if (*line == '"') {
        const char *end = strchr(line + 1, '"');
        if (!end) end = line + strlen(line);
        *rest = *end ? end + 1 : end;
        return strndup(line + 1, (size_t)(end - line - 1));
    }
    /* Unquoted: like CreateProcess, try "a", then "a b", ... until a file exists. */
    const char *end = line;
    for (;;) {
        end += strcspn(end, " \t");
        char *candidate = strndup(line, (size_t)(end - line));
        if (is_file(candidate) || !*end) {
            if (!is_file(candidate)) {
                /* No prefix names a file: the first token, as Windows would report it. */
                free(candidate);
                end = line + strcspn(line, " \t");
                candidate = strndup(line, (size_t)(end - line));
            }
            *rest = end;
            return candidate;
        }
        free(candidate);
        end++;
    }
}

static int ends_with_exe(const char *path)
{
    size_t n = strlen(path);
    return n >= 4 && strcasecmp(path + n - 4, ".exe") == 0;
}

static void *reap_child(void *arg)
{
    pid_t pid = (pid_t)(intptr_t)arg;
    while (waitpid(pid, NULL, 0) < 0 && errno == EINTR) { }
    return NULL;
}

int CreateProcessAsUserW(void *token_handle, const WCHAR *application, WCHAR *command_line,
                         void *process_attributes, void *thread_attributes, int inherit,
                         uint32_t flags, void *environment, const WCHAR *directory,
                         void *startup_info, PROCESS_INFORMATION *info)
{
    char *line = to_utf8(command_line);
    char *app = to_utf8(application);
    char *dir = to_utf8(directory);
    const char *rest = "";
    char *program = app ? strdup(app) : split_program(line ? line : "", &rest);
    int argc = 0;
    char **args = split_arguments(app && line ? line : rest, &argc);
    /* With an application name, the command line still starts with argv[0]: drop it. */
    int skip = (app && line && argc > 0) ? 1 : 0;

    pid_t pid = -1;
    if (program && *program && args) {
        int use_mono = ends_with_exe(program);
        char **argv = calloc((size_t)argc + 3, sizeof *argv);
        int n = 0;
        if (argv) {
            if (use_mono) argv[n++] = "mono";
            argv[n++] = program;
            for (int i = skip; i < argc; i++) argv[n++] = args[i];
            argv[n] = NULL;
            pid = fork();
            if (pid == 0) {
                /* bInheritHandles is FALSE here: the child gets none of the client's files or
                   sockets beyond the standard streams. */
                long max_fd = sysconf(_SC_OPEN_MAX);
                if (max_fd < 0 || max_fd > 65536) max_fd = 65536;
                for (int fd = 3; fd < max_fd; fd++) close(fd);
                if (dir && *dir && chdir(dir) != 0) _exit(127);
                if (use_mono) execvp("mono", argv);
                else execv(program, argv);
                _exit(127);
            }
            free(argv);
        }
    }

    int ok = pid > 0;
    if (ok) {
        pthread_t reaper;
        pthread_attr_t attr;
        pthread_attr_init(&attr);
        pthread_attr_setdetachstate(&attr, PTHREAD_CREATE_DETACHED);
        pthread_create(&reaper, &attr, reap_child, (void *)(intptr_t)pid);
        pthread_attr_destroy(&attr);

        info->hProcess = (void *)(intptr_t)pid;
        info->hThread = (void *)(intptr_t)pid;
        info->dwProcessId = (uint32_t)pid;
        info->dwThreadId = (uint32_t)pid;
    }

    for (int i = 0; i < argc; i++) free(args[i]);
    free(args);
    free(program);
    free(line);
    free(app);
    free(dir);
    return ok;
}
