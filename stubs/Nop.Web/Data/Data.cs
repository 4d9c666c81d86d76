// Stand-in for nopCommerce: the data layer (SQLite through linq2db, repository, table names, schema builders, migrations).
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Builders.Create.Table;
using FluentMigrator.Infrastructure;
using FluentMigrator.Runner;
using FluentMigrator.Runner.Initialization;
using LinqToDB;
using LinqToDB.Data;
using LinqToDB.DataProvider.SQLite;
using Nop.Core;
using Nop.Core.Events;
using Nop.Data.Mapping;
using Nop.Data.Mapping.Builders;
using Nop.Data.Migrations;
using Nop.Services.Events;

namespace Nop.Data
{
	public static class DataSettingsManager
	{
		public static string GetConnectionString(IConfiguration configuration, string contentRoot)
		{
			var cs = configuration.GetConnectionString("Nop");
			if (!string.IsNullOrEmpty(cs)) return cs;
			Directory.CreateDirectory(Path.Combine(contentRoot, "App_Data"));
			return $"Data Source={Path.Combine(contentRoot, "App_Data", "nop.db")}";
		}
	}

	/// <summary>
	/// This stub reaches SQLite through linq2db. nopCommerce supports SQL Server, MySQL and
	/// PostgreSQL.
	/// </summary>
	public class NopDataConnection(string connectionString) : DataConnection(new DataOptions().UseSQLite(connectionString, SQLiteProvider.Microsoft));

	public interface IRepository<TEntity> where TEntity : BaseEntity
	{
		IQueryable<TEntity> Table { get; }
		Task<TEntity> GetByIdAsync(int? id);
		Task InsertAsync(TEntity entity, bool publishEvent = true);
		Task UpdateAsync(TEntity entity, bool publishEvent = true);
		Task DeleteAsync(TEntity entity, bool publishEvent = true);
	}

	public class EntityRepository<TEntity>(NopDataConnection db, IEventPublisher eventPublisher) : IRepository<TEntity> where TEntity : BaseEntity
	{
		private static string TableName => NameCompatibilityManager.GetTableName(typeof(TEntity));

		public IQueryable<TEntity> Table => db.GetTable<TEntity>().TableName(TableName);

		public async Task<TEntity> GetByIdAsync(int? id) => id is > 0 ? await Table.FirstOrDefaultAsync(e => e.Id == id.Value) : null;

		public async Task InsertAsync(TEntity entity, bool publishEvent = true)
		{
			entity.Id = await db.InsertWithInt32IdentityAsync(entity, tableName: TableName);
			if (publishEvent) await eventPublisher.PublishAsync(new EntityInsertedEvent<TEntity>(entity));
		}

		public async Task UpdateAsync(TEntity entity, bool publishEvent = true)
		{
			await db.UpdateAsync(entity, tableName: TableName);
			if (publishEvent) await eventPublisher.PublishAsync(new EntityUpdatedEvent<TEntity>(entity));
		}

		public async Task DeleteAsync(TEntity entity, bool publishEvent = true)
		{
			// This stub always removes the row. nopCommerce's repository instead sets Deleted and
			// updates the row for entities that implement ISoftDeletedEntity.
			await db.DeleteAsync(entity, tableName: TableName);
			if (publishEvent) await eventPublisher.PublishAsync(new EntityDeletedEvent<TEntity>(entity));
		}
	}
}

namespace Nop.Data.Mapping
{
	public interface INameCompatibility
	{
		Dictionary<Type, string> TableNames { get; }
		Dictionary<(Type, string), string> ColumnName { get; }
	}

	public static class NameCompatibilityManager
	{
		private static readonly Dictionary<Type, string> _tableNames = new();

		public static void Initialize(IEnumerable<Type> nameCompatibilityTypes)
		{
			foreach (var t in nameCompatibilityTypes)
				foreach (var (type, name) in ((INameCompatibility)Activator.CreateInstance(t)).TableNames)
					_tableNames[type] = name;
		}

		/// <summary>
		/// Initialize reads only TableNames, so ColumnName entries never take effect in this stub.
		/// nopCommerce's name compatibility also renames columns.
		/// </summary>
		public static string GetTableName(Type type) => _tableNames.TryGetValue(type, out var name) ? name : type.Name;
	}
}

namespace Nop.Data.Mapping.Builders
{
	public interface IEntityBuilder
	{
		void MapEntity(CreateTableExpressionBuilder table);
	}

	public abstract class NopEntityBuilder<TEntity> : IEntityBuilder where TEntity : BaseEntity
	{
		public abstract void MapEntity(CreateTableExpressionBuilder table);
	}
}

namespace Nop.Data.Extensions
{
	public static class FluentMigratorExtensions
	{
		public static void RetrieveTableExpressions(this CreateTableExpressionBuilder builder, Type type)
		{
			var builderType = type.Assembly.GetTypes().FirstOrDefault(t => !t.IsAbstract && typeof(NopEntityBuilder<>).MakeGenericType(type).IsAssignableFrom(t));
			if (builderType != null)
				((IEntityBuilder)Activator.CreateInstance(builderType)).MapEntity(builder);

			var columns = builder.Expression.Columns;
			if (!columns.Any(c => c.Name == nameof(BaseEntity.Id)))
				builder.WithColumn(nameof(BaseEntity.Id)).AsInt32().PrimaryKey().Identity();

			foreach (var p in type.GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.CanWrite))
			{
				if (columns.Any(c => c.Name == p.Name)) continue;
				var clr = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
				var col = builder.WithColumn(p.Name);
				ICreateTableColumnOptionOrWithColumnSyntax c = clr == typeof(Guid) ? col.AsGuid() : clr == typeof(byte[]) ? col.AsBinary(int.MaxValue) : Type.GetTypeCode(clr) switch
				{
					TypeCode.Int32 => col.AsInt32(), TypeCode.Int64 => col.AsInt64(), TypeCode.Int16 => col.AsInt16(), TypeCode.Byte => col.AsByte(),
					TypeCode.Boolean => col.AsBoolean(), TypeCode.Decimal => col.AsDecimal(18, 4), TypeCode.Double => col.AsDouble(), TypeCode.Single => col.AsFloat(),
					TypeCode.DateTime => col.AsDateTime2(), TypeCode.String => col.AsString(int.MaxValue), _ => throw new NotSupportedException($"{type.Name}.{p.Name}: {clr}")
				};
				if (!p.PropertyType.IsValueType || Nullable.GetUnderlyingType(p.PropertyType) != null) c.Nullable(); else c.NotNullable();
			}
		}
	}
}

namespace Nop.Data.Migrations
{
	public enum MigrationProcessType { NoMatter, Installation, Update }

	[AttributeUsage(AttributeTargets.Class)]
	public class NopMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess = MigrationProcessType.NoMatter)
		: MigrationAttribute(DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss:fffffff", CultureInfo.InvariantCulture).Ticks, description)
	{
		public MigrationProcessType TargetMigrationProcess { get; } = targetMigrationProcess;
	}

	public class MigrationManager(string connectionString)
	{
		private void Run(Assembly assembly, MigrationProcessType type, bool up)
		{
			using var sp = new ServiceCollection().AddFluentMigratorCore()
				.ConfigureRunner(rb => rb.AddSQLite().WithGlobalConnectionString(connectionString).ScanIn(assembly).For.Migrations())
				.BuildServiceProvider(false);
			using var scope = sp.CreateScope();
			var runner = (MigrationRunner)scope.ServiceProvider.GetRequiredService<IMigrationRunner>();
			var migrations = scope.ServiceProvider.GetRequiredService<IMigrationInformationLoader>().LoadMigrations().Values
				.Where(m => m.Migration.GetType().GetCustomAttribute<NopMigrationAttribute>()?.TargetMigrationProcess == type)
				.OrderBy(m => m.Version).ToList();
			if (!up) migrations.Reverse();
			foreach (var m in migrations)
			{
				var applied = runner.VersionLoader.VersionInfo.HasAppliedMigration(m.Version);
				if (up && !applied) runner.ApplyMigrationUp(m, true);
				else if (!up && applied) runner.ApplyMigrationDown(m, true);
			}
		}

		public void ApplyUpMigrations(Assembly assembly, MigrationProcessType type = MigrationProcessType.Installation) => Run(assembly, type, true);
		public void ApplyDownMigrations(Assembly assembly, MigrationProcessType type = MigrationProcessType.Installation) => Run(assembly, type, false);
	}
}

namespace System.Linq
{
	public static class AsyncIEnumerableExtensions
	{
		public static Task<List<T>> ToListAsync<T>(this IQueryable<T> source) => LinqToDB.Async.AsyncExtensions.ToListAsync(source);
		public static Task<T> FirstOrDefaultAsync<T>(this IQueryable<T> source, Expression<Func<T, bool>> predicate = null) =>
			predicate == null ? LinqToDB.Async.AsyncExtensions.FirstOrDefaultAsync(source) : LinqToDB.Async.AsyncExtensions.FirstOrDefaultAsync(source, predicate);
		public static Task<int> CountAsync<T>(this IQueryable<T> source, Expression<Func<T, bool>> predicate = null) =>
			predicate == null ? LinqToDB.Async.AsyncExtensions.CountAsync(source) : LinqToDB.Async.AsyncExtensions.CountAsync(source, predicate);
		public static Task<bool> AnyAsync<T>(this IQueryable<T> source, Expression<Func<T, bool>> predicate = null) =>
			predicate == null ? LinqToDB.Async.AsyncExtensions.AnyAsync(source) : LinqToDB.Async.AsyncExtensions.AnyAsync(source, predicate);

		public static async Task<IPagedList<T>> ToPagedListAsync<T>(this IQueryable<T> source, int pageIndex, int pageSize)
		{
			pageSize = Math.Max(pageSize, 1); pageIndex = Math.Max(pageIndex, 0);
			var count = await source.CountAsync();
			var skip = (long)pageIndex * pageSize;
			var items = skip >= count ? new List<T>() : await source.Skip((int)skip).Take(pageSize).ToListAsync();
			return new PagedList<T>(items, pageIndex, pageSize, count);
		}

		public static async IAsyncEnumerable<TResult> SelectAwait<T, TResult>(this IEnumerable<T> source, Func<T, ValueTask<TResult>> selector)
		{
			foreach (var item in source)
				yield return await selector(item);
		}
	}
}
