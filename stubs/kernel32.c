/*
 * Stand-in for kernel32.dll on Linux: ProcessIdToSessionId only. A Windows session stands in as
 * the process's POSIX session id (getsid), so a process started with setsid is another session.
 */
#include <stdint.h>
#include <unistd.h>

int ProcessIdToSessionId(uint32_t dwProcessId, uint32_t *pSessionId)
{
    /* getsid(0) would be the caller's own session; pid 0 is the system's, session 0. */
    if (dwProcessId == 0) {
        *pSessionId = 0;
        return 1;
    }
    pid_t sid = getsid((pid_t)dwProcessId);
    if (sid < 0)
        return 0;
    *pSessionId = (uint32_t)sid;
    return 1;
}
