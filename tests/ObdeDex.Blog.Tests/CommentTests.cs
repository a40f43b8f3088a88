/*
 * Posts topic comments and guestbook messages and deletes them as the owner, checking the
 * handlers' answer codes and the XML pages they write. Those pages are written later by the blog's
 * task queue, so checks on them wait with Site.Eventually. The code cookie made by Site.Code holds
 * the expected captcha, and the crcode sent with a request decides whether it is accepted: a wrong
 * one gives "3", an accepted one "0". The last test restarts the application to show that the
 * queue outlives a restart through task.bin.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Xml;
using Xunit;

namespace ObdeDex.Blog.Tests
{
	[Collection("site")]
	public class CommentTests
	{
		private readonly Site site;
		public CommentTests(Site site) { this.site = site; }

		/// <summary>
		/// Each call sends a new cookie holding "abcd", so only the code argument decides whether
		/// the comment is taken.
		/// </summary>
		private string Comment(string id, string code, string sign, string site_, string content)
			=> site.Get("PostComment.ashx", Site.Code("comment", "abcd"), "id", id, "crcode", code, "sign", sign, "site", site_, "content", content);

		/// <summary>
		/// Reads the comment count of the single row on page 1 with page size 1, taken here to be
		/// the topic the test just posted.
		/// </summary>
		private string CommentCount() => site.Xml("GetTopicList.ashx", null, "p", "1", "sz", "1").SelectSingleNode("root/row/@comments").Value;

		[Fact]
		public void CommentsArePagedByThirtyAndTheLastTenKept()
		{
			string id = site.PostTopic("Commented", "");
			Assert.Equal("3", Comment(id, "zzzz", "x", "", "wrong code"));
			Assert.Equal("0", CommentCount());

			// A blank sign becomes the anonymous name and a javascript: site becomes an empty
			// href, as checked on page 1 below.
			Assert.Equal("0", Comment(id, "abcd", " ", "javascript:alert(1)", "first"));
			// "ABCD" is accepted against "abcd", so the code match ignores case; the site is
			// stored lowercased, and content holding "]]>" must still be saved intact.
			HttpResponseMessage solved = site.Send("PostComment.ashx", Site.Code("comment", "abcd"), "id", id, "crcode", "ABCD", "sign", "bob", "site", "HTTP://Bob.Example.com", "content", "second ]]>");
			Assert.Equal("0", solved.Content.ReadAsStringAsync().Result);
			Assert.Matches("^comment=;.*expires=", solved.Headers.GetValues("Set-Cookie").Single()); // a solved code counts once
			// Comments 3 to 31 add 29 more, for 31 in all.
			for (int i = 3; i <= 31; i++)
			{
				Assert.Equal("0", Comment(id, "abcd", "c", "", "comment " + i));
			}
			Assert.Equal("31", CommentCount());

			Site.Eventually(() => site.XmlFile("comment.xml").SelectSingleNode("html/body/a[last()]").InnerText == "comment 31"); // the last task's last write
			// Pages hold 30 comments each: 1.xml has comments 1 to 30, and 2.xml has comment 31
			// and a link back to 1.xml.
			XmlNodeList first = site.XmlFile($"topic/{id}/1.xml").SelectNodes("html/body/a");
			Assert.Equal(30, first.Count);
			Assert.Equal(new[] { "匿名", "", "first" }, new[] { first[0].Attributes["name"].Value, first[0].Attributes["href"].Value, first[0].InnerText });
			Assert.Equal("http://bob.example.com", first[1].Attributes["href"].Value);
			XmlDocument second = site.XmlFile($"topic/{id}/2.xml");
			Assert.Equal("1.xml", second.SelectSingleNode("html/body/p/a/@href").Value);
			Assert.Equal("comment 31", second.SelectSingleNode("html/body/a").InnerText);

			// comment.xml keeps only the ten latest, comments 22 to 31, each linking to the page
			// it sits on.
			XmlNodeList last = site.XmlFile("comment.xml").SelectNodes("html/body/a");
			Assert.Equal(10, last.Count);
			Assert.Equal("comment 31", last[9].InnerText);
			Assert.Equal($"topic/{id}/2.xml", last[9].Attributes["href"].Value);
		}

		[Fact]
		public void OwnerDeletesATopicComment()
		{
			string id = site.PostTopic("Comment to delete", "");
			Comment(id, "abcd", "a", "", "keep");
			Comment(id, "abcd", "b", "", "remove");
			Assert.Equal("", site.Owner("DeleteComment.ashx", "id", id, "page", "9", "idx", "0")); // its task fails; the queue goes on
			// Without the ticket, the delete is refused with an alert.
			Assert.Contains("alert('身份验证失败", site.Get("DeleteComment.ashx", null, "id", id, "page", "1", "idx", "1"));
			Assert.Equal("", site.Owner("DeleteComment.ashx", "id", id, "page", "1", "idx", "1"));

			// The delete runs on the queue, so the test waits for the mark to appear.
			Site.Eventually(() => site.XmlFile($"topic/{id}/1.xml").SelectSingleNode("html/body/a[@deleted='1']") != null);
			XmlNodeList list = site.XmlFile($"topic/{id}/1.xml").SelectNodes("html/body/a");
			Assert.Equal("keep", list[0].InnerText);
			// The deleted comment keeps its slot with a fixed text, and the other one stays first.
			Assert.Equal("该评论已被博主删除", list[1].InnerText);
		}

		[Fact]
		public void OwnerDeletesATrackback()
		{
			string id = site.PostTopic("Tracked", "");
			// Writes the trackback list directly with two links, since trackbacks are not posted
			// here.
			File.WriteAllText(site.Data($"topic/{id}/trackback.xml"), "<html><body><a href='http://one.example.com/'>one</a><a href='http://two.example.com/'>two</a></body></html>");
			Assert.Contains("alert('身份验证失败", site.Get("DeleteTrackBack.ashx", null, "id", id, "idx", "0"));
			// Deleting index 0 removes the first link and leaves the second.
			Assert.Equal("", site.Owner("DeleteTrackBack.ashx", "id", id, "idx", "0"));
			Assert.Equal(new[] { "two" }, site.XmlFile($"topic/{id}/trackback.xml").SelectNodes("html/body/a").Cast<XmlNode>().Select(a => a.InnerText));
		}

		/// <summary>
		/// Each message sends a cookie holding "qq", so the code argument decides acceptance.
		/// </summary>
		private string Leave(string code, string content, string isPublic)
			=> site.Get("PostLeave.ashx", Site.Code("leave", "qq"), "crcode", code, "sign", "ann", "site", "https://ann.example.org", "content", content, "public", isPublic);

		[Fact]
		public void GuestbookTakesReadsAndDeletesMessages()
		{
			string shown = Site.Unique("shown") + "]]>", hidden = Site.Unique("hidden");
			Assert.Equal("3", Leave("qx", "wrong code", "true"));
			HttpResponseMessage used = site.Send("PostLeave.ashx", Site.Code("leave", "qq"), "crcode", "qq", "sign", "ann", "site", "https://ann.example.org", "content", shown, "public", "true");
			Assert.Equal("0", used.Content.ReadAsStringAsync().Result);
			Assert.Matches("^leave=;.*expires=", used.Headers.GetValues("Set-Cookie").Single());
			// "Qq" is accepted against "qq" regardless of case; public "false" makes this message
			// private.
			Assert.Equal("0", Leave("Qq", hidden, "false"));

			Site.Eventually(() => site.XmlFile("lastleave.xml").SelectSingleNode($"html/body/a[.='{shown}']") != null);
			// A private message never shows in lastleave.xml.
			Assert.Null(site.XmlFile("lastleave.xml").SelectSingleNode($"html/body/a[.='{hidden}']"));

			// Page 1 with size 1 gives the newest public message; the private one is left out.
			XmlDocument open = site.Xml("GetLeave.ashx?p=1&sz=1");
			Assert.Equal(shown, open.SelectSingleNode("html/body/p/p").InnerText);
			Assert.Null(open.SelectSingleNode($"//p[.='{hidden}']"));
			Assert.Contains("alert('身份验证失败", site.Get("GetLeave.ashx", null, "publish", "false"));
			// Private messages are listed only with publish=false and the owner's ticket.
			XmlDocument closed = site.Xml("GetLeave.ashx", site.Ticket, "publish", "false");
			Assert.Equal(hidden, closed.SelectSingleNode("html/body/p/p").InnerText);

			string ids = open.SelectSingleNode("html/body/p/@id").Value + "," + closed.SelectSingleNode("html/body/p/@id").Value;
			Assert.Contains("alert('身份验证失败", site.Get("DeleteLeave.ashx", null, "leave", ids));
			// A list with extra SQL text appended still answers "", and the plain list then
			// removes both messages, as the two lookups below check.
			Assert.Equal("", site.Owner("DeleteLeave.ashx", "leave", ids + ") OR (1=1"));
			Assert.Equal("", site.Owner("DeleteLeave.ashx", "leave", ids));
			Assert.Null(site.Xml("GetLeave.ashx?sz=100").SelectSingleNode($"//p[.='{shown}']"));
			Assert.Null(site.Xml("GetLeave.ashx", site.Ticket, "publish", "false", "sz", "100").SelectSingleNode($"//p[.='{hidden}']"));
		}

		[Fact]
		public void TaskQueueIsSavedAtApplicationEndAndReadBackAtTheNextStart()
		{
			string id = site.PostTopic("Restarted", "");
			Assert.Equal("0", Comment(id, "abcd", "a", "", "before restart"));
			// Touching web.config's write time makes ASP.NET restart the application, and the
			// queue is saved to task.bin as the old one ends.
			File.SetLastWriteTime(site.Data("web.config"), DateTime.Now);
			Site.Eventually(() => File.Exists(site.Data("task.bin")));
			System.Threading.Thread.Sleep(1000); // a request while the old application unloads can hang on this host

			// Logs in again because Ticket signs with a key made fresh for each run of the
			// application, so the old cookie no longer authenticates.
			site.Login();
			Assert.Equal("0", Comment(id, "abcd", "a", "", "after restart"));
			Site.Eventually(() => site.XmlFile($"topic/{id}/1.xml").SelectNodes("html/body/a").Count == 2);
			// Both comments reach page 1, and task.bin is gone once the new application has read
			// it back.
			Assert.False(File.Exists(site.Data("task.bin")));
		}
	}
}
