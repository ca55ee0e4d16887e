/*
 * Stand-in for Windows's service control manager, the functions of advapi32.dll that
 * NativeInstaller calls. Each installed service is a file named after it, in the folder that
 * SCM_STUB_DIR names, holding its state as a number (1 stopped, 3 stop pending, 4 running).
 * Errors are Windows's codes, set through errno, which Mono hands to Marshal.GetLastWin32Error.
 * A running service stops at once when told to; one in stop pending never does.
 */
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

void *OpenSCManagerA(const char *machine, const char *database, unsigned rights)
{
    const char *dir = getenv("SCM_STUB_DIR");
    if (!dir || access(dir, W_OK) != 0) { errno = 5; return NULL; } /* ERROR_ACCESS_DENIED */
    return strdup(dir);
}

void *OpenServiceA(char *manager, const char *name, unsigned rights)
{
    char *path = malloc(strlen(manager) + strlen(name) + 2);
    sprintf(path, "%s/%s", manager, name);
    if (access(path, F_OK) == 0) return path;
    free(path);
    errno = 1060; /* ERROR_SERVICE_DOES_NOT_EXIST */
    return NULL;
}

int QueryServiceStatus(char *service, int status[7])
{
    FILE *file = fopen(service, "r");
    if (!file) { errno = 1060; return 0; }
    memset(status, 0, 7 * sizeof(int));
    status[0] = 0x10; /* SERVICE_WIN32_OWN_PROCESS */
    int read = fscanf(file, "%d", &status[1]);
    fclose(file);
    return read == 1;
}

int ControlService(char *service, unsigned control, int status[7])
{
    if (!QueryServiceStatus(service, status)) return 0;
    if (control != 1) { errno = 1052; return 0; } /* only SERVICE_CONTROL_STOP: ERROR_INVALID_SERVICE_CONTROL */
    if (status[1] == 1) { errno = 1062; return 0; } /* ERROR_SERVICE_NOT_ACTIVE */
    if (status[1] == 3) { errno = 1061; return 0; } /* ERROR_SERVICE_CANNOT_ACCEPT_CTRL */
    FILE *file = fopen(service, "w");
    if (!file) { errno = 5; return 0; }
    fputs("1\n", file);
    fclose(file);
    status[1] = 1;
    return 1;
}

int DeleteService(char *service)
{
    if (unlink(service) == 0) return 1;
    errno = 1072; /* ERROR_SERVICE_MARKED_FOR_DELETE */
    return 0;
}

int CloseServiceHandle(void *handle)
{
    free(handle);
    return 1;
}
