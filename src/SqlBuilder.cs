using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TalroLia.Entity.Types;
using TalroLia.Util.Logger;

namespace TalroLia.Entity.Api
{

	/// <summary>
	/// SqlBuilder class.
	/// </summary>
	public abstract class SqlBuilder
	{
		protected SqlBuilder() { }

		/// <summary>
		/// SqlBuilder type.
		/// </summary>
		public abstract string Type { get; }

		/// <summary>
		/// Method for building condition.
		/// </summary>
		/// <param name="del">IEntityDelegator.</param>
		/// <param name="model">Name of EntityModel.</param>
		/// <param name="condition">EntityCondition.</param>
		/// <param name="pName">Parameter identifier prefix.</param>
		/// <param name="pars">Parameter collection to join parameters.</param>
		/// <param name="alias">Alias</param>
		/// <returns>Condition string.</returns>
		public abstract string GetConditionText(IEntityDelegator del, EntityModel model, EntityCondition condition, string pName, IDataParameterCollection pars, string alias);

		/// <summary>
		/// Method for building FieldName for SqlBuilder.
		/// </summary>
		/// <param name="fieldName">Name of a field.</param>
		/// <returns>Field name string.</returns>
		protected abstract string GetFieldName(string fieldName);

		/// <summary>
		/// Method for building FieldName for SqlBuilder.
		/// </summary>
		/// <param name="fieldName">Name of field.</param>
		/// <param name="prefix">String for alias.</param>
		/// <returns>Field name string with alias.</returns>
		protected abstract string GetFieldName(string fieldName, string prefix);

		/// <summary>
		/// Method for a getting stored procedure name.
		/// </summary>
		/// <param name="type">Stored procedure type.</param>
		/// <param name="del">IEntityDelegator.</param>
		/// <param name="name">Name of a stored procedure. Optional.</param>
		/// <return>Procedure name.</return>
		public abstract string GetSPName(SPTypes type, IEntityDelegator del, string name);

		/// <summary>
		/// Method for adding parameters to a parameter collection.
		/// </summary>
		/// <param name="parms">IDataParameterCollection.</param>
		/// <param name="objs">Array of objects.</param>
		public abstract void AddParameters(IDataParameterCollection parms, object[] objs);

		/// <summary>
		/// Method for adding parameters to a parameter collection.
		/// </summary>
		/// <param name="delegator">IEntityDelegator.</param>
		/// <param name="parms">IDataParameterCollection.</param>
		/// <param name="entity">EntityValue.</param>
		public abstract void AddParameters(IEntityDelegator delegator, IDataParameterCollection parms, EntityValue entity);

		/// <summary>
		/// Method for building parameter.
		/// </summary>
		/// <param name="field">Field.</param>
		/// <param name="val">Parameter value.</param>
		/// <param name="name">Parameter name.</param>
		/// <returns>IDataParameter.</returns>
		public abstract IDataParameter CreateParameter(Field field, object val, string name);

		/// <summary>
		/// Method for building GUID for SqlBuilder.
		/// </summary>
		/// <param name="name">Parameter name.</param>
		/// <param name="guid">GUID value.</param>
		/// <returns>IDataParameter.</returns>
		public abstract IDataParameter GetInGuidParameter(string name, Guid guid);

		/// <summary>
		/// Method to retrieving models table identifier.
		/// </summary>
		/// <param name="del">IEntityDelegator.</param>
		/// <param name="modelName">Model name.</param>
		/// <returns>Model identifier string.</returns>
		protected abstract string GetIdentifier(IEntityDelegator del, string modelName);

		/// <summary>
		/// Method for getting alias identifier.
		/// </summary>
		/// <param name="alias">Alias to find identifier for.</param>
		/// <returns>Alias identifier.</returns>
		protected abstract string GetIdentifierAlias(string alias);

		/// <summary>
		/// Method for getting field name for field.
		/// </summary>
		/// <param name="field">Field to get name of.</param>
		/// <returns>Field name.</returns>
		protected abstract object GetFieldName(Field field);

		/// <summary>
		/// Method for getting member entity filter.
		/// </summary>
		/// <param name="del">IEntityDelegator.</param>
		/// <param name="meModel">EntityModel.</param>
		/// <param name="me">Member entity.</param>
		/// <param name="pre">Prefix.</param>
		/// <returns>Filter as sql string.</returns>
		protected abstract string GetMemberEntityFilter(IEntityDelegator del, EntityModel meModel, MemberEntity me, string pre);

		/// <summary>
		/// Method for getting aggregate as sql.
		/// </summary>
		/// <param name="aggr">Expression to use as aggregate.</param>
		/// <param name="meModel">EntityModel.</param>
		/// <param name="pre">Prefix.</param>
		/// <returns>Aggregate as sql string.</returns>
		protected abstract string GetAggregate(Expr aggr, EntityModel meModel, string pre);

		/// <summary>
		/// Method for getting sql parameter as string.
		/// </summary>
		/// <param name="paramName">Name of a parameter.</param>
		/// <returns>Parameter as sql string.</returns>
		protected abstract string GetParameter(string paramName);

		/// <summary>
		/// Method for building order by statment.
		/// </summary>
		/// <param name="delegator">IEntityDelegator.</param>
		/// <param name="model">Model name.</param>
		/// <param name="alias">Name alias.</param>
		/// <param name="orderBy">Fields to sort by.</param>
		/// <returns>Order by clause.</returns>
		public virtual string GetOrderByCommand(IEntityDelegator delegator, string model, string alias,
			Collection<Tuple<string, bool>> orderBy)
		{
			// A null or empty list yields no clause, so callers can append the result
			// unconditionally.
			if (orderBy == null || orderBy.Count <= 0) return string.Empty;

			var b = new StringBuilder(" ORDER BY ");
			// A blank alias gives unqualified columns. Otherwise a dot is added, for example "t0"
			// becomes "t0.".
			alias = string.IsNullOrWhiteSpace(alias) ? "" : alias + ".";
			foreach (var o in orderBy)
			{
				b.AppendFormat(" {0}\"{1}\" {2},", alias, GetFullFieldName(delegator, o.Item1, model),
					o.Item2 ? "DESC" : "ASC");
			}
			// Removes the comma left after the last sort entry.
			b.Remove(b.Length - 1, 1);

			return b.ToString();
		}

		/// <summary>
		/// Method for building order by for query and aliases.
		/// </summary>
		/// <param name="query">Query to use.</param>
		/// <param name="alias">Dictionary with all aliases registered for the query.</param>
		/// <returns>Command as string.</returns>
		public virtual string GetOrderByCommand(Query query, Dictionary<Guid, Tuple<string, string>> alias)
		{
			// Every sort entry's query id must already be in the alias dictionary, or the indexer
			// throws KeyNotFoundException.
			if (query.OrderBy.Count == 0) return string.Empty;
			var b = new StringBuilder(" ORDER BY");
			foreach (var o in query.OrderBy)
			{
				b.AppendFormat(" {0}.\"{1}\" {2},", alias[o.Item1].Item1, GetFieldName(o.Item2),
					o.Item3 ? "DESC" : "ASC");
			}
			b.Remove(b.Length - 1, 1);

			return b.ToString();
		}

		/// <summary>
		/// Method for building limit clause.
		/// </summary>
		/// <param name="cmd">Command to extend.</param>
		/// <param name="limit">Limit of rows to select.</param>
		/// <param name="offset">Offset of rows to select.</param>
		/// <returns>Command as string.</returns>
		public virtual string GetLimitCommand(string cmd, uint limit, uint offset)
		{
			// Zero means no limit or no offset, so the clause is left out. For example limit 10
			// with offset 0 gives " LIMIT 10" only.
			return cmd + (limit > 0 ? $" LIMIT {limit}" : string.Empty)
					+ (offset > 0 ? $" OFFSET {offset}" : string.Empty);
		}

		/// <summary>
		/// Method for building function command.
		/// </summary>
		/// <param name="del">IEntityDelegator.</param>
		/// <param name="modelName">Model name.</param>
		/// <param name="field">Field name.</param>
		/// <param name="functionName">Function name.</param>
		/// <param name="distinct">Count distinct.</param>
		/// <returns>Command as string.</returns>
		public virtual string GetFunctionCommand(IEntityDelegator del, string modelName, string field, string functionName,
			bool distinct)
		{
			return
				$"SELECT {functionName}({(distinct ? "DISTINCT " : "")}t0.\"{GetFullFieldName(del, field, modelName)}\") FROM {GetTableName(del, modelName)} t0";
		}

		/// <summary>
		/// Method for creating group by command.
		/// </summary>
		/// <param name="alias">Query alias.</param>
		/// <param name="groupBy">Field collection for group by and select.</param>
		/// <returns>Command as string.</returns>
		public virtual string GetGroupByCommand(string alias, Collection<string> groupBy)
		{
			if (groupBy == null || groupBy.Count == 0) return string.Empty;
			// An empty or null list returns an empty string, because Aggregate would throw on an
			// empty sequence.
			return " GROUP BY  " + groupBy.Select(f => GetFieldName(f, alias)).Aggregate((a, b) => a + ", " + b);
		}

		/// <summary>
		/// Method for building group by command.
		/// </summary>
		/// <param name="del">IEntityDelegator.</param>
		/// <param name="query">Query to use.</param>
		/// <param name="alias">Query alias.</param>
		/// <returns>Command as string.</returns>
		public virtual string GetGroupByCommand(IEntityDelegator del, Query query, Dictionary<Guid, Tuple<string, string>> alias)
		{
			// GROUP BY is produced only when the query has aggregate functions. In that case it
			// groups by every plain selected field.
			if (query.Functions.Count == 0) return string.Empty;
			var b = new StringBuilder(" GROUP BY ");
			foreach (var f in query.Fields)
			{
				var al = alias[f.Item1];
				// Empty names are skipped, as the select skips them.
				foreach(var f1 in f.Item2.Where(f1 => f1 != string.Empty))
					b.AppendFormat("{0}.\"{1}\",", al.Item1, GetFullFieldName(del, f1, al.Item2));
			}
			// With functions but no plain selected fields there is nothing to group by.
			if (b.Length == " GROUP BY ".Length) return string.Empty;
			b.Remove(b.Length - 1, 1);

			return b.ToString();
		}

		/// <summary>
		/// Method for building SimpleFunction in sql syntax.
		/// </summary>
		/// <param name="sf">SimpleFunction.</param>
		/// <param name="alias">Name alias.</param>
		/// <returns>String containing function.</returns>
		protected virtual string GetFunctionText(SimpleFunction sf, string alias)
		{
			// The field text already carries its own parentheses, so the MIN, MAX and SUM cases
			// write "ABS" directly before it. For example, MIN becomes MIN(ABS(t0."x")).
			var field = string.IsNullOrEmpty(sf.Field) ? null : $"({alias}.\"{GetFieldName(sf.Field)}\")";
			switch (sf.Type)
			{
				case SimpleFunctionType.MinValue:
					return "MIN(ABS" + field + ")";
				case SimpleFunctionType.MaxValue:
					return "MAX(ABS" + field + ")";
				case SimpleFunctionType.Sum:
					return "SUM(ABS" + field + ")";
				case SimpleFunctionType.Count:
					// With no field, both counts fall back to COUNT(1), which counts rows. That
					// means CountDistinct without a field does not count distinct values.
					return !string.IsNullOrEmpty(field) ? "COUNT(" + field + ")" : "COUNT(1)";
				case SimpleFunctionType.CountDistinct:
					return !string.IsNullOrEmpty(field) ? "COUNT(DISTINCT " + field + ")" : "COUNT(1)";
				default:
					// Function types not listed above are written as the enum name followed by the
					// field.
					return sf.Type + field;
			}
		}

		/// <summary>
		/// Method for building sql command to select all.
		/// </summary>
		/// <param name="del">IEntityDelegator.</param>
		/// <param name="modelName">Model name.</param>
		/// <param name="prefix">Prefix.</param>
		/// <returns>Command as string.</returns>
		public virtual string GetSelectAllCommand(IEntityDelegator del, string modelName, string prefix)
		{
			return string.Format("SELECT {1}.* FROM {0} {1}", GetTableName(del, modelName), prefix);
		}

		/// <summary>
		/// Method for building sql command to select specified fields.
		/// </summary>
		/// <param name="del">IEntityDelegator.</param>
		/// <param name="modelName">Model name.</param>
		/// <param name="alias">Name alias.</param>
		/// <param name="fields">Field collection.</param>
		/// <param name="query">Query to use.</param>
		/// <returns>String of sql command.</returns>
		public virtual string GetFindFieldsCommand(IEntityDelegator del, string modelName, string alias, string[] fields, EntityQuery query)
		{
			var tableName = GetTableName(del, modelName);

			var b = new StringBuilder("SELECT");

			if (query.Distinct)
				b.Append(" DISTINCT");

			var added = new List<string>();
			// Uses a set, so each lookup inside the loop is a constant-time check.
			var projectionFieldNames = new HashSet<string>(EntityQueryLinkFieldExpand.CollectProjectedFieldNames(query));
			foreach (var f in fields)
			{
				// Fields supplied through linked field projections are left out here so they are
				// not selected twice.
				if (projectionFieldNames.Contains(f)) continue;

				b.AppendFormat(" {0}.\"{1}\",", alias, GetFullFieldName(del, f, modelName));
				added.Add(f);
			}
			// Ensure order-by keys are still declared in the SELECT list.
			foreach (var ob in query.OrderBy.Where(ob => !added.Contains(ob.Item1)))
			{
				b.AppendFormat(" {0}.\"{1}\",", alias, GetFullFieldName(del, ob.Item1, modelName));
				added.Add(ob.Item1);
			}
			// Drops the trailing comma. If every field is filtered out and there is no sort key,
			// this removes the last letter of "SELECT" or "DISTINCT" instead.
			b.Remove(b.Length - 1, 1);
			b.AppendFormat(" FROM {0} {1}", tableName, alias);

			return b.ToString();
		}

		/// <summary>
		/// Method for building sql command to select fields or functions on query model.
		/// </summary>
		/// <param name="fields">Field collection.</param>
		/// <param name="functions">Simple function collection.</param>
		/// <returns>String of sql command.</returns>
		public virtual string GetFindFieldsCommand(string[] fields, Collection<SimpleFunction> functions)
		{
			// Empty field names are skipped. Union also removes duplicate column texts. Aggregate
			// throws when there are neither fields nor functions.
			return "SELECT " + (fields ?? new string[0]).Where(f => !string.IsNullOrEmpty(f)).Select(f => GetFieldName(f, "t0")).
				Union(functions.Select(fc => GetFunctionText(fc, "t0"))).Aggregate((a, b) => a + ", " + b);
		}

		/// <summary>
		/// Method for building sql command to select fields or functions on query.
		/// </summary>
		/// <param name="del">IEntityDelegator.</param>
		/// <param name="query">Query to use.</param>
		/// <param name="tableName">Name of a table.</param>
		/// <param name="alias">Name alias.</param>
		/// <returns>String of sql command.</returns>
		public virtual string GetFindFieldsCommand(IEntityDelegator del, Query query, string tableName, Dictionary<Guid, Tuple<string, string>> alias)
		{
			var b = new StringBuilder("SELECT ");
			if (query.Distinct) b.Append(" DISTINCT ");
			foreach (var f in query.Fields)
			{
				// Every query id used by fields or functions must be registered beforehand.
				// Otherwise GetAlias throws with the model and table in the message.
				var al = GetAlias(alias, f.Item1, query.EntityQuery.Model, tableName);
				foreach (var fn in f.Item2.Where(f1 => f1 != string.Empty))
					b.AppendFormat("{0}.\"{1}\",", al.Item1, GetFullFieldName(del, fn, al.Item2));
			}
			foreach (var f in query.Functions)
			{
				b.AppendFormat("{0},", GetFunctionText(f.Item2, GetAlias(alias, f.Item1, query.EntityQuery.Model, tableName).Item1));
			}
			// Removes the trailing comma from the last field or function.
			b.Remove(b.Length - 1, 1);
			b.AppendFormat(" FROM {0} {1}", tableName,
						   GetAlias(alias, query.EntityQuery.Id, query.EntityQuery.Model, tableName).Item1);
			return b.ToString();
		}

		/// <summary>
		/// Method for building sql command to select by query.
		/// </summary>
		/// <param name="del">IEntityDelegator.</param>
		/// <param name="query">EntityQuery.</param>
		/// <param name="pars">IDataParameterCollection.</param>
		/// <param name="prefix">Default prefix for names.</param>
		/// <param name="pprefix">Default parameter prefix for parameters.</param>
		/// <returns>Condition text.</returns>
		public virtual string GetSelectByQueryCommand(IEntityDelegator del, EntityQuery query,
													  IDataParameterCollection pars, string prefix, string pprefix)
		{
			var model = del.EntityModels[query.Model];
			string tableName = GetTableName(del, model);
			bool hasFieldLinks = EntityQueryLinkFieldExpand.HasFieldLinksInSubtree(query);

			// Without links this is a single-table select whose alias is the bare prefix. WHERE is
			// written only when there are conditions.
			if (query.Links.Count == 0)
			{
				var conditions = GetConditionGroupText(del, model, query.ConditionGroups, pars, pprefix, prefix);
				return string.Format("SELECT {0} {3}.* FROM {1} {3}{2}",
					query.Distinct ? "DISTINCT" : string.Empty, tableName,
					conditions.Length > 0 ? " WHERE " + conditions : string.Empty, prefix);
			}

			// With links the root table takes alias prefix + "0". That matches the first alias
			// CreateQuery hands out from an empty dictionary.
			string rootAlias = prefix + "0";
			var b = new StringBuilder();
			var from = new StringBuilder();
			var selectFields = new StringBuilder();
			var joinFrom = new StringBuilder();

			// The field-projection joins must be built before the SELECT head, because their extra
			// columns are inserted right after rootAlias.*.
			if (hasFieldLinks)
				CreateFieldJoins(del, query, pars, rootAlias, joinFrom, selectFields, pprefix);

			b.AppendFormat("SELECT {0} {1}.*{2} FROM {3} {1}",
				query.Distinct ? "DISTINCT" : string.Empty, rootAlias, selectFields, tableName);
			b.Append(joinFrom);
			// The b builder receives the comma-joined FROM tables and the from builder collects
			// the WHERE text. The argument names are swapped compared with the CreateQuery
			// parameters.
			CreateQuery(del, query, pars, b, from, prefix, pprefix);
			// CreateQuery joins every link as a comma-separated table and appends each condition
			// followed by " AND ", so the trailing connector must be cut before the WHERE clause
			// is added.
			if (from.Length >= 5)
			{
				// Removes four of the last five characters, dropping "AND" and one space from a
				// trailing " AND ". For "(a) AND " that leaves "(a)  ", so the text keeps a double
				// space but no dangling connector.
				from.Remove(from.Length - 5, 4);
				b.AppendFormat(" WHERE {0} ", from);
			}

			return b.ToString();
		}

		/// <summary>
		/// Method for building sql command for query on 'Attr' table.
		/// </summary>
		/// <param name="del">IEntityDelegator.</param>
		/// <param name="model">Model to use.</param>
		/// <param name="tpModel">Model to join with (Attr type).</param>
		/// <returns>Command as string.</returns>
		public virtual string GetFindAttrCommand(IEntityDelegator del, EntityModel model, EntityModel tpModel)
		{
			// The model must define both the attribute relation and the type relation, or the
			// indexer throws.
			var attrRel = model.Relation[EntityModel.RelationAttrName(model.Name)];
			var typeAttrRel = tpModel.Relation[model.Attr.TypeEntityRelation];
			var b = new StringBuilder();
			var tb = new StringBuilder();
			var ab = new StringBuilder();
			var tableName = GetTableName(del, model);
			var attrTableName = GetTableName(del, tpModel);
			// When the delegator uses ids, type rows are keyed by "id" and linked through
			// "parentId". Otherwise "attrId" and the mapped key fields are used.
			var idField = del.UseId ? "id" : "attrId";
			tb.AppendFormat("SELECT type.{4}, type.attrname, type.orderIndex FROM {0}Attr type, {1} mt WHERE mt.{2} = {3} AND ", attrTableName, tableName, GetIdentifier(del, model.Name), GetParameter("id"), idField);
			ab.AppendFormat("SELECT attr.attrid, attr.attrvalue, attr.{0} FROM {1}Attr attr, {1} mt WHERE mt.{2} = {3} AND ", GetIdentifier(del, model.Name + "Attr"), tableName, GetIdentifier(del, model.Name), GetParameter("id"));
			foreach (var r in typeAttrRel.KeyMap)
				tb.AppendFormat("type.{0} = mt.{1} AND ", del.UseId ? "parentId" : GetFieldName(r.FieldName), GetFieldName(r.RelatedFieldName));
			// Drops the trailing " AND " from the last key pair. Both relations must have at least
			// one key pair for this to work.
			tb.Remove(tb.Length - 5, 5);
			foreach (var r in attrRel.KeyMap)
				ab.AppendFormat("attr.{0} = mt.{1} AND ", GetFieldName(r.RelatedFieldName), GetFieldName(r.FieldName));
			ab.Remove(ab.Length - 5, 5);
			b.AppendFormat("SELECT \n type.{0} as attrid, type.orderindex as orderindex, type.attrname as attrname,",
				idField);
			b.AppendFormat(" attr.attrvalue as attrvalue, attr.{0} as attr_identifier", GetIdentifier(del, model.Name + "Attr"));
			// The left outer join keeps every defined attribute type even when the entity has no
			// value stored for it. Rows are ordered by orderIndex.
			b.AppendFormat("\n FROM ({0}) type \n LEFT OUTER JOIN ({1}) attr ON (type.{2} = attr.attrid) ORDER BY type.orderIndex", tb, ab, idField);

			return b.ToString();
		}

		/// <summary>
		/// Method for building sql command to query 'Attr' table private value.
		/// </summary>
		/// <param name="del">IEntityDelegator.</param>
		/// <param name="model">Model to use.</param>
		/// <param name="tpModel">Model for the conditions.</param>
		/// <returns>Command as string.</returns>
		public virtual string GetFindAttrValueCommand(IEntityDelegator del, EntityModel model, EntityModel tpModel)
		{
			var attrRel = model.Relation[EntityModel.RelationAttrName(model.Name)];
			var typeAttrRel = tpModel.Relation[model.Attr.TypeEntityRelation];
			var b = new StringBuilder();
			var tb = new StringBuilder();
			var ab = new StringBuilder();
			var tableName = GetTableName(del, model);
			var attrTableName = GetTableName(del, tpModel);
			// As in GetFindAttrCommand, type rows are keyed by "id" and linked through "parentId"
			// when the delegator uses ids.
			var idField = del.UseId ? "id" : "attrid";
			tb.AppendFormat(
				"SELECT type.{5} FROM {0}Attr type, {1} mt WHERE mt.{2} = {3} AND type.attrName = {4} AND ",
				attrTableName, tableName, GetIdentifier(del, model.Name), GetParameter("id"), GetParameter("name"), idField);
			ab.AppendFormat("SELECT attr.attrid, attr.attrvalue FROM {0}Attr attr, {0} mt WHERE mt.{1} = {2} AND ",
			tableName, GetIdentifier(del, model.Name), GetParameter("id"));
			foreach (var r in typeAttrRel.KeyMap)
				tb.AppendFormat("type.{0} = mt.{1} AND ", del.UseId ? "parentId" : GetFieldName(r.FieldName), GetFieldName(r.RelatedFieldName));
			tb.Remove(tb.Length - 5, 5);
			foreach (var r in attrRel.KeyMap)
				ab.AppendFormat("attr.{0} = mt.{1} AND ", GetFieldName(r.RelatedFieldName), GetFieldName(r.FieldName));
			ab.Remove(ab.Length - 5, 5);
			// Returns a single attribute value selected by name. A type with no stored value still
			// gives one row, with a null value.
			b.AppendFormat(
				"SELECT attr.attrvalue as attrvalue FROM \n ({0}) type \n LEFT OUTER JOIN ({1}) attr ON (type.{2} = attr.attrid)",
				tb, ab, idField);

			return b.ToString();
		}

		/// <summary>
		/// Method for building sql command to update.
		/// </summary>
		/// <param name="del">IEntityDelegator.</param>
		/// <param name="model">Model to use.</param>
		/// <param name="upFunctions">Update functions.</param>
		/// <param name="pars">Parameters.</param>
		/// <returns>Command as string.</returns>
		public virtual string GetUpdateCommand(IEntityDelegator del, EntityModel model, Collection<UpdateFunction> upFunctions, IDataParameterCollection pars)
		{
			var b = new StringBuilder("UPDATE " + GetTableName(del, model) + " SET ");
			for (int i = 0; i < upFunctions.Count; i++)
			{
				switch (upFunctions[i].Type)
				{
					case UpdateFunctionType.Increment:
						// The column is quoted on the left but written unquoted inside the
						// expression. For a name that needs quoting the two forms can refer to
						// different columns.
						b.AppendFormat(" \"{0}\" = {0} + {1},", GetFieldName(upFunctions[i].Field), GetParameter("v_" + i));
						break;
					case UpdateFunctionType.Decrement:
						b.AppendFormat(" \"{0}\" = {0} - {1},", GetFieldName(upFunctions[i].Field), GetParameter("v_" + i));
						break;
					case UpdateFunctionType.Set:
						b.AppendFormat(" \"{0}\" = {1},", GetFieldName(upFunctions[i].Field), GetParameter("v_" + i));
						break;
					// Now takes no placeholder, but a parameter named after the loop index is
					// still added below, so names v_0, v_1, ... stay aligned with the loop index.
					case UpdateFunctionType.Now:
						b.AppendFormat(" \"{0}\" = now(),", GetFieldName(upFunctions[i].Field));
						break;
				}

				// The field must exist in the model, because its definition decides the parameter
				// type.
				pars.Add(CreateParameter(model.Field.GetValue(upFunctions[i].Field), upFunctions[i].Value, "v_" + i));
			}
			// Replaces the trailing comma with a space. No WHERE clause is added, so the caller
			// must append one if the update should not hit every row.
			b[b.Length - 1] = ' ';

			return b.ToString();
		}

		/// <summary>
		/// Method for building sql command to update.
		/// </summary>
		/// <param name="del">IEntityDelegator.</param>
		/// <param name="model">Model to use.</param>
		/// <param name="fields">Fields.</param>
		/// <param name="values">Values.</param>
		/// <param name="pars">Parameters.</param>
		/// <returns>Command as string.</returns>
		public virtual string GetUpdateFieldsCommand(IEntityDelegator del, EntityModel model, IList<string> fields, IList values, IDataParameterCollection pars)
		{
			var b = new StringBuilder("UPDATE " + GetTableName(del, model) + " SET ");
			for (var i = 0; i < fields.Count; i++)
			{
				b.AppendFormat(" \"{0}\" = {1},", GetFieldName(fields[i]), GetParameter("v_" + i));
				pars.Add(CreateParameter(model.Field.GetValue(fields[i]), values[i], "v_" + i));
			}
			// Replaces the trailing comma. The values list must be at least as long as the fields
			// list.
			b[b.Length - 1] = ' ';

			return b.ToString();
		}

		/// <summary>
		/// Method for dropping a view.
		/// </summary>
		/// <param name="viewName">View name.</param>
		/// <param name="materialized">View is materialized.</param>
		/// <returns>Command as string.</returns>
		public virtual string GetDropViewCommand(string viewName, bool materialized)
		{
			return string.Format("DROP {1} VIEW IF EXISTS {0}", viewName, materialized ? "MATERIALIZED" : string.Empty);
		}

		/// <summary>
		/// Method for building sql command to delete by condition.
		/// </summary>
		/// <param name="del">IEntityDelegator.</param>
		/// <param name="model">Model to use.</param>
		/// <param name="conditions">Conditions to match.</param>
		/// <param name="pars">Parameters.</param>
		/// <returns>Command as string.</returns>
		public virtual string GetDeleteByConditionCommand(IEntityDelegator del, EntityModel model, EntityConditionGroup conditions, IDataParameterCollection pars)
		{
			// A group with no conditions and no nested groups deletes every row in the table.
			if (conditions.Conditions.Count == 0 && conditions.Groups.Count == 0)
				return "DELETE FROM " + GetTableName(del, model);
			return "DELETE FROM " + GetTableName(del, model) + " WHERE " +
				GetConditionGroupText(del, model, conditions, pars, "c", null);
		}

		/// <summary>
		/// Method for building the WHERE text of an update or delete whose query has links: the
		/// rows are those whose identifier the query, its links and their conditions select.
		/// </summary>
		/// <param name="del">IEntityDelegator.</param>
		/// <param name="query">Query with links.</param>
		/// <param name="pars">Parameters.</param>
		/// <returns>Condition text.</returns>
		public virtual string GetLinkedRowsCondition(IEntityDelegator del, EntityQuery query, IDataParameterCollection pars)
		{
			var identifier = GetIdentifier(del, query.Model);
			var select = new StringBuilder($"SELECT t0.\"{identifier}\" FROM {GetTableName(del, query.Model)} t0");
			var where = new StringBuilder();
			CreateQuery(del, query, pars, select, where, "t", "c");
			if (where.Length >= 5)
				select.AppendFormat(" WHERE {0}", where.Remove(where.Length - 5, 4));
			return $" WHERE \"{identifier}\" IN ({select})";
		}

		/// <summary>
		/// Method for building sql command to remove from 'Attr' tables.
		/// </summary>
		/// <param name="del">IEntityDelegator.</param>
		/// <param name="tableName">Table name.</param>
		/// <param name="modelName">Model name.</param>
		/// <returns>Command as string.</returns>
		public virtual string GetRemoveFromCommand(IEntityDelegator del, string tableName, string modelName)
		{
			return $"DELETE FROM {tableName} WHERE {GetIdentifier(del, modelName)} = {GetParameter("id")}";
		}

		/// <summary>
		/// Method for creating query.
		/// </summary>
		/// <param name="del">IEntityDelegator.</param>
		/// <param name="query">Query.</param>
		/// <param name="pars">Parameters.</param>
		/// <param name="from">From collection.</param>
		/// <param name="where">Where collection.</param>
		/// <param name="prefix">Default prefix for names.</param>
		/// <param name="parPrefix">Default parameter prefix for parameters.</param>
		public virtual void CreateQuery(IEntityDelegator del, EntityQuery query, IDataParameterCollection pars,
			StringBuilder from, StringBuilder where, string prefix, string parPrefix)
		{
			CreateQuery(del, query, pars, from, where, prefix, parPrefix, new Dictionary<Guid, Tuple<string, string>>());
		}

		/// <summary>
		/// Method for creating query.
		/// </summary>
		/// <param name="del">IEntityDelegator.</param>
		/// <param name="query">Query.</param>
		/// <param name="pars">Parameters.</param>
		/// <param name="from">From collection.</param>
		/// <param name="where">Where collection.</param>
		/// <param name="prefix">Default prefix for names.</param>
		/// <param name="parPrefix">Default parameter prefix for parameters.</param>
		/// <param name="alias">Alias dictionary.</param>
		public virtual void CreateQuery(IEntityDelegator del, EntityQuery query, IDataParameterCollection pars, StringBuilder from, StringBuilder where, string prefix, string parPrefix, Dictionary<Guid, Tuple<string, string>> alias)
		{
			var model = del.EntityModels[query.Model];
			Tuple<string, string> curAlias;
			// A query id already in the dictionary keeps its alias, so queries registered earlier,
			// such as by field joins, are not renumbered.
			if (!alias.TryGetValue(query.Id, out curAlias))
			{
				// With a blank prefix, columns are written without a table qualifier, which suits
				// single-table statements.
				curAlias = new Tuple<string, string>(string.IsNullOrWhiteSpace(prefix) ? string.Empty : prefix + alias.Count,
													 query.Model);
				alias.Add(query.Id, curAlias);
			}

			if (query.ConditionGroups.Groups.Count > 0 || query.Conditions.Count > 0)
			{
				where.Append(GetConditionGroupText(del, model, query.ConditionGroups, pars, parPrefix, curAlias.Item1));
				where.Append(" AND ");
			}

			int index = 0;
			foreach (var l in query.Links)
			{
				// Links that only project fields are joined by CreateFieldJoins instead, so they
				// are skipped here to avoid joining the same table twice.
				if (EntityQueryLinkFieldExpand.IsFieldProjectionSubtree(l))
					continue;

				// Aliases are numbered by how many entries the dictionary already holds. nAlias is
				// taken before the recursive call registers the linked query, so it matches the
				// alias that call creates for the same query.
				var nAlias = prefix + alias.Count;
				var tableName = GetTableName(del, l.RelatedQuery.Model);
				from.AppendFormat(", {0} {1}", tableName, nAlias);
				foreach (var r in l.KeyMap)
				{
					where.AppendFormat(
						"({0}.\"{1}\" = {2}.\"{3}\") AND ",
						curAlias.Item1,
						GetFullFieldName(del, r.FieldName, model.Name),
						nAlias,
						GetFullFieldName(del, r.RelatedFieldName, l.RelatedQuery.Model));
				}

				// Each link's subquery gets a prefix extended by "_q" and its index, so parameters
				// from different branches of the link tree never share a name.
				CreateQuery(del, l.RelatedQuery, pars, from, where, prefix, parPrefix + "_q" + index++, alias);
			}
		}

		/// <summary>
		/// Method for getting alias.
		/// </summary>
		/// <param name="alias">A dictionary for all aliases registered for query.</param>
		/// <param name="queryId">Query identifier.</param>
		/// <param name="rootModel">Model name (for error metadata).</param>
		/// <param name="tableName">Root physical table name (for error metadata).</param>
		/// <returns>Family of aliases as Tuple.</returns>
		private static Tuple<string, string> GetAlias(Dictionary<Guid, Tuple<string, string>> alias,
			Guid queryId, string rootModel, string tableName)
		{
			if (alias.TryGetValue(queryId, out var entry))
				return entry;
			throw new KeyNotFoundException(
				$"Missing alias for queryId={queryId}, rootModel={rootModel}, table={tableName}");
		}

		protected virtual void RegisterAliases(EntityQuery query, string prefix, Dictionary<Guid, Tuple<string, string>> alias)
		{
			Tuple<string, string> curAlias;
			if (!alias.TryGetValue(query.Id, out curAlias))
			{
				alias.Add(query.Id, new Tuple<string, string>(string.IsNullOrWhiteSpace(prefix) ? string.Empty : prefix + alias.Count, query.Model));
			}

			foreach (var l in query.Links)
			{
				RegisterAliases(l.RelatedQuery, prefix, alias);
			}
		}

		public virtual void CreateQueryFull(IEntityDelegator del, EntityQuery query, IDataParameterCollection pars, StringBuilder from, StringBuilder where, string prefix, string parPrefix, Dictionary<Guid, Tuple<string, string>> alias)
		{
			var model = del.EntityModels[query.Model];
			Tuple<string, string> curAlias;
			if (!alias.TryGetValue(query.Id, out curAlias))
			{
				// Unlike CreateQuery, this path always adds the prefix and count even when the
				// prefix is blank, and it includes field-projection links as ordinary joins.
				curAlias = new Tuple<string, string>(prefix + alias.Count, query.Model);
				alias.Add(query.Id, curAlias);
			}

			if (query.ConditionGroups.Groups.Count > 0 || query.Conditions.Count > 0)
			{
				where.Append(GetConditionGroupText(del, model, query.ConditionGroups, pars, parPrefix, curAlias.Item1));
				where.Append(" AND ");
			}

			int index = 0;
			foreach (var l in query.Links)
			{
				var nAlias = prefix + alias.Count;
				var tableName = GetTableName(del, l.RelatedQuery.Model);
				from.AppendFormat(", {0} {1}", tableName, nAlias);
				foreach (var r in l.KeyMap)
				{
					where.AppendFormat(
						"({0}.\"{1}\" = {2}.\"{3}\") AND ",
						curAlias.Item1,
						GetFullFieldName(del, r.FieldName, model.Name),
						nAlias,
						GetFullFieldName(del, r.RelatedFieldName, l.RelatedQuery.Model));
				}

				// Only the top level uses the full variant. Deeper levels go through CreateQuery,
				// which skips field-projection links.
				CreateQuery(del, l.RelatedQuery, pars, from, where, prefix, parPrefix + "_q" + index++, alias);
			}
		}

		/// <summary>
		/// Creates JOINs for all nested link traversals that are field projection paths and
		/// appends the corresponding "alias"."field" SELECT fragments.
		/// Only descends into links whose target subtree is a field projection path.
		/// </summary>
		/// <param name="del">IEntityDelegator.</param>
		/// <param name="query">The query (or link sub-query) being processed.</param>
		/// <param name="pars">IDataParameterCollection.</param>
		/// <param name="rootAlias">The table alias of the root model table.</param>
		/// <param name="joinFrom">StringBuilder to populate with JOIN clauses.</param>
		/// <param name="selectFields">StringBuilder to populate with extra SELECT fields.</param>
		/// <param name="parPrefix">Parameter name prefix.</param>
		public virtual void CreateFieldJoins(IEntityDelegator del, EntityQuery query,
			IDataParameterCollection pars, string rootAlias, StringBuilder joinFrom, StringBuilder selectFields,
			string parPrefix)
		{
			int joinIndex = 0;
			CreateFieldJoinsRecursive(del, query, rootAlias, query.Model, pars, joinFrom, selectFields, parPrefix, ref joinIndex);
		}

		/// <summary>
		/// Overload variant that also registers aliases for later use.
		/// </summary>
		public virtual void CreateFieldJoins(IEntityDelegator del, EntityQuery query,
			IDataParameterCollection pars, string rootAlias, StringBuilder joinFrom,
			string parPrefix, Dictionary<Guid, Tuple<string, string>> alias)
		{
			int joinIndex = 0;
			CreateFieldJoinsRecursive(del, query, rootAlias, query.Model, pars, joinFrom, null, parPrefix, ref joinIndex, alias);
		}

		private void CreateFieldJoinsRecursive(IEntityDelegator del, EntityQuery query,
			string parentAlias, string parentModel,
			IDataParameterCollection pars, StringBuilder joinFrom, StringBuilder selectFields,
			string parPrefix, ref int joinIndex,
			Dictionary<Guid, Tuple<string, string>> alias = null)
		{
			foreach (var l in query.Links)
			{
				if (!EntityQueryLinkFieldExpand.IsFieldProjectionSubtree(l))
					continue;

				// joinIndex is shared by reference across the whole recursion, so aliases j0, j1,
				// ... are unique over the entire join tree, not just among siblings.
				var joinAlias = $"j{joinIndex++}";
				var relMod = l.RelatedQuery.Model;
				var tableName = GetTableName(del, relMod);
				var prefix = l.Prefix ?? relMod;
				// This is the index just used for joinAlias. For example alias "j3" gives the
				// parameter suffix "_j3", so each join's ON-condition parameters have their own
				// names.
				var currIndex = $"_j{joinIndex - 1}";

				var onExpr = new StringBuilder();
				foreach (var r in l.KeyMap)
				{
					if (onExpr.Length > 0)
						onExpr.Append(" AND ");
					onExpr.AppendFormat("({0}.\"{1}\" = {2}.\"{3}\")",
						parentAlias,
						GetFullFieldName(del, r.FieldName, parentModel),
						joinAlias,
						GetFullFieldName(del, r.RelatedFieldName, relMod));
				}

				// Conditions on a projected link are placed in the ON clause, not in WHERE. With
				// an outer join this filters the joined rows while keeping the parent rows.
				if (l.RelatedQuery.ConditionGroups.Groups.Count > 0 || l.RelatedQuery.Conditions.Count > 0)
				{
					var relModel = del.EntityModels[relMod];
					onExpr.Append(" AND ");
					onExpr.Append(GetConditionGroupText(del, relModel, l.RelatedQuery.ConditionGroups, pars, parPrefix + currIndex, joinAlias));
				}

				joinFrom.AppendFormat(" {0} {1} {2} ON ({3})",
					GetJoinText(l.Join), tableName, joinAlias, onExpr);

				if (selectFields != null)
				{
					foreach (var fn in l.RelatedQuery.Fields)
					{
						// The column is labelled "prefix.field" so callers can map it back to the
						// link. The prefix falls back to the related model name when the link has
						// none.
						selectFields.AppendFormat(", {0}.\"{1}\" AS \"{2}.{3}\"",
							joinAlias, GetFullFieldName(del, fn, relMod), prefix, fn);
					}
				}

				// This overload passes no select builder and registers aliases instead, so the
				// joined tables can be referenced later by query id.
				if (alias != null)
					alias[l.RelatedQuery.Id] = new Tuple<string, string>(joinAlias, relMod);

				// The nested level joins against this join's alias and model, not the root, so
				// multi-step paths chain one table to the next.
				CreateFieldJoinsRecursive(del, l.RelatedQuery, joinAlias, relMod,
					pars, joinFrom, selectFields, parPrefix + currIndex, ref joinIndex, alias);
			}
		}

		/// <summary>
		/// Method to get the field identifier as string.
		/// </summary>
		/// <param name="del">IEntityDelegator.</param>
		/// <param name="field">Field name.</param>
		/// <param name="model">Name of model.</param>
		/// <returns>Field identifier as string.</returns>
		protected virtual string GetFullFieldName(IEntityDelegator del, string field, string model)
		{
			if (field == EntityQuery.IdentifierKey)
				return GetIdentifier(del, model);
			return GetFieldName(field);
		}

		/// <summary>
		/// Method for building condition group as string.
		/// </summary>
		/// <param name="del">IEntityDelegator.</param>
		/// <param name="model">EntityModel to use.</param>
		/// <param name="condGroups">EntityCondition group.</param>
		/// <param name="pars">Parameter collection to add parameters.</param>
		/// <param name="parPrefix">Parameter name prefix.</param>
		/// <param name="alias">Alias.</param>
		/// <returns>Condition group as string.</returns>
		public virtual string GetConditionGroupText(IEntityDelegator del, EntityModel model, EntityConditionGroup condGroups,
													IDataParameterCollection pars, string parPrefix, string alias)
		{
			// An empty group yields an empty string, not "()", so callers can test for empty text
			// and skip the clause.
			if (condGroups.Conditions.Count == 0 && condGroups.Groups.Count == 0) return string.Empty;
			var b = new StringBuilder("(");
			string join = condGroups.UseOr ? "OR" : "AND";

			int index = 0;
			if (condGroups.Conditions.Count > 0)
			{
				// Conditions of this group are numbered under "_0", so they cannot clash with
				// names from nested groups, which start at "_1".
				b.Append(GetConditionsText(del, model, condGroups.Conditions, join, pars, parPrefix + "_" + index, alias));
			}

			foreach (var g in condGroups.Groups)
			{
				index++;
				// Every nested group gets its own prefix from its position ("_1", "_2", ...), so
				// parameter names stay unique across sibling groups. The direct conditions use
				// "_0".
				var groupText = GetConditionGroupText(del, model, g, pars, parPrefix + "_" + index, alias);
				if (groupText != string.Empty)
				{
					// A length above one means the opening "(" already has content after it, so
					// the connector goes only between parts and never right after the bracket.
					if (b.Length > 1) b.AppendFormat(" {0} ", join);
					b.Append(groupText);
				}
			}
			b.Append(")");

			return b.ToString();
		}

		/// <summary>
		/// Method for building condition as string.
		/// </summary>
		/// <param name="del">IEntityDelegator.</param>
		/// <param name="model">EntityModel.</param>
		/// <param name="conditions">Collection of EntityCondition.</param>
		/// <param name="join">And or Or</param>
		/// <param name="pars">Parameter collection to add parameters.</param>
		/// <param name="parPrefix">Parameter name prefix.</param>
		/// <param name="alias">Alias.</param>
		/// <returns>Condition as string.</returns>
		public virtual string GetConditionsText(IEntityDelegator del, EntityModel model,
			Collection<EntityCondition> conditions, string join, IDataParameterCollection pars, string parPrefix, string alias)
		{
			var b = new StringBuilder();

			int i = 0;
			foreach (var c in conditions)
			{
				var code = parPrefix + "_" + i;
				b.AppendFormat("{0} {1} ", GetConditionText(del, model, c, code, pars, alias), join);
				i++;
			}
			// Each condition is written as "text join " and the last connector must go. With join
			// "AND" this removes four characters starting five from the end, so "x AND y AND "
			// becomes "x AND y ". With no conditions the builder is empty and Remove gets a
			// negative start and throws.
			b.Remove(b.Length - join.Length - 2, join.Length + 1);

			return b.ToString();
		}

		/// <summary>
		/// Method for building 'Attr' parameters.
		/// </summary>
		/// <param name="delegator">IEntityDelegator.</param>
		/// <param name="parms">Parameter collection to add parameters.</param>
		/// <param name="entity">Entity.</param>
		public virtual void AddAttrParameters(IEntityDelegator delegator, IDataParameterCollection parms, IEntity entity)
		{
			var model = delegator.EntityModels[entity.ModelName];
			var attrModel = delegator.EntityModels[model.Attr.TypeEntity];
			var attrRel = model.Relation[EntityModel.RelationAttrName(model.Name)];
			var typeAttrRel = attrModel.Relation[model.Attr.TypeEntityRelation];
			// Parameter names start at p_1 and run on from the type-relation keys into the
			// attribute-relation keys, so the order must match the placeholders in the attribute
			// commands.
			int index = 1;

			foreach (var r in typeAttrRel.KeyMap)
			{
				var fName = r.RelatedFieldName;
				parms.Add(CreateParameter(model.Field.GetValue(fName), entity[fName], "p_" + index++));
			}

			foreach (var r in attrRel.KeyMap)
			{
				var fName = r.FieldName;
				parms.Add(CreateParameter(model.Field.GetValue(fName), entity[fName], "p_" + index++));
			}
		}

		/// <summary>
		/// Method for getting sql statment for creating view.
		/// </summary>
		/// <param name="model">Model to use.</param>
		/// <param name="del">IEntityDelegator.</param>
		/// <returns>Command as string.</returns>
		public virtual string GetCommandCreateView(EntityModel model, IEntityDelegator del)
		{
			var b = new StringBuilder();
			b.AppendFormat("CREATE {1} VIEW {0} AS SELECT ", GetTableName(del, model), model.IsMaterialized ? "MATERIALIZED" : string.Empty);
			// The first unique field becomes a DISTINCT ON key, which keeps one row per key value.
			var uniqueField = model.Field.FirstOrDefault(f => f.Unique);
			if (uniqueField != null)
			{
				b.AppendFormat("DISTINCT ON({0}) ", GetViewKeyField(del, model, uniqueField.Name));
			}
			var aggregateModels = new Dictionary<string, Collection<Field>>();
			foreach (var f in model.Field)
			{
				if (f.Format != null)
				{
					// Format fields contribute only the referenced columns the model does not
					// already declare, so no output column appears twice.
					foreach (var r in f.Format.Field.Where(f1 => !model.Field.Any(mf => mf.Name == f1)))
					{
						b.AppendFormat("{0} as \"{1}\",\n ", GetViewKeyField(del, model, r), GetFieldName(r));
					}
				}
				else
				{
					if (f.Formula != null && f.Formula.Length > 0)
						b.AppendFormat("{0} as \"{1}\",\n ", GetFormula(model, f), GetFieldName(f.Name));
					else
					{
						b.AppendFormat("{0} as \"{1}\",\n ", GetViewFieldName(del, model, f), GetFieldName(f.Name));
						if (f.Aggregate != null)
						{
							// Aggregate fields are named "alias.field". The alias selects the
							// member subquery that computes them, and a name without a dot makes
							// Substring throw.
							var memberAlias = f.Name.Substring(0, f.Name.IndexOf('.'));
							if (!aggregateModels.TryGetValue(memberAlias, out var ag))
								aggregateModels[memberAlias] = ag = new Collection<Field>();
							ag.Add(f);
						}
					}
				}
			}

			// When the delegator does not use ids, mutable members expose their identifier column
			// so rows can be written back.
			if (!del.UseId)
			{
				foreach (var r in model.MemberEntity.Where(member => member.Mutable))
				{
					b.AppendFormat("{0}.\"{1}\" as \"{2}\",\n ", r.Alias, GetIdentifier(del, r.Name), GetIdentifierAlias(r.Alias));
				}
			}

			// Removes the ",\n " left after the last column.
			b.Remove(b.Length - 3, 3);
			b.Append(" FROM \n");
			// Members are emitted in declaration order. The first one should have no key map so
			// that it becomes the plain FROM source and the later ones join onto it.
			foreach (var r in model.MemberEntity)
			{
				if (r.KeyMap == null || r.KeyMap.Count == 0)
					b.Append(GetMember(del, model, r, aggregateModels) + " " + r.Alias + "\n");
				else
				{
					var c = new StringBuilder();
					foreach (var keyMapItem in r.KeyMap)
					{
						var fld = GetViewKeyFieldFull(del, model, keyMapItem.FieldName);
						// String keys are compared through COALESCE so that null and empty strings
						// match each other, which a plain equality would not do.
						if (fld != null && del.FieldTypeModel.FieldType[fld.Type].NetType == "String")
						{
							c.AppendFormat("COALESCE({0}, '') = COALESCE({1}, '') AND ",
								GetViewKeyField(del, model, keyMapItem.FieldName),
								GetViewKeyField(del, model, keyMapItem.RelatedFieldName));
						}
						else
						{
							c.AppendFormat("{0} = {1} AND ",
								GetViewKeyField(del, model, keyMapItem.FieldName),
								GetViewKeyField(del, model, keyMapItem.RelatedFieldName));
						}
					}

					// Removes the trailing "AND " and leaves one space before the next text.
					c.Remove(c.Length - 4, 4);
					b.AppendFormat("{0} {1} {2} ON {3} \n", GetJoinText(r.Join),
						GetMember(del, model, r, aggregateModels), r.Alias, c);
				}
			}

			b.Append(GetOrderBy(del, model));

			return b.ToString();
		}

		/// <summary>
		/// Method for getting view field name.
		/// </summary>
		/// <param name="del">IEntityDelegator.</param>
		/// <param name="model">EntityModel.</param>
		/// <param name="field">Field to get name for.</param>
		/// <returns>Field name as object.</returns>
		protected virtual object GetViewFieldName(IEntityDelegator del, EntityModel model, Field field)
		{
			if (!field.Name.Contains('.'))
				return GetFieldName(field);
			var i = field.Name.IndexOf('.');
			var alias = field.Name.Substring(0, i);
			if (field.Name.Substring(i + 1) == EntityQuery.IdentifierKey)
			{
				// An alias with no matching member gives null here, and dereferencing its name
				// throws.
				var m = model.MemberEntity.Where(x => x.Alias == alias).FirstOrDefault();
				return alias + ".\"" + GetIdentifier(del, m.Name) + "\"";
			}

			return GetFieldName(field);
		}

		/// <summary>
		/// Method for building order by sql statment.
		/// </summary>
		/// <param name="del">IEntityDelegator.</param>
		/// <param name="model">EntityModel.</param>
		/// <returns>Order by sql statment.</returns>
		protected virtual string GetOrderBy(IEntityDelegator del, EntityModel model)
		{
			if (model.ViewDef == null || string.IsNullOrWhiteSpace(model.ViewDef.Order)) return string.Empty;
			string sql = " ORDER BY ";
			string orderBy = model.ViewDef.Order;
			// The order text lists fields separated by "::". A leading "^" on a field marks
			// descending order, for example "a.x::^b.y" gives a.x, b.y DESC.
			if (orderBy.Contains("::"))
			{
				sql += GetOrderBy(del, model, orderBy.Substring(0, orderBy.IndexOf("::", StringComparison.InvariantCulture)));
				var reg = new Regex("::\\^(\\w|\\.)+|::(\\w|\\.)+");
				var ms = reg.Matches(orderBy);
				foreach (Match match in ms) sql += ", " + GetOrderBy(del, model, match.Value);

				return sql;
			}

			sql += GetOrderBy(del, model, orderBy);

			return sql;
		}

		/// <summary>
		/// Method for building order by sql statment on given field.
		/// </summary>
		/// <param name="del">IEntityDelegator.</param>
		/// <param name="model">EntityModel.</param>
		/// <param name="field">Field name.</param>
		/// <returns>Order by sql statment for specific field.</returns>
		protected virtual string GetOrderBy(IEntityDelegator del, EntityModel model, string field)
		{
			int startIndex = field.StartsWith("::") ? 2 : 0;
			// Skips the "^" marker. The code assumes the marker comes right after any "::".
			if (field.Contains("^")) ++startIndex;
			return GetViewKeyField(del, model, field.Substring(startIndex)) + (field.Contains("^") ? " DESC " : string.Empty);
		}

		/// <summary>
		/// Method for getting join text.
		/// </summary>
		/// <param name="join">Type of join.</param>
		/// <returns>Join as string.</returns>
		protected virtual string GetJoinText(MemberEntityJoin join)
		{
			switch (join)
			{
				case MemberEntityJoin.RightOuter:
				// Inner variants are rendered as outer joins, so RightInner behaves the same as
				// RightOuter.
				case MemberEntityJoin.RightInner:
					return "RIGHT OUTER JOIN";
				case MemberEntityJoin.LeftOuter:
				case MemberEntityJoin.LeftJoin:
				case MemberEntityJoin.LeftInner:
					return "LEFT OUTER JOIN";
				case MemberEntityJoin.FullOuter:
					return "FULL OUTER JOIN";
				default:
					return "INNER JOIN";
			}
		}

		/// <summary>
		/// Method for getting join text.
		/// </summary>
		/// <param name="join">Type of join.</param>
		/// <returns>Join as string.</returns>
		protected virtual string GetJoinText(ViewLinkJoin join)
		{
			var j = "INNER JOIN";
			switch (join)
			{
				case ViewLinkJoin.LeftOuter:
					j = "LEFT OUTER JOIN";
					break;
				case ViewLinkJoin.RightOuter:
					j = "RIGHT OUTER JOIN";
					break;
				case ViewLinkJoin.FullOuter:
					j = "FULL OUTER JOIN";
					break;
			}

			return j;
		}

		/// <summary>
		/// Method for getting key field corresponding of key.
		/// </summary>
		/// <param name="del">IEntityDelegator.</param>
		/// <param name="model">EntityModel.</param>
		/// <param name="key">Key to get field for.</param>
		/// <returns>Field.</returns>
		protected virtual Field GetViewKeyFieldFull(IEntityDelegator del, EntityModel model, string key)
		{
			var i = key.IndexOf('.');
			// A key without an alias prefix, or starting with a dot, has no member lookup and
			// gives null.
			if (i <= 0)
				return null;

			var alias = key.Substring(0, i);
			var m = model.MemberEntity.Where(x => x.Alias == alias).FirstOrDefault();
			var fieldName = key.Substring(i + 1);

			if (!del.EntityModels.TryGetValue((m == null) ? model.Name : m.Name, out var attrModel) ||
				!attrModel.Field.TryGetValue(fieldName, out var field))
				return null;

			return field;
		}

		/// <summary>
		/// Method for getting key field corresponding of key.
		/// </summary>
		/// <param name="del">IEntityDelegator.</param>
		/// <param name="model">EntityModel.</param>
		/// <param name="key">Key to get field for.</param>
		/// <returns>Key field as string.</returns>
		protected virtual string GetViewKeyField(IEntityDelegator del, EntityModel model, string key)
		{
			var i = key.IndexOf('.');
			// Keys without an alias are returned as given, so they can be raw SQL expressions.
			if (i <= 0)
				return key;

			var alias = key.Substring(0, i);
			var m = model.MemberEntity.Where(x => x.Alias == alias).FirstOrDefault();

			// The column name is lowercased, which makes view key references case-insensitive
			// against member columns.
			return alias + ".\"" + GetFullFieldName(del, key.Substring(i + 1), (m == null) ? model.Name : m.Name).ToLower() + "\"";
		}

		/// <summary>
		/// Method for getting member entitiy.
		/// </summary>
		/// <param name="del">IEntityDelegator.</param>
		/// <param name="model">EntityModel.</param>
		/// <param name="me">Member entity.</param>
		/// <param name="aggregate">Aggregated models.</param>
		/// <returns>Member entity as string.</returns>
		protected virtual string GetMember(IEntityDelegator del, EntityModel model, MemberEntity me,
			Dictionary<string, Collection<Field>> aggregate)
		{
			// The subquery alias comes from the member's position, for example the third member
			// gets "m2".
			var pre = "m" + model.MemberEntity.IndexOf(me);
			var meModel = del.EntityModels[me.Name];
			if (!aggregate.TryGetValue(me.Alias, out var fields))
			{
				if (me.Filter != null && me.Filter.Length > 0)
					return string.Format("(SELECT {0}.* FROM {1} {0} {2})", pre, GetTableName(del, me.Name),
										GetMemberEntityFilter(del, meModel, me, pre));
				return GetTableName(del, me.Name);
			}

			var slist = new Collection<string>();
			foreach (var km in me.KeyMap)
			{
				// Member key columns that are not aggregated are added to the subquery's select
				// list and GROUP BY, so the outer join can still match on them.
				if (km.FieldName.StartsWith(me.Alias + ".") && !fields.Any(f => f.Name == km.FieldName))
				{
					slist.Add(km.FieldName.Substring(me.Alias.Length + 1));
				}
				if (km.RelatedFieldName.StartsWith(me.Alias + ".") && !fields.Any(f => f.Name == km.RelatedFieldName))
				{
					slist.Add(km.RelatedFieldName.Substring(me.Alias.Length + 1));
				}
			}

			var s = slist.Aggregate("(SELECT ", (current, column) => current + pre + ".\"" + GetFieldName(column) + "\", ");

			foreach (var f in fields)
			{
				s += GetAggregate(f.Aggregate, meModel, pre) + " AS " + f.Name.Substring(me.Alias.Length + 1) + ", ";
			}
			// Cuts the ", " after the last select item. The same trimming after GROUP BY assumes
			// at least one key column. With none, it removes "Y " from "BY ".
			s = s.Remove(s.Length - 2, 2);
			s += " FROM " + GetTableName(del, me.Name) + " " + pre + GetMemberEntityFilter(del, meModel, me, pre) + " GROUP BY ";
			s = slist.Aggregate(s, (current, column) => current + pre + ".\"" + GetFieldName(column) + "\", ");
			s = s.Remove(s.Length - 2, 2);
			s += ")";

			return s;
		}

		/// <summary>
		/// Method for getting aggregate field.
		/// </summary>
		/// <param name="meModel">EntityModel.</param>
		/// <param name="fieldName">Name of field.</param>
		/// <returns>Field as string.</returns>
		protected virtual string GetAggregateField(EntityModel meModel, string fieldName)
		{
			if (!meModel.Field.Any(ff => ff.Name.ToLower() == fieldName.ToLower()))
				return GetFieldName(fieldName);
			return "\"" + GetFieldName(fieldName) + "\"";
		}

		/// <summary>
		/// Method for composing formatted string in sql syntax.
		/// </summary>
		/// <param name="model">EntityModel.</param>
		/// <param name="field">Field.</param>
		/// <returns>Formatted field as string.</returns>
		protected virtual string GetFormula(EntityModel model, Field field)
		{
			if (field.Formula != null && field.Formula.Length > 0)
			{
				// A formula written for this dialect's Type takes precedence over one with no
				// type. If neither exists, sql is null and accessing Text throws.
				var sql = field.Formula.FirstOrDefault(s => s.Type == Type) ??
						  field.Formula.FirstOrDefault(s => string.IsNullOrWhiteSpace(s.Type));

				return sql.Text;
			}

			return null;
		}

		/// <summary>
		/// Method for getting field.
		/// </summary>
		/// <param name="del">IEntityDelegator.</param>
		/// <param name="model">EntityModel.</param>
		/// <param name="field">Name of field.</param>
		/// <returns>Field.</returns>
		protected virtual Field GetField(IEntityDelegator del, EntityModel model, string field)
		{
			if (field != EntityQuery.IdentifierKey)
			{
				if (!model.Field.TryGetValue(field, out var f))
					throw new ArgumentException(model.Name + "::" + field);
				return f;
			}
			// The identifier key maps to a synthetic field of type "id" that uses the model's
			// identifier column name.
			return new Field { Name = GetIdentifier(del, model.Name), Type = "id" };
		}

		/// <summary>
		/// Method for building table name.
		/// </summary>
		/// <param name="del">Delegator to use.</param>
		/// <param name="model">Model to use.</param>
		/// <returns>Table name as string.</returns>
		public virtual string GetTableName(IEntityDelegator del, EntityModel model)
		{
			// Common models are named without the delegator's alias, so they are shared across
			// schemas.
			return (model.Common ? "" : del.Alias + ".") + model.Name;
		}

		/// <summary>
		/// Method for building table name.
		/// </summary>
		/// <param name="del">Delegator to use.</param>
		/// <param name="modelName">Model name to use.</param>
		/// <returns>Table name as string.</returns>
		public virtual string GetTableName(IEntityDelegator del, string modelName)
		{
			// An unknown model is logged under the delegator name before being thrown, so the
			// failure can be traced to the source that asked for it.
			if (!del.EntityModels.Contains(modelName))
			{
				var e = new KeyNotFoundException("Model not found: " + modelName);
				Log.Error(e, del.Name);
				throw e;
			}
			return GetTableName(del, del.EntityModels[modelName]);
		}

		/// <summary>
		/// Method for getting set operator as string.
		/// </summary>
		/// <param name="so">Set Operator.</param>
		/// <returns>Set operator as string.</returns>
		public virtual string GetSetOp(SetOp so)
		{
			switch (so)
			{
				case SetOp.Union:
					return "UNION";
				case SetOp.Intersect:
					return "INTERSECT";
				case SetOp.Except:
					return "EXCEPT";
				default:
					return string.Empty;
			}
		}

		/// <summary>
		/// Method called before optimistic insert.
		/// </summary>
		/// <param name="del">IEntityDelegator to use.</param>
		/// <param name="entity">IEntity to use.</param>
		/// <param name="parms">Parameter collection to add parameters.</param>
		/// <returns>String to replace with SQL.</returns>
		public virtual string PrepareUpsert(IEntityDelegator del, IEntity entity, IDataParameterCollection parms)
		{
			// The base class adds nothing before an upsert. Dialects that need extra SQL or
			// parameters override this.
			return string.Empty;
		}

	}
}
