/* Stand-in for the Windows desktop window manager (dwmapi.dll) on machines without it: Mono loads this
   libdwmapi.so from the application's folder. X11 draws the title bar itself, so an attribute changes nothing. */
int DwmSetWindowAttribute(void *window, int attribute, const void *value, int size)
{
    return 0;
}
