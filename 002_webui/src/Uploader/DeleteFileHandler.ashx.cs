/*
 * Deletes the file named by the posted fn field for an authenticated caller, but only when the
 * path resolves inside the application's physical folder and the file exists. Otherwise nothing is
 * deleted and nothing is reported, and unauthenticated callers get an alert.
 */
using System;
using System.IO;
using System.Web;
using ObdeDex.Component;
using ObdeDex.Component.Security;

namespace ObdeDex.Blog.Uploader
{
    public class DeleteFileHandler : IHttpHandler
    {
        #region IHttpHandler 成员

        public void ProcessRequest(HttpContext context)
        {
            Ticket ticket = Ticket.Get("ticket");

            if (ticket != null && ticket.Authenticate())
            {
                // If fn is an absolute path, Path.Combine returns it unchanged, so the containment
                // check below is what keeps deletion inside the application folder.
                string filePath = Path.Combine(AppPath.PhysicalPath, context.Request.Form["fn"]);

                if (IsUnderFolder(AppPath.PhysicalPath, filePath) && File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            }
            else
            {
                Function.ClientAlert(StringResource.GetField("authfaild"));
            }
        }

        public bool IsReusable => true;

        /// <summary>
        /// This is the same prefix test as in CommentTask: full path, trailing separator, case
        /// ignored.
        /// </summary>
        internal static bool IsUnderFolder(string baseFolder, string path)
        {
            string root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        #endregion
    }
}
