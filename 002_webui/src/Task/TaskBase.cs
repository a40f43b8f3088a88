/*
 * Base for queued tasks. Each task carries its request values in Params and the site root in
 * SitePath, and only Params is serialized, so pending tasks can be saved and then restored by the
 * derived deserialization constructors.
 */
using System;
using System.Runtime.Serialization;
using System.Collections.Specialized;
using System.Data.Common;
using System.Data.SqlClient;
using System.Web;
using System.Web.Caching;

namespace ObdeDex.Blog.Task
{
	#region TaskBase,抽象任务基类
	/// <summary>
	/// 抽象任务基类。
	/// </summary>
	[Serializable]
	public abstract class TaskBase : ISerializable
	{
		protected NameValueCollection Params;
		
		protected string SitePath = string.Empty;

		public TaskBase()
		{
			// Captured at construction. Deserialization runs this constructor again, so the path
			// comes from the running application, not from the stored task.
			this.SitePath = AppPath.PhysicalPath;
            StringResource.GetField(null);
		}
		
		public abstract void Execute();
		
		public virtual void GetObjectData(SerializationInfo info, StreamingContext context)
		{
			// Mono's Request.Form copies carry a comparer that can't be serialized
			info.AddValue("params", new NameValueCollection(StringComparer.OrdinalIgnoreCase) { Params });
		}
	}
	#endregion
}
