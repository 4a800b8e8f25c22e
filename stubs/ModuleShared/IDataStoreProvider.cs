// Stand-in for the host SDK's data store, which keeps a plug-in's rows in the panel's database.
using System;
using System.Collections.Generic;
using System.Linq.Expressions;

namespace ModuleShared
{
    public interface IDataStoreProvider
    {
        IEnumerable<T> Table<T>() where T : new();
        IEnumerable<T> Get<T>(Expression<Func<T, bool>> predicate) where T : new();
        void Add<T>(T item) where T : new();
        void Update<T>(T item) where T : new();
        void Delete<T>(T item) where T : new();
    }
}
