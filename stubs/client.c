/* Stand-in for the game client (Globals.BinaryName, started by the patcher and by config.exe).
 * It appends its working folder and arguments to client-started.txt in its working folder, then
 * stays running for CLIENT_SECONDS seconds (30 when unset), so that the tools see it running. */
#include <stdio.h>
#include <stdlib.h>
#include <unistd.h>

int main(int argc, char **argv) {
    char cwd[4096];
    const char *seconds = getenv("CLIENT_SECONDS");
    FILE *log = fopen("client-started.txt", "a");
    if (!log || !getcwd(cwd, sizeof cwd)) return 1;
    fprintf(log, "%s", cwd);
    for (int i = 1; i < argc; i++) fprintf(log, " %s", argv[i]);
    fprintf(log, "\n");
    fclose(log);
    sleep(seconds ? (unsigned)atoi(seconds) : 30);
    return 0;
}
