/*
 * Computes a file's SHA-1 by streaming it through a buffer and returns it as 40 lowercase hex
 * characters; the file is opened read-only and all streams are disposed even if hashing throws.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace LauncherLoaderWinForms.Util
{
	public static class HashUtil
	{
		public static string Sha1(string file)
		{
			using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read))
			using (var bufferedStream = new BufferedStream(stream))
			using (var sha = new SHA1Managed())
			{
				byte[] hash = sha.ComputeHash(bufferedStream);

				var sb = new StringBuilder(2 * hash.Length);
				foreach (byte b in hash)
					sb.AppendFormat("{0:X2}", b);

				return sb.ToString().ToLower();
			}
		}
	}
}
