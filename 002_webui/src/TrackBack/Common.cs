using System.Web;
using ObdeDex.Component;

namespace ObdeDex.Blog.TrackBack
{
	public delegate void PingCompeletedHandler(object sender, PingEventArgs e);
}
