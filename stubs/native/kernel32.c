/* Stand-in for KERNEL32.dll's Sleep (milliseconds): Mono has no KERNEL32. */
#include <stdint.h>
#include <time.h>

void Sleep(uint32_t milliseconds)
{
    struct timespec delay = { milliseconds / 1000, (long)(milliseconds % 1000) * 1000000L };
    while (nanosleep(&delay, &delay) != 0)
        ;
}
