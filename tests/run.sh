#!/usr/bin/env bash
# 构建 stubs/ 中的 C 替身（不提交二进制），然后运行全部测试
set -euo pipefail
cd "$(dirname "$0")/.."
mkdir -p build
gcc -shared -fPIC -O2 -o build/libptyioctl.so stubs/ptyioctl.c -ldl
gcc -shared -fPIC -O2 -o build/libKernel32.so stubs/kernel32.c
export LD_PRELOAD="$PWD/build/libptyioctl.so"
export LD_LIBRARY_PATH="$PWD/build"
dotnet test tests/WaterStation.Tests "$@"
