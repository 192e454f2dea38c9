// Stand-in for SqlSugarCore (not served here): queries, joins and writes. A query evaluates the caller's expressions
// on the table's rows; a predicate that meets a null (a NullReferenceException, an empty Nullable) does not match, as in SQL.
using System.Linq.Expressions;
using System.Reflection;

namespace SqlSugar;

internal static class Sql
{
    public static bool Test(Func<bool> predicate)
    {
        try { return predicate(); }
        catch (Exception e) when (e is NullReferenceException or InvalidOperationException) { return false; }
    }

    /// <summary>The columns named by <c>t => new { t.A, B = t.B }</c>.</summary>
    public static List<string> ColumnNames(LambdaExpression columns)
    {
        var body = columns.Body is UnaryExpression u ? u.Operand : columns.Body;
        return body switch
        {
            NewExpression n => n.Arguments.Select((a, i) => a is MemberExpression m ? m.Member.Name : n.Members![i].Name).ToList(),
            MemberInitExpression mi => mi.Bindings.Select(b => b.Member.Name).ToList(),
            MemberExpression m => [m.Member.Name],
            _ => throw new NotSupportedException(columns.ToString())
        };
    }

    /// <summary>Each kept row with every other row it matches, or once with none, as an outer join keeps it.</summary>
    public static List<object?[]> OuterJoin<TKept, TOther>(List<TKept> kept, List<TOther> others, Func<TKept, TOther, bool> match,
        Func<TKept, TOther?, object?[]> row) => kept.SelectMany(k =>
    {
        var matches = others.Where(o => Test(() => match(k, o))).ToList();
        return matches.Count == 0 ? [row(k, default)] : matches.Select(o => row(k, o));
    }).ToList();

    public static T OrNew<T>(object? row) => row is T t ? t : Activator.CreateInstance<T>();

    /// <summary>Text compared as MariaDB's default collation (utf8mb4_general_ci) does: ==, != and a list's Contains ignore case.</summary>
    public class IgnoreCase : ExpressionVisitor
    {
        private static readonly MethodInfo EqualsIgnoringCase =
            typeof(string).GetMethod(nameof(string.Equals), [typeof(string), typeof(string), typeof(StringComparison)])!;

        protected override Expression VisitBinary(BinaryExpression node)
        {
            if (node.Left.Type != typeof(string) || node.NodeType is not (ExpressionType.Equal or ExpressionType.NotEqual)) return base.VisitBinary(node);
            var equal = Expression.Call(EqualsIgnoringCase, Visit(node.Left), Visit(node.Right), Expression.Constant(StringComparison.OrdinalIgnoreCase));
            return node.NodeType == ExpressionType.Equal ? equal : Expression.Not(equal);
        }

        protected override Expression VisitMethodCall(MethodCallExpression node)
        {
            var list = node.Object ?? node.Arguments[0];
            if (node.Method.Name != nameof(Enumerable.Contains) || list.Type == typeof(string) || node.Arguments[^1].Type != typeof(string))
                return base.VisitMethodCall(node);
            return Expression.Call(typeof(Enumerable), nameof(Enumerable.Contains), [typeof(string)], Visit(list), Visit(node.Arguments[^1]),
                Expression.Constant(StringComparer.OrdinalIgnoreCase, typeof(IEqualityComparer<string>)));
        }
    }
}

public class SugarQueryable<T>(SqlSugarClient db, Func<Task<List<T>>> source)
{
    private readonly List<Func<IEnumerable<T>, IEnumerable<T>>> _steps = new();

    /// <summary>
    /// Each step runs on the loaded rows in the order it was added, so Take before Where keeps the
    /// first rows and then filters them; SqlSugar builds one SQL statement, in which the filter
    /// always comes before the limit whatever the call order.
    /// </summary>
    private SugarQueryable<T> Then(Func<IEnumerable<T>, IEnumerable<T>> step)
    {
        _steps.Add(step);
        return this;
    }

    public SugarQueryable<T> Where(Expression<Func<T, bool>> predicate)
    {
        var test = ((Expression<Func<T, bool>>)new Sql.IgnoreCase().Visit(predicate)).Compile();
        return Then(rows => rows.Where(r => Sql.Test(() => test(r))));
    }

    /// <summary>A second OrderBy adds a later key, as <c>ORDER BY a, b</c> does.</summary>
    public SugarQueryable<T> OrderBy<TKey>(Expression<Func<T, TKey>> key, OrderByType type = OrderByType.Asc)
    {
        var get = key.Compile();
        return Then(rows => rows is IOrderedEnumerable<T> sorted
            ? type == OrderByType.Asc ? sorted.ThenBy(get) : sorted.ThenByDescending(get)
            : type == OrderByType.Asc ? rows.OrderBy(get) : rows.OrderByDescending(get));
    }

    public SugarQueryable<T> Take(int count) => Then(rows => rows.Take(count));

    public SugarQueryable<TResult> Select<TResult>(Expression<Func<T, TResult>> selector)
    {
        var select = selector.Compile();
        return new(db, async () => (await ToListAsync()).Select(select).ToList());
    }

    public async Task<List<T>> ToListAsync() => _steps.Aggregate((IEnumerable<T>)await source(), (rows, step) => step(rows)).ToList();

    /// <summary>pageIndex counts from 1.</summary>
    public async Task<List<T>> ToPageListAsync(int pageIndex, int pageSize) =>
        (await ToListAsync()).Skip((Math.Max(pageIndex, 1) - 1) * pageSize).Take(pageSize).ToList();

    public async Task<T?> FirstAsync(Expression<Func<T, bool>>? predicate = null) =>
        (await (predicate == null ? this : Where(predicate)).ToListAsync()).FirstOrDefault();

    public async Task<int> CountAsync(Expression<Func<T, bool>>? predicate = null) =>
        (await (predicate == null ? this : Where(predicate)).ToListAsync()).Count;

    /// <summary>Every right-hand row, with its matching left rows or none.</summary>
    public SugarQueryable<T, T2> RightJoin<T2>(Expression<Func<T, T2, bool>> on) where T2 : class, new()
    {
        var match = on.Compile();
        return new(db, async () => Sql.OuterJoin(await db.Queryable<T2>().ToListAsync(), await ToListAsync(),
            (right, left) => match(left, right), (right, left) => [left, right]));
    }
}

public class SugarQueryable<T, T2>(SqlSugarClient db, Func<Task<List<object?[]>>> rows)
{
    /// <summary>Every joined row, with its matching right-hand rows or none.</summary>
    public SugarQueryable<T, T2, T3> LeftJoin<T3>(Expression<Func<T, T2, T3, bool>> on) where T3 : class, new()
    {
        var match = on.Compile();
        return new(db, async () => Sql.OuterJoin(await rows(), await db.Queryable<T3>().ToListAsync(),
            (row, right) => match((T)row[0]!, (T2)row[1]!, right), (row, right) => [.. row, right]));
    }
}

public class SugarQueryable<T, T2, T3>(SqlSugarClient db, Func<Task<List<object?[]>>> rows)
{
    public SugarQueryable<T, T2, T3> Where(Expression<Func<T, T2, bool>> predicate)
    {
        // Unlike the single-table Where, this predicate is compiled without the case-ignoring
        // rewrite, so string equality here is case-sensitive, while MariaDB's default collation
        // would ignore case.
        var test = predicate.Compile();
        return new(db, async () => (await rows()).Where(r => Sql.Test(() => test((T)r[0]!, (T2)r[1]!))).ToList());
    }

    /// <summary>A side that matched nothing reads as empty columns, as SQL's nulls do.</summary>
    public SugarQueryable<TResult> Select<TResult>(Expression<Func<T, T2, T3, TResult>> selector)
    {
        var select = selector.Compile();
        return new(db, async () => (await rows()).Select(r => select(Sql.OrNew<T>(r[0]), Sql.OrNew<T2>(r[1]), Sql.OrNew<T3>(r[2]))).ToList());
    }
}

public class Insertable<T>(SqlSugarClient db, List<T> rows) where T : class, new()
{
    public async Task<int> ExecuteCommandAsync()
    {
        foreach (var row in rows) await InsertAsync(db, row);
        return rows.Count;
    }

    /// <summary>Inserts the row; an identity key left at 0 is given by the database.</summary>
    internal static async Task InsertAsync(SqlSugarClient db, T row, bool orUpdate = false)
    {
        var identity = Table<T>.IsIdentity && Convert.ToInt64(Table<T>.Key.GetValue(row)) == 0;
        var columns = Table<T>.Columns.Where(p => !(identity && p == Table<T>.Key)).ToList();
        var sql = $"INSERT INTO `{Table<T>.Name}` ({string.Join(",", columns.Select(p => $"`{p.Name}`"))}) " +
                  $"VALUES ({string.Join(",", columns.Select(p => "@" + p.Name))})";
        if (orUpdate)
            sql += " ON DUPLICATE KEY UPDATE " + string.Join(",", columns.Select(p => $"`{p.Name}`=VALUES(`{p.Name}`)"));
        var id = await db.RunAsync(sql, Table<T>.Values(row, columns), async c =>
        {
            await c.ExecuteNonQueryAsync();
            return c.LastInsertedId;
        });
        // The generated id is written back into the entity after an identity insert; SqlSugar's
        // plain ExecuteCommandAsync leaves the entity as it was and hands the id back only through
        // its identity-returning variants.
        if (identity) Table<T>.Key.SetValue(row, Convert.ChangeType(id, Table<T>.Key.PropertyType));
    }
}

public class Updateable<T>(SqlSugarClient db, List<T> rows) where T : class, new()
{
    private List<string>? _columns;

    public Updateable<T> UpdateColumns(Expression<Func<T, object>> columns) => SetColumns(Sql.ColumnNames(columns));

    internal Updateable<T> SetColumns(List<string> columns)
    {
        _columns = columns;
        return this;
    }

    /// <summary>Updates the rows by their key: all columns, or those of UpdateColumns.</summary>
    public async Task<int> ExecuteCommandAsync()
    {
        var key = Table<T>.Key;
        var columns = Table<T>.Columns.Where(p => p != key && (_columns == null || _columns.Contains(p.Name))).ToList();
        var sql = $"UPDATE `{Table<T>.Name}` SET {string.Join(",", columns.Select(p => $"`{p.Name}`=@{p.Name}"))} WHERE `{key.Name}`=@{key.Name}";
        var changed = 0;
        foreach (var row in rows)
            changed += await db.Ado.ExecuteCommandAsync(sql, Table<T>.Values(row, columns.Append(key)));
        return changed;
    }
}

public class Deleteable<T>(SqlSugarClient db) where T : class, new()
{
    private Expression<Func<T, bool>>? _predicate;

    public Deleteable<T> Where(Expression<Func<T, bool>> predicate)
    {
        _predicate = predicate;
        return this;
    }

    public async Task<int> ExecuteCommandAsync()
    {
        if (_predicate == null) return await db.Ado.ExecuteCommandAsync($"DELETE FROM `{Table<T>.Name}`");
        var key = Table<T>.Key;
        var deleted = 0;
        // Matching rows are loaded and then deleted one at a time by primary key, so a table
        // without a key throws here, whereas SqlSugar sends a single DELETE with the predicate as
        // its WHERE clause.
        foreach (var row in await db.Queryable<T>().Where(_predicate).ToListAsync())
            deleted += await db.Ado.ExecuteCommandAsync($"DELETE FROM `{Table<T>.Name}` WHERE `{key.Name}`=@id", new { id = key.GetValue(row) });
        return deleted;
    }
}

/// <summary>A client for one table.</summary>
public class SimpleClient<T>(SqlSugarClient db) where T : class, new()
{
    public SqlSugarClient Context => db;
    public SugarQueryable<T> AsQueryable() => db.Queryable<T>();
    public Task<T?> GetFirstAsync(Expression<Func<T, bool>> predicate) => AsQueryable().FirstAsync(predicate);
    public Task<List<T>> GetListAsync(Expression<Func<T, bool>> predicate) => AsQueryable().Where(predicate).ToListAsync();
    public Task<int> CountAsync(Expression<Func<T, bool>> predicate) => AsQueryable().CountAsync(predicate);

    /// <summary>Inserts the row, or updates the row of the same key.</summary>
    public async Task<bool> InsertOrUpdateAsync(T row)
    {
        await Insertable<T>.InsertAsync(db, row, orUpdate: true);
        return true;
    }

    public async Task<bool> InsertOrUpdateAsync(List<T> rows)
    {
        foreach (var row in rows) await InsertOrUpdateAsync(row);
        return true;
    }

    /// <summary>Sets just the columns of <c>t => new T { … }</c> on the rows that match.</summary>
    public async Task<bool> UpdateAsync(Expression<Func<T, T>> columns, Expression<Func<T, bool>> predicate)
    {
        var names = Sql.ColumnNames(columns);
        var update = columns.Compile();
        var rows = await AsQueryable().Where(predicate).ToListAsync();
        foreach (var row in rows)
        {
            var values = update(row);
            foreach (var property in Table<T>.Columns.Where(p => names.Contains(p.Name)))
                property.SetValue(row, property.GetValue(values));
        }
        if (rows.Count > 0) await new Updateable<T>(db, rows).SetColumns(names).ExecuteCommandAsync();
        return rows.Count > 0;
    }
}
