/*
 * Stand-in for the native PKI toolkit (rpki1.dll / zpki1.dll): hashing, signing and verifying,
 * and reading signed and PKCS#7 data. OpenSSL's CMS does the work with the session's own key and
 * certificate.
 *
 * Formats: the digest is SHA-256 for both toolkit types (Debian's OpenSSL has no GOST). A PKCS#7
 * signature (FLAG_PKCS7) is a DER CMS ContentInfo holding SignedData; a simple one is that
 * SignedData sequence alone, without the ContentInfo around it. Every signer is named by issuer
 * and serial and signs the attributes content type, signing time and message digest.
 */
#include <stdlib.h>
#include <string.h>
#include <openssl/cms.h>
#include <openssl/err.h>
#include "vcert.h"

#define SIGN_MD() EVP_sha256()

/* ---------------------------------------------------------------- the two forms */

/* Puts a bare SignedData into a ContentInfo. */
static unsigned char *wrap_signed(const unsigned char *d, int len, int *outlen)
{
    static const unsigned char oid[] = { 0x06, 0x09, 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x07, 0x02 };
    int body = (int)sizeof(oid) + ASN1_object_size(1, len, 0);
    *outlen = ASN1_object_size(1, body, V_ASN1_SEQUENCE);
    unsigned char *out = malloc(*outlen), *p = out;
    ASN1_put_object(&p, 1, body, V_ASN1_SEQUENCE, V_ASN1_UNIVERSAL);
    memcpy(p, oid, sizeof(oid));
    p += sizeof(oid);
    ASN1_put_object(&p, 1, len, 0, V_ASN1_CONTEXT_SPECIFIC);
    memcpy(p, d, len);
    return out;
}

/* Reads a ContentInfo (*pkcs7 = 1) or a bare SignedData (*pkcs7 = 0). */
static CMS_ContentInfo *read_cms(const mem_blk_t *in, int *pkcs7)
{
    if (!in || !in->data || in->len <= 0)
        return NULL;
    const unsigned char *p = in->data;
    CMS_ContentInfo *cms = d2i_CMS_ContentInfo(NULL, &p, in->len);
    *pkcs7 = 1;
    if (!cms && in->data[0] == 0x30) {
        int n;
        unsigned char *w = wrap_signed(in->data, in->len, &n);
        p = w;
        cms = d2i_CMS_ContentInfo(NULL, &p, n);
        free(w);
        *pkcs7 = 0;
    }
    ERR_clear_error();
    return cms;
}

/* Reads signed data of either form; NULL (the error recorded) when it is none. */
static CMS_ContentInfo *read_signed(vcert_ctx *ctx, const mem_blk_t *in, int *pkcs7)
{
    CMS_ContentInfo *cms = read_cms(in, pkcs7);
    if (cms && OBJ_obj2nid(CMS_get0_type(cms)) == NID_pkcs7_signed)
        return cms;
    CMS_ContentInfo_free(cms);
    VC_FAIL(ctx, VCERT_E_VERIFY_FORMAT, "The data is no signature");
    return NULL;
}

/* Writes cms in the PKCS#7 or the simple form. */
static uint32_t write_cms(vcert_ctx *ctx, CMS_ContentInfo *cms, int pkcs7, mem_blk_t *out)
{
    unsigned char *der = NULL;
    int n = i2d_CMS_ContentInfo(cms, &der);
    if (n <= 0)
        return VC_FAIL(ctx, VCERT_E_SIGN, "The signature can't be encoded");
    const unsigned char *p = der;
    long len = n;
    int tag, cls;
    if (!pkcs7) {
        /* Into the ContentInfo, past its content type, into [0]: the SignedData. */
        ASN1_get_object(&p, &len, &tag, &cls, n);
        ASN1_get_object(&p, &len, &tag, &cls, n);
        p += len;
        ASN1_get_object(&p, &len, &tag, &cls, n - (p - der));
    }
    int rc = vc_out(out, p, len);
    OPENSSL_free(der);
    return rc ? VC_FAIL(ctx, VCERT_E_NO_MEMORY, "No memory for the signature") : VCERT_OK;
}

static const ASN1_OCTET_STRING *content_of(CMS_ContentInfo *cms)
{
    ASN1_OCTET_STRING **pos = CMS_get0_content(cms);
    return pos ? *pos : NULL;
}

/* Embeds data as the content, or drops the content when data is NULL. */
static int set_content(CMS_ContentInfo *cms, const void *data, int len)
{
    ASN1_OCTET_STRING **pos = CMS_get0_content(cms);
    if (!pos)
        return 0;
    if (!data)
        return CMS_set_detached(cms, 1);
    if (!*pos)
        *pos = ASN1_OCTET_STRING_new();
    return *pos && ASN1_OCTET_STRING_set(*pos, data, len);
}

/* ---------------------------------------------------------------- hashing */

VCERT_API uint32_t VCERT_HashMem(void *h, mem_blk_t *data, mem_blk_t *hash)
{
    vcert_ctx *ctx = VC_CTX(h);
    if (!ctx)
        return VCERT_E_FIND_SESSION;
    if (!data || (!data->data && data->len) || data->len < 0 || !hash)
        return VC_FAIL(ctx, VCERT_E_INVALID_PARAMETER, "Nothing to hash");
    unsigned char md[EVP_MAX_MD_SIZE];
    unsigned int n;
    if (!EVP_Digest(data->data, data->len, md, &n, SIGN_MD(), NULL))
        return VC_FAIL(ctx, VCERT_E_HASH, "The data can't be hashed");
    return vc_out(hash, md, n) ? VC_FAIL(ctx, VCERT_E_NO_MEMORY, "No memory for the hash") : VCERT_OK;
}

/* ---------------------------------------------------------------- signing */

typedef struct {
    uint32_t flag;
    CMS_ContentInfo *cms;   /* the signature the new one is added to, or NULL */
    EVP_MD_CTX *md;         /* digest of the data so far */
    BIO *content;           /* the data, kept for attached output */
    size_t fed;
} sign_stream_t;

static void free_sign_stream(sign_stream_t *s)
{
    if (!s)
        return;
    CMS_ContentInfo_free(s->cms);
    EVP_MD_CTX_free(s->md);
    BIO_free(s->content);
    free(s);
}

static int add_cert(CMS_ContentInfo *cms, X509 *x)
{
    STACK_OF(X509) *have = CMS_get1_certs(cms);
    int found = 0;
    for (int i = 0; i < sk_X509_num(have); i++)
        found |= !X509_cmp(sk_X509_value(have, i), x);
    sk_X509_pop_free(have, X509_free);
    return found || CMS_add1_cert(cms, x);
}

/* The own certificate, with the CAs above it from the store when the chain is asked for. */
static int add_certs(vcert_ctx *ctx, CMS_ContentInfo *cms, uint32_t flag)
{
    if (!(flag & (FLAG_SIGN_SENDCERT | FLAG_SIGN_SENDCHAIN)))
        return 1;
    X509 *x = ctx->mycert;
    if (!add_cert(cms, x))
        return 0;
    for (int depth = 0; (flag & FLAG_SIGN_SENDCHAIN) && depth < 16; depth++) {
        X509 *issuer = NULL;
        for (int i = 0; !issuer && i < sk_X509_num(ctx->certs); i++)
            if (X509_check_issued(sk_X509_value(ctx->certs, i), x) == X509_V_OK)
                issuer = sk_X509_value(ctx->certs, i);
        if (!issuer || issuer == x || !add_cert(cms, issuer))
            break;
        x = issuer;
    }
    return 1;
}

/* Adds the session's signer over digest md to cms (a new SignedData when NULL; taken) with the
 * content given (NULL: detached), and writes the result. */
static uint32_t add_signer(vcert_ctx *ctx, CMS_ContentInfo *cms, uint32_t flag,
                           const unsigned char *md, unsigned int mdlen,
                           const void *content, int content_len, mem_blk_t *out)
{
    if (!cms) {
        cms = CMS_ContentInfo_new();
        if (cms && !CMS_SignedData_init(cms)) {
            CMS_ContentInfo_free(cms);
            cms = NULL;
        }
    }
    CMS_SignerInfo *si = cms ? CMS_add1_signer(cms, ctx->mycert, ctx->key, SIGN_MD(),
                                               CMS_PARTIAL | CMS_BINARY | CMS_NOCERTS | CMS_NOSMIMECAP) : NULL;
    int ok = si && add_certs(ctx, cms, flag)
        && CMS_signed_add1_attr_by_NID(si, NID_pkcs9_contentType, V_ASN1_OBJECT, OBJ_nid2obj(NID_pkcs7_data), -1)
        && CMS_signed_add1_attr_by_NID(si, NID_pkcs9_messageDigest, V_ASN1_OCTET_STRING, md, mdlen)
        && CMS_SignerInfo_sign(si)
        && set_content(cms, (flag & FLAG_DETACHED) ? NULL : content ? content : "", content_len);
    uint32_t rc = ok ? write_cms(ctx, cms, flag & FLAG_PKCS7, out) : VC_FAIL(ctx, VCERT_E_SIGN, "The data can't be signed");
    CMS_ContentInfo_free(cms);
    return rc;
}

static uint32_t sign_init(vcert_ctx *ctx, uint32_t flag, const mem_blk_t *sign_in, sign_stream_t **out)
{
    *out = NULL;
    if (!ctx)
        return VCERT_E_FIND_SESSION;
    if (!ctx->key || !ctx->mycert)
        return VC_FAIL(ctx, VCERT_E_CERT_FIND_PRIVATE_KEY, "The session has no key and certificate to sign with");
    sign_stream_t *s = calloc(1, sizeof(*s));
    s->flag = flag;
    int pkcs7;
    if (sign_in && sign_in->data && sign_in->len > 0 && !(s->cms = read_signed(ctx, sign_in, &pkcs7))) {
        free(s);
        return VCERT_E_VERIFY_FORMAT;
    }
    s->md = EVP_MD_CTX_new();
    if (!(flag & FLAG_DETACHED))
        s->content = BIO_new(BIO_s_mem());
    if (!s->md || !EVP_DigestInit_ex(s->md, SIGN_MD(), NULL) || (!(flag & FLAG_DETACHED) && !s->content)) {
        free_sign_stream(s);
        return VC_FAIL(ctx, VCERT_E_SIGN, "Signing can't start");
    }
    *out = s;
    return VCERT_OK;
}

static uint32_t sign_update(vcert_ctx *ctx, sign_stream_t *s, const mem_blk_t *data)
{
    if (!data || !data->data || data->len <= 0)
        return VCERT_OK;
    if (!EVP_DigestUpdate(s->md, data->data, data->len)
        || (s->content && BIO_write(s->content, data->data, data->len) != data->len))
        return VC_FAIL(ctx, VCERT_E_SIGN, "The data can't be signed");
    s->fed += data->len;
    return VCERT_OK;
}

/* Signs and frees s. With no data, the content of the signature added to is signed. */
static uint32_t sign_final(vcert_ctx *ctx, sign_stream_t *s, mem_blk_t *out)
{
    const ASN1_OCTET_STRING *old = s->cms && !s->fed ? content_of(s->cms) : NULL;
    if (old) {
        mem_blk_t blk = { ASN1_STRING_length(old), (unsigned char *)ASN1_STRING_get0_data(old) };
        sign_update(ctx, s, &blk);
    }
    unsigned char md[EVP_MAX_MD_SIZE];
    unsigned int mdlen;
    char *content = NULL;
    long len = s->content ? BIO_get_mem_data(s->content, &content) : 0;
    uint32_t rc;
    if (EVP_DigestFinal_ex(s->md, md, &mdlen)) {
        rc = add_signer(ctx, s->cms, s->flag, md, mdlen, content, (int)len, out);
        s->cms = NULL;
    } else {
        rc = VC_FAIL(ctx, VCERT_E_HASH, "The data can't be hashed");
    }
    free_sign_stream(s);
    return rc;
}

VCERT_API uint32_t VCERT_SignMem(void *h, sign_param_t *param, mem_blk_t *data, mem_blk_t *sign_in, mem_blk_t *sign_out)
{
    vcert_ctx *ctx = VC_CTX(h);
    sign_stream_t *s;
    uint32_t rc = sign_init(ctx, param ? param->flag : 0, sign_in, &s);
    if (rc != VCERT_OK)
        return rc;
    if ((rc = sign_update(ctx, s, data)) != VCERT_OK) {
        free_sign_stream(s);
        return rc;
    }
    return sign_final(ctx, s, sign_out);
}

VCERT_API uint32_t VCERT_StrSignInitMem(void *h, sign_param_t *param, mem_blk_t *sign_in, void **hstr)
{
    return sign_init(VC_CTX(h), param ? param->flag : 0, sign_in, (sign_stream_t **)hstr);
}

VCERT_API uint32_t VCERT_StrSignUpdateMem(void *h, sign_param_t *param, void **hstr, mem_blk_t *data)
{
    if (!VC_CTX(h))
        return VCERT_E_FIND_SESSION;
    if (!hstr || !*hstr)
        return VC_FAIL(VC_CTX(h), VCERT_E_INVALID_CONTEXT, "No signing was started");
    return sign_update(VC_CTX(h), *hstr, data);
}

VCERT_API uint32_t VCERT_StrSignFinalMem(void *h, sign_param_t *param, void **hstr, mem_blk_t *sign_out)
{
    if (!VC_CTX(h))
        return VCERT_E_FIND_SESSION;
    if (!hstr || !*hstr)
        return VC_FAIL(VC_CTX(h), VCERT_E_INVALID_CONTEXT, "No signing was started");
    sign_stream_t *s = *hstr;
    *hstr = NULL;
    return sign_final(VC_CTX(h), s, sign_out);
}

/* A digest the caller holds, of any length, becomes the message digest of a detached simple
 * signature without certificates. */
VCERT_API uint32_t VCERT_SignHashMem(void *h, void *mycert, mem_blk_t *hash, mem_blk_t *sign)
{
    vcert_ctx *ctx = VC_CTX(h);
    if (!ctx)
        return VCERT_E_FIND_SESSION;
    if (!hash || !hash->data || hash->len <= 0)
        return VC_FAIL(ctx, VCERT_E_INVALID_PARAMETER, "No digest to sign");
    if (!ctx->key || !ctx->mycert)
        return VC_FAIL(ctx, VCERT_E_CERT_FIND_PRIVATE_KEY, "The session has no key and certificate to sign with");
    return add_signer(ctx, NULL, FLAG_DETACHED, hash->data, hash->len, NULL, 0, sign);
}

/* The signature keeps its form; it must not hold data yet. */
VCERT_API uint32_t VCERT_AttachSignMem(void *h, mem_blk_t *data, mem_blk_t *sign, mem_blk_t *output)
{
    vcert_ctx *ctx = VC_CTX(h);
    if (!ctx)
        return VCERT_E_FIND_SESSION;
    int pkcs7;
    CMS_ContentInfo *cms = read_signed(ctx, sign, &pkcs7);
    if (!cms)
        return VCERT_E_VERIFY_FORMAT;
    uint32_t rc;
    if (!CMS_is_detached(cms))
        rc = VC_FAIL(ctx, VCERT_E_INVALID_PARAMETER, "The signature holds data already");
    else if (!data || !data->data || data->len < 0 || !set_content(cms, data->data, data->len))
        rc = VC_FAIL(ctx, VCERT_E_INVALID_PARAMETER, "No data to attach");
    else
        rc = write_cms(ctx, cms, pkcs7, output);
    CMS_ContentInfo_free(cms);
    return rc;
}

VCERT_API uint32_t VCERT_DetachSignMem(void *h, mem_blk_t *input, mem_blk_t *data, mem_blk_t *sign)
{
    vcert_ctx *ctx = VC_CTX(h);
    if (!ctx)
        return VCERT_E_FIND_SESSION;
    int pkcs7;
    CMS_ContentInfo *cms = read_signed(ctx, input, &pkcs7);
    if (!cms)
        return VCERT_E_VERIFY_FORMAT;
    const ASN1_OCTET_STRING *c = content_of(cms);
    uint32_t rc;
    if (!c)
        rc = VC_FAIL(ctx, VCERT_E_INVALID_PARAMETER, "The signature holds no data");
    else if (vc_out(data, ASN1_STRING_get0_data(c), ASN1_STRING_length(c)))
        rc = VC_FAIL(ctx, VCERT_E_NO_MEMORY, "No memory for the data");
    else if (!set_content(cms, NULL, 0) || (rc = write_cms(ctx, cms, pkcs7, sign)) != VCERT_OK) {
        free(data->data);
        data->data = NULL;
        data->len = 0;
        rc = VC_FAIL(ctx, VCERT_E_SIGN, "The signature can't be written");
    }
    CMS_ContentInfo_free(cms);
    return rc;
}

/* ---------------------------------------------------------------- verifying */

static uint32_t signing_time(CMS_SignerInfo *si)
{
    int i = CMS_signed_get_attr_by_NID(si, NID_pkcs9_signingTime, -1);
    ASN1_TYPE *t = i < 0 ? NULL : X509_ATTRIBUTE_get0_type(CMS_signed_get_attr(si, i), 0);
    if (!t || (t->type != V_ASN1_UTCTIME && t->type != V_ASN1_GENERALIZEDTIME))
        return 0;
    return vc_time(t->value.asn1_string);
}

static X509 *signer_cert(CMS_SignerInfo *si, STACK_OF(X509) *certs)
{
    for (int i = 0; i < sk_X509_num(certs); i++)
        if (!CMS_SignerInfo_cert_cmp(si, sk_X509_value(certs, i)))
            return sk_X509_value(certs, i);
    return NULL;
}

/* One status a signer: its certificate (sent along, else from the session), its signature over
 * the data written through chain (signers without signed attributes fail), its key usage when
 * asked, and its chain. With FLAG_VERIFY_MINSIGNS, a failed signer or fewer than minsigns fails. */
static uint32_t check_signers(vcert_ctx *ctx, const verify_param_t *param, CMS_ContentInfo *cms,
                              BIO *chain, verify_result_t *res)
{
    uint32_t flag = param ? param->flag : 0;
    STACK_OF(CMS_SignerInfo) *sis = CMS_get0_SignerInfos(cms);
    int n = sk_CMS_SignerInfo_num(sis);
    if (n <= 0)
        return VC_FAIL(ctx, VCERT_E_VERIFY_FORMAT, "The data carries no signature");
    STACK_OF(X509) *sent = CMS_get1_certs(cms), *own = vc_all_certs(ctx);
    res->signs = calloc(n, sizeof(sign_status_t));
    res->signNum = n;
    uint32_t rc = VCERT_OK;
    for (int i = 0; i < n; i++) {
        CMS_SignerInfo *si = sk_CMS_SignerInfo_value(sis, i);
        sign_status_t *st = &res->signs[i];
        st->time = signing_time(si);
        X509 *x = signer_cert(si, sent);
        if (!x)
            x = signer_cert(si, own);
        if (!x) {
            st->status = VCERT_E_OPENKEY_NOT_FOUND;
        } else {
            st->cert = malloc(sizeof(certificate_t));
            vc_fill_cert(st->cert, x);
            CMS_SignerInfo_set1_signer_cert(si, x);
            if (CMS_signed_get_attr_count(si) <= 0 || CMS_SignerInfo_verify(si) <= 0
                    || CMS_SignerInfo_verify_content(si, chain) <= 0)
                st->status = VCERT_E_INVALID_SIGNATURE;
            else if ((flag & FLAG_VERIFY_KEYUSAGE) && (st->cert->keyUsage & param->keyUsage) != param->keyUsage)
                st->status = VCERT_E_INVALID_USAGE;
            else
                st->status = vc_verify_x509(ctx, x, flag);
        }
        if (st->status != VCERT_OK)
            rc = VCERT_W_ERROR;
    }
    if ((flag & FLAG_VERIFY_MINSIGNS) && (n < param->minsigns || rc != VCERT_OK))
        rc = VC_FAIL(ctx, VCERT_E_INSUFFICIENT_SIGNS, "Fewer valid signatures than the minimum asked");
    ERR_clear_error();
    sk_X509_pop_free(sent, X509_free);
    sk_X509_free(own);
    return rc;
}

VCERT_API void VCERT_FreeVerifyResult(void *h, verify_result_t *res)
{
    if (!res)
        return;
    for (int i = 0; i < res->signNum; i++) {
        vc_free_cert(res->signs[i].cert);
        free(res->signs[i].cert);
    }
    free(res->signs);
    res->signs = NULL;
    res->signNum = 0;
}

/* With FLAG_VERIFY_DELSIGN: the data when every signature goes (nSignToDelete < 0, or the last
 * one), else the signed data without signer nSignToDelete, in its form. */
static uint32_t delete_signature(vcert_ctx *ctx, const verify_param_t *param, CMS_ContentInfo *cms, int pkcs7,
                                 const unsigned char *data, int len, mem_blk_t *out)
{
    STACK_OF(CMS_SignerInfo) *sis = CMS_get0_SignerInfos(cms);
    int i = param->nSignToDelete, n = sk_CMS_SignerInfo_num(sis);
    if (i >= n)
        return VC_FAIL(ctx, VCERT_E_DELETE_SIGN, "No such signature");
    if (i < 0 || n == 1)
        return vc_out(out, data ? data : (const unsigned char *)"", len) ? VCERT_E_NO_MEMORY : VCERT_OK;
    /* A SignerInfo has no free function of its own: a SignedData taking it frees it. */
    CMS_ContentInfo *bin = CMS_ContentInfo_new();
    CMS_SignerInfo *si = sk_CMS_SignerInfo_delete(sis, i);
    if (bin && CMS_SignedData_init(bin))
        sk_CMS_SignerInfo_push(CMS_get0_SignerInfos(bin), si);
    CMS_ContentInfo_free(bin);
    return write_cms(ctx, cms, pkcs7, out);
}

typedef struct {
    CMS_ContentInfo *cms;       /* NULL while attached signed data is still being collected */
    int pkcs7;
    BIO *chain;                 /* the signature's digests of the data written through so far */
    BIO *kept;                  /* attached signed data collected, or detached data kept to hand back */
    int given;                  /* detached data was given */
    const unsigned char *data;  /* the detached data, once whole */
    int len;
} verify_stream_t;

static void free_verify_stream(verify_stream_t *s)
{
    CMS_ContentInfo_free(s->cms);
    BIO_free_all(s->chain);
    BIO_free(s->kept);
    free(s);
}

/* Starts on the signature; an attached signature's content goes through its digests now. */
static uint32_t verify_open(vcert_ctx *ctx, verify_stream_t *s, const mem_blk_t *sign)
{
    if (!(s->cms = read_signed(ctx, sign, &s->pkcs7)))
        return VCERT_E_VERIFY_FORMAT;
    BIO *sink = BIO_new(BIO_s_null());
    if (!(s->chain = CMS_dataInit(s->cms, sink))) {
        BIO_free(sink);
        return VC_FAIL(ctx, VCERT_E_VERIFY, "The signature's digests can't be set up");
    }
    const ASN1_OCTET_STRING *c = content_of(s->cms);
    if (c && ASN1_STRING_length(c) > 0)
        BIO_write(s->chain, ASN1_STRING_get0_data(c), ASN1_STRING_length(c));
    return VCERT_OK;
}

static void verify_data(verify_stream_t *s, const mem_blk_t *data)
{
    if (!data || !data->data || data->len <= 0 || !CMS_is_detached(s->cms))
        return;
    BIO_write(s->chain, data->data, data->len);
    if (s->kept)
        BIO_write(s->kept, data->data, data->len);
    s->given = 1;
}

/* Checks the signers and frees s. */
static uint32_t verify_finish(vcert_ctx *ctx, const verify_param_t *param, verify_stream_t *s,
                              mem_blk_t *out, verify_result_t *res)
{
    char *p = NULL;
    long n = s->kept ? BIO_get_mem_data(s->kept, &p) : 0;
    uint32_t rc = VCERT_OK;
    if (!s->cms) {
        mem_blk_t sign = { (int)n, (unsigned char *)p };
        rc = verify_open(ctx, s, &sign);
    } else if (s->kept) {
        s->data = (unsigned char *)p;
        s->len = (int)n;
    }
    if (rc == VCERT_OK && CMS_is_detached(s->cms) && !s->given)
        rc = VC_FAIL(ctx, VCERT_E_INVALID_PARAMETER, "A detached signature needs its data");
    if (rc == VCERT_OK)
        rc = check_signers(ctx, param, s->cms, s->chain, res);
    if ((rc == VCERT_OK || rc == VCERT_W_ERROR) && param && (param->flag & FLAG_VERIFY_DELSIGN) && out) {
        const ASN1_OCTET_STRING *c = content_of(s->cms);
        uint32_t del = c ? delete_signature(ctx, param, s->cms, s->pkcs7, ASN1_STRING_get0_data(c), ASN1_STRING_length(c), out)
                         : delete_signature(ctx, param, s->cms, s->pkcs7, s->data, s->len, out);
        if (del != VCERT_OK)
            rc = del;
    }
    if (rc != VCERT_OK && rc != VCERT_W_ERROR)
        VCERT_FreeVerifyResult(ctx, res);
    free_verify_stream(s);
    return rc;
}

/* Attached: the signed data in inSign (or in data when inSign is empty); detached: the signature
 * in inSign and the data beside it. */
VCERT_API uint32_t VCERT_VerifyMem(void *h, verify_param_t *param, mem_blk_t *data, mem_blk_t *in_sign,
                                   mem_blk_t *output, verify_result_t *res)
{
    vcert_ctx *ctx = VC_CTX(h);
    if (!ctx)
        return VCERT_E_FIND_SESSION;
    res->signNum = 0;
    res->signs = NULL;
    int has_sign = in_sign && in_sign->data && in_sign->len > 0;
    verify_stream_t *s = calloc(1, sizeof(*s));
    uint32_t rc = verify_open(ctx, s, has_sign ? in_sign : data);
    if (rc != VCERT_OK) {
        free_verify_stream(s);
        return rc;
    }
    if (has_sign) {
        verify_data(s, data);
        if (s->given) {
            s->data = data->data;
            s->len = data->len;
        }
    }
    return verify_finish(ctx, param, s, output, res);
}

/* With a signature here the stream is its detached data; without, the stream is the signed data. */
VCERT_API uint32_t VCERT_StrVerifyInitMem(void *h, verify_param_t *param, mem_blk_t *sign_in, void **hstr)
{
    vcert_ctx *ctx = VC_CTX(h);
    *hstr = NULL;
    if (!ctx)
        return VCERT_E_FIND_SESSION;
    verify_stream_t *s = calloc(1, sizeof(*s));
    uint32_t rc = VCERT_OK;
    if (sign_in && sign_in->data && sign_in->len > 0)
        rc = verify_open(ctx, s, sign_in);
    if (!s->cms || (param && (param->flag & FLAG_VERIFY_DELSIGN)))
        s->kept = BIO_new(BIO_s_mem());
    if (rc != VCERT_OK) {
        free_verify_stream(s);
        return rc;
    }
    *hstr = s;
    return VCERT_OK;
}

VCERT_API uint32_t VCERT_StrVerifyUpdateMem(void *h, verify_param_t *param, void **hstr, mem_blk_t *data)
{
    if (!VC_CTX(h))
        return VCERT_E_FIND_SESSION;
    if (!hstr || !*hstr)
        return VC_FAIL(VC_CTX(h), VCERT_E_INVALID_CONTEXT, "No verification was started");
    verify_stream_t *s = *hstr;
    if (!s->cms) {
        if (data && data->data && data->len > 0)
            BIO_write(s->kept, data->data, data->len);
    } else {
        verify_data(s, data);
    }
    return VCERT_OK;
}

VCERT_API uint32_t VCERT_StrVerifyFinalMem(void *h, verify_param_t *param, void **hstr, mem_blk_t *sign_out,
                                           verify_result_t *res)
{
    vcert_ctx *ctx = VC_CTX(h);
    if (!ctx)
        return VCERT_E_FIND_SESSION;
    if (!hstr || !*hstr)
        return VC_FAIL(ctx, VCERT_E_INVALID_CONTEXT, "No verification was started");
    verify_stream_t *s = *hstr;
    *hstr = NULL;
    res->signNum = 0;
    res->signs = NULL;
    return verify_finish(ctx, param, s, sign_out, res);
}

/* ---------------------------------------------------------------- signed and PKCS#7 data */

static char *obj_name(const ASN1_OBJECT *o)
{
    char buf[128];
    OBJ_obj2txt(buf, sizeof(buf), o, 0);
    return strdup(buf);
}

static char *alg_name(const X509_ALGOR *alg)
{
    const ASN1_OBJECT *o = NULL;
    X509_ALGOR_get0(&o, NULL, NULL, alg);
    return o ? obj_name(o) : NULL;
}

static void fill_issuer_serial(X509_NAME *issuer, ASN1_INTEGER *serial, char **out_issuer, char **out_serial)
{
    *out_issuer = issuer ? vc_name(issuer) : NULL;
    *out_serial = serial ? vc_serial(serial) : NULL;
}

/* Type 0 simple, 1 PKCS#7 attached, 3 PKCS#7 detached. */
VCERT_API uint32_t VCERT_SignedInfoMem(void *h, mem_blk_t *sign, sign_info_result_t *info)
{
    vcert_ctx *ctx = VC_CTX(h);
    memset(info, 0, sizeof(*info));
    if (!ctx)
        return VCERT_E_FIND_SESSION;
    int pkcs7;
    CMS_ContentInfo *cms = read_signed(ctx, sign, &pkcs7);
    if (!cms)
        return VCERT_E_VERIFY_FORMAT;
    info->type = !pkcs7 ? 0 : CMS_is_detached(cms) ? 3 : 1;
    STACK_OF(CMS_SignerInfo) *sis = CMS_get0_SignerInfos(cms);
    info->signNum = sk_CMS_SignerInfo_num(sis);
    info->infos = calloc(info->signNum ? info->signNum : 1, sizeof(sign_info_t));
    for (uint32_t i = 0; i < info->signNum; i++) {
        CMS_SignerInfo *si = sk_CMS_SignerInfo_value(sis, i);
        ASN1_OCTET_STRING *keyid = NULL;
        X509_NAME *issuer = NULL;
        ASN1_INTEGER *serial = NULL;
        alt_certid_t *id = calloc(1, sizeof(alt_certid_t));
        CMS_SignerInfo_get0_signer_id(si, &keyid, &issuer, &serial);
        if (keyid) {
            id->type = 1;
            id->fld1 = vc_hex(ASN1_STRING_get0_data(keyid), ASN1_STRING_length(keyid));
        } else {
            fill_issuer_serial(issuer, serial, (char **)&id->fld1, (char **)&id->fld2);
        }
        info->infos[i].time = signing_time(si);
        info->infos[i].signer_certid = id;
    }
    CMS_ContentInfo_free(cms);
    return VCERT_OK;
}

VCERT_API void VCERT_FreeSignedInfoResult(void *h, sign_info_result_t *info)
{
    if (!info)
        return;
    for (uint32_t i = 0; info->infos && i < info->signNum; i++) {
        alt_certid_t *id = info->infos[i].signer_certid;
        if (id) {
            free(id->fld1);
            free(id->fld2);
            free(id);
        }
    }
    free(info->infos);
    memset(info, 0, sizeof(*info));
}

/* An attribute as "name=value": an object by its name, a time as text, else the value's DER in hex. */
static char *attr_text(X509_ATTRIBUTE *a)
{
    BIO *b = BIO_new(BIO_s_mem());
    char name[128];
    OBJ_obj2txt(name, sizeof(name), X509_ATTRIBUTE_get0_object(a), 0);
    BIO_printf(b, "%s=", name);
    ASN1_TYPE *t = X509_ATTRIBUTE_get0_type(a, 0);
    if (t && t->type == V_ASN1_OBJECT) {
        OBJ_obj2txt(name, sizeof(name), t->value.object, 0);
        BIO_puts(b, name);
    } else if (t && (t->type == V_ASN1_UTCTIME || t->type == V_ASN1_GENERALIZEDTIME)) {
        ASN1_TIME_print(b, t->value.asn1_string);
    } else if (t) {
        unsigned char *der = NULL;
        int n = i2d_ASN1_TYPE(t, &der);
        char *s = vc_hex(der, n > 0 ? n : 0);
        BIO_puts(b, s);
        free(s);
        OPENSSL_free(der);
    }
    return vc_bio_text(b);
}

static void fill_pkcs7_signer(pkcs7_signer_t *out, CMS_SignerInfo *si)
{
    X509_ALGOR *dig = NULL, *sig = NULL;
    ASN1_OCTET_STRING *keyid = NULL;
    X509_NAME *issuer = NULL;
    ASN1_INTEGER *serial = NULL;
    CMS_SignerInfo_get0_algs(si, NULL, NULL, &dig, &sig);
    out->digest = alg_name(dig);
    out->encryption = alg_name(sig);
    CMS_SignerInfo_get0_signer_id(si, &keyid, &issuer, &serial);
    fill_issuer_serial(issuer, serial, &out->signer.issuer, &out->signer.serialNumber);
    int n = CMS_signed_get_attr_count(si);
    out->authAttr_num = n > 0 ? n : 0;
    char **attrs = calloc(out->authAttr_num + 1, sizeof(char *));
    for (uint32_t i = 0; i < out->authAttr_num; i++)
        attrs[i] = attr_text(CMS_signed_get_attr(si, i));
    out->authAttrs = attrs;
    n = CMS_unsigned_get_attr_count(si);
    out->unauthAttr_num = n > 0 ? n : 0;
    attrs = calloc(out->unauthAttr_num + 1, sizeof(char *));
    for (uint32_t i = 0; i < out->unauthAttr_num; i++)
        attrs[i] = attr_text(CMS_unsigned_get_attr(si, i));
    out->unauthAttrs = attrs;
}

/* Reads the DER header at *p and goes into its value, or past it with skip. Returns class | tag,
 * or -1. */
static int der_step(const unsigned char **p, const unsigned char *end, int skip)
{
    long len;
    int tag, cls;
    if (*p >= end || (ASN1_get_object(p, &len, &tag, &cls, end - *p) & 0x80))
        return -1;
    if (skip)
        *p += len;
    return cls | tag;
}

/* The content-encryption algorithm of an EnvelopedData, which CMS has no getter for: its DER is
 * walked into ContentInfo, [0] and EnvelopedData, then to the first SEQUENCE there (the
 * EncryptedContentInfo) and past that one's content type. */
static char *enveloped_cipher(CMS_ContentInfo *cms)
{
    unsigned char *der = NULL;
    int total = i2d_CMS_ContentInfo(cms, &der);
    const unsigned char *p = der, *end = der + (total > 0 ? total : 0);
    int ok = der_step(&p, end, 0) >= 0 && der_step(&p, end, 1) >= 0 && der_step(&p, end, 0) >= 0
        && der_step(&p, end, 0) >= 0;
    for (int tag = 0; ok && tag != V_ASN1_SEQUENCE; ) {
        const unsigned char *q = p;
        tag = der_step(&q, end, 0);
        ok = tag >= 0 && (tag == V_ASN1_SEQUENCE ? (p = q) != NULL : der_step(&p, end, 1) >= 0);
    }
    ok = ok && der_step(&p, end, 1) >= 0;
    X509_ALGOR *alg = ok ? d2i_X509_ALGOR(NULL, &p, end - p) : NULL;
    char *name = alg ? alg_name(alg) : NULL;
    X509_ALGOR_free(alg);
    OPENSSL_free(der);
    ERR_clear_error();
    return name;
}

static void fill_recipients(pkcs7_info_t *info, CMS_ContentInfo *cms)
{
    STACK_OF(CMS_RecipientInfo) *ris = CMS_get0_RecipientInfos(cms);
    info->recipient_num = sk_CMS_RecipientInfo_num(ris);
    info->recipients = calloc(info->recipient_num + 1, sizeof(pkcs7_recipient_t));
    for (uint32_t i = 0; i < info->recipient_num; i++) {
        CMS_RecipientInfo *ri = sk_CMS_RecipientInfo_value(ris, i);
        ASN1_OCTET_STRING *keyid = NULL;
        X509_NAME *issuer = NULL;
        ASN1_INTEGER *serial = NULL;
        X509_ALGOR *alg = NULL;
        if (CMS_RecipientInfo_type(ri) != CMS_RECIPINFO_TRANS)
            continue;
        CMS_RecipientInfo_ktri_get0_algs(ri, NULL, NULL, &alg);
        info->recipients[i].publicKey = alg_name(alg);
        CMS_RecipientInfo_ktri_get0_signer_id(ri, &keyid, &issuer, &serial);
        fill_issuer_serial(issuer, serial, &info->recipients[i].recipient.issuer,
                           &info->recipients[i].recipient.serialNumber);
    }
}

/* Type 2 signed, 10 detached signed, 4 enveloped. */
VCERT_API uint32_t VCERT_GetPkcs7InfoMem(void *h, mem_blk_t *pkcs7, pkcs7_info_t *info)
{
    vcert_ctx *ctx = VC_CTX(h);
    if (!ctx)
        return VCERT_E_FIND_SESSION;
    if (!info)
        return VC_FAIL(ctx, VCERT_E_INVALID_PARAMETER, "No place for the result");
    memset(info, 0, sizeof(*info));
    int form;
    CMS_ContentInfo *cms = read_cms(pkcs7, &form);
    int nid = cms ? OBJ_obj2nid(CMS_get0_type(cms)) : NID_undef;
    uint32_t rc = VCERT_OK;
    if (nid == NID_pkcs7_signed) {
        info->type = CMS_is_detached(cms) ? 10 : 2;
        STACK_OF(CMS_SignerInfo) *sis = CMS_get0_SignerInfos(cms);
        info->signer_num = sk_CMS_SignerInfo_num(sis);
        info->signers = calloc(info->signer_num + 1, sizeof(pkcs7_signer_t));
        for (uint32_t i = 0; i < info->signer_num; i++)
            fill_pkcs7_signer(&info->signers[i], sk_CMS_SignerInfo_value(sis, i));
    } else if (nid == NID_pkcs7_enveloped) {
        info->type = 4;
        info->dataCipher = enveloped_cipher(cms);
        fill_recipients(info, cms);
    } else {
        rc = VC_FAIL(ctx, VCERT_E_PKCS7_READ, "The data is no signed or enveloped PKCS#7 message");
    }
    CMS_ContentInfo_free(cms);
    return rc;
}

static void free_attrs(uint32_t n, void *attrs)
{
    for (uint32_t i = 0; attrs && i < n; i++)
        free(((char **)attrs)[i]);
    free(attrs);
}

VCERT_API void VCERT_FreePkcs7Info(void *h, pkcs7_info_t *info)
{
    if (!info)
        return;
    for (uint32_t i = 0; info->signers && i < info->signer_num; i++) {
        pkcs7_signer_t *s = &info->signers[i];
        free(s->digest);
        free(s->encryption);
        free(s->signer.issuer);
        free(s->signer.serialNumber);
        free_attrs(s->authAttr_num, s->authAttrs);
        free_attrs(s->unauthAttr_num, s->unauthAttrs);
    }
    free(info->signers);
    free(info->dataCipher);
    for (uint32_t i = 0; info->recipients && i < info->recipient_num; i++) {
        free(info->recipients[i].publicKey);
        free(info->recipients[i].recipient.issuer);
        free(info->recipients[i].recipient.serialNumber);
    }
    free(info->recipients);
    memset(info, 0, sizeof(*info));
}
