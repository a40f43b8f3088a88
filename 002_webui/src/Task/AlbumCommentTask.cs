/*
 * Queued task that appends one album comment to a paged XML file at album\comment\<id>\<page>.xml
 * under the site path. When the page file is new, it first adds a link to the page in that album's
 * main.xml and starts the page from a fixed template with an XSL stylesheet. Each comment becomes
 * an a element: its name, href and time attributes hold the signature, the site and the time, and
 * its text is the comment.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Specialized;
using System.IO;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Web;
using System.Web.Caching;
using System.Xml;

namespace ObdeDex.Blog.Task
{
	/// <summary>
	/// 相册评论留言任务类。
	/// </summary>
	[Serializable]
	public class AlbumCommentTask : TaskBase
	{
		/// <summary>
		/// Constructor for de-serialize.
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		protected AlbumCommentTask( SerializationInfo info, StreamingContext context) : base()
		{
			// Reads back the collection that TaskBase.GetObjectData stored under "params".
			// SitePath is not restored from the data; the base constructor takes it again from the
			// current application path.
			this.Params = (NameValueCollection)info.GetValue("params" , typeof(NameValueCollection));
		}

		/// <summary>
		/// Constructor for create.
		/// </summary>
		/// <param name="_params"></param>
		public AlbumCommentTask(NameValueCollection _params) : base()
		{
			this.Params = _params;
		}

		public override void Execute()
		{
			//id,page,sign,site,content
			//update the data file.
			string id = Params["id"];
			string page = Params["page"];
			// Example: id "7" and page "2" give the folder album\comment\7\ and the file 2.xml
			// inside it.
			string dataPath = Path.Combine(this.SitePath,@"album\comment\" + id + @"\");
			string dataFile = Path.Combine(dataPath,page + @".xml");

			XmlDocument dom = new XmlDocument(); // page file.
			if(File.Exists(dataFile))
			{
				dom.Load(dataFile);
			}
			else
			{
				XmlDocument main = new XmlDocument();
				string mainFile = Path.Combine(dataPath,"main.xml");
				// main.xml must already exist in the album folder. If it does not, Load throws and
				// no page is created.
				main.Load(mainFile);

				// update the main file.
				XmlElement a = main.CreateElement("a");
				a.SetAttribute("id",page);
				a.SetAttribute("href",page + ".xml");
				a.InnerText = "page " + page;
				main.DocumentElement.SelectSingleNode("body").AppendChild(a);
				main.Save(mainFile);

				// The stylesheet href climbs three folders, from album\comment\<id> up to the site
				// root, to reach ui/common.
				dom.LoadXml(@"<?xml version=""1.0"" encoding=""utf-8"" ?><?xml-stylesheet type=""text/xsl"" href=""../../../ui/common/albumcomment.xsl""?><html><head><meta http-equiv=""Content-Type"" content=""text/html; charset=utf-8"" /><title>album-" + id + "-comment-page-" + page + @"</title></head><body /></html>");
			}

			XmlNode body = dom.DocumentElement.SelectSingleNode("body");
			XmlElement element = dom.CreateElement("a");
			
			element.SetAttribute("name",Params["sign"]);
			element.SetAttribute("href",Params["site"]);
			// The time is stamped when the task runs, in the "datetimeformat" resource format.
			element.SetAttribute("time", DateTime.Now.ToString(StringResource.GetField("datetimeformat")));
			element.InnerText = Params["content"];

			body.AppendChild(element);

			dom.Save(dataFile);
		}
		
	}
}
