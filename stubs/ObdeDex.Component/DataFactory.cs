// A small working replacement for the maker's library ObdeDex.Component (not the original): DataFactory.DBAM.
// Runs the SQL commands named in the web root's App_Data/commands.xml over the connection string "blog".
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;
using System.Xml;

namespace ObdeDex.Component.DataFactory
{
	/// <summary>
	/// Database access by command name.
	/// </summary>
	public class DBAM : IDisposable
	{
		private static Dictionary<string, string> commands;
		private static readonly Regex parameterNames = new Regex(@"@(\w+)", RegexOptions.Compiled);

		private DbConnection connection;
		private DbCommand command;
		private DbDataReader reader;

		public DBAM()
		{
			ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings["blog"];
			connection = DbProviderFactories.GetFactory(settings.ProviderName).CreateConnection();
			connection.ConnectionString = settings.ConnectionString.Replace("|DataDirectory|", Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data"));
			connection.Open();
			command = connection.CreateCommand();
		}

		private static string GetCommand(string name)
		{
			if (commands == null)
			{
				Dictionary<string, string> list = new Dictionary<string, string>();
				XmlDocument doc = new XmlDocument();
				doc.Load(Path.Combine(HttpRuntime.AppDomainAppPath, "App_Data/commands.xml"));
				foreach (XmlElement element in doc.DocumentElement.SelectNodes("command"))
				{
					list[element.GetAttribute("name")] = element.InnerText.Trim();
				}
				commands = list;
			}
			return commands[name];
		}

		/// <summary>
		/// The text of the command to run.
		/// </summary>
		public string CommandText
		{
			get { return command.CommandText; }
			set { command.CommandText = value; }
		}

		/// <summary>
		/// Takes the named command and each of its @parameters from values, DBNull when absent.
		/// </summary>
		public void BuildParameters(string name, NameValueCollection values)
		{
			BuildParameters(name, values, true);
		}

		/// <summary>
		/// Takes the named command and each of its @parameters from values; absent ones are DBNull, or empty strings when absentAsDBNull is false.
		/// </summary>
		public void BuildParameters(string name, NameValueCollection values, bool absentAsDBNull)
		{
			command.CommandText = GetCommand(name);
			command.Parameters.Clear();
			foreach (Match m in parameterNames.Matches(command.CommandText))
			{
				string key = m.Groups[1].Value;
				if (command.Parameters.Contains("@" + key))
				{
					continue;
				}
				DbParameter parameter = command.CreateParameter();
				parameter.ParameterName = "@" + key;
				string value = values == null ? null : values[key];
				parameter.Value = value != null ? (object)value : (absentAsDBNull ? (object)DBNull.Value : string.Empty);
				command.Parameters.Add(parameter);
			}
		}

		public int Execute()
		{
			CloseReader();
			return command.ExecuteNonQuery();
		}

		public int Execute(string commandText)
		{
			command.CommandText = commandText;
			return Execute();
		}

		public DbDataReader ExecuteReader()
		{
			CloseReader();
			return reader = command.ExecuteReader();
		}

		public DbDataReader ExecuteReader(string commandText)
		{
			command.CommandText = commandText;
			return ExecuteReader();
		}

		/// <summary>
		/// Writes the rows as &lt;root&gt;&lt;row column="value" .../&gt;&lt;/root&gt;.
		/// </summary>
		public void ExecuteXmlTextWriter(XmlTextWriter writer)
		{
			ExecuteXmlTextWriter(writer, null);
		}

		/// <summary>
		/// Writes the rows as &lt;root&gt;&lt;row column="value" .../&gt;&lt;/root&gt;, the pairs of values as attributes of root.
		/// </summary>
		public void ExecuteXmlTextWriter(XmlTextWriter writer, NameValueCollection values)
		{
			writer.WriteStartElement("root");
			if (values != null)
			{
				foreach (string key in values.AllKeys)
				{
					if (key != null)
					{
						writer.WriteAttributeString(XmlConvert.EncodeLocalName(key), values[key]);
					}
				}
			}
			DbDataReader rd = ExecuteReader();
			while (rd.Read())
			{
				writer.WriteStartElement("row");
				for (int i = 0; i < rd.FieldCount; i++)
				{
					if (!rd.IsDBNull(i))
					{
						writer.WriteAttributeString(XmlConvert.EncodeLocalName(rd.GetName(i)), Convert.ToString(rd.GetValue(i)));
					}
				}
				writer.WriteEndElement();
			}
			CloseReader();
			writer.WriteEndElement();
		}

		/// <summary>
		/// Readies the object for the next command.
		/// </summary>
		public void Reset()
		{
			CloseReader();
			command.Dispose();
			command = connection.CreateCommand();
		}

		private void CloseReader()
		{
			if (reader != null)
			{
				reader.Close();
				reader = null;
			}
		}

		public void Dispose()
		{
			CloseReader();
			command.Dispose();
			connection.Close();
		}
	}
}
