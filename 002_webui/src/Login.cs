/*
 * Checks posted credentials with the "login" query and, on a match, issues the "ticket" that the
 * other handlers later authenticate. On no match it sends client script that refocuses the
 * password field and shows the localized invalid-login message.
 */
using System.Web;
using ObdeDex.Component;
using ObdeDex.Component.DataFactory;
using System.Collections.Specialized;
using ObdeDex.Component.Security;
using System.Data.Common;
using ObdeDex.Component.Cryptography;

namespace ObdeDex.Blog
{
    public class Login : IHttpHandler
    {
        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            NameValueCollection nvc = new NameValueCollection(context.Request.Form);
            // The password is hashed before the query runs, so the stored value must be in the
            // SHA1.Encrypt form for a match.
            nvc.Set("pwd", SHA1.Encrypt(nvc["pwd"]));

            DBAM dam = new DBAM();
            dam.BuildParameters("login", nvc);
            DbDataReader dr = dam.ExecuteReader();
            if (dr.Read())
            {
                Ticket t = new Ticket("ticket", dr.GetString(0));
                t.Issue();
            }
            else
            {
                Function.ClientScript("$id('syblog_login_form').elements['pwd'].focus();alert('" + StringResource.GetField("invalidlogin") + "')");
            }
            dr.Close();
            dam.Dispose();
        }
    }
}
