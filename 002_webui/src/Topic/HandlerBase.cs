/*
 * Base class for topic handlers. It validates and normalizes a posted topic form, derives a
 * plain-text summary from its HTML, links tags to the topic in the database and records
 * publications in the monthly archive file. A subclass calls CheckInfo first, which authenticates
 * the ticket and fills UserName, then FormatTags, AddTags and WriteStore as needed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Web.SessionState;
using ObdeDex;
using ObdeDex.Component;
using ObdeDex.Component.Security;
using System.Text.RegularExpressions;
using System.Xml;
using ObdeDex.Blog.TrackBack;
using System.IO;
using System.Collections.Specialized;
using ObdeDex.Component.DataFactory;
using System.Data.Common;
using System.Xml.Serialization;
using System.Web.Caching;
using ObdeDex.Component.Cryptography;
using ObdeDex.Blog.Task;
using ObdeDex.Blog.Updater;

namespace ObdeDex.Blog.Topic
{
    public abstract class HandlerBase : IHttpHandler
    {
        private string userName;
        public string UserName
        {
            get { return userName; }
        }

        public abstract void ProcessRequest(HttpContext context);
        /// <summary>
        /// Instances are not reused because userName is per-request state set by CheckInfo.
        /// </summary>
        public virtual bool IsReusable
        {
            get { return false; }
        }

        private int MAX_SUMMARY_LEN = 1000;
        protected HandlerBase()
        {
        }

        /// <summary>
        /// Turns HTML into plain text for a summary. Paragraph ends become blank lines, div and
        /// list boundaries become line breaks with a dot bullet per list item, img tags become
        /// [img]src[/img] markers, and every other tag is removed.
        /// </summary>
        private string ParseSummary(string html)
        {
            string summary = Regex.Replace(html, @"[\r\n]", "");
            summary = Regex.Replace(summary, @">\s*<", "><");
            summary = Regex.Replace(summary, @"<(p|/p)[^>]*>", "\n\n", RegexOptions.IgnoreCase);
            summary = Regex.Replace(summary, @"</div[^>]*><div[^>]*>", "\n", RegexOptions.IgnoreCase);
            summary = Regex.Replace(summary, @"</li[^>]*><li[^>]*>", "\n&nbsp;&nbsp;·", RegexOptions.IgnoreCase);
            summary = Regex.Replace(summary, @"<li[^>]*>", "\n&nbsp;&nbsp;·", RegexOptions.IgnoreCase);
            summary = Regex.Replace(summary, @"<(div|/div|ul|/ul|ol|/ol|/li|br)[^>]*>", "\n", RegexOptions.IgnoreCase);
            summary = Regex.Replace(summary, @"<img.*[\s|/]+src=\s*('|"")+([^(\1|"")]+)(?=\1)[^>]*>", "\n[img]$2[/img]\n"); // 有引号
            summary = Regex.Replace(summary, @"<img.*[\s|/]+src=\s*([^(\s|"")]+)[^>]*>", "\n[img]$1[/img]\n"); // 没引号
            summary = Regex.Replace(summary, "<[^>]*>", @"");
            summary = Regex.Replace(summary, @"[\f\t\v]{2,}", @" ");
            summary = Regex.Replace(summary, "&nbsp;", " ");
            summary = Regex.Replace(summary, @"[\r\n]{3,}", "\n\n");
            summary = HttpUtility.HtmlDecode(summary.Trim());
            // After entities are decoded, this drops most control characters (tab, line feed and
            // carriage return are kept) and every UTF-16 surrogate unit.
            summary = Regex.Replace(summary, "[\x00-\x08\x0b\x0c\x0e-\x1a\ud800-\udfff]", "");
            summary = Function.StringCut(summary, MAX_SUMMARY_LEN);
            // Cutting to MAX_SUMMARY_LEN can split an image marker, so an unterminated [img] tail
            // is dropped.
            summary = Regex.Replace(summary, @"\[img\][^\]]*$", "");
            return summary;
        }

        /// <summary>
        /// Returns one entry per input tag: its database id as text, or "0" when no id was
        /// obtained. Each id found replaces the name in the shared parameter set before
        /// "addtopictag" runs, and Reset in finally readies the same DBAM for the next tag.
        /// </summary>
        protected virtual string[] AddTags(string topic, string[] tags)
        {
            string[] ret = new string[tags.Length];
            NameValueCollection nvc = new NameValueCollection();
            nvc.Add("topic", topic);
            nvc.Add("tag", "");

            DBAM dam = new DBAM();
            for (int i = 0; i < tags.Length; i++)
            {
                nvc.Set("tag", tags[i]);
                int tagid = CheckTag(nvc);
                if (tagid > 0)
                {
                    ret[i] = tagid.ToString();
                    nvc.Set("tag", ret[i]);
                    dam.BuildParameters("addtopictag", nvc);
                    try { dam.Execute(); }
                    catch { }
                    finally { dam.Reset(); }
                }
                else ret[i] = "0";
            }

            // "addhits" runs once, after the loop, with the topic and whatever "tag" value the
            // last iteration left.
            dam.BuildParameters("addhits", nvc);
            try { dam.Execute(); }
            catch { }
            finally { dam.Dispose(); }

            return ret;
        }

        private int AddTag(NameValueCollection nvc)
        {
            int ret = 0;
            DBAM dam = new DBAM();
            dam.BuildParameters("addtag", nvc);
            try { ret = dam.Execute(); }
            finally { dam.Dispose(); }
            return ret;
        }

        /// <summary>
        /// Looks the tag up with "checktag". If no row comes back, it inserts the tag with "addtag"
        /// and, when a row was affected, looks it up again, so a new tag still yields its id. It
        /// returns 0 when neither step produces one.
        /// </summary>
        private int CheckTag(NameValueCollection nvc)
        {
            int ret = 0;
            DBAM dam = new DBAM();
            dam.BuildParameters("checktag", nvc);
            try
            {
                DbDataReader dr = dam.ExecuteReader();
                if (dr.Read()) ret = Convert.ToInt32(dr.GetValue(0));
                else if (AddTag(nvc) > 0) ret = CheckTag(nvc);
            }
            finally { dam.Dispose(); }
            return ret;
        }


        /// <summary>
        /// Shows an alert and returns false at the first failed check: empty title, failed ticket,
        /// or content that leaves no summary text. On success it has run the content through the
        /// danger-tag filter and filled in defaults for summary, hometop and sorttop.
        /// </summary>
        protected virtual bool CheckInfo(string form, NameValueCollection nvc)
        {
            if (nvc["title"].Trim().Length == 0)
            {
                Function.ClientAlert(StringResource.GetField("mustinputtopictitle"));
                return false;
            }

            Ticket t = Ticket.Get("ticket");
            if (t != null && t.Authenticate())
            {
                userName = t.UserData;
            }
            else
            {
                Function.ClientAlert(StringResource.GetField("authfaild"));
                return false;
            }

            nvc.Set("content", Function.DangerTagsFilter(nvc["content"]));
            string summary = string.Empty;
            if ((summary = ParseSummary(nvc["content"])).Length == 0)
            {
                Function.ClientAlert(StringResource.GetField("mustinputtopiccontent"));
                return false;
            }

            if (nvc["summary"].Trim().Length == 0)
            {
                nvc.Set("summary", summary);
            }

            if (string.IsNullOrEmpty(nvc["hometop"]))
            {
                nvc.Set("hometop", "false");
            }

            if (string.IsNullOrEmpty(nvc["sorttop"]))
            {
                nvc.Set("sorttop", "false");
            }

            // Keeps word characters, whitespace, commas and the bar, then sorts the
            // space-separated parts; "web! ajax" becomes "ajax web".
            string ts = Regex.Replace(nvc["tags"], @"[^\w|\s|,]", "").Trim();
            string[] tss = ts.Split(' ');
            Array.Sort(tss);
            nvc.Set("tags", string.Join(" ", tss));

            return true;
        }

        /// <summary>
        /// Counts a publication in store.xml under the current year and month and marks today in
        /// the index string, one character per day, so day 15 sets position 14 to '1'. A month seen
        /// for the first time gets a new element with count 1, a link to store/year/month.aspx and
        /// an index of zeros.
        /// </summary>
        protected virtual void WriteStore()
        {
            string physicalPath = Path.Combine(AppPath.PhysicalPath,"store.xml");
            XmlDocument store = new XmlDocument();
            store.Load(physicalPath);
            string year = DateTime.Now.Year.ToString(),
                month = DateTime.Now.Month.ToString();
            int day = System.DateTime.Now.Day;

            XmlElement element = (XmlElement)store.DocumentElement.SelectSingleNode(string.Format("body/a[@id='{0}' and @name='{1}']", year, month));
            char[] flag;
            if (element != null)
            {
                int count = int.Parse(element.InnerText) + 1;
                element.InnerText = count.ToString();
                flag = element.GetAttribute("index").ToCharArray();
            }
            else
            {
                element = store.CreateElement("a");
                element.SetAttribute("id", year);
                element.SetAttribute("name", month);
                element.SetAttribute("href", string.Format("store/{0}/{1}.aspx",year,month));
                element.InnerText = "1";
                store.DocumentElement.LastChild.AppendChild(element);
                flag = "0000000000000000000000000000000".ToCharArray();
            }

            flag[day - 1] = '1';
            element.SetAttribute("index", new string(flag));

            store.Save(physicalPath);
        }

        protected virtual string[] FormatTags(string tagstr)
        {
            // Splits on commas, spaces and slashes, sorts, and strips each tag to word characters,
            // digits, + and #. It cuts each tag with StringCut at 10, skips a result equal to the
            // one before it and keeps at most six; "java, c# c#" gives c#, java.
            string[] tags = tagstr.Split(new char[] { ',', ' ', '/' }, StringSplitOptions.RemoveEmptyEntries);
            Array.Sort(tags);
            ArrayList list = new ArrayList();
            string last = string.Empty;
            string buff;
            for (int i = 0; i < tags.Length; i++)
            {
                buff = Function.StringCut(Regex.Replace(tags[i], @"[^\w\d\+#]", ""), 10);
                if (buff != last)
                {
                    list.Add(last = buff);
                }
            }
            string[] newtags = new string[Math.Min(list.Count, 6)];
            list.CopyTo(0, newtags, 0, newtags.Length);
            return newtags;
        }

    }
}
