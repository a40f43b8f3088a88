/*
 * A serializable task that posts a comment into the static topic files. Execute adds the comment
 * to the topic's comment page file, creating the page if it is missing. It then appends a
 * shortened copy to the site-wide comment.xml list of the latest comments. Params carries id,
 * page, sign, site and content, and is restored from "params" when the task is deserialized.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Xml;
using ObdeDex.Component;
using ObdeDex.Component.Security;

namespace ObdeDex.Blog.Task
{
    /// <summary>
    /// CommentTask 发布评论任务
    /// </summary>
    [Serializable]
    public class CommentTask : TaskBase
    {
        protected CommentTask(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            Params = (System.Collections.Specialized.NameValueCollection)info.GetValue("params", typeof(System.Collections.Specialized.NameValueCollection));
        }

        public CommentTask(NameValueCollection _params)
        {
            Params = _params;
        }

        #region ITask 成员

        public override void Execute()
		{
            string id = Params["id"];
			string page = Params["page"];
			// With id 7 and page 2 this is SitePath\topic\7\2.xml. Values that lead out of the
			// topic folder make Execute return without writing anything.
			string filePath = Path.Combine(SitePath, "topic\\" + id + "\\" + page + ".xml");

			if ( !IsUnderFolder(Path.Combine(SitePath, "topic"), filePath) ) {
				return;
			}
			
			XmlDocument xmlDoc = new XmlDocument();

			if ( File.Exists(filePath) ) {
				xmlDoc.Load(filePath);
			} else {
				// A newly created page after the first links back to the previous page; int.Parse
				// throws if page is not numeric.
				if ( page != "1" ) {
					xmlDoc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\" ?><?xml-stylesheet type=\"text/xsl\" href=\"../../ui/common/container.xsl\"?><html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\" /><title>topic-" + id + "-comment-page-" + page + "</title></head><body><p><a href=\"" + (int.Parse(page)-1).ToString() + ".xml\">Previous</a></p></body></html>");
				} else {
					xmlDoc.LoadXml("<?xml version=\"1.0\" encoding=\"utf-8\" ?><?xml-stylesheet type=\"text/xsl\" href=\"../../ui/common/container.xsl\"?><html><head><meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\" /><title>topic-" + id + "-comment-page-" + page + "</title></head><body /></html>");
				}
			}
			
			XmlNode body = xmlDoc.DocumentElement.SelectSingleNode("body");


			XmlElement a = xmlDoc.CreateElement("a");
			a.SetAttribute("name", Params["sign"]);
			a.SetAttribute("href", Params["site"]);
			// Each comment is an a element holding sign as name, site as href, the current time,
			// and the content as text.
			a.SetAttribute("time", DateTime.Now.ToString(StringResource.GetField("datetimeformat")));
			a.InnerText = Params["content"];
			body.AppendChild(a);

			xmlDoc.Save(filePath);

			//NewComment
			filePath = Path.Combine(SitePath, "comment.xml");
			xmlDoc = new XmlDocument();
			xmlDoc.Load(filePath);

			a = xmlDoc.CreateElement("a");
			a.SetAttribute("id", Params["id"]);
			a.SetAttribute("name", Params["sign"]);
			a.SetAttribute("site", Params["site"]);
			a.SetAttribute("href", $"topic/{Params["id"]}/{page}.xml");
			a.InnerText = Function.StringCut(Params["content"], 64);
			
			body = xmlDoc.DocumentElement.SelectSingleNode("body");
			body.AppendChild(a);

			// Only the oldest entry is dropped per call, so the list stays at ten as long as it
			// held no more than ten before.
			if ( body.ChildNodes.Count > 10 )
			{
				body.RemoveChild(body.FirstChild);
			}

			xmlDoc.Save(filePath);
        }

        private static bool IsUnderFolder(string baseFolder, string path)
        {
            // The base folder is made absolute and given a trailing separator so that a sibling
            // such as "topic2" fails the prefix test. An empty base means the current directory,
            // and case is ignored in the comparison.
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
