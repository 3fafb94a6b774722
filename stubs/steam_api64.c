/* Stand-in for steam_api64 (the Steam client library's flat C API): the six
 * ISteamNetworkingUtils exports the plug-in's SteamRouteEstimate imports. The local
 * ping location is a point x,y read from the environment variable STEAM_PING_LOCATION="x,y";
 * an estimate is the distance between two points in milliseconds.
 *
 * Location (512 bytes): "TMVPING1" (8 bytes), x and y as IEEE 754 doubles in host byte order
 * (bytes 8-15 and 16-23), zeros after. Text form: "tmvping1:<x>,<y>" with %.17g numbers. */
#define _GNU_SOURCE
#include <locale.h>
#include <math.h>
#include <stdbool.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))
#define LOCATION_SIZE 512

static const char magic[8] = "TMVPING1";
static const char prefix[] = "tmvping1:";

/* What SteamAPI_SteamNetworkingUtils_SteamAPI_v004 hands out as the interface pointer. */
static struct { volatile int relay_requested; } utils;

/* Numbers are read and written in the C locale, whatever the process's locale is. */
static locale_t c_numeric(void)
{
    static locale_t c;
    if (!c) c = newlocale(LC_NUMERIC_MASK, "C", (locale_t)0);
    return c;
}

/* "x,y": two finite numbers, spaces allowed around them. */
static bool parse_pair(const char *text, double *x, double *y)
{
    char *end;
    bool ok = false;
    locale_t old = uselocale(c_numeric());
    *x = strtod(text, &end);
    if (end != text) {
        while (*end == ' ') end++;
        if (*end == ',') {
            const char *second = end + 1;
            *y = strtod(second, &end);
            while (*end == ' ') end++;
            ok = end != second && *end == '\0' && isfinite(*x) && isfinite(*y);
        }
    }
    uselocale(old);
    return ok;
}

static bool local_point(double *x, double *y)
{
    const char *value = getenv("STEAM_PING_LOCATION");
    return utils.relay_requested && value && parse_pair(value, x, y);
}

static bool read_location(const uint8_t *location, double *x, double *y)
{
    if (!location || memcmp(location, magic, sizeof magic) != 0) return false;
    memcpy(x, location + 8, sizeof *x);
    memcpy(y, location + 16, sizeof *y);
    return isfinite(*x) && isfinite(*y);
}

static void write_location(uint8_t *location, double x, double y)
{
    memset(location, 0, LOCATION_SIZE);
    memcpy(location, magic, sizeof magic);
    memcpy(location + 8, &x, sizeof x);
    memcpy(location + 16, &y, sizeof y);
}

EXPORT void *SteamAPI_SteamNetworkingUtils_SteamAPI_v004(void)
{
    return &utils;
}

EXPORT void SteamAPI_ISteamNetworkingUtils_InitRelayNetworkAccess(void *self)
{
    (void)self;
    utils.relay_requested = 1;
}

/* -1: no data yet. Otherwise the age of the data in seconds: 0, as it is read just now. */
EXPORT float SteamAPI_ISteamNetworkingUtils_GetLocalPingLocation(void *self, uint8_t *location)
{
    double x, y;
    (void)self;
    if (!location || !local_point(&x, &y)) return -1.0f;
    write_location(location, x, y);
    return 0.0f;
}

/* An invalid location, or a text that does not fit in size, gives "". */
EXPORT void SteamAPI_ISteamNetworkingUtils_ConvertPingLocationToString(void *self, const uint8_t *location,
                                                                      char *buf, int size)
{
    char text[128];
    double x, y;
    (void)self;
    if (!buf || size <= 0) return;
    buf[0] = '\0';
    if (!read_location(location, &x, &y)) return;
    locale_t old = uselocale(c_numeric());
    int length = snprintf(text, sizeof text, "%s%.17g,%.17g", prefix, x, y);
    uselocale(old);
    if (length > 0 && length < size && (size_t)length < sizeof text) memcpy(buf, text, (size_t)length + 1);
}

/* Only the exact text form is taken: the prefix, then digits, signs, '.', 'e' and one ','. */
EXPORT bool SteamAPI_ISteamNetworkingUtils_ParsePingLocationString(void *self, const char *text, uint8_t *location)
{
    double x, y;
    (void)self;
    if (!text || !location || strncmp(text, prefix, sizeof prefix - 1) != 0) return false;
    const char *numbers = text + sizeof prefix - 1;
    if (numbers[strspn(numbers, "0123456789+-.eE,")] != '\0' || !parse_pair(numbers, &x, &y)) return false;
    write_location(location, x, y);
    return true;
}

/* Rounded Euclidean distance from the local point in ms; -1 when either location is unknown. */
EXPORT int SteamAPI_ISteamNetworkingUtils_EstimatePingTimeFromLocalHost(void *self, const uint8_t *location)
{
    double x, y, px, py;
    (void)self;
    if (!local_point(&x, &y) || !read_location(location, &px, &py)) return -1;
    double distance = hypot(px - x, py - y);
    return !(distance < 2147483647.0) ? 2147483647 : (int)(distance + 0.5);
}
