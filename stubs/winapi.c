/*
 * Stand-in for the Windows API that Nordetra.Kernel calls through advapi32.dll and kernel32.dll
 * (LogonUser, DuplicateTokenEx, CreateProcessAsUser, CloseHandle), so that the kernel's process
 * creation runs on Linux under Mono. Built as libadvapi32.so and libkernel32.so.
 * It is no sign-in service: it accepts only the NT AUTHORITY built-in service accounts with an
 * empty password, and it starts processes as the current user.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/wait.h>
#include <unistd.h>

#define ERROR_INVALID_HANDLE 6
#define ERROR_LOGON_FAILURE 1326
#define HANDLE_MAGIC 0x4e4b4850u

enum handle_kind { TOKEN, PROCESS, THREAD };

/* Handles are heap blocks, so both libraries can close what either gave out. */
struct handle {
    unsigned magic;
    enum handle_kind kind;
};

typedef struct {
    void *hProcess;
    void *hThread;
    int32_t dwProcessId;
    int32_t dwThreadId;
} PROCESS_INFORMATION;

static void *new_handle(enum handle_kind kind)
{
    struct handle *h = malloc(sizeof *h);
    h->magic = HANDLE_MAGIC;
    h->kind = kind;
    return h;
}

static int is_handle(void *p, enum handle_kind kind)
{
    struct handle *h = p;
    return h != NULL && h->magic == HANDLE_MAGIC && h->kind == kind;
}

int CloseHandle(void *handle)
{
    struct handle *h = handle;
    if (h == NULL || h->magic != HANDLE_MAGIC) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    h->magic = 0;
    free(h);
    return 1;
}

int LogonUser(const char *principal, const char *authority, const char *password,
              unsigned logonType, unsigned logonProvider, void **token)
{
    static const char *accounts[] = { "LOCAL SERVICE", "NETWORK SERVICE", "SYSTEM" };
    *token = NULL;
    if (authority != NULL && strcasecmp(authority, "NT AUTHORITY") == 0
        && principal != NULL && (password == NULL || *password == '\0')) {
        for (int i = 0; i < 3; i++) {
            if (strcasecmp(principal, accounts[i]) == 0) {
                *token = new_handle(TOKEN);
                return 1;
            }
        }
    }
    errno = ERROR_LOGON_FAILURE;
    return 0;
}

int DuplicateTokenEx(void *existing, int access, void *attributes, int level, int type, void **token)
{
    if (!is_handle(existing, TOKEN)) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }
    *token = new_handle(TOKEN);
    return 1;
}

/* Mono reaps only the children it started itself; without this the child stays a zombie. */
static void *reap(void *pid)
{
    while (waitpid((pid_t)(intptr_t)pid, NULL, 0) < 0 && errno == EINTR)
        ;
    return NULL;
}

int CreateProcessAsUser(void *token, const char *application, const char *commandLine,
                        void *processAttributes, void *threadAttributes, int inheritHandles,
                        int creationFlags, void *environment, const char *currentDirectory,
                        void *startupInfo, PROCESS_INFORMATION *info)
{
    if (!is_handle(token, TOKEN)) {
        errno = ERROR_INVALID_HANDLE;
        return 0;
    }

    /* argv: mono for a .exe, the application, then the command line after its first token. */
    char *line = strdup(commandLine != NULL ? commandLine : "");
    char *argv[64];
    int argc = 0;
    size_t length = strlen(application);
    if (length > 4 && strcasecmp(application + length - 4, ".exe") == 0)
        argv[argc++] = "mono";
    argv[argc++] = (char *)application;
    char *rest;
    strtok_r(line, " \t", &rest);
    for (char *arg = strtok_r(NULL, " \t", &rest); arg != NULL && argc < 63; arg = strtok_r(NULL, " \t", &rest))
        argv[argc++] = arg;
    argv[argc] = NULL;

    pid_t pid = fork();
    if (pid == 0) {
        if (!inheritHandles) {
            /* Nothing of the caller's, not even its console pipes, which may go unread. */
            int null = open("/dev/null", O_RDWR);
            dup2(null, 0);
            dup2(null, 1);
            dup2(null, 2);
            close_range(3, ~0U, 0);
        }
        if (currentDirectory != NULL && *currentDirectory != '\0' && chdir(currentDirectory) != 0)
            _exit(127);
        execvp(argv[0], argv);
        _exit(127);
    }
    int forkError = errno;
    free(line);
    if (pid < 0) {
        errno = forkError;
        return 0;
    }

    /* The reaper blocks all signals, so none of the runtime's lands on a thread it does not know. */
    sigset_t all, old;
    sigfillset(&all);
    pthread_sigmask(SIG_SETMASK, &all, &old);
    pthread_t reaper;
    pthread_create(&reaper, NULL, reap, (void *)(intptr_t)pid);
    pthread_detach(reaper);
    pthread_sigmask(SIG_SETMASK, &old, NULL);

    info->hProcess = new_handle(PROCESS);
    info->hThread = new_handle(THREAD);
    info->dwProcessId = pid;
    info->dwThreadId = pid;
    return 1;
}
