/*
 * Stand-in for the vendor's SeaSDK native library and a spectrometer, written from the calls
 * that SeaSDKHelper makes. It simulates one spectrometer found on the bus at index 0 and the
 * network spectrometers that seasdk_add_TCPIPv4_device registers from index 32 on; a network
 * spectrometer opens only at an address on this machine (127.0.0.0/8). It opens no socket.
 * Built off Windows by Directory.Build.targets into each output folder as SeaSDK.dll.so.
 */
#include <math.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define PIXELS 2048
#define BUS_SLOTS 32
#define SLOTS 64
#define MAX_INTEGRATION_US 65535000LL
#define READOUT_US 100
#define MAX_FRAMES 1000
#define DARK_COUNTS 1000.0
#define NOISE_COUNTS 20.0
#define SOURCE_COUNTS_PER_US 5.0
#define SOURCE_PEAK_NM 650.0
#define SOURCE_WIDTH_NM 180.0

enum { ERR_NO_DEVICE = 1, ERR_NOT_OPEN, ERR_ARGUMENT, ERR_UNREACHABLE, ERR_TABLE_FULL, ERR_NOT_MEASURING };

typedef struct {
    uint16_t buf_len;
    uint16_t frame_number;
    uint64_t timestamp;
    double *buf;
} HighSpeedFrameData;

typedef struct {
    uint32_t frame_count;
    HighSpeedFrameData *frame_datas;
} HighSpeedMeasureData;

typedef struct {
    int present, open, network;
    char model[32];
    unsigned char ip[4];
    int64_t integration_us;
    int averages, trigger_mode;
    int measuring;
    uint64_t start_us, frames_made;
    HighSpeedFrameData *frames;
    double *frame_bufs;
} Device;

static Device devices[SLOTS] = {
    [0] = { .present = 1, .model = "SIM-SPECTROMETER", .integration_us = 1000, .averages = 1 }
};

static uint64_t noise_state = 0x9E3779B97F4A7C15ULL;

static int fail(int32_t *error_code, int code)
{
    *error_code = code;
    return -code;
}

static Device *find_device(int64_t index, int32_t *error_code)
{
    if (index < 0 || index >= SLOTS || !devices[index].present) {
        fail(error_code, ERR_NO_DEVICE);
        return NULL;
    }
    *error_code = 0;
    return &devices[index];
}

static Device *open_device(int64_t index, int32_t *error_code)
{
    Device *d = find_device(index, error_code);
    if (d && !d->open) {
        fail(error_code, ERR_NOT_OPEN);
        return NULL;
    }
    return d;
}

static uint64_t now_us(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (uint64_t)ts.tv_sec * 1000000ULL + (uint64_t)ts.tv_nsec / 1000;
}

static double wavelength(int pixel)
{
    return 200.0 + 0.46014 * pixel - 1.0e-5 * pixel * pixel;
}

/* Dark level plus a smooth source over wavelength, proportional to the integration time. */
static void ideal_spectrum(const Device *d, double *ideal)
{
    for (int p = 0; p < PIXELS; p++) {
        double x = (wavelength(p) - SOURCE_PEAK_NM) / SOURCE_WIDTH_NM;
        ideal[p] = DARK_COUNTS + SOURCE_COUNTS_PER_US * exp(-0.5 * x * x) * (double)d->integration_us;
    }
}

/* One scan of one pixel: the ideal level with uniform noise, in whole counts, clamped to 16 bits. */
static double scan(double ideal)
{
    noise_state ^= noise_state << 13;
    noise_state ^= noise_state >> 7;
    noise_state ^= noise_state << 17;
    double v = floor(ideal + ((double)(noise_state >> 11) / 9007199254740992.0 * 2.0 - 1.0) * NOISE_COUNTS + 0.5);
    return v < 0.0 ? 0.0 : v > 65535.0 ? 65535.0 : v;
}

static void free_frames(Device *d)
{
    free(d->frames);
    free(d->frame_bufs);
    d->frames = NULL;
    d->frame_bufs = NULL;
}

static void stop_measure(Device *d)
{
    free_frames(d);
    d->measuring = 0;
}

/* Copies printable text of fewer than max bytes, which may end without a zero; -1 if longer. */
static int read_text(const unsigned char *text, char *out, int max)
{
    int n = 0;
    while (text[n] > ' ' && text[n] < 0x7f) {
        if (n == max - 1)
            return -1;
        out[n] = (char)text[n];
        n++;
    }
    out[n] = '\0';
    return n;
}

static int parse_ipv4(const char *s, unsigned char ip[4])
{
    for (int part = 0; part < 4; part++) {
        int value = 0, digits = 0;
        while (*s >= '0' && *s <= '9' && digits < 3) {
            value = value * 10 + (*s++ - '0');
            digits++;
        }
        if (digits == 0 || value > 255 || *s != (part < 3 ? '.' : '\0'))
            return 0;
        ip[part] = (unsigned char)value;
        s++;
    }
    return 1;
}

static int copy_text(const char *text, char *buffer, int buffer_length)
{
    int n = (int)strlen(text);
    if (n > buffer_length - 1)
        n = buffer_length - 1;
    memset(buffer, 0, (size_t)buffer_length);
    memcpy(buffer, text, (size_t)n);
    return n;
}

int seasdk_add_TCPIPv4_device(const unsigned char *device_type_name, const unsigned char *ip_addr, uint32_t port)
{
    char model[32], address[16];
    unsigned char ip[4];
    if (read_text(device_type_name, model, sizeof model) <= 0 || read_text(ip_addr, address, sizeof address) < 0
        || !parse_ipv4(address, ip) || port == 0)
        return -ERR_ARGUMENT;
    for (int i = BUS_SLOTS; i < SLOTS; i++) {
        if (!devices[i].present) {
            Device *d = &devices[i];
            memset(d, 0, sizeof *d);
            d->present = d->network = 1;
            strcpy(d->model, model);
            memcpy(d->ip, ip, sizeof ip);
            d->integration_us = 1000;
            d->averages = 1;
            return i;
        }
    }
    return -ERR_TABLE_FULL;
}

int seasdk_open_spectrometer(int index, int32_t *error_code)
{
    Device *d = find_device(index, error_code);
    if (!d)
        return -*error_code;
    if (d->network && d->ip[0] != 127)
        return fail(error_code, ERR_UNREACHABLE);
    d->open = 1;
    return 0;
}

int seasdk_close_spectrometer(int64_t index, int32_t *error_code)
{
    Device *d = open_device(index, error_code);
    if (!d)
        return -*error_code;
    stop_measure(d);
    d->open = 0;
    return 0;
}

int seasdk_close_all_spectrometers(int32_t *error_code)
{
    for (int i = 0; i < SLOTS; i++) {
        stop_measure(&devices[i]);
        devices[i].open = 0;
    }
    *error_code = 0;
    return 0;
}

int seasdk_set_trigger_mode(int index, int32_t *error_code, int mode)
{
    Device *d = open_device(index, error_code);
    if (!d)
        return -*error_code;
    if (mode < 0 || mode > 4)
        return fail(error_code, ERR_ARGUMENT);
    d->trigger_mode = mode;
    return 0;
}

void seasdk_set_integration_time_microsec(int index, int32_t *error_code, int64_t integration_time_micros)
{
    Device *d = open_device(index, error_code);
    if (!d)
        return;
    if (integration_time_micros < 1 || integration_time_micros > MAX_INTEGRATION_US)
        fail(error_code, ERR_ARGUMENT);
    else
        d->integration_us = integration_time_micros;
}

int seasdk_set_average(int index, int32_t *error_code, int averages)
{
    Device *d = open_device(index, error_code);
    if (!d)
        return -*error_code;
    if (averages < 1)
        return fail(error_code, ERR_ARGUMENT);
    d->averages = averages;
    return 0;
}

int64_t seasdk_get_min_integration_time_microsec(int index, int32_t *error_code)
{
    return open_device(index, error_code) ? 1 : -*error_code;
}

int seasdk_get_serial_number(int index, int32_t *error_code, char *buffer, int buffer_length)
{
    char serial[16];
    if (!open_device(index, error_code))
        return -*error_code;
    if (buffer_length < 1)
        return fail(error_code, ERR_ARGUMENT);
    snprintf(serial, sizeof serial, "SIM%05d", index);
    return copy_text(serial, buffer, buffer_length);
}

int seasdk_get_model(int index, int32_t *error_code, char *buffer, int buffer_length)
{
    Device *d = open_device(index, error_code);
    if (!d)
        return -*error_code;
    if (buffer_length < 1)
        return fail(error_code, ERR_ARGUMENT);
    return copy_text(d->model, buffer, buffer_length);
}

int seasdk_get_wavelengths(int index, int32_t *error_code, double *wavelengths, int length)
{
    if (!open_device(index, error_code))
        return -*error_code;
    for (int p = 0; p < length && p < PIXELS; p++)
        wavelengths[p] = wavelength(p);
    return PIXELS;
}

int seasdk_get_formatted_spectrum(int index, int32_t *error_code, double *buffer, int buffer_length)
{
    double ideal[PIXELS];
    Device *d = open_device(index, error_code);
    if (!d)
        return -*error_code;
    ideal_spectrum(d, ideal);
    for (int p = 0; p < buffer_length && p < PIXELS; p++) {
        double sum = 0.0;
        for (int a = 0; a < d->averages; a++)
            sum += scan(ideal[p]);
        buffer[p] = sum / d->averages;
    }
    return PIXELS;
}

int seasdk_start_high_speed_measure(int index, int32_t *error_code, void *data_buf)
{
    Device *d = open_device(index, error_code);
    if (!d)
        return -*error_code;
    if (data_buf)
        return fail(error_code, ERR_ARGUMENT);
    stop_measure(d);
    d->measuring = 1;
    d->start_us = now_us();
    d->frames_made = 0;
    return 0;
}

/* Hands out the frames made since the last call, at most MAX_FRAMES: older ones are dropped. */
int seasdk_get_high_speed_measure_spectrum(int index, int32_t *error_code, HighSpeedMeasureData *data)
{
    double ideal[PIXELS];
    data->frame_count = 0;
    data->frame_datas = NULL;
    Device *d = open_device(index, error_code);
    if (!d)
        return -*error_code;
    if (!d->measuring)
        return fail(error_code, ERR_NOT_MEASURING);
    free_frames(d);
    uint64_t period = (uint64_t)d->integration_us + READOUT_US;
    uint64_t due = (now_us() - d->start_us) / period;
    uint64_t count = due - d->frames_made;
    if (count > MAX_FRAMES)
        count = MAX_FRAMES;
    d->frames = calloc(count, sizeof *d->frames);
    d->frame_bufs = malloc(count * PIXELS * sizeof *d->frame_bufs);
    ideal_spectrum(d, ideal);
    for (uint64_t k = 0; k < count; k++) {
        uint64_t frame = due - count + k;
        HighSpeedFrameData *f = &d->frames[k];
        f->buf_len = PIXELS;
        f->frame_number = (uint16_t)frame;
        f->timestamp = (frame + 1) * period;
        f->buf = d->frame_bufs + k * PIXELS;
        for (int p = 0; p < PIXELS; p++)
            f->buf[p] = scan(ideal[p]);
    }
    d->frames_made = due;
    data->frame_count = (uint32_t)count;
    data->frame_datas = d->frames;
    return 0;
}

int seasdk_stop_high_speed_measure(int index, int32_t *error_code)
{
    Device *d = open_device(index, error_code);
    if (!d)
        return -*error_code;
    if (!d->measuring)
        return fail(error_code, ERR_NOT_MEASURING);
    stop_measure(d);
    return 0;
}
