// A small working replacement for the maker's library ObdeDex.Component (not the original): Cryptography.
using System.Text;

namespace ObdeDex.Component.Cryptography
{
	/// <summary>
	/// SHA1 digest of a string as upper-case hex.
	/// </summary>
	public static class SHA1
	{
		public static string Encrypt(string s)
		{
			using (System.Security.Cryptography.SHA1 sha1 = System.Security.Cryptography.SHA1.Create())
			{
				return Hex.Format(sha1.ComputeHash(Encoding.UTF8.GetBytes(s ?? string.Empty)));
			}
		}
	}

	/// <summary>
	/// MD5 digest of a string as upper-case hex.
	/// </summary>
	public static class MD5
	{
		public static string Encrypt(string s)
		{
			using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
			{
				return Hex.Format(md5.ComputeHash(Encoding.UTF8.GetBytes(s ?? string.Empty)));
			}
		}
	}

	internal static class Hex
	{
		internal static string Format(byte[] hash)
		{
			StringBuilder sb = new StringBuilder(hash.Length * 2);
			foreach (byte b in hash)
			{
				sb.Append(b.ToString("X2"));
			}
			return sb.ToString();
		}
	}
}
