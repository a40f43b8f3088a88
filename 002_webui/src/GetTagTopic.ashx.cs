/*
 * Produces one page of topics carrying a given tag as an HTML-shaped XML document styled by
 * sort.xsl. The "tagtopiccount" query gets the total first. Only when the total is above zero does
 * "tagtopic" run, with its command text formatted for the requested page, writing one p per row.
 * The total is written after the list, and the root element carries tag, page and size attributes
 * for the stylesheet.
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
	public class GetTagTopic : IHttpHandler
	{
		#region IHttpHandler 成员

		public bool IsReusable => true;

		public void ProcessRequest( HttpContext context )
		{
			NameValueCollection querys = new NameValueCollection( context.Request.QueryString );

			// The defaults are tag "0", page 1 and 25 rows per page. These values only feed the
			// root attributes and the command text; the database parameters are built from the raw
			// query string.
			string tag = "0";
			int p = 1;
			int sz = 25;
			int c = 0;

			if (!string.IsNullOrEmpty(querys["s"])) {
				tag = querys["s"];
			}

			if (!string.IsNullOrEmpty(querys["p"])) {
				// A value that fails to parse leaves p at 0, which Math.Max raises to 1.
				int.TryParse(querys["p"], out p);
				p = Math.Max(1, p);
			}

			if (!string.IsNullOrEmpty(querys["sz"])) {
				int.TryParse(querys["sz"], out sz);
				// The page size is never below 25, so an unparsable or smaller value becomes 25.
				sz = Math.Max(25, sz);
			}

			context.Response.Expires = 120;
			context.Response.ContentType = "text/xml";
			XmlTextWriter xmlwriter = new XmlTextWriter( context.Response.OutputStream, context.Response.ContentEncoding );

			xmlwriter.WriteStartDocument();
			xmlwriter.WriteProcessingInstruction( "xml-stylesheet" ,"type='text/xsl' href='" + AppPath.VirtualPath + "ui/common/sort.xsl'" );

			xmlwriter.WriteStartElement( "html" );
			xmlwriter.WriteAttributeString( "d", "tag" );
			xmlwriter.WriteAttributeString( "s", tag );
			xmlwriter.WriteAttributeString( "p", p.ToString() );
			xmlwriter.WriteAttributeString( "sz", sz.ToString() );

			#region HTML - HEAD
			xmlwriter.WriteStartElement( "head" );
			xmlwriter.WriteStartElement( "meta" );
			xmlwriter.WriteAttributeString( "http-equiv" ,"Content-Type" );
			xmlwriter.WriteAttributeString( "content" ,"text/html; charset=" + context.Response.ContentEncoding.WebName );
			xmlwriter.WriteEndElement();
			xmlwriter.WriteStartElement( "title" );
			// The title uses the raw s value rather than tag, so it is empty when s is missing.
			xmlwriter.WriteString( "标签-" + querys["s"] + " - Powered By X3BLOG" );
			xmlwriter.WriteEndElement();
			xmlwriter.WriteEndElement();
			#endregion

			#region HTML - BODY
			xmlwriter.WriteStartElement( "body" );
			xmlwriter.WriteStartElement( "p" );

			string host = AppPath.Host + "topic/";
			
			using ( DBAM dbAM = new DBAM() )
			{
				dbAM.BuildParameters("tagtopiccount", querys);

				DbDataReader reader = dbAM.ExecuteReader();
				
				if ( reader.Read() )
				{
					c = reader.GetInt32(0);
				}

				reader.Close();
				
				if ( c > 0 )
				{
					// Only the remainder is fetched on the last page. For example, c = 60, sz = 25
					// and p = 3 give Ceiling(2.4) = 3 and 60 % 25 = 10, so _sz = 10. When c
					// divides evenly or p is not the last page, _sz stays sz.
					int _sz = sz;
					if ( (int)Math.Ceiling((decimal)c/(decimal)sz) == p && c % sz > 0 )
					{
						_sz = c % sz;
					}

					dbAM.Reset();
					dbAM.BuildParameters("tagtopic", querys);

					// The command text receives the number of rows to fetch as {0} and sz*p (75 in
					// the example) as {1}.
					reader = dbAM.ExecuteReader(String.Format( dbAM.CommandText, _sz.ToString(), (sz*p).ToString() ));

					while ( reader.Read() )
					{
						xmlwriter.WriteStartElement("p");

						// Column 2 is a flag; when it is true the item gets top="1".
						if ( reader.GetBoolean(2) ) {
							xmlwriter.WriteAttributeString("top", "1");
						}
						
						xmlwriter.WriteAttributeString("vc", reader.GetValue(4).ToString());
						xmlwriter.WriteAttributeString("c", reader.GetValue(5).ToString());
						xmlwriter.WriteAttributeString("t", reader.GetValue(6).ToString());
						xmlwriter.WriteAttributeString("l", reader.GetDateTime(7).ToString(StringResource.GetField("datetimeformat")));
						
						xmlwriter.WriteStartElement("a");
						xmlwriter.WriteAttributeString("href", host + reader.GetValue(0).ToString() + "/");
						xmlwriter.WriteString( reader.GetString(1) );
						xmlwriter.WriteEndElement();
						
						xmlwriter.WriteStartElement("p");
						xmlwriter.WriteString( reader.GetString(3) );
						xmlwriter.WriteEndElement();
						
						xmlwriter.WriteEndElement();
					}
				}

				reader.Close();
			}

			xmlwriter.WriteEndElement();

			#region 计数
			// The total is written even when it is zero, as the second p inside body.
			xmlwriter.WriteStartElement( "p" );
			xmlwriter.WriteString( c.ToString() );
			xmlwriter.WriteEndElement();
			#endregion

			xmlwriter.WriteEndElement();
			#endregion

			xmlwriter.WriteEndElement();

			xmlwriter.WriteEndDocument();
			xmlwriter.Flush();
		}

		#endregion
	}
}
