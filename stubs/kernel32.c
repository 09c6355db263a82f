/* Small working replacement for the one OS call that the add-in imports from "kernel32":
 * GetPrivateProfileString, which reads a value from an INI file. Built into libkernel32.so. */
#include <ctype.h>
#include <stdio.h>
#include <string.h>
#include <strings.h>

static char *trim(char *s)
{
    char *end;
    while (isspace((unsigned char)*s))
        s++;
    end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1]))
        *--end = '\0';
    return s;
}

static int copy_out(const char *value, char *buffer, int size)
{
    int count;
    if (buffer == NULL || size <= 0)
        return 0;
    count = (int)strlen(value);
    if (count > size - 1)
        count = size - 1;
    memcpy(buffer, value, (size_t)count);
    buffer[count] = '\0';
    return count;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *buffer, int size, const char *file)
{
    char line[4096];
    int in_section = 0;
    FILE *f = file ? fopen(file, "r") : NULL;
    const char *fallback = def ? def : "";

    if (f == NULL)
        return copy_out(fallback, buffer, size);

    while (fgets(line, sizeof line, f) != NULL) {
        char *text = trim(line);
        char *eq;
        if (*text == '[') {
            char *close = strchr(text, ']');
            if (close != NULL) {
                *close = '\0';
                in_section = strcasecmp(trim(text + 1), section) == 0;
            }
            continue;
        }
        eq = strchr(text, '=');
        if (!in_section || eq == NULL)
            continue;
        *eq = '\0';
        if (strcasecmp(trim(text), key) == 0) {
            int count = copy_out(trim(eq + 1), buffer, size);
            fclose(f);
            return count;
        }
    }
    fclose(f);
    return copy_out(fallback, buffer, size);
}
