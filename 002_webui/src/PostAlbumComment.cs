/*
 * Accepts an album comment only when the posted "crcode" matches the hash kept in the "comment"
 * cookie. It normalizes the sign and site fields, saves the comment with "upalbumcomment" and,
 * after a successful save, reads the album's comment count to queue a background task. The reply
 * body is one status digit: 0 saved, 1 nothing saved, 2 error, 3 code mismatch.
 */
using System;
using System.Web;
using System.Collections.Specialized;
using ObdeDex.Component.DataFactory;
using System.Text.RegularExpressions;
using ObdeDex.Component.Security;
using ObdeDex.Component;
using ObdeDex.Component.Cryptography;
using System.Data.Common;

namespace ObdeDex.Blog
{
    public class PostAlbumComment : IHttpHandler
    {
        public bool IsReusable
        {
            get { return true; }
        }

        public void ProcessRequest(HttpContext context)
        {
            NameValueCollection nvc = new NameValueCollection(context.Request.Form);
            string crcode = nvc["crcode"];
            // The code is upper-cased before hashing, so the match ignores letter case.
            if (crcode != null &&
                context.Request.Cookies["comment"] != null &&
                MD5.Encrypt(crcode.ToUpper()) == context.Request.Cookies["comment"].Value)
            {
                // Expiring the cookie makes each code good for one post only.
                context.Response.Cookies["comment"].Expires = DateTime.Now.AddYears(-1);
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
                dam.BuildParameters("upalbumcomment", nvc);
                try
                {
                    if (dam.Execute() > 0)
                    {
                        dam.Reset();
                        dam.BuildParameters("albumstat", nvc);
                        DbDataReader dr = dam.ExecuteReader();
                        if (dr.Read())
                        {
                            float count = Convert.ToSingle(dr.GetValue(0));
                            // At 30 comments per page, a count of 61 gives ceil(61/30) = 3, the
                            // page the new comment lands on.
                            nvc.Add("page", ((int)Math.Ceiling(count/30F)).ToString());
                            // task
                            Task.Processor.Assign(new ObdeDex.Blog.Task.AlbumCommentTask(nvc));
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
