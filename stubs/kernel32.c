/* Stand-in for Windows' kernel32.dll, which can't be had here: the functions that
 * src/ConPtyHost.cs imports (pipes, a pseudo console, CreateProcess with an attribute list, a
 * kill-on-close job object, cancelling a blocked read), done over POSIX calls. Built into
 * libkernel32.so and loaded with LD_PRELOAD: Mono's config maps kernel32.dll to the process's
 * global symbols, and for the CharSet.Unicode imports it looks up the W names first.
 * Handles are pointers to a small record; every descriptor made here is close-on-exec. */
#define _GNU_SOURCE
#include <errno.h>
#include <fcntl.h>
#include <poll.h>
#include <pthread.h>
#include <signal.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <sys/ioctl.h>
#include <sys/syscall.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>

typedef int BOOL;
typedef uint32_t DWORD;
typedef uint16_t WCHAR;

#define STILL_ACTIVE 259
#define WAIT_TIMEOUT 258
#define INFINITE 0xFFFFFFFF
#define CREATE_SUSPENDED 0x4
#define EXTENDED_STARTUPINFO_PRESENT 0x80000
#define PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE 0x20016
#define JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE 0x2000
#define JOB_OBJECT_EXTENDED_LIMIT_INFORMATION 9
/* A signal Mono leaves alone; its handler makes the blocked read return EINTR. */
#define CANCEL_SIGNAL SIGURG

/* Shared by the process handle and the job it is assigned to; freed with the last of them. */
struct process { pid_t pid; int references, ended, status, terminated; DWORD code; };

typedef struct handle {
    int fd; /* a pipe end; a thread: the write end that resumes a suspended child */
    pid_t thread; /* from OpenThread */
    struct process *process; /* a process; a job: its member */
    int kill_on_close; /* a job */
} handle;

typedef struct { short X, Y; } COORD;

typedef struct console { int master, slave, input, output, closing[2]; pthread_t reader, writer; } console;

struct attribute_list { console *console; };

typedef struct {
    DWORD cb; WCHAR *reserved, *desktop, *title;
    DWORD x, y, x_size, y_size, x_chars, y_chars, fill_attribute, flags;
    uint16_t show_window, reserved2_size; void *reserved2; handle *std_input, *std_output, *std_error;
    struct attribute_list *attributes;
} startup_info_ex;

typedef struct { handle *process, *thread; DWORD process_id, thread_id; } process_info;

/* JOBOBJECT_EXTENDED_LIMIT_INFORMATION on 64 bits: 144 bytes. */
typedef struct {
    int64_t process_time, job_time; DWORD limit_flags; size_t min_working_set, max_working_set;
    DWORD active_process_limit; uintptr_t affinity; DWORD priority_class, scheduling_class;
    uint64_t io[6]; size_t process_memory, job_memory, peak_process_memory, peak_job_memory;
} job_limits;

static pthread_mutex_t processes = PTHREAD_MUTEX_INITIALIZER;
static __thread volatile sig_atomic_t cancelled;

static handle *make(void) {
    handle *h = calloc(1, sizeof *h);
    if (h) h->fd = -1;
    return h;
}

static int write_all(int fd, const char *bytes, size_t count) {
    while (count > 0) {
        ssize_t written = write(fd, bytes, count);
        if (written < 0 && errno == EINTR) continue;
        if (written <= 0) return 0;
        bytes += written;
        count -= written;
    }
    return 1;
}

BOOL CreatePipe(handle **read_end, handle **write_end, void *attributes, DWORD size) {
    int fds[2];
    handle *r = make(), *w = make();
    if (!r || !w || pipe2(fds, O_CLOEXEC) != 0) { free(r); free(w); return 0; }
    r->fd = fds[0];
    w->fd = fds[1];
    *read_end = r;
    *write_end = w;
    return 1;
}

/* Retries a read that a stray signal interrupted; one that CancelSynchronousIo interrupted fails. */
BOOL ReadFile(handle *file, char *bytes, DWORD count, DWORD *read_count, void *overlapped) {
    *read_count = 0;
    for (;;) {
        if (cancelled) { cancelled = 0; errno = ECANCELED; return 0; }
        ssize_t got = read(file->fd, bytes, count);
        if (got >= 0) { *read_count = (DWORD)got; return 1; }
        if (errno != EINTR) return 0;
    }
}

BOOL WriteFile(handle *file, const char *bytes, DWORD count, DWORD *written, void *overlapped) {
    int ok = write_all(file->fd, bytes, count);
    *written = ok ? count : 0;
    return ok;
}

static int reap(struct process *p) {
    int status;
    if (!p->ended && waitpid(p->pid, &status, WNOHANG) == p->pid) { p->ended = 1; p->status = status; }
    return p->ended;
}

/* A child still running gets SIGKILL (its whole process group for a job) and ends with code. */
static void terminate(struct process *p, DWORD code, int group) {
    pthread_mutex_lock(&processes);
    if (!reap(p)) {
        p->terminated = 1;
        p->code = code;
        if (group) kill(-p->pid, SIGKILL);
        kill(p->pid, SIGKILL);
    }
    pthread_mutex_unlock(&processes);
}

BOOL CloseHandle(handle *h) {
    if (h->kill_on_close && h->process) terminate(h->process, 1, 1);
    if (h->fd >= 0) close(h->fd);
    pthread_mutex_lock(&processes);
    if (h->process && --h->process->references == 0) free(h->process);
    pthread_mutex_unlock(&processes);
    free(h);
    return 1;
}

/* Front end's keys: from the input pipe into the terminal, until the pipe ends or the console closes. */
static void *relay_input(void *data) {
    console *c = data;
    char bytes[4096];
    for (;;) {
        struct pollfd wait[2] = { { c->input, POLLIN, 0 }, { c->closing[0], POLLIN, 0 } };
        if (poll(wait, 2, -1) < 0) { if (errno == EINTR) continue; break; }
        if (wait[1].revents) break;
        ssize_t got = read(c->input, bytes, sizeof bytes);
        if (got < 0 && errno == EINTR) continue;
        if (got <= 0 || !write_all(c->master, bytes, got)) break;
    }
    return NULL;
}

/* The terminal's output into the output pipe. Once the console is closing it passes on what is
 * still there, until nobody holds the terminal or it has been quiet for 100 ms, then ends the pipe. */
static void *relay_output(void *data) {
    console *c = data;
    char bytes[4096];
    int closing = 0;
    for (;;) {
        struct pollfd wait[2] = { { c->master, POLLIN, 0 }, { c->closing[0], POLLIN, 0 } };
        int ready = poll(wait, closing ? 1 : 2, closing ? 100 : -1);
        if (ready < 0 && errno == EINTR) continue;
        if (ready <= 0) break;
        if (!wait[0].revents) { closing = 1; continue; }
        ssize_t got = read(c->master, bytes, sizeof bytes);
        if (got < 0 && errno == EINTR) continue;
        if (got <= 0 || !write_all(c->output, bytes, got)) break;
    }
    close(c->output);
    return NULL;
}

int CreatePseudoConsole(COORD size, handle *input, handle *output, DWORD flags, console **result) {
    struct winsize window = { (unsigned short)size.Y, (unsigned short)size.X, 0, 0 };
    char name[64];
    console *c = calloc(1, sizeof *c);
    if (!c) return (int)0x8007000E;
    c->master = posix_openpt(O_RDWR | O_NOCTTY | O_CLOEXEC);
    if (c->master < 0 || grantpt(c->master) != 0 || unlockpt(c->master) != 0 || ptsname_r(c->master, name, sizeof name) != 0
        || (c->slave = open(name, O_RDWR | O_NOCTTY | O_CLOEXEC)) < 0 || ioctl(c->master, TIOCSWINSZ, &window) != 0
        || (c->input = fcntl(input->fd, F_DUPFD_CLOEXEC, 0)) < 0 || (c->output = fcntl(output->fd, F_DUPFD_CLOEXEC, 0)) < 0
        || pipe2(c->closing, O_CLOEXEC) != 0) return (int)0x80004005;
    pthread_create(&c->reader, NULL, relay_output, c);
    pthread_create(&c->writer, NULL, relay_input, c);
    *result = c;
    return 0;
}

void ClosePseudoConsole(console *c) {
    close(c->slave);
    close(c->closing[1]);
    pthread_join(c->reader, NULL);
    pthread_join(c->writer, NULL);
    /* Closing the master hangs up a child still on the terminal. */
    close(c->master);
    close(c->closing[0]);
    close(c->input);
    free(c);
}

BOOL InitializeProcThreadAttributeList(struct attribute_list *list, int count, DWORD flags, size_t *size) {
    if (!list || *size < sizeof *list) { *size = sizeof *list; errno = ENOBUFS; return 0; }
    memset(list, 0, sizeof *list);
    return 1;
}

BOOL UpdateProcThreadAttribute(struct attribute_list *list, DWORD flags, uintptr_t attribute, void *value, size_t size, void *previous, size_t *returned) {
    if (attribute != PROC_THREAD_ATTRIBUTE_PSEUDOCONSOLE || size != sizeof(void *)) return 0;
    list->console = value;
    return 1;
}

void DeleteProcThreadAttributeList(struct attribute_list *list) {
    list->console = NULL;
}

static char *utf8(const WCHAR *text) {
    size_t length = 0;
    while (text[length]) length++;
    char *out = malloc(3 * length + 1), *end = out;
    if (!out) return NULL;
    for (size_t i = 0; i < length; i++) {
        uint32_t c = text[i];
        if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
        if (c < 0x80) *end++ = (char)c;
        else if (c < 0x800) { *end++ = (char)(0xC0 | c >> 6); *end++ = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { *end++ = (char)(0xE0 | c >> 12); *end++ = (char)(0x80 | (c >> 6 & 0x3F)); *end++ = (char)(0x80 | (c & 0x3F)); }
        else { *end++ = (char)(0xF0 | c >> 18); *end++ = (char)(0x80 | (c >> 12 & 0x3F)); *end++ = (char)(0x80 | (c >> 6 & 0x3F)); *end++ = (char)(0x80 | (c & 0x3F)); }
    }
    *end = 0;
    return out;
}

static char *backslashes(char *out, size_t count) {
    while (count-- > 0) *out++ = '\\';
    return out;
}

/* Splits a command line into argv by the Windows rules that Quote writes for: spaces and tabs
 * outside quotes separate, 2n backslashes before a quote give n and the quote opens or closes,
 * 2n+1 give n and a literal quote, other backslashes stay. out holds twice the line's length. */
static void split(const char *line, char **argv, char *out) {
    size_t count = 0;
    for (;;) {
        while (*line == ' ' || *line == '\t') line++;
        if (!*line) break;
        argv[count++] = out;
        int quoted = 0;
        for (;;) {
            size_t slashes = 0;
            while (*line == '\\') { slashes++; line++; }
            if (*line == '"') {
                out = backslashes(out, slashes / 2);
                if (slashes % 2) *out++ = '"';
                else quoted = !quoted;
                line++;
                continue;
            }
            out = backslashes(out, slashes);
            if (!*line || (!quoted && (*line == ' ' || *line == '\t'))) break;
            *out++ = *line++;
        }
        *out++ = 0;
    }
    argv[count] = NULL;
}

/* The child starts a new session on the console's terminal, in the given directory, with default
 * signal handling and no other descriptors; suspended, it waits for ResumeThread before it execs. */
BOOL CreateProcessW(const WCHAR *application, WCHAR *command, void *process_attributes, void *thread_attributes, BOOL inherit,
                    DWORD flags, void *environment, const WCHAR *directory, startup_info_ex *startup, process_info *information) {
    char *name = utf8(application), *line = utf8(command), *path = NULL, *place = NULL, *words = NULL, **argv = NULL;
    char cwd[4096];
    int resume[2] = { -1, -1 }, ok = 0;
    console *c = flags & EXTENDED_STARTUPINFO_PRESENT && startup->attributes ? startup->attributes->console : NULL;
    handle *process = make(), *thread = make();
    struct process *record = calloc(1, sizeof *record);
    if (!name || !line || !process || !thread || !record || !getcwd(cwd, sizeof cwd)) goto done;
    path = malloc(strlen(cwd) + strlen(name) + 2);
    words = malloc(2 * strlen(line) + 2);
    argv = calloc(strlen(line) / 2 + 2, sizeof *argv);
    if (!path || !words || !argv) goto done;
    if (name[0] == '/') strcpy(path, name);
    else { strcpy(path, cwd); strcat(path, "/"); strcat(path, name); }
    if (access(path, X_OK) != 0) goto done;
    if (directory && directory[0] && !(place = utf8(directory))) goto done;
    if ((flags & CREATE_SUSPENDED) && pipe2(resume, O_CLOEXEC) != 0) goto done;
    split(line, argv, words);
    pid_t pid = fork();
    if (pid < 0) goto done;
    if (pid == 0) {
        struct sigaction standard;
        sigset_t all;
        if (c) {
            setsid();
            ioctl(c->slave, TIOCSCTTY, 0);
            dup2(c->slave, 0);
            dup2(c->slave, 1);
            dup2(c->slave, 2);
        }
        if (place && chdir(place) != 0) _exit(127);
        memset(&standard, 0, sizeof standard);
        standard.sa_handler = SIG_DFL;
        for (int signal = 1; signal < NSIG; signal++) sigaction(signal, &standard, NULL);
        sigemptyset(&all);
        sigprocmask(SIG_SETMASK, &all, NULL);
        if (resume[0] >= 0) {
            char byte;
            close(resume[1]);
            if (read(resume[0], &byte, 1) != 1) _exit(1);
        }
        if (close_range(3, ~0U, 0) != 0) for (int fd = 3; fd < 65536; fd++) close(fd);
        execv(path, argv);
        _exit(127);
    }
    if (resume[0] >= 0) close(resume[0]);
    record->pid = pid;
    record->references = 1;
    process->process = record;
    thread->fd = resume[1];
    information->process = process;
    information->thread = thread;
    information->process_id = (DWORD)pid;
    information->thread_id = (DWORD)pid;
    ok = 1;
done:
    if (!ok) {
        free(process); free(thread); free(record);
        if (resume[0] >= 0) { close(resume[0]); close(resume[1]); }
    }
    free(name); free(line); free(path); free(place); free(words); free(argv);
    return ok;
}

DWORD ResumeThread(handle *thread) {
    if (thread->fd < 0) return 0;
    int ok = write_all(thread->fd, "r", 1);
    close(thread->fd);
    thread->fd = -1;
    return ok ? 1 : INFINITE;
}

DWORD WaitForSingleObject(handle *h, DWORD milliseconds) {
    struct timespec step = { 0, 10 * 1000 * 1000 };
    for (DWORD waited = 0;; waited += 10) {
        pthread_mutex_lock(&processes);
        int ended = reap(h->process);
        pthread_mutex_unlock(&processes);
        if (ended) return 0;
        if (milliseconds != INFINITE && waited >= milliseconds) return WAIT_TIMEOUT;
        nanosleep(&step, NULL);
    }
}

BOOL GetExitCodeProcess(handle *h, DWORD *code) {
    struct process *p = h->process;
    pthread_mutex_lock(&processes);
    if (!reap(p)) *code = STILL_ACTIVE;
    else if (WIFEXITED(p->status)) *code = WEXITSTATUS(p->status);
    else *code = p->terminated ? p->code : (DWORD)(128 + WTERMSIG(p->status));
    pthread_mutex_unlock(&processes);
    return 1;
}

BOOL TerminateProcess(handle *h, DWORD code) {
    terminate(h->process, code, 0);
    return 1;
}

handle *CreateJobObjectW(void *attributes, const WCHAR *name) {
    return make();
}

BOOL SetInformationJobObject(handle *job, int kind, job_limits *limits, DWORD length) {
    if (kind != JOB_OBJECT_EXTENDED_LIMIT_INFORMATION || length != sizeof *limits) { errno = EINVAL; return 0; }
    job->kill_on_close = (limits->limit_flags & JOB_OBJECT_LIMIT_KILL_ON_JOB_CLOSE) != 0;
    return 1;
}

BOOL AssignProcessToJobObject(handle *job, handle *process) {
    pthread_mutex_lock(&processes);
    job->process = process->process;
    job->process->references++;
    pthread_mutex_unlock(&processes);
    return 1;
}

BOOL TerminateJobObject(handle *job, DWORD code) {
    if (job->process) terminate(job->process, code, 1);
    return 1;
}

DWORD GetCurrentThreadId(void) {
    return (DWORD)syscall(SYS_gettid);
}

handle *OpenThread(DWORD access, BOOL inherit, DWORD id) {
    handle *h = make();
    if (h) h->thread = (pid_t)id;
    return h;
}

static void on_cancel(int signal) {
    cancelled = 1;
}

/* The handler is installed without SA_RESTART, so the thread's blocked read returns EINTR. */
BOOL CancelSynchronousIo(handle *thread) {
    struct sigaction action;
    memset(&action, 0, sizeof action);
    action.sa_handler = on_cancel;
    return sigaction(CANCEL_SIGNAL, &action, NULL) == 0 && syscall(SYS_tgkill, getpid(), thread->thread, CANCEL_SIGNAL) == 0;
}
