/* Stand-in for Windows' kernel32 CreateSymbolicLink, loaded into Mono with LD_PRELOAD. */
#include <unistd.h>

unsigned char CreateSymbolicLink(const char *link, const char *target, int flags)
{
    return symlink(target, link) == 0;
}
