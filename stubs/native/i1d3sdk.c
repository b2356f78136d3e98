/* Stand-in for i1d3SDK.dll (i1Display 3 SDK): the calls that HandleDevice makes, measuring
 * through the model display of sensor.c. I1D3_NO_DEVICE=1 makes it report no device. */
#include <stdlib.h>
#include <string.h>
#include "sensor.h"

enum { SUCCESS = 0, NOT_INITIALIZED = 1, NO_DEVICE = 2, NOT_OPEN = 3 };

typedef struct { double X, Y, Z; } DeviceData;

static int initialized, opened;
static int device;

int i1d3Initialize(void)
{
    initialized = 1;
    return SUCCESS;
}

int i1d3GetDeviceHandle(unsigned int index, void **handle)
{
    const char *none = getenv("I1D3_NO_DEVICE");
    if (!initialized)
        return NOT_INITIALIZED;
    if (index != 0 || (none != NULL && strcmp(none, "1") == 0))
        return NO_DEVICE;
    *handle = &device;
    return SUCCESS;
}

int i1d3DeviceOpen(void *handle)
{
    if (handle != &device)
        return NO_DEVICE;
    opened = 1;
    return SUCCESS;
}

int i1d3MeasureXYZ(void *handle, DeviceData *data)
{
    double xyz[3];
    if (handle != &device || !opened)
        return NOT_OPEN;
    sensor_read(xyz);
    data->X = xyz[0];
    data->Y = xyz[1];
    data->Z = xyz[2];
    return SUCCESS;
}

int i1d3DeviceClose(void *handle)
{
    if (handle != &device || !opened)
        return NOT_OPEN;
    opened = 0;
    return SUCCESS;
}

int i1d3Destroy(void)
{
    initialized = 0;
    return SUCCESS;
}
