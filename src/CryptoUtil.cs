using System;
using System.Security.Cryptography;
using System.Text;

namespace BCSyncUnlock
{
	public static class CryptoUtil
	{
		// The registry keeps a password as Base64 of its DPAPI-protected (current user) UTF-8 bytes.
		public static string Decrypt(string encrypted)
		{
			try {
				return Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(encrypted), null, DataProtectionScope.CurrentUser));
			}
			catch (FormatException ex) {
				throw new CryptographicException(ex.Message, ex);
			}
		}
	}
}
