/*
 * Stand-in for kernel32's AttachConsole on systems other than Windows: the process already writes to its
 * parent's terminal here, so attaching always succeeds.
 */
int AttachConsole(int processId) { (void)processId; return 1; }
