/*
 * Loads the rewrite rules from the "urlRewrite/rules" configuration section on first use and
 * caches them for every later request.
 */
namespace ObdeDex.UrlRewrite {
	using System.Web;

	public static class Provider {
		private static RuleCollection rules;
		private static void Init() {
			RuleProviderSection section= (RuleProviderSection)System.Configuration.ConfigurationManager.GetSection("urlRewrite/rules");
			rules = section.GetInstance();

		}

		public static RuleCollection Rules {
			get {
				// Init runs only while the field is still null.
				if (rules == null) {
					Init();
				}
				return rules;
			}
		}

	}
}
