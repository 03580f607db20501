/* Stand-in for explorer.exe, the Windows shell process that the main window's "restart Explorer"
 * ends and starts again. It does nothing and runs until it is ended. */
#include <unistd.h>

int main(void)
{
    for (;;) pause();
}
