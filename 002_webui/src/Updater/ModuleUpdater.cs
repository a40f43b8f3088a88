/*
 * Edits the module list kept as a elements under body in UserDocument, which comes from
 * Information. Modules are addressed by their zero-based position among the body/a nodes, passed
 * as a string and parsed with int.Parse. Only modules whose id is "custom" can have their content
 * replaced or be removed.
 */
using System;
using System.Xml;
using ObdeDex.Component;
using ObdeDex.Component.DataFactory;

namespace ObdeDex.Blog.Updater
{
    public class Module : Information
    {
        #region structure
        public Module() : base() {}
        #endregion

		/// <summary>
		/// 设置一个模块
		/// </summary>
        public void Set( string idx, string title, string display, string position, string content )
		{
			XmlElement xmlNode = (XmlElement)UserDocument.DocumentElement.SelectNodes( "body/a" )[int.Parse( idx )];
			xmlNode.SetAttribute( "title", title );
			xmlNode.SetAttribute( "display", display );
			xmlNode.SetAttribute( "position", position );

			// Content is replaced only for custom modules. The first child is swapped for a CDATA
			// section holding the filtered text.
			if ( xmlNode.GetAttribute("id").CompareTo("custom") == 0 )
			{
				xmlNode.ReplaceChild( UserDocument.CreateCDataSection(Function.DangerTagsFilter(content)), xmlNode.FirstChild );
			}
		}

		/// <summary>
		/// 自定义模块
		/// </summary>
		public void Add( string title, string display, string position, string content)
		{
			XmlElement xmlNode = UserDocument.CreateElement( "a" );
			xmlNode.SetAttribute( "id", "custom" );
			xmlNode.SetAttribute( "title", title );
			xmlNode.SetAttribute( "display", display );
			xmlNode.SetAttribute( "position", position );

			XmlNode bodyNode = UserDocument.DocumentElement.SelectSingleNode("body");
			bodyNode.AppendChild( xmlNode );

			xmlNode.AppendChild( UserDocument.CreateCDataSection(Function.DangerTagsFilter(content)) );
		}

		/// <summary>
		/// 删除自定义模块
		/// </summary>
		public void Remove( string idx)
		{
			XmlNode xmlNode = UserDocument.DocumentElement.SelectNodes( "body/a" )[int.Parse( idx )];

			// This check ignores case, while the one in Set does not.
			if ( xmlNode.Attributes["id"].Value.ToLower().CompareTo("custom") == 0 )
			{
				xmlNode.ParentNode.RemoveChild( xmlNode );
			}
		}

		/// <summary>
		/// 移动模块（上移）
		/// </summary>
		public void MoveUp( string idx )
		{
			int iIdx = int.Parse( idx );
			if ( iIdx > 0 )
			{
				XmlNodeList xmlNodeList = UserDocument.DocumentElement.SelectNodes("body/a");
				XmlNode oldXmlNode = xmlNodeList[iIdx];
				// Inserting the node before its previous sibling swaps the two; index 0 is left in
				// place.
				oldXmlNode.ParentNode.InsertBefore( oldXmlNode, oldXmlNode.PreviousSibling );
			}
		}

		/// <summary>
		/// 移动模块（下移）
		/// </summary>
		public void MoveDown( string idx )
		{
			int iIdx = int.Parse( idx );
			XmlNodeList xmlNodeList = UserDocument.DocumentElement.SelectNodes("body/a");
			// The last module has nothing after it, so it is not moved.
			if ( iIdx < xmlNodeList.Count - 1 )
			{
				XmlNode oldXmlNode = xmlNodeList[iIdx];
				oldXmlNode.ParentNode.InsertAfter( oldXmlNode, oldXmlNode.NextSibling );
			}
		}
    }
}
