/* Stand-in for the user32.dll calls that Programa.cs makes, built as libuser32.so for Mono.
   They answer and do nothing: there is no window manager drag here. */
#include <stdint.h>
int ReleaseCapture(void) { return 1; }
intptr_t SendMessage(intptr_t h, int msg, int w, int l) { return 0; }
