namespace Welvaria.Core.Data;

/// <summary>The kind of database a data source connects to.</summary>
public enum DatabaseKind { SqlServer, Odbc }
