/*
 * Turns an upload's file name into the physical path it is saved at, for authenticated users only.
 * It rewrites .jpeg to .jpg, applies the album and photo folder rules, and checks that the target
 * folder lies under the application root before creating it.
 */
using System;
using System.Text.RegularExpressions;
using System.Web;
using System.IO;
using ObdeDex.AjaxUpload.Providers;

namespace ObdeDex.Blog.Uploader
{
	public class FileNameGenerator : ICustomFileNameGenerator
	{
		#region ICustomFileNameGenerator 成员

		public string GenerateFileName(string filename)
		{
			Component.Security.Ticket ticket = ObdeDex.Component.Security.Ticket.Get("ticket");
			if (ticket != null && ticket.Authenticate())
			{
				//不准上传jpeg
				filename = Regex.Replace(filename, @"\.jpeg\s*$", ".jpg", RegexOptions.IgnoreCase);

				string uploadPath = HttpContext.Current.Request.QueryString["uploadPath"].Replace("../", "");

				// An uploadPath of "/photo/" becomes "photo/", which the case-insensitive compares
				// below then match.
				string requestPath = uploadPath.Trim('/') + "/";

				//相册处置
				if (string.Compare(requestPath, "album/", true) == 0 && filename.Length > 45)
				{
					// Album names longer than 45 characters are cut to 40 by StringCut, trailing
					// dots are dropped, and the extension is added back.
					string ext = Path.GetExtension(filename);
					filename = Component.Function.StringCut(filename, 40).TrimEnd('.') + ext;
				}

				Regex imgExt = new Regex(@"\.(jpg|gif|png|bmp)\s*$", RegexOptions.IgnoreCase);

				if (string.Compare(requestPath, "photo/", true) == 0 && !imgExt.IsMatch(filename))
				{
					throw new InvalidDataException(StringResource.GetField("invitedfiletype"));
				}

				if (string.Compare(requestPath, "album/", true) == 0 && !imgExt.IsMatch(filename))
				{
					throw new InvalidDataException(StringResource.GetField("invitedfiletype"));
				}

				string physicalPath = Path.Combine(AppPath.PhysicalPath, requestPath);
				// The combined folder must pass IsUnderFolder against the application root, or the
				// upload is refused with an exception.
				if (!DeleteFileHandler.IsUnderFolder(AppPath.PhysicalPath, physicalPath))
				{
					throw new HttpRequestValidationException(StringResource.GetField("unkownexception"));
				}
				if (!Directory.Exists(physicalPath))
				{
					Directory.CreateDirectory(physicalPath);
				}

				return physicalPath + filename;
			}
			else
			{
				throw new HttpRequestValidationException(StringResource.GetField("authfaild"));
			}
		}

		#endregion
	}
}
