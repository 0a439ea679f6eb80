// Stand-in for the framework's SQLite data persistence, handing on to Microsoft.Data.Sqlite.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading.Tasks;
using Braroro.Elvovia.Libs.DependencyInjection;
using Braroro.Elvovia.TC.Libs.Abstractions.DataPersistence;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Configuration;

namespace Braroro.Elvovia.TC.Libs.Abstractions.DataPersistence
{
    public interface IRepository<T>
    {
        T[] GetAll(Expression<Func<T, bool>> predicate);

        Task AddRangeAsync(T[] entities);

        Task UpdateAsync(T entity);

        Task DeleteAsync(IEnumerable<T> entities);
    }
}

namespace Braroro.Elvovia.Libs.DataPersistence.SQLite
{
    public static class DataPersistenceExtensions
    {
        /// <summary>
        /// Repositories keep their rows in the file DataPersistence:SQLiteFile of the settings.
        /// </summary>
        public static IDependencyFactory UseDataPersistenceSQLite(this IDependencyFactory factory, Action<SQLiteContext> configure)
        {
            configure(new SQLiteContext(factory));
            return factory;
        }
    }

    public class SQLiteContext
    {
        private readonly IDependencyFactory factory;

        internal SQLiteContext(IDependencyFactory factory) => this.factory = factory;

        public SQLiteRepository<T> RegisterRepository<T>() where T : new()
        {
            var repository = new SQLiteRepository<T>(() => factory.Resolve<IConfiguration>()["DataPersistence:SQLiteFile"]);
            factory.Register(typeof(IRepository<T>), null, () => repository, true);
            return repository;
        }
    }

    /// <summary>
    /// One table named after <typeparamref name="T"/>, with a column for each key and property;
    /// rows match by the keys. The table is made on first use.
    /// </summary>
    public class SQLiteRepository<T> : IRepository<T> where T : new()
    {
        private readonly Func<string> file;
        private readonly List<PropertyInfo> keys = new();
        private readonly List<PropertyInfo> properties = new();
        private bool created;

        internal SQLiteRepository(Func<string> file) => this.file = file;

        private List<PropertyInfo> Columns => keys.Concat(properties).ToList();

        public SQLiteRepository<T> AddKeys(params Expression<Func<T, object>>[] members)
        {
            keys.AddRange(members.Select(Property));
            return this;
        }

        public SQLiteRepository<T> AddProperties(params Expression<Func<T, object>>[] members)
        {
            properties.AddRange(members.Select(Property));
            return this;
        }

        public T[] GetAll(Expression<Func<T, bool>> predicate)
        {
            var columns = Columns;
            var readers = columns.Select(c => typeof(SqliteDataReader).GetMethod(nameof(SqliteDataReader.GetFieldValue)).MakeGenericMethod(c.PropertyType)).ToList();
            var rows = new List<T>();
            using var connection = Open();
            using var command = connection.CreateCommand();
            command.CommandText = $"SELECT {string.Join(", ", columns.Select(c => c.Name))} FROM {typeof(T).Name}";
            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                var entity = new T();
                for (int i = 0; i < columns.Count; i++)
                {
                    columns[i].SetValue(entity, readers[i].Invoke(reader, new object[] { i }));
                }
                rows.Add(entity);
            }
            return rows.Where(predicate.Compile()).ToArray();
        }

        public Task AddRangeAsync(T[] entities) => Execute(entities,
            $"INSERT INTO {typeof(T).Name} ({string.Join(", ", Columns.Select(c => c.Name))}) VALUES ({string.Join(", ", Columns.Select(c => "$" + c.Name))})");

        public Task UpdateAsync(T entity) => Execute(new[] { entity },
            $"UPDATE {typeof(T).Name} SET {string.Join(", ", properties.Select(c => $"{c.Name} = ${c.Name}"))} WHERE {KeyFilter()}");

        public Task DeleteAsync(IEnumerable<T> entities) => Execute(entities, $"DELETE FROM {typeof(T).Name} WHERE {KeyFilter()}");

        private string KeyFilter() => string.Join(" AND ", keys.Select(c => $"{c.Name} = ${c.Name}"));

        private async Task Execute(IEnumerable<T> entities, string sql)
        {
            var columns = Columns;
            using var connection = Open();
            using var transaction = connection.BeginTransaction();
            foreach (T entity in entities)
            {
                using var command = connection.CreateCommand();
                command.CommandText = sql;
                foreach (PropertyInfo column in columns)
                {
                    command.Parameters.AddWithValue("$" + column.Name, column.GetValue(entity));
                }
                await command.ExecuteNonQueryAsync();
            }
            transaction.Commit();
        }

        private SqliteConnection Open()
        {
            var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = Path.GetFullPath(file()) }.ConnectionString);
            connection.Open();
            if (!created)
            {
                using var command = connection.CreateCommand();
                command.CommandText = $"CREATE TABLE IF NOT EXISTS {typeof(T).Name} ({string.Join(", ", Columns.Select(c => c.Name))}, PRIMARY KEY ({string.Join(", ", keys.Select(c => c.Name))}))";
                command.ExecuteNonQuery();
                created = true;
            }
            return connection;
        }

        private static PropertyInfo Property(Expression<Func<T, object>> member)
        {
            Expression body = member.Body is UnaryExpression convert ? convert.Operand : member.Body;
            return (PropertyInfo)((MemberExpression)body).Member;
        }
    }
}
