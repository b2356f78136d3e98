/* Stand-in for the Galdavio device: opens a pty, links it as GALDAVIO_PORT (default
 * /dev/ttyUSB0, a name that Mono's SerialPort.GetPortNames lists) and answers the Galdavio serial
 * protocol as GALDAVIO_NAME (default "Galdavio"). It keeps a LUT that 'L' messages set and 'R'
 * resets to identity, and writes each 'P' patch through the LUT, as three drive levels, to the
 * screen file GALDAVIO_SCREEN (default /tmp/galdavio-screen) that the colorimeter stand-ins read.
 * Message: [0] type, [1] total length, [2] 0, [3] 0, payload, 00 00 and the CRC-16 (big-endian)
 * of everything before them. */
#define _XOPEN_SOURCE 600
#define _DEFAULT_SOURCE
#include <fcntl.h>
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <termios.h>
#include <unistd.h>

static const char *link_name;
static unsigned char lut[3][256];

static const char *setting(const char *name, const char *fallback)
{
    const char *value = getenv(name);
    return value != NULL && value[0] != 0 ? value : fallback;
}

/* CRC-16: polynomial 0x1021, initial value 0xFFFF, high bit first, no final XOR. */
static unsigned short crc16(const unsigned char *data, int length)
{
    unsigned short crc = 0xFFFF;
    int n, bit;
    for (n = 0; n < length; n++) {
        crc ^= (unsigned short)(data[n] << 8);
        for (bit = 0; bit < 8; bit++)
            crc = (crc & 0x8000) ? (unsigned short)((crc << 1) ^ 0x1021) : (unsigned short)(crc << 1);
    }
    return crc;
}

static int read_full(int fd, unsigned char *buffer, int length)
{
    int got;
    while (length > 0) {
        got = read(fd, buffer, length);
        if (got <= 0)
            return -1;
        buffer += got;
        length -= got;
    }
    return 0;
}

/* Sends a message of the given type carrying text, zero-padded to at least 8 bytes. */
static void reply(int fd, unsigned char type, const char *text)
{
    unsigned char message[256] = { 0 };
    int payload = (int)strlen(text) + 1, length;
    unsigned short crc;
    if (payload < 8)
        payload = 8;
    length = 4 + payload + 4;
    message[0] = type;
    message[1] = (unsigned char)length;
    memcpy(message + 4, text, strlen(text));
    crc = crc16(message, length - 4);
    message[length - 2] = (unsigned char)(crc >> 8);
    message[length - 1] = (unsigned char)crc;
    if (write(fd, message, length) != length)
        perror("galdavio-device: write");
}

static void reset_lut(void)
{
    int c, i;
    for (c = 0; c < 3; c++)
        for (i = 0; i < 256; i++)
            lut[c][i] = (unsigned char)i;
}

static const char *status(void)
{
    int c, i;
    for (c = 0; c < 3; c++)
        for (i = 0; i < 256; i++)
            if (lut[c][i] != i)
                return "Ready, calibrated LUT";
    return "Ready, native LUT";
}

static void show_patch(const char *screen, const unsigned char *rgb)
{
    char temporary[4096];
    FILE *file;
    snprintf(temporary, sizeof(temporary), "%s.new", screen);
    file = fopen(temporary, "w");
    if (file == NULL) {
        perror(temporary);
        return;
    }
    fprintf(file, "%d %d %d\n", lut[0][rgb[0]], lut[1][rgb[1]], lut[2][rgb[2]]);
    fclose(file);
    rename(temporary, screen);
}

static void stop(int signal_number)
{
    (void)signal_number;
    unlink(link_name);
    _exit(0);
}

int main(void)
{
    const char *name = setting("GALDAVIO_NAME", "Galdavio");
    const char *screen = setting("GALDAVIO_SCREEN", "/tmp/galdavio-screen");
    unsigned char message[256];
    struct termios raw;
    int master, slave, length, entries;

    link_name = setting("GALDAVIO_PORT", "/dev/ttyUSB0");
    master = posix_openpt(O_RDWR | O_NOCTTY);
    if (master < 0 || grantpt(master) != 0 || unlockpt(master) != 0) {
        perror("galdavio-device: pty");
        return 1;
    }
    /* The device keeps the other side open too, so that the pty outlives each connection. */
    slave = open(ptsname(master), O_RDWR | O_NOCTTY);
    tcgetattr(slave, &raw);
    cfmakeraw(&raw);
    tcsetattr(slave, TCSANOW, &raw);
    unlink(link_name);
    if (symlink(ptsname(master), link_name) != 0) {
        perror(link_name);
        return 1;
    }
    signal(SIGTERM, stop);
    signal(SIGINT, stop);
    reset_lut();
    printf("galdavio-device: %s on %s\n", name, link_name);
    fflush(stdout);

    while (read_full(master, message, 4) == 0) {
        length = message[1];
        if (length < 8 || read_full(master, message + 4, length - 4) != 0)
            continue;
        if (message[length - 4] != 0 || message[length - 3] != 0
            || ((message[length - 2] << 8) | message[length - 1]) != crc16(message, length - 4)) {
            tcflush(master, TCIFLUSH);
            continue;
        }
        entries = length - 8 - 2;
        if (message[0] == 'S') {
            reply(master, 'S', name);
            continue;
        }
        if (message[0] == 'P' && length >= 11)
            show_patch(screen, message + 4);
        else if (message[0] == 'L' && entries > 0 && message[4] < 3 && message[5] + entries <= 256)
            memcpy(&lut[message[4]][message[5]], message + 6, entries);
        else if (message[0] == 'R')
            reset_lut();
        reply(master, 'T', status());
    }
    (void)slave;
    return 0;
}
