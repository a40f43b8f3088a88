/*
 * Renders the archived topics selected by the query string as an XML document shaped like HTML,
 * with a stylesheet instruction pointing at store.xsl. The query string is passed unchanged to
 * DBAM's "storetopic" parameter set. Each result row becomes a p element carrying counts and a
 * date as attributes, a title link, optional comment and trackback links, and a text paragraph.
 * The response may be cached for 120 minutes.
 */
using System;
using System.Collections.Specialized;
using System.Data.Common;
using System.Web;
using System.Xml;

using ObdeDex.Component;
using ObdeDex.Component.DataFactory;

namespace ObdeDex.Blog
{
	public class GetStoreTopic : IHttpHandler
	{
		#region IHttpHandler 成员

		public bool IsReusable
		{
			get { return true; }
		}

		public void ProcessRequest( HttpContext context )
		{
			NameValueCollection querys = new NameValueCollection( context.Request.QueryString );

			context.Response.Expires = 120;
			context.Response.ContentType = "text/xml";
			XmlTextWriter xmlwriter = new XmlTextWriter( context.Response.OutputStream, context.Response.ContentEncoding );

			xmlwriter.WriteStartDocument();
			xmlwriter.WriteProcessingInstruction( "xml-stylesheet" ,"type='text/xsl' href='" + AppPath.VirtualPath + "ui/common/store.xsl'" );

			xmlwriter.WriteStartElement( "html" );

			#region HTML - HEAD
			xmlwriter.WriteStartElement( "head" );
			xmlwriter.WriteStartElement( "meta" );
			xmlwriter.WriteAttributeString( "http-equiv" ,"Content-Type" );
			xmlwriter.WriteAttributeString( "content" ,"text/html; charset=" + context.Response.ContentEncoding.WebName );
			xmlwriter.WriteEndElement();
			xmlwriter.WriteStartElement( "title" );
			// The title is built from y, m and d; when d is "0" the day part is left out.
			xmlwriter.WriteString( "历史存档-" + querys["y"] + "/" + querys["m"] + ( querys["d"] != "0" ? "/" + querys["d"] : "" ) + " - Powered By X3BLOG" );
			xmlwriter.WriteEndElement();
			xmlwriter.WriteEndElement();
			#endregion

			#region HTML - BODY
			xmlwriter.WriteStartElement( "body" );

			string host = AppPath.Host + "topic/";

			using ( DBAM dbAM = new DBAM() )
			{
				dbAM.BuildParameters("storetopic", querys);

				DbDataReader reader = dbAM.ExecuteReader();

				while ( reader.Read() )
				{
					// Column 0 is the topic key used in every link path. Columns 4 and 5 are the
					// comment and trackback counts, converted to int because they decide which
					// extra links are written.
					string topic = reader.GetValue(0).ToString();

					int c = Convert.ToInt32(reader.GetValue(4));
					int t = Convert.ToInt32(reader.GetValue(5));

					xmlwriter.WriteStartElement( "p" );
					xmlwriter.WriteAttributeString("vc", reader.GetValue(3).ToString());
					xmlwriter.WriteAttributeString("c", c.ToString());
					xmlwriter.WriteAttributeString("t", t.ToString());
					xmlwriter.WriteAttributeString("l", reader.GetDateTime(6).ToString(StringResource.GetField("datetimeformat")));

					xmlwriter.WriteStartElement("a");
					xmlwriter.WriteAttributeString("href", host + topic + "/");
					xmlwriter.WriteString(reader.GetString(1));
					xmlwriter.WriteEndElement();

					if ( c > 0 ) {
						xmlwriter.WriteStartElement("a");
						// Links to the last comment page at 30 comments per page: 30 comments give
						// 1.xml and 31 give 2.xml, because the float quotient is rounded up before
						// the cast.
						xmlwriter.WriteAttributeString("href", host + topic + "/" + ((int)Math.Ceiling(c/30f)).ToString() + ".xml");
						xmlwriter.WriteString("comment");
						xmlwriter.WriteEndElement();
					}

					if ( t > 0 ) {
						xmlwriter.WriteStartElement("a");
						xmlwriter.WriteAttributeString("href", host + topic + "/trackback.xml");
						xmlwriter.WriteString("trackback");
						xmlwriter.WriteEndElement();
					}
					
					xmlwriter.WriteStartElement("p");
					xmlwriter.WriteString( reader.GetString(2) );
					xmlwriter.WriteEndElement();

					xmlwriter.WriteEndElement();
				}

				reader.Close();
			}

			xmlwriter.WriteEndElement();
			#endregion

			xmlwriter.WriteEndElement();

			xmlwriter.WriteEndDocument();
			xmlwriter.Flush();
		}

		#endregion
	}
}
