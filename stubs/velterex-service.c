/* Stand-in for the driver service: it holds the service's pipe through the kernel32 stand-in, so
 * that Common.OnCreate finds the service running, until it is stopped (SIGTERM or SIGINT). It says
 * "running" on standard output once it holds the pipe, and exits with 1 when another process already
 * holds it. */
#include <signal.h>
#include <stdint.h>
#include <stdio.h>

void *CreateNamedPipe(const char *name, uint32_t open_mode, uint32_t pipe_mode, uint32_t max_instances,
                      uint32_t out_size, uint32_t in_size, uint32_t timeout, void *security);
int CloseHandle(void *handle);

int main(void)
{
    sigset_t stop_signals;
    int sig;
    void *pipe;

    sigemptyset(&stop_signals);
    sigaddset(&stop_signals, SIGTERM);
    sigaddset(&stop_signals, SIGINT);
    sigprocmask(SIG_BLOCK, &stop_signals, NULL);
    pipe = CreateNamedPipe("\\\\.\\pipe\\AFC81CB4-EC9A-4918-B4CC-F7C5DC8459E8", 0x80003u, 0, 1, 0, 0, 0, NULL);

    if (pipe == (void *) (intptr_t) -1) {
        fprintf(stderr, "velterex-service: the service pipe is already held\n");
        return 1;
    }
    printf("velterex-service: running\n");
    fflush(stdout);
    sigwait(&stop_signals, &sig);
    CloseHandle(pipe);
    return 0;
}
