/* The colorimeter stand-ins' sensor: see sensor.c. */
int sensor_read(double xyz[3]);
