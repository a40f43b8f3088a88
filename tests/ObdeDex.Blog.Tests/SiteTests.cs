/*
 * Checks site-wide behaviour against the shared running site: login and the ticket check on owner
 * jobs, the wrong-password answer, the view counter and the dated script and server error logs.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace ObdeDex.Blog.Tests
{
	[Collection("site")]
	public class SiteTests
	{
		private readonly Site site;
		public SiteTests(Site site) { this.site = site; }

		[Fact]
		public void OwnerLogsInAndATicketIsNeededForOwnerJobs()
		{
			Assert.StartsWith("ticket=", site.Ticket);
			string theme = site.XmlFile("main.xml").DocumentElement.GetAttribute("theme");
			Assert.Contains("身份验证失败", site.Get("SetTheme.ashx", null, "theme", "red", "skin", "x"));
			// Puts "forged" in place of the first five characters of the ticket value, so only a
			// tampered ticket is sent.
			Assert.Contains("身份验证失败", site.Get("SetTheme.ashx", "ticket=forged" + site.Ticket.Substring(12), "theme", "red", "skin", "x"));
			// Neither refused request may have changed the stored theme.
			Assert.Equal(theme, site.XmlFile("main.xml").DocumentElement.GetAttribute("theme"));
			Assert.Equal("", site.Owner("SetTheme.ashx", "theme", "green", "skin", "dark"));
		}

		[Fact]
		public void WrongPasswordGetsTheAlertAndNoCookie()
		{
			var answer = site.Send("Login.ashx", null, "name", "admin", "pwd", "wrong");
			Assert.Contains("alert('用户名或密码错误！')", answer.Content.ReadAsStringAsync().Result);
			Assert.False(answer.Headers.Contains("Set-Cookie"));
		}

		[Fact]
		public void StatListsRowsAndCountsEachView()
		{
			int Views() => int.Parse(site.Xml("Stat.ashx").SelectSingleNode("stat/row[@field='view']").InnerText);
			int first = Views();
			// Reading Stat.ashx counts as a view itself, so two reads in a row differ by one.
			Assert.Equal(first + 1, Views());
			Assert.NotNull(site.Xml("Stat.ashx").SelectSingleNode("stat/row[@field='topic']"));
		}

		[Fact]
		public void ScriptErrorsAreLogged()
		{
			site.Get("ScriptErrorLog.ashx", null, "msg", "script-error-marker");
			string log = site.Data("logfiles/script/" + DateTime.Now.ToString("yyyyMMdd") + ".log");
			Assert.Contains("script-error-marker", File.ReadAllText(log));
		}

		[Fact]
		public void ServerErrorsAreLoggedAndAlerted()
		{
			// Leaving out p makes the list request fail, which the server answers with an alert
			// and records as a tab-separated handler and method line.
			Assert.Contains("alert(", site.Get("GetTopicList.ashx", null, "sz", "25"));
			string log = site.Data("logfiles/server/" + DateTime.Now.ToString("yyyyMMdd") + ".log");
			Assert.Contains("GetTopicList.ashx\tPOST", File.ReadAllText(log));
		}
	}
}
