/* Stand-in for the ButterScroll scroll engine (ButterScrollEngine.exe), not the real engine: it does no
 * scrolling. It reads the engine config it is started with (argv[1]), records the arguments and that
 * config in ButterScrollEngine.log beside the config, and stays running until it is killed. */
#include <stdio.h>
#include <string.h>
#include <unistd.h>

int main(int argc, char **argv)
{
    char log_path[4096] = "ButterScrollEngine.log";
    if (argc > 1) {
        const char *slash = strrchr(argv[1], '/');
        if (slash)
            snprintf(log_path, sizeof log_path, "%.*s/ButterScrollEngine.log", (int)(slash - argv[1]), argv[1]);
    }
    FILE *log = fopen(log_path, "w");
    if (log) {
        fprintf(log, "args:");
        for (int i = 1; i < argc; i++)
            fprintf(log, " %s", argv[i]);
        fprintf(log, "\n");
        FILE *config = argc > 1 ? fopen(argv[1], "r") : NULL;
        if (config) {
            char buf[4096];
            size_t n;
            while ((n = fread(buf, 1, sizeof buf, config)) > 0)
                fwrite(buf, 1, n, log);
            fclose(config);
        } else {
            fprintf(log, "no config\n");
        }
        fclose(log);
    }
    for (;;)
        pause();
}
