/*
 * Stand-in for the native PKI toolkit (rpki1.dll / zpki1.dll): encrypting and decrypting, in
 * memory and as a stream, and reading who an encrypted message is for. OpenSSL's CMS does the
 * work.
 *
 * Format: a CMS EnvelopedData (BER, indefinite lengths, as OpenSSL streams it), content encrypted
 * with AES-256-CBC under a key sent to each recipient's certificate. The sender's certificate
 * travels in the EnvelopedData's originatorInfo (version 2 then). The Pkcs7 flag and the
 * "detached" flag change nothing: every path writes and reads this one format.
 *
 * Stream decryption: InitMem reads the message's head (up to the encrypted content), decrypts the
 * content key and consumes nothing (bytes_left is the whole chunk). UpdateMem walks the message
 * from its start and returns the plaintext of the ciphertext it consumed; it holds at least the
 * chunk's last byte back until the chunk that completes the message, which it consumes whole.
 * FinalMem only names the sender.
 */
#include <stdlib.h>
#include <string.h>
#include <openssl/cms.h>
#include <openssl/err.h>
#include "vcert.h"

#define ENC_TYPE_ENVELOPE 1u    /* encrypt_type_t EncryptPkcs7_Envelope: a PKCS#7 envelope */
#define MAX_DEPTH 16

static const unsigned char enveloped_oid[] = { 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x07, 0x03 };

/* ---------------------------------------------------------------- BER */

/* Reads the header at p (n bytes there): 1 read, 0 incomplete, -1 malformed. len -1: indefinite. */
static int get_hdr(const unsigned char *p, size_t n, int *tag, long *len, size_t *hlen)
{
    if (n < 2)
        return 0;
    if ((p[0] & 0x1F) == 0x1F)
        return -1;
    *tag = p[0];
    if (p[1] < 0x80) {
        *len = p[1];
        *hlen = 2;
        return 1;
    }
    if (p[1] == 0x80) {
        *len = -1;
        *hlen = 2;
        return (p[0] & 0x20) ? 1 : -1;
    }
    size_t k = p[1] & 0x7F;
    if (k > 4)
        return -1;
    if (n < 2 + k)
        return 0;
    long v = 0;
    for (size_t i = 0; i < k; i++)
        v = v << 8 | p[2 + i];
    *len = v;
    *hlen = 2 + k;
    return 1;
}

/* Size of the whole encoding at p: > 0, 0 incomplete, -1 malformed. */
static long tlv_size(const unsigned char *p, size_t n, int depth)
{
    int tag;
    long len;
    size_t h;
    int r = get_hdr(p, n, &tag, &len, &h);
    if (r <= 0)
        return r;
    if (len >= 0)
        return h + (size_t)len <= n ? (long)(h + len) : 0;
    if (depth > MAX_DEPTH)
        return -1;
    for (size_t pos = h;;) {
        if (pos + 2 > n)
            return 0;
        if (p[pos] == 0 && p[pos + 1] == 0)
            return (long)(pos + 2);
        long s = tlv_size(p + pos, n - pos, depth + 1);
        if (s <= 0)
            return s;
        pos += s;
    }
}

static size_t put_hdr(unsigned char *p, int tag, size_t len)
{
    size_t k = len < 0x80 ? 0 : len < 0x100 ? 1 : len < 0x10000 ? 2 : 3;
    p[0] = (unsigned char)tag;
    p[1] = (unsigned char)(k ? 0x80 | k : len);
    for (size_t i = 0; i < k; i++)
        p[2 + i] = (unsigned char)(len >> (8 * (k - 1 - i)));
    return 2 + k;
}

/* ---------------------------------------------------------------- certificate ids */

static void set_id(alt_certid_t *id, const ASN1_OCTET_STRING *keyid, const X509_NAME *issuer,
                   const ASN1_INTEGER *serial)
{
    memset(id, 0, sizeof(*id));
    if (issuer && serial) {
        id->type = 0;
        id->fld1 = vc_name(issuer);
        id->fld2 = vc_serial(serial);
    } else if (keyid) {
        id->type = 1;
        id->fld1 = vc_hex(ASN1_STRING_get0_data(keyid), ASN1_STRING_length(keyid));
    }
}

/* 1 when one of the message's recipient infos names cert. */
static int meant_for(CMS_ContentInfo *cms, X509 *cert)
{
    STACK_OF(CMS_RecipientInfo) *ris = CMS_get0_RecipientInfos(cms);
    for (int i = 0; i < sk_CMS_RecipientInfo_num(ris); i++) {
        CMS_RecipientInfo *ri = sk_CMS_RecipientInfo_value(ris, i);
        if (CMS_RecipientInfo_type(ri) == CMS_RECIPINFO_TRANS && CMS_RecipientInfo_ktri_cert_cmp(ri, cert) == 0)
            return 1;
        if (CMS_RecipientInfo_type(ri) == CMS_RECIPINFO_AGREE) {
            STACK_OF(CMS_RecipientEncryptedKey) *reks = CMS_RecipientInfo_kari_get0_reks(ri);
            for (int j = 0; j < sk_CMS_RecipientEncryptedKey_num(reks); j++)
                if (CMS_RecipientEncryptedKey_cert_cmp(sk_CMS_RecipientEncryptedKey_value(reks, j), cert) == 0)
                    return 1;
        }
    }
    return 0;
}

/* The sender's certificate from originatorInfo (owned), or NULL. */
static X509 *sender_of(CMS_ContentInfo *cms)
{
    STACK_OF(X509) *certs = CMS_get1_certs(cms);
    X509 *x = sk_X509_num(certs) > 0 ? sk_X509_shift(certs) : NULL;
    sk_X509_pop_free(certs, X509_free);
    ERR_clear_error();
    return x;
}

/* Checks that cms is an EnvelopedData for the session's key, decrypts the content key and returns
 * the content's cipher, ready to decrypt, and the sender (either owned). */
static uint32_t open_env(vcert_ctx *ctx, CMS_ContentInfo *cms, EVP_CIPHER_CTX **cipher, X509 **sender)
{
    *cipher = NULL;
    *sender = NULL;
    if (!cms || OBJ_obj2nid(CMS_get0_type(cms)) != NID_pkcs7_enveloped)
        return VC_FAIL(ctx, VCERT_E_DECRYPT_FORMAT, "The data is not encrypted");
    if (!ctx->key || !ctx->mycert)
        return VC_FAIL(ctx, VCERT_E_CERT_FIND_PRIVATE_KEY, "The session has no key to decrypt with");
    if (!meant_for(cms, ctx->mycert))
        return VC_FAIL(ctx, VCERT_E_DECRYPT_NO_RECIPIENT, "The message is not meant for the session's certificate");
    if (CMS_decrypt_set1_pkey_and_peer(cms, ctx->key, ctx->mycert, NULL) != 1)
        return VC_FAIL(ctx, VCERT_E_DECRYPT, "The content key can't be decrypted");
    /* CMS_dataInit sets the cipher up with the key and IV; its context is copied out. */
    BIO *chain = CMS_dataInit(cms, NULL);
    BIO *b = chain ? BIO_find_type(chain, BIO_TYPE_CIPHER) : NULL;
    EVP_CIPHER_CTX *c = NULL;
    if (b)
        BIO_get_cipher_ctx(b, &c);
    if (c) {
        *cipher = EVP_CIPHER_CTX_new();
        if (!EVP_CIPHER_CTX_copy(*cipher, c)) {
            EVP_CIPHER_CTX_free(*cipher);
            *cipher = NULL;
        }
    }
    BIO_free_all(chain);
    if (!*cipher)
        return VC_FAIL(ctx, VCERT_E_DECRYPT, "The content cipher can't be set up");
    *sender = sender_of(cms);
    return VCERT_OK;
}

/* ---------------------------------------------------------------- encrypting */

typedef struct {
    BIO *out;                /* the encoded message as it grows */
    BIO *in;                 /* the chain the plaintext is written to */
    CMS_ContentInfo *cms;
    unsigned char *origin;   /* originatorInfo with the sender's certificate, put in the first output */
    size_t origin_len;
} enc_str_t;

static void enc_free(enc_str_t *s)
{
    if (!s)
        return;
    if (s->in)
        BIO_free_all(s->in);
    else
        BIO_free(s->out);
    CMS_ContentInfo_free(s->cms);
    free(s->origin);
    free(s);
}

/* originatorInfo [0] { certs [0] { certificate } } of the session's own certificate. */
static void make_origin(enc_str_t *s, X509 *x)
{
    unsigned char *der = NULL;
    int n = x ? i2d_X509(x, &der) : 0;
    if (n <= 0)
        return;
    unsigned char certs[8];
    size_t ch = put_hdr(certs, 0xA0, n);
    s->origin = malloc(n + 16);
    size_t k = put_hdr(s->origin, 0xA0, ch + n);
    memcpy(s->origin + k, certs, ch);
    memcpy(s->origin + k + ch, der, n);
    s->origin_len = k + ch + n;
    OPENSSL_free(der);
}

static uint32_t enc_init(vcert_ctx *ctx, encrypt_param_t *param, enc_str_t **out)
{
    *out = NULL;
    if (!ctx)
        return VCERT_E_FIND_SESSION;
    if (!param || param->receiverNum <= 0 || !param->receivers)
        return VC_FAIL(ctx, VCERT_E_INVALID_PARAMETER, "No recipients");
    STACK_OF(X509) *recips = sk_X509_new_null();
    for (int i = 0; i < param->receiverNum; i++) {
        X509 *x = vc_find(ctx, &param->receivers[i]);
        if (!x) {
            sk_X509_free(recips);
            return VC_FAIL(ctx, VCERT_E_CERT_NOT_FOUND, "A recipient's certificate is not in the store");
        }
        sk_X509_push(recips, x);
    }
    enc_str_t *s = calloc(1, sizeof(*s));
    s->cms = CMS_encrypt(recips, NULL, EVP_aes_256_cbc(), CMS_BINARY | CMS_STREAM | CMS_PARTIAL);
    sk_X509_free(recips);
    s->out = BIO_new(BIO_s_mem());
    if (s->cms && s->out)
        s->in = BIO_new_CMS(s->out, s->cms);
    if (!s->in) {
        enc_free(s);
        return VC_FAIL(ctx, VCERT_E_ENCRYPT, "The message can't be started");
    }
    make_origin(s, ctx->mycert);
    *out = s;
    return VCERT_OK;
}

/* Puts originatorInfo after the version (made 2) in the head OpenSSL streamed (its CMS_add1_cert
 * refuses an EnvelopedData without originatorInfo); the head's lengths are indefinite, so nothing
 * else changes. */
static int splice_origin(enc_str_t *s, unsigned char *buf, size_t *n)
{
    size_t pos = 0, h;
    int tag;
    long len;
    for (int i = 0; i < 4; i++) {
        if (get_hdr(buf + pos, *n - pos, &tag, &len, &h) != 1)
            return -1;
        if (i == 1) {
            long t = tlv_size(buf + pos, *n - pos, 0);
            if (tag != 0x06 || t <= 0)
                return -1;
            pos += t;
        } else if (len != -1) {
            return -1;
        } else {
            pos += h;
        }
    }
    if (get_hdr(buf + pos, *n - pos, &tag, &len, &h) != 1 || tag != 0x02 || len != 1 || pos + h + 1 > *n)
        return -1;
    buf[pos + h] = 2;
    pos += h + 1;
    memmove(buf + pos + s->origin_len, buf + pos, *n - pos);
    memcpy(buf + pos, s->origin, s->origin_len);
    *n += s->origin_len;
    free(s->origin);
    s->origin = NULL;
    return 0;
}

/* Moves what the message has grown by into out. */
static uint32_t enc_drain(vcert_ctx *ctx, enc_str_t *s, mem_blk_t *out)
{
    size_t n = BIO_pending(s->out);
    unsigned char *buf = malloc(n + s->origin_len + 1);
    if (n > 0 && BIO_read(s->out, buf, (int)n) != (int)n) {
        free(buf);
        return VC_FAIL(ctx, VCERT_E_ENCRYPT, "The message can't be read back");
    }
    if (n > 0 && s->origin && splice_origin(s, buf, &n)) {
        free(buf);
        return VC_FAIL(ctx, VCERT_E_ENCRYPT, "The sender can't be added");
    }
    out->data = buf;
    out->len = (int)n;
    return VCERT_OK;
}

static uint32_t enc_update(vcert_ctx *ctx, enc_str_t *s, const mem_blk_t *in, mem_blk_t *out)
{
    if (in && in->len > 0 && BIO_write(s->in, in->data, in->len) != in->len)
        return VC_FAIL(ctx, VCERT_E_ENCRYPT, "The data can't be encrypted");
    return enc_drain(ctx, s, out);
}

/* Finishes the message and frees s. */
static uint32_t enc_final(vcert_ctx *ctx, enc_str_t *s, mem_blk_t *out)
{
    uint32_t rc = VCERT_OK;
    if (BIO_flush(s->in) != 1)
        rc = VC_FAIL(ctx, VCERT_E_ENCRYPT, "The message can't be finished");
    while (s->in != s->out) {
        BIO *next = BIO_pop(s->in);
        BIO_free(s->in);
        s->in = next;
    }
    s->in = NULL;
    if (rc == VCERT_OK)
        rc = enc_drain(ctx, s, out);
    enc_free(s);
    return rc;
}

VCERT_API uint32_t VCERT_EncryptMem(void *h, encrypt_param_t *param, mem_blk_t *data, mem_blk_t *output)
{
    vcert_ctx *ctx = VC_CTX(h);
    enc_str_t *s;
    mem_blk_t none = { 0, NULL };
    output->data = NULL;
    output->len = 0;
    uint32_t rc = enc_init(ctx, param, &s);
    if (rc != VCERT_OK)
        return rc;
    if (data && data->len > 0 && BIO_write(s->in, data->data, data->len) != data->len) {
        enc_final(ctx, s, &none);
        free(none.data);
        return VC_FAIL(ctx, VCERT_E_ENCRYPT, "The data can't be encrypted");
    }
    return enc_final(ctx, s, output);
}

VCERT_API uint32_t VCERT_StrEncryptInitMem(void *h, encrypt_param_t *param, void **hstr)
{
    return enc_init(VC_CTX(h), param, (enc_str_t **)hstr);
}

VCERT_API uint32_t VCERT_StrEncryptUpdateMem(void *h, encrypt_param_t *param, void **hstr, mem_blk_t *data_in,
                                             mem_blk_t *data_out)
{
    vcert_ctx *ctx = VC_CTX(h);
    data_out->data = NULL;
    data_out->len = 0;
    if (!ctx)
        return VCERT_E_FIND_SESSION;
    if (!hstr || !*hstr)
        return VC_FAIL(ctx, VCERT_E_INVALID_PARAMETER, "No encryption in progress");
    uint32_t rc = enc_update(ctx, *hstr, data_in, data_out);
    if (rc != VCERT_OK) {
        /* the caller gives up after a failed update: the state goes now */
        enc_free(*hstr);
        *hstr = NULL;
    }
    return rc;
}

VCERT_API uint32_t VCERT_StrEncryptFinalMem(void *h, encrypt_param_t *param, void **hstr, mem_blk_t *data_out)
{
    vcert_ctx *ctx = VC_CTX(h);
    data_out->data = NULL;
    data_out->len = 0;
    if (!ctx)
        return VCERT_E_FIND_SESSION;
    if (!hstr || !*hstr)
        return VC_FAIL(ctx, VCERT_E_INVALID_PARAMETER, "No encryption in progress");
    enc_str_t *s = *hstr;
    *hstr = NULL;
    return enc_final(ctx, s, data_out);
}

/* ---------------------------------------------------------------- decrypting */

static void fill_result(decrypt_result_t *result, X509 *sender)
{
    if (result && sender)
        vc_fill_cert(&result->sender, sender);
}

VCERT_API uint32_t VCERT_DecryptMem(void *h, decrypt_param_t *param, mem_blk_t *input, mem_blk_t *output,
                                    decrypt_result_t *result)
{
    vcert_ctx *ctx = VC_CTX(h);
    output->data = NULL;
    output->len = 0;
    if (!ctx)
        return VCERT_E_FIND_SESSION;
    if (!input || !input->data || input->len <= 0)
        return VC_FAIL(ctx, VCERT_E_INVALID_PARAMETER, "Nothing to decrypt");
    const unsigned char *p = input->data;
    CMS_ContentInfo *cms = d2i_CMS_ContentInfo(NULL, &p, input->len);
    EVP_CIPHER_CTX *cipher;
    X509 *sender;
    uint32_t rc = open_env(ctx, cms, &cipher, &sender);
    ASN1_OCTET_STRING **content = cms ? CMS_get0_content(cms) : NULL;
    if (rc == VCERT_OK && (!content || !*content))
        rc = VC_FAIL(ctx, VCERT_E_DECRYPT_FORMAT, "The message holds no encrypted content");
    if (rc == VCERT_OK) {
        int n = ASN1_STRING_length(*content), m = 0, f = 0;
        unsigned char *buf = malloc(n + 2 * EVP_MAX_BLOCK_LENGTH);
        if (EVP_DecryptUpdate(cipher, buf, &m, ASN1_STRING_get0_data(*content), n) != 1
                || EVP_DecryptFinal_ex(cipher, buf + m, &f) != 1) {
            free(buf);
            rc = VC_FAIL(ctx, VCERT_E_DECRYPT, "The content can't be decrypted");
        } else {
            output->data = buf;
            output->len = m + f;
            fill_result(result, sender);
        }
    }
    EVP_CIPHER_CTX_free(cipher);
    X509_free(sender);
    CMS_ContentInfo_free(cms);
    ERR_clear_error();
    return rc;
}

/* Where a stream decryption is in the message: the open encodings and the primitive being read. */
typedef struct {
    int depth;
    int tag[MAX_DEPTH];
    long left[MAX_DEPTH];    /* content bytes left in each open encoding, -1 indefinite */
    long prim;               /* bytes left of the primitive being read */
    int cipher;              /* 1 while those bytes are encrypted content */
    int started, done, seen;
} walk_t;

typedef struct {
    walk_t w;
    EVP_CIPHER_CTX *cipher;
    X509 *sender;
} dec_str_t;

static void dec_free(dec_str_t *s)
{
    if (!s)
        return;
    EVP_CIPHER_CTX_free(s->cipher);
    X509_free(s->sender);
    free(s);
}

/* Counts k consumed bytes against the open definite encodings. */
static int take(walk_t *w, size_t k)
{
    for (int i = 0; i < w->depth; i++) {
        if (w->left[i] < 0)
            continue;
        if ((size_t)w->left[i] < k)
            return -1;
        w->left[i] -= k;
    }
    return 0;
}

/* 1 when a primitive with tag at the current depth is (part of) the encrypted content: ContentInfo
 * [30] / [0] / EnvelopedData [30] / EncryptedContentInfo [30] / encryptedContent [0]. */
static int is_content(const walk_t *w, int tag)
{
    if (w->depth < 4 || w->tag[0] != 0x30 || w->tag[1] != 0xA0 || w->tag[2] != 0x30 || w->tag[3] != 0x30)
        return 0;
    return w->depth == 4 ? tag == 0x80 : w->tag[4] == 0xA0;
}

/* Walks the n bytes at p; with a cipher, decrypts the content met into out (at *outlen). Returns the
 * bytes consumed, -1 when the encoding is malformed, -2 when decrypting fails. */
static long walk(walk_t *w, const unsigned char *p, size_t n, EVP_CIPHER_CTX *cipher, unsigned char *out, int *outlen)
{
    size_t pos = 0, h;
    int tag;
    long len;
    while (!w->done) {
        if (w->prim > 0) {
            size_t k = (size_t)w->prim < n - pos ? (size_t)w->prim : n - pos;
            if (k == 0)
                break;
            int m = 0;
            if (w->cipher && cipher && EVP_DecryptUpdate(cipher, out + *outlen, &m, p + pos, (int)k) != 1)
                return -2;
            *outlen += m;
            if (take(w, k))
                return -1;
            pos += k;
            w->prim -= k;
            continue;
        }
        if (w->depth > 0 && w->left[w->depth - 1] == 0) {
            w->depth--;
            continue;
        }
        if (w->started && w->depth == 0) {
            w->done = 1;
            break;
        }
        int r = get_hdr(p + pos, n - pos, &tag, &len, &h);
        if (r == 0)
            break;
        if (r < 0 || (!w->started && tag != 0x30))
            return -1;
        if (tag == 0 && len == 0) {
            if (w->depth == 0 || w->left[w->depth - 1] != -1 || take(w, h))
                return -1;
            w->depth--;
            pos += h;
            continue;
        }
        if (take(w, h))
            return -1;
        pos += h;
        w->started = 1;
        if (tag & 0x20) {
            if (w->depth == MAX_DEPTH)
                return -1;
            w->tag[w->depth] = tag;
            w->left[w->depth++] = len;
        } else {
            w->prim = len;
            w->cipher = is_content(w, tag);
            w->seen |= w->cipher;
        }
    }
    return (long)pos;
}

/* The message's head up to the encrypted content, as a CMS with that content left out. */
static uint32_t read_head(vcert_ctx *ctx, const unsigned char *p, size_t n, CMS_ContentInfo **cms)
{
    static const unsigned char open[] = { 0xA0, 0x80, 0x30, 0x80 }, seq[] = { 0x30, 0x80 };
    size_t pos = 0, h, f1, f2, e1, e2, m = 0;
    unsigned char *buf;
    int tag;
    long len, t;
    *cms = NULL;
    /* ContentInfo, contentType, [0], EnvelopedData */
    if (get_hdr(p, n, &tag, &len, &h) != 1 || tag != 0x30)
        goto short_or_bad;
    pos = h;
    if (get_hdr(p + pos, n - pos, &tag, &len, &h) != 1 || tag != 0x06 || len != sizeof(enveloped_oid)
            || pos + h + len > n || memcmp(p + pos + h, enveloped_oid, len))
        goto short_or_bad;
    pos += h + len;
    for (int i = 0; i < 2; i++) {
        if (get_hdr(p + pos, n - pos, &tag, &len, &h) != 1 || tag != (i ? 0x30 : 0xA0))
            goto short_or_bad;
        pos += h;
    }
    /* version, originatorInfo if there, recipientInfos */
    f1 = pos;
    if ((t = tlv_size(p + pos, n - pos, 0)) <= 0 || p[pos] != 0x02)
        goto short_or_bad;
    pos += t;
    if ((t = tlv_size(p + pos, n - pos, 0)) > 0 && p[pos] == 0xA0) {
        pos += t;
        t = tlv_size(p + pos, n - pos, 0);
    }
    if (t <= 0 || p[pos] != 0x31)
        goto short_or_bad;
    pos += t;
    f2 = pos;
    /* EncryptedContentInfo: contentType, contentEncryptionAlgorithm */
    if (get_hdr(p + pos, n - pos, &tag, &len, &h) != 1 || tag != 0x30)
        goto short_or_bad;
    pos += h;
    e1 = pos;
    if ((t = tlv_size(p + pos, n - pos, 0)) <= 0 || p[pos] != 0x06)
        goto short_or_bad;
    pos += t;
    if ((t = tlv_size(p + pos, n - pos, 0)) <= 0 || p[pos] != 0x30)
        goto short_or_bad;
    e2 = pos + t;

    buf = malloc(2 + 2 + sizeof(enveloped_oid) + sizeof(open) + (f2 - f1) + sizeof(seq) + (e2 - e1) + 8);
    memcpy(buf + m, seq, 2), m += 2;
    buf[m++] = 0x06, buf[m++] = sizeof(enveloped_oid);
    memcpy(buf + m, enveloped_oid, sizeof(enveloped_oid)), m += sizeof(enveloped_oid);
    memcpy(buf + m, open, sizeof(open)), m += sizeof(open);
    memcpy(buf + m, p + f1, f2 - f1), m += f2 - f1;
    memcpy(buf + m, seq, 2), m += 2;
    memcpy(buf + m, p + e1, e2 - e1), m += e2 - e1;
    memset(buf + m, 0, 8), m += 8;
    const unsigned char *q = buf;
    *cms = d2i_CMS_ContentInfo(NULL, &q, (long)m);
    free(buf);
    if (*cms)
        return VCERT_OK;
short_or_bad:
    return VC_FAIL(ctx, VCERT_E_DECRYPT_FORMAT, "Not the head of an encrypted message, or too little of it");
}

VCERT_API uint32_t VCERT_StrDecryptInitMem(void *h, decrypt_param_t *param, mem_blk_t *data_in, uint32_t *bytes_left,
                                           void **hstr)
{
    vcert_ctx *ctx = VC_CTX(h);
    *hstr = NULL;
    if (!ctx)
        return VCERT_E_FIND_SESSION;
    if (!data_in || (!data_in->data && data_in->len > 0) || data_in->len < 0)
        return VC_FAIL(ctx, VCERT_E_INVALID_PARAMETER, "No data");
    CMS_ContentInfo *cms;
    uint32_t rc = read_head(ctx, data_in->data, data_in->len, &cms);
    dec_str_t *s = calloc(1, sizeof(*s));
    if (rc == VCERT_OK)
        rc = open_env(ctx, cms, &s->cipher, &s->sender);
    CMS_ContentInfo_free(cms);
    ERR_clear_error();
    if (rc != VCERT_OK) {
        dec_free(s);
        return rc;
    }
    *bytes_left = (uint32_t)data_in->len;
    *hstr = s;
    return VCERT_OK;
}

VCERT_API uint32_t VCERT_StrDecryptUpdateMem(void *h, decrypt_param_t *param, void **hstr, mem_blk_t *data_in,
                                             uint32_t *bytes_left, mem_blk_t *data_out)
{
    vcert_ctx *ctx = VC_CTX(h);
    data_out->data = NULL;
    data_out->len = 0;
    if (!ctx)
        return VCERT_E_FIND_SESSION;
    if (!hstr || !*hstr || !data_in || data_in->len < 0 || (!data_in->data && data_in->len > 0))
        return VC_FAIL(ctx, VCERT_E_INVALID_PARAMETER, "No decryption in progress, or no data");
    dec_str_t *s = *hstr;
    size_t n = data_in->len;
    *bytes_left = 0;
    if (s->w.done)
        return VCERT_OK;
    /* A dry walk tells whether this chunk completes the message; if not, its last byte waits. */
    walk_t dry = s->w;
    int outlen = 0;
    long r = walk(&dry, data_in->data, n, NULL, NULL, &outlen);
    size_t use = dry.done ? n : n - (n > 0);
    unsigned char *buf = malloc(use + 2 * EVP_MAX_BLOCK_LENGTH);
    if (r >= 0)
        r = walk(&s->w, data_in->data, use, s->cipher, buf, &outlen);
    int f = 0;
    uint32_t rc = VCERT_OK;
    if (r == -1 || (s->w.done && !s->w.seen))
        rc = VC_FAIL(ctx, VCERT_E_DECRYPT_FORMAT, "The encrypted message is damaged");
    else if (r == -2 || (s->w.done && EVP_DecryptFinal_ex(s->cipher, buf + outlen, &f) != 1))
        rc = VC_FAIL(ctx, VCERT_E_DECRYPT, "The content can't be decrypted");
    else if (r == 0 && !s->w.done)
        rc = VC_FAIL(ctx, VCERT_E_DECRYPT_FORMAT, "The encrypted message ends early");
    if (rc != VCERT_OK) {
        /* the caller gives up after a failed update: the state goes now */
        free(buf);
        dec_free(s);
        *hstr = NULL;
        return rc;
    }
    data_out->data = buf;
    data_out->len = outlen + f;
    *bytes_left = s->w.done ? 0 : (uint32_t)(n - r);
    return VCERT_OK;
}

VCERT_API uint32_t VCERT_StrDecryptFinalMem(void *h, decrypt_param_t *param, void **hstr, decrypt_result_t *result)
{
    vcert_ctx *ctx = VC_CTX(h);
    if (!ctx)
        return VCERT_E_FIND_SESSION;
    if (!hstr || !*hstr)
        return VC_FAIL(ctx, VCERT_E_INVALID_PARAMETER, "No decryption in progress");
    dec_str_t *s = *hstr;
    *hstr = NULL;
    uint32_t rc = VCERT_OK;
    if (!s->w.done)
        rc = VC_FAIL(ctx, VCERT_E_DECRYPT_FORMAT, "The encrypted message ends early");
    else
        fill_result(result, s->sender);
    dec_free(s);
    return rc;
}

VCERT_API void VCERT_FreeDecryptResult(void *h, decrypt_result_t *result)
{
    (void)h;
    if (result)
        vc_free_cert(&result->sender);
}

/* ---------------------------------------------------------------- inspecting */

/* Recipients by issuer and serial (or key id), the sender by issuer and serial. The strings and the
 * recipients array are malloc'ed; the caller frees none of them. */
VCERT_API uint32_t VCERT_EncryptedInfoMem(void *h, mem_blk_t *encrypted, encrypted_info_result_t *info)
{
    vcert_ctx *ctx = VC_CTX(h);
    memset(info, 0, sizeof(*info));
    if (!ctx)
        return VCERT_E_FIND_SESSION;
    if (!encrypted || !encrypted->data || encrypted->len <= 0)
        return VC_FAIL(ctx, VCERT_E_INVALID_PARAMETER, "Nothing to inspect");
    const unsigned char *p = encrypted->data;
    CMS_ContentInfo *cms = d2i_CMS_ContentInfo(NULL, &p, encrypted->len);
    if (!cms || OBJ_obj2nid(CMS_get0_type(cms)) != NID_pkcs7_enveloped) {
        CMS_ContentInfo_free(cms);
        return VC_FAIL(ctx, VCERT_E_DECRYPT_FORMAT, "The data is not encrypted");
    }
    STACK_OF(CMS_RecipientInfo) *ris = CMS_get0_RecipientInfos(cms);
    uint32_t k = 0;
    for (int i = 0; i < sk_CMS_RecipientInfo_num(ris); i++) {
        CMS_RecipientInfo *ri = sk_CMS_RecipientInfo_value(ris, i);
        ASN1_OCTET_STRING *keyid = NULL;
        X509_NAME *issuer = NULL;
        ASN1_INTEGER *serial = NULL;
        if (CMS_RecipientInfo_type(ri) == CMS_RECIPINFO_TRANS
                && CMS_RecipientInfo_ktri_get0_signer_id(ri, &keyid, &issuer, &serial) == 1) {
            info->recipients = realloc(info->recipients, (k + 1) * sizeof(alt_certid_t));
            set_id(&info->recipients[k++], keyid, issuer, serial);
        } else if (CMS_RecipientInfo_type(ri) == CMS_RECIPINFO_AGREE) {
            STACK_OF(CMS_RecipientEncryptedKey) *reks = CMS_RecipientInfo_kari_get0_reks(ri);
            for (int j = 0; j < sk_CMS_RecipientEncryptedKey_num(reks); j++) {
                keyid = NULL, issuer = NULL, serial = NULL;
                if (CMS_RecipientEncryptedKey_get0_id(sk_CMS_RecipientEncryptedKey_value(reks, j), &keyid, NULL,
                                                      NULL, &issuer, &serial) != 1)
                    continue;
                info->recipients = realloc(info->recipients, (k + 1) * sizeof(alt_certid_t));
                set_id(&info->recipients[k++], keyid, issuer, serial);
            }
        }
    }
    info->type = ENC_TYPE_ENVELOPE;
    info->recipients_num = k;
    X509 *sender = sender_of(cms);
    if (sender)
        set_id(&info->sender, NULL, X509_get_issuer_name(sender), X509_get0_serialNumber(sender));
    X509_free(sender);
    CMS_ContentInfo_free(cms);
    ERR_clear_error();
    return VCERT_OK;
}
