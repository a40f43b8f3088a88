/*
 * Saves a posted message the same way as the album comment handler. The "crcode" must match the
 * hash in the "leave" cookie, the sign and site fields are normalized, the "postleave" query
 * stores the message, and the reply is the status digit 0, 1, 2 or 3.
 */
using System;
using System.Web;
using System.Collections.Specialized;
using ObdeDex.Component.DataFactory;
using System.Text.RegularExpressions;
using ObdeDex.Component.Security;
using ObdeDex.Component;
using ObdeDex.Component.Cryptography;

namespace ObdeDex.Blog
{
    public class PostLeave : IHttpHandler
    {
        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            NameValueCollection nvc = new NameValueCollection(context.Request.Form);
            string crcode = nvc["crcode"];
            if (crcode != null &&
                context.Request.Cookies["leave"] != null &&
                MD5.Encrypt(crcode.ToUpper()) == context.Request.Cookies["leave"].Value)
            {
                // The cookie is expired at once so the same code cannot be used again.
                context.Response.Cookies["leave"].Expires = DateTime.Now.AddYears(-1);
                // An empty or whitespace-only sign becomes the localized anonymous name.
                if ((nvc["sign"] ?? "").Trim().Length < 1)
                {
                    nvc.Set("sign", StringResource.GetField("anonymous"));
                }

                if (!Regex.IsMatch((nvc["site"] ?? "").Trim(),"^https?://.+\\.\\w{2,}.*",RegexOptions.IgnoreCase))
                {
                    nvc.Set("site", "");
                }
                else
                {
                    nvc.Set("site", nvc["site"].ToLower().Trim());
                }

                DBAM dam = new DBAM();
                dam.BuildParameters("postleave", nvc);
                try
                {
                    if (dam.Execute() > 0)
                    {
                        // Only posts marked public queue a LeaveTask. A missing or non-boolean
                        // "public" value makes bool.Parse throw, which the catch below turns into
                        // status 2.
                        if (bool.Parse(nvc["public"]))
                        {
                            Task.Processor.Assign(new Blog.Task.LeaveTask(nvc));
                        }
                        context.Response.Write("0");
                    }
                    else context.Response.Write("1");
                }
                catch { context.Response.Write("2"); }
                finally { dam.Dispose(); }
            }
            else
            {
                context.Response.Write("3");
            }
        }
    }
}
