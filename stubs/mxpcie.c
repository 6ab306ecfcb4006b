/* Stand-in for the PCIe card's driver library mxpcie.dll: no machine here has the card.
 * It acts as a card with 4 slots, 0 to 3, all powered off at first. The slots' state is kept
 * in the file that MXPCIE_STATE names (default mxpcie.state in the working directory), so a
 * later run reads what an earlier run set.
 * Build: gcc -shared -fPIC -o stubs/mxpcie.dll.so stubs/mxpcie.c */
#include <stdio.h>
#include <stdlib.h>
#include <time.h>

#define SLOT_COUNT 4

static const char *state_path(void)
{
    const char *path = getenv("MXPCIE_STATE");
    return path && *path ? path : "mxpcie.state";
}

static void load_state(char slots[SLOT_COUNT])
{
    FILE *file = fopen(state_path(), "rb");
    int i;
    for (i = 0; i < SLOT_COUNT; i++)
        slots[i] = '0';
    if (file)
    {
        fread(slots, 1, SLOT_COUNT, file);
        fclose(file);
    }
}

int GetPCIESlotStatus(int port)
{
    char slots[SLOT_COUNT];
    if (port < 0 || port >= SLOT_COUNT)
        return -1;
    load_state(slots);
    return slots[port] == '1' ? 1 : 0;
}

int SetPCIESlotStatus(int port, int mode)
{
    char slots[SLOT_COUNT];
    FILE *file;
    if (port < 0 || port >= SLOT_COUNT || (mode != 0 && mode != 1))
        return -1;
    load_state(slots);
    slots[port] = mode ? '1' : '0';
    file = fopen(state_path(), "wb");
    if (!file)
        return -1;
    fwrite(slots, 1, SLOT_COUNT, file);
    fclose(file);
    return 0;
}

int SetPCIESlotStatusWithReset(int port, int mode, int time)
{
    struct timespec wait;
    if (time < 0)
        return -1;
    wait.tv_sec = time / 1000;
    wait.tv_nsec = (long)(time % 1000) * 1000000L;
    nanosleep(&wait, NULL);
    return SetPCIESlotStatus(port, mode);
}
