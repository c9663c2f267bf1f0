/*
 * STAND-IN for the emulator's player process, HD-Player.exe. The emulator is a host program
 * these machines lack; this native program takes the arguments ARES launches it with
 * (--instance <key>), says which instance it plays, and runs until it is closed or killed.
 * Built by stubs/ares into stubs/build/HD-Player.exe.
 */
#include <stdio.h>
#include <string.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    const char *instance = "(default)";
    for (int i = 1; i + 1 < argc; i++)
        if (strcmp(argv[i], "--instance") == 0) instance = argv[i + 1];
    printf("HD-Player stand-in: playing instance %s (pid %d)\n", instance, (int)getpid());
    fflush(stdout);
    for (;;) pause();
}
