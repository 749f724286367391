/* Stand-in for the three kernel32.dll calls the launcher makes (Mono on Linux has no kernel32).
 * Built as libkernel32stub.so and mapped by the dllmap in Login.exe.config, which is laid beside
 * Login.exe only for Mono runs. */

/* The Korean Windows ANSI code page, which the installs' Message.dat is written in. */
unsigned int GetACP(void) { return 949; }

/* A process here always has its parent's terminal as stdout/stderr: report a console as present. */
void *GetConsoleWindow(void) { return (void *)1; }

int AttachConsole(int pid) { (void)pid; return 1; }
