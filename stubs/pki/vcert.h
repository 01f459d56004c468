/*
 * Stand-in for the native PKI toolkit (rpki1.dll / zpki1.dll) that the library calls through
 * src/Elroro/Interop. The toolkit itself can't be had here; this replacement does the real work
 * with Debian's OpenSSL. Only the VCERT_* calls that the library's code paths reach exist.
 *
 * The structs below follow the layout the C# declarations in VcertInterop.cs marshal to in a
 * 64-bit process (int 4 bytes, pointers 8, natural alignment).
 */
#ifndef VCERT_STUB_H
#define VCERT_STUB_H

#include <stdint.h>
#include <stddef.h>
#include <openssl/x509.h>
#include <openssl/evp.h>

#define VCERT_API __attribute__((visibility("default")))

/* Result codes: the numbers of PkiErrorCode in src/Elroro/ElroroCrypto.cs. */
#define VCERT_OK                        0x00000000u
#define VCERT_W_ERROR                   0xA0700001u
#define VCERT_I_NOT_FOUND               0x60700001u
#define VCERT_E_GENERIC                 0xE0700001u
#define VCERT_E_INVALID_PARAMETER       0xE0700002u
#define VCERT_E_INVALID_CONTEXT         0xE0700003u
#define VCERT_E_OPERATION_NOT_SUPPORTED 0xE0700004u
#define VCERT_E_NO_MEMORY               0xE0700006u
#define VCERT_E_HASH                    0xE0700007u
#define VCERT_E_CERT_FIND_PRIVATE_KEY   0xE0700009u
#define VCERT_E_SIGN                    0xE0700012u
#define VCERT_E_PKCS7_READ              0xE0700015u
#define VCERT_E_VERIFY                  0xE0700019u
#define VCERT_E_VERIFY_FORMAT           0xE070001Au
#define VCERT_E_DELETE_SIGN             0xE070001Bu
#define VCERT_E_ENCRYPT                 0xE0700021u
#define VCERT_E_DECRYPT_NO_RECIPIENTS   0xE0700024u
#define VCERT_E_DECRYPT_NO_RECIPIENT    0xE0700026u
#define VCERT_E_DECRYPT                 0xE0700028u
#define VCERT_E_OPEN_PSE                0xE070002Du
#define VCERT_E_OPEN_LOCALSTORE         0xE070002Eu
#define VCERT_E_VERIFY_CERT             0xE0700034u
#define VCERT_E_CERT_MISSING            0xE0700035u
#define VCERT_E_CERT_EXPIRED            0xE0700036u
#define VCERT_E_CERT_DAMAGED            0xE0700037u
#define VCERT_E_CERT_REVOKED            0xE0700039u
#define VCERT_E_CERT_UNTRUSTED          0xE070003Au
#define VCERT_E_CRL_MISSING             0xE070003Bu
#define VCERT_E_CRL_EXPIRED             0xE070003Cu
#define VCERT_E_CRL_DAMAGED             0xE070003Du
#define VCERT_E_CHAIN_ERROR             0xE070003Fu
#define VCERT_E_INVALID_USAGE           0xE0700041u
#define VCERT_E_INVALID_SIGNATURE       0xE0700042u
#define VCERT_E_OPENKEY_NOT_FOUND       0xE0700043u
#define VCERT_E_CERT_NOT_FOUND          0xE0700046u
#define VCERT_E_CERT_NOT_YET_VALID      0xE0700047u
#define VCERT_E_CRL_NOT_YET_VALID       0xE070004Eu
#define VCERT_E_OPEN_PROFILES_KEY       0xE070005Fu
#define VCERT_E_REGISTRY_SCAN           0xE0700060u
#define VCERT_E_FIND_SESSION            0xE0700081u
#define VCERT_E_DECRYPT_FORMAT          0xE0700083u
#define VCERT_E_ADD_OBJECT              0xE0700087u
#define VCERT_E_INSUFFICIENT_SIGNS      0xE0700092u
#define VCERT_E_REQ_NEW                 0xE0700098u
#define VCERT_E_LOAD_PRIVATE_KEY        0xE070009Du

/* Flags, as the C# side sets them. */
#define FLAG_PKCS7              0x00000001u
#define FLAG_DETACHED           0x00000002u
#define FLAG_SIGN_SENDCERT      0x00000008u
#define FLAG_SIGN_SENDCHAIN     0x00000010u
#define FLAG_VERIFY_DELSIGN     0x00000004u
#define FLAG_VERIFY_KEYUSAGE    0x00000008u
#define FLAG_VERIFY_MINSIGNS    0x00000080u
#define FLAG_VERIFY_NOCRLCHECK  0x00000200u
#define FLAG_VERIFY_NOTIMECHECK 0x00000400u
#define FLAG_IMPORT_MY_CERTIFICATE 0x00000008
#define FLAG_FIND_MY            0x00000001u

/* certificate_t.fields bits (Certificate.VCERT_CERT_* in src/Elroro/Elroro.cs). */
#define CERT_F_SERIAL     0x00001u
#define CERT_F_ISSUER     0x00002u
#define CERT_F_SUBJECT    0x00004u
#define CERT_F_NOTBEFORE  0x00020u
#define CERT_F_NOTAFTER   0x00040u
#define CERT_F_KEYUSAGE   0x00080u
#define CERT_F_EXTKEYUSAGE 0x00400u
#define CERT_F_POLICIES   0x00800u
#define CERT_F_KEYID      0x08000u
#define CERT_F_ENCODED    0x10000u
#define CERT_F_HASH       0x20000u
#define CERT_F_ALGORITHM  0x40000u

/* crl_t.fields bits. */
#define CRL_F_ALL 0x7Fu

typedef struct { int len; unsigned char *data; } mem_blk_t;

typedef struct { char *oid; char *orgName; int not_num; char *text; } policy_t;
typedef struct { char *oid; } extkeyusage_t;
typedef struct { char *s[15]; } altname_t;

typedef struct {
    uint32_t fields;
    char *issuer;
    char *serialNumber;
    char *subject;
    char *algorithm;
    uint32_t notBefore;
    uint32_t notAfter;
    char *issuerUID;
    char *subjectUID;
    uint32_t keyUsage;
    uint32_t notBeforePrivate;
    uint32_t notAfterPrivate;
    altname_t issuerAltName;
    altname_t subjectAltName;
    char *keyId;
    int policyNum;
    policy_t *policies;
    int extkeyusageNum;
    extkeyusage_t *extKeyUsage;
    int extensionNum;
    void *extensions;
    mem_blk_t certEncoded;
    mem_blk_t certHash;
} certificate_t;

typedef struct { char *serialNumber; uint32_t revtime; int reason; } revcert_t;

typedef struct {
    uint32_t fields;
    char *issuer;
    uint32_t lastUpdate;
    uint32_t nextUpdate;
    uint32_t number;
    uint32_t revcert_num;
    revcert_t *revcerts;
    mem_blk_t crlEncoded;
    mem_blk_t crlHash;
} crl_t;

typedef struct { uint32_t flag; void *mycert; } sign_param_t;
typedef struct { uint32_t flag; void *mycert; } add_param_t;
typedef struct { int flag; void *mycert; } import_param_t;
typedef struct { int flag; void *mycert; } export_param_t;

typedef struct {
    uint32_t flag;
    void *mycert;
    uint32_t keyUsage;
    int policyNum;
    policy_t *policies;
    int extkeyusageNum;
    extkeyusage_t *extKeyUsage;
    int extensionNum;
    void *extensions;
    int nSignToDelete;
    int minsigns;
    uint32_t info;
} verify_param_t;

typedef struct { uint32_t status; uint32_t time; certificate_t *cert; } sign_status_t;
typedef struct { int signNum; sign_status_t *signs; } verify_result_t;

/* idchoice_t: 0 issuer and serial (fld1 issuer, fld2 serial), 1 key id (fld1). */
typedef struct { uint32_t type; void *fld1; void *fld2; } alt_certid_t;

typedef struct { uint32_t time; alt_certid_t *signer_certid; } sign_info_t;
typedef struct { uint32_t type; uint32_t signNum; sign_info_t *infos; } sign_info_result_t;

typedef struct { char *issuer; char *serialNumber; } issuer_and_serial_t;
typedef struct { char *publicKey; issuer_and_serial_t recipient; } pkcs7_recipient_t;
typedef struct {
    char *digest;
    char *encryption;
    issuer_and_serial_t signer;
    uint32_t authAttr_num;
    void *authAttrs;
    uint32_t unauthAttr_num;
    void *unauthAttrs;
} pkcs7_signer_t;
typedef struct {
    uint32_t type;
    uint32_t signer_num;
    pkcs7_signer_t *signers;
    char *dataCipher;
    uint32_t recipient_num;
    pkcs7_recipient_t *recipients;
} pkcs7_info_t;

typedef struct { uint32_t flag; void *mycert; int receiverNum; certificate_t *receivers; } encrypt_param_t;
typedef struct { uint32_t flag; void *mycert; uint32_t info; } decrypt_param_t;
typedef struct { certificate_t sender; } decrypt_result_t;
typedef struct {
    uint32_t type;
    uint32_t recipients_num;
    alt_certid_t *recipients;
    alt_certid_t sender;
} encrypted_info_result_t;

typedef struct { size_t size; uint32_t flag; char *pse; char *localstore; char *ldap; } local_param_t;

typedef struct { uint32_t flag; void *mycert; certificate_t certTemplate; uint32_t info; } find_param_t;
typedef struct { uint32_t num; certificate_t *certs; } find_result_t;

/* A session. */
typedef struct vcert_ctx {
    char *pse;                   /* PSE file: PEM private key and the session's own certificate */
    char *store;                 /* local store file: PEM certificates and CRLs */
    EVP_PKEY *key;               /* the session's private key, or NULL */
    X509 *mycert;                /* the session's own certificate, or NULL */
    STACK_OF(X509) *certs;       /* the local store's certificates (not the own one) */
    STACK_OF(X509_CRL) *crls;    /* the local store's CRLs */
    char *err_text, *err_file, *err_data;
    unsigned err_line;
} vcert_ctx;

/* Records the session's last error (text, place, OpenSSL's queue) and returns code. */
uint32_t vc_error(vcert_ctx *ctx, uint32_t code, const char *file, unsigned line, const char *text);
#define VC_FAIL(ctx, code, text) vc_error((ctx), (code), __FILE__, __LINE__, (text))

/* Copies len bytes into a malloc'ed block that VCERT_FreeMem releases. 0 on success. */
int vc_out(mem_blk_t *out, const void *data, size_t len);
/* What a memory BIO holds, as a malloc'ed string; frees the BIO. */
char *vc_bio_text(BIO *b);
char *vc_strdup(const char *s);

/* Names and numbers as the library shows them. Results are malloc'ed. */
char *vc_name(const X509_NAME *name);            /* "CN=...,O=..." */
char *vc_serial(const ASN1_INTEGER *serial);     /* "0A:1B:2C" */
char *vc_hex(const unsigned char *d, size_t n);   /* "0A:1B:2C" */
char *vc_keyid(X509 *x);                         /* subject key identifier, hex pairs with ':' */
uint32_t vc_time(const ASN1_TIME *t);            /* time_t */

/* Fills a certificate_t from x with malloc'ed members; vc_free_cert releases them. */
void vc_fill_cert(certificate_t *out, X509 *x);
void vc_free_cert(certificate_t *c);

/* 1 when x matches every field that tmpl->fields names (none: all match). */
int vc_match(X509 *x, const certificate_t *tmpl);
/* The first certificate of the session (own one first, then the store) matching tmpl; not owned. */
X509 *vc_find(vcert_ctx *ctx, const certificate_t *tmpl);
/* The session's own certificate followed by the store's; free the stack (not the certs). */
STACK_OF(X509) *vc_all_certs(vcert_ctx *ctx);

/* Checks x against the store's trusted CAs, CRLs and validity. Returns VCERT_OK or the matching
 * code (VCERT_E_CERT_UNTRUSTED, _REVOKED, _EXPIRED, ...); these numbers are the VERR_* statuses. */
uint32_t vc_verify_x509(vcert_ctx *ctx, X509 *x, uint32_t verify_flags);

/* Parses DER or PEM. */
X509 *vc_read_x509(const unsigned char *data, int len);

/* A minimal check of the session handle: returns the context or NULL. */
#define VC_CTX(h) ((vcert_ctx *)(h))

#endif
