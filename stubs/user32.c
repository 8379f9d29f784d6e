/* Stand-in for Windows' user32 AnimateWindow, which is not on this machine: it only returns true. */
int AnimateWindow(void *hwnd, int time, int flags)
{
    return 1;
}
