/* Stand-in for the Windows logon calls of advapi32.dll (LogonUser) and kernel32.dll (CloseHandle) that the
   impersonators of 015 and 032 make. Windows accounts can't be had here: the one account a logon can give
   is the one the program runs as, so LogonUser hands back its user id, which Mono's WindowsIdentity takes
   as a token on Unix. Built into bin/libadvapi32.so and bin/libkernel32.so by build.sh. */
#include <stdint.h>
#include <unistd.h>

int LogonUser(const char *user, const char *domain, const char *password, int logonType, int provider, intptr_t *token)
{
    *token = (intptr_t)geteuid();
    return 1;
}

int CloseHandle(intptr_t handle)
{
    return 1;
}
