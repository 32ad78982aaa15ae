/* Stand-in for OutputDuplication.dll, the screen-capture and streaming device library that the
   livestream helper (002) drives. Nothing is captured or sent: each call appends a line to
   OutputDuplication.log beside this library, so a run can show the settings and the stream URL
   it was given. */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <libgen.h>
#include <limits.h>
#include <stdio.h>
#include <stdarg.h>
#include <string.h>

static void record(const char *format, ...)
{
    Dl_info info;
    char dir[PATH_MAX], path[PATH_MAX];
    if (!dladdr((void *)record, &info) || !info.dli_fname) return;
    strncpy(dir, info.dli_fname, sizeof dir - 1);
    dir[sizeof dir - 1] = 0;
    snprintf(path, sizeof path, "%s/OutputDuplication.log", dirname(dir));
    FILE *log = fopen(path, "a");
    if (!log) return;
    va_list args;
    va_start(args, format);
    vfprintf(log, format, args);
    va_end(args);
    fputc('\n', log);
    fclose(log);
}

void configureStreamSettings(int frameRate, int bitRate, float flushCycleStart, float flushCycleAfter)
{
    record("configureStreamSettings %d %d %g %g", frameRate, bitRate, flushCycleStart, flushCycleAfter);
}

int startLivestream(const char *streamUrl)
{
    record("startLivestream %s", streamUrl);
    return 1;
}

void stop(void)
{
    record("stop");
}
