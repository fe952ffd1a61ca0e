/*
 * Stand-in for the two INI functions of Windows' kernel32 that IniFile calls, for Linux:
 * GetPrivateProfileString and WritePrivateProfileString. Section and key names match
 * case-insensitively, and spaces around names and values do not count.
 */
#include <ctype.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

#define MAX_LINES 4096
#define MAX_LINE 1024

struct ini { char *lines[MAX_LINES]; int count; };

static char *trim(char *s)
{
    while (isspace((unsigned char)*s)) s++;
    char *end = s + strlen(s);
    while (end > s && isspace((unsigned char)end[-1])) *--end = 0;
    return s;
}

static void load(struct ini *ini, const char *path)
{
    char line[MAX_LINE];
    FILE *f = fopen(path, "r");
    ini->count = 0;
    if (!f) return;
    while (ini->count < MAX_LINES && fgets(line, sizeof line, f)) {
        line[strcspn(line, "\r\n")] = 0;
        ini->lines[ini->count++] = strdup(line);
    }
    fclose(f);
}

static int save_and_free(struct ini *ini, const char *path)
{
    FILE *f = fopen(path, "w");
    for (int i = 0; i < ini->count; i++) {
        if (f) fprintf(f, "%s\r\n", ini->lines[i]);
        free(ini->lines[i]);
    }
    return f && fclose(f) == 0;
}

/* The section's header line is returned in *first; its lines run up to the next header. */
static int find_section(struct ini *ini, const char *section, int *first, int *end)
{
    char buffer[MAX_LINE];
    *first = -1;
    for (int i = 0; i < ini->count; i++) {
        strcpy(buffer, ini->lines[i]);
        char *line = trim(buffer);
        if (*line != '[') continue;
        if (*first >= 0) { *end = i; return 1; }
        char *close = strchr(line, ']');
        if (close) *close = 0;
        if (strcasecmp(trim(line + 1), section) == 0) *first = i;
    }
    *end = ini->count;
    return *first >= 0;
}

/* The line of key inside the section, or -1; *value points into buffer. */
static int find_key(struct ini *ini, int first, int end, const char *key, char *buffer, char **value)
{
    for (int i = first + 1; i < end; i++) {
        strcpy(buffer, ini->lines[i]);
        char *equals = strchr(buffer, '=');
        if (!equals) continue;
        *equals = 0;
        if (strcasecmp(trim(buffer), key) == 0) {
            *value = trim(equals + 1);
            return i;
        }
    }
    return -1;
}

static void remove_lines(struct ini *ini, int from, int to)
{
    for (int i = from; i < to; i++) free(ini->lines[i]);
    memmove(ini->lines + from, ini->lines + to, (ini->count - to) * sizeof ini->lines[0]);
    ini->count -= to - from;
}

static void insert_line(struct ini *ini, int at, char *line)
{
    if (ini->count == MAX_LINES) { free(line); return; }
    memmove(ini->lines + at + 1, ini->lines + at, (ini->count - at) * sizeof ini->lines[0]);
    ini->lines[at] = line;
    ini->count++;
}

int GetPrivateProfileString(const char *section, const char *key, const char *def,
                            char *retVal, int size, const char *filePath)
{
    struct ini ini;
    char buffer[MAX_LINE];
    char *value = NULL;
    int first, end;
    if (!retVal || size <= 0) return 0;
    load(&ini, filePath);
    if (section && key && find_section(&ini, section, &first, &end))
        find_key(&ini, first, end, key, buffer, &value);
    if (!value) value = (char *)(def ? def : "");
    int length = (int)strlen(value) < size - 1 ? (int)strlen(value) : size - 1;
    memcpy(retVal, value, length);
    retVal[length] = 0;
    for (int i = 0; i < ini.count; i++) free(ini.lines[i]);
    return length;
}

/* A NULL key deletes the section, a NULL value the key; otherwise key=value is set. */
long WritePrivateProfileString(const char *section, const char *key, const char *val,
                               const char *filePath)
{
    struct ini ini;
    char buffer[MAX_LINE];
    char *value;
    int first, end, line;
    if (!section || !filePath) return 0;
    load(&ini, filePath);
    int found = find_section(&ini, section, &first, &end);
    if (!key) {
        if (found) remove_lines(&ini, first, end);
    } else if (found && (line = find_key(&ini, first, end, key, buffer, &value)) >= 0) {
        remove_lines(&ini, line, line + 1);
        end--;
    }
    if (key && val) {
        if (!found) {
            snprintf(buffer, sizeof buffer, "[%s]", section);
            insert_line(&ini, ini.count, strdup(buffer));
            end = ini.count;
        }
        snprintf(buffer, sizeof buffer, "%s=%s", key, val);
        insert_line(&ini, end, strdup(buffer));
    }
    return save_and_free(&ini, filePath);
}
