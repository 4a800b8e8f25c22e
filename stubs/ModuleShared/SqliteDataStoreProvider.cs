// Stand-in for the host's data store: one sqlite-net database file; [TextBlob] properties are kept as JSON text.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using SQLite;
using SQLiteNetExtensions.Attributes;

namespace ModuleShared
{
    public class SqliteDataStoreProvider : IDataStoreProvider
    {
        private readonly SQLiteConnection db;
        private readonly HashSet<Type> tables = new();

        public SqliteDataStoreProvider(string databasePath) => db = new SQLiteConnection(databasePath);

        public IEnumerable<T> Table<T>() where T : new() => Read(Db<T>().Table<T>());
        public IEnumerable<T> Get<T>(Expression<Func<T, bool>> predicate) where T : new() => Read(Db<T>().Table<T>().Where(predicate));
        public void Add<T>(T item) where T : new() => Db<T>().Insert(Write(item));
        public void Update<T>(T item) where T : new() => Db<T>().Update(Write(item));
        public void Delete<T>(T item) where T : new() => Db<T>().Delete(item);

        private SQLiteConnection Db<T>() where T : new()
        {
            lock (tables)
            {
                if (tables.Add(typeof(T)))
                    db.CreateTable<T>();
            }
            return db;
        }

        private static T Write<T>(T item)
        {
            foreach (var (value, text) in TextBlobs(typeof(T)))
                text.SetValue(item, JsonSerializer.Serialize(value.GetValue(item), value.PropertyType));
            return item;
        }

        private static List<T> Read<T>(IEnumerable<T> rows)
        {
            var items = rows.ToList();
            foreach (var (value, text) in TextBlobs(typeof(T)))
                foreach (var item in items)
                    if (text.GetValue(item) is string { Length: > 0 } json)
                        value.SetValue(item, JsonSerializer.Deserialize(json, value.PropertyType));
            return items;
        }

        private static IEnumerable<(PropertyInfo Value, PropertyInfo Text)> TextBlobs(Type type) =>
            from property in type.GetProperties()
            let blob = property.GetCustomAttribute<TextBlobAttribute>()
            where blob != null
            select (property, type.GetProperty(blob.TextProperty)!);
    }
}
