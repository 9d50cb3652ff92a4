// Stand-in for Admin.NET.Core's SqlSugar repository, paging and ordering helpers (Admin.NET.Core is not
// served here). The work is SqlSugar's.
using System.Text.RegularExpressions;
using SqlSugar;

namespace Admin.NET.Core
{
    public class SqlSugarRepository<T> : SimpleClient<T> where T : class, new()
    {
        /// <summary>
        /// Always uses the client it is given, whereas Admin.NET's repository picks its database
        /// from the entity's tenant settings.
        /// </summary>
        public SqlSugarRepository(ISqlSugarClient context) : base(context)
        {
        }

        /// <summary>The root client, whose CreateContext opens a unit of work.</summary>
        public ISqlSugarClient RootContext => Context;

        public new SqlSugarRepository<TChange> Change<TChange>() where TChange : class, new() => new(Context);
    }

    public class BasePageInput
    {
        public int Page { get; set; } = 1;

        public int PageSize { get; set; } = 20;

        /// <summary>Sort field.</summary>
        public string Field { get; set; }

        /// <summary>Sort order, DescStr for descending.</summary>
        public string Order { get; set; }

        public string DescStr { get; set; } = "descend";
    }

    public class SqlSugarPagedList<T>
    {
        public int Page { get; set; }

        public int PageSize { get; set; }

        public int Total { get; set; }

        public int TotalPages { get; set; }

        public IEnumerable<T> Items { get; set; }
    }

    public static class SqlSugarPagedExtensions
    {
        public static async Task<SqlSugarPagedList<T>> ToPagedListAsync<T>(this ISugarQueryable<T> query, int pageIndex, int pageSize)
        {
            RefAsync<int> total = 0;
            var items = await query.ToPageListAsync(pageIndex, pageSize, total);
            return new SqlSugarPagedList<T> { Page = pageIndex, PageSize = pageSize, Total = total, TotalPages = pageSize > 0 ? (total + pageSize - 1) / pageSize : 0, Items = items };
        }

        /// <summary>Orders by the input's field when it names a column, else by the default field.</summary>
        public static ISugarQueryable<T> OrderBuilder<T>(this ISugarQueryable<T> query, BasePageInput input, string prefix = "", string defaultSortField = "Id", bool descSort = true)
        {
            var field = !string.IsNullOrEmpty(input.Field) && Regex.IsMatch(input.Field, "^[A-Za-z_][A-Za-z0-9_]*$") ? input.Field : defaultSortField;
            var desc = string.IsNullOrEmpty(input.Field) ? descSort : input.Order == input.DescStr;
            return string.IsNullOrEmpty(field) ? query : query.OrderBy($"{prefix}{field} {(desc ? "desc" : "asc")}");
        }
    }
}

namespace SqlSugar
{
    /// <summary>Stand-in for QueryableByObject and Navigate.GetName of newer SqlSugar versions than the served one.</summary>
    public static class QueryableByObjectExtensions
    {
        public static string GetName(this Navigate navigate) => navigate.Name;

        public static ObjectQueryable QueryableByObject(this ISqlSugarClient db, Type entityType)
            => new(typeof(ISqlSugarClient).GetMethods().First(u => u.Name == nameof(ISqlSugarClient.Queryable) && u.IsGenericMethod && u.GetGenericArguments().Length == 1 && u.GetParameters().Length == 0)
                .MakeGenericMethod(entityType).Invoke(db, null), typeof(ISugarQueryable<>).MakeGenericType(entityType));

        public class ObjectQueryable(object queryable, Type queryableType)
        {
            public ObjectQueryable Where(string whereString, object parameters)
                => new(queryableType.GetMethod(nameof(Where), [typeof(string), typeof(object)]).Invoke(queryable, [whereString, parameters]), queryableType);

            public object First() => queryableType.GetMethod(nameof(First), Type.EmptyTypes).Invoke(queryable, null);
        }
    }
}
