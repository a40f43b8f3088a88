/*
 * Edits link collections kept as XML under the application root, for requests with an
 * authenticated ticket. The form field "active" picks one of six actions. Actions 0–2 change the
 * index collection.xml, whose body holds one a element per collection pointing to that
 * collection's own file. Actions 3–5 change the items of one collection file under the collection
 * folder. Each action loads its target document and edits it in memory, and the single Save at the
 * end writes it back.
 */
using System;
using System.Web;
using System.Xml;
using System.IO;
using ObdeDex.Component.Security;
using ObdeDex.Component;

namespace ObdeDex.Blog
{	
	/// <summary>
	/// SetCollection 的摘要说明
	/// </summary>
	public class SetCollection : IHttpHandler
	{
		/// <summary>
		/// Set from the ticket's user data on each authenticated request.
		/// </summary>
		private string bloger = string.Empty;
		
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
			if(ticket != null && ticket.Authenticate())
			{
				this.bloger = ticket.UserData;
				string collectionPath = Path.Combine(AppPath.PhysicalPath , "collection.xml");
				XmlDocument dom = new XmlDocument();

				switch(context.Request.Form["active"])
				{
					case "0":// Add collection
						dom.Load(collectionPath);
						// Only the add action writes a response: the relative href of the new
						// collection file.
						context.Response.Write( AddCollection(dom , context.Request.Form["name"]) );
						break;
					case "1":// Edit collection
						dom.Load(collectionPath);
						RenameCollection(dom , context.Request.Form["idx"] , context.Request.Form["name"]);
						break;
					case "2":// Delete collection
						dom.Load(collectionPath);
						RemoveCollection(dom , context.Request.Form["idx"]);
						break;
					case "3":// Add item
						// The assignment redirects the final Save to this collection file.
						// Path.GetFileName keeps only the last segment of the posted name, so
						// "x/y/1.xml" loads collection\1.xml.
						dom.Load( collectionPath = Path.Combine(AppPath.PhysicalPath , "collection" , Path.GetFileName(context.Request.Form["collection"])) );
						AddItem(dom , context.Request.Form["title"] , context.Request.Form["href"] , context.Request.Form["describe"]);
						break;
					case "4":// Change item
						dom.Load( collectionPath = Path.Combine(AppPath.PhysicalPath , "collection" , Path.GetFileName(context.Request.Form["collection"])) );
						ChangeItem(dom , context.Request.Form["item"] , context.Request.Form["title"] , context.Request.Form["href"] , context.Request.Form["describe"]);
						break;
					case "5":// Delete item
						dom.Load( collectionPath = Path.Combine(AppPath.PhysicalPath , "collection" , Path.GetFileName(context.Request.Form["collection"])) );
						DeleteItem(dom, context.Request.Form["item"]);
						break;
					default:break;
				}
				// Saves whichever file was loaded: collection.xml for actions 0–2, the chosen
				// collection file for actions 3–5.
				dom.Save(collectionPath);
			}
			else
			{
				Function.ClientAlert( StringResource.GetField( "authfaild" ) );
			}
		}

		/// <summary>
		/// Add collection
		/// </summary>
		/// <param name="collectionDom"></param>
		/// <param name="name"></param>
		/// <returns></returns>
		private string AddCollection(XmlDocument collectionDom , string name)
		{
			// The current tick count names the new file. For example, ticks 638000000000000000
			// give "collection/638000000000000000.xml".
			string ticks = DateTime.Now.Ticks.ToString();
			string href = @"collection/" + ticks + @".xml";
			string path = Path.Combine(AppPath.PhysicalPath , href);

			// Item in default.xml
			XmlElement item = collectionDom.CreateElement("a");
			item.SetAttribute("href" , href);
			item.InnerText = name;
			// The link is added to the in-memory index only; ProcessRequest saves the index after
			// this method returns.
			collectionDom.DocumentElement.SelectSingleNode("body").AppendChild( item );

			// New Xml file
			XmlTextWriter writer = new XmlTextWriter( File.Create( path ) , HttpContext.Current.Response.ContentEncoding );
			writer.WriteStartDocument();
			// Points to the shared XSL sheet one folder up, so the file renders as a page when
			// opened directly.
			writer.WriteProcessingInstruction("xml-stylesheet" , @"type='text/xsl' href='../ui/common/collection.xsl'");
			writer.WriteStartElement("html");
			writer.WriteStartElement("head");
			writer.WriteStartElement("meta");
			writer.WriteAttributeString("http-equiv" , "Content-Type");
			writer.WriteAttributeString("content" , "text/html; charset=" + HttpContext.Current.Response.ContentEncoding.WebName);
			writer.WriteEndElement();
			writer.WriteStartElement("title");
			writer.WriteString(name + " - Powered By X3BLOG");
			writer.WriteEndElement();
			writer.WriteEndElement();
			writer.WriteStartElement("body");
			// The body starts empty; AddItem later appends items here.
			writer.WriteEndElement();
			writer.WriteEndElement();
			writer.WriteEndDocument();
			writer.Flush();
			writer.Close();

			return href;
		}

		/// <summary>
		/// Rename collection
		/// </summary>
		private void RenameCollection(XmlDocument collectionDom , string idx , string name)
		{
			// idx counts the child nodes of the index body in document order. A non-number makes
			// int.Parse throw, and then nothing is saved.
			XmlNode item = collectionDom.DocumentElement.SelectSingleNode("body").ChildNodes[int.Parse(idx)];
			item.InnerText = name;
			string path = Path.Combine(AppPath.PhysicalPath , item.Attributes["href"].Value);

			XmlDocument dom = new XmlDocument();
			dom.Load(path);
			// The collection file's own title is updated to the new name and saved at once; the
			// index is saved later by ProcessRequest.
			dom.DocumentElement.SelectSingleNode("head/title").InnerText = name;
			dom.Save(path);
		}
		
		/// <summary>
		/// Remove collection
		/// </summary>
		/// <param name="collectionDom"></param>
		/// <param name="idx"></param>
		private void RemoveCollection(XmlDocument collectionDom , string idx)
		{
			XmlNode item = collectionDom.DocumentElement.SelectSingleNode("body").ChildNodes[int.Parse(idx)];
			string path = Path.Combine( AppPath.PhysicalPath , item.Attributes["href"].Value );
			// The link is removed from the index even when its file no longer exists.
			if(File.Exists(path))
			{
				File.Delete( path );
			}
			item.ParentNode.RemoveChild( item );
		}

		/// <summary>
		/// Add item
		/// </summary>
		/// <param name="collectionDom"></param>
		/// <param name="title"></param>
		/// <param name="href"></param>
		/// <param name="describe"></param>
		private void AddItem(XmlDocument collectionDom , string title , string href , string describe)
		{
			// Each item is a p holding the link a followed by a nested p with the description.
			// ChangeItem relies on this order through FirstChild and LastChild.
			XmlElement p = collectionDom.CreateElement("p");
			XmlElement a = collectionDom.CreateElement("a");
			a.SetAttribute("href" , href);
			a.InnerText = title;
			p.AppendChild(a);

			XmlElement d = collectionDom.CreateElement("p");
			d.InnerText = describe;
			p.AppendChild(d);

			collectionDom.DocumentElement.SelectSingleNode("body").AppendChild( p );
		}

		/// <summary>
		/// Change item
		/// </summary>
		/// <param name="collectionDom"></param>
		/// <param name="idx"></param>
		/// <param name="title"></param>
		/// <param name="href"></param>
		/// <param name="describe"></param>
		private void ChangeItem(XmlDocument collectionDom , string idx , string title , string href , string describe)
		{
			// Assumes the node was built by AddItem: FirstChild is the link and LastChild is the
			// description p.
			XmlElement item = (XmlElement)collectionDom.DocumentElement.SelectSingleNode("body").ChildNodes[int.Parse(idx)];
			item.FirstChild.Attributes["href"].Value = href;
			item.FirstChild.InnerText = title;
			item.LastChild.InnerText = describe;
		}
		

		/// <summary>
		/// Delete item
		/// </summary>
		/// <param name="collectionDom"></param>
		/// <param name="idx"></param>
		private void DeleteItem(XmlDocument collectionDom , string idx)
		{
			XmlNode body = collectionDom.DocumentElement.SelectSingleNode("body");
			// idx is a position among the body's child nodes, so removing one item shifts every
			// later item down by one.
			body.RemoveChild( body.ChildNodes[int.Parse(idx)] );
		}
	}
}
