/*
 * Stand-in for the few functions of Windows' user32.dll that TrimBoard imports
 * (UI.ReleaseCapture, UI.SendMessage, UI.SetProcessDPIAware, MainForm.WheelFilter's
 * WindowFromPoint and SendMessage). Mono has no user32.dll; build.sh compiles this file into
 * libuser32.so beside TrimBoard.exe, where Mono finds it for "user32.dll".
 * Each function does nothing and returns 0: no window drag by the header, no redraw freeze,
 * no wheel routing to a description box.
 */
#include <stdint.h>

int ReleaseCapture(void) { return 0; }
intptr_t SendMessage(intptr_t h, int msg, intptr_t wp, intptr_t lp) { return 0; }
int SetProcessDPIAware(void) { return 0; }
intptr_t WindowFromPoint(int64_t point) { return 0; }
