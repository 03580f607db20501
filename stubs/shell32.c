/*
 * Stand-in for the Windows shell API (shell32.dll) that Known calls through DllImport, built as
 * libshell32.so for Mono. SHGetKnownFolderPath answers the user profile (USERPROFILE, else HOME)
 * for the profile id and, for each of the eleven folders of Known.Create, the path last set for
 * it, else the profile joined with the folder's default name; any other id gets an error HRESULT.
 * SHSetKnownFolderPath records the path as a line "ID<TAB>path" appended to one text file,
 * SHELL32_STUB_STATE, else ~/.shell32-known-folders, so the last line of an id wins.
 * SHChangeNotify does nothing. Paths cross as UTF-16 and are kept as UTF-8.
 */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } GUID;

#define NOT_FOUND ((int)0x80070002)
#define FAIL ((int)0x80004005)

static const char *folders[][2] = {
    {"5E6C858F-0E22-4760-9AFE-EA3317B67173", ""},
    {"B4BFCC3A-DB2C-424C-B029-7FE99A87C641", "Desktop"},
    {"374DE290-123F-4565-9164-39C4925E467B", "Downloads"},
    {"FDD39AD0-238F-46AF-ADB4-6C85480369C7", "Documents"},
    {"33E28130-4E1E-4676-835A-98395C3BC3BB", "Pictures"},
    {"4BD8D571-6D19-48D3-BE97-422220080E43", "Music"},
    {"18989B1D-99B5-455B-841C-AB7C74E4DDFC", "Videos"},
    {"1777F761-68AD-4D8A-87BD-30B759FA33DD", "Favorites"},
    {"BFB9D5E0-C6A9-404C-B2B2-AE6DB6AF4968", "Links"},
    {"56784854-C6CB-462B-8169-88E350ACB882", "Contacts"},
    {"7D1D3A04-DEBB-4115-95CF-2F29DA2920DA", "Searches"},
    {"4C5C32FF-BB9D-43B0-B5B4-2D72E54EAAA4", "Saved Games"},
};

/* Index of the id in folders (0 is the profile), or -1; key gets the id as text. */
static int lookup(const GUID *g, char *key)
{
    sprintf(key, "%08X-%04X-%04X-%02X%02X-%02X%02X%02X%02X%02X%02X", g->d1, g->d2, g->d3,
            g->d4[0], g->d4[1], g->d4[2], g->d4[3], g->d4[4], g->d4[5], g->d4[6], g->d4[7]);
    for (int i = 0; i < (int)(sizeof folders / sizeof folders[0]); i++)
        if (!strcasecmp(key, folders[i][0])) return i;
    return -1;
}

static const char *state(void)
{
    static char path[4096];
    const char *e = getenv("SHELL32_STUB_STATE"), *home = getenv("HOME");
    if (e && *e) return e;
    snprintf(path, sizeof path, "%s/.shell32-known-folders", home ? home : ".");
    return path;
}

/* Converts with iconv into a zeroed buffer of malloc, which keeps the terminator. */
static char *convert(const char *to, const char *from, const char *in, size_t len)
{
    size_t cap = len * 2 + 4, left = cap;
    char *out = calloc(cap, 1), *o = out, *i = (char *)in;
    iconv_t cd = iconv_open(to, from);
    iconv(cd, &i, &len, &o, &left);
    iconv_close(cd);
    return out;
}

int SHGetKnownFolderPath(const GUID *id, uint32_t flags, void *token, char **path)
{
    char key[40], line[4096], found[4096];
    const char *profile = getenv("USERPROFILE");
    int k = lookup(id, key);
    *path = NULL;
    if (k < 0) return NOT_FOUND;
    if (!profile || !*profile) profile = getenv("HOME");
    snprintf(found, sizeof found, "%s%s%s", profile ? profile : "", k ? "/" : "", folders[k][1]);
    FILE *f = k ? fopen(state(), "r") : NULL;
    while (f && fgets(line, sizeof line, f))
        if (!strncasecmp(line, key, 36) && line[36] == '\t')
        {
            line[strcspn(line, "\n")] = 0;
            strcpy(found, line + 37);
        }
    if (f) fclose(f);
    *path = convert("UTF-16LE", "UTF-8", found, strlen(found));
    return 0;
}

int SHSetKnownFolderPath(const GUID *id, uint32_t flags, void *token, const uint16_t *path)
{
    char key[40];
    size_t len = 0;
    if (lookup(id, key) <= 0) return NOT_FOUND;
    while (path[len]) len++;
    FILE *f = fopen(state(), "a");
    if (!f) return FAIL;
    char *utf8 = convert("UTF-8", "UTF-16LE", (const char *)path, len * 2);
    fprintf(f, "%s\t%s\n", key, utf8);
    free(utf8);
    return fclose(f) ? FAIL : 0;
}

void SHChangeNotify(int ev, uint32_t flags, void *a, void *b) {}
