/*
 * Handles form posts that add, edit or delete anchor elements under the body element of link.xml
 * in the application's physical path. The file is loaded into memory, changed by Add, Rename or
 * Remove according to the "active" field, and then saved back. A request without a ticket that
 * authenticates gets a client alert instead.
 */
using System.Web;
using System.IO;
using System.Xml;
using ObdeDex.Component;
using ObdeDex.Component.DataFactory;
using ObdeDex.Component.Security;

namespace ObdeDex.Blog
{
	/// <summary>
	/// SetFriendLink 的摘要说明
	/// </summary>
	public class SetFriendLink : IHttpHandler
	{
		
		public bool IsReusable
		{
			get
			{
				return true;
			}
		}

		public void ProcessRequest(HttpContext context)
		{
			Ticket ticket = Ticket.Get("ticket");
			// Without an authenticated ticket, link.xml is never loaded or saved.
			if(ticket != null && ticket.Authenticate())
			{
				System.Collections.Specialized.NameValueCollection query = new System.Collections.Specialized.NameValueCollection(context.Request.Form);
				string linkPath = Path.Combine(AppPath.PhysicalPath , "link.xml");
				XmlDocument dom = new XmlDocument();
				dom.Load(linkPath);

				// A missing "active" value, or any value other than 0, 1 or 2, reaches default,
				// and the file is saved back unchanged.
				switch(query["active"])
				{
					case "0":// Add link
						Add(dom, query["title"] , query["href"]);
						break;
					case "1":// Edit link
						Rename(dom , query["idx"] , query["title"] , query["href"]);
						break;
					case "2":// Delete link
						Remove(dom , query["idx"]);
						break;
					default:break;
				}

				dom.Save(linkPath);
			}
			else
			{
				Function.ClientAlert( StringResource.GetField( "authfaild" ) );
			}
		}

		/// <summary>
		/// Add link
		/// </summary>
		private void Add(XmlDocument linkDom , string title , string href)
		{
			XmlElement item = linkDom.CreateElement("a");
			item.SetAttribute("href" , href);
			item.InnerText = title;

			linkDom.DocumentElement.SelectSingleNode("body").AppendChild( item );
		}

		/// <summary>
		/// Rename link
		/// </summary>
		private void Rename(XmlDocument linkDom , string idx , string title , string href)
		{
			// idx is a zero-based position among all child nodes of body. int.Parse throws if idx
			// is null or not numeric.
			XmlElement item = (XmlElement)linkDom.DocumentElement.SelectSingleNode("body").ChildNodes[int.Parse(idx)];
			item.SetAttribute("href" , href);
			item.InnerText = title;
		}
		
		/// <summary>
		/// Delete link
		/// </summary>
		private void Remove(XmlDocument linkDom , string idx)
		{
			XmlNode item = linkDom.DocumentElement.SelectSingleNode("body").ChildNodes[int.Parse(idx)];
			item.ParentNode.RemoveChild( item );
		}
	}
}
