/*
 * Entity Framework context over the Log.db SQLite file with the five log sets. LogDatabaseTable
 * builds it with pool true; the options constructor serves dependency injection.
 */
using System.IO;

using BOSCommon;
using BOSCommon.Database;
using BOSCommon.Log.Data;

using Microsoft.EntityFrameworkCore;

namespace RendaLia.Database.Logs
{
	public class LogContext : DbContext
	{
		public static readonly string FileName = "Log.db";
		private readonly bool _pool;

		public LogContext(bool pool)
		{
			_pool = pool;
		}

		public LogContext(DbContextOptions<LogContext> options) : base(options)
		{
		}
		public static string FilePath { get => Path.Combine(BOSCommon.Helpers.Instance.RendaLiaInstance.Server.GetAppDataDir(), FileName); }

		protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
		{
			// Added before the IsConfigured check, so the search SQL functions are registered even
			// when the options came from dependency injection.
			optionsBuilder.AddInterceptors(LogTextSearch.FunctionInterceptor.Instance);

			if (optionsBuilder.IsConfigured)
			{
				return;
			}

			string connectionString = $"Data Source={FilePath}";
			//* only use pooling if we're adding the connection outside of the DI (AddDbContextPool in StartUp.cs)
			if (false == _pool)
			{
				// Turns off connection pooling for contexts built with pool false.
				connectionString += ";Pooling=false";
			}

			optionsBuilder.UseSqlite(connectionString);
			optionsBuilder.AddInterceptors(new SqlitePragmaInterceptor(BOSCommon.Helpers.Instance.RendaLiaInstance.Server?.HardwareInfo?.IsSdCardHardware ?? false));
		}

		protected override void OnModelCreating(ModelBuilder modelBuilder)
		{
			LogTextSearch.ConfigureModel(modelBuilder);
		}

		public DbSet<AdminLog> Admin { get; set; }
		public DbSet<DebugLog> Debug { get; set; }
		public DbSet<DevicesLog> Devices { get; set; }
		public DbSet<MonitorLog> Monitor { get; set; }
		public DbSet<UsersLog> Users { get; set; }
	}
}
