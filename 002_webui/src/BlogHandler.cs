/*
 * Serves the blog's small HTTP endpoints: deleting a trackback entry, listing tags, paging the
 * topics of a sort, keyword search and posting a comment, plus a static lookup over constant data.
 * The listing handlers share one pattern. They read paging values from the query string and start
 * an XML document that points at an XSL stylesheet. They then run a count query through DBAM,
 * reset it, and run a paged query whose command text takes the row offset and an upper bound as
 * format arguments. The writing endpoints require an authenticated ticket, or for comments a
 * verification code matched against a cookie.
 */
using System;
using System.Web;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Collections.Specialized;
using System.Data.Common;

namespace ObdeDex.Blog
{
	public class DeleteTrackBack : IHttpHandler
	{
		#region IHttpHandler 成员

		public bool IsReusable
		{
			get { return true; }
		}

		public void ProcessRequest(HttpContext context)
		{
			NameValueCollection form = new NameValueCollection(context.Request.Form);

			Component.Security.Ticket ticket = ObdeDex.Component.Security.Ticket.Get("ticket");

			if (ticket != null && ticket.Authenticate())
			{
				// The topic folder is built from the posted id, and its trackback.xml must already
				// exist, since Load throws when the file is missing.
				string path = Path.Combine(AppPath.PhysicalPath, "topic\\" + form["id"] + "\\trackback.xml");


				XmlDocument trackbackDom = new XmlDocument();

				trackbackDom.Load(path);
				// idx is the zero-based position of the entry among the children of body; a
				// non-numeric idx makes int.Parse throw before anything is changed.
				int index = int.Parse(form["idx"]);
				XmlNode trackbackBody = trackbackDom.DocumentElement.SelectSingleNode("body");
				// An index at or past the child count leaves the document alone, so the file is
				// only saved when an entry was removed.
				if (trackbackBody.ChildNodes.Count > index)
				{                                             
					trackbackBody.RemoveChild(trackbackBody.ChildNodes[index]);
					trackbackDom.Save(path);
				}
			}
			else
			{
				// Without a valid ticket nothing is read or written, and the client only receives
				// the authfaild alert text.
				ObdeDex.Component.Function.ClientAlert(StringResource.GetField("authfaild"));
			}
		}

		#endregion
	}

	public class GetTags : IHttpHandler
	{
		#region IHttpHandler 成员

		public bool IsReusable
		{
			get { return true; }
		}

		public void ProcessRequest(HttpContext context)
		{
			NameValueCollection query = new NameValueCollection(context.Request.QueryString);

			// Expires is given in minutes, so clients may cache the result for two hours.
			context.Response.Expires = 120;
			context.Response.ContentType = "text/xml";

			XmlTextWriter writer = new XmlTextWriter(context.Response.OutputStream, context.Response.ContentEncoding);
			writer.WriteStartDocument();
			writer.WriteProcessingInstruction("xml-stylesheet", @"type='text/xsl' href='ui/common/tag.xsl'");


			writer.WriteStartElement("html");
			writer.WriteStartElement("head");
			writer.WriteStartElement("meta");
			writer.WriteAttributeString("http-equiv", "Content-Type");
			writer.WriteAttributeString("content", "text/html; charset=" + context.Response.ContentEncoding.WebName);
			writer.WriteEndElement();
			writer.WriteStartElement("title");
			writer.WriteString("标签 - Powered By X3BLOG");
			writer.WriteEndElement();
			writer.WriteEndElement();
			writer.WriteStartElement("body");


			// Each row becomes one link: column 0 builds the tag page address, column 1 is the
			// link text and column 2 goes into the id attribute.
			ObdeDex.Component.DataFactory.DBAM oAM = new ObdeDex.Component.DataFactory.DBAM();
			oAM.BuildParameters("gettags", query);
			try
			{
				DbDataReader rd = oAM.ExecuteReader();
				while (rd.Read())
				{
					writer.WriteStartElement("a");
					writer.WriteAttributeString("id", rd.GetValue(2).ToString());
					writer.WriteAttributeString("href", "tag/" + rd.GetValue(0).ToString() + ".aspx");
					writer.WriteString(rd.GetString(1));
					writer.WriteEndElement();
				}
				rd.Close();
			}
			finally
			{
				oAM.Dispose();
			}
			writer.WriteEndElement();
			writer.WriteEndElement();
			writer.WriteEndDocument();
			writer.Flush();
		}

		#endregion
	}

	public class GetSortTopic : IHttpHandler
	{
		#region IHttpHandler 成员

		public bool IsReusable
		{
			get { return true; }
		}

		public void ProcessRequest(HttpContext context)
		{
			NameValueCollection query = new NameValueCollection(context.Request.QueryString);
			// Sort id 0 stands for no sort filter and selects the alltopic query below instead of
			// sorttopic.
			string sortid = "0";
			if (!string.IsNullOrEmpty(query["s"]))
			{
				sortid = query["s"];
			}

			int page = 1; //当前页
			int pageSize = 25;
			int count = 0;

			if (!string.IsNullOrEmpty(query["p"]))
			{
				// A non-numeric p makes TryParse set page to 0, which Math.Max lifts back to 1.
				int.TryParse(query["p"], out page);
				page = Math.Max(1, page);
			}

			if (!string.IsNullOrEmpty(query["sz"]))
			{
				int.TryParse(query["sz"], out pageSize);
				// Sizes below 25 are raised to 25, including an unparsable sz that TryParse sets
				// to 0, so a page can be made larger than the default but never smaller.
				pageSize = Math.Max(25, pageSize);
			}

			context.Response.Expires = 120;
			context.Response.ContentType = "text/xml";
			
			XmlTextWriter writer = new XmlTextWriter(context.Response.OutputStream, context.Response.ContentEncoding);
			writer.WriteStartDocument();
			writer.WriteProcessingInstruction("xml-stylesheet", @"type='text/xsl' href='" + AppPath.VirtualPath + "ui/common/sort.xsl'");


			writer.WriteStartElement("html");
            // The root carries the resolved sort, page and size, after the defaults and clamping
            // above.
            writer.WriteAttributeString("d", "sort");
            writer.WriteAttributeString("s", sortid);
			writer.WriteAttributeString("p", page.ToString());
			writer.WriteAttributeString("sz", pageSize.ToString());
			writer.WriteStartElement("head");
			writer.WriteStartElement("meta");
			writer.WriteAttributeString("http-equiv", "Content-Type");
			writer.WriteAttributeString("content", "text/html; charset=" + context.Response.ContentEncoding.WebName);
			writer.WriteEndElement();
			writer.WriteStartElement("title");
			// The title uses the raw s value, so it is empty when no sort was given even though
			// sortid is 0.
			writer.WriteString("栏目-" + query["s"] + " - Powered By X3BLOG");
			writer.WriteEndElement();
			writer.WriteEndElement();
			writer.WriteStartElement("body");
			writer.WriteStartElement("p");

			string siteurl = AppPath.Host + "topic/";


			ObdeDex.Component.DataFactory.DBAM oAM = new ObdeDex.Component.DataFactory.DBAM();
			oAM.BuildParameters("topiccount", query);
			try
			{
				DbDataReader rd = oAM.ExecuteReader();
				if (rd.Read())
				{
					count = rd.GetInt32(0);
				}
				rd.Close();

				if (count > 0)
				{

					// The offset is the number of rows on the requested page: a full page except
					// on a short last one. For count 60 and pageSize 25, page 3 is the last
					// (ceiling of 2.4 is 3) and 60 % 25 gives offset 10, while pages 1 and 2 get
					// 25.
					int offset = pageSize;
					//最后一页有时无法凑足pagesize
					if ((int)Math.Ceiling((decimal)count / (decimal)pageSize) == page && count % pageSize > 0)
					{
						offset = count % pageSize;
					}

					// The same DBAM instance is reset and reused for the listing query after the
					// count reader has been closed.
					oAM.Reset();
					oAM.BuildParameters((sortid != "0" ? "sorttopic" : "alltopic"), query);

					// The command text is a format string: {0} receives the row count of this page
					// and {1} receives pageSize * page, the number of rows up to the end of this
					// page; for page 3 of 60 rows at 25 that is 10 and 75.
					rd = oAM.ExecuteReader(string.Format(oAM.CommandText, offset.ToString(), (pageSize * page).ToString()));
					while (rd.Read())
					{
						writer.WriteStartElement("p");
						// Rows whose column 2 is true get top="1"; the other rows get no top
						// attribute at all.
						if (rd.GetBoolean(2))
						{
							writer.WriteAttributeString("top", "1");
						}
						writer.WriteAttributeString("vc", rd.GetValue(4).ToString());
						writer.WriteAttributeString("c", rd.GetValue(5).ToString());
                        writer.WriteAttributeString("t", rd.GetValue(6).ToString());
						// Column 7 is formatted with the datetimeformat resource string.
						writer.WriteAttributeString("l", rd.GetDateTime(7).ToString(StringResource.GetField("datetimeformat")));
						writer.WriteStartElement("a");
						writer.WriteAttributeString("href", siteurl + rd.GetValue(0).ToString() + "/");
						writer.WriteString(rd.GetString(1));
						writer.WriteEndElement();
						writer.WriteStartElement("p");
						writer.WriteString(rd.GetString(3));
						writer.WriteEndElement();
						writer.WriteEndElement();
					}
				}
				rd.Close();
			}
			finally
			{
				oAM.Dispose();
			}
			writer.WriteEndElement();
			// The total count is written as a trailing p after the inner p that holds the rows,
			// and it stays 0 when the count query returned no row.
			writer.WriteStartElement("p");
			writer.WriteString(count.ToString());
			writer.WriteEndElement();
			writer.WriteEndElement();
			writer.WriteEndElement();
			writer.WriteEndDocument();
			writer.Flush();
		}

		#endregion
	}

	public class Search : IHttpHandler
	{
        /// <summary>
        /// Matches [img]...[/img] blocks, case-insensitively and with no [ inside them, so image
        /// markup is removed before snippets are measured and cut.
        /// </summary>
        static Regex ubbClear = new Regex(@"\[img\][^\[]*\[/img\]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		#region IHttpHandler 成员

		public bool IsReusable
		{
			get { return true; }
		}

		public void ProcessRequest(HttpContext context)
		{
			NameValueCollection query = new NameValueCollection(context.Request.QueryString);
			// The wd parameter must be present. It is trimmed in place so that the count and
			// search queries, the keywords meta and the title all see the same term.
			query.Set("wd", query["wd"].Trim());
			int page = 1; //当前页
			int pageSize = 25;
			int count = 0;

			if (!string.IsNullOrEmpty(query["p"]))
			{
				int.TryParse(query["p"], out page);
				page = Math.Max(1, page);
			}

			if (!string.IsNullOrEmpty(query["sz"]))
			{
				int.TryParse(query["sz"], out pageSize);
				pageSize = Math.Max(25, pageSize);
			}

			context.Response.Expires = 120;
			context.Response.ContentType = "text/xml";

			XmlTextWriter writer = new XmlTextWriter(context.Response.OutputStream, context.Response.ContentEncoding);
			writer.WriteStartDocument();
			writer.WriteProcessingInstruction("xml-stylesheet", @"type='text/xsl' href='ui/common/search.xsl'");


			writer.WriteStartElement("html");
			// The term is URL-encoded with the request encoding for the code attribute; page and
			// size are clamped the same way as in GetSortTopic.
			writer.WriteAttributeString("code", HttpUtility.UrlEncode(query["wd"], context.Request.ContentEncoding));
			writer.WriteAttributeString("page", page.ToString());
			writer.WriteAttributeString("size", pageSize.ToString());
			writer.WriteStartElement("head");
			writer.WriteStartElement("meta");
			writer.WriteAttributeString("http-equiv", "Content-Type");
			writer.WriteAttributeString("content", "text/html; charset=" + context.Response.ContentEncoding.WebName);
			writer.WriteEndElement();
			writer.WriteStartElement("meta");
			writer.WriteAttributeString("name", "keywords");
			writer.WriteAttributeString("content", query["wd"]);
			writer.WriteEndElement();
			writer.WriteStartElement("title");
			writer.WriteString(query["wd"] + " - Powered By X3BLOG");
			writer.WriteEndElement();
			writer.WriteEndElement();
			writer.WriteStartElement("body");

			string siteurl = AppPath.Host + "topic/";


			ObdeDex.Component.DataFactory.DBAM oAM = new ObdeDex.Component.DataFactory.DBAM();
			oAM.BuildParameters("searchcount", query);
			try
			{
				DbDataReader rd = oAM.ExecuteReader();
				if (rd.Read())
				{
					count = rd.GetInt32(0);
				}
				rd.Close();

				// Body has been started but has no content yet, so this count attribute is placed
				// on the body element.
				writer.WriteAttributeString("count", count.ToString());

				if (count > 0)
				{

					int offset = pageSize;
					//最后一页有时无法凑足pagesize
					if ((int)Math.Ceiling((decimal)count / (decimal)pageSize) == page && count % pageSize > 0)
					{
						offset = count % pageSize;
					}

					oAM.Reset();
					oAM.BuildParameters("search", query);

					rd = oAM.ExecuteReader(string.Format(oAM.CommandText, offset.ToString(), (pageSize * page).ToString()));

                    string tryword;
                    int len,start;
                    char[] examine;
					while (rd.Read())
					{
						writer.WriteStartElement("p");

						writer.WriteStartElement("a");
						writer.WriteAttributeString("href", siteurl + rd.GetValue(0).ToString() + "/");
						writer.WriteString(rd.GetString(1));
						writer.WriteEndElement();

						writer.WriteStartElement("p");
                        // Text longer than 256 characters is cut to a 256-character window. When
                        // the term is found past position 0, start walks back to just after the
                        // nearest OtherPunctuation character before it, or down to 0 if there is
                        // none. From there the code takes 253 characters plus "...", or the last
                        // 256 characters when fewer than 256 remain. Example: length 1000, term at
                        // 500 and a comma at 480 give start 481 and Substring(481, 253) + "...".
                        tryword = ubbClear.Replace(rd.GetString(2), "");
                        len = tryword.Length;
                        if (len > 256)
                        {
                            start = tryword.IndexOf(query["wd"]);
                            if (start > 0)
                            {
                                examine = tryword.ToCharArray(0, start);
                                while (start > 0)
                                {
                                    if (char.GetUnicodeCategory(char.ToLower(examine[--start])) == System.Globalization.UnicodeCategory.OtherPunctuation)
                                    {
                                        start++;
                                        break;
                                    }
                                }

                                if (len > start + 256)
                                {
                                    tryword = tryword.Substring(start, 253) + "...";
                                }
                                else
                                {
                                    tryword = tryword.Substring(len - 256, 256);
                                }
                            }
                            else
                            {
                                // A term at position 0, or one not found (IndexOf gives -1), keeps
                                // the first 253 characters plus "...".
                                tryword = tryword.Substring(0, 253) + "...";
                            }
                        }
                        writer.WriteString(tryword);
						writer.WriteEndElement();

						writer.WriteStartElement("span");
						// Column 3 is the date shown after the snippet.
						writer.WriteString(rd.GetDateTime(3).ToString(StringResource.GetField("datetimeformat")));
						writer.WriteEndElement();
						writer.WriteEndElement();
					}
				}
				rd.Close();
			}
			finally
			{
				oAM.Dispose();
			}
			writer.WriteEndElement();
			writer.WriteEndElement();
			writer.WriteEndDocument();
			writer.Flush();
		}

		#endregion
	}

    /// <summary>
    /// The provider is created once by the type initializer, so every Get reads the same in-memory
    /// tree and later edits to the file are not seen.
    /// </summary>
    public static class ConstData
    {
        private static ConstDataProvider provider = new ConstDataProvider();

        public static ConstDataNode Get(string key)
        {
            return provider[key];
        }

        /// <summary>
        /// Walks down one child per name, so Get("a", "b", "c") returns node c under b under a. A
        /// missing key yields null from the indexer, and the next step then throws a
        /// NullReferenceException.
        /// </summary>
        public static ConstDataNode Get(string key, params string[] names)
        {
            ConstDataNode node = Get(key);
            for (int i = 0; i < names.Length; i++)
            {
                node = node[names[i]];
            }
            return node;
        }
    }

	/// <summary>
	/// 发布评论协助网页
	/// </summary>
	public class PostComment : IHttpHandler
	{
		#region IHttpHandler 成员

		public bool IsReusable
		{
			get { return true; }
		}



		public void ProcessRequest(HttpContext context)
		{

			NameValueCollection form = new NameValueCollection(context.Request.Form);
			// crcode is upper-cased and hashed with MD5 before it is compared with the comment
			// cookie value, so the match ignores letter case.
			string verifyCodeEncryption = form["crcode"];
            HttpCookie cookie = context.Request.Cookies["comment"];
            if (verifyCodeEncryption != null && cookie != null && ObdeDex.Component.Cryptography.MD5.Encrypt(verifyCodeEncryption.ToUpper()) == cookie.Value)
			{
				// The cookie is expired in the response right after a match, so the browser
				// discards it after this request.
				context.Response.Cookies["comment"].Expires = DateTime.Now.AddYears(-1);
				if ((form["sign"] ?? "").Trim().Length < 1)
				{
					form.Set("sign", StringResource.GetField("anonymous"));
				}

                if (!Regex.IsMatch((form["site"] ?? "").Trim(), "^https?://.+\\.\\w{2,}.*", RegexOptions.IgnoreCase))
                {
                    form.Set("site", "");
                }
                else
                {
                    form.Set("site", form["site"].ToLower().Trim());
                }

				ObdeDex.Component.DataFactory.DBAM oAM = new ObdeDex.Component.DataFactory.DBAM();
				oAM.BuildParameters("uptopiccomment", form);
				// The reply is a status digit: 0 done, 1 no row affected by the first command, 2
				// any exception inside this try (including one from the task assignment), and 3
				// failed verification.
				try
				{
					// Only when uptopiccomment affects at least one row is the topiccomment query
					// run.
					if (oAM.Execute() > 0)
					{
						oAM.Reset();
						oAM.BuildParameters("topiccomment", form);
						DbDataReader rd = oAM.ExecuteReader();
						if (rd.Read())
						{
							float count = Convert.ToSingle(rd.GetValue(0));
							// Comments are paged 30 at a time, so the count gives the last page:
							// 61 comments yields ceiling(61 / 30) = 3. The form, with page added,
							// is then handed to Task.Processor.
							form.Add("page", ((int)Math.Ceiling(count / 30f)).ToString());
							Task.Processor.Assign(new Task.CommentTask(form));
						}
						context.Response.Write("0");
					}
					else
					{
						context.Response.Write("1");
					}
				}
				catch
				{
					context.Response.Write("2");
				}
				finally
				{
					oAM.Dispose();
				}
			}
			else
			{

				// A missing code, a missing cookie or a mismatched hash all give 3 and leave the
				// cookie in place.
				context.Response.Write("3");
			}
		}

		#endregion
	}
}
