/*
 * Handles a posted "leave" list. When the "ticket" ticket authenticates, it runs the "deleteleave"
 * command with the list inserted into its text; otherwise it sends the "authfaild" alert. A
 * missing or empty field does nothing.
 */
using System;
using System.Web;
using ObdeDex.Component;
using ObdeDex.Component.Security;
using ObdeDex.Component.DataFactory;
using System.Text.RegularExpressions;

namespace ObdeDex.Blog
{
	/// <summary>
	/// DeleteLeave 的摘要说明
	/// </summary>
	public class DeleteLeave : IHttpHandler
	{
		public bool IsReusable
		{
			get { return true; }
		}

		public void ProcessRequest(HttpContext context)
		{
			if(!string.IsNullOrEmpty(context.Request.Form["leave"]))
			{
				Ticket ticket = Ticket.Get("ticket");
				if(ticket != null && ticket.Authenticate())
				{
					DBAM dbam = new DBAM();
					try
					{
						dbam.BuildParameters("deleteleave",null);
						// The command text is used as a format string, and every character except
						// digits and commas is removed first, so "12, 15;x" becomes "12,15".
						dbam.Execute(string.Format(dbam.CommandText , Regex.Replace(context.Request.Form["leave"] , @"[^\d,]",string.Empty) ));
					}
					finally
					{
						dbam.Dispose();
					}
				}
				else
				{
					Function.ClientAlert( StringResource.GetField( "authfaild" ) );
				}
			}
		}
	}
}
