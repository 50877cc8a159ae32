/*
 * Stand-in for Windows' wintrust.dll, for running Soporte under Mono. It exports only
 * WinVerifyTrust, the call that Firma.Comprobar makes, and hands the Authenticode check of the
 * file to osslsigncode. The environment variable WINTRUST_CAFILE, where it names a file, stands
 * for the machine's trusted roots (osslsigncode -CAfile).
 */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sys/wait.h>

#define TRUST_E_NOSIGNATURE ((int32_t)0x800B0100)
#define TRUST_E_SUBJECT_NOT_TRUSTED ((int32_t)0x800B0004)

/* The layouts of Firma's WINTRUST_FILE_INFO and WINTRUST_DATA. */
typedef struct
{
    uint32_t cbStruct;
    const uint16_t *pcwszFilePath;
    void *hFile;
    void *pgKnownSubject;
} WINTRUST_FILE_INFO;

typedef struct
{
    uint32_t cbStruct;
    void *pPolicyCallbackData;
    void *pSIPClientData;
    uint32_t dwUIChoice;
    uint32_t fdwRevocationChecks;
    uint32_t dwUnionChoice;
    WINTRUST_FILE_INFO *pFile;
    uint32_t dwStateAction;
    void *hWVTStateData;
    void *pwszURLReference;
    uint32_t dwProvFlags;
    uint32_t dwUIContext;
    void *pSignatureSettings;
} WINTRUST_DATA;

/* UTF-16 to UTF-8; the result is freed by the caller. */
static char *Utf8(const uint16_t *w)
{
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *p = s;
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = 0xC0 | (c >> 6); *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | (c >> 12); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | (c >> 18); *p++ = 0x80 | ((c >> 12) & 0x3F); *p++ = 0x80 | ((c >> 6) & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return s;
}

/* Runs osslsigncode verify on the file and turns its answer into a wintrust result. */
static int32_t Verificar(const char *ruta)
{
    const char *ca = getenv("WINTRUST_CAFILE");
    const char *args[] = { "osslsigncode", "verify", "-in", ruta, NULL, NULL, NULL };
    if (ca && access(ca, R_OK) == 0) { args[4] = "-CAfile"; args[5] = ca; }

    int tubo[2];
    if (pipe(tubo) != 0) return TRUST_E_SUBJECT_NOT_TRUSTED;
    pid_t pid = fork();
    if (pid < 0) { close(tubo[0]); close(tubo[1]); return TRUST_E_SUBJECT_NOT_TRUSTED; }
    if (pid == 0)
    {
        dup2(tubo[1], 1);
        dup2(tubo[1], 2);
        close(tubo[0]);
        close(tubo[1]);
        execvp(args[0], (char *const *)args);
        _exit(127);
    }
    close(tubo[1]);

    /* The whole output is read, so osslsigncode never blocks on a full pipe. */
    size_t len = 0, cap = 4096;
    char *salida = malloc(cap);
    ssize_t r;
    while ((r = read(tubo[0], salida + len, cap - len - 1)) > 0)
    {
        len += (size_t)r;
        if (cap - len < 2) salida = realloc(salida, cap *= 2);
    }
    salida[len] = 0;
    close(tubo[0]);
    int estado = -1;
    while (waitpid(pid, &estado, 0) < 0 && errno == EINTR) { }

    int32_t res;
    if (WIFEXITED(estado) && WEXITSTATUS(estado) == 0) res = 0;
    else if (strstr(salida, "No signature found")) res = TRUST_E_NOSIGNATURE;
    else res = TRUST_E_SUBJECT_NOT_TRUSTED;
    free(salida);
    return res;
}

int32_t WinVerifyTrust(void *hwnd, const void *pgActionID, WINTRUST_DATA *data)
{
    (void)hwnd;
    (void)pgActionID;
    if (data->dwStateAction == 2) return 0; /* WTD_STATEACTION_CLOSE: no state is kept */
    char *ruta = Utf8(data->pFile->pcwszFilePath);
    int32_t r = Verificar(ruta);
    free(ruta);
    return r;
}
