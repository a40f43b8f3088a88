/*
 * Loads main.xml from the application's physical path when constructed and saves it back to that
 * file on Dispose. Subclasses such as Theme edit UserDocument in between.
 */
using System;
using System.Web;
using System.Xml;
using System.IO;

namespace ObdeDex.Blog.Updater
{
    public abstract class Information : IDisposable
    {
        protected XmlDocument UserDocument = new XmlDocument();
        private string userPath;
        public Information()
        {
            userPath = Path.Combine(AppPath.PhysicalPath, "main.xml");
            UserDocument.Load(userPath);
        }

        protected virtual void Close()
        {
            UserDocument.Save(userPath);
        }

        ~Information()
        {
            // The finalizer passes false, so an instance that is never disposed does not save its
            // edits.
            this.Dispose(false);
        }
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected void Dispose(bool disposing)
        {
            if (disposing)
                this.Close();
        }

    }

    public class Theme : Information
    {
        public Theme() : base() { }

        public void Set(string theme,string skin)
        {
            // The cast expects the document's second top-level node to be a processing instruction
            // and throws otherwise.
            XmlProcessingInstruction pi=(XmlProcessingInstruction)UserDocument.FirstChild.NextSibling;
            // For theme "blue" the href becomes ui/theme/blue/main.xsl.
            pi.Value = "type=\"text/xsl\" href=\"ui/theme/" + theme + "/main.xsl\"";
            UserDocument.DocumentElement.Attributes["theme"].Value = theme;
            UserDocument.DocumentElement.Attributes["skin"].Value = skin;
        }
    }
}
