/*
 * Streams the result of the "topic" data command as XML. The posted form supplies the parameters,
 * and DBAM writes its result between the document start and end written here.
 */
using System.Web;
using System.Xml;
using ObdeDex.Component;
using ObdeDex.Component.DataFactory;

namespace ObdeDex.Blog
{
	/// <summary>
	/// TopicDetail 的摘要说明
	/// </summary>
	public class TopicDetail : IHttpHandler
	{
		
		public bool IsReusable
		{
			get { return true; }
		}

		public void ProcessRequest(HttpContext context)
		{
			context.Response.ContentType = "text/xml";

			DBAM dbam = new DBAM();
			dbam.BuildParameters("topic",context.Request.Form,false);

			XmlTextWriter writer = new XmlTextWriter(context.Response.OutputStream, context.Response.ContentEncoding);
			writer.WriteStartDocument();
			
			try
			{
				dbam.ExecuteXmlTextWriter(writer, context.Request.Form);
			}
			finally
			{
				// The data object is disposed even if writing fails. The writer is only flushed,
				// which leaves the response stream open.
				dbam.Dispose();
			}
			
			writer.WriteEndDocument();
			writer.Flush();
		}
	}
}
