/*
 * Buffers JSON objects from any thread in a concurrent queue and writes them to the data table in
 * one batch. Begin_Unlocked makes sure the table exists within the given transaction. Enqueue may
 * be called at any time, and AppendToDataTable_Unlocked drains whatever is queued and stores it
 * through DbDataTable.
 */
using Zennorio.Streams.Sqlite;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace PullingCollect
{
    internal class DbDataAppender
    {
        private readonly DbDataTable dataTable;
        private readonly ConcurrentQueue<JObject> queue = new ConcurrentQueue<JObject>();

        private DbDataAppender(DbDataTable dt)
        {
            dataTable = dt ?? throw new ArgumentNullException(nameof(dt));
        }

        internal static DbDataAppender Begin_Unlocked(SqliteConnection connection, SqliteTransaction transaction)
        {
            if (connection == null) throw new ArgumentNullException(nameof(connection));

            DbDataTable dt = new DbDataTable(connection);
            dt.CreateTableIfMissing(transaction);
            return new DbDataAppender(dt);
        }

        internal void Enqueue(JObject obj)
        {
            if (obj == null) throw new ArgumentNullException(nameof(obj));

            queue.Enqueue(obj);
        }

        internal void AppendToDataTable_Unlocked(SqliteTransaction transaction)
        {
            List<JObject> list = new List<JObject>();
            // Objects enqueued while this loop drains may land in this batch or be left for the
            // next call.
            while (queue.TryDequeue(out JObject obj))
            {
                list.Add(obj);
            }

            dataTable.AddDatapoints(list, transaction);
        }
    }
}
