/*
 * Deletes a comment for an authenticated caller by passing a copy of the posted form to a
 * DeleteCommentTask through Processor.Assign; otherwise the client gets an alert.
 */
using System.Collections.Specialized;
using System.Web;

using ObdeDex.Component;
using ObdeDex.Component.Security;
using ObdeDex.Blog.Task;

namespace ObdeDex.Blog
{
	public class DeleteComment : IHttpHandler
	{
		#region IHttpHandler 成员

		public bool IsReusable => true;

		public void ProcessRequest( HttpContext context )
		{
			NameValueCollection form = new NameValueCollection( context.Request.Form );
			Ticket ticket = Ticket.Get( "ticket" );

			if ( ticket != null && ticket.Authenticate() )
			{
				// The ticket's UserData is added under "u" so the task receives it alongside the
				// posted fields.
				form.Add( "u", ticket.UserData );

				Processor.Assign( new DeleteCommentTask( form ) );
			}
			else
			{
				Function.ClientAlert( StringResource.GetField( "authfaild" ) );
			}
		}

		#endregion
	}
}
