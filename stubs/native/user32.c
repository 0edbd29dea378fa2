/* Stand-in for the user32.dll calls that tiMngr makes, built as libuser32.so for Mono.
 * There are no Windows windows here: FindWindow finds none and SendMessage to no window does
 * nothing. RegisterWindowMessage gives each name its own id from 0xC000 up, the same id again
 * for the same name, as Windows does. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

#define MAX_MESSAGES 256

static char *names[MAX_MESSAGES];
static unsigned int count;

unsigned int RegisterWindowMessage(const char *name)
{
    unsigned int i;
    if (name == NULL || *name == 0)
        return 0;
    for (i = 0; i < count; i++)
        if (strcmp(names[i], name) == 0)
            return 0xC000 + i;
    if (count == MAX_MESSAGES)
        return 0;
    names[count] = strdup(name);
    return 0xC000 + count++;
}

intptr_t FindWindow(const char *className, const char *windowName)
{
    (void)className;
    (void)windowName;
    return 0;
}

intptr_t SendMessage(intptr_t hWnd, unsigned int msg, intptr_t wParam, intptr_t lParam)
{
    (void)hWnd;
    (void)msg;
    (void)wParam;
    (void)lParam;
    return 0;
}
