/* Stand-in for the native PPPayRSA.dll, which can't be had: only the PublicKeyDecrypt export
   that src/ClassLibrary/CRSA.cs calls, handing the RSA work on to OpenSSL's libcrypto.
   key: base64 of a DER public key; content: base64 of blocks encrypted with the private key
   (PKCS#1 v1.5). The plain bytes of all blocks are joined into returnValue; on any failure
   its m_Length is 0. */
#include <stdlib.h>
#include <string.h>
#include <openssl/evp.h>
#include <openssl/rsa.h>
#include <openssl/x509.h>

struct ReturnValue
{
    unsigned char m_Value[1024];
    unsigned int m_Length;
};

/* base64 text to bytes in a new buffer; answers their count, or -1 */
static int decode_base64(const char *text, unsigned char **bytes)
{
    int length = (int)strlen(text), count, padding = 0;

    *bytes = malloc(length / 4 * 3 + 1);
    count = EVP_DecodeBlock(*bytes, (const unsigned char *)text, length);
    if (count < 0 || length % 4 != 0)
        return -1;
    while (padding < 2 && padding < length && text[length - 1 - padding] == '=')
        padding++;
    return count - padding;
}

void PublicKeyDecrypt(const char *key, const char *content, struct ReturnValue *returnValue)
{
    unsigned char *der = NULL, *data = NULL, block[1024];
    const unsigned char *cursor;
    int der_length = decode_base64(key, &der), data_length = decode_base64(content, &data);
    int size, offset;
    size_t block_length;
    EVP_PKEY *pkey = NULL;
    EVP_PKEY_CTX *ctx = NULL;

    returnValue->m_Length = 0;
    cursor = der;
    if (der_length > 0 && data_length > 0
        && (pkey = d2i_PUBKEY(NULL, &cursor, der_length)) != NULL
        && (ctx = EVP_PKEY_CTX_new(pkey, NULL)) != NULL
        && EVP_PKEY_verify_recover_init(ctx) > 0
        && EVP_PKEY_CTX_set_rsa_padding(ctx, RSA_PKCS1_PADDING) > 0)
    {
        size = EVP_PKEY_get_size(pkey);
        for (offset = 0; offset < data_length; offset += size)
        {
            block_length = sizeof block;
            if (data_length - offset < size
                || EVP_PKEY_verify_recover(ctx, block, &block_length, data + offset, size) <= 0
                || returnValue->m_Length + block_length > sizeof returnValue->m_Value)
            {
                returnValue->m_Length = 0;
                break;
            }
            memcpy(returnValue->m_Value + returnValue->m_Length, block, block_length);
            returnValue->m_Length += (unsigned int)block_length;
        }
    }
    EVP_PKEY_CTX_free(ctx);
    EVP_PKEY_free(pkey);
    free(der);
    free(data);
}
