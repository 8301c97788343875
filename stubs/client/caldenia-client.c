/*
 * Stand-in for the game client (CaldeniaClient.exe, a Windows program that can't run here).
 * A small native program, so that Mono lists it under its own file name: it appends one
 * line with its arguments and the Qt rendering variables that the updater sets to
 * client-standin.log in its working folder, then stays up until it is closed.
 * Build it as <install>/Runtime/CaldeniaClient.exe (Mono starts "Runtime\CaldeniaClient.exe" there),
 * with a link named "Runtime\CaldeniaClient.exe" beside it for the updater's existence checks.
 */
#include <signal.h>
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

static const char *variables[] = { "QT_OPENGL", "QT_ANGLE_PLATFORM", "QT_QUICK_BACKEND", "QSG_RHI", "QSG_RHI_BACKEND" };

int main(int argc, char **argv)
{
    FILE *log = fopen("client-standin.log", "a");
    if (log == NULL)
        return 1;
    fprintf(log, "started pid=%d args=", (int)getpid());
    for (int i = 1; i < argc; i++)
        fprintf(log, "%s%s", i > 1 ? " " : "", argv[i]);
    for (size_t i = 0; i < sizeof variables / sizeof variables[0]; i++) {
        const char *value = getenv(variables[i]);
        fprintf(log, " %s=%s", variables[i], value ? value : "(unset)");
    }
    fprintf(log, "\n");
    fclose(log);
    for (;;)
        pause();
}
