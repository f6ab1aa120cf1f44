/*
 * Stand-in for kernel32.dll (Windows itself) off Windows, with only what the program calls:
 * QueryPerformanceCounter and QueryPerformanceFrequency on the monotonic clock (WinIOLib's
 * delays), LoadLibrary, GetProcAddress and FreeLibrary on dlopen, dlsym and dlclose (WinIOLib's
 * WinIo driver), and GetPrivateProfileString (AccessIni's fwconfig.ini), with UTF-16 strings.
 */
#include <ctype.h>
#include <dlfcn.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <time.h>

short QueryPerformanceFrequency(int64_t *frequency)
{
    *frequency = 1000000000;
    return 1;
}

short QueryPerformanceCounter(int64_t *count)
{
    struct timespec now;

    clock_gettime(CLOCK_MONOTONIC, &now);
    *count = (int64_t)now.tv_sec * 1000000000 + now.tv_nsec;
    return 1;
}

void *LoadLibrary(const char *name)
{
    return dlopen(name, RTLD_NOW);
}

void *GetProcAddress(void *module, const char *name)
{
    return dlsym(module, name);
}

int FreeLibrary(void *module)
{
    return dlclose(module) == 0;
}

/* UTF-16 to UTF-8, characters of the Basic Multilingual Plane. */
static char *ToUtf8(const uint16_t *text)
{
    size_t n = 0, i;
    char *out;

    while (text[n] != 0)
        n++;
    out = malloc(n * 3 + 1);
    for (i = 0, n = 0; text[i] != 0; i++)
    {
        uint16_t c = text[i];

        if (c < 0x80)
            out[n++] = (char)c;
        else if (c < 0x800)
        {
            out[n++] = (char)(0xC0 | c >> 6);
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
        else
        {
            out[n++] = (char)(0xE0 | c >> 12);
            out[n++] = (char)(0x80 | (c >> 6 & 0x3F));
            out[n++] = (char)(0x80 | (c & 0x3F));
        }
    }
    out[n] = 0;
    return out;
}

/* UTF-8 to UTF-16 into a buffer of size characters, cut to size - 1 and ended with a NUL. */
static int ToUtf16(const char *text, uint16_t *out, int size)
{
    const unsigned char *p = (const unsigned char *)text;
    int n = 0;

    while (*p != 0 && n < size - 1)
    {
        if (*p < 0x80)
            out[n++] = *p++;
        else if ((*p & 0xE0) == 0xC0 && p[1] != 0)
        {
            out[n++] = (uint16_t)((p[0] & 0x1F) << 6 | (p[1] & 0x3F));
            p += 2;
        }
        else if ((*p & 0xF0) == 0xE0 && p[1] != 0 && p[2] != 0)
        {
            out[n++] = (uint16_t)((p[0] & 0x0F) << 12 | (p[1] & 0x3F) << 6 | (p[2] & 0x3F));
            p += 3;
        }
        else
            p++;
    }
    if (size > 0)
        out[n] = 0;
    return n;
}

static char *Trim(char *text)
{
    char *end = text + strlen(text);

    while (isspace((unsigned char)*text))
        text++;
    while (end > text && isspace((unsigned char)end[-1]))
        *--end = 0;
    return text;
}

int GetPrivateProfileString(const uint16_t *section, const uint16_t *key, const uint16_t *def, uint16_t *retVal, int size, const uint16_t *filePath)
{
    char *wantSection = ToUtf8(section), *wantKey = ToUtf8(key), *path = ToUtf8(filePath);
    char line[4096], *value = NULL, *p;
    int inSection = 0, copied;
    FILE *f;

    for (p = path; *p != 0; p++)
    {
        if (*p == '\\')
            *p = '/';
    }
    if ((f = fopen(path, "r")) != NULL)
    {
        while (value == NULL && fgets(line, sizeof line, f) != NULL)
        {
            char *text = Trim(line), *equals;

            if (*text == '[' && (p = strchr(text, ']')) != NULL)
            {
                *p = 0;
                inSection = strcasecmp(Trim(text + 1), wantSection) == 0;
            }
            else if (inSection && (equals = strchr(text, '=')) != NULL)
            {
                *equals = 0;
                if (strcasecmp(Trim(text), wantKey) == 0)
                    value = Trim(equals + 1);
            }
        }
        fclose(f);
    }
    if (value != NULL)
        copied = ToUtf16(value, retVal, size);
    else
    {
        char *fallback = ToUtf8(def != NULL ? def : (const uint16_t *)u"");

        copied = ToUtf16(fallback, retVal, size);
        free(fallback);
    }
    free(wantSection);
    free(wantKey);
    free(path);
    return copied;
}
