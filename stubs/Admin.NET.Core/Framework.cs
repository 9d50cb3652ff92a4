// Stand-in for Admin.NET.Core's framework services (Admin.NET.Core is not served here): SqlSugar setup,
// current user, system config, file upload and small extensions. Sign-in is not rebuilt: the current
// user comes from request headers (X-User-Id, X-Tenant-Id, X-Real-Name, X-Account-Type).
using System.ComponentModel;
using System.Reflection;
using System.Security.Claims;
using System.Text.Json;
using Admin.NET.Core.Service;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SqlSugar;
using Yitter.IdGenerator;

namespace Admin.NET.Core
{
    public static class AdminStandIns
    {
        /// <summary>One SqlSugarScope from the Db settings, the repositories and the framework services.</summary>
        public static IServiceCollection AddAdminStandIns(this IServiceCollection services)
        {
            YitIdHelper.SetIdGenerator(new IdGeneratorOptions(1));
            services.AddSingleton<ISqlSugarClient>(sp =>
            {
                var configuration = sp.GetRequiredService<IConfiguration>();
                return new SqlSugarScope(new ConnectionConfig
                {
                    DbType = Enum.Parse<DbType>(configuration["Db:DbType"] ?? "Sqlite", true),
                    ConnectionString = configuration["Db:ConnectionString"],
                    IsAutoCloseConnection = true,
                    InitKeyType = InitKeyType.Attribute,
                    ConfigureExternalServices = new ConfigureExternalServices
                    {
                        EntityService = (property, column) => column.IsNullable = !column.IsPrimarykey
                    }
                }, db => db.Aop.DataExecuting = (value, info) =>
                {
                    // Long primary keys left at 0 get a new snowflake id on insert.
                    if (info.OperationType == DataFilterType.InsertByObject && info.EntityColumnInfo.IsPrimarykey && value is long id && id == 0)
                        info.SetValue(YitIdHelper.NextId());
                });
            });
            services.AddTransient(typeof(SqlSugarRepository<>));
            services.AddTransient<UserManager>();
            services.AddTransient<SysConfigService>();
            services.AddTransient<SysFileService>();
            return services;
        }

        /// <summary>Creates the tables of all [SugarTable] classes of the assemblies.</summary>
        public static void InitTables(this ISqlSugarClient db, params Assembly[] assemblies)
        {
            db.DbMaintenance.CreateDatabase();
            db.CodeFirst.InitTables(assemblies.SelectMany(u => u.GetTypes()).Where(u => u.IsClass && !u.IsAbstract && u.IsDefined(typeof(SugarTable), false)).ToArray());
        }

        /// <summary>Builds the current user from request headers.</summary>
        public static IApplicationBuilder UseHeaderSignIn(this IApplicationBuilder app) => app.Use((context, next) =>
        {
            var userId = context.Request.Headers["X-User-Id"].ToString();
            if (!string.IsNullOrEmpty(userId))
            {
                var claims = new List<Claim> { new(ClaimConst.UserId, userId) };
                foreach (var (header, claim) in new[] { ("X-Tenant-Id", ClaimConst.TenantId), ("X-Real-Name", ClaimConst.RealName), ("X-Account-Type", ClaimConst.AccountType) })
                {
                    var value = context.Request.Headers[header].ToString();
                    if (!string.IsNullOrEmpty(value)) claims.Add(new Claim(claim, Uri.UnescapeDataString(value)));
                }
                context.User = new ClaimsPrincipal(new ClaimsIdentity(claims, "Header"));
            }
            return next(context);
        });

        public static string ToJson(this object value) => JsonSerializer.Serialize(value);

        public static string GetDescription(this Enum value)
            => value.GetType().GetField(value.ToString())?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();

        /// <summary>Enum value to description.</summary>
        public static Dictionary<int, string> GetEnumDescDictionary(this Type enumType)
            => Enum.GetValues(enumType).Cast<Enum>().GroupBy(Convert.ToInt32).ToDictionary(u => u.Key, u => u.First().GetDescription());
    }

    public static class ClaimConst
    {
        public const string UserId = "UserId";
        public const string TenantId = "TenantId";
        public const string RealName = "RealName";
        public const string AccountType = "AccountType";
    }

    public class UserManager(IHttpContextAccessor httpContextAccessor)
    {
        private string Claim(string type) => httpContextAccessor.HttpContext?.User?.FindFirst(type)?.Value;

        public long UserId => long.TryParse(Claim(ClaimConst.UserId), out var id) ? id : 0;

        public string RealName => Claim(ClaimConst.RealName);

        public bool SuperAdmin => Claim(ClaimConst.AccountType) == "999";

        public bool SysAdmin => Claim(ClaimConst.AccountType) == "888";
    }

    /// <summary>A user's roles.</summary>
    [SugarTable(nameof(SysUserRole), "用户角色")]
    public class SysUserRole
    {
        [SugarColumn(IsPrimaryKey = true)]
        public long Id { get; set; }

        public long UserId { get; set; }

        public long RoleId { get; set; }
    }

    public class SysFile
    {
        public long Id { get; set; }

        public string BucketName { get; set; }

        public string FilePath { get; set; }

        public string Suffix { get; set; }

        public string Url { get; set; }
    }

    public class UploadFileFromBase64Input
    {
        public string FileDataBase64 { get; set; }

        public string ContentType { get; set; }

        public string FileName { get; set; }

        public string FileType { get; set; }

        public string TargetPath { get; set; }
    }
}

namespace Admin.NET.Core.Service
{
    /// <summary>System config values, read from the settings section SysConfig.</summary>
    public class SysConfigService(IConfiguration configuration)
    {
        /// <summary>
        /// Reads the value from configuration; Admin.NET reads it from its system config table. A
        /// missing code here gives default(T).
        /// </summary>
        public Task<T> GetConfigValueByCode<T>(string code)
            => Task.FromResult(configuration.GetSection("SysConfig").GetValue<T>(code));
    }

    /// <summary>Stores uploaded files in the local folder of the Upload:Path setting (bucket "Local").</summary>
    public class SysFileService(IConfiguration configuration)
    {
        /// <summary>
        /// This stub only writes the file to a local folder and returns the record; Admin.NET also
        /// saves the SysFile record to the database.
        /// </summary>
        public async Task<SysFile> UploadFileFromBase64(UploadFileFromBase64Input input)
        {
            var data = input.FileDataBase64;
            var contentType = input.ContentType;
            if (data.StartsWith("data:") && data.Contains(";base64,"))
            {
                contentType ??= data[5..data.IndexOf(';')];
                data = data[(data.IndexOf(',') + 1)..];
            }
            var bytes = Convert.FromBase64String(data);
            var suffix = Path.GetExtension(input.FileName ?? "");
            if (string.IsNullOrEmpty(suffix))
                suffix = contentType?.Contains('/') == true ? "." + contentType.Split('/')[1] : bytes.Length > 3 && bytes[0] == 0x89 && bytes[1] == 0x50 ? ".png" : bytes.Length > 2 && bytes[0] == 0xFF && bytes[1] == 0xD8 ? ".jpg" : "";
            var now = DateTime.Now;
            var filePath = input.TargetPath.Replace("{yyyy}", now.ToString("yyyy")).Replace("{MM}", now.ToString("MM")).Replace("{dd}", now.ToString("dd"));
            var file = new SysFile { Id = YitIdHelper.NextId(), BucketName = "Local", FilePath = filePath, Suffix = suffix };
            var folder = Path.Combine(configuration["Upload:Path"] ?? "files", filePath);
            Directory.CreateDirectory(folder);
            await File.WriteAllBytesAsync(Path.Combine(folder, file.Id + suffix), bytes);
            file.Url = $"/{filePath}/{file.Id}{suffix}";
            return file;
        }
    }
}
