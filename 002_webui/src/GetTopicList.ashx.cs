/*
 * Returns one page of the topic list as XML written by DBAM.ExecuteXmlTextWriter, using the posted
 * p and sz fields. The total from "topiccount" is added to the form copy as "c" before the
 * "topiclist" parameters are built, so both the parameters and the writer receive it.
 */
using System;
using System.Collections.Specialized;
using System.Data;
using System.Data.Common;
using System.Web;
using System.Xml;

using ObdeDex.Component;
using ObdeDex.Component.DataFactory;

namespace ObdeDex.Blog
{
	public class GetTopicList : IHttpHandler
	{
		#region IHttpHandler 成员

		public bool IsReusable
		{
			get { return true; }
		}

		public void ProcessRequest( HttpContext context )
		{
			NameValueCollection querys = new NameValueCollection( context.Request.Form );

			// int.Parse throws when p or sz is missing or not numeric; no default is applied.
			int p = int.Parse( querys["p"] );
			int sz = int.Parse( querys["sz"] );
			int c = 0;
			int _sz = sz;

			context.Response.ContentType = "text/xml";

			DBAM dbAM = new DBAM();
			XmlTextWriter xmlwriter;

			try {
				dbAM.BuildParameters("topiccount", querys);

				DbDataReader reader = dbAM.ExecuteReader();
				
				reader.Read();
				c = reader.GetInt32(0);
				reader.Close();
				
				querys.Add( "c", c.ToString() );
			
				// The last page is trimmed the same way: a final partial page fetches only c % sz
				// rows, and that count and sz*p fill {0} and {1} of the command text.
				if ( (int)Math.Ceiling((decimal)c/(decimal)sz) == p && c % sz > 0 )
				{
					_sz = c % sz;
				}

				dbAM.Reset();
				dbAM.BuildParameters("topiclist", querys);
				dbAM.CommandText = String.Format(dbAM.CommandText, _sz.ToString(), (sz*p).ToString());

				xmlwriter = new XmlTextWriter(context.Response.OutputStream, context.Response.ContentEncoding );

				xmlwriter.WriteStartDocument();

				dbAM.ExecuteXmlTextWriter( xmlwriter, querys );
			} finally {
				// The database object is disposed even if a query throws; the document is ended
				// only afterwards.
				dbAM.Dispose();
			}

			xmlwriter.WriteEndDocument();
			xmlwriter.Flush();
		}

		#endregion
	}
}
