/* Stand-in for Windows' voice typing: Windows opens its voice typing panel on Win+H, which
 * MemoEditForm sends through user32's keybd_event. This is not user32 and starts no voice
 * typing; built as libuser32.so it takes the one function the program calls and reports each
 * key event on standard error, so the key sequence the program sends can be seen. */
#include <stdint.h>
#include <stdio.h>

#define KEYEVENTF_KEYUP 0x0002

static const char *key_name(unsigned char vk)
{
    switch (vk) {
    case 0x5B: return "Win";
    case 0x48: return "H";
    default: return "key";
    }
}

void keybd_event(unsigned char vk, unsigned char scan, uint32_t flags, uintptr_t extra_info)
{
    (void)scan;
    (void)extra_info;
    fprintf(stderr, "keybd_event: %s (0x%02X) %s\n", key_name(vk), vk,
            (flags & KEYEVENTF_KEYUP) ? "up" : "down");
    fflush(stderr);
}
