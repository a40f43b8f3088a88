/*
 * Starts the blog once for the test run on a fresh temporary root and a free loopback port, then
 * logs in as the owner. It also gives tests helpers to post forms, read answers as text or XML,
 * read data files under the root and wait for background writes. The constructor climbs from the
 * test binary's folder to the directory holding start.sh, runs it with the port and root, and logs
 * in. If either step fails, it disposes before rethrowing. Owner requests carry the Ticket cookie
 * that Login captures, and one instance is shared by every class in the "site" collection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Xml;
using Xunit;

namespace ObdeDex.Blog.Tests
{
	/// <summary>
	/// The site, started once for the run by the project's start command on a scratch copy of the web root.
	/// </summary>
	public sealed class Site : IDisposable
	{
		/// <summary>
		/// A new GUID keeps each run's scratch root apart from any other in the temp folder.
		/// </summary>
		public readonly string Root = Path.Combine(Path.GetTempPath(), "x3blog-test-" + Guid.NewGuid().ToString("N"));
		/// <summary>
		/// Field initializers run before the constructor, so the port is chosen before start.sh
		/// receives it.
		/// </summary>
		public readonly int Port = FreePort();
		public string Ticket { get; private set; }
		/// <summary>
		/// Cookies are set by hand on each request, and redirects come back unfollowed, so tests
		/// see the Set-Cookie and redirect answers themselves.
		/// </summary>
		private readonly HttpClient client = new HttpClient(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false });

		public Site()
		{
			string repo = AppDomain.CurrentDomain.BaseDirectory;
			while (!File.Exists(Path.Combine(repo, "start.sh")))
			{
				// BaseDirectory ends with a separator; without the trim, GetDirectoryName("/a/b/")
				// gives "/a/b" and the loop would not climb.
				repo = Path.GetDirectoryName(repo.TrimEnd('/'));
			}
			Process start = Process.Start(new ProcessStartInfo("bash", $"start.sh {Port} {Root}") { WorkingDirectory = repo, UseShellExecute = false });
			start.WaitForExit();
			try
			{
				Assert.Equal(0, start.ExitCode);
				Login();
			}
			catch
			{
				// A throwing constructor leaves no instance to be disposed later, so the started
				// processes and the root are cleaned up here.
				Dispose();
				throw;
			}
		}

		/// <summary>Logs in as the owner, again while a restarting application turns the ticket down.</summary>
		public void Login()
		{
			Eventually(() =>
			{
				HttpResponseMessage login = Send("Login.ashx", null, "name", "admin", "pwd", "x3blog");
				// Keeps only the name=value part of the first cookie: "ticket=ABC; path=/" becomes
				// "ticket=ABC", the form the Cookie header sends back.
				Ticket = login.Headers.Contains("Set-Cookie") ? login.Headers.GetValues("Set-Cookie").First().Split(';')[0] : null;
				// A ticket counts only once an owner-only request answers without an alert script.
				return Ticket != null && !Owner("GetLeave.ashx", "publish", "false").Contains("alert(");
			});
		}

		/// <summary>The cookie that the verification code page would set for code.</summary>
		public static string Code(string cookie, string code)
		{
			using (var md5 = System.Security.Cryptography.MD5.Create())
			{
				// The code is upper-cased before hashing and the MD5 is written as uppercase hex,
				// so "ab12" and "AB12" give the same 32-character value.
				return cookie + "=" + string.Concat(md5.ComputeHash(System.Text.Encoding.UTF8.GetBytes(code.ToUpper())).Select(b => b.ToString("X2")));
			}
		}

		private static int FreePort()
		{
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			// A port of 65000 or above is rejected by asking the system for another.
			return port < 65000 ? port : FreePort();
		}

		public string Data(string name) => Path.Combine(Root, name);

		public HttpResponseMessage Send(string path, string cookie, params string[] form)
		{
			HttpRequestMessage request = new HttpRequestMessage(form.Length > 0 ? HttpMethod.Post : HttpMethod.Get, $"http://127.0.0.1:{Port}/{path}");
			if (form.Length > 0)
			{
				List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();
				// The form is read as name, value pairs: ("p", "1", "sz", "1") gives p=1 and sz=1.
				// An odd count throws on the missing value.
				for (int i = 0; i < form.Length; i += 2)
				{
					pairs.Add(new KeyValuePair<string, string>(form[i], form[i + 1]));
				}
				request.Content = new FormUrlEncodedContent(pairs);
			}
			return Send(request, cookie);
		}

		public HttpResponseMessage Send(HttpRequestMessage request, string cookie)
		{
			if (cookie != null)
			{
				request.Headers.Add("Cookie", cookie);
			}
			return client.SendAsync(request).Result;
		}

		/// <summary>GET (no form) or POST the form; the body of the answer.</summary>
		public string Get(string path, string cookie = null, params string[] form) => Send(path, cookie, form).Content.ReadAsStringAsync().Result;

		/// <summary>The same as the owner.</summary>
		public string Owner(string path, params string[] form) => Get(path, Ticket, form);

		public XmlDocument Xml(string path, string cookie = null, params string[] form)
		{
			XmlDocument doc = new XmlDocument();
			// A leading byte order mark is stripped so that LoadXml sees the markup first.
			doc.LoadXml(Get(path, cookie, form).TrimStart('\uFEFF'));
			return doc;
		}

		public XmlDocument XmlFile(string name)
		{
			XmlDocument doc = new XmlDocument();
			doc.Load(Data(name));
			return doc;
		}

		/// <summary>Posts a topic as the owner; its id.</summary>
		public string PostTopic(string title, string tags, string sort = "1", string summary = "", string quote = "", string content = "<p>Some text</p>")
		{
			Assert.Equal("", Owner("PostTopic.ashx", "title", title, "content", content, "tags", tags, "summary", summary, "sort", sort, "public", "true", "quote", quote));
			// The id is taken from a one-row first page, which relies on the list putting the
			// newest topic first.
			return Xml("GetTopicList.ashx", null, "p", "1", "sz", "1").SelectSingleNode("root/row/@id").Value;
		}

		/// <summary>A name no other test uses.</summary>
		public static string Unique(string prefix) => prefix + Guid.NewGuid().ToString("N").Substring(0, 6);

		/// <summary>Waits for a background task to have written what check looks for.</summary>
		public static void Eventually(Func<bool> check)
		{
			// Tries up to 100 times, 100 ms apart, for about ten seconds. An exception counts as
			// not yet, and the last check runs outside the try so a failure surfaces.
			for (int i = 0; i < 100; i++)
			{
				try
				{
					if (check()) return;
				}
				catch (Exception) { }
				System.Threading.Thread.Sleep(100);
			}
			Assert.True(check());
		}

		public void Dispose()
		{
			foreach (string pid in new[] { "mono.pid", "nginx.pid" })
			{
				if (File.Exists(Data(pid)))
				{
					Process.Start("kill", File.ReadAllText(Data(pid)).Trim()).WaitForExit();
				}
			}
			// kill only sends a signal; the pause gives the processes time to end before their
			// root is deleted.
			System.Threading.Thread.Sleep(500);
			Directory.Delete(Root, true);
		}
	}

	[CollectionDefinition("site")]
	public class SiteCollection : ICollectionFixture<Site>
	{
	}
}
