/*
 * Stand-in for Cypress's CyAPI library, the CyUSB driver and the USB modules behind them, none of
 * which this machine has. It exports only the six calls the MOL library makes.
 *
 * The modules come from CYAPI_DEVICES, a comma-separated list of serial numbers. Each module is
 * 65536 zeroed 32-bit words with word 0 its serial number, kept for the life of the process. With
 * CYAPI_TRACE=1 each write prints one line to stderr: serial, word address, value (or the word
 * count of a longer packet).
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

/* The control codes that Module1 sends, the same as its IOCTL_USB_* constants. */
#define IOCTL_USB_READ 0x220010u
#define IOCTL_USB_WRITE 0x220014u
#define IOCTL_USB_CONTROL 0x220018u
#define VENDOR_REQUEST 0xA0u

#define DEVICE_WORDS 65536u
/* Where the caller's CCyUSBDevice object keeps the handle of the open module. */
#define HANDLE_OFFSET 2420

typedef struct {
    unsigned char bytes[16];
} GUID;

static unsigned int **devices;
static int device_count = -1;

static void load_devices(void)
{
    const char *list = getenv("CYAPI_DEVICES");
    char *end;
    device_count = 0;
    while (list != NULL && *list != '\0') {
        unsigned long serial = strtoul(list, &end, 10);
        if (end == list) {
            break;
        }
        devices = realloc(devices, (device_count + 1) * sizeof *devices);
        devices[device_count] = calloc(DEVICE_WORDS, sizeof **devices);
        devices[device_count][0] = (unsigned int)serial;
        device_count++;
        list = *end == ',' ? end + 1 : end;
    }
}

static int out_of_range(unsigned int address, unsigned int count)
{
    return address > DEVICE_WORDS || count > DEVICE_WORDS - address;
}

static void set_handle(void *device, unsigned int *handle)
{
    memcpy((char *)device + HANDLE_OFFSET, &handle, sizeof handle);
}

void *UsbDeviceConstruct(void *device, void *window, GUID guid, int open)
{
    if (device_count < 0) {
        load_devices();
    }
    set_handle(device, NULL);
    return device;
}

void UsbDeviceDestroy(void *device)
{
    set_handle(device, NULL);
}

unsigned char UsbDeviceCount(void *device)
{
    return (unsigned char)device_count;
}

unsigned char UsbDeviceOpen(void *device, unsigned char index)
{
    if (index >= device_count) {
        return 0;
    }
    set_handle(device, devices[index]);
    return 1;
}

void UsbDeviceClose(void *device)
{
    set_handle(device, NULL);
}

int DeviceIoControl(void *handle, unsigned int code, void *input, unsigned int input_size, void *output,
                    unsigned int output_size, unsigned int *returned, void *overlapped)
{
    unsigned int *memory = handle;
    unsigned int *in = input;
    const char *trace = getenv("CYAPI_TRACE");
    unsigned int address, count;
    *returned = 0;
    if (memory == NULL) {
        return 0;
    }
    if (code == IOCTL_USB_WRITE && input_size >= 8) {
        /* The first word is the address where the words after it land. */
        address = in[0];
        count = (input_size - 4) / 4;
        if (out_of_range(address, count)) {
            return 0;
        }
        memcpy(memory + address, in + 1, count * 4);
        if (trace != NULL && strcmp(trace, "1") == 0) {
            if (count == 1) {
                fprintf(stderr, "CyAPI %u: word 0x%04X = 0x%X\n", memory[0], address, in[1]);
            } else {
                fprintf(stderr, "CyAPI %u: word 0x%04X, %u words\n", memory[0], address, count);
            }
        }
        *returned = input_size;
        return 1;
    }
    if (code == IOCTL_USB_READ && input_size >= 4) {
        address = in[0];
        count = output_size / 4;
        if (out_of_range(address, count)) {
            return 0;
        }
        memcpy(output, memory + address, count * 4);
        *returned = count * 4;
        return 1;
    }
    if (code == IOCTL_USB_CONTROL && input_size >= 16 && in[0] == VENDOR_REQUEST) {
        /* Request, value, index, data: the data word lands at value + index. */
        address = in[1] + in[2];
        if (out_of_range(address, 1)) {
            return 0;
        }
        memory[address] = in[3];
        *returned = input_size;
        return 1;
    }
    return 0;
}
