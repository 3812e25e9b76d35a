/* Stand-in for the Windows sign-in service on Linux: advapi32 LogonUser and kernel32 CloseHandle.
   Built by gcc into libadvapi32.so and libkernel32.so beside the built assemblies, where Mono
   finds them for "advapi32.dll" and "kernel32.dll". LogonUser takes the user name as a local
   account and hands back its uid as the token, which Mono's WindowsIdentity takes as a uid;
   the password is not checked. An unknown name and root (uid 0, the "not signed in" token)
   are refused. CloseHandle has nothing to free. */
#include <pwd.h>
#include <stddef.h>
#include <stdint.h>

int LogonUser(const char *user, const char *domain, const char *password,
              int logonType, int logonProvider, intptr_t *token)
{
    struct passwd *account = getpwnam(user);
    if (account == NULL || account->pw_uid == 0)
        return 0;
    *token = (intptr_t)account->pw_uid;
    return 1;
}

int CloseHandle(intptr_t handle)
{
    return 1;
}
