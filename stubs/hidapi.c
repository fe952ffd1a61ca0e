/*
 * Stand-in for hidapi with ONE simulated DIY-PRE unit behind it.
 *
 * The DIY-PRE preamplifier is a USB HID device that can't be had here, so this library
 * exports the hidapi calls that HIDInterface.HidApi declares (only those) and answers them
 * as the unit would: modules MAIN, FRONT (with Bluetooth), DIGIN and PHONO, no EQ.
 * Every reply is computed from the request and the unit's state. On Windows the program
 * uses the real hidapi.dll instead.
 *
 * Strings are one byte wide: HidApi marshals them with CharSet.Auto, which is 8 bits under
 * Mono on Linux. DIYPRE_STANDIN_BOOTLOADER=1 starts the unit in the MAIN bootloader.
 * What the front panel shows is printed to stderr, one line a text.
 */
#include <math.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define VENDOR_ID 0x345E
#define PRODUCT_ID 0x07D0
#define REPORT_LEN 64
#define QUEUE_LEN 8
#define MAX_RECORDS 4096
#define MAX_RECORD_LEN 64
#define MAX_LOG 256
#define AWAY_MSECS 1500
#define PATH "standin:diy-pre"
#define MANUFACTURER "DIY-PRE stand-in"
#define PRODUCT "DIY-PRE preamplifier"

/* Laid out as hid_device_info in src/HIDInterface/DataStructures.cs. */
struct hid_device_info {
    char *path;
    unsigned short vendor_id;
    unsigned short product_id;
    char *serial_number;
    unsigned short release_number;
    char *manufacturer_string;
    char *product_string;
    unsigned short usage_page;
    unsigned short usage;
    int interface_number;
    struct hid_device_info *next;
};

typedef struct hid_device {
    unsigned generation;            /* the unit's bus session this handle opened */
    unsigned char queue[QUEUE_LEN][REPORT_LEN];
    int head, count;
} hid_device;

enum { MAIN, FRONT, DIGIN, PHONO, EQ, MODULES };
enum { MODE_APPLICATION = 1, MODE_BOOTLOADER = 2 };

struct module {
    int present, in_bootloader;
    int record_count;               /* records programmed since the last prepare */
    unsigned char records[MAX_RECORDS][MAX_RECORD_LEN];
};

struct log_record { unsigned char build, minor, major, result; uint32_t seconds; };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t replied = PTHREAD_COND_INITIALIZER;
static int initialised;
static int mode, next_mode, on_bus, bus_master;
static unsigned generation;
static double back_at, powered_at, booted_at;
static uint32_t boots;
static struct module modules[MODULES];
static char serial_number[64];      /* empty: none stored */
static float calibration[4];        /* left offset, left factor, right offset, right factor */
static struct log_record update_log[MAX_LOG];
static int log_count;
static unsigned char bundle[3] = { 0, 0, 1 };   /* build, minor, major */

static double now(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec + ts.tv_nsec / 1e9;
}

static void put_u32(unsigned char *p, uint32_t v)
{
    for (int i = 0; i < 4; i++) p[i] = (unsigned char)(v >> (8 * i));
}

static void put_float(unsigned char *p, float f)
{
    uint32_t v;
    memcpy(&v, &f, 4);
    put_u32(p, v);
}

static float get_float(const unsigned char *p)
{
    uint32_t v = p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24;
    float f;
    memcpy(&f, &v, 4);
    return f;
}

static void start_unit(void)
{
    if (initialised) return;
    initialised = 1;
    const char *boot = getenv("DIYPRE_STANDIN_BOOTLOADER");
    mode = boot && strcmp(boot, "1") == 0 ? MODE_BOOTLOADER : MODE_APPLICATION;
    on_bus = 1;
    powered_at = booted_at = now();
    boots = 1;
    for (int m = MAIN; m <= PHONO; m++) modules[m].present = 1;
    modules[MAIN].in_bootloader = mode == MODE_BOOTLOADER;
    for (int i = 0; i < 4; i++) calibration[i] = NAN;   /* erased memory */
}

/* The unit leaves the bus and comes back in the other mode after AWAY_MSECS. */
static void reenumerate(int new_mode)
{
    on_bus = 0;
    generation++;
    next_mode = new_mode;
    back_at = now() + AWAY_MSECS / 1000.0;
}

static void check_back(void)
{
    if (!on_bus && now() >= back_at) {
        on_bus = 1;
        mode = next_mode;
        modules[MAIN].in_bootloader = mode == MODE_BOOTLOADER;
        if (mode == MODE_APPLICATION) {
            boots++;
            booted_at = now();
        }
    }
}

static const char *serial_on_bus(void)
{
    return mode == MODE_BOOTLOADER ? "0505B123" : "0505A123";
}

static int module_of_config_address(int address)
{
    switch (address) {
    case 30: return FRONT;
    case 32: return DIGIN;
    case 33: return PHONO;
    default: return -1;
    }
}

static unsigned char status_byte(int m)
{
    if (!modules[m].present) return 0;
    unsigned char s = 0x80 | (modules[m].in_bootloader ? 0x01 : 0);
    if (m == FRONT) s |= 0x02;              /* Bluetooth module */
    if (m == MAIN && bus_master) s |= 0x20;
    return s;
}

static void info_reply(unsigned char *reply)
{
    static const int status_index[MODULES] = { 6, 12, 19, 24, 29 };
    reply[1] = (unsigned char)mode;
    reply[3] = 0x12;                        /* application 1.2 */
    reply[4] = 0x10;                        /* hardware 1.0 */
    reply[5] = 0x11;                        /* bootloader 1.1 */
    for (int m = MAIN; m < MODULES; m++) reply[status_index[m]] = status_byte(m);
    memcpy(reply + 58, bundle, 3);
}

/* Checks and programs or verifies one record [len][addrHi][addrLo][type][data][checksum]. */
static int handle_record(struct module *mod, const unsigned char *record, int room, int program)
{
    int length = record[0] + 5;
    if (length > room || length > MAX_RECORD_LEN) return -10;
    unsigned char sum = 0;
    for (int i = 0; i < length; i++) sum += record[i];
    if (sum != 0) return -10;               /* CCMD_HEX_REC_CRC_ERROR */
    if (record[3] > 0x05 && record[3] != 0x80 && record[3] != 0x81) return -1;
    if (program) {
        if (mod->record_count == MAX_RECORDS) return -5;
        memcpy(mod->records[mod->record_count++], record, length);
        return 0;
    }
    for (int i = 0; i < mod->record_count; i++)
        if (memcmp(mod->records[i], record, length) == 0) return 0;
    return -99;                             /* CCMD_HEX_REC_VERIFY_ERROR */
}

/* The update sub-commands of 0x40: 0 prepare, 1 program, 2 verify, 4 front text, 5 sign. */
static int firmware_update(struct module *mod, int sub, const unsigned char *data, int room)
{
    switch (sub) {
    case 0:
        mod->record_count = 0;
        return 0;
    case 1:
    case 2:
        return handle_record(mod, data, room, sub == 1);
    case 5:
        if (mod->record_count == 0) return -21;     /* CCMD_NO_APPLICATION */
        if (mod != &modules[MAIN]) mod->in_bootloader = 0;   /* MAIN leaves on warmstart */
        return 0;
    default:
        return 0;
    }
}

static void show_front_text(const unsigned char *text, int room)
{
    const char *lines[3];
    int at = 0;
    for (int i = 0; i < 3; i++) {
        lines[i] = (const char *)text + at;
        at += (int)strnlen(lines[i], room - at) + 1;
        if (at >= room) at = room - 1;
    }
    fprintf(stderr, "front panel: %s | %s | %s\n", lines[0], lines[1], lines[2]);
    fflush(stderr);
}

static int module_request(const unsigned char *r, unsigned char *reply)
{
    int m = module_of_config_address(r[1]);
    if (m < 0 || !modules[m].present || modules[MAIN].in_bootloader) return 0;
    int result = 0;
    if (r[3] == 0x01 && r[4] == 0x63) {
        modules[m].in_bootloader = 1;
    } else if (r[3] == 0x40 && r[4] == 4) {
        if (m != FRONT) result = -20;
        else show_front_text(r + 6, 65 - 6);
    } else if (r[3] == 0x40) {
        result = firmware_update(&modules[m], r[4], r + 5, 65 - 5);
    } else {
        result = -20;                       /* CCMD_COMMAND_ERROR */
    }
    reply[1] = result == 0 ? 0x06 : 0x15;   /* ACK or NAK */
    reply[2] = (unsigned char)(signed char)result;
    return 1;
}

static void update_log_request(const unsigned char *r, unsigned char *reply)
{
    if (r[2] == 1) {
        int index = r[3] | r[5] << 8, count = r[4] > 6 ? 6 : r[4];
        for (int i = 0; i < count && index + i < log_count; i++) {
            struct log_record *rec = &update_log[index + i];
            unsigned char *p = reply + 3 + 8 * i;
            p[0] = rec->build; p[1] = rec->minor; p[2] = rec->major; p[3] = rec->result;
            put_u32(p + 4, rec->seconds);
        }
    } else if (r[2] == 2) {
        if (log_count == MAX_LOG) memmove(update_log, update_log + 1, --log_count * sizeof update_log[0]);
        struct log_record *rec = &update_log[log_count++];
        rec->build = r[4]; rec->minor = r[5]; rec->major = r[6]; rec->result = r[7];
        rec->seconds = r[8] | r[9] << 8 | r[10] << 16 | (uint32_t)r[11] << 24;
        if (rec->result == 0) memcpy(bundle, r + 4, 3);
    }
    reply[1] = 1;
}

static void gain_request(const unsigned char *r, unsigned char *reply)
{
    if (r[2] == 1) {
        float volume = (r[4] | r[5] << 8) / 100.0f;
        put_float(reply + 3, roundf(volume * 2) / 2);   /* 0.5 dB gain steps */
    } else if (r[2] == 3) {
        for (int side = 0; side < 2; side++) {
            float offset = calibration[2 * side];
            unsigned shift = isnan(offset) ? 0 : (unsigned)lroundf(offset) & 0xFFFF;
            reply[3 + 2 * side] = shift & 0xFF;
            reply[4 + 2 * side] = shift >> 8;
        }
    }
    reply[1] = 1;
}

/* Computes the reply to one 65-byte request (byte 0 the report id); 0 when there is none. */
static int compute_reply(const unsigned char *r, unsigned char *reply)
{
    memset(reply, 0, REPORT_LEN);
    reply[0] = r[1];
    switch (r[1]) {
    case 1:
        reply[1] = 1;
        if (r[2] == 1) {
            info_reply(reply);
        } else if (r[2] == 3) {
            bus_master = 1;
        } else if (r[2] == 0x63 && mode == MODE_APPLICATION) {
            reenumerate(MODE_BOOTLOADER);
        } else if (r[2] == 98) {            /* warmstart: 0 is EC_NO_ERROR */
            reply[1] = mode == MODE_BOOTLOADER ? 0 : 0x15;
            if (mode == MODE_BOOTLOADER) reenumerate(MODE_APPLICATION);
        }
        return 1;
    case 11:
    case 12:
        bus_master = r[1] == 11;
        reply[1] = 1;
        return 1;
    case 0x40:
        reply[1] = (unsigned char)(signed char)(modules[MAIN].in_bootloader
                   ? firmware_update(&modules[MAIN], r[2], r + 3, 65 - 3) : -20);
        return 1;
    case 30:                                /* FRONT: bit 7 of [2] reads its system metrics */
        if (!(r[2] & 0x80)) return module_request(r, reply);
        if (modules[MAIN].in_bootloader) return 0;
        put_u32(reply + 1, (uint32_t)(now() - powered_at));
        put_u32(reply + 5, (uint32_t)(now() - booted_at));
        put_u32(reply + 9, boots);
        return 1;
    case 40:
        update_log_request(r, reply);
        return 1;
    case 41:
        if (r[2] == 1) {
            if (serial_number[0] == 0) reply[3] = 0x00;
            else memcpy(reply + 3, serial_number, strlen(serial_number) + 1);
        } else if (r[2] == 2) {
            strncpy(serial_number, (const char *)r + 4, sizeof serial_number - 1);
        }
        reply[1] = 1;
        return 1;
    case 42:
        if (r[2] == 1) {
            for (int i = 0; i < 4; i++) put_float(reply + 3 + 4 * i, calibration[i]);
        } else if (r[2] == 2 || r[2] == 3) {
            calibration[2 * (r[2] - 2)] = get_float(r + 4);
            calibration[2 * (r[2] - 2) + 1] = get_float(r + 8);
        }
        reply[1] = 1;
        return 1;
    case 43:
        gain_request(r, reply);
        return 1;
    default:
        return module_request(r, reply);
    }
}

int hid_init(void)
{
    pthread_mutex_lock(&lock);
    start_unit();
    pthread_mutex_unlock(&lock);
    return 0;
}

int hid_exit(void)
{
    return 0;
}

static char *copy(const char *s)
{
    char *c = malloc(strlen(s) + 1);
    strcpy(c, s);
    return c;
}

struct hid_device_info *hid_enumerate(unsigned short vendor_id, unsigned short product_id)
{
    struct hid_device_info *info = NULL;
    pthread_mutex_lock(&lock);
    start_unit();
    check_back();
    if (on_bus && (vendor_id == 0 || vendor_id == VENDOR_ID) && (product_id == 0 || product_id == PRODUCT_ID)) {
        info = calloc(1, sizeof *info);
        info->path = copy(PATH);
        info->vendor_id = VENDOR_ID;
        info->product_id = PRODUCT_ID;
        info->serial_number = copy(serial_on_bus());
        info->release_number = 0x0100;
        info->manufacturer_string = copy(MANUFACTURER);
        info->product_string = copy(PRODUCT);
    }
    pthread_mutex_unlock(&lock);
    return info;
}

void hid_free_enumeration(struct hid_device_info *devs)
{
    while (devs) {
        struct hid_device_info *next = devs->next;
        free(devs->path);
        free(devs->serial_number);
        free(devs->manufacturer_string);
        free(devs->product_string);
        free(devs);
        devs = next;
    }
}

hid_device *hid_open_path(const char *path)
{
    hid_device *dev = NULL;
    pthread_mutex_lock(&lock);
    start_unit();
    check_back();
    if (on_bus && path && strcmp(path, PATH) == 0) {
        dev = calloc(1, sizeof *dev);
        dev->generation = generation;
    }
    pthread_mutex_unlock(&lock);
    return dev;
}

void hid_close(hid_device *dev)
{
    free(dev);
}

int hid_write(hid_device *dev, const unsigned char *data, unsigned int length)
{
    unsigned char request[65] = { 0 }, reply[REPORT_LEN];
    if (!dev) return -1;
    memcpy(request, data, length < 65 ? length : 65);
    pthread_mutex_lock(&lock);
    if (dev->generation != generation) {
        pthread_mutex_unlock(&lock);
        return -1;
    }
    if (compute_reply(request, reply) && dev->count < QUEUE_LEN) {
        memcpy(dev->queue[(dev->head + dev->count++) % QUEUE_LEN], reply, REPORT_LEN);
        pthread_cond_broadcast(&replied);
    }
    pthread_mutex_unlock(&lock);
    return (int)length;
}

int hid_read_timeout(hid_device *dev, unsigned char *data, unsigned int length, int milliseconds)
{
    struct timespec until;
    int result = 0;
    if (!dev) return -1;
    clock_gettime(CLOCK_REALTIME, &until);
    until.tv_sec += milliseconds / 1000;
    until.tv_nsec += (milliseconds % 1000) * 1000000L;
    if (until.tv_nsec >= 1000000000L) { until.tv_sec++; until.tv_nsec -= 1000000000L; }
    pthread_mutex_lock(&lock);
    while (dev->count == 0 && dev->generation == generation)
        if (pthread_cond_timedwait(&replied, &lock, &until) != 0) break;
    if (dev->count > 0) {
        result = length < REPORT_LEN ? (int)length : REPORT_LEN;
        memcpy(data, dev->queue[dev->head], result);
        dev->head = (dev->head + 1) % QUEUE_LEN;
        dev->count--;
    } else if (dev->generation != generation) {
        result = -1;                        /* the unit this handle opened left the bus */
    }
    pthread_mutex_unlock(&lock);
    return result;
}

static int copy_string(const char *s, char *buffer, unsigned int maxlen)
{
    if (!buffer || maxlen == 0) return -1;
    strncpy(buffer, s, maxlen - 1);
    buffer[maxlen - 1] = 0;
    return 0;
}

int hid_get_manufacturer_string(hid_device *dev, char *buffer, unsigned int maxlen)
{
    return dev ? copy_string(MANUFACTURER, buffer, maxlen) : -1;
}

int hid_get_product_string(hid_device *dev, char *buffer, unsigned int maxlen)
{
    return dev ? copy_string(PRODUCT, buffer, maxlen) : -1;
}

int hid_get_serial_number_string(hid_device *dev, char *buffer, unsigned int maxlen)
{
    int result;
    pthread_mutex_lock(&lock);
    result = dev ? copy_string(serial_on_bus(), buffer, maxlen) : -1;
    pthread_mutex_unlock(&lock);
    return result;
}
