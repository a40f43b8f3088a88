/*
 * Processes files received by the AjaxUpload module, according to the "uploadPath" query value.
 * For "album", each file gets a 200×150 cropped thumbnail in a Thumb subfolder and an img entry in
 * album.xml under the posted album index. For "photo", only the first file is used: it is scaled
 * to 200 pixels wide in place, every other file in its folder is deleted, and its name is stored
 * as the head photo.
 */
using System;
using System.IO;
using System.Web;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Drawing;
using System.Xml;
using ObdeDex.AjaxUpload;

namespace ObdeDex.Blog.Uploader
{
    public class UploadHandler : IHttpHandler
    {
        private const int THUMB_WIDTH = 200;
        private const int THUMB_HEIGHT = 150;
        private const int FACE_MAX_WIDTH = 200;

        public bool IsReusable
        {
            get { return true; }
        }

        #region  UploadPhotoHandler
        /// <summary>
        /// Only the file name, not the path, is stored through Updater.HeadInfo.
        /// </summary>
        private void UpdatePhoto(string photo)
        {
            Updater.HeadInfo head = new Updater.HeadInfo();
            head.SetPhoto(Path.GetFileName(photo));
            head.Dispose();
        }
        #endregion


        #region UploadAlbumHandler
        /// <summary>
        /// album.xml is looked up in the parent of the first photo's folder, and that one file
        /// receives the entries for the whole batch.
        /// </summary>
        private void UpdateAlbum(string[] photos,string album)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(Path.GetDirectoryName(photos[0]));
            string configPath = Path.Combine(dirInfo.Parent.FullName, "album.xml");
            XmlDocument doc = new XmlDocument();
            doc.Load(configPath);
            XmlNode albumNode = doc.DocumentElement.SelectSingleNode("body");
            // The album value picks a child of body by position. An index past the end gives null
            // and falls back to the first album, while a non-numeric value makes int.Parse throw.
            XmlNode node = albumNode.ChildNodes[int.Parse(album)];
            if (node == null)
                node = albumNode.ChildNodes[0];
            for (int i = 0; i < photos.Length; i++)
            {
                string photo=Path.GetFileName(photos[i]);
                XmlElement element = doc.CreateElement("img");
                // UrlEncode writes spaces as +, which is swapped for %20 so the src works as a
                // path segment.
                element.SetAttribute("src", HttpUtility.UrlEncode(photo).Replace("+","%20"));
                element.SetAttribute("alt",Path.GetFileNameWithoutExtension(photo));
                node.AppendChild(element);
            }
            doc.Save(configPath);
        }
        #endregion


        #region  Utility methods
        private void Thumb(string fullName, string thumbFolder, int width)
        {
            Thumb(fullName, thumbFolder, width, 0);
        }

        /// <summary>
        /// With a height, the image is scaled to cover the box and then center-cropped. An 800×400
        /// source for 200×150 has ratio 2 &gt; 1.33, so it is scaled to 300×150 and cropped from x
        /// = 50 to 200×150. With height 0 only the width is fixed, so 800×400 at width 200 becomes
        /// 200×100. The output keeps the source format and file name in thumbFolder.
        /// </summary>
        private void Thumb(string fullName, string thumbFolder, int width, int height)
        {
            string newpath=Path.Combine(Path.GetDirectoryName(fullName), thumbFolder);
            if(!Directory.Exists(newpath))
                Directory.CreateDirectory(newpath);
            Image image = Image.FromFile(fullName);
            Image img;
            ImageFormat imgfmt = image.RawFormat;
            int mw = width, mh = height;

            float scale = (float)image.Width / (float)image.Height;

            if (height > 0)
            {
                if (scale > (float)mw / (float)mh)
                    mw = (int)Math.Round(mh * scale);
                else
                    mh = (int)Math.Round(mw / scale);
                img = image.GetThumbnailImage(mw, mh, null, IntPtr.Zero);
                // The source is disposed before saving, which releases the file lock
                // Image.FromFile holds and lets the photo case overwrite the original.
                image.Dispose();
                Bitmap bmp1 = new Bitmap(img);
                Rectangle destRect = new Rectangle((mw - width) / 2, (mh - height) / 2, width, height);
                Bitmap bmp2 = bmp1.Clone(destRect, bmp1.PixelFormat);
                bmp1.Dispose();
                bmp2.Save(Path.Combine(newpath,Path.GetFileName(fullName)), imgfmt);
                bmp2.Dispose();
            }
            else
            {
                mh = (int)Math.Round(mw / scale);
                img = image.GetThumbnailImage(mw, mh, null, IntPtr.Zero);
                image.Dispose();
                img.Save(Path.Combine(newpath, Path.GetFileName(fullName)), imgfmt);
            }

            img.Dispose();

        }

        /// <summary>
        /// Deletes every file in the folder except the named one, comparing names without regard to
        /// case, so one uploaded photo replaces all earlier ones.
        /// </summary>
        private void Mutex(string fileName)
        {
            string filter=Path.GetFileName(fileName);
            DirectoryInfo dirInfo = new DirectoryInfo(Path.GetDirectoryName(fileName));
            FileInfo[] file = dirInfo.GetFiles("*.*", System.IO.SearchOption.TopDirectoryOnly);
            IEnumerator ie = file.GetEnumerator();
            while (ie.MoveNext())
            {
                FileInfo fileInfo = (FileInfo)ie.Current;
                if(string.Compare(fileInfo.Name,filter,true)!=0)
                    fileInfo.Delete();
            }

        }

        private void Mutex(string fileName, string newName)
        {
            Mutex(fileName);
            File.Move(fileName, Path.Combine(Path.GetDirectoryName(fileName), newName + Path.GetExtension(fileName)));
        }


        #endregion

        public void ProcessRequest(HttpContext context)
        {
            string handlerType = context.Request.QueryString["uploadPath"];
            UploadedFileCollection collection =HttpUploadModule.GetUploadedFiles();
            // Nothing happens without an uploadPath value or with no uploaded files, and an
            // unknown value is ignored.
            if (!string.IsNullOrEmpty(handlerType) && collection.Count > 0)
            {
                if (string.Compare(handlerType, "album", true) == 0)
                {
                    string[] filesName = new string[collection.Count];
                    for (int i = 0; i < collection.Count; i++)
                    {
                        UploadedFile file = collection[i];
                        ObdeDex.AjaxUpload.Providers.FileUploadLocation location=(ObdeDex.AjaxUpload.Providers.FileUploadLocation)file.Location;
                        string fullName = location.FileName;
                        filesName[i] =  fullName;
                        Thumb(fullName, "Thumb", THUMB_WIDTH, THUMB_HEIGHT);
                    }
                    UpdateAlbum(filesName, context.Request.Form["album"]);
                }
                else if (string.Compare(handlerType, "photo", true) == 0)
                {
                    UploadedFile file = collection[0];
                    ObdeDex.AjaxUpload.Providers.FileUploadLocation location = (ObdeDex.AjaxUpload.Providers.FileUploadLocation)file.Location;
                    string fullName = location.FileName;
                    Thumb(fullName,string.Empty, FACE_MAX_WIDTH);
                    Mutex(fullName);
                    UpdatePhoto(fullName);
                }
            }
        }

    }
}
