/*
 * Builds the web host with the framework and admin services, creates the tables of this assembly
 * and of the user-role entity, then reads the user from request headers before controllers run.
 */
using Lanvirex.Application;

var builder = WebApplication.CreateBuilder(args);
builder.Services.AddFurionStandIns(typeof(Program).Assembly);
builder.Services.AddAdminStandIns();

var app = builder.Build();
app.UseFurionStandIns();
app.Services.GetRequiredService<ISqlSugarClient>().InitTables(typeof(Program).Assembly, typeof(SysUserRole).Assembly);
app.UseHeaderSignIn();
app.MapControllers();
app.Run();

/// <summary>Entry point, public for the tests' web application factory.</summary>
public partial class Program { }
