/*
 * Drives the topic handlers as the owner and checks each effect through other pages: the detail
 * row, tag counts, the generated topic page, the day index in store.xml, paged lists, search,
 * archive and RSS. Every class shares one site and its data, so tags and sort numbers are made
 * unique per test to keep counts exact. Topic ids come from PostTopic reading the newest row,
 * which is why posts are made one at a time.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Web;
using System.Xml;
using Xunit;

namespace ObdeDex.Blog.Tests
{
	[Collection("site")]
	public class TopicTests
	{
		private readonly Site site;
		public TopicTests(Site site) { this.site = site; }

		/// <summary>
		/// A tag's count is the id attribute of its link, or null when the tag is not listed.
		/// </summary>
		private string TagCount(string tag) => site.Xml("GetTags.ashx").SelectSingleNode($"//a[.='{tag}']/@id")?.Value;

		[Fact]
		public void PostMakesTheRowTagsTopicFileAndStore()
		{
			string a = Site.Unique("a"), b = Site.Unique("b");
			// The content holds "]]>", the sequence that ends a CDATA section, and the topic page
			// must still give it back whole as text.
			string id = site.PostTopic("Posted topic", a + ", " + b, content: "<p>a[b[0]]>c</p>");

			XmlDocument detail = site.Xml("TopicDetail.ashx", null, "topic", id);
			Assert.Equal("Posted topic", detail.SelectSingleNode("root/row/@title").Value);
			Assert.Equal("1", TagCount(a));
			Assert.Equal("1", TagCount(b));
			string tagHref = site.Xml("GetTags.ashx").SelectSingleNode($"//a[.='{a}']/@href").Value;

			XmlDocument main = site.Xml("topic/" + id + "/");
			Assert.Equal("Posted topic", main.SelectSingleNode("html/head/title").InnerText);
			// The topic page sits two levels down at topic/id/, so its tag links carry a "../../"
			// prefix.
			Assert.Equal("../../" + tagHref, main.SelectSingleNode($"html/body/a[.='{a}']/@href").Value);
			Assert.Equal("<p>a[b[0]]>c</p>", main.SelectSingleNode("html/body/p").InnerText);

			XmlElement month = (XmlElement)site.XmlFile("store.xml").SelectSingleNode($"//a[@id='{DateTime.Now.Year}' and @name='{DateTime.Now.Month}']");
			// The index attribute has one character per day of the month: day 5 is at position 4,
			// and '1' marks a day with a topic.
			Assert.Equal('1', month.GetAttribute("index")[DateTime.Now.Day - 1]);
		}

		[Fact]
		public void PostNeedsATitleAndTheTicket()
		{
			string Topics() => site.Xml("Stat.ashx").SelectSingleNode("stat/row[@field='topic']").InnerText;
			string before = Topics();
			Assert.Contains("alert('请输入主题标题！')", site.Owner("PostTopic.ashx", "title", " ", "content", "x", "tags", "", "summary", ""));
			Assert.Contains("alert('身份验证失败", site.Get("PostTopic.ashx", null, "title", "t", "content", "x", "tags", "", "summary", ""));
			Assert.Equal(before, Topics());
		}

		[Fact]
		public void TrackbackPingReachesTheTarget()
		{
			HttpListener listener = null;
			int port = 0;
			for (int i = 0; listener == null; i++)
			{
				// Picks ports from 40000 to 59999 until the listener binds to one.
				port = new Random().Next(40000, 60000);
				listener = new HttpListener();
				listener.Prefixes.Add($"http://127.0.0.1:{port}/");
				try { listener.Start(); }
				catch (HttpListenerException) { listener = null; }
			}
			string summary = new string('x', 300);
			// each ping's connection to the receiver is let go, so the third one gets through too
			for (int n = 1; n <= 3; n++)
			{
				var received = listener.GetContextAsync();
				// The post runs on its own task because its answer is awaited only after the ping
				// has been received and answered.
				var post = System.Threading.Tasks.Task.Run(() => site.PostTopic("Pinged", "", summary: summary, quote: $"http://127.0.0.1:{port}/tb"));

				Assert.True(received.Wait(20000), "ping " + n + " arrives");
				HttpListenerContext context = received.Result;
				NameValueCollection form = HttpUtility.ParseQueryString(new System.IO.StreamReader(context.Request.InputStream).ReadToEnd());
				context.Response.Close();
				Assert.True(post.Wait(20000), "post " + n + " answers");
				string id = post.Result;

				Assert.Equal("POST", context.Request.HttpMethod);
				// The ping's url is the new topic's address on the site's port.
				Assert.Equal($"http://127.0.0.1:{site.Port}/topic/{id}/", form["url"]);
				Assert.Equal("Pinged", form["title"]);
				Assert.Equal("admin", form["blog_name"]);
				// The 300-character summary is cut to 252 characters plus "...", 255 in all.
				Assert.Equal(255, form["excerpt"].Length);
				Assert.EndsWith("...", form["excerpt"]);
			}
			listener.Stop();
		}

		[Fact]
		public void EditRewritesTheTopicAndRecountsTags()
		{
			string a = Site.Unique("a"), b = Site.Unique("b"), c = Site.Unique("c");
			string id = site.PostTopic("Before edit", a + " " + b);
			// The tags move from a and b to b and c. With an empty summary, the summary is taken
			// from the content's text.
			Assert.Equal("", site.Owner("EditTopic.ashx", "topic", id, "title", "After edit", "content", "<p>New ]]> text</p>", "tags", b + " " + c, "summary", "", "public", "true", "publiced", "true", "quote", ""));

			XmlDocument detail = site.Xml("TopicDetail.ashx", null, "topic", id);
			Assert.Equal("After edit", detail.SelectSingleNode("root/row/@title").Value);
			Assert.Equal("New ]]> text", detail.SelectSingleNode("root/row/@summary").Value);
			Assert.Equal("After edit", site.Xml("topic/" + id + "/").SelectSingleNode("html/head/title").InnerText);
			// The feed writes spaces as literal "&nbsp;" text, which is turned back into spaces
			// for the comparison.
			Assert.Equal("New ]]> text", site.Xml("Rss.ashx").SelectSingleNode($"//item[link='http://127.0.0.1:{site.Port}/topic/{id}/']/description").InnerText.Replace("&nbsp;", " "));
			// a drops to 0 and c rises to 1; b, kept across the edit, stays at 1.
			Assert.Equal(new[] { "0", "1", "1" }, new[] { TagCount(a), TagCount(b), TagCount(c) });
		}

		[Fact]
		public void DeleteRemovesTheRowAndDropsTagCounts()
		{
			string a = Site.Unique("a");
			string id = site.PostTopic("To delete", a);
			Assert.Contains("alert('身份验证失败", site.Get("DeleteTopic.ashx", null, "topic", id));
			Assert.Equal("1", TagCount(a));

			Assert.Equal("", site.Owner("DeleteTopic.ashx", "topic", id));
			Assert.Null(site.Xml("TopicDetail.ashx", null, "topic", id).SelectSingleNode("root/row"));
			// The tag stays listed after its last topic goes, with a count of 0.
			Assert.Equal("0", TagCount(a));
		}

		[Fact]
		public void ListsPageAndAFullLastPageComesBackWhole()
		{
			// A random sort number and a unique tag keep these 25 topics apart from every other
			// test's topics.
			string sort = new Random().Next(1000, 100000).ToString(), tag = Site.Unique("p");
			for (int i = 0; i < 25; i++)
			{
				site.PostTopic("Paged " + i, tag, sort);
			}
			// The href has the form "tag/17.aspx", and splitting on '/' and '.' gives "tag", "17",
			// "aspx", so element 1 is the id.
			string tagId = site.Xml("GetTags.ashx").SelectSingleNode($"//a[.='{tag}']/@href").Value.Split('/', '.')[1];

			// With newest first, page 3 of size 10 holds the 21st to 25th newest, "Paged 4" down
			// to "Paged 0"; c is the total, 25.
			XmlDocument list = site.Xml("GetTopicList.ashx", null, "p", "3", "sz", "10", "s", sort);
			Assert.Equal("25", list.SelectSingleNode("root/@c").Value);
			Assert.Equal(5, list.SelectNodes("root/row").Count);
			Assert.Equal("Paged 4", list.SelectSingleNode("root/row/@title").Value);

			Assert.Equal(25, site.Xml("GetTopicList.ashx", null, "p", "1", "sz", "25", "s", sort).SelectNodes("root/row").Count);
			Assert.Equal(25, site.Xml("tag/" + tagId + ".aspx").SelectNodes("html/body/p/p").Count);
			XmlDocument bySort = site.Xml("sort/" + sort + ".aspx");
			Assert.Equal(25, bySort.SelectNodes("html/body/p/p").Count);
			Assert.Equal("Paged 24", bySort.SelectSingleNode("html/body/p/p/a").InnerText);

			XmlDocument all = site.Xml("sort/0.aspx");
			// The sort 0 page shows the count of all topics in its second paragraph, which must
			// match the figure from Stat.ashx.
			Assert.Equal(site.Xml("Stat.ashx").SelectSingleNode("stat/row[@field='topic']").InnerText, all.SelectSingleNode("html/body/p[2]").InnerText);
		}

		[Fact]
		public void SearchCountsHitsAndCutsLongTextRoundTheWord()
		{
			string word = Site.Unique("w");
			site.PostTopic("Short " + word, "", summary: "a short summary");
			// The word follows a period after 100 a's, so the cut starts right after that period.
			site.PostTopic("Long one", "", summary: new string('a', 100) + "." + " " + word + " " + new string('b', 300));

			XmlDocument hits = site.Xml("Search.ashx?wd=" + word);
			Assert.Equal("2", hits.SelectSingleNode("html/body/@count").Value);
			string cut = hits.SelectSingleNode("html/body/p[1]/p").InnerText;
			// The expected start is one space, the word, one space and "bbb", which is word.Length
			// + 5 characters.
			Assert.Equal(" " + word + " bbb", cut.Substring(0, word.Length + 5));
			// 253 characters of text plus "..." make 256.
			Assert.Equal(256, cut.Length);
			Assert.EndsWith("...", cut);
			// The short summary comes back whole and lists second because it was posted first.
			Assert.Equal("a short summary", hits.SelectSingleNode("html/body/p[2]/p").InnerText);
		}

		[Fact]
		public void ArchiveListsTheMonthThroughTheRewrittenPathAndDPicksADay()
		{
			string id = site.PostTopic("Archived", "");
			DateTime now = DateTime.Now;
			string href = $"http://127.0.0.1:{site.Port}/topic/{id}/";
			Assert.NotNull(site.Xml($"store/{now.Year}/{now.Month}.aspx").SelectSingleNode($"html/body/p/a[@href='{href}']"));
			Assert.NotNull(site.Xml($"GetStoreTopic.ashx?y={now.Year}&m={now.Month}&d={now.Day}").SelectSingleNode($"html/body/p/a[@href='{href}']"));
			// day % 28 + 1 is never today: 5 gives 6, 28 gives 1 and 31 gives 4. That other day
			// has none of today's topics.
			Assert.Null(site.Xml($"GetStoreTopic.ashx?y={now.Year}&m={now.Month}&d={now.Day % 28 + 1}").SelectSingleNode("html/body/p"));
			// host.xml records the site's address with the test port.
			Assert.Contains($"<host>http://127.0.0.1:{site.Port}/</host>", site.Get("host.xml"));
		}

		[Fact]
		public void RssHasTheChannelAndAnItemPerTopic()
		{
			string id = site.PostTopic("In the feed", "");
			XmlDocument rss = site.Xml("Rss.ashx");
			Assert.Equal("X3BLOG", rss.SelectSingleNode("rss/channel/title").InnerText);
			// The first item is the topic just posted, because the feed lists newest first.
			XmlNode item = rss.SelectSingleNode("rss/channel/item");
			Assert.Equal("In the feed", item.SelectSingleNode("title").InnerText);
			Assert.Equal($"http://127.0.0.1:{site.Port}/topic/{id}/", item.SelectSingleNode("link").InnerText);
		}
	}
}
