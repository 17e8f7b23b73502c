// Stand-in for the Rhetos platform's SQL executer, written from the plug-in's callers; not the platform
// itself. It runs, on the in-memory rows of GenericRepositories, the statement forms that the plug-in sends.
using Rhetos.Dom.DefaultConcepts;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;

namespace Rhetos.Utilities
{
    public class InMemorySqlExecuter : ISqlExecuter
    {
        private readonly GenericRepositories _repositories;

        public InMemorySqlExecuter(GenericRepositories repositories)
        {
            _repositories = repositories;
        }

        /// <summary>
        /// Each command is matched against three statement forms, at most one leading DECLARE of a
        /// quoted value followed by an UPDATE or DELETE, and run on in-memory rows with no
        /// transaction; any other SQL throws, whereas the platform's executer sends every command
        /// to the database within its transaction.
        /// </summary>
        public void ExecuteSql(IEnumerable<string> commands)
        {
            foreach (var command in commands)
                Execute(Regex.Replace(command, @"\s+", " ").Trim());
        }

        private void Execute(string sql)
        {
            var variables = new Dictionary<string, string>();
            var declare = Regex.Match(sql, @"^DECLARE (@\w+) \w+ = '([^']*)';? ", RegexOptions.IgnoreCase);
            if (declare.Success)
            {
                variables.Add(declare.Groups[1].Value, declare.Groups[2].Value);
                sql = sql.Substring(declare.Length);
            }

            Match match;
            if ((match = Regex.Match(sql, @"^UPDATE ([\w.]+) SET (\w+) = (@\w+) WHERE ID IN \(SELECT TOP (\d+) ID FROM ([\w.]+) WHERE (\w+) IS NULL ORDER BY (.+)\)$", RegexOptions.IgnoreCase)).Success)
            {
                var unclaimed = Rows(match.Groups[5].Value).Where(row => Value(row, match.Groups[6].Value) == null);
                var claimedIds = OrderBy(unclaimed, match.Groups[7].Value).Take(int.Parse(match.Groups[4].Value)).Select(row => ((IEntity)row).ID).ToHashSet();
                foreach (var row in Rows(match.Groups[1].Value).Where(row => claimedIds.Contains(((IEntity)row).ID)))
                    row.GetType().GetProperty(match.Groups[2].Value).SetValue(row, Parse(row, match.Groups[2].Value, variables[match.Groups[3].Value]));
            }
            else if ((match = Regex.Match(sql, @"^DELETE FROM ([\w.]+) WHERE (\w+) IN \((.*)\)$", RegexOptions.IgnoreCase)).Success)
            {
                var values = Regex.Matches(match.Groups[3].Value, "'([^']*)'").Select(value => value.Groups[1].Value).ToList();
                Delete(match.Groups[1].Value, row => values.Any(value => Equals(Value(row, match.Groups[2].Value), Parse(row, match.Groups[2].Value, value))));
            }
            else if ((match = Regex.Match(sql, @"^DELETE FROM ([\w.]+) WHERE (\w+) = (@\w+)$", RegexOptions.IgnoreCase)).Success)
                Delete(match.Groups[1].Value, row => Equals(Value(row, match.Groups[2].Value), Parse(row, match.Groups[2].Value, variables[match.Groups[3].Value])));
            else
                throw new FrameworkException("The stand-in SQL executer does not run this statement: " + sql);
        }

        private List<object> Rows(string table)
        {
            var rows = _repositories.Rows(table);
            lock (rows)
                return rows.ToList();
        }

        private void Delete(string table, Predicate<object> where)
        {
            var rows = _repositories.Rows(table);
            lock (rows)
                rows.RemoveAll(where);
        }

        private static object Value(object row, string column) => row.GetType().GetProperty(column).GetValue(row);

        private static object Parse(object row, string column, string text)
        {
            var type = row.GetType().GetProperty(column).PropertyType;
            return TypeDescriptor.GetConverter(Nullable.GetUnderlyingType(type) ?? type).ConvertFromInvariantString(text);
        }

        /// <summary>
        /// ORDER BY columns, each optionally followed by ASC or DESC; NULL comes first in ascending order.
        /// </summary>
        private static IEnumerable<object> OrderBy(IEnumerable<object> rows, string orderBy)
        {
            var ordered = rows.OrderBy(row => 0);
            foreach (var term in orderBy.Split(',').Select(term => term.Trim().Split(' ')))
                ordered = term.Length > 1 && term[1].Equals("DESC", StringComparison.OrdinalIgnoreCase)
                    ? ordered.ThenByDescending(row => Value(row, term[0]))
                    : ordered.ThenBy(row => Value(row, term[0]));
            return ordered;
        }
    }
}
