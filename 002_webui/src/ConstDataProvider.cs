/*
 * Loads const.xml from the application root into a ConstDataNode tree. Each child of the document
 * element becomes a top-level node with a null value, keyed by its id attribute. Every deeper
 * element becomes a node whose value is its name attribute, again keyed by id.
 */
using System.Xml;
using System.IO;
using System.Web;
using System.Data.Common;

namespace ObdeDex.Blog
{
	/// <summary>
	/// const.xml 提供器
	/// </summary>
	public class ConstDataProvider
	{            
		private ConstDataNode root;

		/// <summary>
		/// Recurses through all descendants; each node visited must carry both name and id
		/// attributes.
		/// </summary>
		private void AddNodes(ConstDataNode parent, XmlNodeList nodes) 
		{            
			for (int i = 0; i < nodes.Count; i++)
			{
				ConstDataNode node = new ConstDataNode(nodes[i].Attributes["name"].Value);
				string id = nodes[i].Attributes["id"].Value;
				parent.AddNode(id, node);

				this.AddNodes(node, nodes[i].ChildNodes);
			}
		}

		public ConstDataProvider()
		{
            root = new ConstDataNode("root");

			string constFile = Path.Combine(AppPath.PhysicalPath, "const.xml");

			XmlDocument doc = new XmlDocument();
			doc.Load(constFile);           
			XmlNodeList firstNodes = doc.DocumentElement.ChildNodes;

			for (int i = 0; i < firstNodes.Count; i++)
			{
				ConstDataNode child = new ConstDataNode(null);
				root.AddNode(firstNodes[i].Attributes["id"].Value, child);

				this.AddNodes(child, firstNodes[i].ChildNodes);
			}
		}

		public ConstDataNode this[string id] 
		{
			get {return root[id];}
		}
	}
}
