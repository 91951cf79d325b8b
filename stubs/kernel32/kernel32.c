/*
 * Stand-in for the one kernel32.dll call the GUI's installer and driver verbs make first
 * (AttachConsole), used to run the GUI on a machine without Windows (stubs/start).
 * .NET on Linux loads [DllImport("kernel32.dll")] as kernel32.dll.so from LD_LIBRARY_PATH.
 * Build: cc -shared -fPIC -o kernel32.dll.so kernel32.c
 */
#include <unistd.h>

/* Windows answers TRUE when the process now writes to its parent's console. Here the process
 * already writes wherever its parent pointed stdout: 1 when that is a terminal, else 0. */
int AttachConsole(int pid)
{
    (void)pid;
    return isatty(STDOUT_FILENO) ? 1 : 0;
}
