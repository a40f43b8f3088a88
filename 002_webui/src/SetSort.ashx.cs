/*
 * Edits the sort list kept in mysort.xml for an authenticated user. The active form value selects
 * add, rename or remove, and remove also runs the deletesort command with the ticket's user data
 * as u. Loading, changing and saving all happen under a static lock so concurrent requests in this
 * process do not overwrite each other's edits.
 */
using System.Web;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
using System.Collections.Specialized;
using System.Data.Common;

namespace ObdeDex.Blog
{
	public class SetSort : IHttpHandler
	{
		private static readonly object sync = new object();

		#region IHttpHandler 成员

		public bool IsReusable
		{
			get { return true; }
		}

		public void ProcessRequest(HttpContext context)
		{
			Component.Security.Ticket ticket = ObdeDex.Component.Security.Ticket.Get("ticket");
			
			if (ticket != null && ticket.Authenticate())
			{
				NameValueCollection form = new NameValueCollection(context.Request.Form);

				string path = Path.Combine(AppPath.PhysicalPath, "mysort.xml");

				lock (sync)
				{
					XmlDocument sortDom = new XmlDocument();
					sortDom.Load(path);

					switch (form["active"])
					{
						case "0":
							context.Response.Write(Add(sortDom, form["name"]));
							break;
						case "1":
                            Rename(sortDom, form["sort"], form["name"]);
							break;
						case "2":
                            Remove(sortDom, form["sort"]);
                            form.Add("u", ticket.UserData);
                            ObdeDex.Component.DataFactory.DBAM oAM = new ObdeDex.Component.DataFactory.DBAM();
							oAM.BuildParameters("deletesort", form);
							try
							{
                                oAM.Execute();
							}
							finally
							{
								oAM.Dispose();
							}
                            break;
					}

					// The file is saved on every authenticated request, including one with an
					// unrecognised active value, which rewrites it unchanged.
					sortDom.Save(path);
				}
			}
			else
			{
				ObdeDex.Component.Function.ClientAlert(StringResource.GetField("authfaild"));
			}
		}

		private string Add(XmlDocument sortDom, string name)
		{
			XmlNode sortBody = sortDom.DocumentElement.SelectSingleNode("body");
			
			// New ids continue from the last element: if its id is 7, the new sort gets 8 and href
			// sort/8.aspx. Body must already hold at least one element.
			string id = (int.Parse(sortBody.LastChild.Attributes["id"].Value) + 1).ToString();

			XmlElement sort = sortDom.CreateElement("a");
			sort.SetAttribute("id", id);
			sort.SetAttribute("href", string.Format("sort/{0}.aspx", id));
			sort.InnerText = name;

			sortBody.AppendChild(sort);
			
			return id;
		}

		private void Rename(XmlDocument sortDom, string id, string name)
		{
			sortDom.DocumentElement.SelectSingleNode(string.Format("body/a[@id='{0}']", id)).InnerText = name;

		}

		private void Remove(XmlDocument sortDom, string id)
		{
			// Ids of 1 or less are left in the file, although case 2 still runs deletesort for
			// them.
			if (int.Parse(id) > 1)
			{
				XmlNode sortBody = sortDom.DocumentElement.SelectSingleNode("body");

				sortBody.RemoveChild(sortBody.SelectSingleNode(string.Format("a[@id='{0}']", id)));
			}
		}

		#endregion
	}
}
