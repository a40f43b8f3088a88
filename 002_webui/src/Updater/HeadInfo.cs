/*
 * Sets a blogger's photo path as an attribute on the root element of the inherited user XML
 * document.
 */
using System;
using System.Xml;

namespace ObdeDex.Blog.Updater
{
    /// <summary>
    /// 博主头像
    /// </summary>
    public class HeadInfo : Information
    {
        public HeadInfo() : base() { }

        public void SetPhoto(string fileName)
        {
            // The name gets a photo folder prefix, so a.jpg is stored as photo/a.jpg, replacing
            // any earlier value.
            UserDocument.DocumentElement.SetAttribute("photo", "photo/" + fileName);
        }
    }
}
