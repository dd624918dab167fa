/*
 * Stand-in for the product's native OpenSSL shim, the library behind Shared.Openssl.OpenSslWrapper
 * (DllImport "openssl_shim", i.e. libopenssl_shim.so). Built with gcc against Debian's libssl
 * (OpenSSL 3); implements only the calls OpenSslWrapper declares. Every returned string is
 * malloc'd: the .NET marshaller frees it. NULL means failure, reported to the log callback.
 */
#include <stdarg.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/bio.h>
#include <openssl/err.h>
#include <openssl/evp.h>
#include <openssl/pem.h>
#include <openssl/pkcs12.h>
#include <openssl/x509.h>

/* The password SecureStorageBase opens the VPN certificate's PKCS#12 with. */
#define P12_PASSWORD "EvsaTix Secure Access"

enum { LOG_DEBUG, LOG_INFO, LOG_WARNING, LOG_ERROR };           /* OpenSslWrapper.ShimLogLevel */
enum { INFO_SUBJECT = 0, INFO_FINGERPRINT_SHA256 = 1 };         /* CertificateInfoType */

typedef void (*log_callback)(const char *text);
static log_callback log_cb;
static int log_level = LOG_ERROR;

void set_log_callback(log_callback cb, int level)
{
    log_cb = cb;
    log_level = level;
}

/* Logs the message with the first queued OpenSSL error, if any. */
static void shim_log(int level, const char *fmt, ...)
{
    char text[512], err[256] = "";
    va_list ap;
    unsigned long code = ERR_get_error();

    ERR_clear_error();
    if (!log_cb || level < log_level)
        return;
    va_start(ap, fmt);
    vsnprintf(text, sizeof text, fmt, ap);
    va_end(ap);
    if (code)
        ERR_error_string_n(code, err, sizeof err);
    size_t n = strlen(text);
    snprintf(text + n, sizeof text - n, "%s%s", code ? ": " : "", err);
    log_cb(text);
}

/* The contents of a memory BIO as a malloc'd C string. */
static char *bio_string(BIO *bio)
{
    char *data, *out;
    long len = BIO_get_mem_data(bio, &data);

    out = malloc(len + 1);
    if (out) {
        memcpy(out, data, len);
        out[len] = '\0';
    }
    return out;
}

/* Base64 without line breaks, malloc'd. */
static char *base64(const unsigned char *data, int len)
{
    char *out = malloc(4 * ((len + 2) / 3) + 1);

    if (out)
        EVP_EncodeBlock((unsigned char *)out, data, len);
    return out;
}

/* A certificate given as PEM, or as base64 of the DER with or without line breaks. */
static X509 *read_certificate(const char *text)
{
    X509 *cert = NULL;
    BIO *bio;

    if (!text)
        return NULL;
    if (strstr(text, "-----BEGIN")) {
        bio = BIO_new_mem_buf(text, -1);
        cert = PEM_read_bio_X509(bio, NULL, NULL, NULL);
    } else {
        BIO *b64 = BIO_new(BIO_f_base64());
        bio = BIO_push(b64, BIO_new_mem_buf(text, -1));
        if (!strchr(text, '\n'))
            BIO_set_flags(b64, BIO_FLAGS_BASE64_NO_NL);
        cert = d2i_X509_bio(bio, NULL);
    }
    BIO_free_all(bio);
    return cert;
}

char *shim_rsa_keygen(int bits)
{
    EVP_PKEY *key = EVP_RSA_gen(bits);
    BIO *bio = BIO_new(BIO_s_mem());
    char *out = NULL;

    if (key && PEM_write_bio_PrivateKey(bio, key, NULL, NULL, 0, NULL, NULL)
        && BIO_write(bio, ",", 1) == 1 && PEM_write_bio_PUBKEY(bio, key))
        out = bio_string(bio);
    else
        shim_log(LOG_ERROR, "RSA key generation of %d bits failed", bits);
    BIO_free(bio);
    EVP_PKEY_free(key);
    return out;
}

char *shim_pkcs12_create(const char *certificate, const char *private_key)
{
    X509 *cert = read_certificate(certificate);
    BIO *bio = BIO_new_mem_buf(private_key ? private_key : "", -1);
    EVP_PKEY *key = PEM_read_bio_PrivateKey(bio, NULL, NULL, NULL);
    PKCS12 *p12 = NULL;
    unsigned char *der = NULL;
    char *out = NULL;
    int len = -1;

    if (!cert || !key)
        shim_log(LOG_ERROR, "PKCS#12: cannot read the %s", cert ? "private key" : "certificate");
    else if (!X509_check_private_key(cert, key))
        shim_log(LOG_ERROR, "PKCS#12: the private key does not match the certificate");
    /* 3DES for key and certificate, no MAC here: the SHA-1 MAC is set below (Mono reads no more). */
    else if (!(p12 = PKCS12_create(P12_PASSWORD, NULL, key, cert, NULL, NID_pbe_WithSHA1And3_Key_TripleDES_CBC,
                                   NID_pbe_WithSHA1And3_Key_TripleDES_CBC, PKCS12_DEFAULT_ITER, -1, 0))
             || !PKCS12_set_mac(p12, P12_PASSWORD, -1, NULL, 0, PKCS12_DEFAULT_ITER, EVP_sha1())
             || (len = i2d_PKCS12(p12, &der)) < 0)
        shim_log(LOG_ERROR, "PKCS#12 creation failed");
    else
        out = base64(der, len);
    OPENSSL_free(der);
    PKCS12_free(p12);
    EVP_PKEY_free(key);
    BIO_free(bio);
    X509_free(cert);
    return out;
}

char *shim_get_certificate_info(const char *certificate, int type)
{
    X509 *cert = read_certificate(certificate);
    unsigned char md[EVP_MAX_MD_SIZE];
    unsigned int len, i;
    char *out = NULL;

    if (!cert) {
        shim_log(LOG_ERROR, "Certificate info: cannot read the certificate");
    } else if (type == INFO_SUBJECT) {
        BIO *bio = BIO_new(BIO_s_mem());
        if (X509_NAME_print_ex(bio, X509_get_subject_name(cert), 0, XN_FLAG_RFC2253 & ~ASN1_STRFLGS_ESC_MSB) >= 0)
            out = bio_string(bio);
        BIO_free(bio);
    } else if (type == INFO_FINGERPRINT_SHA256 && X509_digest(cert, EVP_sha256(), md, &len)) {
        out = malloc(2 * len + 1);
        for (i = 0; out && i < len; i++)
            sprintf(out + 2 * i, "%02x", md[i]);
    } else {
        shim_log(LOG_ERROR, "Certificate info: unknown type %d", type);
    }
    X509_free(cert);
    return out;
}
