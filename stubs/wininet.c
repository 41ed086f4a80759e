/* A stand-in for WinINet's InternetSetOption, so that Helper runs under Mono. It checks the
 * per-connection option list that Helper's Apply passes, accepts the change notifications, and
 * stores nothing: Apply's own registry writes are what get and clear-ours read back. */
#include <stddef.h>

typedef struct { int dwOption; union { int dwValue; void *pszValue; long long ftValue; } Value; } Option;
typedef struct { int dwSize; void *pszConnection; int dwOptionCount; int dwOptionError; Option *pOptions; } OptionList;

int InternetSetOption(void *hInternet, int dwOption, void *lpBuffer, int dwBufferLength) {
	if (dwOption == 95 || dwOption == 39 || dwOption == 37) return lpBuffer == NULL;
	if (dwOption != 75 || lpBuffer == NULL || dwBufferLength != (int)sizeof(OptionList)) return 0;
	OptionList *list = lpBuffer;
	if (list->dwSize != dwBufferLength || list->dwOptionCount < 1 || list->pOptions == NULL) return 0;
	for (int i = 0; i < list->dwOptionCount; i++)
		if (list->pOptions[i].dwOption < 1 || list->pOptions[i].dwOption > 5) return 0;
	return 1;
}
