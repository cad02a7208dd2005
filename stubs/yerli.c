/* Stand-in for the Win32 and d3d11 calls of src/Yerli.cs on Linux (kernel32/user32/d3d11.dll.so):
   numbered handles, a window is the file "pencere-<hwnd>", one monitor with handle 1. */
#include <errno.h>
#include <signal.h>
#include <stdio.h>
#include <unistd.h>

typedef long H;
typedef struct { int x, y; } Nokta;
static H son = 0x100;

static H yeni(void) { return __atomic_add_fetch(&son, 4, __ATOMIC_SEQ_CST); }

/* Yalnız çalışan bir süreç açılır. */
H OpenProcess(unsigned yetki, int miras, unsigned kimlik)
{
    return kimlik && (kill((pid_t)kimlik, 0) == 0 || errno == EPERM) ? yeni() : 0;
}

H GetCurrentProcess(void) { return -1; }

/* Hedef süreç yoksa (CLOSE_SOURCE ile) yalnız kapatılır. */
int DuplicateHandle(H kaynak, H h, H hedef, H *kopya, unsigned yetki, int miras, unsigned ayar)
{
    *kopya = hedef ? yeni() : 0;
    return 1;
}

int CloseHandle(H h) { return 1; }

int IsWindow(H h)
{
    char ad[40];
    snprintf(ad, sizeof ad, "pencere-%ld", h);
    return access(ad, F_OK) == 0;
}

H MonitorFromPoint(Nokta n, unsigned varsayilan) { return 1; }

int SetProcessDpiAwarenessContext(H baglam) { return 1; }

/* The WinRT device of the stand-in is the DXGI device itself. */
int CreateDirect3D11DeviceFromDXGIDevice(H dxgi, H *aygit)
{
    *aygit = dxgi;
    return 0;
}
