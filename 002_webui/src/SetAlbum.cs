/*
 * Handles authenticated form posts that edit the album list kept in album.xml under the
 * application's physical path. ProcessRequest checks the ticket, loads the whole document, runs
 * one edit chosen by the "active" field, then saves the document back, so each edit method mainly
 * changes the in-memory DOM. Albums are addressed by child index under the root's "body" element
 * and photos by child index within an album. Each album's "cover" attribute holds a photo index
 * that photo removals and moves keep aligned.
 */
using System;
using System.IO;
using System.Xml;
using System.Web;
using System.Data;
using System.Data.Common;
using System.Text;
using System.Collections.Specialized;
using ObdeDex.Component;
using ObdeDex.Component.DataFactory;
using ObdeDex.Component.Security;

namespace ObdeDex.Blog
{
	public class SetAlbum : IHttpHandler
	{
		/// <summary>
		/// The class has no fields, so a reused instance carries no state between requests.
		/// </summary>
		public bool IsReusable { get { return true; } }

		public void ProcessRequest(HttpContext context)
		{
			Ticket ticket = Ticket.Get("ticket");
			// A missing or failing ticket returns before album.xml is read, so nothing is written.
			if ( ticket == null || !ticket.Authenticate() )
			{
				Function.ClientAlert(StringResource.GetField("authfaild"));
				return;
			}

			string albumPath = Path.Combine(AppPath.PhysicalPath,"album.xml");
			XmlDocument albumDom = new XmlDocument();
			albumDom.Load(albumPath);

			// A missing or unknown "active" value matches no case, and the unchanged document is
			// still saved below.
			switch(context.Request.Form["active"])
			{
				case "0":
					this.AddAlbum(albumDom,context.Request.Form["name"]);
				break;
				
				case "1":
					this.RenameAlbum(albumDom,context.Request.Form["idx"],context.Request.Form["name"]);
				break;

				case "2":
					this.RemoveAlbum(albumDom,context.Request.Form["idx"]);
				break;

				case "3":
					this.SetCover(albumDom,context.Request.Form["idx"],context.Request.Form["cover"]);
				break;

				case "4":
					this.RemovePhoto(albumDom,context.Request.Form["idx"],context.Request.Form["photo"]);
				break;
				
				case "5":
					this.MovePhoto(albumDom,context.Request.Form["idx"],context.Request.Form["to"],context.Request.Form["photo"]);
				break;
				
				case "6":
					this.RenamePhoto(albumDom,context.Request.Form["idx"],context.Request.Form["photo"],context.Request.Form["name"]);
				break;
			}

			// Any exception thrown by an edit method propagates past this line, so the file keeps
			// its previous contents.
			albumDom.Save(albumPath);
		}

		private void AddAlbum(XmlDocument albumDom,string name)
		{
			DBAM db = new DBAM();
			try
			{
				// The database row is created first, and only when Execute reports affected rows
				// is "lastalbum" queried for the new id.
				db.BuildParameters("createalbum",null);
				if ( db.Execute()>0 )
				{
					db.Reset();
					db.BuildParameters("lastalbum",null);
					DbDataReader reader = db.ExecuteReader();
					// The result of Read is not checked, so the query is expected to return at
					// least one row.
					reader.Read();
					string id = reader.GetValue(0).ToString();
					reader.Close();
				
					// Each album gets its own folder, album/comment/{id}/, which holds its
					// main.xml page.
					string commentPath = Path.Combine(AppPath.PhysicalPath,"album\\comment\\"+id+"\\");
					if ( !Directory.Exists(commentPath) )
					{
						Directory.CreateDirectory(commentPath);
					}
					
					XmlTextWriter writer = new XmlTextWriter(File.Create(Path.Combine(commentPath,"main.xml")),Encoding.UTF8);
					writer.WriteStartDocument();
					// Three "../" steps lead from album/comment/{id}/ back to the application
					// root.
					writer.WriteProcessingInstruction("xml-stylesheet","type='text/xsl' href='../../../ui/common/container2.xsl'");
					writer.WriteStartElement("html");
						writer.WriteStartElement("head");
							writer.WriteStartElement("meta");
								writer.WriteAttributeString("http-equiv","Content-Type");
								writer.WriteAttributeString("content","text/html; charset=utf-8");
							writer.WriteEndElement();
							writer.WriteStartElement("title");
								writer.WriteString(name+" - Powered By X3BLOG");
							writer.WriteEndElement();
						writer.WriteEndElement();
						writer.WriteStartElement("body");
						writer.WriteEndElement();
					writer.WriteEndElement();
					writer.WriteEndDocument();
					writer.Flush();
					writer.Close();

					// The element is appended at the end of body, so its index equals the previous
					// album count, and cover starts at 0.
					XmlElement elm = albumDom.CreateElement("a");
					elm.SetAttribute("id",id);
					elm.SetAttribute("href","album/comment/"+id+"/");
					elm.SetAttribute("name",name);
					elm.SetAttribute("cover","0");
					albumDom.DocumentElement.SelectSingleNode("body").AppendChild(elm);
				}
			}
			finally
			{
				db.Dispose();
			}
		}
		
		private void RenameAlbum(XmlDocument albumDom,string idx,string name)
		{
			// A non-numeric idx makes int.Parse throw, and an out-of-range idx gives a null node.
			albumDom.DocumentElement.SelectSingleNode("body").ChildNodes[int.Parse(idx)].Attributes["name"].Value = name;
		}

		private void RemoveAlbum(XmlDocument albumDom,string idx)
		{
			XmlNode body = albumDom.DocumentElement.SelectSingleNode("body");
			XmlNode node = body.ChildNodes[int.Parse(idx)];
			// Photos of the removed album are appended to the first album, last child first,
			// because AppendChild detaches each node and shrinks ChildNodes.
			XmlNode baseNode = body.ChildNodes[0];
			for ( int i=node.ChildNodes.Count ; i>0; )
			{
				baseNode.AppendChild(node.ChildNodes[--i]);
			}
			body.RemoveChild(node);
		}

		private void SetCover(XmlDocument albumDom,string idx,string cover)
		{
			XmlNode node = albumDom.DocumentElement.SelectSingleNode("body").ChildNodes[int.Parse(idx)];
			node.Attributes["cover"].Value = cover;
		}

		private void RemovePhoto(XmlDocument albumDom,string idx,string photo)
		{
			string photoRoot = Path.Combine(AppPath.PhysicalPath,"album\\");
			XmlNode node = albumDom.DocumentElement.SelectSingleNode("body").ChildNodes[int.Parse(idx)];
			XmlNodeList list = node.ChildNodes;
			int cover = int.Parse(node.Attributes["cover"].Value);
			string[] photos = photo.Split(',');
			// The list is walked from its end so that, given ascending indices, each removal
			// leaves the indices still to be processed unchanged.
			for ( int i=photos.Length; i>0; )
			{
				int index = int.Parse(photos[--i]);
				XmlNode item = list[index];
				string path = HttpUtility.UrlDecode(item.Attributes["src"].Value);
				// Removing the cover photo resets cover to 0, and removing an earlier photo shifts
				// it down by one; for example, cover 3 with photo 1 removed becomes 2.
				if ( index == cover )
				{
					node.Attributes["cover"].Value = "0";
					cover = 0;
				}
				else if ( index < cover )
				{
					node.Attributes["cover"].Value = (--cover).ToString();
				}
				// The src value is URL-decoded and used both for the full image under album/ and
				// for its copy under album/Thumb/.
				File.Delete(Path.Combine(photoRoot,path));
				File.Delete(Path.Combine(photoRoot,"Thumb/"+path));
				node.RemoveChild(item);
			}
		}

		private void MovePhoto(XmlDocument albumDom,string idx,string to,string photo)
		{
			XmlNode body = albumDom.DocumentElement.SelectSingleNode("body");
			XmlNode node = body.ChildNodes[int.Parse(idx)];
			XmlNode toNode = body.ChildNodes[int.Parse(to)];
			XmlNodeList list = node.ChildNodes;
			int cover = int.Parse(node.Attributes["cover"].Value);
			string[] photos = photo.Split(',');
			for ( int i=photos.Length; i>0; )
			{
				int index = int.Parse(photos[--i]);
				// AppendChild moves the photo to the end of the target album, and the target's
				// cover is left unchanged.
				toNode.AppendChild(list[index]);
				if ( index == cover )
				{
					node.Attributes["cover"].Value = "0";
					cover = 0;
				}
				else if ( index < cover )
				{
					node.Attributes["cover"].Value = (--cover).ToString();
				}
			}
		}

		private void RenamePhoto(XmlDocument albumDom,string idx,string photo,string name)
		{
			albumDom.DocumentElement.SelectSingleNode("body").ChildNodes[int.Parse(idx)].ChildNodes[int.Parse(photo)].Attributes["alt"].Value = name;
		}
	}
}
