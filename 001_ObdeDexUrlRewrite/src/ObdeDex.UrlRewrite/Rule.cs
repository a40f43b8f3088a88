/*
 * Pairs a regular expression with the replacement URL that a matching request path is rewritten
 * to.
 */
namespace ObdeDex.UrlRewrite {
	using System;
	using System.Text.RegularExpressions;

	public class Rule {

		private Regex pattern = null;
		private string url = String.Empty;

		public Regex Pattern{get{return pattern;}set{pattern = value;}}
		public string Url{get{return url;}set{url = value;}}

		public Rule(Regex pattern, string url) {
			this.pattern = pattern;
			this.url = url;
		}
	}
}
