/* Stand-in for the native ActiveHelper.dll that LicenseHelper and ActiveHelper call: WriteSn,
 * WriteMcode and WriteActCode each write one field of the licence file in the TPhLicInfo layout
 * (Pack=1: SerialNumber 29 bytes at 0, MachineCode 29 at 29, ActiveCode 36 at 58, UserInfoSize at
 * 94, UserInfo 16384 at 98), creating the file zero-filled when it is missing and keeping the other
 * fields. It checks no key and makes none. */
#include <stdio.h>
#include <string.h>

#define LIC_SIZE 16482
#define ERR_ARGUMENT 1
#define ERR_TOO_LONG 2
#define ERR_FILE 3

/* Writes prefix+text, NUL-padded, into the field at offset; refuses a text that leaves no NUL. */
static int write_field(const char *prefix, const char *text, const char *datFile, long offset, size_t size)
{
    char field[64] = { 0 };
    unsigned char lic[LIC_SIZE] = { 0 };
    if (!text || !datFile) return ERR_ARGUMENT;
    if (strlen(prefix) + strlen(text) >= size) return ERR_TOO_LONG;
    strcpy(field, prefix);
    strcat(field, text);
    FILE *f = fopen(datFile, "rb");
    if (f) {
        fread(lic, 1, LIC_SIZE, f);
        fclose(f);
    }
    memcpy(lic + offset, field, size);
    f = fopen(datFile, "wb");
    if (!f) return ERR_FILE;
    size_t written = fwrite(lic, 1, LIC_SIZE, f);
    return fclose(f) == 0 && written == LIC_SIZE ? 0 : ERR_FILE;
}

/* The serial number goes behind the 0x1b marker that LicenseHelper.GetLicense strips. */
int WriteSn(const char *sn, const char *datFile)
{
    return write_field("\x1b", sn, datFile, 0, 29);
}

int WriteMcode(const char *mcode, const char *datFile)
{
    return write_field("", mcode, datFile, 29, 29);
}

int WriteActCode(const char *actCode, const char *datFile)
{
    return write_field("", actCode, datFile, 58, 36);
}
