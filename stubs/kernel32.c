/*
 * 替身：操作系统时钟（Windows Kernel32.dll 的 SetLocalTime，CN 1015 设置站点时间）。
 * App.config 的 dllmap 把 Kernel32.dll 指向本库 libKernel32.so；不修改机器时钟，
 * 只报告请求的时间：写一行 "SetLocalTime yyyy-MM-dd HH:mm:ss" 到环境变量 KERNEL32_CLOCK
 * 指定的文件（追加），未设置时写到标准输出。返回 TRUE。
 * 由 tests/run.sh 用 gcc 构建到 build/，不提交二进制。
 */
#include <stdio.h>
#include <stdlib.h>

typedef struct
{
    unsigned short wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
} SYSTEMTIME;

int SetLocalTime(const SYSTEMTIME *t)
{
    const char *path = getenv("KERNEL32_CLOCK");
    FILE *f = path ? fopen(path, "a") : stdout;
    if (!f)
        return 0;
    fprintf(f, "SetLocalTime %04u-%02u-%02u %02u:%02u:%02u\n",
            t->wYear, t->wMonth, t->wDay, t->wHour, t->wMinute, t->wSecond);
    if (path)
        fclose(f);
    else
        fflush(f);
    return 1;
}
