/*
 * A serializable task that records a posted message in lastleave.xml under the site path, keeping
 * a short list of the latest entries.
 */
using System;
using System.Xml;
using System.Collections.Specialized;
using System.Data.Common;
using System.IO;
using System.Runtime.Serialization;

namespace ObdeDex.Blog.Task
{
	/// <summary>
	///	留言
	/// </summary>
	[Serializable]
	public class LeaveTask : TaskBase
	{
		/// <summary>
		/// Deserialization restores the parameters from the params entry.
		/// </summary>
		protected LeaveTask(SerializationInfo info, StreamingContext context)
		{
			Params = (NameValueCollection)info.GetValue("params", typeof(NameValueCollection));
		}

		public LeaveTask(NameValueCollection _params)
		{
			Params = _params;
		}

		public override void Execute()
		{			
			string leaveDoc = Path.Combine(SitePath, "lastleave.xml");
			
			XmlDocument doc = new XmlDocument();
			doc.Load(leaveDoc);
			
			XmlElement leave = doc.CreateElement("a");
			leave.SetAttribute("name", Params["sign"]);
			leave.SetAttribute("href", Params["site"]);
			leave.InnerText = Component.Function.StringCut(Params["content"], 64);
            
			XmlNode body = doc.DocumentElement.SelectSingleNode("body");
			body.AppendChild(leave);
            
			// Only one element is removed per call: once the list holds ten, each append drops the
			// first element, so the count stays at ten.
			if (body.ChildNodes.Count > 10)
			{
				body.RemoveChild(body.FirstChild);
			}
			
			doc.Save(leaveDoc);
		}
	}
}
