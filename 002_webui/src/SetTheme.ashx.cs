/*
 * Lets an authenticated caller change the theme by passing the posted theme and skin values to
 * Theme.Set and then disposing the Theme object. Without a valid ticket the client gets an alert.
 */
using System.Data.Common;
using System.Web;

using ObdeDex.Component;
using ObdeDex.Component.Security;
using ObdeDex.Component.DataFactory;
using ObdeDex.Blog.Updater;

namespace ObdeDex.Blog
{
	public class SetTheme : IHttpHandler
	{
		#region IHttpHandler 成员

		public bool IsReusable
		{
			get { return true; }
		}

		public void ProcessRequest( HttpContext context )
		{
			Ticket ticket = Ticket.Get( "ticket" );

			if ( ticket != null && ticket.Authenticate() )
			{
				Theme updater = new Theme();
                updater.Set(context.Request.Form["theme"], context.Request.Form["skin"]);
				updater.Dispose();
			}
			else
			{
				Function.ClientAlert( StringResource.GetField( "authfaild" ) );
			}
		}

		#endregion
	}
}
