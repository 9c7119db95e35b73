/*
 * Encrypts strings to Base64 and back with TripleDES. The key and IV are static and shared
 * process-wide, so SetKey and SetIv must both be called before Encrypt or Decrypt, or those throw
 * InvalidOperationException.
 */
using System;
using System.Security.Cryptography;
using System.Text;

internal static class TripleDesCipher
{
	private static Func<byte[]> _keyProvider;

	private static Func<byte[]> _ivProvider;

	internal static void SetKey(byte[] key)
	{
		// The lambda captures the array reference, so later changes to the caller's array affect
		// later calls.
		_keyProvider = () => key;
	}

	internal static void SetIv(byte[] iv)
	{
		_ivProvider = () => iv;
	}

	internal static string Encrypt(string text)
	{
		EnsureInitialized();
		using (TripleDES tripleDes = TripleDES.Create())
		using (ICryptoTransform encryptor = tripleDes.CreateEncryptor(_keyProvider(), _ivProvider()))
		{
			byte[] plainBytes = Encoding.UTF8.GetBytes(text);
			// Default PKCS7 padding rounds up to 8-byte blocks; for example, 5 UTF-8 bytes become
			// 8 bytes, which is 12 Base64 characters.
			byte[] encryptedBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);
			return Convert.ToBase64String(encryptedBytes);
		}
	}

	internal static string Decrypt(string text)
	{
		EnsureInitialized();
		using (TripleDES tripleDes = TripleDES.Create())
		using (ICryptoTransform decryptor = tripleDes.CreateDecryptor(_keyProvider(), _ivProvider()))
		{
			// Bad Base64 throws FormatException; a wrong key or IV can throw
			// CryptographicException on padding.
			byte[] encryptedBytes = Convert.FromBase64String(text);
			byte[] plainBytes = decryptor.TransformFinalBlock(encryptedBytes, 0, encryptedBytes.Length);
			return Encoding.UTF8.GetString(plainBytes);
		}
	}

	private static void EnsureInitialized()
	{
		if (_keyProvider == null || _ivProvider == null)
		{
			throw new InvalidOperationException("Key and initialization vector must be set first.");
		}
	}
}
