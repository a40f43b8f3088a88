/*
 * Saves an edited blog topic. After CheckInfo validates the form and authenticates the user, the
 * tags are normalized, the database rows are updated in sequence, and the topic's main.xml is
 * rewritten as a styled XML page. For public topics it also counts the post in the archive the
 * first time it becomes public, and it sends a trackback ping when a quote URL is given. Any error
 * in that sequence surfaces as one generic client alert.
 */
using System;
using System.IO;
using System.Web;
using System.Xml;
using System.Collections.Specialized;
using ObdeDex.Component;
using ObdeDex.Component.DataFactory;
using ObdeDex.Blog.TrackBack;

namespace ObdeDex.Blog.Topic
{
    public class Edit : HandlerBase
    {
        public override void ProcessRequest(HttpContext context)
        {
            NameValueCollection nvc = new NameValueCollection(context.Request.Form);
            if (CheckInfo("syblog_topic_editform", nvc))
            {
                // The cleaned tags are joined back with spaces, so the stored field and the
                // keywords meta below both carry the same list.
                string[] tags = FormatTags(nvc["tags"]);
                nvc.Set("tags", string.Join(" ", tags));

                DBAM dam = new DBAM();
                try
                {
                    // The three queries run in this order on one DBAM, with Reset between them.
                    // "deletetopictag" clears the old tag links that AddTags then re-creates, and
                    // AddTags ends with "addhits" after this "subhits".
                    dam.BuildParameters("subhits", nvc);
                    dam.Execute();
                    dam.Reset();
                    dam.BuildParameters("edittopic", nvc);
                    dam.Execute();
                    dam.Reset();
                    dam.BuildParameters("deletetopictag", nvc);
                    dam.Execute();

                    string topic = nvc["topic"];
                    string title = nvc["title"];
                    // tagIds runs parallel to tags and holds "0" where no tag id was obtained.
                    string[] tagIds = AddTags(topic, tags);
                    string topicPath = Path.Combine(AppPath.PhysicalPath, "topic\\" + topic);

                    XmlTextWriter xtw = null;
                    try
                    {
                        // FileMode.Truncate needs main.xml to exist already and empties it before
                        // writing.
                        xtw = new XmlTextWriter(File.Open(topicPath + "\\main.xml", FileMode.Truncate), context.Response.ContentEncoding);
                        xtw.WriteStartDocument();
                        xtw.WriteProcessingInstruction("xml-stylesheet", "type='text/xsl' href='../../ui/common/topic.xsl'");
                        xtw.WriteStartElement("html");
                        xtw.WriteAttributeString("nocomment", string.IsNullOrEmpty(nvc["nocomment"]) ? "0" : "1");

                        xtw.WriteStartElement("head");
                        xtw.WriteStartElement("meta");
                        xtw.WriteAttributeString("http-equiv", "Content-Type");
                        xtw.WriteAttributeString("content", "text/html; charset=" + context.Response.ContentEncoding.WebName);
                        xtw.WriteEndElement();
                        xtw.WriteStartElement("title");
                        xtw.WriteString(title);
                        xtw.WriteEndElement();
                        xtw.WriteStartElement("meta");
                        xtw.WriteAttributeString("id", topic);
                        xtw.WriteAttributeString("name", "author");
                        xtw.WriteAttributeString("content", UserName);
                        xtw.WriteEndElement();
                        xtw.WriteStartElement("meta");
                        xtw.WriteAttributeString("name", "keywords");
                        xtw.WriteAttributeString("content", nvc["tags"]);
                        xtw.WriteEndElement();
                        xtw.WriteEndElement();

                        xtw.WriteStartElement("body");
                        for (int i = 0; i < tagIds.Length; i++)
                        {
                            // Tags without an id get no link, and link text and target stay paired
                            // by index; a tag with id 12 links to ../../tag/12.aspx.
                            if (tagIds[i] != "0")
                            {
                                xtw.WriteStartElement("a");
                                xtw.WriteAttributeString("href", "../../tag/" + tagIds[i] + ".aspx");
                                xtw.WriteString(tags[i]);
                                xtw.WriteEndElement();
                            }
                        }
                        xtw.WriteStartElement("p");
                        // WriteString escapes markup, so the HTML content is stored as text inside
                        // the p element.
                        xtw.WriteString(nvc["content"]);
                        xtw.WriteEndElement();
                        xtw.WriteEndElement();

                        xtw.WriteEndElement();
                        xtw.WriteEndDocument();
                        xtw.Flush();
                    }
                    finally { xtw.Close(); }

                    if (nvc["public"] == "true")
                    {
                        // "publiced" shows whether the topic was already public, so the store.xml
                        // count goes up only on first publication; failures there are ignored.
                        if (nvc["publiced"] != "true")
                        {
                            try { WriteStore(); }
                            catch { }
                        }

                        if (nvc["quote"].Trim().StartsWith("http://", true, null))
                        {
                            string url = AppPath.Host + "topic/" + topic + "/";
                            Ping ping = new Ping(nvc["quote"].Trim(), url);
                            ping.Title = nvc["title"];
                            ping.BlogName = UserName;
                            ping.Excerpt = nvc["summary"];
                            try { ping.Send(); }
                            catch (Exception ex)
                            {
                                Function.ClientAlert(StringResource.GetField("trackbackexception") + "\n\n" + ex.Message);
                            }
                        }
                    }
                }
                catch
                {
                    Function.ClientAlert(StringResource.GetField("unkownexception"));
                }
                finally { dam.Dispose(); }
            }
        }
    }
}
