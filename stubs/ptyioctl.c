/*
 * 替身：空调制解调器线缆（null-modem）。
 * Mono 6.8 的 SerialPort.Open 在伪终端上调用 TIOCMGET/TIOCMSET/TIOCMBIS/TIOCMBIC，内核返回 ENOTTY。
 * 本库由 LD_PRELOAD 载入：真实调用以 ENOTTY 失败时，这四个 ioctl 视为成功（TIOCMGET 报告 0）。
 * 由 tests/run.sh 用 gcc 构建，不提交二进制。
 */
#define _GNU_SOURCE
#include <dlfcn.h>
#include <errno.h>
#include <stdarg.h>
#include <sys/ioctl.h>

int ioctl(int fd, unsigned long request, ...)
{
    static int (*real_ioctl)(int, unsigned long, ...);
    va_list ap;
    va_start(ap, request);
    void *arg = va_arg(ap, void *);
    va_end(ap);
    if (!real_ioctl)
        real_ioctl = (int (*)(int, unsigned long, ...))dlsym(RTLD_NEXT, "ioctl");
    int result = real_ioctl(fd, request, arg);
    if (result == -1 && errno == ENOTTY
        && (request == TIOCMGET || request == TIOCMSET || request == TIOCMBIS || request == TIOCMBIC))
    {
        if (request == TIOCMGET && arg)
            *(int *)arg = 0;
        errno = 0;
        return 0;
    }
    return result;
}
