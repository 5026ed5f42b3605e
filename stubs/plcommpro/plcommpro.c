/* Stand-in for the ZKT access-controller library plcommpro.dll, not the vendor's: one C3-style panel
 * (serial C3STANDIN0001, MAC 00:17:61:C3:00:01, 2 locks, 2 AUX outputs) answered in-process; no network.
 * Its IPAddress is the address it was connected to. ControlDevice records each pulse on stderr and,
 * when PLCOMMPRO_LOG names a file, as a line "<ipaddress> lock|aux <output> <seconds>s" in that file.
 * Built by the ValreDex build into libplcommpro.so beside ValreDex.exe (Mono maps plcommpro.dll to it). */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

typedef struct { char address[64]; } Panel;

static const char *serial = "C3STANDIN0001", *mac = "00:17:61:C3:00:01";
static const int locks = 2, auxiliaries = 2;
static int last_error;

/* Copies the value of key in "k=v,k=v" text into out; returns 0 when the key is absent. */
static int option(const char *text, const char *key, char *out, size_t size)
{
    size_t length = strlen(key);
    for (const char *at = text; at && *at; at = strchr(at, ',') ? strchr(at, ',') + 1 : NULL)
        if (strncmp(at, key, length) == 0 && at[length] == '=') {
            const char *value = at + length + 1, *end = strchr(value, ',');
            size_t count = end ? (size_t)(end - value) : strlen(value);
            if (count >= size) return 0;
            memcpy(out, value, count); out[count] = 0;
            return 1;
        }
    return 0;
}

void *Connect(const char *parameters)
{
    char protocol[16], port[16];
    Panel *panel = calloc(1, sizeof(Panel));
    if (!parameters || !option(parameters, "protocol", protocol, sizeof protocol) || strcmp(protocol, "TCP") != 0 ||
        !option(parameters, "ipaddress", panel->address, sizeof panel->address) || !panel->address[0] ||
        !option(parameters, "port", port, sizeof port) || strcmp(port, "4370") != 0) {
        free(panel); last_error = -2; return NULL;
    }
    return panel;
}

void Disconnect(void *handle) { free(handle); }

int PullLastError(void) { return last_error; }

/* Writes "name=value" for each requested field, in the order asked, NUL-terminated. */
int GetDeviceParam(void *handle, char *buffer, int size, const char *fields)
{
    Panel *panel = handle;
    char list[512], text[1024] = "", *rest;
    if (!panel || !fields || strlen(fields) >= sizeof list) { last_error = -1; return -1; }
    strcpy(list, fields);
    for (char *name = strtok_r(list, ",", &rest); name; name = strtok_r(NULL, ",", &rest)) {
        char value[80];
        if (strcmp(name, "~SerialNumber") == 0) snprintf(value, sizeof value, "%s", serial);
        else if (strcmp(name, "MAC") == 0) snprintf(value, sizeof value, "%s", mac);
        else if (strcmp(name, "LockCount") == 0) snprintf(value, sizeof value, "%d", locks);
        else if (strcmp(name, "AuxOutCount") == 0) snprintf(value, sizeof value, "%d", auxiliaries);
        else if (strcmp(name, "IPAddress") == 0) snprintf(value, sizeof value, "%s", panel->address);
        else { last_error = -3; return -3; }
        snprintf(text + strlen(text), sizeof text - strlen(text), "%s%s=%s", text[0] ? "," : "", name, value);
    }
    if ((int)strlen(text) >= size) { last_error = -4; return -4; }
    memset(buffer, 0, size);
    memcpy(buffer, text, strlen(text));
    return 0;
}

/* The panel holds no records: the table it knows answers 0 rows. */
int GetDeviceData(void *handle, char *buffer, int size, const char *table, const char *fields, const char *filter, const char *options)
{
    if (!handle || !table || strcmp(table, "inoutfun") != 0) { last_error = -3; return -3; }
    if (size > 0) buffer[0] = 0;
    return 0;
}

/* Operation 1 drives an output: type 1 = lock relay, 2 = AUX output, for duration seconds. */
int ControlDevice(void *handle, int operation, int output, int type, int duration, int reserved, const char *options)
{
    Panel *panel = handle;
    const char *log = getenv("PLCOMMPRO_LOG");
    if (!panel || operation != 1 || (type != 1 && type != 2) || output < 1 || output > (type == 1 ? locks : auxiliaries) || duration < 1) {
        last_error = -5; return -5;
    }
    fprintf(stderr, "plcommpro stand-in: %s %s %d pulse %ds\n", panel->address, type == 1 ? "lock" : "aux", output, duration);
    if (log && *log) {
        FILE *file = fopen(log, "a");
        if (!file) { last_error = -6; return -6; }
        fprintf(file, "%s %s %d %ds\n", panel->address, type == 1 ? "lock" : "aux", output, duration);
        fclose(file);
    }
    return 0;
}
