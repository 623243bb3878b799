/*
 * Reads rows of the Group and TagFolder tables from a SQL Server Compact database, filtered by id,
 * rule or type, and yields each row as a SourceGroup or SourceFolder in DisplayOrder order. Each
 * method builds an IN list into the SQL text, opens its own connection through OpenConnection and
 * streams rows lazily with yield return. No query runs until the caller starts enumerating, and
 * the connection is disposed when enumeration finishes or the enumerator is disposed. The
 * cancellation token is checked once before the query and again before each row.
 */
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Database;
using Oblatix.CyveTor.Shared.Profiling;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.Linq;
using System.Threading;

namespace CyveTor.Client.Win.Migrator.Commands.Migrate.Source
{
  public partial class SourceDatabaseReader
  {
    public IEnumerable<SourceGroup> EnumerateGroups(int[] groupIds, CancellationToken cancellationToken)
    {
      // Because this is an iterator, the profiler task and the connection start on the first
      // MoveNext, not when the method is called.
      using (Profiler.Task(@"SourceDatabaseReader.EnumerateGroups", null))
      using (var connection = OpenConnection(cancellationToken))
      {
        cancellationToken.ThrowIfCancellationRequested();

        var queryStart = @"
SELECT
  Id,
  Title,
  DisplayOrder,
  Type,
  Timestamps,
  StateId,
  Rule,
  [Parameter],
  HideTags,
  HideTotals
FROM
  [Group]
WHERE
  Id in ";
        var queryInTemplate = @"({0})
ORDER BY
  DisplayOrder ASC";
        // Integers need no quoting, so {3, 7} becomes "3,7" and the clause reads "Id in (3,7)
        // ORDER BY DisplayOrder ASC".
        var inString = string.Join(",", groupIds);

        var query = queryStart + string.Format(queryInTemplate, inString);

        foreach (var values in connection.EnumerateValues(query))
        {
          cancellationToken.ThrowIfCancellationRequested();
          // Column indexes follow the SELECT order, and StateId is the only value read as
          // nullable.
          yield return new SourceGroup(
            id: values[0].AsInt32(),
            title: values[1].AsString(),
            displayOrder: values[2].AsInt32(),
            type: values[3].AsByteArray(),
            timestamps: values[4].AsByteArray(),
            stateId: values[5].AsNullableInt32(),
            rule: values[6].AsString(),
            parameter: values[7].AsString(),
            hideTags: values[8].AsBoolean(),
            hideTotals: values[9].AsBoolean());
        }
      }
    }

    public IEnumerable<SourceGroup> EnumerateGroups(string[] groupRules, CancellationToken cancellationToken)
    {
      using (Profiler.Task(@"SourceDatabaseReader.EnumerateGroups", null))
      using (var connection = OpenConnection(cancellationToken))
      {
        cancellationToken.ThrowIfCancellationRequested();

        var queryStart = @"SELECT Id, Title, DisplayOrder, Type, Timestamps, StateId, Rule, [Parameter], HideTags, HideTotals FROM [Group] WHERE Rule in ";
        var queryInTemplate = @"('{0}')";
        var queryEnd = @" ORDER BY DisplayOrder ASC";
        // Each rule has its single quotes doubled and a null rule becomes an empty literal.
        // Joining with "','" and wrapping in "('{0}')" supplies the outer quotes, so {"a'b", "c"}
        // gives "('a''b','c')".
        var inString = string.Join(@"','", groupRules.Select(rule => (rule ?? string.Empty).Replace("'", "''")));
        var query = queryStart + string.Format(queryInTemplate, inString) + queryEnd;

        foreach (var values in connection.EnumerateValues(query))
        {
          cancellationToken.ThrowIfCancellationRequested();
          yield return new SourceGroup(
            id: values[0].AsInt32(),
            title: values[1].AsString(),
            displayOrder: values[2].AsInt32(),
            type: values[3].AsByteArray(),
            timestamps: values[4].AsByteArray(),
            stateId: values[5].AsNullableInt32(),
            rule: values[6].AsString(),
            parameter: values[7].AsString(),
            hideTags: values[8].AsBoolean(),
            hideTotals: values[9].AsBoolean());
        }
      }
    }

    public IEnumerable<SourceFolder> EnumerateFolders(string[] groupTypes, CancellationToken cancellationToken)
    {
      using (Profiler.Task(@"SourceDatabaseReader.EnumerateFolders", null))
      using (var connection = OpenConnection(cancellationToken))
      {
        cancellationToken.ThrowIfCancellationRequested();

        var queryStart = @"
SELECT
  Id,
  Name,
  DisplayOrder,
  Type
FROM
  [TagFolder]
WHERE
  type in ";
        var queryInTemplate = @"({0})
ORDER BY
  DisplayOrder ASC";
        // This uses the same quote doubling as the rule query, but each value is wrapped in quotes
        // on its own, so {"x", null} becomes "'x',''".
        var inString = string.Join(",", groupTypes.Select(value => string.Format("'{0}'", (value ?? string.Empty).Replace("'", "''"))));

        var query = queryStart + string.Format(queryInTemplate, inString);

        foreach (var values in connection.EnumerateValues(query))
        {
          cancellationToken.ThrowIfCancellationRequested();
          // Type is read here as a string, while the group queries read their Type column as a
          // byte array.
          yield return new SourceFolder(
            id: values[0].AsInt32(),
            name: values[1].AsString(),
            displayOrder: values[2].AsInt32(),
            type: values[3].AsString());
        }
      }
    }
  }
}
