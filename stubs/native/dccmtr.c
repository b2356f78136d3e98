/* Stand-in for dccmtr.dll (Spyder SDK): the calls that ManagedDevice makes, measuring through the
 * model display of sensor.c. DCCMTR_NO_DEVICE=1 makes it report no device. */
#include <stdlib.h>
#include <string.h>
#include "sensor.h"

enum { OK = 0, NO_DEVICE = 1, NOT_STARTED = 2 };

static int started;

unsigned char DC_Startup(void *handle, unsigned short flags)
{
    const char *none = getenv("DCCMTR_NO_DEVICE");
    (void)handle;
    (void)flags;
    if (none != NULL && strcmp(none, "1") == 0)
        return NO_DEVICE;
    started = 1;
    return OK;
}

/* Averages samples readings; X, Y and Z in thousandths of cd/m2. */
unsigned char DC_GetXYZ(unsigned short samples, int *x, int *y, int *z)
{
    double xyz[3], sum[3] = { 0, 0, 0 };
    int n, c;
    if (!started)
        return NOT_STARTED;
    if (samples == 0)
        samples = 1;
    for (n = 0; n < samples; n++) {
        sensor_read(xyz);
        for (c = 0; c < 3; c++)
            sum[c] += xyz[c];
    }
    *x = (int)(1000.0 * sum[0] / samples + 0.5);
    *y = (int)(1000.0 * sum[1] / samples + 0.5);
    *z = (int)(1000.0 * sum[2] / samples + 0.5);
    return OK;
}

void DC_Shutdown(void)
{
    started = 0;
}
