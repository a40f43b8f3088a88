/*
 * Rewrites each request path using the first configured rule whose pattern matches. The handler is
 * hooked to BeginRequest, so the rewrite happens before a handler is chosen.
 */
namespace ObdeDex.UrlRewrite {
	using System;
	using System.Web;
	using System.Web.Caching;

    public class UrlRewriteModule : IHttpModule {
        private void app_beginRequestHandler(object sender, EventArgs e) {
            HttpApplication app = sender as HttpApplication;

            foreach (Rule rule in Provider.Rules)
            {
                if (rule.Pattern.IsMatch(app.Request.Path))
                {
                    // Pattern ^/item/(\d+)$ with url /item.aspx?id=$1 turns /item/42 into
                    // /item.aspx?id=42.
                    string rewritePath = rule.Pattern.Replace(app.Request.Path, rule.Url);

                    app.Context.RewritePath(rewritePath, false);
                    // Later rules are not checked once one matches.
                    break;
                }
            }
            
        }

        void IHttpModule.Dispose() {
        }

		void IHttpModule.Init(HttpApplication app) {
            app.BeginRequest += new EventHandler(app_beginRequestHandler);
		}
    }
}
