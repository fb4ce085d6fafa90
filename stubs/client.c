/* Stand-in for an installed client (client_qrmaster.exe, client_tordenex.exe, client_agent.exe): native, so
   that its process bears its own name; it appends "<its file name> started" to clients.log and runs on a while. */
#include <stdio.h>
#include <string.h>
#include <unistd.h>

int main(int argc, char **argv) {
    const char *name = strrchr(argv[0], '/') ? strrchr(argv[0], '/') + 1 : argv[0];
    FILE *log = fopen("clients.log", "a");
    fprintf(log, "%s started\n", name);
    fclose(log);
    sleep(300);
    return 0;
}
