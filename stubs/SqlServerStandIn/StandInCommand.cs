// Stand-in for SQL Server: runs the SQL that EF's SQL Server provider wrote on SQLite, after
// mechanical rewrites of the dialect, and reports constraint failures as SQL Server's SqlException.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    public class StandInCommandDefinition : DbCommandDefinition
    {
        private readonly DbCommand sqlServerCommand;
        private readonly string sqliteText;
        private readonly Type[] resultTypes;

        public StandInCommandDefinition(DbCommand aSqlServerCommand, Type[] aResultTypes)
        {
            sqlServerCommand = aSqlServerCommand;
            sqliteText = StandInCommand.ToSqlite(aSqlServerCommand.CommandText);
            resultTypes = aResultTypes;
        }

        public override DbCommand CreateCommand()
        {
            var lCommand = new StandInCommand(resultTypes) { CommandText = sqliteText };
            foreach (DbParameter lParameter in sqlServerCommand.Parameters)
            {
                // Only the name and the value are copied, so the SqlParameter's type, size and
                // direction are dropped, which SQL Server would honour.
                lCommand.Parameters.Add(new SqliteParameter(lParameter.ParameterName, lParameter.Value ?? DBNull.Value));
            }
            return lCommand;
        }
    }

    public class StandInCommand : SqliteCommand
    {
        private readonly Type[] resultTypes;

        public StandInCommand(Type[] aResultTypes)
        {
            resultTypes = aResultTypes;
        }

        /// <summary>
        /// SQL Server dialect to SQLite: no schema prefix, INSERT INTO, DELETE FROM, SQLite's
        /// identity and row count functions, plain string literals, LIMIT for TOP, and the
        /// statements of one batch separated by ';'.
        /// </summary>
        public static string ToSqlite(string aSql)
        {
            string lSql = aSql.Replace("[dbo].", string.Empty)
                .Replace("scope_identity()", "last_insert_rowid()")
                .Replace("@@ROWCOUNT", "changes()");
            lSql = Regex.Replace(lSql, @"(?<![\w\]])N'", "'");
            lSql = Regex.Replace(lSql, @"^INSERT \[", "INSERT INTO [", RegexOptions.Multiline);
            lSql = Regex.Replace(lSql, @"^DELETE \[", "DELETE FROM [", RegexOptions.Multiline);
            var lStatements = Regex.Split(lSql, @"\r?\n(?=(?:SELECT|INSERT|UPDATE|DELETE)\b)");
            for (int i = 0; i < lStatements.Length; i++)
            {
                Match lTop;
                while ((lTop = Regex.Match(lStatements[i], @"SELECT TOP \(([^)]+)\) ")).Success)
                {
                    string lStatement = lStatements[i].Remove(lTop.Index + 7, lTop.Length - 7);
                    int lEnd = lStatement.Length;
                    int lBefore = lTop.Index - 1;
                    while (lBefore >= 0 && char.IsWhiteSpace(lStatement[lBefore]))
                        lBefore--;
                    if (lBefore >= 0 && lStatement[lBefore] == '(')
                    {
                        // A nested SELECT TOP: the limit goes before its closing parenthesis.
                        for (int lDepth = 1, lPos = lTop.Index; ; lPos++)
                        {
                            lDepth += lStatement[lPos] == '(' ? 1 : lStatement[lPos] == ')' ? -1 : 0;
                            if (lDepth == 0)
                            {
                                lEnd = lPos;
                                break;
                            }
                        }
                    }
                    lStatements[i] = lStatement.Insert(lEnd, " LIMIT " + lTop.Groups[1].Value);
                }
            }
            return string.Join(";\n", lStatements);
        }

        public override int ExecuteNonQuery()
        {
            try
            {
                return base.ExecuteNonQuery();
            }
            catch (SqliteException e)
            {
                throw ToSqlException(e);
            }
        }

        public override object ExecuteScalar()
        {
            try
            {
                return base.ExecuteScalar();
            }
            catch (SqliteException e)
            {
                throw ToSqlException(e);
            }
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior aBehavior)
        {
            try
            {
                return new StandInDataReader(base.ExecuteDbDataReader(aBehavior), resultTypes);
            }
            catch (SqliteException e)
            {
                throw ToSqlException(e);
            }
        }

        /// <summary>
        /// A unique index violation becomes SQL Server's error 2601, a foreign key conflict error 547
        /// naming the statement, a NOT NULL failure error 515 naming the column and table; anything
        /// else stays as it is.
        /// </summary>
        private Exception ToSqlException(SqliteException aError)
        {
            int lNumber;
            string lMessage;
            string lStatement = CommandText.TrimStart().Split(' ')[0].ToUpperInvariant();
            if (aError.SqliteExtendedErrorCode == 2067)
            {
                lNumber = 2601;
                lMessage = "Cannot insert duplicate key row with unique index. " + aError.Message;
            }
            else if (aError.SqliteExtendedErrorCode == 787)
            {
                lNumber = 547;
                // SQL Server's 547 message also names the constraint, database, table and column,
                // but here SQLite's own text follows instead.
                lMessage = "The " + lStatement + " statement conflicted with a FOREIGN KEY constraint. " + aError.Message;
            }
            else if (aError.SqliteExtendedErrorCode == 1299)
            {
                // SQLite names the column as "NOT NULL constraint failed: Table.Column".
                var lColumn = Regex.Match(aError.Message, @"failed: ([^.]+)\.([^'\s]+)");
                lNumber = 515;
                lMessage = "Cannot insert the value NULL into column '" + lColumn.Groups[2].Value + "', table '" + lColumn.Groups[1].Value
                    + "'; column does not allow nulls. " + lStatement + " fails.";
            }
            else
            {
                // Other SQLite failures leave as SqliteException, where an error from SQL Server
                // would arrive as SqlException.
                return aError;
            }
            // SqlException has no public constructor: it is built the way SqlClient builds it.
            var lErrorConstructor = typeof(SqlError).GetConstructors(BindingFlags.NonPublic | BindingFlags.Instance)
                .OrderByDescending(t => t.GetParameters().Length).First();
            var lArguments = lErrorConstructor.GetParameters().Select(p =>
                p.Name == "infoNumber" ? lNumber : p.Name == "errorMessage" ? lMessage : p.Name == "server" || p.Name == "procedure" ? string.Empty
                : p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null).ToArray();
            var lErrors = (SqlErrorCollection)Activator.CreateInstance(typeof(SqlErrorCollection), true);
            typeof(SqlErrorCollection).GetMethod("Add", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(lErrors, new[] { lErrorConstructor.Invoke(lArguments) });
            return (Exception)typeof(SqlException).GetMethod("CreateException", BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(SqlErrorCollection), typeof(string) }, null)
                .Invoke(null, new object[] { lErrors, "10.0" });
        }
    }
}
