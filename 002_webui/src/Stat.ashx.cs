/*
 * Streams the rows from the "getstat" command as XML. Each row's first column becomes the field
 * attribute and its second column becomes the text. It then runs "upviewcount" and ignores any
 * errors.
 */
using System.Web;
using System.Xml;
using ObdeDex.Component;
using ObdeDex.Component.DataFactory;

namespace ObdeDex.Blog
{
	/// <summary>
	/// Stat 的摘要说明
	/// </summary>
	public class Stat : IHttpHandler
	{
		
		public bool IsReusable
		{
			get { return true; }
		}

		public void ProcessRequest(HttpContext context)
		{
			context.Response.ContentType = "text/xml";

			DBAM dbam = new DBAM();
			dbam.BuildParameters("getstat",null);
			System.Data.Common.DbDataReader dbr = dbam.ExecuteReader();

			XmlTextWriter writer = new XmlTextWriter(context.Response.OutputStream, context.Response.ContentEncoding);
			writer.WriteStartDocument();
			writer.WriteStartElement("stat");
			while (dbr.Read())
			{
				writer.WriteStartElement("row");
				writer.WriteAttributeString("field", dbr.GetString(0));
				writer.WriteString(dbr.GetValue(1).ToString());
				writer.WriteEndElement();
			}
			writer.WriteEndElement();

			// The reader is closed before the same DBAM is reset and reused for the update.
			dbr.Close();
			dbam.Reset();
			dbam.BuildParameters("upviewcount",null);
			try
			{
				dbam.Execute();
			}
			catch{}
			finally
			{dbam.Dispose();}
						
			writer.WriteEndDocument();
			writer.Flush();
		}
	}
}
