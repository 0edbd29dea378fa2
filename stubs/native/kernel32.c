/* Stand-in for the global atom calls of kernel32.dll that tiMngr makes, built as libkernel32.so
 * for Mono. Atoms are kept in a table with a use count: adding a string already there gives the
 * same atom and counts up, deleting counts down and frees the slot at zero. As on Windows, string
 * atoms run from 0xC000 and a failed call returns 0. */
#include <stdlib.h>
#include <string.h>

#define MAX_ATOMS 0x3FFF

static char *atoms[MAX_ATOMS];
static unsigned int uses[MAX_ATOMS];

unsigned short GlobalAddAtom(const char *name)
{
    int i, free_slot = -1;
    if (name == NULL || *name == 0 || strlen(name) > 255)
        return 0;
    for (i = 0; i < MAX_ATOMS; i++)
    {
        if (atoms[i] != NULL && strcmp(atoms[i], name) == 0)
        {
            uses[i]++;
            return (unsigned short)(0xC000 + i);
        }
        if (atoms[i] == NULL && free_slot < 0)
            free_slot = i;
    }
    if (free_slot < 0)
        return 0;
    atoms[free_slot] = strdup(name);
    uses[free_slot] = 1;
    return (unsigned short)(0xC000 + free_slot);
}

/* Returns 0 on success and the atom itself when it was not found. */
unsigned short GlobalDeleteAtom(unsigned short atom)
{
    int i = atom - 0xC000;
    if (atom < 0xC000 || i >= MAX_ATOMS || atoms[i] == NULL)
        return atom;
    if (--uses[i] == 0)
    {
        free(atoms[i]);
        atoms[i] = NULL;
    }
    return 0;
}
