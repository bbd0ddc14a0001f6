/*
 * Builds a CRSA from a fresh 1024-bit key's public part, then checks that PublicKeyDecrypt joins
 * blocks produced with the private exponent and that Verify accepts only a matching SHA-1
 * signature.
 */
using System;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using ClassLibrary;
using Xunit;

public class CRSATests
{
    // a 1024-bit public key's DER up to its modulus, the layout CRSA reads at fixed offsets
    static readonly byte[] KeyHead = { 0x30, 0x81, 0x9f, 0x30, 0x0d, 0x06, 0x09, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x01, 0x01,
        0x05, 0x00, 0x03, 0x81, 0x8d, 0x00, 0x30, 0x81, 0x89, 0x02, 0x81, 0x81, 0x00 };

    static readonly RSACryptoServiceProvider Rsa = new RSACryptoServiceProvider(1024);
    static readonly RSAParameters Key = Rsa.ExportParameters(true);
    static readonly CRSA PublicKey = new CRSA(Convert.ToBase64String(
        KeyHead.Concat(Key.Modulus).Concat(new byte[] { 0x02, 0x03 }).Concat(Key.Exponent).ToArray()));

    static BigInteger Unsigned(byte[] bigEndian)
    {
        // BigInteger reads little-endian two's complement, so the bytes are reversed and a zero
        // appended to keep values positive: {0x80} becomes 128, not -128.
        return new BigInteger(bigEndian.Reverse().Concat(new byte[] { 0 }).ToArray());
    }

    // the private key applied to a PKCS#1 v1.5 type 1 block of the data
    static byte[] PrivateEncrypt(byte[] data)
    {
        // Block matches the 128-byte modulus; byte 0 stays zero and the byte before the data stays
        // zero, so 100 data bytes give 0xff at 2..26, zero at 27, data at 28..127.
        byte[] block = new byte[Key.Modulus.Length];
        block[1] = 1;
        for (int i = 2; i < block.Length - data.Length - 1; i++)
            block[i] = 0xff;
        data.CopyTo(block, block.Length - data.Length);
        // ToByteArray is little-endian and may carry an extra sign byte; the loop below writes it
        // back big-endian, zero-padded on the left, dropping any byte beyond the block length.
        byte[] little = BigInteger.ModPow(Unsigned(block), Unsigned(Key.D), Unsigned(Key.Modulus)).ToByteArray();
        byte[] result = new byte[block.Length];
        for (int i = 0; i < result.Length && i < little.Length; i++)
            result[result.Length - 1 - i] = little[i];
        return result;
    }

    [Fact]
    public void PublicKeyDecrypt_JoinsBlocksAndRefusesOthers()
    {
        // Fifteen characters repeated ten times gives 150 bytes, split 100 and 50 into two
        // 128-byte blocks.
        string text = string.Concat(Enumerable.Repeat("order 42 paid; ", 10));
        byte[] bytes = Encoding.UTF8.GetBytes(text);
        byte[] content = PrivateEncrypt(bytes.Take(100).ToArray()).Concat(PrivateEncrypt(bytes.Skip(100).ToArray())).ToArray();
        Assert.Equal(text, PublicKey.PublicKeyDecrypt(Convert.ToBase64String(content)));
        // Raw plaintext bytes are not a valid block, so decryption must return an empty string.
        Assert.Equal(string.Empty, PublicKey.PublicKeyDecrypt(Convert.ToBase64String(bytes.Take(128).ToArray())));
    }

    [Fact]
    public void Verify_ChecksSha1Signature()
    {
        string signature = Convert.ToBase64String(Rsa.SignData(Encoding.UTF8.GetBytes("order 42 paid"), new SHA1CryptoServiceProvider()));
        Assert.True(PublicKey.Verify("order 42 paid", signature));
        Assert.False(PublicKey.Verify("order 43 paid", signature));
    }
}
