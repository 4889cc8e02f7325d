/*
 * Stand-in for Windows' file dialog library comdlg32, which Linux does not have.
 * It is not a dialog: GetOpenFileName answers with the file named by the environment variable
 * PICK_FILE, as if a person had picked it (its path written as UTF-16 into lpstrFile, within nMaxFile).
 * When PICK_FILE is unset or empty, or names no file (OFN_FILEMUSTEXIST), it answers FALSE, as a
 * cancelled dialog does. Built by IXDATOR.Ui's project with the machine's C compiler.
 */
#include <stdint.h>
#include <stdlib.h>
#include <sys/stat.h>

#define OFN_FILEMUSTEXIST 0x00001000

/* OPENFILENAMEW, laid out as FilePickerStatic.OpenFileName passes it. */
typedef struct open_file_name {
    int32_t lStructSize;
    void *hwndOwner, *hInstance;
    const uint16_t *lpstrFilter;
    uint16_t *lpstrCustomFilter;
    int32_t nMaxCustFilter, nFilterIndex;
    uint16_t *lpstrFile;
    int32_t nMaxFile;
    uint16_t *lpstrFileTitle;
    int32_t nMaxFileTitle;
    const uint16_t *lpstrInitialDir, *lpstrTitle;
    int32_t Flags;
    int16_t nFileOffset, nFileExtension;
    const uint16_t *lpstrDefExt;
    void *lCustData, *lpfnHook;
    const uint16_t *lpTemplateName;
    void *pvReserved;
    int32_t dwReserved, FlagsEx;
} open_file_name;

int32_t GetOpenFileName(open_file_name *ofn)
{
    const unsigned char *path = (const unsigned char *)getenv("PICK_FILE");
    struct stat st;
    if (!path || !*path || !ofn->lpstrFile)
        return 0;
    if ((ofn->Flags & OFN_FILEMUSTEXIST) && (stat((const char *)path, &st) != 0 || S_ISDIR(st.st_mode)))
        return 0;

    /* The path's UTF-8, decoded to code points and written as UTF-16, with room left for the terminating zero. */
    int32_t n = 0;
    for (const unsigned char *p = path; *p;) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more)
            c &= 0x3F >> more;
        for (; more && (*p & 0xC0) == 0x80; more--)
            c = (c << 6) | (*p++ & 0x3F);
        if (c >= 0x10000) {
            if (n + 2 >= ofn->nMaxFile)
                return 0;
            c -= 0x10000;
            ofn->lpstrFile[n++] = (uint16_t)(0xD800 | (c >> 10));
            ofn->lpstrFile[n++] = (uint16_t)(0xDC00 | (c & 0x3FF));
        } else {
            if (n + 1 >= ofn->nMaxFile)
                return 0;
            ofn->lpstrFile[n++] = (uint16_t)c;
        }
    }
    ofn->lpstrFile[n] = 0;
    return 1;
}
