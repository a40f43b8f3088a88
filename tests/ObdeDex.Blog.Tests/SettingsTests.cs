/*
 * Covers the owner's settings handlers for collections, friend links, sidebar modules, categories
 * and the theme: each test calls a handler with the owner's ticket and then reads the XML file it
 * rewrote. Most handlers choose their operation by an "active" number and address entries by their
 * position, so the tests take positions from the file before or after adding. Unique names keep
 * each run's entries apart from data that other tests in the shared fixture left behind.
 */
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace ObdeDex.Blog.Tests
{
	[Collection("site")]
	public class SettingsTests
	{
		private readonly Site site;
		public SettingsTests(Site site) { this.site = site; }

		/// <summary>
		/// The inner texts of the nodes an XPath selects in a site file, in document order.
		/// </summary>
		private string[] Texts(string file, string xpath) => site.XmlFile(file).SelectNodes(xpath).Cast<XmlNode>().Select(n => n.InnerText).ToArray();

		[Theory]
		[InlineData("SetCollection.ashx")]
		[InlineData("SetFriendLink.ashx")]
		[InlineData("SetModule.ashx")]
		[InlineData("SetSort.ashx")]
		public void SettingsNeedTheTicket(string handler)
		{
			// The parameters cover what any of the four handlers might read, and each one refuses
			// the request with an alert when no ticket is sent.
			Assert.Contains("alert('身份验证失败", site.Get(handler, null, "active", "0", "name", "x", "title", "x"));
		}

		[Fact]
		public void OwnerManagesCollectionsAndTheirItems()
		{
			string name = Site.Unique("c");
			// Adding a collection answers with the path of its own page, under "collection/".
			string href = site.Owner("SetCollection.ashx", "active", "0", "name", name);
			Assert.StartsWith("collection/", href);
			int idx = Texts("collection.xml", "html/body/a").ToList().IndexOf(name);
			// XPath positions start at 1, so the entry at list index idx is a[idx + 1].
			Assert.Equal(href, site.XmlFile("collection.xml").SelectSingleNode($"html/body/a[{idx + 1}]/@href").Value);

			site.Owner("SetCollection.ashx", "active", "1", "idx", idx.ToString(), "name", name + "x");
			Assert.Equal(name + "x", Texts("collection.xml", "html/body/a")[idx]);
			// Renaming changes both the list entry and the title of the collection's own page.
			Assert.Equal(name + "x", site.XmlFile(href).SelectSingleNode("html/head/title").InnerText);

			// Active 3 adds items, 4 edits item 0 and 5 deletes item 1, so one edited item
			// remains.
			site.Owner("SetCollection.ashx", "active", "3", "collection", href, "title", "One", "href", "http://one.example.com/", "describe", "first");
			site.Owner("SetCollection.ashx", "active", "3", "collection", href, "title", "Two", "href", "http://two.example.com/", "describe", "second");
			site.Owner("SetCollection.ashx", "active", "4", "collection", href, "item", "0", "title", "Uno", "href", "http://uno.example.com/", "describe", "primero");
			site.Owner("SetCollection.ashx", "active", "5", "collection", href, "item", "1");
			XmlNodeList items = site.XmlFile(href).SelectNodes("html/body/p");
			Assert.Equal(1, items.Count);
			Assert.Equal(new[] { "http://uno.example.com/", "Uno", "primero" }, new[] { items[0].SelectSingleNode("a/@href").Value, items[0].SelectSingleNode("a").InnerText, items[0].SelectSingleNode("p").InnerText });

			// Active 2 removes the list entry and deletes the collection's page file.
			site.Owner("SetCollection.ashx", "active", "2", "idx", idx.ToString());
			Assert.DoesNotContain(name + "x", Texts("collection.xml", "html/body/a"));
			Assert.False(File.Exists(site.Data(href)));
		}

		[Fact]
		public void OwnerManagesFriendLinks()
		{
			string a = Site.Unique("a"), b = Site.Unique("b");
			// With count links already present, a lands at index count and b at count + 1.
			int count = Texts("link.xml", "html/body/a").Length;
			site.Owner("SetFriendLink.ashx", "active", "0", "title", a, "href", "http://a.example.com/");
			site.Owner("SetFriendLink.ashx", "active", "0", "title", b, "href", "http://b.example.com/");
			site.Owner("SetFriendLink.ashx", "active", "1", "idx", count.ToString(), "title", a + "x", "href", "http://ax.example.com/");
			site.Owner("SetFriendLink.ashx", "active", "2", "idx", (count + 1).ToString());
			// The 1-based XPath position count + 1 is the 0-based index count, the edited first
			// link.
			XmlNode link = site.XmlFile("link.xml").SelectSingleNode($"html/body/a[{count + 1}]");
			Assert.Equal(new[] { a + "x", "http://ax.example.com/" }, new[] { link.InnerText, link.Attributes["href"].Value });
			Assert.DoesNotContain(b, Texts("link.xml", "html/body/a"));
		}

		private string[] Modules() => site.XmlFile("main.xml").SelectNodes("html/body/a").Cast<XmlElement>().Select(a => a.GetAttribute("title")).ToArray();

		[Fact]
		public void OwnerManagesSidebarModules()
		{
			string title = Site.Unique("m");
			// The body is filtered before it is stored: the onclick attribute and the script
			// element go, leaving "<b>hi</b>", which is kept as text.
			site.Owner("SetModule.ashx", "active", "0", "title", title, "display", "1", "position", "left", "body", "<b onclick=\"steal()\">hi</b><script>steal()</script>");
			// A new module is appended last, so its index is the length minus one.
			int idx = Modules().Length - 1;
			XmlElement custom = (XmlElement)site.XmlFile("main.xml").SelectNodes("html/body/a")[idx];
			Assert.Equal(new[] { "custom", title, "<b>hi</b>" }, new[] { custom.GetAttribute("id"), custom.GetAttribute("title"), custom.InnerText });

			site.Owner("SetModule.ashx", "active", "1", "idx", idx.ToString(), "title", title + "x", "display", "0", "position", "right", "body", "<i>new</i>");
			custom = (XmlElement)site.XmlFile("main.xml").SelectNodes("html/body/a")[idx];
			Assert.Equal(new[] { title + "x", "0", "right", "<i>new</i>" }, new[] { custom.GetAttribute("title"), custom.GetAttribute("display"), custom.GetAttribute("position"), custom.InnerText });

			// Active 3 moves the module up one place and active 4 moves it back down.
			site.Owner("SetModule.ashx", "active", "3", "idx", idx.ToString());
			Assert.Equal(title + "x", Modules()[idx - 1]);
			site.Owner("SetModule.ashx", "active", "4", "idx", (idx - 1).ToString());
			Assert.Equal(title + "x", Modules()[idx]);

			string[] before = Modules();
			// Deleting index 0 leaves the list unchanged, while deleting the custom module removes
			// it.
			site.Owner("SetModule.ashx", "active", "2", "idx", "0");
			Assert.Equal(before, Modules());
			site.Owner("SetModule.ashx", "active", "2", "idx", idx.ToString());
			Assert.DoesNotContain(title + "x", Modules());
		}

		[Fact]
		public void OwnerManagesCategoriesAndRemovingOneMovesItsTopics()
		{
			string name = Site.Unique("s");
			string[] ids = site.XmlFile("mysort.xml").SelectNodes("html/body/a/@id").Cast<XmlNode>().Select(n => n.Value).ToArray();
			// A new category's id is the last id plus one: after 5, it would be 6.
			string id = site.Owner("SetSort.ashx", "active", "0", "name", name);
			Assert.Equal((int.Parse(ids.Last()) + 1).ToString(), id);
			Assert.Equal($"sort/{id}.aspx", site.XmlFile("mysort.xml").SelectSingleNode($"html/body/a[@id='{id}']/@href").Value);

			site.Owner("SetSort.ashx", "active", "1", "sort", id, "name", name + "x");
			Assert.Equal(name + "x", site.XmlFile("mysort.xml").SelectSingleNode($"html/body/a[@id='{id}']").InnerText);

			string topic = site.PostTopic("Sorted", "", id);
			// Deleting a category moves its topics to category 1.
			site.Owner("SetSort.ashx", "active", "2", "sort", id);
			Assert.Null(site.XmlFile("mysort.xml").SelectSingleNode($"html/body/a[@id='{id}']"));
			Assert.Equal("1", site.Xml("TopicDetail.ashx", null, "topic", topic).SelectSingleNode("root/row/@sort").Value);

			// Deleting category 1 is refused, and it stays in the list.
			site.Owner("SetSort.ashx", "active", "2", "sort", "1");
			Assert.NotNull(site.XmlFile("mysort.xml").SelectSingleNode("html/body/a[@id='1']"));
		}

		[Fact]
		public void OwnerSetsTheTheme()
		{
			site.Owner("SetTheme.ashx", "theme", "autumn", "skin", "red");
			XmlDocument main = site.XmlFile("main.xml");
			// The stylesheet processing instruction is main.xml's second node and points at the
			// chosen theme's main.xsl; the theme and skin also land on the root element.
			Assert.Equal("type=\"text/xsl\" href=\"ui/theme/autumn/main.xsl\"", ((XmlProcessingInstruction)main.FirstChild.NextSibling).Value);
			Assert.Equal(new[] { "autumn", "red" }, new[] { main.DocumentElement.GetAttribute("theme"), main.DocumentElement.GetAttribute("skin") });
		}
	}
}
