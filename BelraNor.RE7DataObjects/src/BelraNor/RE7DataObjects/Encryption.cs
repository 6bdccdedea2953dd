/*
 * Encrypts and decrypts strings with a Rijndael provider. Its key is the radix from SQLHelper,
 * decrypted with a fixed constant and cached in a static field for all later calls, whatever
 * session is passed. Empty input returns null without reading the key.
 */
using Eltelix.DataSecurity;
using Eltelix.PIA.RE7.BBInterfaces;

namespace BelraNor.RE7DataObjects
{
	public static class Encryption
	{
		private const string _radixEncryptionKey = "RADIX_ENCRYPTION_KEY_PLACEHOLDER";
		private static string _key = null;

		private static string GetKey(IBBSessionContext sessionContext)
		{
			// The key is fetched on first use; an empty result is fetched again on each call.
			if (string.IsNullOrEmpty(_key))
			{
				_key = Decrypt(SQLHelper.GetRadix(sessionContext), _radixEncryptionKey);
			}
			return _key;
		}
		public static string Encrypt(IBBSessionContext sessionContext, string decryptedValue)
		{
			return string.IsNullOrEmpty(decryptedValue) ? null : Encrypt(decryptedValue, GetKey(sessionContext));
		}
		public static string Decrypt(IBBSessionContext sessionContext, string encryptedValue)
		{
			return string.IsNullOrEmpty(encryptedValue) ? null : Decrypt(encryptedValue, GetKey(sessionContext));
		}

		private static string Decrypt(string encryptedValue, string key)
		{
			string value = string.Empty;
			IBBSymmetricEncryptionProvider se = null;
			try
			{
				se = new SymmetricEncryptionProvider();
				se.Init(SymmetricEncryptionAlgorhithm.Rijndael, key);
				value = se.Decrypt(encryptedValue);
			}
			finally
			{
				if (se != null)
					se.CloseDown();
			}
			return value;
		}
		private static string Encrypt(string decryptedValue, string key)
		{
			string value = string.Empty;
			IBBSymmetricEncryptionProvider se = null;
			try
			{
				se = new SymmetricEncryptionProvider();
				se.Init(SymmetricEncryptionAlgorhithm.Rijndael, key);
				value = se.Encrypt(decryptedValue);
			}
			finally
			{
				if (se != null)
					se.CloseDown();
			}
			return value;
		}
	}
}
