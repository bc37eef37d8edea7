/*
 * Writes lines of text into an AES-encrypted file and reads them back with the same key and IV.
 * CryptoWriter streams each line through the encryptor, while CryptoReader decrypts the whole file
 * in its constructor and then serves its lines from memory.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace CryptoStream_NS
{
	//Lines of text in an AES-encrypted file
	public class CryptoWriter
	{
		private readonly StreamWriter writer;

		public CryptoWriter(byte[] key, byte[] iv, String path)
		{
			Aes aes = Aes.Create ();
			// FileMode.Create replaces any existing file at the path.
			Stream file = new FileStream (path, FileMode.Create, FileAccess.Write);
			// AES takes keys of 16, 24 or 32 bytes and a 16-byte IV; CreateEncryptor throws on
			// other sizes.
			writer = new StreamWriter (new CryptoStream (file, aes.CreateEncryptor (key, iv), CryptoStreamMode.Write));
		}

		public void WriteLine(String line)
		{
			writer.WriteLine (line);
		}

		public void Flush()
		{
			// This only pushes text into the CryptoStream: the padded final block reaches the file
			// when Close disposes it, so a file that was only flushed cannot be decrypted yet.
			writer.Flush ();
		}

		public void Close()
		{
			writer.Close ();
		}
	}

	public class CryptoReader
	{
		private readonly StringReader reader;

		//Decrypts the whole file at once, so a file that is not one throws here
		public CryptoReader(byte[] key, byte[] iv, String path)
		{
			Aes aes = Aes.Create ();
			// The file is closed before the constructor returns, so the reader holds no file
			// handle.
			using (Stream file = new FileStream (path, FileMode.Open, FileAccess.Read))
			using (StreamReader decrypted = new StreamReader (new CryptoStream (file, aes.CreateDecryptor (key, iv), CryptoStreamMode.Read)))
			{
				reader = new StringReader (decrypted.ReadToEnd ());
			}
		}

		public String ReadLine()
		{
			return reader.ReadLine ();
		}

		public void Close()
		{
			reader.Close ();
		}
	}
}
