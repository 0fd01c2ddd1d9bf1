/* Stand-in for the Windows desktop (user32.dll): Mono loads it as libuser32.so.
   SystemParametersInfo prints the call (action, path, flags) and reports success. */
#include <stdio.h>

int SystemParametersInfo(int action, int param, const char *path, int flags)
{
	printf("SystemParametersInfo action %d param %d path %s flags %d\n", action, param, path ? path : "(null)", flags);
	fflush(stdout);
	return 1;
}
