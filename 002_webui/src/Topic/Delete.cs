/*
 * HTTP handler that checks the "ticket" before touching data. If it authenticates, it runs
 * "deletetopic" built from the posted form, then runs "subhits" from the same values; otherwise it
 * alerts the client.
 */
using System.Web;
using System.Web.SessionState;
using ObdeDex;
using ObdeDex.Component;
using ObdeDex.Component.Security;
using System.Collections.Specialized;
using ObdeDex.Component.DataFactory;
using System.Data.Common;
using System.Xml.Serialization;
using System.Web.Caching;
using ObdeDex.Component.Cryptography;

namespace ObdeDex.Blog.Topic
{
    public class Delete : IHttpHandler
    {
        public virtual bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            // Copies the form once so both commands are built from the same values.
            NameValueCollection nvc = new NameValueCollection(context.Request.Form);
            Ticket t = Ticket.Get("ticket");
            if (t != null && t.Authenticate())
            {
                DBAM dam = new DBAM();
                dam.BuildParameters("deletetopic", nvc);
                try
                {
                    // "subhits" runs only when the first Execute returns above zero.
                    if (dam.Execute() > 0)
                    {
                        // Reset is called before the same DBAM is reused; the finally block
                        // disposes it even if either Execute throws.
                        dam.Reset();
                        dam.BuildParameters("subhits", nvc);
                        dam.Execute();
                    }
                }
                finally { dam.Dispose(); }
            }
            else Function.ClientAlert(StringResource.GetField("authfaild"));
        }
    }
}
