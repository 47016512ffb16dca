/* Stand-in for mpr.dll, the Windows networking API, on machines without Windows; it is built as
 * libmpr.so, which Mono loads for DllImport("mpr.dll"). A share \\NAME\share is the folder
 * $STUB_MACHINES/NAME/share (NAME matched without regard to case), and mapping it to a local name
 * such as D: makes D: a symbolic link to that folder in the current folder. Strings are UTF-8, as
 * Mono passes them for CharSet.Auto. */
#include <dirent.h>
#include <limits.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>

#define ERROR_BAD_NETPATH 53
#define ERROR_ALREADY_ASSIGNED 85
#define ERROR_NOT_CONNECTED 2250

typedef struct
{
    int dwScope;
    int dwType;
    int dwDisplayType;
    int dwUsage;
    const char *lpLocalName;
    const char *lpRemoteName;
    const char *lpComment;
    const char *lpProvider;
} NETRESOURCE;

/* Writes the folder that \\NAME\share stands for into folder; returns 0 when there is none. */
static int share_folder(const char *remote, char *folder, size_t size)
{
    const char *root = getenv("STUB_MACHINES");
    if (root == NULL || remote == NULL || strncmp(remote, "\\\\", 2) != 0)
        return 0;
    const char *name = remote + 2;
    const char *share = strchr(name, '\\');
    if (share == NULL)
        return 0;
    DIR *dir = opendir(root);
    if (dir == NULL)
        return 0;
    struct dirent *entry;
    int found = 0;
    while (!found && (entry = readdir(dir)) != NULL)
    {
        if (strlen(entry->d_name) == (size_t)(share - name) && strncasecmp(entry->d_name, name, share - name) == 0)
        {
            snprintf(folder, size, "%s/%s/%s", root, entry->d_name, share + 1);
            found = 1;
        }
    }
    closedir(dir);
    struct stat info;
    return found && stat(folder, &info) == 0 && S_ISDIR(info.st_mode);
}

int WNetAddConnection2(NETRESOURCE *resource, const char *password, const char *username, int flags)
{
    char folder[PATH_MAX];
    struct stat info;
    if (!share_folder(resource->lpRemoteName, folder, sizeof folder))
        return ERROR_BAD_NETPATH;
    if (lstat(resource->lpLocalName, &info) == 0)
        return ERROR_ALREADY_ASSIGNED;
    return symlink(folder, resource->lpLocalName) == 0 ? 0 : ERROR_BAD_NETPATH;
}

int WNetCancelConnection2(const char *name, int flags, int force)
{
    struct stat info;
    if (name == NULL || lstat(name, &info) != 0 || !S_ISLNK(info.st_mode))
        return ERROR_NOT_CONNECTED;
    return unlink(name) == 0 ? 0 : ERROR_NOT_CONNECTED;
}
