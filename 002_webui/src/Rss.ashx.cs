/*
 * Builds an RSS 2.0 feed from two queries. "rsshead" supplies the channel title, description, head
 * image file and author name. Only if that row exists does "rssbody" run, and each of its rows
 * becomes an item whose description is the stored text turned into HTML markup. The root declares
 * the slash and dcterms prefixes as attributes for the prefixed item elements.
 */
using System;
using System.Collections.Specialized;
using System.Data.Common;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;

using ObdeDex.Component;
using ObdeDex.Component.DataFactory;

namespace ObdeDex.Blog
{
	public class Rss : IHttpHandler
	{
		#region IHttpHandler 成员

		public bool IsReusable => true;

		public void ProcessRequest( HttpContext context )
		{
			context.Response.ContentType = "text/xml";
			XmlTextWriter xmlwriter = new XmlTextWriter( context.Response.OutputStream, context.Response.ContentEncoding );

			xmlwriter.WriteStartDocument();

			#region Rss
			xmlwriter.WriteStartElement("rss");
			xmlwriter.WriteAttributeString( "version", "2.0" );
			xmlwriter.WriteAttributeString( "xmlns:slash", "http://purl.org/rss/1.0/modules/slash/" );
			xmlwriter.WriteAttributeString( "xmlns:dcterms","http://purl.org/dc/terms/");


			using ( DBAM dbAM = new DBAM() )
			{
				dbAM.BuildParameters( "rsshead", null );

				DbDataReader reader = dbAM.ExecuteReader();

				xmlwriter.WriteStartElement("channel");

				if ( reader.Read() ) {
					// Column 3 is kept for the image title and for every item's author. sign joins
					// Host with the virtual path stripped of leading slashes and is the base for
					// the channel, image and item links.
					string name = reader.GetString(3);
					string sign = AppPath.Host + AppPath.VirtualPath.TrimStart('/');

					xmlwriter.WriteStartElement("title");
					xmlwriter.WriteCData( reader.GetString(0) );
					xmlwriter.WriteEndElement();

					xmlwriter.WriteStartElement("link");
					xmlwriter.WriteString( sign );
					xmlwriter.WriteEndElement();

					xmlwriter.WriteStartElement("description");
					xmlwriter.WriteCData( reader.GetString(1) );
					xmlwriter.WriteEndElement();

					xmlwriter.WriteStartElement("language");
					xmlwriter.WriteString( "zh-CN" );
					xmlwriter.WriteEndElement();

					xmlwriter.WriteStartElement("pubDate");
					// Both dates are today's local midnight converted to UTC and formatted with
					// the RFC 1123 pattern "r".
					xmlwriter.WriteString( DateTime.Now.Date.ToUniversalTime().ToString("r") );
					xmlwriter.WriteEndElement();

					xmlwriter.WriteStartElement("lastBuildDate");
					xmlwriter.WriteString( DateTime.Now.Date.ToUniversalTime().ToString("r") );
					xmlwriter.WriteEndElement();

					xmlwriter.WriteStartElement("docs");
					xmlwriter.WriteString( "http://blogs.law.harvard.edu/tech/rss" );
					xmlwriter.WriteEndElement();

					xmlwriter.WriteStartElement("generator");
					xmlwriter.WriteString( "X3blog generator" );
					xmlwriter.WriteEndElement();

					xmlwriter.WriteStartElement("ttl");
					xmlwriter.WriteString( "120" );
					xmlwriter.WriteEndElement();

					xmlwriter.WriteStartElement("image");
					xmlwriter.WriteStartElement("title");
					xmlwriter.WriteCData( name );
					xmlwriter.WriteEndElement();
					xmlwriter.WriteStartElement("url");
					xmlwriter.WriteString( AppPath.Host + "head/" + reader.GetString(2) );
					xmlwriter.WriteEndElement();
					xmlwriter.WriteStartElement("link");
					xmlwriter.WriteString( sign );
					xmlwriter.WriteEndElement();
					xmlwriter.WriteEndElement();

					// The head reader is closed before Reset so the same DBAM can run the body
					// query.
					reader.Close();

					dbAM.Reset();
					dbAM.BuildParameters( "rssbody", null );

					reader = dbAM.ExecuteReader();

					while ( reader.Read() ) {
						xmlwriter.WriteStartElement( "item" );

						xmlwriter.WriteStartElement( "title" );
						xmlwriter.WriteString( reader.GetString(0) );
						xmlwriter.WriteEndElement();

						xmlwriter.WriteStartElement( "link" );
						xmlwriter.WriteString( sign + "topic/" + reader.GetValue(1).ToString() + "/" );
						xmlwriter.WriteEndElement();

						xmlwriter.WriteStartElement("description");
						// The order of steps matters: newlines become <br/>, then each remaining
						// whitespace character becomes &nbsp;, then [img]...[/img] becomes an img
						// element. Because spaces are already replaced by then, ReplaceImage turns
						// &nbsp; back into %20, so "[img]a b.png[/img]" ends as <img
						// src="a%20b.png" />. WriteString escapes the result, so the markup is
						// carried as text.
						xmlwriter.WriteString( Regex.Replace( Regex.Replace(Regex.Replace(reader.GetString(2), @"\n", "<br/>", RegexOptions.IgnoreCase), @"\s", "&nbsp;"), @"\[img\]([^\[]*)\[/img\]", ReplaceImage ) );
						xmlwriter.WriteEndElement();
						
						xmlwriter.WriteStartElement("author");
						xmlwriter.WriteString( name );
						xmlwriter.WriteEndElement();

						xmlwriter.WriteStartElement("slash:comments");
						xmlwriter.WriteString( reader.GetValue(3).ToString() );
						xmlwriter.WriteEndElement();

						xmlwriter.WriteStartElement("pubDate");
						// Column 4 supplies both pubDate and dcterms:modified.
						xmlwriter.WriteString( reader.GetDateTime(4).ToUniversalTime().ToString("r") );
						xmlwriter.WriteEndElement();

						xmlwriter.WriteStartElement("dcterms:modified");
						xmlwriter.WriteString( reader.GetDateTime(4).ToUniversalTime().ToString("r") );
						xmlwriter.WriteEndElement();

						xmlwriter.WriteEndElement();
					}
				}
			}

			xmlwriter.WriteEndElement();
			#endregion

			xmlwriter.WriteEndElement();

			xmlwriter.WriteEndDocument();
			xmlwriter.Flush();
		}

		/// <summary>
		/// Group 1 is the text between [img] and [/img], which cannot contain '['.
		/// </summary>
		private static string ReplaceImage(Match m)
			=> "<img src=\"" + m.Groups[1].Value.Replace("&nbsp;", "%20") + "\" />";

		#endregion
	}
}
