/*
 * Lets an authenticated user edit the list of page modules. The "ticket" must authenticate; then
 * the posted "active" code selects add, set, remove, move up or move down on an Updater.Module,
 * which is disposed afterwards. Failed authentication only sends a client-side alert.
 */
using System.Collections.Generic;
using System.Web;
using System.Xml.Serialization;
using System.Web.Caching;
using ObdeDex.Component.Security;
using ObdeDex.Component;

namespace ObdeDex.Blog
{
    public class SetModule : IHttpHandler
    {
        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            Ticket t = Ticket.Get("ticket");
            if (t != null && t.Authenticate())
            {
                Updater.Module m = new Updater.Module();
                // Any other "active" value, including none, falls through with no change, and the
                // module is still disposed.
                switch (context.Request.Form["active"])
                {
                    case "0"://add
                        m.Add(context.Request.Form["title"],context.Request.Form["display"],context.Request.Form["position"],context.Request.Form["body"]);
                        break;
                    case "1"://set
                        // Set and both moves address an existing entry by the posted "idx"; add
                        // takes no index.
                        m.Set(context.Request.Form["idx"],context.Request.Form["title"],context.Request.Form["display"],context.Request.Form["position"],context.Request.Form["body"]);
                        break;
                    case "2"://remove
                        m.Remove(context.Request.Form["idx"]);
                        break;
                    case "3"://up
                        m.MoveUp(context.Request.Form["idx"]);
                        break;
                    case "4"://down
                        m.MoveDown(context.Request.Form["idx"]);
                        break;
                }
                m.Dispose();
            }
            else Function.ClientAlert(StringResource.GetField("authfaild"));
        }
    }
}
