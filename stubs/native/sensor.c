/* The colorimeter stand-ins' sensor (used by i1d3sdk.c and dccmtr.c): it reads the drive levels
 * (three numbers, 0..255) that the Galdavio device stand-in writes to the screen file named by
 * GALDAVIO_SCREEN (default /tmp/galdavio-screen) and returns the XYZ, in cd/m2, of one fixed
 * display model: Rec. 709 primaries, each (level/255)^2.4, a native white of 200 cd/m2 at about
 * 7500 K (x 0.2990, y 0.3149) and a black of 0.2 cd/m2. No screen file: darkness. */
#include <math.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include "sensor.h"

static const double primaries[3][2] = { { 0.64, 0.33 }, { 0.30, 0.60 }, { 0.15, 0.06 } };
static const double white[2] = { 0.2990, 0.3149 };
static const double whiteLuminance = 200.0, blackLuminance = 0.2;

/* XYZ of chromaticity x, y at luminance Y. */
static void chromaticity_xyz(const double xy[2], double luminance, double xyz[3])
{
    xyz[0] = luminance * xy[0] / xy[1];
    xyz[1] = luminance;
    xyz[2] = luminance * (1.0 - xy[0] - xy[1]) / xy[1];
}

static double determinant(double m[3][3])
{
    return m[0][0] * (m[1][1] * m[2][2] - m[1][2] * m[2][1])
         - m[0][1] * (m[1][0] * m[2][2] - m[1][2] * m[2][0])
         + m[0][2] * (m[1][0] * m[2][1] - m[1][1] * m[2][0]);
}

int sensor_read(double xyz[3])
{
    const char *path = getenv("GALDAVIO_SCREEN");
    double unit[3][3], matrix[3][3], columns[3][3], target[3], luminance;
    int c, r, k, drive[3];
    FILE *screen = fopen(path != NULL ? path : "/tmp/galdavio-screen", "r");

    xyz[0] = xyz[1] = xyz[2] = 0.0;
    if (screen == NULL)
        return 0;
    k = fscanf(screen, "%d %d %d", &drive[0], &drive[1], &drive[2]);
    fclose(screen);
    if (k != 3)
        return 0;

    /* Each primary's luminance makes the three at full drive add up to the white (Cramer's rule). */
    for (c = 0; c < 3; c++) {
        chromaticity_xyz(primaries[c], 1.0, unit[c]);
        for (r = 0; r < 3; r++)
            matrix[r][c] = unit[c][r];
    }
    chromaticity_xyz(white, whiteLuminance - blackLuminance, target);
    chromaticity_xyz(white, blackLuminance, xyz);
    for (c = 0; c < 3; c++) {
        memcpy(columns, matrix, sizeof(matrix));
        for (r = 0; r < 3; r++)
            columns[r][c] = target[r];
        luminance = determinant(columns) / determinant(matrix);
        for (r = 0; r < 3; r++)
            xyz[r] += pow(drive[c] / 255.0, 2.4) * luminance * unit[c][r];
    }
    return 0;
}
