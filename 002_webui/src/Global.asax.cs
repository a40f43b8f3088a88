/*
 * Application class whose only active handlers log unhandled errors and stop the background task
 * processor when the application ends. Error entries are appended to a daily file under
 * logfiles\server in the application root, one write at a time through a static lock.
 */
using System;
using System.IO;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.SessionState;
using System.ComponentModel.Design.Serialization;
using ObdeDex.Component;

namespace ObdeDex.Blog
{
	/// <summary>
	/// Global 的摘要说明。
	/// </summary>
	public class Global : System.Web.HttpApplication
	{
		/// <summary> 
		/// 必需的设计器变量。
		/// </summary>
		private System.ComponentModel.IContainer components = null;
		/// <summary>
		/// Shared by all application instances, so concurrent errors never interleave their appends
		/// to the same daily file.
		/// </summary>
		private static readonly object logLock = new object();

		public Global()
		{
			InitializeComponent();
		}	
		
		protected void Application_Disposed(Object sender, EventArgs e)
		{
			
		}

		protected void Application_Start(Object sender, EventArgs e)
		{
		
		}

		protected void Application_BeginRequest(Object sender, EventArgs e)
		{
			
		}

		protected void Application_AuthenticateRequest(Object sender, EventArgs e)
		{
		
		}

		protected void Application_AuthorizeRequest(Object sender, EventArgs e)
		{
			
		}

		protected void Application_ResolveRequestCache(Object sender, EventArgs e)
		{
			
		}

		protected void Application_AcquireRequestState(Object sender, EventArgs e)
		{
			
		}

		protected void Application_PreRequestHandlerExecute(Object sender, EventArgs e)
		{
			
		}

		protected void Application_PostMapRequestHandler(Object sender, EventArgs e)
		{
			
		}

		protected void Application_PostRequestHandlerExecute(Object sender, EventArgs e)
		{
			
		}

		protected void Application_PreSendRequestHeaders(Object sender, EventArgs e)
		{
			
		}

		protected void Application_PreSendRequestContent(Object sender, EventArgs e)
		{
		
		}
		
		protected void Application_ReleaseRequestState(Object sender, EventArgs e)
		{
			
		}

		protected void Application_UpdateRequestCache(Object sender, EventArgs e)
		{
			
		}

		protected void Application_EndRequest(Object sender, EventArgs e)
		{
			
		}

		protected void Application_Error(Object sender, EventArgs e)
		{
			Exception except = Server.GetLastError();
			// Errors raised from CheckVirtualFileExists are neither logged nor alerted, but the
			// ClearError below still discards them.
			if (except != null && except.TargetSite.Name != "CheckVirtualFileExists")
			{
				// Entry layout: URL, HTTP method and message separated by tabs, then the stack
				// trace, then a dashed separator line.
				string s = Request.Url.AbsoluteUri + "\t" + Request.HttpMethod + "\t" + except.Message + "\r\n" + except.StackTrace + "\r\n\r\n--------------------------------------------------\r\n";
				byte[] buff = System.Text.Encoding.Default.GetBytes(s);

				string dir = Path.Combine(AppPath.PhysicalPath, "logfiles\\server\\");
				if (!Directory.Exists(dir))
				{
					Directory.CreateDirectory(dir);
				}
				
				// The local date formatted as yyyyMMdd names the file, so all errors of one day go
				// to the same log.
				string logFile = string.Format("{0}.log", DateTime.Now.ToString("yyyyMMdd"));
				lock (logLock)
				{
					// FileMode.Append creates the file if it is absent and writes at its end.
					FileStream fs = new FileStream(dir + logFile, FileMode.Append);
					
					try
					{
						fs.Write(buff, 0, buff.Length);
						// The alert is sent only after the entry is written. If the write throws,
						// the finally block still closes the stream.
						Function.ClientAlert( except.Message );
					}
					finally
					{
						fs.Close();
					}
				}
			}

			// Runs for every error, logged or not, so ASP.NET's default error handling does not
			// follow.
			Server.ClearError();
		}

		protected void Session_Start(Object sender, EventArgs e)
		{
		
		}

		protected void Session_End(Object sender, EventArgs e)
		{
			
		}

		protected void Application_End(Object sender, EventArgs e)
		{
			// Processor.Stop joins the worker thread and serializes any tasks still queued, so the
			// next Start can reload them.
			Task.Processor.Stop();
		}
			
		#region Web 窗体设计器生成的代码
		/// <summary>
		/// 设计器支持所需的方法 - 不要使用代码编辑器修改
		/// 此方法的内容。
		/// </summary>
		private void InitializeComponent()
		{    
			this.components = new System.ComponentModel.Container();
		}
		#endregion
	}
}
