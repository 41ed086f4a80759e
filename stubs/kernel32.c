/* A stand-in for the console calls of kernel32.dll, so that Helper runs under Mono. The console's
 * Ctrl+C is SIGINT: attaching remembers a running process, and the Ctrl+C event signals it. */
#include <signal.h>

static int attached;

int AttachConsole(unsigned int pid) {
	if (kill((int)pid, 0) != 0) return 0;
	attached = (int)pid;
	return 1;
}

int FreeConsole(void) { attached = 0; return 1; }

int SetConsoleCtrlHandler(void *handler, int add) {
	signal(SIGINT, add ? SIG_IGN : SIG_DFL);
	return 1;
}

int GenerateConsoleCtrlEvent(unsigned int ctrlEvent, unsigned int groupId) {
	return attached > 0 && kill(attached, SIGINT) == 0;
}
