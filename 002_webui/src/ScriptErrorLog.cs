/*
 * Appends the raw body of each request to a daily file named yyyyMMdd.log from the local date
 * under logfiles\script, creating the folder when needed. A static lock serialises the writes so
 * concurrent requests in this process do not interleave their bytes.
 */
using System;
using System.Web;
using System.IO;
using System.Security.Cryptography;
using System.Data.Common;

namespace ObdeDex.Blog
{
	/// <summary>
	/// 记录脚本错误协助网页
	/// </summary>
	public class ScriptErrorLog : IHttpHandler
	{
		private static readonly object logLock = new object();

		#region IHttpHandler 成员

		public bool IsReusable
		{
			get { return true; }
		}

		public void ProcessRequest(HttpContext context)
		{
			string path = Path.Combine(AppPath.PhysicalPath, "logfiles\\script\\");

			if (!Directory.Exists(path))
			{
				Directory.CreateDirectory(path);
			}

			lock (logLock)
			{
				FileStream sr = new FileStream(path + string.Format("{0}.log", System.DateTime.Now.ToString("yyyyMMdd")), FileMode.Append, FileAccess.Write, FileShare.Write);
				try
				{
					sr.Write(context.Request.BinaryRead(context.Request.TotalBytes), 0, context.Request.TotalBytes);
				}
				finally
				{
					sr.Close();
				}
			}
		}

		#endregion
	}
}
