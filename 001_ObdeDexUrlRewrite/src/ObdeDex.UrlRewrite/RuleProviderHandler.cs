/*
 * Lets the configuration system wrap the section's XML in a RuleProviderSection, which builds the
 * rules later in GetInstance.
 */
namespace ObdeDex.UrlRewrite {
	using System.Configuration;
	using System.Xml;

    public class RuleProviderHandler : IConfigurationSectionHandler {
        public RuleProviderHandler() {
        }

        public object Create(object parent, object configContext, XmlNode section) {
			return new RuleProviderSection(section);
        }

    }
}
