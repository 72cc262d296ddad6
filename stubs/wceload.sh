#!/bin/sh
# Stand-in for the device's CAB installer \windows\wceload.exe: it installs nothing,
# prints the arguments it was given and exits 0.
echo "wceload: $*"
exit 0
