/*
 * Stand-in for the native PKI toolkit (rpki1.dll / zpki1.dll): errors, sessions, profiles, the
 * certificate store, searching and parsing. OpenSSL does the X.509 work.
 *
 * State on disk: the profile list is <config>/ELRORO/<VCERT_NAME>.profiles (config is
 * $XDG_CONFIG_HOME, else $HOME/.config, as .NET's ApplicationData), one "name<TAB>directory" line
 * a profile. A profile's PSE (<directory>/local.pse) holds the session's private key and its own
 * certificate as PEM; its local store (<directory>/local.gdbm) holds the other certificates and
 * the CRLs as PEM.
 */
#include <ctype.h>
#include <errno.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <openssl/err.h>
#include <openssl/pem.h>
#include <openssl/pkcs7.h>
#include <openssl/x509v3.h>
#include "vcert.h"

#ifndef VCERT_NAME
#define VCERT_NAME "vcert"
#endif

/* ---------------------------------------------------------------- errors and memory */

static const struct { uint32_t code; const char *text; } error_texts[] = {
    { VCERT_OK, "Success" },
    { VCERT_W_ERROR, "Verification finished, but a signature did not pass" },
    { VCERT_I_NOT_FOUND, "Nothing was found" },
    { VCERT_E_GENERIC, "Generic error" },
    { VCERT_E_INVALID_PARAMETER, "Invalid argument" },
    { VCERT_E_INVALID_CONTEXT, "Invalid session state" },
    { VCERT_E_OPERATION_NOT_SUPPORTED, "Operation not supported" },
    { VCERT_E_NO_MEMORY, "Not enough memory" },
    { VCERT_E_HASH, "Hash error" },
    { VCERT_E_CERT_FIND_PRIVATE_KEY, "The private key was not found" },
    { VCERT_E_SIGN, "Signing failed" },
    { VCERT_E_PKCS7_READ, "The PKCS#7 message can't be read" },
    { VCERT_E_VERIFY, "Verification failed" },
    { VCERT_E_VERIFY_FORMAT, "Unknown format of signed data" },
    { VCERT_E_DELETE_SIGN, "The signature can't be removed" },
    { VCERT_E_ENCRYPT, "Encryption failed" },
    { VCERT_E_DECRYPT_NO_RECIPIENTS, "The message names no recipients" },
    { VCERT_E_DECRYPT_NO_RECIPIENT, "The message is not meant for this recipient" },
    { VCERT_E_DECRYPT, "Decryption failed" },
    { VCERT_E_OPEN_PSE, "The PSE can't be opened" },
    { VCERT_E_OPEN_LOCALSTORE, "The local store can't be opened" },
    { VCERT_E_VERIFY_CERT, "Certificate verification failed" },
    { VCERT_E_CERT_MISSING, "A certificate of the chain is missing" },
    { VCERT_E_CERT_EXPIRED, "The certificate has expired" },
    { VCERT_E_CERT_DAMAGED, "The certificate is damaged" },
    { VCERT_E_CERT_REVOKED, "The certificate is revoked" },
    { VCERT_E_CERT_UNTRUSTED, "The certificate is not trusted" },
    { VCERT_E_CRL_MISSING, "No certificate revocation list" },
    { VCERT_E_CRL_EXPIRED, "The certificate revocation list has expired" },
    { VCERT_E_CRL_DAMAGED, "The certificate revocation list is damaged" },
    { VCERT_E_CHAIN_ERROR, "The certificate chain can't be built" },
    { VCERT_E_INVALID_USAGE, "Invalid certificate usage" },
    { VCERT_E_INVALID_SIGNATURE, "Invalid signature" },
    { VCERT_E_OPENKEY_NOT_FOUND, "The signer's certificate was not found" },
    { VCERT_E_CERT_NOT_FOUND, "Certificate not found" },
    { VCERT_E_CERT_NOT_YET_VALID, "The certificate is not yet valid" },
    { VCERT_E_CRL_NOT_YET_VALID, "The certificate revocation list is not yet valid" },
    { VCERT_E_OPEN_PROFILES_KEY, "The profile can't be opened" },
    { VCERT_E_REGISTRY_SCAN, "No more profiles" },
    { VCERT_E_FIND_SESSION, "Invalid session" },
    { VCERT_E_DECRYPT_FORMAT, "Invalid format of encrypted data" },
    { VCERT_E_ADD_OBJECT, "The certificate or CRL can't be added" },
    { VCERT_E_INSUFFICIENT_SIGNS, "Not enough valid signatures" },
    { VCERT_E_REQ_NEW, "The certificate request can't be made" },
    { VCERT_E_LOAD_PRIVATE_KEY, "The private key can't be loaded" },
};

VCERT_API void *VCERT_GetErrorText(uint32_t err, char *str, size_t len)
{
    const char *text = "Unknown error";
    for (size_t i = 0; i < sizeof(error_texts) / sizeof(error_texts[0]); i++)
        if (error_texts[i].code == err)
            text = error_texts[i].text;
    if (str && len > 0) {
        strncpy(str, text, len - 1);
        str[len - 1] = 0;
    }
    return str;
}

char *vc_strdup(const char *s)
{
    return s ? strdup(s) : NULL;
}

uint32_t vc_error(vcert_ctx *ctx, uint32_t code, const char *file, unsigned line, const char *text)
{
    if (!ctx) {
        ERR_clear_error();
        return code;
    }
    free(ctx->err_text);
    free(ctx->err_file);
    free(ctx->err_data);
    ctx->err_text = vc_strdup(text);
    ctx->err_file = vc_strdup(file);
    ctx->err_line = line;
    ctx->err_data = NULL;
    unsigned long e = ERR_get_error();
    if (e) {
        char buf[256];
        ERR_error_string_n(e, buf, sizeof(buf));
        ctx->err_data = vc_strdup(buf);
    }
    ERR_clear_error();
    return code;
}

static void out_string(mem_blk_t *out, const char *s)
{
    if (out && s)
        vc_out(out, s, strlen(s));
}

VCERT_API uint32_t VCERT_GetErrorLineEx(void *h, mem_blk_t *error, mem_blk_t *file, uint32_t *line, mem_blk_t *data)
{
    vcert_ctx *ctx = VC_CTX(h);
    if (!ctx)
        return VCERT_E_FIND_SESSION;
    out_string(error, ctx->err_text);
    out_string(file, ctx->err_file);
    out_string(data, ctx->err_data);
    if (line)
        *line = ctx->err_line;
    return VCERT_OK;
}

VCERT_API void VCERT_FreeMem(void *h, void *ptr)
{
    (void)h;
    free(ptr);
}

int vc_out(mem_blk_t *out, const void *data, size_t len)
{
    out->data = malloc(len ? len : 1);
    if (!out->data) {
        out->len = 0;
        return -1;
    }
    if (len)
        memcpy(out->data, data, len);
    out->len = (int)len;
    return 0;
}

char *vc_bio_text(BIO *b)
{
    BIO_write(b, "", 1);
    char *p;
    BIO_get_mem_data(b, &p);
    char *s = strdup(p);
    BIO_free(b);
    return s;
}

/* ---------------------------------------------------------------- names and numbers */

char *vc_name(const X509_NAME *name)
{
    BIO *b = BIO_new(BIO_s_mem());
    X509_NAME_print_ex(b, name, 0, XN_FLAG_RFC2253 & ~ASN1_STRFLGS_ESC_MSB);
    return vc_bio_text(b);
}

char *vc_hex(const unsigned char *d, size_t n)
{
    char *s = malloc(n ? n * 3 : 1);
    s[0] = 0;
    for (size_t i = 0; i < n; i++)
        sprintf(s + i * 3, i + 1 < n ? "%02X:" : "%02X", d[i]);
    return s;
}

char *vc_serial(const ASN1_INTEGER *serial)
{
    BIGNUM *bn = ASN1_INTEGER_to_BN(serial, NULL);
    int n = BN_num_bytes(bn);
    unsigned char *d = malloc(n ? n : 1);
    if (n == 0)
        d[n++] = 0;
    else
        BN_bn2bin(bn, d);
    char *s = vc_hex(d, n);
    free(d);
    BN_free(bn);
    return s;
}

char *vc_keyid(X509 *x)
{
    const ASN1_OCTET_STRING *id = X509_get0_subject_key_id(x);
    return id ? vc_hex(ASN1_STRING_get0_data(id), ASN1_STRING_length(id)) : NULL;
}

uint32_t vc_time(const ASN1_TIME *t)
{
    struct tm tm;
    if (!t || !ASN1_TIME_to_tm(t, &tm))
        return 0;
    return (uint32_t)timegm(&tm);
}

/* Hex digits only, upper-case, without leading zeros: how serials and key ids compare. */
static void norm_hex(const char *s, char *out, size_t n)
{
    size_t j = 0;
    for (; s && *s && j + 1 < n; s++)
        if (isxdigit((unsigned char)*s) && (j > 0 || *s != '0'))
            out[j++] = (char)toupper((unsigned char)*s);
    out[j] = 0;
}

static int same_hex(const char *a, const char *b)
{
    char x[512], y[512];
    norm_hex(a, x, sizeof(x));
    norm_hex(b, y, sizeof(y));
    return strcmp(x, y) == 0;
}

/* ---------------------------------------------------------------- certificate_t */

/* OpenSSL's KU_* bits to the toolkit's KEYUSAGE_* bits (digitalSignature = bit 0, ...). */
static uint32_t key_usage(X509 *x)
{
    static const uint32_t map[][2] = {
        { KU_DIGITAL_SIGNATURE, 0x001 }, { KU_NON_REPUDIATION, 0x002 }, { KU_KEY_ENCIPHERMENT, 0x004 },
        { KU_DATA_ENCIPHERMENT, 0x008 }, { KU_KEY_AGREEMENT, 0x010 }, { KU_KEY_CERT_SIGN, 0x020 },
        { KU_CRL_SIGN, 0x040 }, { KU_ENCIPHER_ONLY, 0x080 }, { KU_DECIPHER_ONLY, 0x100 },
    };
    uint32_t ku = X509_get_key_usage(x), r = 0;
    if (ku == UINT32_MAX)
        return 0;
    for (size_t i = 0; i < sizeof(map) / sizeof(map[0]); i++)
        if (ku & map[i][0])
            r |= map[i][1];
    return r;
}

static char *oid_text(const ASN1_OBJECT *o)
{
    char buf[128];
    OBJ_obj2txt(buf, sizeof(buf), o, 1);
    return strdup(buf);
}

void vc_fill_cert(certificate_t *c, X509 *x)
{
    memset(c, 0, sizeof(*c));
    c->issuer = vc_name(X509_get_issuer_name(x));
    c->serialNumber = vc_serial(X509_get0_serialNumber(x));
    c->subject = vc_name(X509_get_subject_name(x));
    c->algorithm = vc_strdup(OBJ_nid2ln(X509_get_signature_nid(x)));
    c->notBefore = vc_time(X509_get0_notBefore(x));
    c->notAfter = vc_time(X509_get0_notAfter(x));
    c->keyUsage = key_usage(x);
    c->keyId = vc_keyid(x);
    c->fields = CERT_F_SERIAL | CERT_F_ISSUER | CERT_F_SUBJECT | CERT_F_NOTBEFORE | CERT_F_NOTAFTER
        | CERT_F_ENCODED | CERT_F_HASH | CERT_F_ALGORITHM;
    if (c->keyUsage)
        c->fields |= CERT_F_KEYUSAGE;
    if (c->keyId)
        c->fields |= CERT_F_KEYID;

    EXTENDED_KEY_USAGE *eku = X509_get_ext_d2i(x, NID_ext_key_usage, NULL, NULL);
    if (eku && sk_ASN1_OBJECT_num(eku) > 0) {
        c->extkeyusageNum = sk_ASN1_OBJECT_num(eku);
        c->extKeyUsage = calloc(c->extkeyusageNum, sizeof(extkeyusage_t));
        for (int i = 0; i < c->extkeyusageNum; i++)
            c->extKeyUsage[i].oid = oid_text(sk_ASN1_OBJECT_value(eku, i));
        c->fields |= CERT_F_EXTKEYUSAGE;
    }
    EXTENDED_KEY_USAGE_free(eku);

    CERTIFICATEPOLICIES *pol = X509_get_ext_d2i(x, NID_certificate_policies, NULL, NULL);
    if (pol && sk_POLICYINFO_num(pol) > 0) {
        c->policyNum = sk_POLICYINFO_num(pol);
        c->policies = calloc(c->policyNum, sizeof(policy_t));
        for (int i = 0; i < c->policyNum; i++)
            c->policies[i].oid = oid_text(sk_POLICYINFO_value(pol, i)->policyid);
        c->fields |= CERT_F_POLICIES;
    }
    CERTIFICATEPOLICIES_free(pol);

    unsigned char *der = NULL;
    int n = i2d_X509(x, &der);
    vc_out(&c->certEncoded, der, n);
    unsigned char md[EVP_MAX_MD_SIZE];
    unsigned int mdlen = 0;
    X509_digest(x, EVP_sha1(), md, &mdlen);
    vc_out(&c->certHash, md, mdlen);
    OPENSSL_free(der);
}

void vc_free_cert(certificate_t *c)
{
    if (!c)
        return;
    free(c->issuer);
    free(c->serialNumber);
    free(c->subject);
    free(c->algorithm);
    free(c->keyId);
    for (int i = 0; i < c->extkeyusageNum; i++)
        free(c->extKeyUsage[i].oid);
    free(c->extKeyUsage);
    for (int i = 0; i < c->policyNum; i++)
        free(c->policies[i].oid);
    free(c->policies);
    free(c->certEncoded.data);
    free(c->certHash.data);
    memset(c, 0, sizeof(*c));
}

int vc_match(X509 *x, const certificate_t *t)
{
    if (!t || t->fields == 0)
        return 1;
    certificate_t c;
    vc_fill_cert(&c, x);
    int ok = 1;
    if ((t->fields & CERT_F_SERIAL) && !same_hex(t->serialNumber, c.serialNumber))
        ok = 0;
    if ((t->fields & CERT_F_ISSUER) && (!t->issuer || strcasecmp(t->issuer, c.issuer)))
        ok = 0;
    if ((t->fields & CERT_F_SUBJECT) && (!t->subject || strcasecmp(t->subject, c.subject)))
        ok = 0;
    if ((t->fields & CERT_F_NOTBEFORE) && t->notBefore != c.notBefore)
        ok = 0;
    if ((t->fields & CERT_F_NOTAFTER) && t->notAfter != c.notAfter)
        ok = 0;
    if ((t->fields & CERT_F_KEYUSAGE) && (c.keyUsage & t->keyUsage) != t->keyUsage)
        ok = 0;
    if ((t->fields & CERT_F_KEYID) && (!c.keyId || !same_hex(t->keyId, c.keyId)))
        ok = 0;
    if ((t->fields & CERT_F_ALGORITHM) && (!t->algorithm || strcasecmp(t->algorithm, c.algorithm)))
        ok = 0;
    if ((t->fields & CERT_F_ENCODED) && (t->certEncoded.len != c.certEncoded.len
            || memcmp(t->certEncoded.data, c.certEncoded.data, c.certEncoded.len)))
        ok = 0;
    if ((t->fields & CERT_F_HASH) && (t->certHash.len != c.certHash.len
            || memcmp(t->certHash.data, c.certHash.data, c.certHash.len)))
        ok = 0;
    for (int i = 0; ok && (t->fields & CERT_F_EXTKEYUSAGE) && i < t->extkeyusageNum; i++) {
        int found = 0;
        for (int j = 0; j < c.extkeyusageNum; j++)
            found |= t->extKeyUsage[i].oid && !strcmp(t->extKeyUsage[i].oid, c.extKeyUsage[j].oid);
        ok = found;
    }
    for (int i = 0; ok && (t->fields & CERT_F_POLICIES) && i < t->policyNum; i++) {
        int found = 0;
        for (int j = 0; j < c.policyNum; j++)
            found |= t->policies[i].oid && !strcmp(t->policies[i].oid, c.policies[j].oid);
        ok = found;
    }
    vc_free_cert(&c);
    return ok;
}

STACK_OF(X509) *vc_all_certs(vcert_ctx *ctx)
{
    STACK_OF(X509) *all = sk_X509_new_null();
    if (ctx->mycert)
        sk_X509_push(all, ctx->mycert);
    for (int i = 0; i < sk_X509_num(ctx->certs); i++)
        sk_X509_push(all, sk_X509_value(ctx->certs, i));
    return all;
}

X509 *vc_find(vcert_ctx *ctx, const certificate_t *tmpl)
{
    STACK_OF(X509) *all = vc_all_certs(ctx);
    X509 *found = NULL;
    for (int i = 0; !found && i < sk_X509_num(all); i++)
        if (vc_match(sk_X509_value(all, i), tmpl))
            found = sk_X509_value(all, i);
    sk_X509_free(all);
    return found;
}

/* ---------------------------------------------------------------- files */

static char *path_of(const char *url)
{
    if (!url || !*url)
        return NULL;
    if (!strncmp(url, "pse://", 6)) {
        url += 6;
        if (!strncmp(url, "signed/", 7))
            url += 7;
    } else if (!strncmp(url, "file://", 7)) {
        url += 7;
    }
    return strdup(url);
}

static char *join(const char *dir, const char *name)
{
    char *s = malloc(strlen(dir) + strlen(name) + 2);
    sprintf(s, "%s/%s", dir, name);
    return s;
}

X509 *vc_read_x509(const unsigned char *data, int len)
{
    const unsigned char *p = data;
    X509 *x = len > 0 ? d2i_X509(NULL, &p, len) : NULL;
    if (!x && len > 0) {
        BIO *b = BIO_new_mem_buf(data, len);
        x = PEM_read_bio_X509(b, NULL, NULL, NULL);
        BIO_free(b);
    }
    ERR_clear_error();
    return x;
}

static X509_CRL *read_crl(const unsigned char *data, int len)
{
    const unsigned char *p = data;
    X509_CRL *c = len > 0 ? d2i_X509_CRL(NULL, &p, len) : NULL;
    if (!c && len > 0) {
        BIO *b = BIO_new_mem_buf(data, len);
        c = PEM_read_bio_X509_CRL(b, NULL, NULL, NULL);
        BIO_free(b);
    }
    ERR_clear_error();
    return c;
}

/* Reads every key, certificate and CRL of a PEM text, or one DER certificate, CRL or PKCS#7. */
static int read_objects(const unsigned char *data, int len, EVP_PKEY **key,
                        STACK_OF(X509) *certs, STACK_OF(X509_CRL) *crls)
{
    int count = 0;
    BIO *b = BIO_new_mem_buf(data, len);
    char *name = NULL, *header = NULL;
    unsigned char *der = NULL;
    long n;
    while (PEM_read_bio(b, &name, &header, &der, &n)) {
        const unsigned char *p = der;
        if (strstr(name, "PRIVATE KEY")) {
            /* The last key wins, so a key appended to a PSE replaces an earlier one. */
            EVP_PKEY *k = d2i_AutoPrivateKey(NULL, &p, n);
            if (k && key) {
                EVP_PKEY_free(*key);
                *key = k;
                count++;
            } else {
                EVP_PKEY_free(k);
            }
        } else if (!strcmp(name, "CERTIFICATE") || !strcmp(name, "X509 CERTIFICATE")) {
            X509 *x = d2i_X509(NULL, &p, n);
            if (x) {
                sk_X509_push(certs, x);
                count++;
            }
        } else if (!strcmp(name, "X509 CRL")) {
            X509_CRL *c = d2i_X509_CRL(NULL, &p, n);
            if (c) {
                sk_X509_CRL_push(crls, c);
                count++;
            }
        }
        OPENSSL_free(name);
        OPENSSL_free(header);
        OPENSSL_free(der);
    }
    BIO_free(b);
    ERR_clear_error();
    if (count > 0)
        return count;

    const unsigned char *p = data;
    X509 *x = d2i_X509(NULL, &p, len);
    if (x) {
        sk_X509_push(certs, x);
        return 1;
    }
    p = data;
    X509_CRL *c = d2i_X509_CRL(NULL, &p, len);
    if (c) {
        sk_X509_CRL_push(crls, c);
        return 1;
    }
    p = data;
    PKCS7 *p7 = d2i_PKCS7(NULL, &p, len);
    if (p7 && PKCS7_type_is_signed(p7)) {
        for (int i = 0; i < sk_X509_num(p7->d.sign->cert); i++, count++)
            sk_X509_push(certs, X509_dup(sk_X509_value(p7->d.sign->cert, i)));
        for (int i = 0; i < sk_X509_CRL_num(p7->d.sign->crl); i++, count++)
            sk_X509_CRL_push(crls, X509_CRL_dup(sk_X509_CRL_value(p7->d.sign->crl, i)));
    }
    PKCS7_free(p7);
    ERR_clear_error();
    return count;
}

static int read_file(const char *path, unsigned char **data, long *len)
{
    FILE *f = fopen(path, "rb");
    if (!f)
        return -1;
    fseek(f, 0, SEEK_END);
    *len = ftell(f);
    fseek(f, 0, SEEK_SET);
    *data = malloc(*len + 1);
    size_t got = fread(*data, 1, *len, f);
    fclose(f);
    *len = (long)got;
    return 0;
}

static int load_file(const char *path, EVP_PKEY **key, STACK_OF(X509) *certs, STACK_OF(X509_CRL) *crls)
{
    unsigned char *data;
    long len;
    if (read_file(path, &data, &len))
        return -1;
    read_objects(data, (int)len, key, certs, crls);
    free(data);
    return 0;
}

static int save_pse(vcert_ctx *ctx)
{
    if (!ctx->pse)
        return 0;
    BIO *b = BIO_new_file(ctx->pse, "wb");
    if (!b)
        return -1;
    if (ctx->key)
        PEM_write_bio_PrivateKey(b, ctx->key, NULL, NULL, 0, NULL, NULL);
    if (ctx->mycert)
        PEM_write_bio_X509(b, ctx->mycert);
    BIO_free(b);
    return 0;
}

static int save_store(vcert_ctx *ctx)
{
    if (!ctx->store)
        return 0;
    BIO *b = BIO_new_file(ctx->store, "wb");
    if (!b)
        return -1;
    for (int i = 0; i < sk_X509_num(ctx->certs); i++)
        PEM_write_bio_X509(b, sk_X509_value(ctx->certs, i));
    for (int i = 0; i < sk_X509_CRL_num(ctx->crls); i++)
        PEM_write_bio_X509_CRL(b, sk_X509_CRL_value(ctx->crls, i));
    BIO_free(b);
    return 0;
}

/* Adds x to the store unless it is there already; takes x. */
static void store_cert(vcert_ctx *ctx, X509 *x)
{
    for (int i = 0; i < sk_X509_num(ctx->certs); i++)
        if (!X509_cmp(sk_X509_value(ctx->certs, i), x)) {
            X509_free(x);
            return;
        }
    if (ctx->mycert && !X509_cmp(ctx->mycert, x)) {
        X509_free(x);
        return;
    }
    sk_X509_push(ctx->certs, x);
}

/* Adds a CRL, replacing one of the same issuer; takes c. */
static void store_crl(vcert_ctx *ctx, X509_CRL *c)
{
    for (int i = 0; i < sk_X509_CRL_num(ctx->crls); i++)
        if (!X509_NAME_cmp(X509_CRL_get_issuer(sk_X509_CRL_value(ctx->crls, i)), X509_CRL_get_issuer(c))) {
            X509_CRL_free(sk_X509_CRL_value(ctx->crls, i));
            sk_X509_CRL_set(ctx->crls, i, c);
            return;
        }
    sk_X509_CRL_push(ctx->crls, c);
}

/* ---------------------------------------------------------------- sessions */

static vcert_ctx *new_ctx(void)
{
    vcert_ctx *ctx = calloc(1, sizeof(vcert_ctx));
    ctx->certs = sk_X509_new_null();
    ctx->crls = sk_X509_CRL_new_null();
    return ctx;
}

static void free_ctx(vcert_ctx *ctx)
{
    free(ctx->pse);
    free(ctx->store);
    EVP_PKEY_free(ctx->key);
    X509_free(ctx->mycert);
    sk_X509_pop_free(ctx->certs, X509_free);
    sk_X509_CRL_pop_free(ctx->crls, X509_CRL_free);
    free(ctx->err_text);
    free(ctx->err_file);
    free(ctx->err_data);
    free(ctx);
}

/* Opens a session on a PSE and a local store; the PSE must exist, a missing store is empty. */
static uint32_t open_ctx(const char *pse_url, const char *store_url, void **handle)
{
    *handle = NULL;
    vcert_ctx *ctx = new_ctx();
    ctx->pse = path_of(pse_url);
    ctx->store = path_of(store_url);
    STACK_OF(X509) *own = sk_X509_new_null();
    int bad = !ctx->pse || load_file(ctx->pse, &ctx->key, own, ctx->crls);
    if (sk_X509_num(own) > 0)
        ctx->mycert = sk_X509_shift(own);
    sk_X509_pop_free(own, X509_free);
    if (bad) {
        free_ctx(ctx);
        return VCERT_E_OPEN_PSE;
    }
    if (ctx->store)
        load_file(ctx->store, NULL, ctx->certs, ctx->crls);
    *handle = ctx;
    return VCERT_OK;
}

VCERT_API uint32_t VCERT_InitMinimal(void **handle)
{
    *handle = new_ctx();
    return VCERT_OK;
}

VCERT_API uint32_t VCERT_Uninitialize(void *h)
{
    if (!h)
        return VCERT_E_FIND_SESSION;
    free_ctx(VC_CTX(h));
    return VCERT_OK;
}

VCERT_API uint32_t VCERT_InitializeEx(int prov, local_param_t *param, void **handle)
{
    *handle = NULL;
    if (prov != 1 /* CRYPT_LOCAL */)
        return VCERT_E_OPERATION_NOT_SUPPORTED;
    if (!param || !param->pse)
        return VCERT_E_INVALID_PARAMETER;
    return open_ctx(param->pse, param->localstore, handle);
}

/* ---------------------------------------------------------------- profiles */

static char *profiles_file(int create)
{
    const char *base = getenv("XDG_CONFIG_HOME");
    char dir[4096];
    if (base && base[0] == '/')
        snprintf(dir, sizeof(dir), "%s/ELRORO", base);
    else
        snprintf(dir, sizeof(dir), "%s/.config/ELRORO", getenv("HOME") ? getenv("HOME") : "");
    if (create) {
        char parent[4096];
        snprintf(parent, sizeof(parent), "%.*s", (int)(strrchr(dir, '/') - dir), dir);
        mkdir(parent, 0700);
        mkdir(dir, 0700);
    }
    return join(dir, VCERT_NAME ".profiles");
}

/* Reads the profile list: count entries, names[i] and dirs[i] malloc'ed. */
static int read_profiles(char ***names, char ***dirs)
{
    char *file = profiles_file(0);
    FILE *f = fopen(file, "r");
    free(file);
    int n = 0;
    *names = NULL;
    *dirs = NULL;
    if (!f)
        return 0;
    char line[8192];
    while (fgets(line, sizeof(line), f)) {
        line[strcspn(line, "\r\n")] = 0;
        char *tab = strchr(line, '\t');
        if (!tab)
            continue;
        *tab = 0;
        *names = realloc(*names, (n + 1) * sizeof(char *));
        *dirs = realloc(*dirs, (n + 1) * sizeof(char *));
        (*names)[n] = strdup(line);
        (*dirs)[n] = strdup(tab + 1);
        n++;
    }
    fclose(f);
    return n;
}

static void free_profiles(int n, char **names, char **dirs)
{
    for (int i = 0; i < n; i++) {
        free(names[i]);
        free(dirs[i]);
    }
    free(names);
    free(dirs);
}

VCERT_API uint32_t VCERT_CreateRegistryProfile(void *h, const char *profile, const char *storepath, int flags)
{
    (void)flags;
    vcert_ctx *ctx = VC_CTX(h);
    if (!profile || !*profile || !storepath || strpbrk(profile, "\t\r\n"))
        return VC_FAIL(ctx, VCERT_E_INVALID_PARAMETER, "A profile needs a name and a directory");
    char **names, **dirs;
    int n = read_profiles(&names, &dirs);
    char *file = profiles_file(1);
    FILE *f = fopen(file, "w");
    free(file);
    if (!f) {
        free_profiles(n, names, dirs);
        return VC_FAIL(ctx, VCERT_E_OPEN_PROFILES_KEY, "The profile list can't be written");
    }
    for (int i = 0; i < n; i++)
        if (strcmp(names[i], profile))
            fprintf(f, "%s\t%s\n", names[i], dirs[i]);
    fprintf(f, "%s\t%s\n", profile, storepath);
    fclose(f);
    free_profiles(n, names, dirs);
    return VCERT_OK;
}

VCERT_API uint32_t VCERT_QueryRegistryProfile(void *h, char *str, uint32_t len, uint32_t index)
{
    (void)h;
    char **names, **dirs;
    int n = read_profiles(&names, &dirs);
    uint32_t rc = VCERT_E_REGISTRY_SCAN;
    if (index < (uint32_t)n && str && len > 0) {
        snprintf(str, len, "%s", names[index]);
        rc = VCERT_OK;
    }
    free_profiles(n, names, dirs);
    return rc;
}

/* "My", the default profile, is the one of that name, else the first recorded. */
VCERT_API uint32_t VCERT_Initialize(const char *profile, uint32_t flag, void **handle)
{
    (void)flag;
    *handle = NULL;
    char **names, **dirs;
    int n = read_profiles(&names, &dirs);
    const char *dir = NULL;
    for (int i = 0; i < n && !dir; i++)
        if (profile && !strcmp(names[i], profile))
            dir = dirs[i];
    if (!dir && n > 0 && profile && !strcmp(profile, "My"))
        dir = dirs[0];
    uint32_t rc = VCERT_E_OPEN_PROFILES_KEY;
    if (dir) {
        char *pse = join(dir, "local.pse"), *store = join(dir, "local.gdbm");
        rc = open_ctx(pse, store, handle);
        free(pse);
        free(store);
    }
    free_profiles(n, names, dirs);
    return rc;
}

/* certs[0] is the session's own certificate; a key already in the PSE file stays. */
VCERT_API uint32_t VCERT_CreateCertificateStore(void *h, mem_blk_t *certs, uint32_t ncerts, mem_blk_t *crls,
                                                uint32_t ncrl, char **psestore, char **localstore, int flags)
{
    (void)flags;
    vcert_ctx *ctx = VC_CTX(h);
    if (!ctx)
        return VCERT_E_FIND_SESSION;
    if (ncerts < 1 || !psestore || !*psestore || !localstore || !*localstore)
        return VC_FAIL(ctx, VCERT_E_INVALID_PARAMETER, "The store needs the own certificate and both paths");
    vcert_ctx *store = new_ctx();
    store->pse = path_of(*psestore);
    store->store = path_of(*localstore);
    STACK_OF(X509) *ignored = sk_X509_new_null();
    load_file(store->pse, &store->key, ignored, store->crls);
    sk_X509_pop_free(ignored, X509_free);
    uint32_t rc = VCERT_OK;
    for (uint32_t i = 0; i < ncerts && rc == VCERT_OK; i++) {
        X509 *x = vc_read_x509(certs[i].data, certs[i].len);
        if (!x)
            rc = VC_FAIL(ctx, VCERT_E_CERT_DAMAGED, "A certificate can't be read");
        else if (i == 0)
            store->mycert = x;
        else
            store_cert(store, x);
    }
    for (uint32_t i = 0; i < ncrl && rc == VCERT_OK; i++) {
        X509_CRL *c = read_crl(crls[i].data, crls[i].len);
        if (!c)
            rc = VC_FAIL(ctx, VCERT_E_CRL_DAMAGED, "A CRL can't be read");
        else
            store_crl(store, c);
    }
    if (rc == VCERT_OK && save_pse(store))
        rc = VC_FAIL(ctx, VCERT_E_OPEN_PSE, store->pse);
    if (rc == VCERT_OK && save_store(store))
        rc = VC_FAIL(ctx, VCERT_E_OPEN_LOCALSTORE, store->store);
    free_ctx(store);
    return rc;
}

/* ---------------------------------------------------------------- finding */

VCERT_API uint32_t VCERT_FindCert(void *h, find_param_t *param, find_result_t *result)
{
    vcert_ctx *ctx = VC_CTX(h);
    result->num = 0;
    result->certs = NULL;
    if (!ctx)
        return VCERT_E_FIND_SESSION;
    STACK_OF(X509) *all = vc_all_certs(ctx);
    if (param->flag & FLAG_FIND_MY)
        while (sk_X509_num(all) > (ctx->mycert ? 1 : 0))
            sk_X509_pop(all);
    for (int i = 0; i < sk_X509_num(all); i++) {
        X509 *x = sk_X509_value(all, i);
        if (!vc_match(x, &param->certTemplate))
            continue;
        result->certs = realloc(result->certs, (result->num + 1) * sizeof(certificate_t));
        vc_fill_cert(&result->certs[result->num++], x);
    }
    sk_X509_free(all);
    return result->num ? VCERT_OK : VCERT_I_NOT_FOUND;
}

VCERT_API void VCERT_FreeFindResult(void *h, find_result_t *result)
{
    (void)h;
    for (uint32_t i = 0; i < result->num; i++)
        vc_free_cert(&result->certs[i]);
    free(result->certs);
    result->certs = NULL;
    result->num = 0;
}

/* ---------------------------------------------------------------- store upkeep */

static uint32_t add_objects(vcert_ctx *ctx, const mem_blk_t *obj, int flags, int want_certs, int want_crls)
{
    if (!ctx)
        return VCERT_E_FIND_SESSION;
    if (!obj || !obj->data || obj->len <= 0)
        return VC_FAIL(ctx, VCERT_E_INVALID_PARAMETER, "Nothing to add");
    STACK_OF(X509) *certs = sk_X509_new_null();
    STACK_OF(X509_CRL) *crls = sk_X509_CRL_new_null();
    read_objects(obj->data, obj->len, NULL, certs, crls);
    uint32_t rc = VCERT_OK;
    if ((want_certs ? sk_X509_num(certs) : 0) + (want_crls ? sk_X509_CRL_num(crls) : 0) == 0) {
        rc = VC_FAIL(ctx, VCERT_E_ADD_OBJECT, "No certificate or CRL in the data");
    } else {
        int own = 0;
        while (want_certs && sk_X509_num(certs) > 0) {
            X509 *x = sk_X509_shift(certs);
            if ((flags & FLAG_IMPORT_MY_CERTIFICATE) && !own) {
                X509_free(ctx->mycert);
                ctx->mycert = x;
                own = 1;
            } else {
                store_cert(ctx, x);
            }
        }
        while (want_crls && sk_X509_CRL_num(crls) > 0)
            store_crl(ctx, sk_X509_CRL_shift(crls));
        if ((own && save_pse(ctx)) || save_store(ctx))
            rc = VC_FAIL(ctx, VCERT_E_OPEN_LOCALSTORE, "The store can't be written");
    }
    sk_X509_pop_free(certs, X509_free);
    sk_X509_CRL_pop_free(crls, X509_CRL_free);
    return rc;
}

VCERT_API uint32_t VCERT_ImportMem(void *h, import_param_t *param, mem_blk_t *obj)
{
    return add_objects(VC_CTX(h), obj, param ? param->flag : 0, 1, 1);
}

VCERT_API uint32_t VCERT_AddCertificate(void *h, add_param_t *param, mem_blk_t *cert)
{
    (void)param;
    return add_objects(VC_CTX(h), cert, 0, 1, 0);
}

VCERT_API uint32_t VCERT_AddCRL(void *h, add_param_t *param, mem_blk_t *crl)
{
    (void)param;
    return add_objects(VC_CTX(h), crl, 0, 0, 1);
}

static uint32_t map_verify_error(int err)
{
    switch (err) {
    case X509_V_OK: return VCERT_OK;
    case X509_V_ERR_CERT_HAS_EXPIRED: return VCERT_E_CERT_EXPIRED;
    case X509_V_ERR_CERT_NOT_YET_VALID: return VCERT_E_CERT_NOT_YET_VALID;
    case X509_V_ERR_CERT_REVOKED: return VCERT_E_CERT_REVOKED;
    case X509_V_ERR_UNABLE_TO_GET_ISSUER_CERT:
    case X509_V_ERR_UNABLE_TO_GET_ISSUER_CERT_LOCALLY:
    case X509_V_ERR_SELF_SIGNED_CERT_IN_CHAIN:
    case X509_V_ERR_DEPTH_ZERO_SELF_SIGNED_CERT:
    case X509_V_ERR_CERT_UNTRUSTED:
        return VCERT_E_CERT_UNTRUSTED;
    case X509_V_ERR_UNABLE_TO_GET_CRL: return VCERT_E_CRL_MISSING;
    case X509_V_ERR_CRL_HAS_EXPIRED: return VCERT_E_CRL_EXPIRED;
    case X509_V_ERR_CRL_NOT_YET_VALID: return VCERT_E_CRL_NOT_YET_VALID;
    case X509_V_ERR_CRL_SIGNATURE_FAILURE:
    case X509_V_ERR_UNABLE_TO_DECRYPT_CRL_SIGNATURE:
    case X509_V_ERR_ERROR_IN_CRL_LAST_UPDATE_FIELD:
    case X509_V_ERR_ERROR_IN_CRL_NEXT_UPDATE_FIELD:
        return VCERT_E_CRL_DAMAGED;
    case X509_V_ERR_CERT_SIGNATURE_FAILURE:
    case X509_V_ERR_UNABLE_TO_DECRYPT_CERT_SIGNATURE:
        return VCERT_E_CERT_DAMAGED;
    case X509_V_ERR_INVALID_PURPOSE: return VCERT_E_INVALID_USAGE;
    default: return VCERT_E_VERIFY_CERT;
    }
}

uint32_t vc_verify_x509(vcert_ctx *ctx, X509 *x, uint32_t verify_flags)
{
    X509_STORE *store = X509_STORE_new();
    STACK_OF(X509) *all = vc_all_certs(ctx);
    for (int i = 0; i < sk_X509_num(all); i++)
        X509_STORE_add_cert(store, sk_X509_value(all, i));
    for (int i = 0; i < sk_X509_CRL_num(ctx->crls); i++)
        X509_STORE_add_crl(store, sk_X509_CRL_value(ctx->crls, i));
    unsigned long vflags = 0;
    if (!(verify_flags & FLAG_VERIFY_NOCRLCHECK))
        vflags |= X509_V_FLAG_CRL_CHECK;
    if (verify_flags & FLAG_VERIFY_NOTIMECHECK)
        vflags |= X509_V_FLAG_NO_CHECK_TIME;
    X509_STORE_set_flags(store, vflags);
    X509_STORE_CTX *sctx = X509_STORE_CTX_new();
    X509_STORE_CTX_init(sctx, store, x, all);
    int ok = X509_verify_cert(sctx);
    uint32_t rc = ok == 1 ? VCERT_OK : map_verify_error(X509_STORE_CTX_get_error(sctx));
    if (rc != VCERT_OK)
        VC_FAIL(ctx, rc, X509_verify_cert_error_string(X509_STORE_CTX_get_error(sctx)));
    X509_STORE_CTX_free(sctx);
    X509_STORE_free(store);
    sk_X509_free(all);
    return rc;
}

VCERT_API uint32_t VCERT_VerifyCert(void *h, verify_param_t *param, mem_blk_t *enccert, certificate_t *cert)
{
    vcert_ctx *ctx = VC_CTX(h);
    memset(cert, 0, sizeof(*cert));
    if (!ctx)
        return VCERT_E_FIND_SESSION;
    X509 *x = vc_read_x509(enccert->data, enccert->len);
    if (!x)
        return VC_FAIL(ctx, VCERT_E_CERT_DAMAGED, "The certificate can't be read");
    uint32_t rc = vc_verify_x509(ctx, x, param ? param->flag : 0);
    if (rc == VCERT_OK)
        vc_fill_cert(cert, x);
    X509_free(x);
    return rc;
}

/* ---------------------------------------------------------------- parsing */

static void fill_crl(crl_t *out, X509_CRL *c)
{
    memset(out, 0, sizeof(*out));
    out->fields = CRL_F_ALL;
    out->issuer = vc_name(X509_CRL_get_issuer(c));
    out->lastUpdate = vc_time(X509_CRL_get0_lastUpdate(c));
    out->nextUpdate = vc_time(X509_CRL_get0_nextUpdate(c));
    ASN1_INTEGER *num = X509_CRL_get_ext_d2i(c, NID_crl_number, NULL, NULL);
    out->number = num ? (uint32_t)ASN1_INTEGER_get(num) : 0;
    ASN1_INTEGER_free(num);
    STACK_OF(X509_REVOKED) *revs = X509_CRL_get_REVOKED(c);
    out->revcert_num = sk_X509_REVOKED_num(revs);
    out->revcerts = calloc(out->revcert_num ? out->revcert_num : 1, sizeof(revcert_t));
    for (uint32_t i = 0; i < out->revcert_num; i++) {
        X509_REVOKED *r = sk_X509_REVOKED_value(revs, i);
        out->revcerts[i].serialNumber = vc_serial(X509_REVOKED_get0_serialNumber(r));
        out->revcerts[i].revtime = vc_time(X509_REVOKED_get0_revocationDate(r));
        ASN1_ENUMERATED *reason = X509_REVOKED_get_ext_d2i(r, NID_crl_reason, NULL, NULL);
        out->revcerts[i].reason = reason ? (int)ASN1_ENUMERATED_get(reason) : 0;
        ASN1_ENUMERATED_free(reason);
    }
    unsigned char *der = NULL;
    int n = i2d_X509_CRL(c, &der);
    vc_out(&out->crlEncoded, der, n);
    OPENSSL_free(der);
    unsigned char md[EVP_MAX_MD_SIZE];
    unsigned int mdlen = 0;
    X509_CRL_digest(c, EVP_sha1(), md, &mdlen);
    vc_out(&out->crlHash, md, mdlen);
}

/* info tells the caller's buffer: a CRL fills a crl_t when info asks for no more than the CRL
 * fields, a certificate fills a certificate_t when it asks for more. */
VCERT_API uint32_t VCERT_ParseCert(void *h, mem_blk_t *enc, uint32_t info, void *out)
{
    vcert_ctx *ctx = VC_CTX(h);
    if (!enc || !enc->data || enc->len <= 0 || !out)
        return VC_FAIL(ctx, VCERT_E_INVALID_PARAMETER, "Nothing to parse");
    X509_CRL *c = info <= CRL_F_ALL ? read_crl(enc->data, enc->len) : NULL;
    if (c) {
        fill_crl(out, c);
        X509_CRL_free(c);
        return VCERT_OK;
    }
    X509 *x = info > CRL_F_ALL ? vc_read_x509(enc->data, enc->len) : NULL;
    if (!x)
        return VC_FAIL(ctx, info > CRL_F_ALL ? VCERT_E_CERT_DAMAGED : VCERT_E_CRL_DAMAGED,
                       "The data is no certificate or CRL");
    vc_fill_cert(out, x);
    X509_free(x);
    return VCERT_OK;
}
