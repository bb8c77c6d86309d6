/*
 * Stand-in for the price-computing scale, a device that isn't here. It keeps each table as a file
 * named after the table in DIR, answers the stand-in driver (driver.c) in the format of proto.h,
 * and announces itself as "MACHINEID,ADDRESS" to the driver's detection port about once a second.
 * Usage: scale MACHINEID DIR PORT   serves UDP on 127.0.0.1:PORT
 *        scale MACHINEID DIR PATH   serves a pseudo-terminal linked to PATH, for COM mode
 * A request for another machine id gets no answer.
 */
#define _GNU_SOURCE
#include <arpa/inet.h>
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <termios.h>
#include <time.h>
#include "proto.h"

static int visible(const struct dirent *e)
{
    return e->d_name[0] != '.';
}

/* The status text: the machine id, then each table with its size. */
static char *status(const char *id, size_t *size)
{
    struct dirent **list;
    struct stat st;
    char *text;
    FILE *m = open_memstream(&text, size);
    int n = scandir(".", &list, visible, alphasort);

    fprintf(m, "machine %s\n", id);
    for (int i = 0; i < n; i++)
    {
        if (!stat(list[i]->d_name, &st))
        {
            fprintf(m, "%s %ld\n", list[i]->d_name, (long)st.st_size);
        }
        free(list[i]);
    }
    free(n < 0 ? NULL : list);
    fclose(m);
    return text;
}

int main(int argc, char **argv)
{
    struct sockaddr_in sa = { AF_INET, 0, { htonl(INADDR_LOOPBACK) } }, from, detect = sa;
    unsigned char buf[FRAME + 1], *p = buf + 2, *data;
    int fd, serial, n, announce = socket(AF_INET, SOCK_DGRAM, 0);
    char msg[600], *tbl, *text = NULL;
    struct termios t;
    time_t last = 0;
    size_t size;
    FILE *f;

    if (argc != 4)
    {
        fprintf(stderr, "usage: scale MACHINEID DIR PORT|PATH\n");
        return 2;
    }
    if ((serial = argv[3][strspn(argv[3], "0123456789")] != 0))
    {
        if ((fd = posix_openpt(O_RDWR | O_NOCTTY)) < 0 || grantpt(fd) || unlockpt(fd) || (n = open(ptsname(fd), O_RDWR | O_NOCTTY)) < 0)
        {
            return perror("pty"), 1;
        }
        tcgetattr(n, &t);
        cfmakeraw(&t);
        tcsetattr(n, TCSANOW, &t);
        unlink(argv[3]);
        if (symlink(ptsname(fd), argv[3]))
        {
            return perror(argv[3]), 1;
        }
        snprintf(msg, sizeof msg, "%s,%s", argv[1], argv[3]);
    }
    else
    {
        fd = socket(AF_INET, SOCK_DGRAM, 0);
        sa.sin_port = htons(atoi(argv[3]));
        if (bind(fd, (struct sockaddr *)&sa, sizeof sa))
        {
            return perror("bind"), 1;
        }
        snprintf(msg, sizeof msg, "%s,127.0.0.1:%s", argv[1], argv[3]);
    }
    if (chdir(argv[2]))
    {
        return perror(argv[2]), 1;
    }
    detect.sin_port = htons(DETECT_PORT);
    for (;;)
    {
        if (time(NULL) != last)
        {
            last = time(NULL);
            sendto(announce, msg, strlen(msg), 0, (struct sockaddr *)&detect, sizeof detect);
        }
        if ((n = frame_recv(fd, serial, buf, 500, serial ? NULL : &from)) < 7)
        {
            continue;
        }
        p[n] = 0;
        tbl = (char *)p + 6 + strlen((char *)p + 5);
        data = (unsigned char *)tbl + strlen(tbl) + 1;
        if (data > p + n || strcmp((char *)p + 5, argv[1]))
        {
            continue;
        }
        n = p + n - data;
        size = 0;
        if (*p == 'P')
        {
            f = fopen(tbl, get32(p + 1) ? "r+b" : "wb");
            *p = !f || fseek(f, get32(p + 1), SEEK_SET) || fwrite(data, 1, n, f) != (size_t)n ? 2 : 0;
            *p = f && fclose(f) ? 2 : *p;
            n = 0;
        }
        else if (*p == 'D')
        {
            *p = unlink(tbl) && errno != ENOENT ? 2 : 0;
            n = 0;
        }
        else
        {
            free(text);
            text = *tbl ? NULL : status(argv[1], &size);
            f = text ? fmemopen(text, size, "rb") : fopen(tbl, "rb");
            if ((*p = !f))
            {
                n = 0;
            }
            else
            {
                fseek(f, 0, SEEK_END);
                size = ftell(f);
                fseek(f, get32(p + 1), SEEK_SET);
                n = fread(p + 5, 1, CHUNK, f);
                fclose(f);
            }
        }
        put32(p + 1, size);
        frame_send(fd, buf, 5 + n, serial ? NULL : &from);
    }
}
