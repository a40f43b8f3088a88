/*
 * Handles a posted request to delete an album comment. When a Ticket named "ticket" is found and
 * authenticates, a copy of the posted form goes to a DeleteAlbumCommentTask through
 * Processor.Assign; otherwise the client gets an alert.
 */
using System.Collections.Specialized;
using System.Web;

using ObdeDex.Component;
using ObdeDex.Component.Security;
using ObdeDex.Blog.Task;

namespace ObdeDex.Blog
{
	public class DeleteAlbumComment : IHttpHandler
	{
		#region IHttpHandler 成员

		public bool IsReusable => true;

		public void ProcessRequest( HttpContext context )
		{
			NameValueCollection form = new NameValueCollection( context.Request.Form );
			Ticket ticket = Ticket.Get( "ticket" );

			if ( ticket != null && ticket.Authenticate() )
			{
				Processor.Assign( new DeleteAlbumCommentTask( form ) );
			}
			else
			{
				Function.ClientAlert( StringResource.GetField( "authfaild" ) );
			}
		}

		#endregion
	}
}
