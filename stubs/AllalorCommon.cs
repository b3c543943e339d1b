// Stand-in for the allalor.common library, which can't be had here: its log, its encrypted files and its
// type lookup, with only the members that src/ calls.
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace allalor.common.log
{
	public static class Log
	{
		public static void Debug(string format, params object[] args)
		{
			Write("DEBUG", format, args);
		}

		public static void Error(string format, params object[] args)
		{
			Write("ERROR", format, args);
		}

		public static void Fatal(string format, params object[] args)
		{
			Write("FATAL", format, args);
		}

		private static void Write(string level, string format, object[] args)
		{
			Console.Error.WriteLine(level + ": " + string.Format(format, args));
		}
	}
}

namespace allalor.common.security
{
	//AES with a key derived from the string; the file holds the IV, then the encrypted content.
	public static class SecureFile
	{
		private static Aes CreateAes(string key)
		{
			Aes aes = Aes.Create();
			aes.Key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
			return aes;
		}

		public static void WriteSecureFile(string key, byte[] content, Stream output)
		{
			using (Aes aes = CreateAes(key))
			{
				output.Write(aes.IV, 0, aes.IV.Length);
				byte[] encrypted = aes.EncryptCbc(content, aes.IV);
				output.Write(encrypted, 0, encrypted.Length);
			}
		}

		public static byte[] ReadSecureFile(string key, Stream input)
		{
			using (Aes aes = CreateAes(key))
			using (MemoryStream buffer = new MemoryStream())
			{
				input.CopyTo(buffer);
				byte[] data = buffer.ToArray();
				int ivLength = aes.BlockSize / 8;
				return aes.DecryptCbc(data.AsSpan(ivLength), data.AsSpan(0, ivLength));
			}
		}
	}
}

namespace allalor.common.typeregistry
{
	public static class TypeRegistry
	{
		public static Type GetTypeFromClassName(string className)
		{
			return AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType(className)).FirstOrDefault(type => type != null);
		}
	}
}
