/*
 * Declares the callback signature for ping completion events carrying PingEventArgs.
 */
using System.Web;
using ObdeDex.Component;

namespace ObdeDex.Blog.TrackBack
{
	public delegate void PingCompletedHandler(object sender, PingEventArgs e);
}
