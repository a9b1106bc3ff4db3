/*
 * Wraps BouncyCastle AES in GCM mode with a key fixed at construction. IVs and ciphertext travel
 * as Base64 strings, so Decrypt needs the same IV string that Encrypt used. Each call gets a fresh
 * cipher from CreateCipher.
 */
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using System.Text;

namespace lorneZa.Services.Encryption
{
	public class EncryptionService
	{
		private static readonly string ALGORITHM = "AES";
		private static readonly string CIPHER = "AES/GCM/NoPadding";
		/// <summary>
		/// AES needs the key to be 16, 24 or 32 bytes long.
		/// </summary>
		private readonly byte[] key;

		public EncryptionService(byte[] key)
		{
			this.key = key;
		}

		/// <summary>
		/// Generate a random initialization vector
		/// </summary>
		public string GenerateIV()
		{
			// 16 random bytes become a 24-character Base64 string.
			byte[] iv = new byte[16];
			SecureRandom random = SecureRandom.GetInstance("SHA1PRNG");
			random.NextBytes(iv);
			return Encoding.UTF8.GetString(Org.BouncyCastle.Utilities.Encoders.Base64.Encode(iv));
		}

		/// <summary>
		/// Encrypt plaintext
		/// </summary>
		public string Encrypt(string plaintext, string iv)
		{
			var plaintextBytes = Encoding.UTF8.GetBytes(plaintext);
			var cipher = CreateCipher(iv, true);
			// In GCM, DoFinal appends the authentication tag to the encrypted bytes.
			var encrypted = cipher.DoFinal(plaintextBytes);
			return Encoding.UTF8.GetString(Org.BouncyCastle.Utilities.Encoders.Base64.Encode(encrypted));
		}

		/// <summary>
		/// Decrypt ciphertext
		/// </summary>
		public string Decrypt(string ciphertext, string iv)
		{
			var ciphertextBytes = Org.BouncyCastle.Utilities.Encoders.Base64.Decode(ciphertext);
			var cipher = CreateCipher(iv, false);
			// DoFinal checks the GCM tag and throws if the ciphertext, IV or key does not match.
			var decrypted = cipher.DoFinal(ciphertextBytes);
			return Encoding.UTF8.GetString(decrypted);
		}

		/// <summary>
		/// Create a cipher instance
		/// </summary>
		private IBufferedCipher CreateCipher(string iv, bool encrypt)
		{
			var keyParam = ParameterUtilities.CreateKeyParameter(ALGORITHM, key);
			var ivParam = new ParametersWithIV(keyParam, Org.BouncyCastle.Utilities.Encoders.Base64.Decode(iv));
			var cipher = CipherUtilities.GetCipher(CIPHER);

			// true sets the cipher to encrypt, false to decrypt.
			cipher.Init(encrypt, ivParam);

			return cipher;
		}
	}
}
