/*
 * Stand-in for ParametricIF.dll, Femtet's native interface library, which cannot be had here;
 * built as a shared library of that name. It exports only what ParametricIFClient binds.
 * The Femtets are the running stand-in Femtet.exe processes. What each one knows (the process
 * that binds it and the project it has open) is kept in /tmp/Femtet.<process id>, so it
 * outlives the client. A project is a text file *.femprj whose lines are its history.
 */
#include <dirent.h>
#include <errno.h>
#include <libgen.h>
#include <limits.h>
#include <stdarg.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>

#define IMPORT "ImportSolidWorksBody "

struct state
{
    int binder;
    char project[PATH_MAX];
};

static unsigned current;
static char last_error[PATH_MAX + 64];
/* Returned strings stay here until the next call; the caller does not free them. */
static char result[PATH_MAX];

static int fail(const char *format, ...)
{
    va_list args;

    va_start(args, format);
    vsnprintf(last_error, sizeof last_error, format, args);
    va_end(args);
    return 0;
}

/* Whether pid is a process that has not ended (a zombie has), with femtet a stand-in Femtet. */
static int is_alive(unsigned pid, int femtet)
{
    char path[64], line[512] = "";
    char *end;
    FILE *f;

    snprintf(path, sizeof path, "/proc/%u/stat", pid);
    if (pid == 0 || !(f = fopen(path, "r")))
        return 0;
    fgets(line, sizeof line, f);
    fclose(f);
    if (!(end = strrchr(line, ')')) || end[2] == 'Z')
        return 0;
    return !femtet || strstr(line, " (Femtet.exe) ") != NULL;
}

static void read_state(unsigned pid, struct state *s)
{
    char path[64];
    FILE *f;

    s->binder = 0;
    s->project[0] = '\0';
    snprintf(path, sizeof path, "/tmp/Femtet.%u", pid);
    if (!(f = fopen(path, "r")))
        return;
    if (fscanf(f, "%d\n", &s->binder) == 1 && fgets(s->project, sizeof s->project, f))
        s->project[strcspn(s->project, "\n")] = '\0';
    fclose(f);
}

static void write_state(unsigned pid, const struct state *s)
{
    char path[64];
    FILE *f;

    snprintf(path, sizeof path, "/tmp/Femtet.%u", pid);
    if ((f = fopen(path, "w")))
    {
        fprintf(f, "%d\n%s\n", s->binder, s->project);
        fclose(f);
    }
}

/* The current Femtet's state; fails when no Femtet is current or, with project, none is open. */
static int current_state(struct state *s, int project)
{
    if (!is_alive(current, 1))
        return fail("No Femtet is current.");
    read_state(current, s);
    if (project && !s->project[0])
        return fail("Femtet %u has no project open.", current);
    return 1;
}

static int add_history(const char *step, const char *arg)
{
    struct state s;
    FILE *f;

    if (!current_state(&s, 1))
        return 0;
    if (!(f = fopen(s.project, "a")))
        return fail("Cannot write %s.", s.project);
    fprintf(f, "%s%s\n", step, arg);
    fclose(f);
    return 1;
}

/* Reads the imports of the open project's history into result, the last one staying there;
 * with check, stops with a message at the first XT file that no longer exists. */
static int read_imports(int check)
{
    struct state s;
    char line[PATH_MAX + sizeof IMPORT];
    FILE *f;
    int ok = 1;

    result[0] = '\0';
    if (!current_state(&s, 1))
        return 0;
    if (!(f = fopen(s.project, "r")))
        return fail("Cannot read %s.", s.project);
    while (ok && fgets(line, sizeof line, f))
    {
        line[strcspn(line, "\n")] = '\0';
        if (strncmp(line, IMPORT, strlen(IMPORT)) != 0)
            continue;
        strcpy(result, line + strlen(IMPORT));
        if (check && access(result, R_OK) != 0)
            ok = fail("XT file %s no longer exists.", result);
    }
    fclose(f);
    return ok;
}

unsigned FindFreeFemtet(void)
{
    DIR *d = opendir("/proc");
    struct dirent *e;
    struct state s;
    unsigned pid = 0;

    while (!pid && d && (e = readdir(d)))
    {
        unsigned id = (unsigned)strtoul(e->d_name, NULL, 10);
        if (!is_alive(id, 1))
            continue;
        read_state(id, &s);
        if (!is_alive(s.binder, 0))
            pid = id;
    }
    if (d)
        closedir(d);
    return pid;
}

int SetCurrentFemtet(unsigned pid)
{
    struct state s;

    if (!is_alive(pid, 1))
        return fail("Process %u is no running Femtet.", pid);
    read_state(pid, &s);
    if (s.binder != getpid() && is_alive(s.binder, 0))
        return fail("Femtet %u is bound by process %d.", pid, s.binder);
    s.binder = getpid();
    write_state(pid, &s);
    current = pid;
    return 1;
}

int SetFemtetFree(unsigned pid)
{
    struct state s;

    read_state(pid, &s);
    if (s.binder != getpid())
        return fail("Femtet %u is not bound by this process.", pid);
    s.binder = 0;
    write_state(pid, &s);
    if (current == pid)
        current = 0;
    return 1;
}

/* The stand-in has no window: the process id of the current Femtet serves as its handle. */
intptr_t GetCurrentHWnd(void)
{
    return is_alive(current, 1) ? (intptr_t)current : 0;
}

const char *GetProjectFilePath(void)
{
    struct state s;

    strcpy(result, current_state(&s, 1) ? s.project : "");
    return result;
}

const char *GetProjectPath(void)
{
    GetProjectFilePath();
    return result[0] ? dirname(result) : result;
}

int OpenNewProject(void)
{
    struct state s;
    char dir[PATH_MAX - 32];
    FILE *f = NULL;
    int n;

    if (!current_state(&s, 0))
        return 0;
    snprintf(dir, sizeof dir, "%s/Femtet", getenv("HOME"));
    mkdir(dir, 0777);
    for (n = 1; !f; n++)
    {
        snprintf(s.project, sizeof s.project, "%s/Project%d.femprj", dir, n);
        if (!(f = fopen(s.project, "wx")) && errno != EEXIST)
            return fail("Cannot create %s.", s.project);
    }
    fclose(f);
    write_state(current, &s);
    return 1;
}

int LoadProject(const char *path)
{
    struct state s;

    if (!current_state(&s, 0))
        return 0;
    if (!realpath(path, s.project))
        return fail("Project %s does not exist.", path);
    write_state(current, &s);
    return 1;
}

int ReExecuteHistory(void)
{
    return read_imports(1);
}

int Internal_InitDefaultAnalysisSettings(void)
{
    return add_history("InitDefaultAnalysisSettings", "");
}

int Internal_CreateNewModel(int flag)
{
    return add_history("CreateNewModel ", flag ? "1" : "0");
}

int Internal_ImportSolidWorksBody(const char *xtPath)
{
    char full[PATH_MAX];

    if (!realpath(xtPath, full))
        return fail("XT file %s does not exist.", xtPath);
    return add_history(IMPORT, full);
}

const char *Internal_GetLastXTPath(void)
{
    read_imports(0);
    return result;
}

const char *GetLastErrorMsg(void)
{
    return last_error;
}

void ActivateGaudiWindow(void)
{
    fprintf(stderr, "ActivateGaudiWindow: Femtet %u\n", current);
}

void RedrawCurrentWindow(void)
{
    fprintf(stderr, "RedrawCurrentWindow: Femtet %u\n", current);
}
