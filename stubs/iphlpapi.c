/*
 * Stand-in for iphlpapi.dll on Linux: GetExtendedTcpTable for TCP_TABLE_OWNER_PID_ALL only.
 * Each call reads /proc/net/tcp (AF_INET) or /proc/net/tcp6 (AF_INET6) afresh and writes the
 * table as MIB_TCPTABLE_OWNER_PID / MIB_TCP6TABLE_OWNER_PID: a DWORD count, then the rows, with
 * addresses and ports in network byte order and states in MIB_TCP_STATE numbering. The owning
 * pid is the process whose /proc/PID/fd holds the socket's inode, 0 when none does.
 */
#include <arpa/inet.h>
#include <ctype.h>
#include <dirent.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

#define AF_INET_WIN 2
#define AF_INET6_WIN 23
#define TCP_TABLE_OWNER_PID_ALL 5
#define NO_ERROR 0
#define ERROR_INVALID_PARAMETER 87
#define ERROR_INSUFFICIENT_BUFFER 122

typedef struct {
    uint32_t state, localAddr, localPort, remoteAddr, remotePort, owningPid;
} Row4;

typedef struct {
    uint32_t localAddr[4], localScopeId, localPort;
    uint32_t remoteAddr[4], remoteScopeId, remotePort, state, owningPid;
} Row6;

typedef struct {
    uint32_t localAddr[4], remoteAddr[4];
    unsigned localPort, remotePort, state;
    unsigned long inode;
    uint32_t pid;
} Entry;

/* Linux's st column (01..0B) to MIB_TCP_STATE. */
static const uint32_t states[] = {0, 5, 3, 4, 6, 7, 11, 1, 8, 10, 2, 9};

/* Reads "HEX:PORT" with one (IPv4) or four (IPv6) 32-bit words as the kernel prints them. */
static const char *parse_endpoint(const char *p, int words, uint32_t *addr, unsigned *port)
{
    char word[9] = {0};
    while (*p == ' ') p++;
    for (int i = 0; i < words; i++, p += 8) {
        memcpy(word, p, 8);
        addr[i] = (uint32_t)strtoul(word, NULL, 16);
    }
    char *end;
    *port = (unsigned)strtoul(p + 1, &end, 16);
    return end;
}

static int read_table(int v6, Entry **out)
{
    FILE *f = fopen(v6 ? "/proc/net/tcp6" : "/proc/net/tcp", "r");
    int n = 0, cap = 64;
    Entry *rows = malloc(cap * sizeof(Entry));
    char line[512];
    if (f && fgets(line, sizeof line, f)) { /* header */
        while (fgets(line, sizeof line, f)) {
            Entry e;
            memset(&e, 0, sizeof e);
            const char *p = strchr(line, ':') + 1;
            p = parse_endpoint(p, v6 ? 4 : 1, e.localAddr, &e.localPort);
            p = parse_endpoint(p, v6 ? 4 : 1, e.remoteAddr, &e.remotePort);
            char *end;
            e.state = (unsigned)strtoul(p, &end, 16);
            /* tx_queue:rx_queue tr:tm->when retrnsmt uid timeout inode */
            unsigned long uid, timeout;
            char q[64], t[64], r[64];
            if (sscanf(end, "%63s %63s %63s %lu %lu %lu", q, t, r, &uid, &timeout, &e.inode) != 6)
                continue;
            if (n == cap) rows = realloc(rows, (cap *= 2) * sizeof(Entry));
            rows[n++] = e;
        }
    }
    if (f) fclose(f);
    *out = rows;
    return n;
}

/* Gives each row the pid of the process that holds its socket inode. */
static void find_owners(Entry *rows, int n)
{
    DIR *proc = opendir("/proc");
    struct dirent *pd;
    if (!proc) return;
    while ((pd = readdir(proc))) {
        if (!isdigit((unsigned char)pd->d_name[0])) continue;
        char path[300], link[64];
        snprintf(path, sizeof path, "/proc/%s/fd", pd->d_name);
        DIR *fds = opendir(path);
        if (!fds) continue;
        struct dirent *fd;
        while ((fd = readdir(fds))) {
            snprintf(path, sizeof path, "/proc/%s/fd/%s", pd->d_name, fd->d_name);
            ssize_t len = readlink(path, link, sizeof link - 1);
            unsigned long inode;
            if (len <= 0) continue;
            link[len] = 0;
            if (sscanf(link, "socket:[%lu]", &inode) != 1) continue;
            for (int i = 0; i < n; i++)
                if (rows[i].inode == inode) {
                    rows[i].pid = (uint32_t)atoi(pd->d_name);
                    break;
                }
        }
        closedir(fds);
    }
    closedir(proc);
}

uint32_t GetExtendedTcpTable(void *pTcpTable, uint32_t *pdwSize, int bOrder, uint32_t ulAf,
                             int tableClass, uint32_t reserved)
{
    if (!pdwSize || tableClass != TCP_TABLE_OWNER_PID_ALL ||
        (ulAf != AF_INET_WIN && ulAf != AF_INET6_WIN))
        return ERROR_INVALID_PARAMETER;
    int v6 = ulAf == AF_INET6_WIN;
    Entry *rows;
    int n = read_table(v6, &rows);
    uint32_t needed = sizeof(uint32_t) + n * (v6 ? sizeof(Row6) : sizeof(Row4));
    if (!pTcpTable || *pdwSize < needed) {
        *pdwSize = needed;
        free(rows);
        return ERROR_INSUFFICIENT_BUFFER;
    }
    find_owners(rows, n);
    *(uint32_t *)pTcpTable = (uint32_t)n;
    for (int i = 0; i < n; i++) {
        Entry *e = &rows[i];
        uint32_t state = e->state < sizeof states / sizeof states[0] ? states[e->state] : 0;
        if (v6) {
            Row6 *r = (Row6 *)((char *)pTcpTable + sizeof(uint32_t)) + i;
            memset(r, 0, sizeof *r);
            memcpy(r->localAddr, e->localAddr, sizeof r->localAddr);
            memcpy(r->remoteAddr, e->remoteAddr, sizeof r->remoteAddr);
            r->localPort = htons(e->localPort);
            r->remotePort = htons(e->remotePort);
            r->state = state;
            r->owningPid = e->pid;
        } else {
            Row4 *r = (Row4 *)((char *)pTcpTable + sizeof(uint32_t)) + i;
            r->state = state;
            r->localAddr = e->localAddr[0];
            r->localPort = htons(e->localPort);
            r->remoteAddr = e->remoteAddr[0];
            r->remotePort = htons(e->remotePort);
            r->owningPid = e->pid;
        }
    }
    *pdwSize = needed;
    free(rows);
    return NO_ERROR;
}
