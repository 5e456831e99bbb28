/*
 * Stand-in for the Windows API on Linux: the kernel32 pseudo console, pipe, process, job and
 * thread calls that ConPtyHost.Native declares, and dwmapi's DwmSetWindowAttribute for the window
 * program. Mono maps kernel32.dll and dwmapi.dll to this library through each exe's config on
 * non-Windows builds. Handles are pointers to the small structs below; every descriptor is
 * close-on-exec. A pseudo console is a pty whose two threads copy the host's input pipe to the pty
 * and the pty to the host's output pipe.
 */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <pty.h>
#include <signal.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/syscall.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

enum { PIPE = 1, CONSOLE, PROCESS, THREAD, JOB };
typedef struct { int kind, fd; } Pipe;
typedef struct { int kind, master, slave, input, output; volatile int closing; pthread_t reader, writer; } Console;
typedef struct { pid_t pid; int ended, status, killed; uint32_t code; } Child;
typedef struct { int kind; Child *child; } Process;
typedef struct { int kind, resume; } Thread;
typedef struct { int kind; uint32_t flags; int count; Child *members[64]; } Job;
typedef struct { short X, Y; } Coord;
typedef struct { void *console; } AttributeList;
typedef struct {
    uint32_t cb; void *reserved, *desktop, *title;
    uint32_t x, y, xSize, ySize, xCountChars, yCountChars, fillAttribute, flags;
    short showWindow, reserved2Size; void *reserved2, *stdInput, *stdOutput, *stdError;
    AttributeList *attributeList;
} StartupInfoEx;
typedef struct { void *process, *thread; uint32_t processId, threadId; } ProcessInfo;

/* UTF-16 from the marshaller to UTF-8; the caller frees the result. */
static char *utf8(const uint16_t *text) {
    size_t length = 0; while (text[length]) length++;
    char *out = malloc(length * 3 + 1), *p = out;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) *p++ = c;
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 63); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 63); *p++ = 0x80 | (c >> 6 & 63); *p++ = 0x80 | (c & 63); }
    }
    *p = 0;
    return out;
}

static int writeAll(int fd, const char *bytes, size_t count) {
    while (count > 0) {
        ssize_t n = write(fd, bytes, count);
        if (n < 0 && errno == EINTR) continue;
        if (n <= 0) return 0;
        bytes += n; count -= n;
    }
    return 1;
}

int CreatePipe(void **reader, void **writer, void *attributes, uint32_t size) {
    int fds[2]; if (pipe2(fds, O_CLOEXEC) != 0) return 0;
    Pipe *r = malloc(sizeof(Pipe)), *w = malloc(sizeof(Pipe));
    r->kind = w->kind = PIPE; r->fd = fds[0]; w->fd = fds[1];
    *reader = r; *writer = w;
    return 1;
}

int ReadFile(Pipe *file, char *bytes, uint32_t count, uint32_t *done, void *overlapped) {
    ssize_t n; do n = read(file->fd, bytes, count); while (n < 0 && errno == EINTR);
    *done = n > 0 ? n : 0;
    return n >= 0;
}

int WriteFile(Pipe *file, const char *bytes, uint32_t count, uint32_t *written, void *overlapped) {
    *written = writeAll(file->fd, bytes, count) ? count : 0;
    return *written == count;
}

/* Copies the host's input pipe to the pty until the pipe ends or the console closes. */
static void *ConsoleWriter(void *argument) {
    Console *console = argument; char bytes[4096];
    struct pollfd wait = { console->input, POLLIN, 0 };
    while (!console->closing) {
        if (poll(&wait, 1, 100) <= 0) continue;
        ssize_t n = read(console->input, bytes, sizeof bytes);
        if (n <= 0 || !writeAll(console->master, bytes, n)) break;
    }
    return NULL;
}

/* Copies the pty to the host's output pipe until every child has closed the pty, or, once the
 * console closes, until nothing more is waiting; then ends the host's output pipe. */
static void *ConsoleReader(void *argument) {
    Console *console = argument; char bytes[4096];
    struct pollfd wait = { console->master, POLLIN, 0 };
    for (;;) {
        int ready = poll(&wait, 1, 100);
        if (ready == 0) { if (console->closing) break; continue; }
        if (ready < 0) continue;
        ssize_t n = read(console->master, bytes, sizeof bytes);
        if (n <= 0 || !writeAll(console->output, bytes, n)) break;
    }
    close(console->output); console->output = -1;
    return NULL;
}

int CreatePseudoConsole(Coord size, Pipe *input, Pipe *output, uint32_t flags, Console **result) {
    struct winsize window = { size.Y, size.X, 0, 0 };
    Console *console = calloc(1, sizeof(Console));
    console->kind = CONSOLE;
    if (openpty(&console->master, &console->slave, NULL, NULL, &window) != 0) { free(console); return -1; }
    fcntl(console->master, F_SETFD, FD_CLOEXEC); fcntl(console->slave, F_SETFD, FD_CLOEXEC);
    console->input = fcntl(input->fd, F_DUPFD_CLOEXEC, 0);
    console->output = fcntl(output->fd, F_DUPFD_CLOEXEC, 0);
    pthread_create(&console->writer, NULL, ConsoleWriter, console);
    pthread_create(&console->reader, NULL, ConsoleReader, console);
    *result = console;
    return 0;
}

void ClosePseudoConsole(Console *console) {
    console->closing = 1;
    pthread_join(console->reader, NULL); pthread_join(console->writer, NULL);
    close(console->master); close(console->input);
    if (console->slave >= 0) close(console->slave);
    free(console);
}

int InitializeProcThreadAttributeList(AttributeList *list, int count, uint32_t flags, size_t *size) {
    if (list == NULL) { *size = sizeof(AttributeList); errno = ENOBUFS; return 0; }
    list->console = NULL;
    return 1;
}

int UpdateProcThreadAttribute(AttributeList *list, uint32_t flags, uintptr_t attribute, void *value, size_t size, void *previous, void *returned) {
    if (attribute != 0x20016) return 0;
    list->console = value;
    return 1;
}

void DeleteProcThreadAttributeList(AttributeList *list) { }

/* Splits a command line by the Windows rules: 2n backslashes before a quote give n and toggle
 * quoting, 2n+1 give n and a literal quote, other backslashes stay. */
static char **SplitCommandLine(const char *line) {
    char **argv = calloc(strlen(line) / 2 + 2, sizeof(char *)); int argc = 0;
    while (*line) {
        while (*line == ' ' || *line == '\t') line++;
        if (!*line) break;
        char *arg = malloc(strlen(line) + 1), *p = arg; int quoted = 0;
        while (*line && (quoted || (*line != ' ' && *line != '\t'))) {
            if (*line == '\\') {
                size_t slashes = 0; while (*line == '\\') { slashes++; line++; }
                for (size_t i = 0; i < (*line == '"' ? slashes / 2 : slashes); i++) *p++ = '\\';
                if (*line == '"' && slashes % 2) { *p++ = '"'; line++; }
            } else if (*line == '"') { quoted = !quoted; line++; }
            else *p++ = *line++;
        }
        *p = 0; argv[argc++] = arg;
    }
    return argv;
}

int CreateProcessW(const uint16_t *application, const uint16_t *commandLine, void *processAttributes, void *threadAttributes, int inherit, uint32_t flags, void *environment, const uint16_t *directory, StartupInfoEx *startup, ProcessInfo *info) {
    Console *console = startup->attributeList ? startup->attributeList->console : NULL;
    char *name = utf8(application), *folder = directory ? utf8(directory) : NULL, *path = name;
    if (name[0] != '/') { char *cwd = getcwd(NULL, 0); path = malloc(strlen(cwd) + strlen(name) + 2); strcpy(path, cwd); strcat(path, "/"); strcat(path, name); free(cwd); }
    char *line = utf8(commandLine); char **argv = SplitCommandLine(line);
    int resume[2] = { -1, -1 }, ok = access(path, X_OK) == 0;
    pid_t pid = -1;
    if (ok && (flags & 4) && pipe2(resume, O_CLOEXEC) != 0) ok = 0;
    if (ok && (pid = fork()) == 0) {
        setsid();
        if (console) { ioctl(console->slave, TIOCSCTTY, 0); dup2(console->slave, 0); dup2(console->slave, 1); dup2(console->slave, 2); }
        if (folder && *folder && chdir(folder) != 0) _exit(127);
        if (flags & 4) { char go; ssize_t n; do n = read(resume[0], &go, 1); while (n < 0 && errno == EINTR); if (n != 1) _exit(1); }
        execv(path, argv);
        _exit(127);
    }
    if (pid < 0) ok = 0;
    if (resume[0] >= 0) close(resume[0]);
    if (!ok && resume[1] >= 0) close(resume[1]);
    if (ok && console) { close(console->slave); console->slave = -1; }
    if (path != name) free(path);
    free(name); free(folder); free(line);
    for (char **arg = argv; *arg; arg++) free(*arg);
    free(argv);
    if (!ok) { errno = ENOENT; return 0; }
    Process *process = malloc(sizeof(Process)); Thread *thread = malloc(sizeof(Thread));
    process->kind = PROCESS; process->child = calloc(1, sizeof(Child)); process->child->pid = pid;
    thread->kind = THREAD; thread->resume = resume[1];
    info->process = process; info->thread = thread; info->processId = pid; info->threadId = pid;
    return 1;
}

uint32_t ResumeThread(Thread *thread) {
    if (thread->resume < 0) return 0;
    int sent = writeAll(thread->resume, "1", 1);
    close(thread->resume); thread->resume = -1;
    return sent ? 1 : UINT32_MAX;
}

static int Ended(Child *child) {
    int status;
    if (!child->ended && waitpid(child->pid, &status, WNOHANG) == child->pid) { child->ended = 1; child->status = status; }
    return child->ended;
}

static void Kill(Child *child, uint32_t code) {
    if (Ended(child)) return;
    if (!child->killed) { child->killed = 1; child->code = code; }
    kill(-child->pid, SIGKILL); kill(child->pid, SIGKILL);
}

uint32_t WaitForSingleObject(Process *process, uint32_t milliseconds) {
    struct timespec slice = { 0, 10000000 };
    for (uint32_t waited = 0; !Ended(process->child); waited += 10) {
        if (waited >= milliseconds) return 0x102;
        nanosleep(&slice, NULL);
    }
    return 0;
}

int GetExitCodeProcess(Process *process, uint32_t *code) {
    Child *child = process->child;
    if (!Ended(child)) *code = 259;
    else if (child->killed) *code = child->code;
    else *code = WIFEXITED(child->status) ? WEXITSTATUS(child->status) : 128 + WTERMSIG(child->status);
    return 1;
}

int TerminateProcess(Process *process, uint32_t code) { Kill(process->child, code); return 1; }

Job *CreateJobObjectW(void *attributes, const uint16_t *name) { Job *job = calloc(1, sizeof(Job)); job->kind = JOB; return job; }

int SetInformationJobObject(Job *job, int kind, const char *limits, uint32_t length) {
    if (kind != 9 || length < 20) return 0;
    memcpy(&job->flags, limits + 16, 4);
    return 1;
}

int AssignProcessToJobObject(Job *job, Process *process) {
    if (job->count == 64) return 0;
    job->members[job->count++] = process->child;
    return 1;
}

int TerminateJobObject(Job *job, uint32_t code) {
    for (int i = 0; i < job->count; i++) Kill(job->members[i], code);
    return 1;
}

int CloseHandle(int *handle) {
    if (*handle == PIPE) close(((Pipe *)handle)->fd);
    else if (*handle == THREAD && ((Thread *)handle)->resume >= 0) close(((Thread *)handle)->resume);
    else if (*handle == JOB && (((Job *)handle)->flags & 0x2000)) TerminateJobObject((Job *)handle, 0);
    free(handle);
    return 1;
}

uint32_t GetCurrentThreadId(void) { return syscall(SYS_gettid); }

Thread *OpenThread(uint32_t access, int inherit, uint32_t threadId) { Thread *thread = malloc(sizeof(Thread)); thread->kind = THREAD; thread->resume = -1; return thread; }

/* Reads here end when the console closes its end of the pipe, so there is nothing to cancel. */
int CancelSynchronousIo(Thread *thread) { errno = ENOENT; return 0; }

/* X11 has no frame colour to set. */
int DwmSetWindowAttribute(void *window, int attribute, int *value, int size) { return 0; }
