/*
 * Produces one page of messages as XML linked to an XSL stylesheet, in two modes. A non-POST
 * request reads the query string and adds publish=true. A POST needs an authenticated ticket and
 * reads the form, where publish comes from the client. The method attribute on the root records
 * which mode applies. A count query and a paged listing query then run through one DBAM instance,
 * as in the other listing handlers.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Xml;
using System.Collections.Specialized;
using System.Data.Common;
using System.Data;

namespace ObdeDex.Blog
{
	/// <summary>
	///	留言协助网页
	/// </summary>
	public class GetLeave : IHttpHandler
	{
		#region IHttpHandler 成员

		public bool IsReusable
		{
			get { return true; }
		}

		public void ProcessRequest(HttpContext context)
		{
			int page = 1; //当前页
			int pageSize = 40;

			NameValueCollection query;

			// Any method other than POST, compared case-insensitively, is a public read, and the
			// added publish=true goes to the queries with the other parameters.
			if (string.Compare(context.Request.HttpMethod, "POST", true) != 0)
			{
				query = new NameValueCollection(context.Request.QueryString);
				query.Add("publish", "true");
			}
			else
			{
                Component.Security.Ticket ticket = Component.Security.Ticket.Get("ticket");
                if (ticket == null || !ticket.Authenticate()) { ObdeDex.Component.Function.ClientAlert(StringResource.GetField("authfaild")); return; }

				query = new NameValueCollection(context.Request.Form);
			}

			if (!string.IsNullOrEmpty(query["p"]))
			{
				// Page is not clamped here: a non-numeric p leaves 0, and a negative value passes
				// through unchanged.
				int.TryParse(query["p"], out page);
			}

			// An unparsable or non-positive sz falls back to 40; any size of 1 or more is kept, so
			// sz=5 stays 5.
			if (!string.IsNullOrEmpty(query["sz"]) && (!int.TryParse(query["sz"], out pageSize) || pageSize < 1))
			{
				pageSize = 40;
			}

			context.Response.Expires = 120;
			context.Response.ContentType = "text/xml";

			XmlTextWriter writer = new XmlTextWriter(context.Response.OutputStream, context.Response.ContentEncoding);
			writer.WriteStartDocument();
			writer.WriteProcessingInstruction("xml-stylesheet", @"type='text/xsl' href='" + AppPath.VirtualPath + "ui/common/leave.xsl'");


			writer.WriteStartElement("html");
			// The comparison is case-sensitive: only exactly "true" gives Manager.getLeave, and a
			// POST without it gets Manager.getMessage.
			writer.WriteAttributeString("method", string.Compare(query["publish"], "true") == 0 ? "Manager.getLeave" : "Manager.getMessage");
            writer.WriteStartElement("head");
			writer.WriteStartElement("meta");
			writer.WriteAttributeString("http-equiv", "Content-Type");
			writer.WriteAttributeString("content", "text/html; charset=" + context.Response.ContentEncoding.WebName);
			writer.WriteEndElement();
			writer.WriteStartElement("title");
			writer.WriteString("留言-" + page.ToString() + " - Powered By X3BLOG");
			writer.WriteEndElement();
			writer.WriteEndElement();
			writer.WriteStartElement("body");
            writer.WriteAttributeString("p", page.ToString());
            writer.WriteAttributeString("s", pageSize.ToString());

            int count = 0;
			ObdeDex.Component.DataFactory.DBAM oAM = new ObdeDex.Component.DataFactory.DBAM();
			oAM.BuildParameters("leavecount", query);
			try
			{
				DbDataReader rd = oAM.ExecuteReader();
				if (rd.Read())
				{
					count = rd.GetInt32(0);
				}
				rd.Close();

                // Body has no content yet, so c is added as an attribute of body next to p and s.
                writer.WriteAttributeString("c", count.ToString());

				if (count > 0)
				{
					// With 45 messages at 40 per page, page 1 gets offset 40 and bound 40, and
					// page 2 gets offset 5 and bound 80.
					int offset = pageSize;
					//最后一页有时无法凑足pagesize
					if ((int)Math.Ceiling((decimal)count / (decimal)pageSize) == page && count % pageSize > 0)
					{
						offset = count % pageSize;
					}

					oAM.Reset();
					oAM.BuildParameters("leave", query);

					rd = oAM.ExecuteReader(string.Format(oAM.CommandText, offset.ToString(), (pageSize * page).ToString()));
					while (rd.Read())
					{
						writer.WriteStartElement("p");
						// Columns are used as 0 id, 1 link text, 2 link address, 3 message text
						// and 4 time.
						writer.WriteAttributeString("id", rd.GetValue(0).ToString());
						writer.WriteAttributeString("time", rd.GetDateTime(4).ToString(StringResource.GetField("datetimeformat")));
						writer.WriteStartElement("a");
						writer.WriteAttributeString("href", rd.GetString(2));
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
			writer.WriteEndElement();
			writer.WriteEndDocument();
			writer.Flush();
		}

		#endregion
	}
}
