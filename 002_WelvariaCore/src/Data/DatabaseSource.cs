using System.Data;
using System.Data.Common;
using System.Data.Odbc;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;

namespace Welvaria.Core.Data;

/// <summary>The data from a database query: SQL Server, or any installed ODBC data source.</summary>
public static partial class DatabaseSource
{
    /// <summary>At most this many rows are read; a longer result comes back marked as truncated.</summary>
    public const int DefaultMaxRows = 100_000;

    public static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Connects to `connectionString`, runs `query` with the given `@name` parameter values, reads the result set into a DataTable (header row from the column names, "Column N" for a blank one; every field read as text the way the database reports it; at most maxRows rows, more marks the table as truncated). `query` must be a single SELECT (comments aside); the connection is closed again before returning, even on a bad query. Bad connection details, a bad query and a missing parameter value throw FormatException.</summary>
    public static async Task<DataTable> QueryAsync(DatabaseKind kind, string connectionString, string query, int maxRows = DefaultMaxRows, CancellationToken cancellationToken = default, IReadOnlyDictionary<string, string>? parameters = null)
    {
        // The query is checked before any connection is made, so a rejected query never opens one.
        CheckQuery(query);
        DbConnection connection;
        try
        {
            connection = kind == DatabaseKind.Odbc ? new OdbcConnection(connectionString) : new SqlConnection(connectionString);
        }
        catch (ArgumentException error)
        {
            throw new FormatException($"The connection details aren't valid: {error.Message}", error);
        }
        await using (connection)
        {
            await connection.OpenAsync(cancellationToken);
            return await QueryAsync(connection, query, maxRows, cancellationToken, parameters);
        }
    }

    /// <summary>RUNS `query` on an already-open connection, inside a transaction that is rolled back afterwards wherever the provider supports one.</summary>
    public static async Task<DataTable> QueryAsync(DbConnection connection, string query, int maxRows = DefaultMaxRows, CancellationToken cancellationToken = default, IReadOnlyDictionary<string, string>? parameters = null)
    {
        CheckQuery(query);
        // Names are matched case-insensitively, so @Batch is satisfied by a "batch" key.
        List<string> missing = [.. ParameterNames(query).Where(n => parameters is null || !parameters.Keys.Contains(n, StringComparer.OrdinalIgnoreCase))];
        if (missing.Count > 0) throw new FormatException($"Enter a value for {string.Join(", ", missing.Select(n => "@" + n))}.");

        DbTransaction? transaction = null;
        try
        {
            // Whatever the statement does inside this transaction is rolled back in the finally.
            transaction = await connection.BeginTransactionAsync(cancellationToken);
        }
        catch (Exception error) when (error is DbException or NotSupportedException or InvalidOperationException)
        {
            // A provider without transactions still runs the query.
        }
        try
        {
            await using DbCommand command = connection.CreateCommand();
            command.CommandText = query;
            AddParameters(command, query, parameters);
            command.Transaction = transaction;
            command.CommandTimeout = (int)CommandTimeout.TotalSeconds;
            // SingleResult asks the provider for the first result set only.
            await using DbDataReader reader = await command.ExecuteReaderAsync(CommandBehavior.SingleResult, cancellationToken);

            // A blank third column name becomes "Column 3".
            List<string> columns = [.. Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetName(i) is { Length: > 0 } name ? name : $"Column {i + 1}")];
            var rows = new List<DataRow>();
            bool truncated = false;
            while (await reader.ReadAsync(cancellationToken))
            {
                // One row past maxRows is read to learn there are more, and that extra row isn't
                // kept. A maxRows of 0 returns no rows, marked truncated if the result has any.
                if (rows.Count == maxRows)
                {
                    truncated = true;
                    break;
                }
                var fields = new string[reader.FieldCount];
                for (int i = 0; i < fields.Length; i++) fields[i] = Text(reader.IsDBNull(i) ? null : reader.GetValue(i));
                // Row numbers are 1-based, in read order.
                rows.Add(new DataRow(rows.Count + 1, fields));
            }
            return new DataTable(columns, rows) { Truncated = truncated };
        }
        finally
        {
            if (transaction is not null)
            {
                // Rollback is best-effort: a failing rollback must not turn rows already read
                // into a query failure.
                try { await transaction.RollbackAsync(CancellationToken.None); }
                catch (DbException) { }
                // Disposal still runs after a DbException from the rollback has been swallowed.
                await transaction.DisposeAsync();
            }
        }
    }

    /// <summary>Throws if `query` isn't a single SELECT statement (leading comments allowed).</summary>
    public static void CheckQuery(string query)
    {
        // Comments become a space so the tokens on either side stay apart. Literals are matched in
        // the same left-to-right pass and emptied, so a '--' or '/*' inside one starts no comment.
        // Trailing semicolons are dropped, so "SELECT 1;" passes.
        string sql = StringsOrComments().Replace(query, m => m.Value[0] == '\'' ? "''" : " ").Trim().TrimEnd(';').Trim();
        if (sql.Length == 0) throw new FormatException("Enter a query, e.g. SELECT Batch, Expiry FROM Labels.");
        if (!StartsWithSelect().IsMatch(sql)) throw new FormatException("Only SELECT queries can be used for printing; welvaria never changes the database.");
        // Semicolons inside string literals are emptied out first, so "WHERE Note = 'a;b'" passes.
        if (OutsideStrings(sql).Contains(';')) throw new FormatException("Use a single SELECT query (no ';' between statements).");
    }

    // The text with its string literals emptied, so a ';' inside a literal doesn't count.
    private static string OutsideStrings(string text) => Strings().Replace(text, "''");

    /// <summary>THE `@name` PARAMETERS `query` REFERENCES, first-appearance order, without @ marks and case-insensitively deduped.</summary>
    public static IReadOnlyList<string> ParameterNames(string query) => [.. ParameterMatches(query).Select(m => m.Groups[1].Value).Distinct(StringComparer.OrdinalIgnoreCase)];

    // Reference occurrences only: an @name inside a string literal or a comment isn't a parameter.
    // The blanking keeps the length, so the matches' positions index the original query
    // (AddParameters' OdbcCommand branch rewrites the query text at them).
    private static List<Match> ParameterMatches(string query)
    {
        // String literals are blanked before comments, so a '--' inside a literal doesn't start a
        // comment here.
        string text = Comments().Replace(Strings().Replace(query, m => new(' ', m.Length)), m => new(' ', m.Length));
        return [.. Parameter().Matches(text).Cast<Match>()];
    }

    // VALUES ARE BOUND AS PARAMETERS, never pasted into the SQL. ODBC takes positional '?'
    // markers, so the query is rewritten to them with one value per occurrence; other providers
    // bind each distinct '@name' once.
    private static void AddParameters(DbCommand command, string query, IReadOnlyDictionary<string, string>? values)
    {
        // This is only reached with at least one reference, and QueryAsync has already thrown for
        // any missing name. So values is non-null and First finds a key.
        string Value(string name) => values!.First(v => string.Equals(v.Key, name, StringComparison.OrdinalIgnoreCase)).Value;
        List<Match> uses = ParameterMatches(query);
        if (uses.Count == 0) return;
        if (command is OdbcCommand)
        {
            var rewritten = new StringBuilder(query);
            // Matches are replaced from the last one back, so earlier match indexes still point
            // into the unchanged part of the text. "@a = @bb" becomes "? = ?" without shifting
            // @a's position.
            foreach (Match use in uses.OrderByDescending(u => u.Index)) rewritten.Remove(use.Index, use.Length).Insert(use.Index, '?');
            command.CommandText = rewritten.ToString();
            // Each occurrence gets its own positional value, in query order, so "@a OR @a" binds
            // the same value twice.
            foreach (Match use in uses) command.Parameters.Add(Parameter(command, "?", Value(use.Groups[1].Value)));
            return;
        }
        // Other providers get one named parameter per distinct name, spelled as it first appears
        // in the query.
        foreach (string name in uses.Select(u => u.Groups[1].Value).Distinct(StringComparer.OrdinalIgnoreCase))
            command.Parameters.Add(Parameter(command, "@" + name, Value(name)));
    }

    // A text parameter; its type is left to the driver.
    private static DbParameter Parameter(DbCommand command, string name, string value)
    {
        DbParameter parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value;
        return parameter;
    }

    /// <summary>The field as text: null reads as blank, dates and times in ISO form, numbers with the invariant culture, and binary columns (BLOBs) as blank rather than garbage.</summary>
    public static string Text(object? value) => value switch
    {
        null or DBNull => "",
        string text => text,
        DateTime dateTime => dateTime.TimeOfDay == TimeSpan.Zero ? dateTime.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
            : dateTime.ToString(dateTime.Second == 0 && dateTime.Millisecond == 0 ? "yyyy-MM-dd HH:mm" : "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
        DateTimeOffset offset => Text(offset.DateTime),
        DateOnly date => date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
        TimeOnly time => time.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
        TimeSpan span => span.ToString("hh\\:mm\\:ss", System.Globalization.CultureInfo.InvariantCulture),
        bool flag => flag ? "TRUE" : "FALSE",
        double number => number.ToString("G15", System.Globalization.CultureInfo.InvariantCulture),
        float single => ((double)single).ToString("G7", System.Globalization.CultureInfo.InvariantCulture),
        byte[] => "",
        IFormattable formattable => formattable.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };

    [GeneratedRegex(@"--[^\r\n]*|/\*.*?\*/", RegexOptions.Singleline)]
    private static partial Regex Comments();

    /// <summary>
    /// Leading parentheses and WITH are accepted, so a bracketed SELECT or a common table
    /// expression passes.
    /// </summary>
    [GeneratedRegex(@"^\(*\s*(SELECT|WITH)\b", RegexOptions.IgnoreCase)]
    private static partial Regex StartsWithSelect();

    // An @name not preceded by a word character or '@': the tail of an @@variable and text
    // such as LOCATION@HOME aren't parameter references.
    [GeneratedRegex(@"(?<![\w@])@([A-Za-z_]\w*)")]
    private static partial Regex Parameter();

    // SQL STRING LITERALS, with '' as an escaped quote inside.
    [GeneratedRegex(@"'(?:[^']|'')*'")]
    private static partial Regex Strings();

    // Whichever of a string literal or a comment starts first.
    [GeneratedRegex(@"'(?:[^']|'')*'|--[^\r\n]*|/\*.*?\*/", RegexOptions.Singleline)]
    private static partial Regex StringsOrComments();
}
