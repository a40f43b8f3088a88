/*
 * Holds rules in insertion order in an array that grows in steps of 16. A private enumerator walks
 * them through the indexer up to Count, so matching order equals configuration order.
 */
namespace ObdeDex.UrlRewrite {
	using System;
	using System.Collections;
	using System.Text.RegularExpressions;

	public class RuleCollection : IEnumerable {
		private Rule[] rules;
		private int count;
		

		public RuleCollection() {
			count = 0;
			rules=new Rule[16];
		}
		
		/// <summary>
		/// The copy has no spare slots, so the first Add after this constructor grows the array.
		/// </summary>
		public RuleCollection(Rule[] rules) {
			this.rules=new Rule[rules.Length];
			for (int i=0; i<rules.Length; i++) {
				this.rules[i] = rules[i];
				count++;
			}
		}
		
		/// <summary>
		/// Copies only the first count entries and leaves 16 free slots.
		/// </summary>
		public RuleCollection(RuleCollection collection) {
			count=collection.count;
			rules=new Rule[count + 16];
			Array.Copy(collection.rules, 0, rules, 0, count);
		}
		
		public int Add(string pattern, string url) {
			// Blank entries are skipped, and the unchanged count is returned.
			if (string.IsNullOrEmpty(pattern) || string.IsNullOrEmpty(url)) {
				return count;
			}
			Regex regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
			return Add(new Rule(regex, url));
		}
		
		public int Add(Rule rule) {
			// With 16 rules stored, the 17th Add allocates 32 slots, copies 16, stores the rule at
			// index 16 and returns 17.
			if (count == rules.Length) {
				Rule[] copy = new Rule[count + 16];
				Array.Copy(rules, 0, copy, 0, count);
				rules = copy;
			}
			rules[count] = rule;
			return ++count;
		}

		public IEnumerator GetEnumerator() {
			return new RuleEnumerator(this);
		}
		
		public Rule this[int i] {
			get {
				// An index outside the array is reported as InvalidOperationException.
				try {
					return rules[i];
				} catch (IndexOutOfRangeException) {
					throw new InvalidOperationException();
				}
			}
		}
		
		public int Count {
			get { return count; }
		}

		private sealed class RuleEnumerator : IEnumerator {
			private RuleCollection _collection;
			private int _index;
			public RuleEnumerator(RuleCollection collection) {
				_collection = collection;
				_index = -1;
			}
			public bool MoveNext() {
				_index++;
				return _index < _collection.Count;
			}
			public void Reset() {
				_index = -1;
			}
			public Rule Current {
				get { return _collection[_index]; }

			}

			Object IEnumerator.Current {
				get {
					return Current;
				}
			}
		}
	}
}
