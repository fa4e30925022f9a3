/* Stand-in for Windows kernel32.dll: only GetModuleHandleW, which DorraVik imports. Not Windows. */
#include <stdint.h>
#include "standin.h"

/* NULL names the process itself; no other module is known. */
EXPORT void *GetModuleHandleW(const uint16_t *name) { return name ? 0 : (void *)(intptr_t)0x400000; }
