/* Stand-in for Windows' service control manager (advapi32), the kernel32 and msi calls PelroTec's
 * installer and service reach, under Mono. Services are files in $WINSTUB_STATE/services (default
 * /var/lib/pelrotec-winstub): "binary path" and the pid while it runs. StartService starts the binary
 * (a .exe through mono); a stop request is SIGTERM, which the service's own dispatcher hands to its
 * control handler. The service's "user session" is this machine's X session, where it starts its
 * process as an ordinary child. Products installed by the msiexec stand-in are files in
 * $WINSTUB_STATE/msi. */
#define _GNU_SOURCE
#include <errno.h>
#include <pthread.h>
#include <signal.h>
#include <spawn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <unistd.h>

extern char **environ;
typedef uint16_t WCHAR;

/* Under Mono, Marshal.GetLastWin32Error reads errno after an import declared with SetLastError. */
#define FAIL(e) do { errno = (e); return 0; } while (0)

static const char *state_dir(const char *sub, char *buf, size_t n) {
    const char *root = getenv("WINSTUB_STATE");
    snprintf(buf, n, "%s/%s", root && *root ? root : "/var/lib/pelrotec-winstub", sub);
    for (char *p = buf + 1; *p; p++)
        if (*p == '/') { *p = 0; mkdir(buf, 0755); *p = '/'; }
    mkdir(buf, 0755);
    return buf;
}

static void narrow(const WCHAR *w, char *out, size_t n) {
    size_t i = 0;
    for (; w && w[i] && i < n - 1; i++) out[i] = w[i] < 0x80 ? (char)w[i] : '?';
    out[i] = 0;
}

/* ---- services ---- */

typedef struct { uint32_t type, state, accepted, exitcode, specific, checkpoint, waithint; } SERVICE_STATUS;
typedef struct { char name[128]; } SVC;

static SVC *svc_new(const char *name) { SVC *s = calloc(1, sizeof *s); snprintf(s->name, sizeof s->name, "%s", name); return s; }

static void svc_path(const SVC *s, char *buf, size_t n) { char d[400]; snprintf(buf, n, "%s/%s", state_dir("services", d, sizeof d), s->name); }

static int svc_read(const SVC *s, char *bin, size_t n, pid_t *pid) {
    char p[600]; svc_path(s, p, sizeof p);
    FILE *f = fopen(p, "r");
    if (!f) return 0;
    if (!fgets(bin, (int)n, f)) bin[0] = 0;
    bin[strcspn(bin, "\n")] = 0;
    long v = 0;
    if (fscanf(f, "%ld", &v) != 1) v = 0;
    fclose(f);
    *pid = (pid_t)v;
    return 1;
}

static void svc_write(const SVC *s, const char *bin, pid_t pid) {
    char p[600]; svc_path(s, p, sizeof p);
    FILE *f = fopen(p, "w");
    if (!f) return;
    fprintf(f, "%s\n%ld\n", bin, (long)pid);
    fclose(f);
}

static int alive(pid_t pid) {
    if (pid <= 0) return 0;
    char p[64], st = 0; snprintf(p, sizeof p, "/proc/%ld/stat", (long)pid);
    FILE *f = fopen(p, "r");
    if (!f) return 0;
    int r = fscanf(f, "%*d %*s %c", &st);
    fclose(f);
    return r == 1 && st != 'Z';
}

void *OpenSCManagerW(const WCHAR *machine, const WCHAR *db, uint32_t access) { return svc_new(""); }

void *OpenServiceW(void *scm, const WCHAR *name, uint32_t access) {
    char n[128], bin[1024]; pid_t pid; narrow(name, n, sizeof n);
    SVC *s = svc_new(n);
    if (!svc_read(s, bin, sizeof bin, &pid)) { free(s); FAIL(1060); /* ERROR_SERVICE_DOES_NOT_EXIST */ }
    return s;
}

void *CreateServiceW(void *scm, const WCHAR *name, const WCHAR *display, uint32_t access, uint32_t type, uint32_t start,
                     uint32_t error, const WCHAR *bin, const WCHAR *group, void *tag, const WCHAR *deps, const WCHAR *account, const WCHAR *password) {
    char n[128], b[1024], old[1024]; pid_t pid;
    narrow(name, n, sizeof n); narrow(bin, b, sizeof b);
    SVC *s = svc_new(n);
    if (svc_read(s, old, sizeof old, &pid)) { free(s); FAIL(1073); /* ERROR_SERVICE_EXISTS */ }
    svc_write(s, b, 0);
    return s;
}

int ChangeServiceConfigW(void *svc, uint32_t type, uint32_t start, uint32_t error, const WCHAR *bin, const WCHAR *group,
                         void *tag, const WCHAR *deps, const WCHAR *account, const WCHAR *password, const WCHAR *display) {
    char b[1024], old[1024]; pid_t pid;
    if (!svc_read(svc, old, sizeof old, &pid)) FAIL(1060);
    if (bin) narrow(bin, b, sizeof b); else strcpy(b, old);
    svc_write(svc, b, pid);
    return 1;
}

/* Description and failure actions are shown by Windows' service manager only. */
int ChangeServiceConfig2W(void *svc, uint32_t level, void *info) { return 1; }

int QueryServiceStatus(void *svc, SERVICE_STATUS *st) {
    char bin[1024]; pid_t pid;
    if (!svc_read(svc, bin, sizeof bin, &pid)) FAIL(1060);
    memset(st, 0, sizeof *st);
    st->type = 0x10;
    st->state = alive(pid) ? 4 /* RUNNING */ : 1 /* STOPPED */;
    return 1;
}

int ControlService(void *svc, uint32_t control, SERVICE_STATUS *st) {
    char bin[1024]; pid_t pid;
    if (!svc_read(svc, bin, sizeof bin, &pid)) FAIL(1060);
    if (!alive(pid)) FAIL(1062); /* ERROR_SERVICE_NOT_ACTIVE */
    if (control == 1) kill(pid, SIGTERM);
    if (st) { memset(st, 0, sizeof *st); st->state = 3; /* STOP_PENDING */ }
    return 1;
}

/* "C:\path\x.exe" args  →  argv; a .exe runs through mono. */
static pid_t spawn_command(const char *cmd, int detach) {
    char buf[2048]; snprintf(buf, sizeof buf, "%s", cmd);
    char *argv[64]; int argc = 0;
    char *p = buf;
    while (*p && argc < 62) {
        while (*p == ' ') p++;
        if (!*p) break;
        if (*p == '"') { argv[argc++] = ++p; while (*p && *p != '"') p++; if (*p) *p++ = 0; }
        else { argv[argc++] = p; while (*p && *p != ' ') p++; if (*p) *p++ = 0; }
    }
    argv[argc] = 0;
    if (argc == 0) return -1;
    char *full[66]; int k = 0;
    size_t len = strlen(argv[0]);
    if (len > 4 && strcasecmp(argv[0] + len - 4, ".exe") == 0) full[k++] = "mono";
    for (int i = 0; i <= argc; i++) full[k++] = argv[i];
    posix_spawnattr_t attr; posix_spawnattr_init(&attr);
    sigset_t none, dflt; sigemptyset(&none); sigemptyset(&dflt); sigaddset(&dflt, SIGTERM); sigaddset(&dflt, SIGINT);
    posix_spawnattr_setsigmask(&attr, &none);
    posix_spawnattr_setsigdefault(&attr, &dflt);
    posix_spawnattr_setflags(&attr, POSIX_SPAWN_SETSIGMASK | POSIX_SPAWN_SETSIGDEF | (detach ? POSIX_SPAWN_SETSID : 0));
    pid_t pid;
    int r = posix_spawnp(&pid, full[0], NULL, &attr, full, environ);
    posix_spawnattr_destroy(&attr);
    return r == 0 ? pid : -1;
}

static void *reap(void *arg) { int st; waitpid((pid_t)(intptr_t)arg, &st, 0); return NULL; }

int StartServiceW(void *svc, uint32_t argc, const WCHAR **argv) {
    char bin[1024]; pid_t pid;
    if (!svc_read(svc, bin, sizeof bin, &pid)) FAIL(1060);
    if (alive(pid)) FAIL(1056); /* ERROR_SERVICE_ALREADY_RUNNING */
    pid = spawn_command(bin, 1);
    if (pid <= 0) FAIL(2);
    pthread_t t; pthread_create(&t, NULL, reap, (void *)(intptr_t)pid); pthread_detach(t);
    svc_write(svc, bin, pid);
    return 1;
}

int DeleteService(void *svc) {
    char p[600]; svc_path(svc, p, sizeof p);
    if (unlink(p) != 0) FAIL(1060);
    return 1;
}

int CloseServiceHandle(void *h) { free(h); return 1; }

/* ---- inside the service process ---- */

typedef void (*SERVICE_MAIN)(uint32_t argc, WCHAR **argv);
typedef uint32_t (*HANDLER_EX)(uint32_t control, uint32_t type, void *data, void *ctx);
typedef struct { WCHAR *name; SERVICE_MAIN proc; } SERVICE_TABLE_ENTRY;
static HANDLER_EX handler;
static void *handler_ctx;

static int stop_pipe[2] = { -1, -1 };

static void on_signal(int sig) { char c = 1; ssize_t r = write(stop_pipe[1], &c, 1); (void)r; }

static void *stopper(void *arg) {
    char c;
    while (read(stop_pipe[0], &c, 1) == 1)
        if (handler) handler(1 /* SERVICE_CONTROL_STOP */, 0, NULL, handler_ctx);
    return NULL;
}

/* The service manager starts the service's main on its own thread and returns when it has stopped;
 * its stop request (SIGTERM) reaches the control handler from a thread of its own. */
int StartServiceCtrlDispatcherW(SERVICE_TABLE_ENTRY *table) {
    if (!table || !table[0].proc) FAIL(87);
    if (pipe(stop_pipe) != 0) FAIL(8);
    struct sigaction sa; memset(&sa, 0, sizeof sa);
    sa.sa_handler = on_signal;
    sigaction(SIGTERM, &sa, NULL);
    sigaction(SIGINT, &sa, NULL);
    pthread_t t; pthread_create(&t, NULL, stopper, NULL); pthread_detach(t);
    table[0].proc(0, NULL);
    return 1;
}

void *RegisterServiceCtrlHandlerExW(const WCHAR *name, HANDLER_EX h, void *ctx) { handler = h; handler_ctx = ctx; return (void *)1; }

int SetServiceStatus(void *h, SERVICE_STATUS *st) { return 1; }

/* This machine has one session: the X session the service was started in. */
uint32_t WTSGetActiveConsoleSessionId(void) { return 1; }
void *GetCurrentProcess(void) { return (void *)-1; }
int OpenProcessToken(void *process, uint32_t access, void **token) { *token = (void *)2; return 1; }
int DuplicateTokenEx(void *token, uint32_t access, void *attrs, int level, int type, void **dup) { *dup = (void *)3; return 1; }
int SetTokenInformation(void *token, int cls, void *info, uint32_t len) { return 1; }
/* The session's signed-in user is the user the service runs as. */
int WTSQueryUserToken(uint32_t session, void **token) { if (session != 1) FAIL(7022); *token = (void *)4; return 1; }

typedef struct { void *hProcess, *hThread; uint32_t pid, tid; } PROCESS_INFORMATION;
typedef struct { pid_t pid; int done, code; pthread_mutex_t m; pthread_cond_t c; } PROC;

static void *watch(void *arg) {
    PROC *p = arg; int st = 0;
    waitpid(p->pid, &st, 0);
    pthread_mutex_lock(&p->m); p->done = 1; p->code = WIFEXITED(st) ? WEXITSTATUS(st) : 1; pthread_cond_broadcast(&p->c); pthread_mutex_unlock(&p->m);
    return NULL;
}

int CreateProcessAsUserW(void *token, const WCHAR *app, WCHAR *cmdline, void *pa, void *ta, int inherit, uint32_t flags,
                         void *env, const WCHAR *dir, void *startup, PROCESS_INFORMATION *pi) {
    char cmd[2048]; narrow(cmdline, cmd, sizeof cmd);
    pid_t pid = spawn_command(cmd, 0);
    if (pid <= 0) FAIL(2);
    PROC *p = calloc(1, sizeof *p);
    p->pid = pid; pthread_mutex_init(&p->m, NULL); pthread_cond_init(&p->c, NULL);
    pthread_t t; pthread_create(&t, NULL, watch, p); pthread_detach(t);
    pi->hProcess = p; pi->hThread = NULL; pi->pid = (uint32_t)pid; pi->tid = 0;
    return 1;
}

uint32_t WaitForSingleObject(void *h, uint32_t ms) {
    PROC *p = h; struct timespec ts; clock_gettime(CLOCK_REALTIME, &ts);
    ts.tv_sec += ms / 1000; ts.tv_nsec += (long)(ms % 1000) * 1000000L;
    if (ts.tv_nsec >= 1000000000L) { ts.tv_sec++; ts.tv_nsec -= 1000000000L; }
    pthread_mutex_lock(&p->m);
    while (!p->done && pthread_cond_timedwait(&p->c, &p->m, &ts) == 0) { }
    int done = p->done;
    pthread_mutex_unlock(&p->m);
    return done ? 0 : 0x102; /* WAIT_TIMEOUT */
}

int TerminateProcess(void *h, uint32_t code) { PROC *p = h; return kill(p->pid, SIGTERM) == 0; }

int CloseHandle(void *h) { return 1; }

/* Nothing here is locked until a restart: a file that could not be deleted stays. */
int MoveFileExW(const WCHAR *from, const WCHAR *to, uint32_t flags) { FAIL(50); /* ERROR_NOT_SUPPORTED */ }

/* ---- Windows Installer ---- */

uint32_t MsiEnumRelatedProductsW(const WCHAR *upgrade, uint32_t reserved, uint32_t index, WCHAR *product) {
    char u[64], d[400], p[600], code[64] = "";
    narrow(upgrade, u, sizeof u);
    snprintf(p, sizeof p, "%s/%s", state_dir("msi", d, sizeof d), u);
    FILE *f = fopen(p, "r");
    if (!f || index > 0) { if (f) fclose(f); return 259; /* ERROR_NO_MORE_ITEMS */ }
    if (!fgets(code, sizeof code, f)) code[0] = 0;
    fclose(f);
    code[strcspn(code, "\n")] = 0;
    if (!code[0]) return 259;
    int i = 0;
    for (; code[i] && i < 38; i++) product[i] = (unsigned char)code[i];
    product[i] = 0;
    return 0;
}
