/*
 * Checks that EncryptionService round-trips a value and that Decrypt throws BouncyCastle's
 * InvalidCipherTextException once the sealed bytes are altered.
 */
using lorneZa.Services.Encryption;
using Org.BouncyCastle.Crypto;

namespace lorneZa.UnitTests.Services.Encryption
{
    public class EncryptionServiceTests
    {
        [Fact]
        public void Decrypt_RefusesATamperedCiphertext()
        {
            var encryption = new EncryptionService(new byte[32]);
            var iv = encryption.GenerateIV();
            var sealedValue = Convert.FromBase64String(encryption.Encrypt("connection string", iv));
            Assert.Equal("connection string", encryption.Decrypt(Convert.ToBase64String(sealedValue), iv));

            // Flipping one bit of the first byte is enough for Decrypt to refuse the value.
            sealedValue[0] ^= 1;

            Assert.Throws<InvalidCipherTextException>(() => encryption.Decrypt(Convert.ToBase64String(sealedValue), iv));
        }
    }
}
