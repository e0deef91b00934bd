/*
 * Stand-in for Femtet.exe, the Femtet program, which cannot be had here. It has no window and
 * does no analysis: it only stays running until it is ended. ParametricIF.c keeps what it knows
 * of this Femtet in /tmp/Femtet.<process id>.
 */
#include <stdio.h>
#include <unistd.h>

int main(void)
{
    char state[64];

    /* A state file left by an ended process with the same id is not this Femtet's. */
    snprintf(state, sizeof state, "/tmp/Femtet.%d", (int)getpid());
    remove(state);
    for (;;)
        pause();
}
