/* Stand-in for the common configurator, the native plug-in Synapse loads from its CommonConfig
 * folder. It exports the interface CommonConfigNativeOps resolves and prints each call to
 * standard output. It keeps a count of connected units per VID/PID, returns a device's profiles
 * from profiles.txt beside this library (lines "PID name", PID in hex) with the selected one
 * marked by character 8 (the first one until another is selected), and remembers the selected
 * profile per PID in memory. InitializeDLL and RequestShutdown always accept. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define MAX_ENTRIES 64
#define MAX_NAME 128

struct unit
{
    unsigned vid, pid;
    int count;
};

struct selection
{
    unsigned pid;
    char name[MAX_NAME];
};

static struct unit units[MAX_ENTRIES];
static int unitCount;
static struct selection selections[MAX_ENTRIES];
static int selectionCount;
static char profiles[4096];
static int uiWindow;

#define TRACE(...) do { printf("commonconfig: " __VA_ARGS__); printf("\n"); fflush(stdout); } while (0)

static struct unit *findUnit(unsigned vid, unsigned pid, int add)
{
    for (int i = 0; i < unitCount; i++)
    {
        if (units[i].vid == vid && units[i].pid == pid)
        {
            return &units[i];
        }
    }
    if (!add || unitCount == MAX_ENTRIES)
    {
        return NULL;
    }
    units[unitCount].vid = vid;
    units[unitCount].pid = pid;
    units[unitCount].count = 0;
    return &units[unitCount++];
}

static struct selection *findSelection(unsigned pid, int add)
{
    for (int i = 0; i < selectionCount; i++)
    {
        if (selections[i].pid == pid)
        {
            return &selections[i];
        }
    }
    if (!add || selectionCount == MAX_ENTRIES)
    {
        return NULL;
    }
    selections[selectionCount].pid = pid;
    selections[selectionCount].name[0] = '\0';
    return &selections[selectionCount++];
}

/* profiles.txt in the folder this library was loaded from. */
static void profilesPath(char *path, size_t size)
{
    Dl_info info;
    const char *slash = NULL;
    if (dladdr((void *)profilesPath, &info) && info.dli_fname != NULL)
    {
        slash = strrchr(info.dli_fname, '/');
    }
    if (slash == NULL)
    {
        snprintf(path, size, "profiles.txt");
    }
    else
    {
        snprintf(path, size, "%.*s/profiles.txt", (int)(slash - info.dli_fname), info.dli_fname);
    }
}

int InitializeDLL(void)
{
    TRACE("InitializeDLL() -> 1");
    return 1;
}

void UpdatesAvailable(void)
{
    TRACE("UpdatesAvailable()");
}

void UpdatesAvailableCount(int count)
{
    TRACE("UpdatesAvailableCount(%d)", count);
}

void UpdatesCheckComplete(int count)
{
    TRACE("UpdatesCheckComplete(%d)", count);
}

void *UIOpen(void)
{
    TRACE("UIOpen() -> %p", (void *)&uiWindow);
    return &uiWindow;
}

void DeviceAdded(unsigned vid, unsigned pid)
{
    struct unit *u = findUnit(vid, pid, 1);
    if (u != NULL)
    {
        u->count++;
    }
    TRACE("DeviceAdded(0x%04X, 0x%04X) units=%d", vid, pid, u != NULL ? u->count : -1);
}

void DeviceRemoved(unsigned vid, unsigned pid)
{
    struct unit *u = findUnit(vid, pid, 0);
    if (u != NULL && u->count > 0)
    {
        u->count--;
    }
    TRACE("DeviceRemoved(0x%04X, 0x%04X) units=%d", vid, pid, u != NULL ? u->count : 0);
}

void DeviceNotSupported(unsigned vid, unsigned pid)
{
    TRACE("DeviceNotSupported(0x%04X, 0x%04X)", vid, pid);
}

int IsDeviceConnected(unsigned vid, unsigned pid)
{
    struct unit *u = findUnit(vid, pid, 0);
    int connected = u != NULL && u->count > 0;
    TRACE("IsDeviceConnected(0x%04X, 0x%04X) -> %d", vid, pid, connected);
    return connected;
}

void Terminating(void)
{
    TRACE("Terminating()");
}

int RequestShutdown(void)
{
    TRACE("RequestShutdown() -> 1");
    return 1;
}

void Terminate(int reason)
{
    TRACE("Terminate(%d)", reason);
}

/* The device's profiles, each followed by '\n'; the selected one ends in character 8.
 * The string is this library's static buffer. */
const char *GetDeviceProfiles(unsigned pid)
{
    char path[4096];
    char line[512];
    size_t used = 0;
    int count = 0;
    struct selection *selected = findSelection(pid, 0);

    profiles[0] = '\0';
    profilesPath(path, sizeof path);
    FILE *file = fopen(path, "r");
    if (file != NULL)
    {
        while (fgets(line, sizeof line, file) != NULL)
        {
            char *end;
            line[strcspn(line, "\r\n")] = '\0';
            if (line[0] == '#')
            {
                continue;
            }
            unsigned long linePid = strtoul(line, &end, 16);
            if (end == line || linePid != pid)
            {
                continue;
            }
            while (*end == ' ' || *end == '\t')
            {
                end++;
            }
            if (*end == '\0')
            {
                continue;
            }
            int active = selected != NULL ? strcmp(end, selected->name) == 0 : count == 0;
            int n = snprintf(profiles + used, sizeof profiles - used, "%s%s\n", end, active ? "\b" : "");
            if (n < 0 || (size_t)n >= sizeof profiles - used)
            {
                profiles[used] = '\0';
                break;
            }
            used += n;
            count++;
        }
        fclose(file);
    }
    TRACE("GetDeviceProfiles(0x%04X) -> %d profile(s) from %s", pid, count, path);
    return profiles;
}

void DeviceProfileSelected(unsigned pid, const char *name)
{
    struct selection *s = findSelection(pid, 1);
    if (s != NULL)
    {
        snprintf(s->name, sizeof s->name, "%s", name);
    }
    TRACE("DeviceProfileSelected(0x%04X, %s)", pid, name);
}
