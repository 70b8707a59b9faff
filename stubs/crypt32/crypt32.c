/*
 * Stand-in for Windows' crypt32.dll, for running CRLMonitor under Mono on Linux.
 * Only CryptQueryObject and CertFreeCRLContext, as CRLAccess.GetNextUpdate calls them: a binary
 * (DER) CRL file is read with OpenSSL's libcrypto into a CRL_CONTEXT and CRL_INFO laid out as the
 * structs in CRLAccess.cs, with ThisUpdate and NextUpdate as FILETIME, and freed again.
 * Build: make -C stubs/crypt32
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <openssl/x509.h>

#define CERT_QUERY_OBJECT_FILE 1
#define CERT_QUERY_CONTENT_FLAG_CRL (1 << 3)
#define X509_ASN_ENCODING 0x00000001
#define PKCS_7_ASN_ENCODING 0x00010000

typedef struct { uint32_t cbData; void *pbData; } BLOB;
typedef struct { uint32_t dwLowDateTime; uint32_t dwHighDateTime; } FILETIME;

typedef struct {
    uint32_t dwVersion;
    struct { char *pszObjId; BLOB Parameters; } SignatureAlgorithm;
    BLOB Issuer;
    FILETIME ThisUpdate;
    FILETIME NextUpdate;
    uint32_t cCRLEntry;
    void *rgCRLEntry;
    uint32_t cExtension;
    void *rgExtension;
} CRL_INFO;

typedef struct {
    uint32_t dwCertEncodingType;
    void *pbCrlEncoded;
    uint32_t cbCrlEncoded;
    CRL_INFO *pCrlInfo;
    void *hCertStore;
} CRL_CONTEXT;

/* 100 ns ticks since 1601-01-01 UTC; a missing time stays zero. */
static FILETIME to_filetime(const ASN1_TIME *t)
{
    FILETIME ft = {0, 0};
    struct tm tm;
    if (t != NULL && ASN1_TIME_to_tm(t, &tm)) {
        uint64_t ticks = ((uint64_t)timegm(&tm) + 11644473600ULL) * 10000000ULL;
        ft.dwLowDateTime = (uint32_t)ticks;
        ft.dwHighDateTime = (uint32_t)(ticks >> 32);
    }
    return ft;
}

/* The UTF-16 path as UTF-8, with '\' read as '/' as Windows does. */
static char *to_path(const uint16_t *w)
{
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *p = s;
    for (size_t i = 0; i < n; i++) {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c == '\\') c = '/';
        if (c < 0x80) { *p++ = c; }
        else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
        else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    }
    *p = 0;
    return s;
}

int CryptQueryObject(uint32_t dwObjectType, const void *pvObject, uint32_t dwExpectedContentTypeFlags,
                     uint32_t dwExpectedFormatTypeFlags, uint32_t dwFlags, uint32_t *pdwMsgAndCertEncodingType,
                     uint32_t *pdwContentType, uint32_t *pdwFormatType, void **phCertStore, void **phMsg,
                     const void **ppvContext)
{
    if (dwObjectType != CERT_QUERY_OBJECT_FILE || !(dwExpectedContentTypeFlags & CERT_QUERY_CONTENT_FLAG_CRL))
        return 0;
    char *path = to_path(pvObject);
    FILE *f = fopen(path, "rb");
    free(path);
    if (f == NULL)
        return 0;
    X509_CRL *crl = d2i_X509_CRL_fp(f, NULL);
    fclose(f);
    if (crl == NULL)
        return 0;

    CRL_CONTEXT *ctx = calloc(1, sizeof(CRL_CONTEXT));
    ctx->pCrlInfo = calloc(1, sizeof(CRL_INFO));
    ctx->dwCertEncodingType = X509_ASN_ENCODING | PKCS_7_ASN_ENCODING;
    ctx->pCrlInfo->dwVersion = X509_CRL_get_version(crl);
    ctx->pCrlInfo->ThisUpdate = to_filetime(X509_CRL_get0_lastUpdate(crl));
    ctx->pCrlInfo->NextUpdate = to_filetime(X509_CRL_get0_nextUpdate(crl));
    X509_CRL_free(crl);
    *ppvContext = ctx;
    return 1;
}

int CertFreeCRLContext(CRL_CONTEXT *ctx)
{
    if (ctx != NULL) {
        free(ctx->pCrlInfo);
        free(ctx);
    }
    return 1;
}
