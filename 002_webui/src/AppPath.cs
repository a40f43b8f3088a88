/*
 * Resolves site locations. Host reads the base address once from host.xml in the application root
 * and caches it with a trailing slash. VirtualPath cuts the current request path after its last
 * slash, and PhysicalPath returns the runtime's application directory.
 */
using System;
using System.Xml;
using System.IO;

namespace ObdeDex.Blog
{
    /// <summary>
    /// 应用程序路径
    /// </summary>
    public static class AppPath
    {
        private static string host = string.Empty;
        /// <summary>
        /// 主机
        /// </summary>
        public static string Host
        {
            get
            {
                if (string.IsNullOrEmpty(host))
                {
                    XmlDocument xml = new XmlDocument();
                    xml.Load(Path.Combine(PhysicalPath,"host.xml"));
                    host = xml.DocumentElement.SelectSingleNode("host").InnerText;
                    // Example: a stored value ending in "blog" becomes "blog/", so callers can
                    // append relative paths directly.
                    if (!host.EndsWith("/"))
                        host += @"/";
                }
                return host;
            }
        }

        /// <summary>
        /// 虚拟目录路径
        /// </summary>
        public static string VirtualPath
        {
            get
            {
                // Example: the request path "/blog/ui/list.aspx" gives "/blog/ui/". A path with no
                // slash gives "" because LastIndexOf returns -1.
                return System.Web.HttpContext.Current.Request.Path.Substring(0, System.Web.HttpContext.Current.Request.Path.LastIndexOf("/") + 1);
            }
        }

        /// <summary>
        /// 物理目录路径
        /// </summary>
        public static string PhysicalPath
        {
            get
            {
                return System.Web.HttpRuntime.AppDomainAppPath;
            }
        }
    }
}
