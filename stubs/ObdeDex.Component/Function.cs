// A small working replacement for the maker's library ObdeDex.Component (not the original): Function.
using System;
using System.Text.RegularExpressions;
using System.Web;

namespace ObdeDex.Component
{
	/// <summary>
	/// Helpers the blog's handlers call: client scripts, string cutting, HTML filtering.
	/// </summary>
	public static class Function
	{
		private static readonly Regex dangerTags = new Regex(@"<(script|style|iframe|frame|frameset|object|embed|applet|meta|link|base)\b[^>]*>([\s\S]*?</\1\s*>)?|</?(script|style|iframe|frame|frameset|object|embed|applet|meta|link|base)\b[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		private static readonly Regex dangerAttributes = new Regex(@"\s(on\w+)\s*=\s*(""[^""]*""|'[^']*'|[^\s>]*)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		private static readonly Regex scriptUrls = new Regex(@"(href|src)\s*=\s*([""']?)\s*(javascript|vbscript|data):", RegexOptions.IgnoreCase | RegexOptions.Compiled);

		/// <summary>
		/// Writes a script that alerts the message to the current response.
		/// </summary>
		public static void ClientAlert(string message)
		{
			ClientScript("alert('" + HttpUtility.JavaScriptStringEncode(message) + "')");
		}

		/// <summary>
		/// Writes a script to the current response.
		/// </summary>
		public static void ClientScript(string script)
		{
			HttpContext.Current.Response.Write("<script type=\"text/javascript\">" + script + "</script>");
		}

		/// <summary>
		/// At most length characters; a cut string ends with "...".
		/// </summary>
		public static string StringCut(string s, int length)
		{
			if (s == null || s.Length <= length)
			{
				return s;
			}
			return s.Substring(0, Math.Max(0, length - 3)) + "...";
		}

		/// <summary>
		/// Strips script-bearing tags and attributes from HTML.
		/// </summary>
		public static string DangerTagsFilter(string html)
		{
			if (string.IsNullOrEmpty(html))
			{
				return html;
			}
			html = dangerTags.Replace(html, string.Empty);
			html = dangerAttributes.Replace(html, string.Empty);
			return scriptUrls.Replace(html, "$1=$2#");
		}
	}
}
