using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Npgsql;
using NpgsqlTypes;
using TalroLia.Entity.Types;

namespace TalroLia.Entity.Api
{
	/// <summary>
	/// The SqlBuilder of PostgreSQL. Column names are written in lowercase, so a name that the
	/// base writes quoted and one that it writes unquoted (which PostgreSQL folds to lowercase)
	/// meet the same column. A table keeps each entity's identifier in the column that
	/// GetIdentifier names: "id" for a group that uses ids, EntityQuery.IdentifierKey otherwise.
	/// </summary>
	public class PostgreSqlBuilder : SqlBuilder
	{
		public const string TypeName = "PostgreSql";

		private static readonly Dictionary<ConditionOperator, string> Comparisons = new Dictionary<ConditionOperator, string>
		{
			[ConditionOperator.Equal] = "=",
			[ConditionOperator.NotEqual] = "<>",
			[ConditionOperator.Greater] = ">",
			[ConditionOperator.GreaterOrEqual] = ">=",
			[ConditionOperator.Less] = "<",
			[ConditionOperator.LessOrEqual] = "<="
		};

		public override string Type => TypeName;

		/// <summary>
		/// The field types of the data source, which type the parameters.
		/// </summary>
		internal FieldTypeModel TypeModel { get; set; }

		public override string GetConditionText(IEntityDelegator del, EntityModel model, EntityCondition condition, string pName, IDataParameterCollection pars, string alias)
		{
			var field = GetField(del, model, condition.Field);
			var column = (string.IsNullOrEmpty(alias) ? string.Empty : alias + ".") + "\"" + GetFullFieldName(del, condition.Field, model.Name) + "\"";
			var op = condition.Operator;
			if (condition.Value == null && (op == ConditionOperator.Equal || op == ConditionOperator.NotEqual))
				return column + (op == ConditionOperator.Equal ? " IS NULL" : " IS NOT NULL");

			// Text is compared without its special characters (IgnoreSpecial) and in any case
			// (MatchCase false).
			string Text(string expr, bool special = true)
			{
				if (condition.IgnoreSpecial && special) expr = $"regexp_replace({expr}, '[^[:alnum:]]', '', 'g')";
				return condition.MatchCase ? expr : $"LOWER({expr})";
			}
			var isText = TypeModel?.FieldType.GetValue(field.Type)?.NetType == "String";
			string Compared(string expr) => isText ? Text(expr) : expr;

			switch (op)
			{
				case ConditionOperator.Like:
				case ConditionOperator.NotLike:
				case ConditionOperator.StartsWith:
				case ConditionOperator.EndsWith:
				case ConditionOperator.Contains:
					var text = Convert.ToString(condition.Value, CultureInfo.InvariantCulture);
					var like = op == ConditionOperator.Like || op == ConditionOperator.NotLike;
					if (condition.IgnoreSpecial) text = Regex.Replace(text, like ? @"[^\p{L}\p{N}%_]" : @"[^\p{L}\p{N}]", string.Empty);
					if (!like) text = Regex.Replace(text, @"[\\%_]", @"\$0");
					var pattern = op == ConditionOperator.StartsWith ? text + "%"
						: op == ConditionOperator.EndsWith ? "%" + text
						: op == ConditionOperator.Contains ? "%" + text + "%" : text;
					pars.Add(CreateParameter(null, pattern, pName));
					return $"{Text(column + "::text")} {(op == ConditionOperator.NotLike ? "NOT LIKE" : "LIKE")} {Text(GetParameter(pName), false)}";
				case ConditionOperator.In:
				case ConditionOperator.NotIn:
					var names = new List<string>();
					foreach (var value in (IEnumerable)condition.Value)
					{
						var name = pName + "_" + names.Count;
						pars.Add(CreateParameter(field, value, name));
						names.Add(Compared(GetParameter(name)));
					}
					if (names.Count == 0) return op == ConditionOperator.In ? "FALSE" : "TRUE";
					return $"{Compared(column)} {(op == ConditionOperator.In ? "IN" : "NOT IN")} ({string.Join(", ", names)})";
				default:
					pars.Add(CreateParameter(field, condition.Value, pName));
					return $"{Compared(column)} {Comparisons[op]} {Compared(GetParameter(pName))}";
			}
		}

		protected override string GetFieldName(string fieldName)
		{
			return fieldName.ToLowerInvariant();
		}

		protected override string GetFieldName(string fieldName, string prefix)
		{
			return (string.IsNullOrEmpty(prefix) ? string.Empty : prefix + ".") + "\"" + GetFieldName(fieldName) + "\"";
		}

		/// <summary>
		/// The column of a view field: "alias.field" reads field of the member under alias.
		/// </summary>
		protected override object GetFieldName(Field field)
		{
			var i = field.Name.IndexOf('.');
			return i < 0 ? GetFieldName(field.Name, null) : GetFieldName(field.Name.Substring(i + 1), field.Name.Substring(0, i));
		}

		public override string GetSPName(SPTypes type, IEntityDelegator del, string name)
		{
			return GetTableName(del, name) + "_" + type.ToString().ToLowerInvariant();
		}

		public override void AddParameters(IDataParameterCollection parms, object[] objs)
		{
			for (var i = 0; i < objs.Length; i++)
				parms.Add(new NpgsqlParameter("p_" + i, objs[i] ?? DBNull.Value));
		}

		/// <summary>
		/// The parameters of the model's store procedure, one for each column it writes.
		/// </summary>
		public override void AddParameters(IEntityDelegator delegator, IDataParameterCollection parms, EntityValue entity)
		{
			foreach (var f in StoredFields(delegator, delegator.EntityModels[entity.ModelName]))
				parms.Add(CreateParameter(f, entity[f.Name], ProcedureParameter(f)));
		}

		/// <summary>
		/// The value is converted to the .NET type of the field's type; a null value keeps the
		/// field's SQL type.
		/// </summary>
		public override IDataParameter CreateParameter(Field field, object val, string name)
		{
			var type = field == null ? null : TypeModel?.FieldType.GetValue(field.Type);
			if (type != null && !field.IsArray) val = type.ToNetType(val);
			var p = new NpgsqlParameter(name, val ?? DBNull.Value);
			if (val == null && type != null) p.DataTypeName = type.SqlType + (field.IsArray ? "[]" : string.Empty);
			return p;
		}

		public override IDataParameter GetInGuidParameter(string name, Guid guid)
		{
			return new NpgsqlParameter(name, NpgsqlDbType.Uuid) { Value = guid };
		}

		/// <summary>
		/// A view's identifier is that of its first mutable member, as the view shows it.
		/// </summary>
		protected override string GetIdentifier(IEntityDelegator del, string modelName)
		{
			if (del.UseId) return "id";
			var model = del.EntityModels.GetValue(modelName);
			var member = model != null && model.IsView ? model.MemberEntity.FirstOrDefault(m => m.Mutable) : null;
			return member == null ? EntityQuery.IdentifierKey : GetIdentifierAlias(member.Alias);
		}

		/// <summary>
		/// The column that a field of the model is read from, as the selects write it.
		/// </summary>
		internal string ColumnName(IEntityDelegator del, string field, string modelName)
		{
			return GetFullFieldName(del, field, modelName);
		}

		protected override string GetIdentifierAlias(string alias)
		{
			return GetFieldName(alias + EntityQuery.IdentifierKey);
		}

		protected override string GetMemberEntityFilter(IEntityDelegator del, EntityModel meModel, MemberEntity me, string pre)
		{
			var filter = me.Filter?.FirstOrDefault(s => s.Type == Type) ?? me.Filter?.FirstOrDefault(s => string.IsNullOrWhiteSpace(s.Type));
			return filter == null ? string.Empty : " WHERE " + filter.Text;
		}

		protected override string GetAggregate(Expr aggr, EntityModel meModel, string pre)
		{
			return aggr.Name + "(" + string.Join(", ", aggr.Field.Select(f =>
			{
				var field = GetAggregateField(meModel, f);
				return field.StartsWith("\"") ? pre + "." + field : field;
			})) + ")";
		}

		protected override string GetParameter(string paramName)
		{
			return "@" + paramName;
		}

		/// <summary>
		/// The fields that a model's table keeps: its identifier first, unless a field of the
		/// model holds it.
		/// </summary>
		private IEnumerable<Field> Columns(IEntityDelegator del, EntityModel model)
		{
			return (del.UseId ? Enumerable.Empty<Field>() : new[] { GetField(del, model, EntityQuery.IdentifierKey) })
				.Concat(model.Field);
		}

		private IEnumerable<Field> StoredFields(IEntityDelegator del, EntityModel model)
		{
			return Columns(del, model).Where(f => !f.AutoIncrement);
		}

		private string ProcedureParameter(Field field)
		{
			return "p_" + GetFieldName(field.Name);
		}

		private string ColumnType(IEntityDelegator del, Field field)
		{
			var type = del.FieldTypeModel.FieldType[field.Type];
			return type.SqlType + (type.Length > 0 ? "(" + type.Length + ")" : string.Empty) + (field.IsArray ? "[]" : string.Empty);
		}

		private string ColumnDefinition(IEntityDelegator del, Field field, bool identifier)
		{
			var type = del.FieldTypeModel.FieldType[field.Type];
			var definition = GetFieldName(field.Name, null) + " " + ColumnType(del, field);
			if (field.AutoIncrement)
				definition += " GENERATED BY DEFAULT AS IDENTITY";
			else if (!string.IsNullOrEmpty(field.Default))
				definition += " DEFAULT " + field.Default;
			else if (type.Auto && type.NetType == "Guid")
				definition += " DEFAULT gen_random_uuid()";
			if (field.NotNull || identifier) definition += " NOT NULL";
			if (field.Unique) definition += " UNIQUE";
			return definition;
		}

		private static string IgnoreExisting(string statement)
		{
			return $"DO $$ BEGIN {statement}; EXCEPTION WHEN duplicate_object OR duplicate_table THEN NULL; END $$";
		}

		/// <summary>
		/// Creates the model's table, adds the columns that it lacks, and its primary key (the
		/// identifier when the model names none), identifier index, unique constraints and indexes.
		/// </summary>
		internal IEnumerable<string> GetCreateTableCommands(IEntityDelegator del, EntityModel model)
		{
			var table = GetTableName(del, model);
			var identifier = GetIdentifier(del, model.Name);
			var columns = Columns(del, model).Select(f => ColumnDefinition(del, f, GetFieldName(f.Name) == identifier)).ToList();
			var key = model.PrimaryKey.Count > 0 ? model.PrimaryKey.Select(k => GetFullFieldName(del, k, model.Name)) : new[] { identifier };
			yield return $"CREATE TABLE IF NOT EXISTS {table} ({string.Join(", ", columns)}, PRIMARY KEY ({string.Join(", ", key.Select(k => GetFieldName(k, null)))}))";
			foreach (var column in columns)
				yield return $"ALTER TABLE {table} ADD COLUMN IF NOT EXISTS {column}";
			yield return $"CREATE UNIQUE INDEX IF NOT EXISTS {GetFieldName(model.Name + "_" + identifier)} ON {table} ({GetFieldName(identifier, null)})";
			foreach (var u in model.Unique)
				yield return IgnoreExisting($"ALTER TABLE {table} ADD CONSTRAINT {GetFieldName(u.Name ?? model.Name + "_" + string.Join("_", u.Field) + "_key")} UNIQUE ({string.Join(", ", u.Field.Select(f => GetFieldName(f, null)))})");
			foreach (var i in model.Index)
				yield return $"CREATE INDEX IF NOT EXISTS {GetFieldName(i.Name ?? model.Name + "_" + string.Join("_", i.Field) + "_idx")} ON {table} ({string.Join(", ", i.Field.Select(f => GetFieldName(f, null)))})";
		}

		/// <summary>
		/// A foreign key for each relation between two tables, named as the relation: From
		/// relations are kept by the related table, To relations by the model's own.
		/// </summary>
		internal IEnumerable<string> GetForeignKeyCommands(IEntityDelegator del, EntityModel model)
		{
			foreach (var r in model.Relation)
			{
				if (!del.EntityModels.TryGetValue(r.RelatedEntity, out var related) || related.IsView || r.KeyMap.Count == 0) continue;
				var from = r.Type == RelationType.FromOne || r.Type == RelationType.FromMany;
				var child = from ? related : model;
				var parent = from ? model : related;
				var childFields = r.KeyMap.Select(k => GetFieldName(from ? k.RelatedFieldName : k.FieldName, null));
				var parentFields = r.KeyMap.Select(k => GetFieldName(from ? k.FieldName : k.RelatedFieldName, null));
				var rules = (r.CascadeDelete ? " ON DELETE CASCADE" : r.CascadeSetNull ? " ON DELETE SET NULL" : string.Empty)
							+ (r.CascadeUpdate ? " ON UPDATE CASCADE" : string.Empty);
				yield return IgnoreExisting($"ALTER TABLE {GetTableName(del, child)} ADD CONSTRAINT {GetFieldName(r.Name)} FOREIGN KEY ({string.Join(", ", childFields)}) REFERENCES {GetTableName(del, parent)} ({string.Join(", ", parentFields)}){rules}");
			}
		}

		/// <summary>
		/// The procedure that PrepareStore calls: it inserts the entity, or updates the row that
		/// has its identifier (with ON CONFLICT unless the delegator disables it for the model).
		/// </summary>
		internal IEnumerable<string> GetCreateStoreCommands(IEntityDelegator del, EntityModel model)
		{
			var name = GetSPName(SPTypes.Update, del, model.Name);
			var table = GetTableName(del, model);
			var identifier = GetIdentifier(del, model.Name);
			var fields = StoredFields(del, model).ToList();
			var columns = string.Join(", ", fields.Select(f => GetFieldName(f.Name, null)));
			// A field with a default gets it in place of a null value.
			string Value(Field f) => string.IsNullOrEmpty(f.Default) ? ProcedureParameter(f) : $"COALESCE({ProcedureParameter(f)}, {f.Default})";
			var values = string.Join(", ", fields.Select(Value));
			var updated = fields.Where(f => GetFieldName(f.Name) != identifier).ToList();
			var insert = $"INSERT INTO {table} ({columns}) VALUES ({values})";
			var idParameter = "p_" + identifier;
			string body;
			if (del.ShouldUseOnConflict(model.Name))
				body = insert + $" ON CONFLICT ({GetFieldName(identifier, null)}) DO " + (updated.Count == 0 ? "NOTHING"
					: "UPDATE SET " + string.Join(", ", updated.Select(f => $"{GetFieldName(f.Name, null)} = EXCLUDED.{GetFieldName(f.Name, null)}"))) + ";";
			else if (updated.Count == 0)
				body = $"IF NOT EXISTS (SELECT 1 FROM {table} WHERE {GetFieldName(identifier, null)} = {idParameter}) THEN {insert}; END IF;";
			else
				body = $"UPDATE {table} SET {string.Join(", ", updated.Select(f => $"{GetFieldName(f.Name, null)} = {Value(f)}"))} WHERE {GetFieldName(identifier, null)} = {idParameter}; IF NOT FOUND THEN {insert}; END IF;";
			yield return $"DROP PROCEDURE IF EXISTS {name}";
			yield return $"CREATE PROCEDURE {name}({string.Join(", ", fields.Select(f => ProcedureParameter(f) + " " + ColumnType(del, f)))}) LANGUAGE plpgsql AS $$ BEGIN {body} END $$";
		}
	}
}
