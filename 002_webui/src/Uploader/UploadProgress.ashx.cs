/*
 * Reports upload progress as XML for the upload id posted in "uploadId". The root element gets st
 * plus either an error text in er or the total size fs and the bytes received up. The status is
 * removed once an upload ends in an error, exceeds the maximum size or completes, and a completed
 * upload also lists each saved file with its name, size and date. An unknown id yields an empty
 * root.
 */
using System;
using System.Web;
using System.IO;
using System.Xml;
using System.Configuration;
using ObdeDex.AjaxUpload;
using ObdeDex.AjaxUpload.Configuration;
using ObdeDex.Component;

namespace ObdeDex.Blog.Uploader
{
	/// <summary>
	/// Summary description for UploadProgressHandler.
	/// </summary>
	public class UploadProgressHandler : IHttpHandler
	{
		public void ProcessRequest(HttpContext context)
		{
			string guid = context.Request.Form["uploadId"];
			context.Response.ContentType = "text/xml";

			XmlTextWriter writer = new XmlTextWriter(context.Response.OutputStream, context.Response.ContentEncoding);
			writer.WriteStartDocument();
			writer.WriteStartElement("root");

			UploadStatus status = HttpUploadModule.GetUploadStatus(guid);
			if (status != null)
			{
				if (status.State == UploadState.Error)
				{
					writer.WriteAttributeString("st", "ERROR");
					writer.WriteAttributeString("er", status.Description);		
					// After the status is removed, a later poll with this id gets an empty root.
					HttpUploadModule.RemoveFrom(guid);
				}
				else if (status.State == UploadState.ExceededMaxSize)
				{
					writer.WriteAttributeString("st", "ERROR");
					writer.WriteAttributeString("er", StringResource.GetField("filelengthtoolong"));
					HttpUploadModule.RemoveFrom(guid);
				}
				else
				{
					writer.WriteAttributeString("st", status.State.ToString());
					writer.WriteAttributeString("fs", status.ContentLength.ToString());
					writer.WriteAttributeString("up", status.Position.ToString());
				}
				
				// Checked after the attributes above, so a completed reply carries st, fs and up
				// as well as the file children.
				if (status.State == UploadState.Completed)
				{
					UploadLocationProviderConfiguration config = (UploadLocationProviderConfiguration)ConfigurationManager.GetSection("ajaxUpload/uploadSettings");
					string location = config.CustomSettings["location"];
					
					System.Collections.ArrayList savedFileNames = status.GetSavedFileNames();
					string dateformat = StringResource.GetField("dateformat");
					for (int i = 0; i < savedFileNames.Count; i++)
					{
						writer.WriteStartElement("file");
						
						// Example: location "/upload/" and saved name "a.jpg" give
						// "/upload/a.jpg". After the leading slash is trimmed, the file is looked
						// up at the application root plus "upload/a.jpg".
						string tempFilePath = location + savedFileNames[i].ToString();
						FileInfo fileInfo = new FileInfo(AppPath.PhysicalPath + tempFilePath.TrimStart('/','\\'));
						
						writer.WriteAttributeString("name", tempFilePath.Replace("\\","/"));
						writer.WriteAttributeString("size", fileInfo.Length.ToString());
						// The date written is the file's last access time, in the "dateformat"
						// resource format.
						writer.WriteAttributeString("date", fileInfo.LastAccessTime.ToString(dateformat));
					 
						writer.WriteEndElement();
					}
				
					HttpUploadModule.RemoveFrom(guid);
				}
				
			}
			
			writer.WriteEndElement();
			writer.WriteEndDocument();
			writer.Flush();
		}

		public bool IsReusable
		{
			get
			{
				return true;
			}
		}
	}
}
