/*
 * Computes the environment name once, in the constructor, and Extensions.GetIndexName places it in
 * front of every index name. The name is the configured override if there is one; otherwise it is
 * derived from the SQL server host and database name.
 */
using Rhetos.ElasticSearch;
using Rhetos.Utilities;
using System;
using System.Data.SqlClient;
using System.Linq;

namespace Rhetos.ElasticSearch
{
    public class EnvironmentProvider
    {
        public EnvironmentProvider(ElasticSearchOptions options, ConnectionString connectionString)
        {
            if (!string.IsNullOrWhiteSpace(options.EnvironmentOverride))
                Environment = options.EnvironmentOverride;
            else
            {
                var sqlBuilder = new SqlConnectionStringBuilder((string)connectionString);

                string[] localhostNames = new[] { "localhost", ".", ".." };
                // The data source is compared in lowercase, so "LOCALHOST" and "." both map to the
                // machine name.
                string hostname = localhostNames.Contains(sqlBuilder.DataSource.ToLower()) ? System.Environment.MachineName : sqlBuilder.DataSource;

                // For example, data source "." with catalog "Shop" on machine BUILD1 gives
                // "BUILD1.Shop". Spaces and the other listed characters are then replaced by "-".
                Environment = (hostname + "." + sqlBuilder.InitialCatalog).Trim();
                const string invalidIndexNameChars = "\\/*?\"<>|,#+ ";
                foreach (char invalidIndexNameChar in invalidIndexNameChars)
                    Environment = Environment.Replace(invalidIndexNameChar, '-');
                // Leading "-", "_" or "+" characters are removed one at a time until none remain,
                // so "--x" becomes "x".
                while ("-_+".Any(x => Environment.StartsWith(x.ToString()))) // Removal of prefix ('-' is the valid chars)
                    Environment = Environment.Substring(1);
            }
        }

        public string Environment
        {
            get;
        }
    }
}
