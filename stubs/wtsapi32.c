/* Stand-in for Windows' wtsapi32.dll and for kernel32.dll's WTSGetActiveConsoleSessionId:
 * each call prints one line to standard output and succeeds; a user is at console session 1. */
#include <stdio.h>

int WTSGetActiveConsoleSessionId(void)
{
	return 1;
}

/* Each string is printed up to its NUL, with the length in bytes that the service passed for it. */
int WTSSendMessage(void *hServer, int sessionId, const char *pTitle, unsigned titleLength,
	const char *pMessage, unsigned messageLength, unsigned style, unsigned timeout,
	unsigned *pResponse, int bWait)
{
	printf("WTSSendMessage %d %s (%u): %s (%u)\n", sessionId, pTitle, titleLength, pMessage, messageLength);
	fflush(stdout);
	return 1;
}

int WTSDisconnectSession(void *hServer, int sessionId, int bWait)
{
	printf("WTSDisconnectSession %d\n", sessionId);
	fflush(stdout);
	return 1;
}

int WTSLogoffSession(void *hServer, int sessionId, int bWait)
{
	printf("WTSLogoffSession %d\n", sessionId);
	fflush(stdout);
	return 1;
}
