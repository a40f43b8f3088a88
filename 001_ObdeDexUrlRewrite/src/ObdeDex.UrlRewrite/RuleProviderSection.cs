/*
 * Turns each child "rule" element into a rule from its pattern and url attributes, in document
 * order.
 */
namespace ObdeDex.UrlRewrite {
	using System.Xml;

	public class RuleProviderSection {
		private XmlNodeList ruleSections;

		public RuleProviderSection(XmlNode section) {
			ruleSections = section.SelectNodes("rule");
		}

		public RuleCollection GetInstance() {
			RuleCollection rules = new RuleCollection();

			for (int i = 0; i < ruleSections.Count; i++) {
				// If either attribute is missing, the indexer returns null and reading Value
				// throws.
				rules.Add(ruleSections[i].Attributes["pattern"].Value, ruleSections[i].Attributes["url"].Value);
			}

			return rules;
		}
	}
}
