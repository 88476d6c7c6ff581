/*
 * Stand-in for the native ReceiverShim helper (the domain password change, a call to the domain's
 * server that is not rebuilt here). DomainChangePassword changes the password of user/domain in the
 * accounts file named by the environment variable STORE_ACCOUNTS, the file the store-server
 * stand-in checks: one account a line, "user<TAB>domain<TAB>password". Strings arrive as UTF-16;
 * the result is a ChangePasswordResult number.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

enum { Success = 0, ErrorOldPasswordInvalid = 1, ErrorNewPasswordInvalid = 2, ErrorOperationFailed = 3 };

static char *utf8(const uint16_t *s)
{
    size_t n = 0, i;
    char *out, *p;
    while (s && s[n]) n++;
    out = p = malloc(n * 3 + 1);
    for (i = 0; i < n; i++) {
        uint32_t c = s[i];
        if (c >= 0xD800 && c < 0xDC00 && i + 1 < n && s[i + 1] >= 0xDC00 && s[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (s[++i] - 0xDC00);
        if (c < 0x80) {
            *p++ = (char)c;
        } else if (c < 0x800) {
            *p++ = (char)(0xC0 | c >> 6);
            *p++ = (char)(0x80 | (c & 0x3F));
        } else if (c < 0x10000) {
            *p++ = (char)(0xE0 | c >> 12);
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        } else {
            *p++ = (char)(0xF0 | c >> 18);
            *p++ = (char)(0x80 | ((c >> 12) & 0x3F));
            *p++ = (char)(0x80 | ((c >> 6) & 0x3F));
            *p++ = (char)(0x80 | (c & 0x3F));
        }
    }
    *p = 0;
    return out;
}

static unsigned int change(const char *path, const char *user, const char *domain, const char *oldpw, const char *newpw)
{
    FILE *f = fopen(path, "r");
    char line[1024], *out = NULL;
    size_t size = 0;
    FILE *mem;
    unsigned int result = ErrorOldPasswordInvalid;

    if (!f)
        return ErrorOperationFailed;
    mem = open_memstream(&out, &size);
    while (fgets(line, sizeof line, f)) {
        char copy[1024], *u, *d, *pw, *save;
        strcpy(copy, line);
        u = strtok_r(copy, "\t\r\n", &save);
        d = strtok_r(NULL, "\t\r\n", &save);
        pw = strtok_r(NULL, "\r\n", &save);
        if (u && d && strcasecmp(u, user) == 0 && strcasecmp(d, domain) == 0) {
            if (strcmp(pw ? pw : "", oldpw) != 0) {
                result = ErrorOldPasswordInvalid;
            } else if (*newpw == 0) {
                result = ErrorNewPasswordInvalid;
            } else {
                result = Success;
                fprintf(mem, "%s\t%s\t%s\n", u, d, newpw);
                continue;
            }
        }
        fputs(line, mem);
    }
    fclose(f);
    fclose(mem);
    if (result == Success) {
        f = fopen(path, "w");
        if (!f || fputs(out, f) < 0)
            result = ErrorOperationFailed;
        if (f && fclose(f) != 0)
            result = ErrorOperationFailed;
    }
    free(out);
    return result;
}

unsigned int DomainChangePassword(const uint16_t *userName, const uint16_t *domainName,
                                  const uint16_t *oldPassword, const uint16_t *newPassword)
{
    const char *path = getenv("STORE_ACCOUNTS");
    char *user = utf8(userName), *domain = utf8(domainName), *oldpw = utf8(oldPassword), *newpw = utf8(newPassword);
    unsigned int result = path ? change(path, user, domain, oldpw, newpw) : ErrorOperationFailed;
    memset(oldpw, 0, strlen(oldpw));
    memset(newpw, 0, strlen(newpw));
    free(user);
    free(domain);
    free(oldpw);
    free(newpw);
    return result;
}
