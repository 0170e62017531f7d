/*
 * Stand-in for the site server's query library. A real connection asks the site server, which
 * commands the machines it manages; this one reads the site's objects from <server>.json in the
 * folder that MECM_STUB_SITES names, or else in the sites folder beside this assembly, and fails
 * for a server that has no file, as an unreachable one would. ExecuteQuery evaluates the forms of
 * WQL that the plugin sends on those objects: SELECT * FROM a class, WHERE conditions with = and
 * NOT LIKE joined by AND, and ORDER BY one property. String comparisons ignore case, as WQL's do.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Microsoft.ConfigurationManagement.ManagementProvider.WqlQueryEngine
{
    public class WqlConnectionManager
    {
        public WqlQueryProcessor QueryProcessor { get; private set; }

        public void Connect(string server)
        {
            string sites = Environment.GetEnvironmentVariable("MECM_STUB_SITES")
                ?? Path.Combine(Path.GetDirectoryName(typeof(WqlConnectionManager).Assembly.Location), "sites");
            string site = Path.Combine(sites, server + ".json");
            if (!File.Exists(site))
            {
                throw new IOException($"No site server answered at '{server}'.");
            }

            QueryProcessor = new WqlQueryProcessor(
                JsonSerializer.Deserialize<Dictionary<string, List<Dictionary<string, JsonElement>>>>(File.ReadAllText(site)));
        }
    }

    public class WqlQueryProcessor
    {
        private const string Condition = @"\w+\s*(?:=|NOT\s+LIKE)\s*(?:'[^']*'|[^\s']+)";

        private static readonly Regex Query = new Regex(
            $@"^\s*SELECT\s+\*\s+FROM\s+(?<class>\w+)(?:\s+WHERE\s+(?<condition>{Condition})(?:\s+AND\s+(?<condition>{Condition}))*)?(?:\s+ORDER\s+BY\s+(?<order>\w+))?\s*$",
            RegexOptions.IgnoreCase);

        private static readonly Regex ConditionParts = new Regex(
            @"^(?<property>\w+)\s*(?<operator>=|NOT\s+LIKE)\s*(?:'(?<value>[^']*)'|(?<value>[^\s']+))$",
            RegexOptions.IgnoreCase);

        private readonly Dictionary<string, List<Dictionary<string, JsonElement>>> classes;

        internal WqlQueryProcessor(Dictionary<string, List<Dictionary<string, JsonElement>>> classes)
        {
            this.classes = new Dictionary<string, List<Dictionary<string, JsonElement>>>(classes, StringComparer.OrdinalIgnoreCase);
        }

        public WqlQueryResultsObject ExecuteQuery(string query)
        {
            Match match = Query.Match(query);
            if (!match.Success)
            {
                throw new ArgumentException($"The stand-in query engine does not take this query: {query}");
            }

            // A class with no objects on this site answers no rows.
            IEnumerable<WqlResultObject> rows = (classes.TryGetValue(match.Groups["class"].Value, out var objects) ? objects : new())
                .Select(properties => new WqlResultObject(properties));

            foreach (Capture condition in match.Groups["condition"].Captures)
            {
                Match parts = ConditionParts.Match(condition.Value);
                string property = parts.Groups["property"].Value;
                string value = parts.Groups["value"].Value;
                if (parts.Groups["operator"].Value == "=")
                {
                    rows = rows.Where(row => string.Equals(row.PropertyList.GetValueOrDefault(property), value, StringComparison.OrdinalIgnoreCase));
                }
                else
                {
                    // In a LIKE pattern, % stands for any run of characters and _ for any one.
                    var pattern = new Regex("^" + Regex.Escape(value).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
                    rows = rows.Where(row => row.PropertyList.GetValueOrDefault(property) is string text && !pattern.IsMatch(text));
                }
            }

            if (match.Groups["order"].Success)
            {
                rows = rows.OrderBy(row => row.PropertyList.GetValueOrDefault(match.Groups["order"].Value), StringComparer.OrdinalIgnoreCase);
            }

            var results = new WqlQueryResultsObject();
            results.AddRange(rows);
            return results;
        }
    }

    public class WqlQueryResultsObject : List<WqlResultObject>
    {
    }

    public class WqlResultObject
    {
        public WqlResultObject(Dictionary<string, JsonElement> properties)
        {
            // A JSON null is a property with no value, as a WMI null is.
            PropertyList = properties.ToDictionary(
                property => property.Key,
                property => property.Value.ValueKind == JsonValueKind.Null ? null : property.Value.ToString(),
                StringComparer.OrdinalIgnoreCase);
        }

        public Dictionary<string, string> PropertyList { get; }
    }
}
