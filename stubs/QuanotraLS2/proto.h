/*
 * Part of the stand-ins for the scale maker's driver and for the scale (see driver.c, scale.c): the
 * small wire format they share, our own. A frame is a 2-byte little-endian length, then a packet:
 *   request: op, offset (4 bytes LE), machine id, NUL, table name, NUL, data
 *   reply:   status (0 done, 1 no such table, 2 can't write), table size (4 bytes LE), data
 * Ops: 'P' writes the data at the offset (offset 0 starts the table anew), 'G' reads up to CHUNK
 * bytes at the offset (table "" is the scale's status text), 'D' deletes the table.
 * Over UDP a frame is one datagram; over a serial line frames follow each other.
 */
#include <netinet/in.h>
#include <poll.h>
#include <sys/socket.h>
#include <unistd.h>

#define DEFAULT_PORT 47100
#define DETECT_PORT 47101
#define CHUNK 1024
#define FRAME (CHUNK + 160)

static void put32(unsigned char *p, unsigned v)
{
    p[0] = v;
    p[1] = v >> 8;
    p[2] = v >> 16;
    p[3] = v >> 24;
}

static unsigned get32(const unsigned char *p)
{
    return p[0] | p[1] << 8 | p[2] << 16 | (unsigned)p[3] << 24;
}

/* Reads n bytes, waiting at most ms for each part (-1: for ever); 0 when all came. */
static int readn(int fd, unsigned char *p, int n, int ms)
{
    struct pollfd pf = { fd, POLLIN, 0 };
    int r = 0;

    for (; n > 0; p += r, n -= r)
    {
        if (poll(&pf, 1, ms) <= 0 || (r = read(fd, p, n)) <= 0)
        {
            return -1;
        }
    }
    return 0;
}

/* Sends the packet of n bytes that starts at buf + 2; to is NULL on a serial line or a connected socket. */
static int frame_send(int fd, unsigned char *buf, int n, struct sockaddr_in *to)
{
    buf[0] = n;
    buf[1] = n >> 8;
    n += 2;
    return (to ? sendto(fd, buf, n, 0, (struct sockaddr *)to, sizeof *to) : write(fd, buf, n)) == n ? 0 : -1;
}

/* Receives one frame into buf, waiting at most ms, and returns its packet's length, or -1. */
static int frame_recv(int fd, int serial, unsigned char *buf, int ms, struct sockaddr_in *from)
{
    struct pollfd pf = { fd, POLLIN, 0 };
    socklen_t size = sizeof *from;
    int n;

    if (serial)
    {
        return readn(fd, buf, 2, ms) || (n = buf[0] | buf[1] << 8) > FRAME - 2 || readn(fd, buf + 2, n, 1000) ? -1 : n;
    }
    if (poll(&pf, 1, ms) <= 0 || (n = recvfrom(fd, buf, FRAME, 0, (struct sockaddr *)from, from ? &size : NULL)) < 2)
    {
        return -1;
    }
    return n - 2 == (buf[0] | buf[1] << 8) ? n - 2 : -1;
}
