/* Stand-in for Windows' user32.dll on this machine (built as libuser32.so), not Windows: the calls
 * ButterScroll makes. SystemParametersInfoW keeps the wheel scroll lines and mouse speed in a small
 * state file ($USER32_STATE, else $HOME/.user32_state), as Windows keeps them in the user profile;
 * hotkeys are kept per window and id, and a second registration of the same pair fails as on Windows.
 * There is no foreground window to report. */
#include <stdio.h>
#include <stdlib.h>
#include <stdint.h>

#define SPI_GETWHEELSCROLLLINES 0x0068
#define SPI_SETWHEELSCROLLLINES 0x0069
#define SPI_GETMOUSESPEED 0x0070
#define SPI_SETMOUSESPEED 0x0071

static void state_path(char *buf, size_t size)
{
    const char *path = getenv("USER32_STATE");
    if (path)
        snprintf(buf, size, "%s", path);
    else
        snprintf(buf, size, "%s/.user32_state", getenv("HOME") ? getenv("HOME") : ".");
}

/* Windows' defaults until something is set. */
static void load(int *lines, int *speed)
{
    char path[4096];
    state_path(path, sizeof path);
    *lines = 3;
    *speed = 10;
    FILE *f = fopen(path, "r");
    if (f) {
        if (fscanf(f, "%d %d", lines, speed) != 2) {
            *lines = 3;
            *speed = 10;
        }
        fclose(f);
    }
}

static int save(int lines, int speed)
{
    char path[4096];
    state_path(path, sizeof path);
    FILE *f = fopen(path, "w");
    if (!f)
        return 0;
    fprintf(f, "%d %d\n", lines, speed);
    fclose(f);
    return 1;
}

int SystemParametersInfoW(unsigned action, unsigned ui_param, void *pv_param, unsigned win_ini)
{
    int lines, speed;
    (void)win_ini;
    load(&lines, &speed);
    switch (action) {
    case SPI_GETWHEELSCROLLLINES:
        *(int *)pv_param = lines;
        return 1;
    case SPI_GETMOUSESPEED:
        *(int *)pv_param = speed;
        return 1;
    case SPI_SETWHEELSCROLLLINES:
        return save((int)ui_param, speed);
    case SPI_SETMOUSESPEED:
        if ((intptr_t)pv_param < 1 || (intptr_t)pv_param > 20)
            return 0;
        return save(lines, (int)(intptr_t)pv_param);
    default:
        return 0;
    }
}

#define MAX_HOTKEYS 256
static struct { void *hwnd; int id; int used; } hotkeys[MAX_HOTKEYS];

int RegisterHotKey(void *hwnd, int id, unsigned modifiers, unsigned vk)
{
    int free_slot = -1;
    (void)modifiers;
    (void)vk;
    for (int i = 0; i < MAX_HOTKEYS; i++) {
        if (hotkeys[i].used && hotkeys[i].hwnd == hwnd && hotkeys[i].id == id)
            return 0;
        if (!hotkeys[i].used && free_slot < 0)
            free_slot = i;
    }
    if (free_slot < 0)
        return 0;
    hotkeys[free_slot].hwnd = hwnd;
    hotkeys[free_slot].id = id;
    hotkeys[free_slot].used = 1;
    return 1;
}

int UnregisterHotKey(void *hwnd, int id)
{
    for (int i = 0; i < MAX_HOTKEYS; i++) {
        if (hotkeys[i].used && hotkeys[i].hwnd == hwnd && hotkeys[i].id == id) {
            hotkeys[i].used = 0;
            return 1;
        }
    }
    return 0;
}

void *GetForegroundWindow(void)
{
    return NULL;
}

int GetWindowRect(void *hwnd, int *rect)
{
    (void)hwnd;
    (void)rect;
    return 0;
}
