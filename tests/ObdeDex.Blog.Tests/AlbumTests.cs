/*
 * Drives the blog's album, photo and upload handlers over HTTP and then checks the files and XML
 * they leave under the web root. Upload posts PNG bytes from Picture as a multipart form tagged
 * with a fresh uploadId. It then reads the outcome from UploadProgress.ashx under that same id, so
 * every upload check goes through the status XML rather than the POST's own response. Albums are
 * addressed by their position among album.xml's body children: AddAlbum reports that position, and
 * Album turns it back into a node, re-reading the file on each call.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Xml;
using Xunit;

namespace ObdeDex.Blog.Tests
{
	/// <summary>
	/// Sitting in xUnit's "site" collection, this class shares one Site object with the other
	/// classes there, and none of them run at the same time, so each test finds data that earlier
	/// tests left behind and looks up its own rows.
	/// </summary>
	[Collection("site")]
	public class AlbumTests
	{
		private readonly Site site;
		public AlbumTests(Site site) { this.site = site; }

		/// <summary>A PNG of random pixels: about 3 bytes a pixel.</summary>
		private static byte[] Picture(int width, int height)
		{
			using (Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb))
			using (MemoryStream stream = new MemoryStream())
			{
				BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, bitmap.PixelFormat);
				// Stride is the row width in bytes rounded up to a multiple of 4, so the buffer
				// covers padding too; for width 1000 it is 3000 × 1000 bytes.
				byte[] pixels = new byte[data.Stride * height];
				// The fixed seed gives the same bytes on every call of one size, and random pixels
				// barely compress, so the PNG stays near 3 bytes a pixel.
				new Random(1).NextBytes(pixels);
				Marshal.Copy(pixels, 0, data.Scan0, pixels.Length);
				bitmap.UnlockBits(data);
				bitmap.Save(stream, ImageFormat.Png);
				return stream.ToArray();
			}
		}

		private static Size SizeOf(string file)
		{
			// Image.FromFile keeps the file open until the image is disposed; the using block lets
			// later steps delete or overwrite the file.
			using (Image image = Image.FromFile(file))
			{
				return image.Size;
			}
		}

		private XmlDocument Upload(string uploadPath, string cookie, string album, params (string name, byte[] bytes)[] files)
		{
			// Any unused id will do; the same id later fetches this upload's status.
			string id = Guid.NewGuid().ToString("N");
			MultipartFormDataContent content = new MultipartFormDataContent();
			// The album field is sent even when null, as an empty string, so photo uploads carry
			// one too.
			content.Add(new StringContent(album ?? ""), "album");
			foreach (var file in files)
			{
				// Every file goes under the same field name "file", each keeping its own file
				// name.
				content.Add(new ByteArrayContent(file.bytes), "file", file.name);
			}
			// The POST's response is ignored; success or failure is judged only from the status
			// XML fetched next under the same id.
			site.Send(new HttpRequestMessage(HttpMethod.Post, $"http://127.0.0.1:{site.Port}/Upload.ashx?uploadId={id}&uploadPath={uploadPath}") { Content = content }, cookie);
			return site.Xml("UploadProgress.ashx", null, "uploadId", id);
		}

		private XmlNode Albums() => site.XmlFile("album.xml").SelectSingleNode("html/body");

		/// <summary>Adds an album as the owner; its index in album.xml.</summary>
		private string AddAlbum(string name)
		{
			Assert.Equal("", site.Owner("SetAlbum.ashx", "active", "0", "name", name));
			// Takes the new album to be appended as the body's last child, so its index is the
			// child count minus one.
			return (Albums().ChildNodes.Count - 1).ToString();
		}

		private XmlNode Album(string idx) => Albums().ChildNodes[int.Parse(idx)];

		[Fact]
		public void UploadedAlbumPhotosAreSavedThumbedAndListed()
		{
			string idx = AddAlbum("Uploads");
			byte[] big = Picture(1000, 1000);
			// About 3,000,000 bytes, so the first file really is a multi-megabyte upload.
			Assert.True(big.Length > 2000000);
			XmlDocument progress = Upload("album", site.Ticket, idx, ("big one.png", big), ("small.png", Picture(400, 300)));

			Assert.Equal("Completed", progress.SelectSingleNode("root/@st").Value);
			// Once finished, the root's fs and up attributes carry the same value.
			Assert.Equal(progress.SelectSingleNode("root/@fs").Value, progress.SelectSingleNode("root/@up").Value);
			// Saved names come back in posting order under "/album/", with the space in "big
			// one.png" kept.
			Assert.Equal(new[] { "/album/big one.png", "/album/small.png" }, progress.SelectNodes("root/file/@name").Cast<XmlNode>().Select(n => n.Value));
			// The first file node's size is the uploaded byte count.
			Assert.Equal(big.Length.ToString(), progress.SelectSingleNode("root/file/@size").Value);
			Assert.Equal(DateTime.Now.ToString("yyyy-MM-dd"), progress.SelectSingleNode("root/file/@date").Value);

			// Thumbnails come out 200×150 whatever the source's shape: the square 1000×1000
			// picture and the 400×300 one alike.
			Assert.Equal(new Size(200, 150), SizeOf(site.Data("album/Thumb/big one.png")));
			Assert.Equal(new Size(200, 150), SizeOf(site.Data("album/Thumb/small.png")));
			// Photo sources are URL-encoded (the space becomes %20), and the alt text is the file
			// name without its extension.
			Assert.Equal(new[] { "big%20one.png", "small.png" }, Album(idx).SelectNodes("img/@src").Cast<XmlNode>().Select(n => n.Value));
			Assert.Equal("big one", Album(idx).SelectSingleNode("img/@alt").Value);
		}

		[Fact]
		public void UploadProgressReportsErrors()
		{
			// A non-image is refused with st "ERROR" and an error saying the file type is not
			// allowed, and nothing is saved.
			XmlNode notImage = Upload("album", site.Ticket, "0", ("notes.txt", new byte[] { 1, 2, 3 })).SelectSingleNode("root");
			Assert.Equal(new[] { "ERROR", "不允许上传的文件类型！" }, new[] { notImage.Attributes["st"].Value, notImage.Attributes["er"].Value });
			Assert.False(File.Exists(site.Data("album/notes.txt")));

			// With no cookie, the upload fails authentication and leaves no file.
			Assert.Equal("身份验证失败，请重新登录！", Upload("album", null, "0", ("anon.png", Picture(40, 30))).SelectSingleNode("root/@er").Value);
			Assert.False(File.Exists(site.Data("album/anon.png")));

			// 11 × 1024 × 1024 = 11,534,336 bytes is reported as too large, and no file is
			// written.
			Assert.Equal("上传的文件太大！", Upload("album", site.Ticket, "0", ("huge.png", new byte[11 * 1024 * 1024])).SelectSingleNode("root/@er").Value);
			Assert.False(File.Exists(site.Data("album/huge.png")));
		}

		[Fact]
		public void OwnerPhotoIsScaledAndRecorded()
		{
			// Seeds the photo folder with an old file so the test shows that an owner photo upload
			// leaves only the new one.
			Directory.CreateDirectory(site.Data("photo"));
			File.WriteAllText(site.Data("photo/old.png"), "old");
			Assert.Equal("Completed", Upload("photo", site.Ticket, null, ("face.png", Picture(800, 400))).SelectSingleNode("root/@st").Value);
			Assert.Equal(new[] { "face.png" }, Directory.GetFiles(site.Data("photo")).Select(Path.GetFileName));
			// 800×400 becomes 200×100: the width is brought to 200 with the aspect kept, unlike
			// the fixed album thumbnails.
			Assert.Equal(new Size(200, 100), SizeOf(site.Data("photo/face.png")));
			Assert.Equal("photo/face.png", site.XmlFile("main.xml").DocumentElement.GetAttribute("photo"));
		}

		[Fact]
		public void OwnerManagesAlbumsAndPhotos()
		{
			// SetAlbum without the owner's ticket answers with an authentication-failed alert.
			Assert.Contains("alert('身份验证失败", site.Get("SetAlbum.ashx", null, "active", "0", "name", "x"));
			string idx = AddAlbum("Holiday"), to = AddAlbum("Other");
			string id = Album(idx).Attributes["id"].Value;
			// The album's comment page is titled with the album name plus the site suffix.
			Assert.Equal("Holiday - Powered By X3BLOG", site.Xml($"album/comment/{id}/").SelectSingleNode("html/head/title").InnerText);
			// All four pictures have identical bytes because of Picture's fixed seed; only their
			// names tell them apart.
			Upload("album", site.Ticket, idx, ("h1.png", Picture(40, 30)), ("h2.png", Picture(40, 30)), ("h3.png", Picture(40, 30)), ("h4.png", Picture(40, 30)));

			// As used here, active 1 renames the album, 3 sets the cover's photo index and 6
			// renames a photo's alt text.
			site.Owner("SetAlbum.ashx", "active", "1", "idx", idx, "name", "Summer");
			site.Owner("SetAlbum.ashx", "active", "3", "idx", idx, "cover", "1");
			site.Owner("SetAlbum.ashx", "active", "6", "idx", idx, "photo", "0", "name", "Beach");
			Assert.Equal(new[] { "Summer", "1", "Beach" }, new[] { Album(idx).Attributes["name"].Value, Album(idx).Attributes["cover"].Value, Album(idx).SelectSingleNode("img/@alt").Value });

			// Active 4 deletes photo indexes 1 and 2 of h1..h4, so h2 and h3 go, h1 and h4 stay,
			// the cover at 1 falls back to 0, and both the files and their thumbnails are removed.
			site.Owner("SetAlbum.ashx", "active", "4", "idx", idx, "photo", "1,2");
			Assert.Equal(new[] { "h1.png", "h4.png" }, Album(idx).SelectNodes("img/@src").Cast<XmlNode>().Select(n => n.Value));
			Assert.Equal("0", Album(idx).Attributes["cover"].Value);
			Assert.False(File.Exists(site.Data("album/h2.png")) || File.Exists(site.Data("album/Thumb/h2.png")) || File.Exists(site.Data("album/Thumb/h3.png")));

			// Active 5 moves photo 1, now h4, into the album at index to.
			site.Owner("SetAlbum.ashx", "active", "5", "idx", idx, "to", to, "photo", "1");
			Assert.Equal("h4.png", Album(to).SelectSingleNode("img/@src").Value);

			// Counts the first album's photos before the delete, to show what it gains.
			int first = Albums().FirstChild.ChildNodes.Count;
			// Active 2 deletes the album at to; its remaining photo h4 ends up last in the first
			// album.
			site.Owner("SetAlbum.ashx", "active", "2", "idx", to);
			Assert.Equal("h4.png", Albums().FirstChild.LastChild.Attributes["src"].Value);
			Assert.Equal(first + 1, Albums().FirstChild.ChildNodes.Count);
		}

		[Fact]
		public void AlbumStatCountsViewsAndCommentsArePagedAndDeleted()
		{
			string id = Album(AddAlbum("Commented")).Attributes["id"].Value;
			// Each AlbumStat request counts a view: the first read shows 0, the second 1.
			Assert.Equal("0", site.Xml("AlbumStat.ashx?id=" + id).SelectSingleNode("root/row/@views").Value);
			Assert.Equal("1", site.Xml("AlbumStat.ashx?id=" + id).SelectSingleNode("root/row/@views").Value);

			// The Site.Code cookie pairs with crcode: "abce" does not match and gives "3", while
			// "abcd" gives "0".
			string cookie = Site.Code("comment", "abcd");
			Assert.Equal("3", site.Get("PostAlbumComment.ashx", cookie, "id", id, "crcode", "abce", "sign", "a", "site", "", "content", "wrong"));
			// An empty sign is shown as the anonymous name 匿名 on the comment page.
			Assert.Equal("0", site.Get("PostAlbumComment.ashx", cookie, "id", id, "crcode", "abcd", "sign", "", "site", "https://x.example.com", "content", "lovely"));
			Assert.Equal("0", site.Get("PostAlbumComment.ashx", cookie, "id", id, "crcode", "abcd", "sign", "b", "site", "", "content", "second"));
			Assert.Equal("2", site.Xml("AlbumStat.ashx?id=" + id).SelectSingleNode("root/row/@comments").Value);

			// The comment pages are written later, so the test waits until both comments are on
			// page 1.
			Site.Eventually(() => site.XmlFile($"album/comment/{id}/1.xml").SelectNodes("html/body/a").Count == 2);
			Assert.Equal("1.xml", site.XmlFile($"album/comment/{id}/main.xml").SelectSingleNode("html/body/a/@href").Value);
			XmlNode first = site.XmlFile($"album/comment/{id}/1.xml").SelectSingleNode("html/body/a");
			Assert.Equal(new[] { "匿名", "https://x.example.com", "lovely" }, new[] { first.Attributes["name"].Value, first.Attributes["href"].Value, first.InnerText });

			Assert.Contains("alert('身份验证失败", site.Get("DeleteAlbumComment.ashx", null, "id", id, "page", "1", "idx", "0"));
			// Deleting keeps the comment's place: it gets deleted="1" and a fixed text saying the
			// owner removed it.
			site.Owner("DeleteAlbumComment.ashx", "id", id, "page", "1", "idx", "0");
			Site.Eventually(() => site.XmlFile($"album/comment/{id}/1.xml").SelectSingleNode("html/body/a[@deleted='1']").InnerText == "该评论已被博主删除");
		}

		[Fact]
		public void OwnerDeletesUploadedFilesUnderTheWebRootOnly()
		{
			File.WriteAllText(site.Data("album/todelete.png"), "x");
			// A uniquely named file in the web root's parent directory, one level above the files
			// the handler manages.
			string outside = Path.Combine(Path.GetDirectoryName(site.Root), Site.Unique("outside"));
			File.WriteAllText(outside, "x");

			Assert.Contains("alert('身份验证失败", site.Get("DeleteFile.ashx", null, "fn", "album/todelete.png"));
			Assert.True(File.Exists(site.Data("album/todelete.png")));
			// A name that climbs out of the web root with "../" is left untouched, while a name
			// inside it is deleted.
			site.Owner("DeleteFile.ashx", "fn", "../" + Path.GetFileName(outside));
			Assert.True(File.Exists(outside));
			File.Delete(outside);
			site.Owner("DeleteFile.ashx", "fn", "album/todelete.png");
			Assert.False(File.Exists(site.Data("album/todelete.png")));
		}
	}
}
