using System;
using System.IO;
using System.Web;
using System.Web.UI;
using System.Xml;
using System.Collections.Specialized;
using System.Data.Common;
using System.Data;

namespace ObdeDex.Blog.Topic
{
	/// <summary>
	/// 发布主题协助网页
	/// </summary>
	public class Post : HandlerBase
	{
		#region IHttpHandler 成员

		public override void ProcessRequest(HttpContext context)
		{
			NameValueCollection form = new NameValueCollection(context.Request.Form);

			if (CheckInfo("syblog_topic_writeform", form))
			{

				string[] tags = FormatTags(form["tags"]);

				// FormatTags normalises the tags, which are stored space-separated; the array
				// keeps the same order used to match the tag ids below.
				form.Set("tags", string.Join(" ", tags));
				ObdeDex.Component.DataFactory.DBAM oAM = new ObdeDex.Component.DataFactory.DBAM();
				oAM.BuildParameters("posttopic", form);
				try
				{
					oAM.Execute();

					oAM.Reset();
					oAM.BuildParameters("lasttopic", null);
					DbDataReader rd = oAM.ExecuteReader();
					if (rd.Read())
					{
						// The first column of lasttopic is taken as the new topic id and added to
						// the form, so addtopicstat and the folder path both use it.
						string topic = rd.GetValue(0).ToString();
						rd.Close();

						form.Add("topic", topic);
						oAM.Reset();
						oAM.BuildParameters("addtopicstat", form);
						if (oAM.Execute() > 0)
						{

							string title = form["title"];

							// AddTags returns ids parallel to tags, and an id of "0" means that
							// tag gets no link in the page.
							string[] tagids = AddTags(topic, tags);
							string path = Path.Combine(AppPath.PhysicalPath, "topic\\" + topic);

							if (!Directory.Exists(path))
							{
								Directory.CreateDirectory(path);
							}

							// main.xml is created or overwritten using the response encoding, and
							// Close in finally releases the file even if writing fails.
							XmlTextWriter writer = new XmlTextWriter(File.Create(path + "\\main.xml"), context.Response.ContentEncoding);
							try
							{
								writer.WriteStartDocument();
								writer.WriteProcessingInstruction("xml-stylesheet", @"type='text/xsl' href='/ui/common/topic.xsl'");
								writer.WriteStartElement("html");
								writer.WriteAttributeString("nocomment", string.IsNullOrEmpty(form["nocomment"]) ? "0" : "1");
								writer.WriteStartElement("head");
								writer.WriteStartElement("meta");
								writer.WriteAttributeString("http-equiv", "Content-Type");
								writer.WriteAttributeString("content", "text/html; charset=" + context.Response.ContentEncoding.WebName);
								writer.WriteEndElement();
								writer.WriteStartElement("title");
								writer.WriteString(title);
								writer.WriteEndElement();
								writer.WriteStartElement("meta");
								writer.WriteAttributeString("id", topic);
								writer.WriteAttributeString("name", "author");
								writer.WriteAttributeString("content", UserName);
								writer.WriteEndElement();
								writer.WriteStartElement("meta");
								writer.WriteAttributeString("name", "keywords");
								writer.WriteAttributeString("content", form["tags"]);
								writer.WriteEndElement();
								writer.WriteEndElement();
								writer.WriteStartElement("body");

								for (int i = 0; i < tagids.Length; i++)
								{
									if (tagids[i] != "0")
									{
										writer.WriteStartElement("a");
										writer.WriteAttributeString("href", "../../tag/" + tagids[i] + ".aspx");
										writer.WriteString(tags[i]);
										writer.WriteEndElement();
									}
								}

								writer.WriteStartElement("p");
								writer.WriteString(form["content"]);
								writer.WriteEndElement();
								writer.WriteEndElement();
								writer.WriteEndElement();
								writer.WriteEndDocument();
								writer.Flush();
							}
							finally
							{
								writer.Close();
							}



							// public must be exactly "true". Failures in WriteStore are swallowed,
							// so they do not stop the trackback step.
							if (form["public"] == "true")
							{
								try
								{
									WriteStore();
								}
								catch
								{
								}

								if (form["quote"].Trim().StartsWith("http://", true, null))
								{
									string localUri = AppPath.Host + @"topic/" + topic + "/";
									TrackBack.Ping pinger = new TrackBack.Ping(form["quote"].Trim(), localUri);
									pinger.Title = form["title"];
									pinger.BlogName = UserName;
									pinger.Excerpt = form["summary"];

									try
									{
										pinger.Send();
									}
									catch (Exception rex)
									{
										Component.Function.ClientAlert(StringResource.GetField("trackbackexception") + "\n\n" + rex.Message);
									}
								}
							}
						}
						else
						{
							Component.Function.ClientAlert(StringResource.GetField("unkownexception"));
						}
					}
					else
					{
						Component.Function.ClientAlert(StringResource.GetField("unkownexception"));
					}
				}
				finally
				{
					oAM.Dispose();
				}
			}
		}
		#endregion
	}
}
