/*
 * Stand-in for the scale maker's driver QuanotraLS2.dll, which can't be had here. Built as
 * QuanotraLS2.dll.so, it exports every entry point that src/QuanotraLs2Dll.cs declares and talks
 * to the stand-in scale (scale.c) over UDP or a serial line, in the format of proto.h.
 * Codes that the error callback gets:
 *   1 a file can't be read or written     2 the scale gave no answer within TIMEOUT ms
 *   3 the link can't be opened            4 the transfer was cancelled
 *   5 the scale refused (no such table, or it can't write it)
 */
#include <fcntl.h>
#include <netdb.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include "proto.h"

#define TIMEOUT 1000
#define MAXDEV 64
#define S(s) ((s) ? (s) : "")

typedef void (*progress_cb)(unsigned handle, int position, int max);
typedef void (*error_cb)(unsigned handle, int code);
typedef void (*complete_cb)(unsigned handle, int ok);
typedef void (*device_cb)(const char *value);

typedef struct
{
    char id[64], host[256], comm[256], mid[64];
    int baud, mode;
    progress_cb progress;
    error_cb error;
    complete_cb complete;
    volatile int busy, cancel;
} device;

/* One call's work: op 'P' sends file[0] to tbl[0], 'G' fetches each tbl into its file, 'D' deletes
 * each tbl; 'S' reads the status text, 'M' the label map slots, 'B' backs every table up. */
typedef struct
{
    unsigned h;
    char op;
    int n;
    char tbl[3][64], file[3][512];
    char *text;
} job;

typedef struct
{
    device *d;
    unsigned h;
    int fd, serial, len;
    unsigned total;
    unsigned char buf[FRAME];
} link_t;

static device devs[MAXDEV];
static unsigned ndevs;
static int threaded;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static device_cb ondevice;
static volatile int detecting;
static pthread_t detector;

static device *dev(unsigned h)
{
    return h - 1 < ndevs ? &devs[h - 1] : NULL;
}

static unsigned find(const char *id)
{
    for (unsigned i = 0; i < ndevs; i++)
    {
        if (!strcmp(devs[i].id, S(id)))
        {
            return i + 1;
        }
    }
    return 0;
}

static int link_open(link_t *l)
{
    struct addrinfo hints = { 0 }, *ai;
    struct termios t;
    char host[256], port[16], *colon;

    if ((l->serial = l->d->mode == 1))
    {
        if ((l->fd = open(l->d->comm, O_RDWR | O_NOCTTY)) < 0)
        {
            return -1;
        }
        if (tcgetattr(l->fd, &t) || (cfmakeraw(&t), cfsetspeed(&t, l->d->baud)) || tcsetattr(l->fd, TCSANOW, &t) || tcflush(l->fd, TCIOFLUSH))
        {
            return close(l->fd), -1;
        }
        return 0;
    }
    snprintf(host, sizeof host, "%s", l->d->host);
    snprintf(port, sizeof port, "%d", DEFAULT_PORT);
    if ((colon = strchr(host, ':')))
    {
        *colon = 0;
        snprintf(port, sizeof port, "%s", colon + 1);
    }
    hints.ai_family = AF_INET;
    hints.ai_socktype = SOCK_DGRAM;
    if (getaddrinfo(host, port, &hints, &ai))
    {
        return -1;
    }
    l->fd = socket(AF_INET, SOCK_DGRAM, 0);
    if (connect(l->fd, ai->ai_addr, ai->ai_addrlen))
    {
        close(l->fd);
        l->fd = -1;
    }
    freeaddrinfo(ai);
    return l->fd < 0 ? -1 : 0;
}

/* Sends one request and waits for the reply, whose data is left at buf + 7: 0 or an error code. */
static int ask(link_t *l, char op, const char *tbl, unsigned off, const void *data, int n)
{
    unsigned char *p = l->buf + 2;
    int idlen = strlen(l->d->mid) + 1, tbllen = strlen(tbl) + 1;

    if (l->d->cancel)
    {
        return 4;
    }
    p[0] = op;
    put32(p + 1, off);
    memcpy(p + 5, l->d->mid, idlen);
    memcpy(p + 5 + idlen, tbl, tbllen);
    memcpy(p + 5 + idlen + tbllen, data, n);
    if (frame_send(l->fd, l->buf, 5 + idlen + tbllen + n, NULL) || (n = frame_recv(l->fd, l->serial, l->buf, TIMEOUT, NULL)) < 5)
    {
        return 2;
    }
    l->len = n - 5;
    l->total = get32(p + 1);
    return p[0] ? 5 : 0;
}

static void progress(link_t *l, int position, int max)
{
    if (l->d->progress)
    {
        l->d->progress(l->h, position, max);
    }
}

static int put(link_t *l, const char *tbl, const char *file)
{
    unsigned char data[CHUNK];
    FILE *f = fopen(file, "rb");
    long off = 0, size;
    int n, r;

    if (!f)
    {
        return 1;
    }
    fseek(f, 0, SEEK_END);
    size = ftell(f);
    rewind(f);
    do
    {
        n = fread(data, 1, CHUNK, f);
        if (!(r = ask(l, 'P', tbl, off, data, n)))
        {
            progress(l, off += n, size);
        }
    } while (!r && off < size);
    fclose(f);
    return r;
}

static int get(link_t *l, const char *tbl, FILE *f)
{
    unsigned off = 0;
    int r;

    do
    {
        if (!(r = ask(l, 'G', tbl, off, NULL, 0)))
        {
            if (fwrite(l->buf + 7, 1, l->len, f) != (size_t)l->len)
            {
                return 1;
            }
            progress(l, off += l->len, l->total);
        }
    } while (!r && l->len && off < l->total);
    return r;
}

static int get_file(link_t *l, const char *tbl, const char *file)
{
    FILE *f = fopen(file, "wb");
    int r;

    if (!f)
    {
        return 1;
    }
    r = get(l, tbl, f);
    return fclose(f) && !r ? 1 : r;
}

/* Writes each table that the status text lists into one file, as "name size" and a newline, then its bytes. */
static int backup(link_t *l, const char *status, const char *file)
{
    FILE *f = fopen(file, "wb");
    const char *p = strchr(status, '\n');
    char name[64];
    unsigned size;
    int r = 0;

    if (!f)
    {
        return 1;
    }
    for (; !r && p && sscanf(p, "\n%63s %u", name, &size) == 2; p = strchr(p + 1, '\n'))
    {
        fprintf(f, "%s %u\n", name, size);
        r = get(l, name, f);
    }
    return fclose(f) && !r ? 1 : r;
}

/* Turns the status text into the slots that hold a label background map, such as "1,3". */
static char *label_map(char *status)
{
    char *slots = calloc(1, strlen(status) + 1), *p = status;

    while ((p = strstr(p, "\nLabelBakMap")))
    {
        p += 12;
        sprintf(slots + strlen(slots), *slots ? ",%d" : "%d", atoi(p));
    }
    free(status);
    return slots;
}

static int run(job *j)
{
    link_t l = { dev(j->h), j->h };
    size_t size;
    FILE *m;
    int r = 0;

    if (link_open(&l))
    {
        r = 3;
    }
    else
    {
        for (int i = 0; i < j->n && !r; i++)
        {
            r = j->op == 'P' ? put(&l, j->tbl[i], j->file[i]) : j->op == 'G' ? get_file(&l, j->tbl[i], j->file[i]) : ask(&l, 'D', j->tbl[i], 0, NULL, 0);
        }
        if (!j->n)
        {
            m = open_memstream(&j->text, &size);
            r = get(&l, "", m);
            fclose(m);
            if (j->op == 'B')
            {
                r = r ? r : backup(&l, j->text, j->file[0]);
                free(j->text);
                j->text = NULL;
            }
            else if (j->op == 'M')
            {
                j->text = label_map(j->text);
            }
        }
        close(l.fd);
    }
    if (r && l.d->error)
    {
        l.d->error(j->h, r);
    }
    if (l.d->complete)
    {
        l.d->complete(j->h, !r);
    }
    l.d->busy = 0;
    return !r;
}

static void *thread(void *j)
{
    run(j);
    free(j);
    return NULL;
}

/* Runs the job: on a driver thread, with a copy, when async and threaded are set; else at once. */
static int start(job *j, int async)
{
    device *d = dev(j->h);
    job *copy;
    pthread_t t;

    if (!d)
    {
        return 0;
    }
    d->busy = 1;
    d->cancel = 0;
    if (async && threaded && (copy = malloc(sizeof *j)) && !pthread_create(&t, NULL, thread, memcpy(copy, j, sizeof *j)))
    {
        return pthread_detach(t), 1;
    }
    return run(j);
}

static job *add(job *j, const char *tbl, const char *file)
{
    snprintf(j->tbl[j->n], sizeof j->tbl[0], "%s", tbl);
    snprintf(j->file[j->n++], sizeof j->file[0], "%s", S(file));
    return j;
}

static int go(unsigned h, char op, const char *tbl, const char *file)
{
    job j = { h, op };

    return start(add(&j, tbl, file), 1);
}

/* The status text ('S') or the label map ('M'), malloc'd, or NULL when the scale gave none. */
static char *text(unsigned h, char op)
{
    job j = { h, op };

    if (!start(&j, 0))
    {
        free(j.text);
        j.text = NULL;
    }
    return j.text;
}

unsigned _AddDevice(const char *id)
{
    unsigned h;

    pthread_mutex_lock(&lock);
    if (!(h = find(id)) && ndevs < MAXDEV)
    {
        snprintf(devs[ndevs].id, sizeof devs[0].id, "%s", S(id));
        h = ++ndevs;
    }
    pthread_mutex_unlock(&lock);
    return h;
}

int _IndexOf(const char *id)
{
    return find(id) != 0;
}

void _Config(unsigned h, const char *host, const char *comm, const char *mid, int baud, int mode, progress_cb p, error_cb e, complete_cb c)
{
    device *d = dev(h);

    if (d)
    {
        snprintf(d->host, sizeof d->host, "%s", S(host));
        snprintf(d->comm, sizeof d->comm, "%s", S(comm));
        snprintf(d->mid, sizeof d->mid, "%s", S(mid));
        d->baud = baud;
        d->mode = mode;
        d->progress = p;
        d->error = e;
        d->complete = c;
    }
}

void _Multithread(int mode)
{
    threaded = mode;
}

int _Cancel(unsigned h)
{
    device *d = dev(h);

    return d && d->busy ? (d->cancel = 1) : 0;
}

int _Connection(unsigned h)
{
    char *t = text(h, 'S');

    free(t);
    return t != NULL;
}

char *_GetStatusInfo(unsigned h)
{
    return text(h, 'S');
}

char *_UploadLabelMap(unsigned h)
{
    return text(h, 'M');
}

int _BackUp(unsigned h, const char *file)
{
    job j = { h, 'B' };

    snprintf(j.file[0], sizeof j.file[0], "%s", S(file));
    return start(&j, 1);
}

int _UploadAccount(unsigned h, const char *total, const char *item, const char *pay)
{
    job j = { h, 'G' };

    return start(add(add(add(&j, "Totals", total), "Items", item), "Payments", pay), 1);
}

int _ClearPLUData(unsigned h)
{
    return go(h, 'D', "PLUData", NULL);
}

int _ClearMessageData(unsigned h)
{
    job j = { h, 'D' };

    return start(add(add(&j, "Textmessage", NULL), "Salemessage", NULL), 1);
}

int _Downloadprogramme(unsigned h, const char *file)
{
    return go(h, 'P', "Programme", file);
}

int _DownloadFont(unsigned h, int cmd, const char *file)
{
    char tbl[16];

    snprintf(tbl, sizeof tbl, "Font%04X", cmd);
    return go(h, 'P', tbl, file);
}

static int slot(unsigned h, char op, const char *name, int index, const char *file)
{
    char tbl[64];

    snprintf(tbl, sizeof tbl, "%s%d", name, index);
    return go(h, op, tbl, file);
}

int _DownloadLabelFormat(unsigned h, int index, const char *file)
{
    return slot(h, 'P', "LabelFormat", index, file);
}

int _DownloadLabelBakMap(unsigned h, int index, const char *file)
{
    return slot(h, 'P', "LabelBakMap", index, file);
}

/* A background map and its data stand in the same slot table here. */
int _DownloadLabelBakMapData(unsigned h, int index, const char *file)
{
    return _DownloadLabelBakMap(h, index, file);
}

int _UploadLabelBakMapData(unsigned h, int index, const char *file)
{
    return slot(h, 'G', "LabelBakMap", index, file);
}

#define DOWNLOAD(name) int _Download##name(unsigned h, const char *file) { return go(h, 'P', #name, file); }
#define TABLE(name) DOWNLOAD(name) int _Upload##name(unsigned h, const char *file) { return go(h, 'G', #name, file); }

TABLE(PLUData) TABLE(Hotkey) TABLE(Department) TABLE(Group) TABLE(Discount) TABLE(Origin) TABLE(System)
TABLE(CustomBarcode) TABLE(Ingredients) TABLE(Textmessage) TABLE(Salemessage) TABLE(Taretbl)
TABLE(Traceability) TABLE(Cuttinghall) TABLE(SlaughterHouse) TABLE(Country) TABLE(Nutrition)
TABLE(NutritionInfo) DOWNLOAD(WeightUnit) DOWNLOAD(Advertising)

static void *detect(void *arg)
{
    static char seen[MAXDEV][64];
    struct pollfd pf = { (int)(long)arg, POLLIN, 0 };
    char msg[600];
    int n, i, count = 0;

    while (detecting)
    {
        if (poll(&pf, 1, 200) <= 0 || (n = recv(pf.fd, msg, sizeof msg - 1, 0)) <= 0)
        {
            continue;
        }
        msg[n] = 0;
        msg[n = strcspn(msg, ",")] = 0;
        for (i = 0; i < count && strncmp(seen[i], msg, sizeof seen[0] - 1); i++)
        {
        }
        if (i == count && count < MAXDEV)
        {
            snprintf(seen[count++], sizeof seen[0], "%.63s", msg);
            msg[n] = ',';
            if (ondevice)
            {
                ondevice(msg);
            }
        }
    }
    close(pf.fd);
    return NULL;
}

void _DeviceConfig(device_cb cb)
{
    ondevice = cb;
}

/* While on, scales that announce themselves on DETECT_PORT are handed to the device callback, each once. */
int _Detectenable(int on)
{
    struct sockaddr_in sa = { AF_INET, htons(DETECT_PORT), { htonl(INADDR_LOOPBACK) } };
    int fd;

    if (on && !detecting)
    {
        fd = socket(AF_INET, SOCK_DGRAM, 0);
        if (bind(fd, (struct sockaddr *)&sa, sizeof sa))
        {
            return close(fd), 0;
        }
        detecting = 1;
        pthread_create(&detector, NULL, detect, (void *)(long)fd);
    }
    else if (!on && detecting)
    {
        detecting = 0;
        pthread_join(detector, NULL);
    }
    return 1;
}
