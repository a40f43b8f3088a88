/*
 * Streams an album's statistics as XML into the response, then records a view for the same album.
 * Both database calls take their parameters from the query string and share one DBAM instance,
 * which is reset between them.
 */
using System.Web;
using System.Xml.Serialization;
using ObdeDex.Component.Security;
using ObdeDex.Component;
using ObdeDex.Component.DataFactory;
using System.Xml;

namespace ObdeDex.Blog
{
    public class AlbumStat : IHttpHandler
    {
        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            context.Response.ContentType = "text/xml";

            DBAM dam = new DBAM();
            dam.BuildParameters("albumstat", context.Request.QueryString);
            XmlTextWriter xtw = new XmlTextWriter(context.Response.OutputStream, context.Response.ContentEncoding);
            xtw.WriteStartDocument();
            // If the statistics read fails, the data object is disposed and the exception
            // rethrown, so no view is counted and the document is left unfinished.
            try { dam.ExecuteXmlTextWriter(xtw); }
            catch { dam.Dispose(); throw; }

            dam.Reset();
            dam.BuildParameters("upalbumview", context.Request.QueryString);
            // Errors from the view update are swallowed, so the statistics already written are
            // still closed off and sent.
            try { dam.Execute(); }
            catch { }
            finally { dam.Dispose(); }

            xtw.WriteEndDocument();
            xtw.Flush();
        }
    }
}
