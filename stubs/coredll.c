/* Stand-in for Coredll.dll on the device: only KernelIoControl, the one call install.exe
   makes. It prints the control code in hex (0x0101003C is IOCTL_HAL_REBOOT) and returns 1. */
#include <stdio.h>

unsigned int KernelIoControl(unsigned int code, void *inBuf, unsigned int inSize,
                             void *outBuf, unsigned int outSize, unsigned int *bytesReturned)
{
    printf("KernelIoControl 0x%08X\n", code);
    fflush(stdout);
    return 1;
}
