/*
 * Stand-in for Windows' user32.dll, for the one function the setup calls: SetProcessDPIAware,
 * which Mono's own fallback library lacks. Built as libuser32.dll.so; Mono finds it through
 * LD_LIBRARY_PATH. There is no DPI to set here, so it only reports success.
 */
int SetProcessDPIAware(void) { return 1; }
