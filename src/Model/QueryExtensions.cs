/*
 * Adds query helpers. IncludeNavCol finds Navigate-marked properties by reflection and calls
 * SqlSugar's Includes for each chain. Three role filters narrow dynamic queries to the warehouses,
 * areas or owners the current user's roles grant, resolving UserManager and StkRoleWhAreaService
 * from the given provider on each call. Prop turns a property lambda into the property's name.
 */
using System.Linq.Expressions;
using System.Reflection;
using Lanvirex.Application;

namespace Lanvirex.Core.Extension
{
    public static class QueryExtensions
    {
        /// <summary>Includes every navigation of T; isDeep also the navigations below those, at every level.</summary>
        public static ISugarQueryable<T> IncludeNavCol<T>(this ISugarQueryable<T> query, bool isDeep = false)
        {
            // For QmInspect with isDeep, the chains are [Entries, DefectEntries,
            // DefectProcessEntries] and [BarcodeEntries, Barcode]; the shorter prefixes are loaded
            // by these longer Includes, so the prefixes are not included again.
            foreach (var chain in NavChains(typeof(T), isDeep))
                query = Include(query, chain);
            return query;
        }

        private static IEnumerable<PropertyInfo[]> NavChains(Type type, bool isDeep)
        {
            foreach (var nav in NavProperties(type))
            {
                // Materialised so Count can be tested: a navigation with nothing below it yields
                // itself as a one-step chain; otherwise it yields one chain per deeper path, with
                // itself in front.
                var subChains = isDeep ? NavChains(NavTargetType(nav), true).ToList() : new List<PropertyInfo[]>();
                if (subChains.Count == 0)
                    yield return new[] { nav };
                foreach (var subChain in subChains)
                    yield return subChain.Prepend(nav).ToArray();
            }
        }

        private static IEnumerable<PropertyInfo> NavProperties(Type type)
            => type.GetProperties().Where(u => u.IsDefined(typeof(Navigate), true));

        private static Type NavTargetType(PropertyInfo nav)
            => nav.PropertyType.IsGenericType ? nav.PropertyType.GetGenericArguments()[0] : nav.PropertyType;

        /// <summary>Calls the Includes overload that takes lambdas for the given chain of navigations.</summary>
        private static ISugarQueryable<T> Include<T>(ISugarQueryable<T> query, params PropertyInfo[] chain)
        {
            var lambdas = chain.Select((u, i) =>
            {
                // The first lambda takes T; each later one takes the element type of the previous
                // step, so [Entries, DefectEntries] becomes u => u.Entries on QmInspect and u =>
                // u.DefectEntries on QmInspectEntry.
                var parameter = Expression.Parameter(i == 0 ? typeof(T) : NavTargetType(chain[i - 1]), "u");
                return Expression.Lambda(Expression.Property(parameter, u), parameter);
            }).ToArray();
            var targets = chain.Select(NavTargetType).ToArray();
            // Picks the generic Includes overload with one type argument and one parameter per
            // step, closes it over the element types, and keeps the first whose parameters are
            // exactly Expression of each lambda's delegate type; First throws if no overload
            // matches.
            var method = typeof(ISugarQueryable<T>).GetMethods()
                .Where(u => u.Name == nameof(ISugarQueryable<T>.Includes) && u.IsGenericMethodDefinition && u.GetGenericArguments().Length == chain.Length && u.GetParameters().Length == chain.Length)
                .Select(u => u.MakeGenericMethod(targets))
                .First(u => u.GetParameters().Select(p => p.ParameterType).SequenceEqual(lambdas.Select(l => typeof(Expression<>).MakeGenericType(l.Type))));
            // Called by reflection because the step types are known only at run time.
            return (ISugarQueryable<T>)method.Invoke(query, lambdas);
        }

        /// <summary>Outside super and system admins, rows of a warehouse must be of one the user's roles may use.</summary>
        public static void AddWarehouseFilter(this ISugarQueryable<dynamic> query, IDictionary<string, QueryColumnInfo> columnInfos, IServiceProvider serviceProvider)
            => AddRoleWhAreaFilter(query, columnInfos, serviceProvider, nameof(StkRoleWhArea.WarehouseId), u => u.WarehouseId);

        public static void AddWhAreaFilter(this ISugarQueryable<dynamic> query, IDictionary<string, QueryColumnInfo> columnInfos, IServiceProvider serviceProvider)
            => AddRoleWhAreaFilter(query, columnInfos, serviceProvider, nameof(StkRoleWhArea.WhAreaId), u => u.WhAreaId);

        public static void AddOwnerFilter(this ISugarQueryable<dynamic> query, IDictionary<string, QueryColumnInfo> columnInfos, IServiceProvider serviceProvider)
            => AddRoleWhAreaFilter(query, columnInfos, serviceProvider, nameof(StkRoleWhArea.OwnerId), u => u.OwnerId);

        private static void AddRoleWhAreaFilter(ISugarQueryable<dynamic> query, IDictionary<string, QueryColumnInfo> columnInfos, IServiceProvider serviceProvider, string fieldName, Func<StkRoleWhArea, long?> selector)
        {
            var userManager = serviceProvider.GetService<UserManager>();
            // Returns without filtering when the queried entity has no such column or the user is
            // a super or system admin.
            if (!columnInfos.ContainsKey(fieldName) || userManager.SuperAdmin || userManager.SysAdmin)
                return;
            // Rows granting warehouses 5, 5 and 7 plus one with null give [5, 7].
            var ids = serviceProvider.GetService<StkRoleWhAreaService>().GetUserRoleWhAreas(userManager.UserId)
                .Select(selector).Where(u => u.HasValue).Select(u => u.Value).Distinct().ToArray();
            // With no granted ids, only rows whose column is null stay; otherwise rows with a null
            // column or an id in the list stay. The method returns nothing, so callers keep using
            // the query object they passed in.
            if (ids.Length == 0)
                query.Where($"{fieldName} IS NULL");
            else
                query.Where($"({fieldName} IS NULL OR {fieldName} IN (@{fieldName}s))", new[] { new SugarParameter($"@{fieldName}s", ids) });
        }
    }

    public static class Prop
    {
        public static string GetPropertyName<T>(Expression<Func<T, object>> expression)
        {
            // A value-type member boxed to object arrives wrapped in a Convert node, so u => u.Qty
            // is unwrapped to reach Qty; a body that is not a member access fails the cast.
            var body = expression.Body is UnaryExpression unary ? unary.Operand : expression.Body;
            return ((MemberExpression)body).Member.Name;
        }
    }
}
