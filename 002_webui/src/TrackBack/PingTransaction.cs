/*
 * Sends a TrackBack ping. Ping posts url, title, excerpt and blog name as a UTF-8 form to the
 * target address, then waits while the response is read on a callback. The callback parses the
 * reply's Error and Message elements into PingEventArgs and raises OnPingCompletedEventHandler;
 * with no subscriber it just closes the response. A static ManualResetEvent, shared by all Ping
 * instances, connects the callback back to the waiting Send.
 */
using System;
using System.Net;
using System.IO;
using System.Web;
using System.Text;
using System.Xml;
using System.Threading;
using ObdeDex.Component;

namespace ObdeDex.Blog.TrackBack
{
	/// <summary>
	/// PingEventArgs ,可以通过此类获得从服务器返回的异步信息
	/// </summary>
	public sealed class PingEventArgs : EventArgs
	{
		private int _error;

		/// <summary>
		/// 返回文章错误号
		/// </summary>
		public int Error
		{
			get
			{
				return _error;
			}
		}

		private string _message=string.Empty;
		/// <summary>
		/// 返回文章提交是否成功信息
		/// </summary>
		public string Message
		{
			get
			{
				return _message;
			}
		}

		/// <summary>
		/// A missing Error element throws a WebException. Message is read only when Error exists.
		/// </summary>
		private PingEventArgs(XmlNode error , XmlNode message)
		{
			if (error != null)
			{
				// A non-numeric Error leaves _error at 0 because TryParse fails.
				int.TryParse(error.InnerText,out _error);
				if (message != null)
				{
					_message = message.InnerText;
				}
			}
			else
			{
				throw new WebException("Not Receive", WebExceptionStatus.ReceiveFailure);
			}
		}

		/// <summary>
		/// Both elements are looked up as direct children of the reply's root element.
		/// </summary>
		internal PingEventArgs(XmlNode response) :
			this(response.SelectSingleNode("Error"), response.SelectSingleNode("Message"))
		{
		}
	}

	/// <summary>
	/// Ping Class Define
	/// </summary>
	public class Ping
	{
		private static ManualResetEvent manualResetEvent = new ManualResetEvent(false);
		private string target = string.Empty;
		private string title = string.Empty;
		private string url = string.Empty;
		private string excerpt = string.Empty;
		private string blogName = string.Empty;

		/// <summary>
		/// 事件初始化
		/// </summary>
		public event PingCompletedHandler OnPingCompletedEventHandler;

		/// <summary>
		/// 要发送到的Url列表
		/// </summary>
		public string Target
		{
			get
			{
				return target;
			}
			set
			{
				target = value;
			}
		}

		/// <summary>
		/// 发送的标题
		/// </summary>
		public string Title
		{
			get
			{
				return title;
			}
			set
			{
				title = value;
			}
		}

		/// <summary>
		/// 发送的文章Url
		/// </summary>
		public string Url
		{
			get
			{
				return url;
			}
			set
			{
				url = value;
			}
		}

		/// <summary>
		/// 发送的文章摘要 0 - 255 字符
		/// </summary>
		public string Excerpt
		{
			get
			{
				return excerpt;
			}
			set
			{
				excerpt = value;
			}
		}

		/// <summary>
		/// 网志名称
		/// </summary>
		public string BlogName
		{
			get
			{
				return blogName;
			}
			set
			{
				blogName = value;
			}
		}

		/// <summary>
		/// 构造函数
		/// </summary>
		/// <param name="target">要发送到的Url列表</param>
		/// <param name="url">要被引用的Url</param>
		public Ping(string target, string url)
		{
			this.target = target;
			this.url = url;
		}

		/// <summary>
		/// 构造函数
		/// </summary>
		/// <param name="target">要发送到的Url列表</param>
		/// <param name="title">发送的标题</param>
		/// <param name="url">发送的Url</param>
		/// <param name="excerpt">发送的摘要</param>
		/// <param name="blogName">网志名称</param>
		public Ping(string target, string title, string url, string excerpt, string blogName)
		{
			this.target = target;
			this.title = title;
			this.url = url;
			this.excerpt = excerpt;
			this.blogName = blogName;
		}

		/// <summary>
		/// 获得发送文章内容（数据）
		/// </summary>
		/// <returns></returns>
		public byte[] GetPingData()
		{
			// url is always sent; each other field is added only when non-empty. Example: url "a"
			// with only blogName "b" gives "url=a&blog_name=b".
			string postData = "url=" + HttpUtility.UrlEncodeUnicode(url);

			if (title.Length > 0)
				postData += "&title=" + HttpUtility.UrlEncodeUnicode(title);

			if (excerpt.Length > 0)
				postData += "&excerpt=" + HttpUtility.UrlEncodeUnicode(Function.StringCut(excerpt , 255));

			if (blogName.Length > 0)
				postData += "&blog_name=" + HttpUtility.UrlEncodeUnicode(blogName);

			return Encoding.UTF8.GetBytes(postData);
		}

		/// <summary>
		/// Kept on the instance so the static callback, which receives this Ping as its async
		/// state, can finish the request.
		/// </summary>
		private HttpWebRequest request;

		/// <summary>
		/// 发送
		/// </summary>
		public void Send()
		{
			// Both checks throw before any connection is made.
			if (target.Length == 0)
			{
				throw new WebException("Unknown TrackBack Ping Url",WebExceptionStatus.ConnectFailure);
			}

			if (url.Length == 0)
			{
				throw new WebException("Unknown Source Url",WebExceptionStatus.SendFailure);
			}

			request = (HttpWebRequest)WebRequest.Create(this.target);
			request.Method = "POST";
			request.ContentType = "application/x-www-form-urlencoded; charset=utf-8";
			
			byte[] data = GetPingData();

			// Must be set before GetRequestStream, because the body length is sent up front.
			request.ContentLength = data.Length;		
			request.AutomaticDecompression = DecompressionMethods.GZip;
			
			Stream writeStream = request.GetRequestStream();
			writeStream.Write(data , 0 , data.Length);
			writeStream.Close();
			
			// Passing this as the state is how On_PingComplete finds the request and the event
			// subscribers.
			request.BeginGetResponse(new AsyncCallback(On_PingComplete) , this);
			
			// Blocks the caller until On_PingComplete sets the shared event.
			manualResetEvent.WaitOne();
		}
		
		private static void On_PingComplete(IAsyncResult ar)
		{
			Ping ping = (Ping)ar.AsyncState;
			if (ping.OnPingCompletedEventHandler != null)
			{
				HttpWebResponse response = null;
				XmlDocument dom = new XmlDocument();
				// A null resolver stops Load from fetching any DTD or external entity that the
				// reply names.
				dom.XmlResolver = null;
				try
				{
					// Errors from reading, parsing or the handler itself are caught by the empty
					// catch, so the subscriber is not called for a reply that fails here.
					response = (HttpWebResponse)ping.request.EndGetResponse(ar);
					dom.Load(response.GetResponseStream());
					PingEventArgs e = new PingEventArgs(dom.DocumentElement);
					ping.OnPingCompletedEventHandler(ping , e);
				}
				catch { }
				finally
				{
					if (response != null)
					{
						response.Close();
					}
				}
			}
			else
			{
				try
				{
					ping.request.EndGetResponse(ar).Close();
				}
				catch { }
			}

			// Reached on every path, success or failure, so the waiting Send is released.
			manualResetEvent.Set();
		}
	}
}
