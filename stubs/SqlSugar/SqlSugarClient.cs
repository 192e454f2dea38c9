// Stand-in for SqlSugarCore (not served here): the client, its Ado, CodeFirst and transactions, over MySqlConnector.
// Tables are named after the entity class and columns after its properties; queries load a table's rows and run the
// caller's expressions on them in memory.
using System.Data;
using System.Reflection;
using MySqlConnector;

namespace SqlSugar;

/// <summary>
/// Only these three settings exist, and a column always takes its property's name; SqlSugar's
/// SugarColumn also offers ColumnName, length, nullability and column type, which cannot be
/// expressed here.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class SugarColumn : Attribute
{
    public bool IsPrimaryKey { get; set; }
    public bool IsIdentity { get; set; }
    public bool IsIgnore { get; set; }
}

public enum OrderByType { Asc, Desc }

public class SqlSugarClient
{
    private readonly string _connectionString;
    private MySqlTransaction? _transaction;

    public SqlSugarClient(string connectionString)
    {
        _connectionString = connectionString;
        Ado = new AdoProvider(this);
        CodeFirst = new CodeFirstProvider(this);
    }

    public AdoProvider Ado { get; }
    public CodeFirstProvider CodeFirst { get; }

    public SugarQueryable<T> Queryable<T>() where T : class, new() =>
        new(this, () => Ado.SqlQueryAsync<T>($"SELECT * FROM `{Table<T>.Name}`"));

    public SimpleClient<T> GetSimpleClient<T>() where T : class, new() => new(this);
    public Insertable<T> Insertable<T>(T row) where T : class, new() => new(this, [row]);
    public Insertable<T> Insertable<T>(List<T> rows) where T : class, new() => new(this, rows);
    public Updateable<T> Updateable<T>(T row) where T : class, new() => new(this, [row]);
    public Updateable<T> Updateable<T>(List<T> rows) where T : class, new() => new(this, rows);
    public Deleteable<T> Deleteable<T>() where T : class, new() => new(this);

    /// <summary>Holds one connection and its transaction until commit or rollback.</summary>
    public async Task BeginTranAsync()
    {
        var connection = new MySqlConnection(_connectionString);
        await connection.OpenAsync();
        _transaction = await connection.BeginTransactionAsync();
    }

    public Task CommitTranAsync() => EndTranAsync(true);
    public Task RollbackTranAsync() => EndTranAsync(false);

    private async Task EndTranAsync(bool commit)
    {
        if (_transaction == null) return;
        var connection = _transaction.Connection!;
        if (commit) await _transaction.CommitAsync(); else await _transaction.RollbackAsync();
        _transaction = null;
        await connection.DisposeAsync();
    }

    internal async Task<TResult> RunAsync<TResult>(string sql, object? parameters, Func<MySqlCommand, Task<TResult>> run)
    {
        var connection = _transaction?.Connection ?? new MySqlConnection(_connectionString);
        try
        {
            if (_transaction == null) await connection.OpenAsync();
            using var command = new MySqlCommand(sql, connection, _transaction);
            var values = parameters as IDictionary<string, object?>
                ?? parameters?.GetType().GetProperties().ToDictionary(p => p.Name, p => p.GetValue(parameters));
            foreach (var (name, value) in values ?? new Dictionary<string, object?>())
                command.Parameters.AddWithValue("@" + name, Table.ToDb(value));
            return await run(command);
        }
        finally
        {
            if (_transaction == null) await connection.DisposeAsync();
        }
    }
}

public class AdoProvider(SqlSugarClient db)
{
    public Task<int> ExecuteCommandAsync(string sql, object? parameters = null) =>
        db.RunAsync(sql, parameters, c => c.ExecuteNonQueryAsync());

    public Task<DataTable> GetDataTableAsync(string sql, object? parameters = null) =>
        db.RunAsync(sql, parameters, async c =>
        {
            var table = new DataTable();
            using var reader = await c.ExecuteReaderAsync();
            table.Load(reader);
            return table;
        });

    public Task<List<T>> SqlQueryAsync<T>(string sql, object? parameters = null) where T : new() =>
        db.RunAsync(sql, parameters, async c =>
        {
            var rows = new List<T>();
            using var reader = await c.ExecuteReaderAsync();
            var columns = Table.ColumnsOf(typeof(T)).ToDictionary(p => p.Name, StringComparer.OrdinalIgnoreCase);
            while (await reader.ReadAsync())
            {
                var row = new T();
                for (var i = 0; i < reader.FieldCount; i++)
                {
                    if (columns.TryGetValue(reader.GetName(i), out var property) && !reader.IsDBNull(i))
                        property.SetValue(row, Table.FromDb(reader.GetValue(i), property.PropertyType));
                }
                rows.Add(row);
            }
            return rows;
        });
}

public class CodeFirstProvider(SqlSugarClient db)
{
    /// <summary>Creates each missing table from the entity's properties and key.</summary>
    public void InitTables(params Type[] entityTypes)
    {
        foreach (var type in entityTypes)
        {
            var key = Table.KeyOf(type);
            var columns = Table.ColumnsOf(type).Select(p => $"`{p.Name}` {Table.SqlType(p, p == key)}");
            if (key != null) columns = columns.Append($"PRIMARY KEY (`{key.Name}`)");
            // Only missing tables are created, and an existing table keeps its columns unchanged,
            // whereas SqlSugar's InitTables also adds columns for properties the existing table
            // lacks.
            db.Ado.ExecuteCommandAsync($"CREATE TABLE IF NOT EXISTS `{type.Name}` ({string.Join(", ", columns)}) DEFAULT CHARSET=utf8mb4")
                .GetAwaiter().GetResult();
        }
    }
}

internal static class Table
{
    /// <summary>The scalar properties; one hidden by <c>new</c> gives way to the one that hides it.</summary>
    public static PropertyInfo[] ColumnsOf(Type type) => type.GetProperties()
        .Where(p => p.CanWrite && p.GetCustomAttribute<SugarColumn>()?.IsIgnore != true && IsScalar(p.PropertyType))
        .GroupBy(p => p.Name)
        .Select(g => g.First(p => g.All(o => o == p || p.DeclaringType!.IsSubclassOf(o.DeclaringType!)))).ToArray();

    public static PropertyInfo? KeyOf(Type type) =>
        ColumnsOf(type).FirstOrDefault(p => p.GetCustomAttribute<SugarColumn>()?.IsPrimaryKey == true);

    private static bool IsScalar(Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
               || type == typeof(DateTime) || type == typeof(Guid);
    }

    public static string SqlType(PropertyInfo property, bool isKey)
    {
        var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
        var sql = type == typeof(string) ? (isKey ? "VARCHAR(191)" : "LONGTEXT")
            : type == typeof(long) ? "BIGINT"
            : type == typeof(bool) ? "TINYINT(1)"
            : type == typeof(decimal) ? "DECIMAL(20,6)"
            : type == typeof(double) || type == typeof(float) ? "DOUBLE"
            : type == typeof(DateTime) ? "DATETIME(6)"
            : type == typeof(Guid) ? "CHAR(36)"
            : "INT";
        if (!isKey) return sql + " NULL";
        return sql + (property.GetCustomAttribute<SugarColumn>()!.IsIdentity ? " NOT NULL AUTO_INCREMENT" : " NOT NULL");
    }

    public static object ToDb(object? value) => value switch
    {
        null => DBNull.Value,
        Enum e => Convert.ToInt32(e),
        Guid g => g.ToString(),
        _ => value
    };

    public static object FromDb(object value, Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        if (type.IsEnum) return Enum.ToObject(type, Convert.ToInt32(value));
        if (type == typeof(Guid)) return value is Guid g ? g : Guid.Parse(value.ToString()!);
        return Convert.ChangeType(value, type);
    }
}

internal static class Table<T>
{
    /// <summary>
    /// The table name is always the class name; SqlSugar's SugarTable attribute, which maps a class
    /// to another table name, has no counterpart here.
    /// </summary>
    public static readonly string Name = typeof(T).Name;
    public static readonly PropertyInfo[] Columns = Table.ColumnsOf(typeof(T));
    public static PropertyInfo Key => Table.KeyOf(typeof(T)) ?? throw new InvalidOperationException($"{Name} has no primary key");
    public static bool IsIdentity => Key.GetCustomAttribute<SugarColumn>()!.IsIdentity;

    public static Dictionary<string, object?> Values(T row, IEnumerable<PropertyInfo> columns) =>
        columns.ToDictionary(p => p.Name, p => p.GetValue(row));
}
