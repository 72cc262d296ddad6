#!/bin/sh
# Lays out a plain stand-in of the Windows CE device at the root, where Mono with
# MONO_IOMAP=all finds the code's backslash paths. Run as root. Each run starts a fresh flash disk.
set -e
stubs=$(cd "$(dirname "$0")" && pwd)
mkdir -p /windows
install -m 755 "$stubs/wceload.sh" /windows/wceload.exe
gcc -shared -fPIC -o /windows/libCoredll.so "$stubs/coredll.c"
# The flash disk; the code also names it \ffsdisk, and CE paths ignore case.
rm -rf /FFSDISK /ffsdisk
mkdir -p /FFSDISK/WR50_LOADER /FFSDISK/WR50_Firmware
ln -s /FFSDISK /ffsdisk
# HKLM\init, the registry key a CE device always has, in Mono's machine registry.
rm -rf /etc/mono/registry/LocalMachine/init
mkdir -p /etc/mono/registry/LocalMachine/init
