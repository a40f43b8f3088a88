// A small working replacement for the maker's library ObdeDex.AjaxUpload (not the original): HttpUploadModule and its types.
// A multipart POST whose query string carries uploadId has its files saved where the section's fileNameGenerator says,
// and its progress kept under that id.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Web;
using System.Xml;
using ObdeDex.AjaxUpload.Configuration;
using ObdeDex.AjaxUpload.Providers;

namespace ObdeDex.AjaxUpload
{
	public enum UploadState
	{
		ReceivingData,
		Completed,
		Error,
		ExceededMaxSize
	}

	/// <summary>
	/// The progress of one upload.
	/// </summary>
	public class UploadStatus
	{
		private ArrayList savedFileNames = new ArrayList();

		public long ContentLength { get; internal set; }
		public long Position { get; internal set; }
		public UploadState State { get; internal set; }
		public string Description { get; internal set; }

		/// <summary>
		/// The saved files, relative to the section's location.
		/// </summary>
		public ArrayList GetSavedFileNames()
		{
			return savedFileNames;
		}
	}

	public class UploadedFile
	{
		public FileUploadLocation Location { get; internal set; }
	}

	public class UploadedFileCollection : List<UploadedFile>
	{
	}

	public class HttpUploadModule : IHttpModule
	{
		private static readonly Dictionary<string, UploadStatus> statuses = new Dictionary<string, UploadStatus>();
		private static readonly object filesKey = new object();

		public void Init(HttpApplication app)
		{
			app.BeginRequest += new EventHandler(OnBeginRequest);
		}

		public void Dispose()
		{
		}

		private void OnBeginRequest(object sender, EventArgs e)
		{
			HttpRequest request = ((HttpApplication)sender).Request;
			string id = request.QueryString["uploadId"];
			if (string.IsNullOrEmpty(id) || request.HttpMethod != "POST" || !request.ContentType.StartsWith("multipart/form-data", StringComparison.OrdinalIgnoreCase))
			{
				return;
			}

			UploadLocationProviderConfiguration config = (UploadLocationProviderConfiguration)ConfigurationManager.GetSection("ajaxUpload/uploadSettings");
			UploadStatus status = new UploadStatus();
			status.ContentLength = request.ContentLength;
			lock (statuses)
			{
				statuses[id] = status;
			}
			if (request.ContentLength > long.Parse(config.CustomSettings["maxRequestLength"]))
			{
				status.State = UploadState.ExceededMaxSize;
				return;
			}

			UploadedFileCollection files = new UploadedFileCollection();
			HttpContext.Current.Items[filesKey] = files;
			try
			{
				HttpFileCollection posted = request.Files;
				status.Position = status.ContentLength;
				ICustomFileNameGenerator generator = (ICustomFileNameGenerator)Activator.CreateInstance(Type.GetType(config.CustomSettings["fileNameGenerator"], true));
				string root = Path.GetFullPath(Path.Combine(HttpRuntime.AppDomainAppPath, config.CustomSettings["location"].TrimStart('/')));
				for (int i = 0; i < posted.Count; i++)
				{
					HttpPostedFile file = posted[i];
					if (string.IsNullOrEmpty(file.FileName))
					{
						continue;
					}
					string fileName = generator.GenerateFileName(Path.GetFileName(file.FileName.Replace('\\', '/')));
					file.SaveAs(fileName);
					files.Add(new UploadedFile { Location = new FileUploadLocation(fileName) });
					string full = Path.GetFullPath(fileName);
					status.GetSavedFileNames().Add(full.StartsWith(root) ? full.Substring(root.Length) : full);
				}
				status.State = UploadState.Completed;
			}
			catch (Exception ex)
			{
				status.Description = ex.Message;
				status.State = UploadState.Error;
			}
		}

		/// <summary>
		/// The files that the current request uploaded.
		/// </summary>
		public static UploadedFileCollection GetUploadedFiles()
		{
			return (UploadedFileCollection)HttpContext.Current.Items[filesKey] ?? new UploadedFileCollection();
		}

		public static UploadStatus GetUploadStatus(string id)
		{
			lock (statuses)
			{
				UploadStatus status;
				return id != null && statuses.TryGetValue(id, out status) ? status : null;
			}
		}

		public static void RemoveFrom(string id)
		{
			lock (statuses)
			{
				statuses.Remove(id);
			}
		}
	}
}

namespace ObdeDex.AjaxUpload.Providers
{
	/// <summary>
	/// Names the file that an upload is saved as.
	/// </summary>
	public interface ICustomFileNameGenerator
	{
		string GenerateFileName(string filename);
	}

	public class FileUploadLocation
	{
		public FileUploadLocation(string fileName)
		{
			FileName = fileName;
		}

		public string FileName { get; private set; }
	}
}

namespace ObdeDex.AjaxUpload.Configuration
{
	/// <summary>
	/// The section ajaxUpload/uploadSettings: its attributes are its CustomSettings
	/// (location, maxRequestLength in bytes, fileNameGenerator).
	/// </summary>
	public class UploadLocationProviderConfiguration : IConfigurationSectionHandler
	{
		public NameValueCollection CustomSettings { get; private set; }

		public object Create(object parent, object configContext, XmlNode section)
		{
			UploadLocationProviderConfiguration config = new UploadLocationProviderConfiguration();
			config.CustomSettings = new NameValueCollection();
			foreach (XmlAttribute attribute in section.Attributes)
			{
				config.CustomSettings[attribute.Name] = attribute.Value;
			}
			return config;
		}
	}
}
