/*
 * Runs PostgreSQL work through Npgsql, while a PostgreSqlBuilder writes the SQL text and commands.
 * CheckDataSource leads to Check, which makes sure the database exists through CreateDataSource.
 * It then runs, in a fixed order, the schema, optional drops, tables, foreign keys, views and
 * store procedures, between the PreCheck and PostCheck scripts. Each read goes through ReadRows or
 * ReadTable, which read the whole result and close the reader. Commit and Rollback take a
 * transaction's connection before the base ends the transaction and close it afterwards, since
 * PrepareTransaction gives each transaction its own connection.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Npgsql;
using TalroLia.Entity.Api.Config;
using TalroLia.Entity.Types;
using TalroLia.Util.Logger;

namespace TalroLia.Entity.Api
{
    /// <summary>
    /// The data access of PostgreSQL (Npgsql): DataSourceString is a connection string, and each
    /// delegator keeps its tables, views and store procedures in the schema named by its Alias.
    /// </summary>
    public class PostgreSqlDataAccess : DataAccess
    {
        public const string DataAccessName = "PostgreSql";

        /// <summary>
        /// The same object as the base's builder field, typed as PostgreSqlBuilder so that
        /// TypeModel and the internal command and column methods can be reached.
        /// </summary>
        private readonly PostgreSqlBuilder sql;

        public PostgreSqlDataAccess(IEntityLogger logger = null) : base(logger)
        {
            // Both fields get one instance, so the TypeModel set through sql is the one that the
            // base's builder calls use when they create parameters.
            builder = sql = new PostgreSqlBuilder();
        }

        public override string Name => DataAccessName;

        public override FieldTypeModel TypeModel
        {
            // Setter only: the builder's CreateParameter uses these types to convert values and to
            // type null parameters.
            set => sql.TypeModel = value;
        }

        /// <summary>
        /// The field types that the library's own models use (id, idauto, longname, description,
        /// integer), and plain text, boolean, date-time and number types.
        /// </summary>
        public override FieldTypeModel GetDefaultTypeModel()
        {
            // idauto's Auto with a Guid type makes the builder give such a column DEFAULT
            // gen_random_uuid() when the field has no Default and is not AutoIncrement; longname's
            // Length 255 is written as varchar(255).
            return new FieldTypeModel
            {
                Name = Name,
                FieldType =
                {
                    new FieldType { Name = "id", SqlType = "uuid", NetType = "Guid" },
                    new FieldType { Name = "idauto", SqlType = "uuid", NetType = "Guid", Auto = true, AutoType = "System.Guid", AutoMethod = "NewGuid" },
                    new FieldType { Name = "longname", SqlType = "varchar", NetType = "String", Length = 255 },
                    new FieldType { Name = "description", SqlType = "text", NetType = "String" },
                    new FieldType { Name = "integer", SqlType = "integer", NetType = "Int32" },
                    new FieldType { Name = "text", SqlType = "text", NetType = "String" },
                    new FieldType { Name = "boolean", SqlType = "boolean", NetType = "Boolean" },
                    new FieldType { Name = "datetime", SqlType = "timestamp", NetType = "DateTime" },
                    new FieldType { Name = "number", SqlType = "numeric", NetType = "Decimal" }
                }
            };
        }

        /// <summary>
        /// Creates the database, then the delegator's schema and, for each of its models that
        /// IgnoreOnCheck does not name, its table (with the columns it lacks), foreign keys, view
        /// and store procedure, between the PreCheck and PostCheck scripts. remove drops the
        /// delegator's tables first; async runs the check in the background. The Guid names
        /// the check in the log.
        /// </summary>
        public override Guid CheckDataSource(IEntityDelegator del, bool addMissing, bool async = true)
        {
            var checkId = Guid.NewGuid();
            // In the synchronous case, exceptions reach the caller; in the background case they
            // are only logged under checkId, and the id returns before the check ends.
            if (!async)
                Check(del, addMissing);
            else
                Task.Run(() =>
                {
                    try { Check(del, addMissing); }
                    catch (Exception ex) { logger?.Error($"CheckDataSource::{checkId}", ex, del.Name); }
                });
            return checkId;
        }

        private void Check(IEntityDelegator del, bool remove)
        {
            // This opens its own connection to the postgres database, so the target database
            // exists before PrepareConnection connects to it.
            CreateDataSource();
            using (var connection = PrepareConnection())
            {
                // One command serves every statement; it has no transaction, so statements that
                // ran before a failing one stay applied and the rest are skipped.
                var cmd = PrepareCommand();
                cmd.Connection = connection;
                void Run(string text)
                {
                    cmd.CommandText = text;
                    LogQuery(cmd);
                    cmd.ExecuteNonQuery();
                }

                ExecuteFileList(del, cmd, PreCheck);
                // Models named in IgnoreOnCheck are neither dropped nor created; views are kept
                // apart from tables because they are rebuilt rather than altered.
                var models = del.EntityModels.Where(m => !IgnoreOnCheck.Contains(m.Name)).ToList();
                var tables = models.Where(m => !m.IsView).ToList();
                // With an empty Alias no schema is created.
                if (!string.IsNullOrEmpty(del.Alias)) Run($"CREATE SCHEMA IF NOT EXISTS {del.Alias}");
                // The remove flag (addMissing from CheckDataSource) drops every non-Common model;
                // CASCADE also removes views and foreign keys that depend on a table.
                if (remove)
                    foreach (var m in models.Where(m => !m.Common))
                        Run(m.IsView ? builder.GetDropViewCommand(builder.GetTableName(del, m), m.IsMaterialized)
                            : $"DROP TABLE IF EXISTS {builder.GetTableName(del, m)} CASCADE");
                // Every table is created before any foreign key, so each REFERENCES target exists
                // whatever the model order. Repeat runs are harmless because of IF NOT EXISTS, and
                // IgnoreExisting swallows duplicate constraints.
                foreach (var text in tables.SelectMany(m => sql.GetCreateTableCommands(del, m))) Run(text);
                foreach (var text in tables.SelectMany(m => sql.GetForeignKeyCommands(del, m))) Run(text);
                // Views come after all tables, and each is dropped and created again so that a
                // changed definition takes effect.
                foreach (var m in models.Where(m => m.IsView))
                {
                    Run(builder.GetDropViewCommand(builder.GetTableName(del, m), m.IsMaterialized));
                    Run(builder.GetCommandCreateView(m, del));
                }
                // Procedures come last, once every column they insert exists; each is dropped
                // before it is created.
                foreach (var text in tables.SelectMany(m => sql.GetCreateStoreCommands(del, m))) Run(text);
                ExecuteFileList(del, cmd, PostCheck);
            }
        }

        /// <summary>
        /// Creates the connection string's database when it is missing; true when it did.
        /// </summary>
        public override bool CreateDataSource()
        {
            var target = new NpgsqlConnectionStringBuilder(DataSourceString);
            var database = target.Database;
            // The connection goes to the postgres maintenance database, because the target
            // database may not exist yet.
            target.Database = "postgres";
            using (var connection = new NpgsqlConnection(target.ConnectionString))
            {
                connection.Open();
                var cmd = new NpgsqlCommand("SELECT 1 FROM pg_database WHERE datname = @name", connection);
                cmd.Parameters.AddWithValue("name", database);
                LogQuery(cmd);
                // ExecuteScalar gives null when pg_database has no row, and only then is the
                // database created.
                if (cmd.ExecuteScalar() != null) return false;
                // CREATE DATABASE takes no parameter, so the name is quoted as an identifier with
                // inner quotes doubled: ab"c becomes "ab""c". Quoting keeps its case as given.
                cmd = new NpgsqlCommand($"CREATE DATABASE \"{database.Replace("\"", "\"\"")}\"", connection);
                LogQuery(cmd);
                cmd.ExecuteNonQuery();
                return true;
            }
        }

        /// <summary>
        /// Drops the delegator's schema, with all that it holds.
        /// </summary>
        public override void DestroyDataSource(IEntityDelegator del)
        {
            // Without an Alias there is no schema of the delegator to drop, so nothing happens.
            if (string.IsNullOrEmpty(del.Alias)) return;
            // The alias is unquoted, as in Check's CREATE SCHEMA, so PostgreSQL folds both to the
            // same lowercase name.
            ExecuteNative($"DROP SCHEMA IF EXISTS {del.Alias} CASCADE");
        }

        /// <summary>
        /// Refreshes the delegator's materialized views.
        /// </summary>
        public override void Maintenance(IEntityDelegator del)
        {
            // Only materialized views keep stored rows that need refreshing; plain views are
            // skipped.
            foreach (var m in del.EntityModels.Where(m => m.IsView && m.IsMaterialized))
                ExecuteNative($"REFRESH MATERIALIZED VIEW {builder.GetTableName(del, m)}");
        }

        public override string Version()
        {
            using (var connection = PrepareConnection())
            {
                var cmd = PrepareCommand();
                cmd.Connection = connection;
                cmd.CommandText = "SELECT current_setting('server_version')";
                LogQuery(cmd);
                // "?" when the server returns no value.
                return cmd.ExecuteScalar()?.ToString() ?? "?";
            }
        }

        /// <summary>
        /// The columns of a constraint, in the constraint's order.
        /// </summary>
        public override string[] GetConstraint(string constraint)
        {
            using (var connection = PrepareConnection())
            {
                var cmd = PrepareCommand();
                cmd.Connection = connection;
                // The join keeps the columns of the constraint's table whose numbers are in
                // conkey; array_position sorts them by their place in conkey, so conkey {3,1}
                // gives column 3 before column 1.
                cmd.CommandText = "SELECT a.attname FROM pg_constraint c JOIN pg_attribute a ON a.attrelid = c.conrelid " +
                                  "AND a.attnum = ANY (c.conkey) WHERE c.conname = @name ORDER BY array_position(c.conkey, a.attnum)";
                // Lowercased because the builder writes constraint names through GetFieldName,
                // which lowercases them.
                cmd.Parameters.Add(new NpgsqlParameter("name", constraint.ToLowerInvariant()));
                LogQuery(cmd);
                return ReadRows(cmd.ExecuteReader()).Select(r => (string)r[0]).ToArray();
            }
        }

        /// <summary>
        /// Calls a procedure, or selects from a function, with the values as named arguments.
        /// </summary>
        public override DataTable ExecuteProcedure(string procedure, string[] parameters, object[] values,
            bool ignoreResult = false, int transactionId = -1)
        {
            // -1 means no transaction: a fresh connection is opened for the call and disposed
            // after it.
            if (transactionId == -1)
            {
                using (var connection = PrepareConnection())
                    return ExecuteProcedure(connection, null, procedure, parameters, values, ignoreResult);
            }

            try
            {
                // When GetTransaction finds no transaction, the method falls through to an empty
                // DataTable.
                if (GetTransaction(null, transactionId, out var trans, "ExecuteProcedure: " + procedure))
                    return ExecuteProcedure(trans.Connection, trans, procedure, parameters, values, ignoreResult);
            }
            catch (Exception ex)
            {
                // On failure the transaction is rolled back, which also closes its connection, and
                // the exception is rethrown.
                logger?.Error($"Procedure::{procedure} TransactionId::{transactionId}", ex, "NA");
                Rollback(transactionId);
                throw;
            }

            return new DataTable();
        }

        private DataTable ExecuteProcedure(IDbConnection connection, IDbTransaction trans, string procedure,
            string[] parameters, object[] values, bool ignoreResult)
        {
            var cmd = PrepareCommand();
            cmd.Connection = connection;
            cmd.Transaction = trans;
            // An unknown name gives no row or a null prokind, so the call falls through to the
            // SELECT form.
            cmd.CommandText = "SELECT prokind FROM pg_proc WHERE oid = to_regproc(@name)";
            cmd.Parameters.Add(new NpgsqlParameter("name", procedure));
            LogQuery(cmd);
            // prokind 'p' marks a procedure, which needs CALL; any other kind is selected from as
            // a function.
            var isProcedure = cmd.ExecuteScalar() is char kind && kind == 'p';
            // The lookup's @name must go before the argument parameters are added.
            cmd.Parameters.Clear();
            builder.AddParameters(cmd.Parameters, values);
            // Named notation, with a leading @ trimmed: parameters ["@id", "name"] give "id =>
            // @p_0, name => @p_1". AddParameters names the values p_0, p_1 in the same order.
            var args = string.Join(", ", parameters.Select((p, i) => $"{p.TrimStart('@')} => @p_{i}"));
            cmd.CommandText = isProcedure ? $"CALL {procedure}({args})" : $"SELECT * FROM {procedure}({args})";
            LogQuery(cmd);
            // With ignoreResult the caller gets null, not an empty table.
            if (ignoreResult)
            {
                cmd.ExecuteNonQuery();
                return null;
            }
            return ReadTable(cmd);
        }

        /// <summary>
        /// The rows of a table or view whose columns (parameters) hold the values.
        /// </summary>
        public override DataTable GetTable(string table, string[] parameters, object[] values)
        {
            using (var connection = PrepareConnection())
            {
                var cmd = PrepareCommand();
                cmd.Connection = connection;
                builder.AddParameters(cmd.Parameters, values);
                // Columns are quoted in lowercase to meet the builder's lowercase columns:
                // ["Name"] gives WHERE "name" = @p_0. No parameters selects every row, and a null
                // value, sent as DBNull, matches no row under =.
                cmd.CommandText = $"SELECT * FROM {table}" + (parameters.Length == 0 ? string.Empty
                    : " WHERE " + string.Join(" AND ", parameters.Select((p, i) => $"\"{p.ToLowerInvariant()}\" = @p_{i}")));
                LogQuery(cmd);
                return ReadTable(cmd);
            }
        }

        private static DataTable ReadTable(IDbCommand cmd)
        {
            using (var reader = cmd.ExecuteReader())
            {
                var table = new DataTable();
                // Load reads every row, and the using block closes the reader afterwards.
                table.Load(reader);
                return table;
            }
        }

        /// <summary>
        /// Npgsql forgets a transaction's connection when it ends, so the connection is taken
        /// first and closed after the base has committed.
        /// </summary>
        public override bool Commit(int transactionId)
        {
            // Captured before the base commits; finally closes it even when the commit throws. It
            // is null for an unknown id.
            var connection = ConnectionOf(transactionId);
            try { return base.Commit(transactionId); }
            finally { connection?.Close(); }
        }

        public override void Rollback(int transactionId)
        {
            var connection = ConnectionOf(transactionId);
            try { base.Rollback(transactionId); }
            finally { connection?.Close(); }
        }

        private IDbConnection ConnectionOf(int transactionId)
        {
            // The dictionary is read under a lock on itself.
            lock (transactions)
                return transactions.TryGetValue(transactionId, out var t) ? t.Trans.Connection : null;
        }

        protected override EntityCollection EntitiesFromReader(IEntityDelegator del, EntityQuery query, IDataReader reader)
        {
            // The column that the builder names for the model's identifier, which for a view may
            // differ from IdentifierKey.
            var identifier = sql.ColumnName(del, EntityQuery.IdentifierKey, query.Model);
            var entities = new EntityCollection(query.Model);
            var names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToArray();
            // A view shows its identifier under its first mutable member's alias.
            var viewIdentifier = identifier != EntityQuery.IdentifierKey && !del.UseId ? Array.IndexOf(names, identifier) : -1;
            foreach (var row in ReadRows(reader))
            {
                var values = names.Select((n, i) => new KeyValuePair<string, object>(n, row[i])).ToList();
                if (viewIdentifier >= 0)
                    values.Add(new KeyValuePair<string, object>(EntityQuery.IdentifierKey, row[viewIdentifier]));
                entities.Add(EntityValue.FromRow(del, query.Model, values));
            }
            return entities;
        }

        /// <summary>
        /// The values of the fields asked for, in their order: the select puts projected fields
        /// ("prefix.field") after the model's own, and adds the order-by fields.
        /// </summary>
        protected override List<object[]> FieldsFromReader(IEntityDelegator del, EntityQuery query, IDataReader reader, string[] fields)
        {
            var names = Enumerable.Range(0, reader.FieldCount).Select(reader.GetName).ToList();
            // A field that is already a result column name, such as a projected "prefix.field", is
            // taken as it is; otherwise the builder's column name is looked up. A field found
            // neither way gives -1, and row[-1] then throws IndexOutOfRangeException.
            var columns = fields.Select(f => names.Contains(f) ? names.IndexOf(f) : names.IndexOf(sql.ColumnName(del, f, query.Model))).ToArray();
            return ReadRows(reader).Select(row => columns.Select(i => row[i]).ToArray()).ToList();
        }

        protected override Collection<object[]> FunctionFromReader(IEntityDelegator del, EntityQuery query, IDataReader reader,
            string[] fields, Collection<SimpleFunction> sf)
        {
            return new Collection<object[]>(ReadRows(reader));
        }

        protected override Collection<object[]> QueryFromReader(IEntityDelegator del, Query query, IDataReader reader)
        {
            return new Collection<object[]>(ReadRows(reader));
        }

        /// <summary>
        /// The entity's attributes in order, or null when the entity has none (or does not exist).
        /// </summary>
        protected override EntityAttrCollection AttrsFromReader(IEntityDelegator del, string modelName, Guid entityId, IDataReader reader)
        {
            var attrs = new EntityAttrCollection(modelName, entityId, false);
            // The using block closes the reader; a database null in attr_identifier becomes null.
            using (reader)
                while (reader.Read())
                    attrs.Add((Guid)reader["attrid"], reader["attrname"] as string, reader["attrvalue"] as string,
                        reader["attr_identifier"] is DBNull ? null : reader["attr_identifier"]);
            // Zero rows give null, so a caller cannot tell an entity without attributes from a
            // missing one.
            return attrs.Count == 0 ? null : attrs;
        }

        protected override IEntity Reload(IEntityDelegator del, EntityModel model, string identifier, Guid entityId,
            IDbConnection connection, IDbTransaction trans)
        {
            var cmd = PrepareCommand();
            cmd.Connection = connection;
            cmd.Transaction = trans;
            // The select is aliased t so that the identifier column can be qualified; entityId is
            // bound as a uuid.
            cmd.CommandText = builder.GetSelectAllCommand(del, model.Name, "t") + $" WHERE t.\"{identifier}\" = @id";
            cmd.Parameters.Add(builder.GetInGuidParameter("id", entityId));
            LogQuery(cmd);
            // The first entity, or null when no row has that identifier.
            return EntitiesFromReader(del, new EntityQuery(model.Name), cmd.ExecuteReader()).FirstOrDefault();
        }

        /// <summary>
        /// Every row of the reader, with null for a database null; the reader is closed.
        /// </summary>
        private static List<object[]> ReadRows(IDataReader reader)
        {
            var rows = new List<object[]>();
            using (reader)
                while (reader.Read())
                {
                    // A new array for each row, because GetValues fills the buffer that it is
                    // given.
                    var row = new object[reader.FieldCount];
                    reader.GetValues(row);
                    // DBNull becomes null, so callers test values against null alone.
                    rows.Add(row.Select(v => v is DBNull ? null : v).ToArray());
                }
            return rows;
        }

        protected override IDbConnection PrepareConnection()
        {
            // The connection is returned open, and the caller owns it and must dispose it.
            var connection = new NpgsqlConnection(DataSourceString);
            connection.Open();
            return connection;
        }

        protected override IDbCommand PrepareCommand()
        {
            return new NpgsqlCommand();
        }

        protected override IDbTransaction PrepareTransaction(IsolationLevel level)
        {
            // Each transaction gets a connection of its own that stays open here; Commit and
            // Rollback close it through ConnectionOf.
            return ((NpgsqlConnection)PrepareConnection()).BeginTransaction(level);
        }
    }

    /// <summary>
    /// Builds the data access that a data source names: PostgreSql.
    /// </summary>
    public class PostgreSqlDataAccessBuilder : IDataAccessBuilder
    {
        private readonly IEntityLogger logger;

        public PostgreSqlDataAccessBuilder(IEntityLogger logger = null)
        {
            // Without a logger an EntityLogger is used, so the data access it builds always has
            // one.
            this.logger = logger ?? new EntityLogger();
        }

        public IDataAccess Build(IDataSourceConfig config)
        {
            // Only the name "PostgreSql" is accepted; any other name throws KeyNotFoundException.
            if (config.DataAccess == PostgreSqlDataAccess.DataAccessName)
                return new PostgreSqlDataAccess(logger);
            throw new KeyNotFoundException("Data access not found: " + config.DataAccess);
        }
    }
}
