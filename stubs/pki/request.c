/*
 * Stand-in for the native PKI toolkit (rpki1.dll / zpki1.dll): certificate requests. OpenSSL
 * makes the PKCS#10 request; the XML request is written here.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/x509.h>
#include "vcert.h"

#ifndef VCERT_NAME
#define VCERT_NAME "vcert"
#endif

#define FLAG_EXPORT_NEWREQUEST 0x00000004

/* <pkiUser> with the toolkit's id, the key id and the certificate's public key (base64 DER). */
VCERT_API uint32_t VCERT_CreateXmlRequest(void *h, int flags, certificate_t *reqtmpl, mem_blk_t *xmlreq)
{
    vcert_ctx *ctx = VC_CTX(h);
    xmlreq->len = 0;
    xmlreq->data = NULL;
    if (!ctx)
        return VCERT_E_FIND_SESSION;
    certificate_t tmpl;
    memset(&tmpl, 0, sizeof(tmpl));
    tmpl.keyId = reqtmpl->keyId;
    tmpl.serialNumber = reqtmpl->serialNumber;
    tmpl.fields = (tmpl.keyId ? CERT_F_KEYID : 0) | (tmpl.serialNumber ? CERT_F_SERIAL : 0);
    X509 *x = tmpl.fields ? vc_find(ctx, &tmpl) : NULL;
    if (!x)
        return VC_FAIL(ctx, VCERT_E_CERT_NOT_FOUND, "No certificate with that key id and serial number");

    unsigned char *der = NULL;
    int n = i2d_PUBKEY(X509_get0_pubkey(x), &der);
    char *b64 = malloc(4 * ((n + 2) / 3) + 1);
    EVP_EncodeBlock((unsigned char *)b64, der, n);
    OPENSSL_free(der);
    char *keyid = vc_keyid(x);
    const char *format = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<pkiUser>\n"
        "  <CSPId>%s</CSPId>\n  <KeyName>%s</KeyName>\n  <PublicKey>%s</PublicKey>\n</pkiUser>\n";
    size_t size = strlen(format) + strlen(VCERT_NAME) + (keyid ? strlen(keyid) : 0) + strlen(b64) + 1;
    char *xml = malloc(size);
    snprintf(xml, size, format, VCERT_NAME, keyid ? keyid : "", b64);
    free(keyid);
    free(b64);
    xmlreq->data = (unsigned char *)xml;
    xmlreq->len = (int)strlen(xml);
    return VCERT_OK;
}

/* A new-certificate request: DER PKCS#10 for the session's own key and subject. */
VCERT_API uint32_t VCERT_ExportMem(void *h, export_param_t *param, mem_blk_t *output)
{
    vcert_ctx *ctx = VC_CTX(h);
    if (!ctx)
        return VCERT_E_FIND_SESSION;
    if (!(param->flag & FLAG_EXPORT_NEWREQUEST))
        return VC_FAIL(ctx, VCERT_E_OPERATION_NOT_SUPPORTED, "Only new-certificate requests can be exported");
    if (!ctx->key || !ctx->mycert)
        return VC_FAIL(ctx, VCERT_E_CERT_FIND_PRIVATE_KEY, "The session has no key or no certificate");
    X509_REQ *req = X509_REQ_new();
    uint32_t rc = VCERT_OK;
    if (!X509_REQ_set_version(req, 0)
            || !X509_REQ_set_subject_name(req, X509_get_subject_name(ctx->mycert))
            || !X509_REQ_set_pubkey(req, ctx->key)
            || !X509_REQ_sign(req, ctx->key, EVP_sha256())) {
        rc = VC_FAIL(ctx, VCERT_E_REQ_NEW, "The request can't be made");
    } else {
        unsigned char *der = NULL;
        int n = i2d_X509_REQ(req, &der);
        vc_out(output, der, n);
        OPENSSL_free(der);
    }
    X509_REQ_free(req);
    return rc;
}
