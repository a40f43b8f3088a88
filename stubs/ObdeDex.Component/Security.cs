// A small working replacement for the maker's library ObdeDex.Component (not the original): Security.Ticket.
using System;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace ObdeDex.Component.Security
{
	/// <summary>
	/// A cookie that carries the user's data, signed with a key that lives as long as the application.
	/// </summary>
	public class Ticket
	{
		private static readonly byte[] key = NewKey();
		private static readonly TimeSpan lifetime = TimeSpan.FromHours(2);

		private string name;
		private string userData;
		private string value;

		public Ticket(string name, string userData)
		{
			this.name = name;
			this.userData = userData;
		}

		public string UserData
		{
			get { return userData; }
		}

		private static byte[] NewKey()
		{
			byte[] bytes = new byte[32];
			using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
			{
				rng.GetBytes(bytes);
			}
			return bytes;
		}

		private static string Sign(string payload)
		{
			using (HMACSHA256 hmac = new HMACSHA256(key))
			{
				return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(payload)));
			}
		}

		/// <summary>
		/// Sets the cookie on the current response.
		/// </summary>
		public void Issue()
		{
			string payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(name + "\n" + DateTime.UtcNow.Add(lifetime).Ticks + "\n" + userData));
			HttpCookie cookie = new HttpCookie(name, HttpUtility.UrlEncode(payload + "." + Sign(payload)));
			cookie.HttpOnly = true;
			HttpContext.Current.Response.Cookies.Set(cookie);
		}

		/// <summary>
		/// The ticket of that name sent with the current request; null when there is none.
		/// </summary>
		public static Ticket Get(string name)
		{
			HttpCookie cookie = HttpContext.Current.Request.Cookies[name];
			if (cookie == null || string.IsNullOrEmpty(cookie.Value))
			{
				return null;
			}
			Ticket t = new Ticket(name, null);
			t.value = HttpUtility.UrlDecode(cookie.Value);
			return t;
		}

		/// <summary>
		/// True when the cookie is one that Issue made and it hasn't expired.
		/// </summary>
		public bool Authenticate()
		{
			string[] parts = value.Split('.');
			if (parts.Length != 2 || parts[1] != Sign(parts[0]))
			{
				return false;
			}
			string[] fields = Encoding.UTF8.GetString(Convert.FromBase64String(parts[0])).Split(new char[] { '\n' }, 3);
			if (fields[0] != name || new DateTime(long.Parse(fields[1]), DateTimeKind.Utc) < DateTime.UtcNow)
			{
				return false;
			}
			userData = fields[2];
			return true;
		}
	}
}
