/* Stands in for the three kernel32 calls of the Logger's engine (PreciseClock, PrecisionWait) off Windows. */
#include <stdint.h>
#include <stddef.h>
#include <time.h>

/* The precise UTC clock as a Windows FILETIME: 100-ns ticks since 1601-01-01. */
void GetSystemTimePreciseAsFileTime(int64_t *fileTime)
{
    struct timespec ts;
    clock_gettime(CLOCK_REALTIME, &ts);
    *fileTime = (int64_t)ts.tv_sec * 10000000 + ts.tv_nsec / 100 + INT64_C(116444736000000000);
}

/* No high-resolution timer here: the engine falls back to its plain wait. */
void *CreateWaitableTimerExW(void *attributes, const uint16_t *name, uint32_t flags, uint32_t access)
{
    return NULL;
}

int SetWaitableTimer(void *timer, const int64_t *dueTime, int32_t period, void *completion, void *arg, int resume)
{
    return 0;
}
