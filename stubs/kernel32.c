/* Stand-in for the two kernel32.dll calls the library makes (Common.OnCreate): CreateNamedPipe
 * and CloseHandle. A pipe name is a Unix socket in the abstract namespace named after it, so only
 * one holder can have a name at a time and the name is freed when its holder closes it or exits. */
#include <stddef.h>
#include <stdint.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/un.h>
#include <unistd.h>

#define INVALID_HANDLE_VALUE ((void *) (intptr_t) -1)
#define FILE_FLAG_FIRST_PIPE_INSTANCE 0x80000u

/* Only the first instance of a name is supported: creation fails while another holder has it. */
void *CreateNamedPipe(const char *name, uint32_t open_mode, uint32_t pipe_mode, uint32_t max_instances,
                      uint32_t out_size, uint32_t in_size, uint32_t timeout, void *security)
{
    struct sockaddr_un addr;
    size_t len = strlen(name);
    int fd;

    (void) pipe_mode; (void) max_instances; (void) out_size; (void) in_size; (void) timeout; (void) security;
    if (!(open_mode & FILE_FLAG_FIRST_PIPE_INSTANCE) || len + 1 > sizeof addr.sun_path)
        return INVALID_HANDLE_VALUE;
    memset(&addr, 0, sizeof addr);
    addr.sun_family = AF_UNIX;
    memcpy(addr.sun_path + 1, name, len);
    fd = socket(AF_UNIX, SOCK_STREAM, 0);
    if (fd < 0)
        return INVALID_HANDLE_VALUE;
    if (bind(fd, (struct sockaddr *) &addr, (socklen_t) (offsetof(struct sockaddr_un, sun_path) + 1 + len)) != 0) {
        close(fd);
        return INVALID_HANDLE_VALUE;
    }
    return (void *) (intptr_t) fd;
}

int CloseHandle(void *handle)
{
    return close((int) (intptr_t) handle) == 0;
}
