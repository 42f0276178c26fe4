/* Stand-in for Windows' winmm.dll MCI string interface (mciSendStringW, mciGetErrorStringW),
   built to libwinmm.so beside FenviRa.exe. It keeps a table of open aliases and answers the
   commands that MciMusicPlayback sends; the length is the MP3's real duration (libmpg123), the
   position runs on a clock from the last play. It makes no sound: these machines have no audio device. */
#include <mpg123.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define UNRECOGNIZED_KEYWORD 259
#define UNRECOGNIZED_COMMAND 261
#define INVALID_DEVICE_NAME 263
#define DEVICE_OPEN 265
#define FILE_NOT_FOUND 275
#define OUT_OF_RANGE 282
#define SLOTS 32

typedef struct { char alias[128]; long length, from; double started; int playing; } Device;
static Device devices[SLOTS];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static double now_ms(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t.tv_sec * 1000.0 + t.tv_nsec / 1e6; }

static void to_utf8(const uint16_t *in, char *out, size_t size) {
    size_t n = 0;
    for (; in && *in && n + 4 < size; in++) {
        uint32_t c = *in;
        if (c >= 0xD800 && c < 0xDC00 && in[1] >= 0xDC00 && in[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (in[1] - 0xDC00); in++; }
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | (c >> 6); out[n++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { out[n++] = 0xE0 | (c >> 12); out[n++] = 0x80 | ((c >> 6) & 63); out[n++] = 0x80 | (c & 63); }
        else { out[n++] = 0xF0 | (c >> 18); out[n++] = 0x80 | ((c >> 12) & 63); out[n++] = 0x80 | ((c >> 6) & 63); out[n++] = 0x80 | (c & 63); }
    }
    out[n] = 0;
}

/* Answers are ASCII, copied as UTF-16 within count units, NUL included. */
static void answer(uint16_t *out, int count, const char *text) {
    int i = 0;
    if (!out || count <= 0) return;
    for (; text[i] && i < count - 1; i++) out[i] = (uint16_t)text[i];
    out[i] = 0;
}

/* Milliseconds of the whole file, or -1 when libmpg123 can't read it. */
static long duration(const char *path) {
    long rate; int channels, encoding; off_t samples; long result = -1;
    mpg123_handle *h = mpg123_new(NULL, NULL);
    if (!h) return -1;
    if (mpg123_open(h, path) == MPG123_OK && mpg123_scan(h) == MPG123_OK && mpg123_getformat(h, &rate, &channels, &encoding) == MPG123_OK &&
        (samples = mpg123_length(h)) > 0 && rate > 0) result = (long)(samples * 1000.0 / rate);
    mpg123_close(h); mpg123_delete(h);
    return result;
}

static Device *find(const char *alias) {
    for (int i = 0; i < SLOTS; i++) if (devices[i].alias[0] && strcmp(devices[i].alias, alias) == 0) return &devices[i];
    return NULL;
}

static long position(Device *d) {
    long p = d->from + (d->playing ? (long)(now_ms() - d->started) : 0);
    if (p >= d->length) { p = d->length; d->playing = 0; d->from = p; }
    return p;
}

static uint32_t command(const char *text, uint16_t *out, int count) {
    char verb[32], alias[128], rest[256] = "";
    if (strncmp(text, "open \"", 6) == 0) {
        const char *end = strchr(text + 6, '"');
        char path[4096];
        if (!end || end - text - 6 >= (long)sizeof path || sscanf(end + 1, " type mpegvideo alias %127s", alias) != 1) return UNRECOGNIZED_COMMAND;
        memcpy(path, text + 6, end - text - 6); path[end - text - 6] = 0;
        if (find(alias)) return DEVICE_OPEN;
        long length = duration(path);
        if (length < 0) return FILE_NOT_FOUND;
        for (int i = 0; i < SLOTS; i++) if (!devices[i].alias[0]) {
            memset(&devices[i], 0, sizeof devices[i]); strcpy(devices[i].alias, alias); devices[i].length = length;
            answer(out, count, ""); return 0;
        }
        return DEVICE_OPEN;
    }
    if (sscanf(text, "%31s %127s %255[^\n]", verb, alias, rest) < 2) return UNRECOGNIZED_COMMAND;
    Device *d = find(alias);
    if (!d) return INVALID_DEVICE_NAME;
    char reply[32] = "";
    long from;
    if (strcmp(verb, "set") == 0 && strcmp(rest, "time format milliseconds") == 0) ;
    else if (strcmp(verb, "status") == 0 && strcmp(rest, "length") == 0) sprintf(reply, "%ld", d->length);
    else if (strcmp(verb, "status") == 0 && strcmp(rest, "position") == 0) sprintf(reply, "%ld", position(d));
    else if (strcmp(verb, "status") == 0 && strcmp(rest, "mode") == 0) { position(d); strcpy(reply, d->playing ? "playing" : "stopped"); }
    else if (strcmp(verb, "setaudio") == 0 && (strcmp(rest, "off") == 0 || sscanf(rest, "volume to %ld", &from) == 1)) ;
    else if (strcmp(verb, "play") == 0 && sscanf(rest, "from %ld", &from) == 1) {
        if (from < 0 || from > d->length) return OUT_OF_RANGE;
        d->from = from; d->started = now_ms(); d->playing = from < d->length;
    }
    else if (strcmp(verb, "stop") == 0 && rest[0] == 0) { d->from = position(d); d->playing = 0; }
    else if (strcmp(verb, "close") == 0 && rest[0] == 0) d->alias[0] = 0;
    else return strcmp(verb, "set") && strcmp(verb, "status") && strcmp(verb, "setaudio") && strcmp(verb, "play") ? UNRECOGNIZED_COMMAND : UNRECOGNIZED_KEYWORD;
    answer(out, count, reply);
    return 0;
}

uint32_t mciSendStringW(const uint16_t *text, uint16_t *out, int count, void *callback) {
    static int ready;
    char utf8[8192];
    (void)callback;
    to_utf8(text, utf8, sizeof utf8);
    pthread_mutex_lock(&lock);
    if (!ready) { mpg123_init(); ready = 1; }
    uint32_t code = command(utf8, out, count);
    pthread_mutex_unlock(&lock);
    return code;
}

int mciGetErrorStringW(uint32_t code, uint16_t *out, int count) {
    const char *text = code == UNRECOGNIZED_KEYWORD ? "Unknown parameter for this command." :
        code == UNRECOGNIZED_COMMAND ? "Unknown command." :
        code == INVALID_DEVICE_NAME ? "This alias is not open." :
        code == DEVICE_OPEN ? "This alias is already open, or no alias is free." :
        code == FILE_NOT_FOUND ? "The file can't be read as MP3." :
        code == OUT_OF_RANGE ? "The position lies outside the track." : NULL;
    if (!text) { answer(out, count, "Unknown error code."); return 0; }
    answer(out, count, text);
    return 1;
}
