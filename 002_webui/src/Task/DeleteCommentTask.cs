/*
 * Queued task that blanks one topic comment in topic\<id>\<page>.xml under the site path. It
 * follows the same rule as the album version: the body/a element at position idx gets deleted="1"
 * and a fixed notice as its text.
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
	#region DeleteCommentTask 评论删除任务类
	/// <summary>
	/// 评论删除任务类。
	/// </summary>
	[Serializable]
	public class DeleteCommentTask : TaskBase
	{
		/// <summary>
		/// Constructor for de-serialize.
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		protected DeleteCommentTask( SerializationInfo info, StreamingContext context) : base()
		{
			// Restores Params from the "params" entry written by TaskBase.GetObjectData.
			this.Params = (NameValueCollection)info.GetValue("params" , typeof(NameValueCollection));
		}

		/// <summary>
		/// Constructor for create.
		/// </summary>
		/// <param name="_params"></param>
		public DeleteCommentTask(NameValueCollection _params) : base()
		{
			this.Params = _params;
		}

		public override void Execute()
		{
			string dataFile = Path.Combine(this.SitePath , "topic\\" + Params["id"] + "\\" + Params["page"] + ".xml");

			XmlDocument dom = new XmlDocument();
			dom.Load(dataFile);

			XmlNodeList list = dom.DocumentElement.SelectNodes("body/a");
			int index = int.Parse(Params["idx"]);

			XmlElement element = null;

			// An out-of-range idx saves nothing. A matched element keeps its slot instead of being
			// removed, so the other comments keep their positions.
			if (list.Count > index)
			{
				element = (XmlElement)list[index];
				element.SetAttribute("deleted", "1");
				element.InnerText = "该评论已被博主删除";

				dom.Save(dataFile);
			}
		}
		
	}
	#endregion
}
