/* Stand-in for the two Windows functions that ZapretWindow imports, built off Windows into
   libuser32.so and libdwmapi.so beside the exe. There is no DWM frame and no maximised window
   to ask about, so both answer as a plain window would. */
int DwmSetWindowAttribute(void *window, int attribute, const void *value, int size) { return 0; }
int IsZoomed(void *window) { return 0; }
