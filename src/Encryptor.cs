using System;
using System.Security.Cryptography;
using System.Text;

namespace EncryptionFramework
{
	//One-way and deterministic: the same text and key give the same hex string
	public class Encryptor
	{
		public String encrypt(String text, String key)
		{
			using (HMACSHA256 hmac = new HMACSHA256 (Encoding.UTF8.GetBytes (key ?? "")))
			{
				byte[] hash = hmac.ComputeHash (Encoding.UTF8.GetBytes (text ?? ""));
				return BitConverter.ToString (hash).Replace ("-", "");
			}
		}
	}
}
