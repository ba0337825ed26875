#!/usr/bin/env bash
# 构建并在 Mono 上启动总体调度系统。数据库为当前目录下的 WaterStation.db（不存在时按 src/db/WaterStation.sql 建立）。
# 用 gcc 构建 stubs/ 中的两个 C 替身：伪终端上的串口（ptyioctl.c）和操作系统时钟（kernel32.c，CN 1015）。
# 标准输入结束或读到一行时停止。
set -euo pipefail
root="$(cd "$(dirname "$0")" && pwd)"
mkdir -p "$root/build"
gcc -shared -fPIC -O2 -o "$root/build/libptyioctl.so" "$root/stubs/ptyioctl.c" -ldl
gcc -shared -fPIC -O2 -o "$root/build/libKernel32.so" "$root/stubs/kernel32.c"
dotnet build "$root/src" -o "$root/build/station" -nologo -v q >&2
LD_PRELOAD="$root/build/libptyioctl.so" LD_LIBRARY_PATH="$root/build" exec mono "$root/build/station/WaterStation.exe"
