/*
 * A tree node holding a string value and child nodes keyed by id, used to hold the constants file
 * in memory.
 */
using System.Collections;

namespace ObdeDex.Blog
{
	/// <summary>
	/// XML 数据节点
	/// </summary>
	public class ConstDataNode
	{
		private string value;
		private Hashtable nodes;

		public ConstDataNode(string value)
		{
			this.value = value;
			nodes = new Hashtable();
		}

		public string Value
		{
			get { return value; }
		}

		/// <summary>
		/// Duplicate keys are ignored, so the first node added under a key wins.
		/// </summary>
		public void AddNode(string key, ConstDataNode node) 
		{
			if (!nodes.ContainsKey(key))
			{
				nodes.Add(key,node);
			}
		}

		public ConstDataNode this[string key] 
		{
			get {return (ConstDataNode)nodes[key];}
		}
	}
}
