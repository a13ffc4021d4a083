/* A stand-in for the vendor's native M-Bus scan library of the SIU-MBM gateway (a device that cannot
 * be had here). It exports only the functions the project calls, with the record layouts that
 * DllWrapper/SiuMbm.cs declares (strings in the records are UTF-16). The meters on its simulated bus
 * come from the text file named by the environment variable SIUMBM_METERS, one meter a line:
 *   wired PRIMARY SECONDARY
 *   wireless MANUFACTURER(3 letters) ADDRESS VERSION DEVICETYPE RSSI MESSAGETYPE CRYPTED(0/1)
 * Build: gcc -shared -fPIC -o libADFweb_MBus_Scan.so ADFweb_MBus_Scan.c -lpthread */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

typedef struct {
    uint8_t Scan_Type, Sel_Hard, App_Reset, SNK_NKE;
    int32_t MBus_Baud, MBus_Parity, Cut_After, En_FixCField, Val_FixCField, RemoteTimeout;
    const uint16_t *IP_Add;
} TMBusScanInData;

typedef struct {
    uint16_t Sel_Hard, Port;
    int32_t Mode, Channel, RemoteTimeout;
    const uint16_t *IP_Add;
} TMBusWScanInData;

typedef struct {
    uint8_t Message_Type;
    uint16_t LLA_Manufacturer;
    int32_t LLA_Address;
    uint8_t LLA_Version, LLA_DeviceType;
    uint16_t ALA_Manufacturer;
    int32_t ALA_Address;
    uint8_t ALA_Version, ALA_DeviceType;
    int8_t RSSI;
    double LastArrived; /* OLE date */
    int32_t Cripted;
} TMBusW_DevStatus;

typedef void (*Update_Scan_Wired)(uint32_t phase, uint32_t id, uint32_t present, uint32_t scan_type);
typedef void (*Update_Scan_Wireless)(int32_t index);

#define MAX_METERS 256
static struct { uint32_t primary, secondary; } wired[MAX_METERS];
static TMBusW_DevStatus radio[MAX_METERS];
static int wired_count, radio_count, found_count;
static time_t radio_start;
static long frames_seen;
static Update_Scan_Wired wired_callback;
static uint8_t scan_type;

static uint16_t manufacturer_id(const char *letters)
{
    return (uint16_t)(((letters[0] - 64) & 31) << 10 | ((letters[1] - 64) & 31) << 5 | ((letters[2] - 64) & 31));
}

static void load_meters(void)
{
    const char *path = getenv("SIUMBM_METERS");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[256], kind[16], letters[8];
    wired_count = radio_count = 0;
    while (file && fgets(line, sizeof line, file)) {
        if (sscanf(line, "%15s", kind) != 1)
            continue;
        if (!strcmp(kind, "wired") && wired_count < MAX_METERS) {
            sscanf(line, "%*s %u %u", &wired[wired_count].primary, &wired[wired_count].secondary);
            wired_count++;
        } else if (!strcmp(kind, "wireless") && radio_count < MAX_METERS) {
            TMBusW_DevStatus *meter = &radio[radio_count];
            int address, version, type, rssi, message, crypted;
            memset(meter, 0, sizeof *meter);
            if (sscanf(line, "%*s %3s %d %d %d %d %d %d", letters, &address, &version, &type, &rssi, &message, &crypted) == 7) {
                meter->LLA_Manufacturer = meter->ALA_Manufacturer = manufacturer_id(letters);
                meter->LLA_Address = meter->ALA_Address = address;
                meter->LLA_Version = meter->ALA_Version = (uint8_t)version;
                meter->LLA_DeviceType = meter->ALA_DeviceType = (uint8_t)type;
                meter->RSSI = (int8_t)rssi;
                meter->Message_Type = (uint8_t)message;
                meter->Cripted = crypted;
                radio_count++;
            }
        }
    }
    if (file)
        fclose(file);
}

static int listed_at(uint32_t primary)
{
    for (int i = 0; i < wired_count; i++)
        if (wired[i].primary == primary)
            return 1;
    return 0;
}

static void *wired_scan(void *unused)
{
    /* Phase 1 asks every primary address; the last phase (3) closes the scan. */
    found_count = 0;
    for (uint32_t address = 0; address <= 250; address++) {
        int present = listed_at(address);
        found_count += present;
        wired_callback(1, address, (uint32_t)present, scan_type);
    }
    wired_callback(3, 0, 0, scan_type);
    return unused;
}

int Start_Scan(TMBusScanInData settings, Update_Scan_Wired update, const char *file_xml_scan)
{
    pthread_t thread;
    if (!update)
        return 0;
    load_meters();
    wired_callback = update;
    scan_type = settings.Scan_Type;
    if (pthread_create(&thread, NULL, wired_scan, NULL) != 0)
        return 0;
    pthread_detach(thread);
    return 1;
}

/* The index-th meter found, in the order of the scan. */
int Get_ID_MBus_Wired(int index, uint32_t *id_primary, uint32_t *id_secondary)
{
    int n = 0;
    for (uint32_t address = 0; address <= 250; address++)
        for (int i = 0; i < wired_count; i++)
            if (wired[i].primary == address && n++ == index) {
                *id_primary = wired[i].primary;
                *id_secondary = wired[i].secondary;
                return 1;
            }
    return 0;
}

int Save_XML_Configuration(int type_device, int version, int bcd_to_int, const char *file_xml_conf, int modbus_start, int append)
{
    FILE *file = fopen(file_xml_conf, append ? "a" : "w");
    uint32_t primary, secondary;
    if (!file)
        return 0;
    fprintf(file, "<?xml version=\"1.0\"?>\n<Configuration TypeDevice=\"%d\" Version=\"%d\" ModbusStart=\"%d\">\n", type_device, version, modbus_start);
    for (int i = 0; i < found_count && Get_ID_MBus_Wired(i, &primary, &secondary); i++)
        fprintf(file, "  <Meter Primary=\"%u\" Secondary=\"%08u\" ModbusAddress=\"%d\"/>\n", primary, secondary, modbus_start + i);
    fprintf(file, "</Configuration>\n");
    fclose(file);
    return 1;
}

int Start_Scan_Wireless(TMBusWScanInData settings, Update_Scan_Wireless update, const char *file_xml_scan)
{
    load_meters();
    radio_start = time(NULL);
    frames_seen = 0;
    return 1;
}

/* The listed radio meters send a frame when the scan starts and every two seconds after. */
int Num_MBus_Wireless_Device(int32_t *new_frames)
{
    long frames = (long)(time(NULL) - radio_start) / 2 + 1;
    *new_frames = frames > frames_seen;
    frames_seen = frames;
    return radio_count;
}

int Get_ID_MBus_Wireless(int index, TMBusW_DevStatus *status)
{
    if (index < 0 || index >= radio_count)
        return 0;
    *status = radio[index];
    status->LastArrived = (double)time(NULL) / 86400.0 + 25569.0;
    return 1;
}

const char *Get_Name_Manufacturer(int manufacturer)
{
    static char letters[4];
    letters[0] = (char)(((manufacturer >> 10) & 31) + 64);
    letters[1] = (char)(((manufacturer >> 5) & 31) + 64);
    letters[2] = (char)((manufacturer & 31) + 64);
    letters[3] = 0;
    return letters;
}
