/* Stand-in for MSVCR100.dll, Microsoft's C runtime, which Linux lacks: the functions that the
   program's DllImports call on job paths. wcslen counts 16-bit characters, as on Windows;
   malloc, free and strlen are the C library's, which this library links and so exports. */
#include <stddef.h>

size_t wcslen(const unsigned short *s)
{
    const unsigned short *p = s;
    while (*p)
        p++;
    return (size_t)(p - s);
}
