// Stand-in for SQL Server: SQLite gives every integer as long; this reader gives each column's value
// in the CLR type of EF's store model (int, bool, DateTime ...), as SQL Server's reader would.
using System;
using System.Collections;
using System.Data.Common;

namespace SqlServerStandIn
{
    public class StandInDataReader : DbDataReader
    {
        private readonly DbDataReader reader;
        private readonly Type[] columnTypes;

        public StandInDataReader(DbDataReader aReader, Type[] aColumnTypes)
        {
            reader = aReader;
            columnTypes = aColumnTypes;
        }

        private Type ColumnType(int aOrdinal)
        {
            // A column past the known types, or one with no type, reports SQLite's runtime type,
            // where SqlDataReader gives the column's declared SQL Server type.
            return aOrdinal < columnTypes.Length && columnTypes[aOrdinal] != null ? columnTypes[aOrdinal] : reader.GetFieldType(aOrdinal);
        }

        public override object GetValue(int aOrdinal)
        {
            object lValue = reader.GetValue(aOrdinal);
            Type lType = ColumnType(aOrdinal);
            if (lValue is DBNull || lType.IsInstanceOfType(lValue))
                return lValue;
            if (lType == typeof(DateTime))
                return reader.GetDateTime(aOrdinal);
            if (lType == typeof(Guid))
                return reader.GetGuid(aOrdinal);
            return Convert.ChangeType(lValue, lType);
        }

        public override int GetValues(object[] aValues)
        {
            int lCount = Math.Min(aValues.Length, FieldCount);
            for (int i = 0; i < lCount; i++)
                aValues[i] = GetValue(i);
            return lCount;
        }

        public override Type GetFieldType(int aOrdinal) { return ColumnType(aOrdinal); }
        public override object this[int aOrdinal] { get { return GetValue(aOrdinal); } }
        public override object this[string aName] { get { return GetValue(GetOrdinal(aName)); } }
        public override int Depth { get { return reader.Depth; } }
        public override int FieldCount { get { return reader.FieldCount; } }
        public override bool HasRows { get { return reader.HasRows; } }
        public override bool IsClosed { get { return reader.IsClosed; } }
        public override int RecordsAffected { get { return reader.RecordsAffected; } }
        public override bool GetBoolean(int aOrdinal) { return reader.GetBoolean(aOrdinal); }
        public override byte GetByte(int aOrdinal) { return reader.GetByte(aOrdinal); }
        public override long GetBytes(int aOrdinal, long aOffset, byte[] aBuffer, int aBufferOffset, int aLength) { return reader.GetBytes(aOrdinal, aOffset, aBuffer, aBufferOffset, aLength); }
        public override char GetChar(int aOrdinal) { return reader.GetChar(aOrdinal); }
        public override long GetChars(int aOrdinal, long aOffset, char[] aBuffer, int aBufferOffset, int aLength) { return reader.GetChars(aOrdinal, aOffset, aBuffer, aBufferOffset, aLength); }
        /// <summary>
        /// This gives SQLite's declared type names rather than SQL Server's, such as int or
        /// nvarchar.
        /// </summary>
        public override string GetDataTypeName(int aOrdinal) { return reader.GetDataTypeName(aOrdinal); }
        public override DateTime GetDateTime(int aOrdinal) { return reader.GetDateTime(aOrdinal); }
        public override decimal GetDecimal(int aOrdinal) { return reader.GetDecimal(aOrdinal); }
        public override double GetDouble(int aOrdinal) { return reader.GetDouble(aOrdinal); }
        public override IEnumerator GetEnumerator() { return new DbEnumerator(this); }
        public override float GetFloat(int aOrdinal) { return reader.GetFloat(aOrdinal); }
        public override Guid GetGuid(int aOrdinal) { return reader.GetGuid(aOrdinal); }
        public override short GetInt16(int aOrdinal) { return reader.GetInt16(aOrdinal); }
        public override int GetInt32(int aOrdinal) { return reader.GetInt32(aOrdinal); }
        public override long GetInt64(int aOrdinal) { return reader.GetInt64(aOrdinal); }
        public override string GetName(int aOrdinal) { return reader.GetName(aOrdinal); }
        public override int GetOrdinal(string aName) { return reader.GetOrdinal(aName); }
        public override string GetString(int aOrdinal) { return reader.GetString(aOrdinal); }
        public override bool IsDBNull(int aOrdinal) { return reader.IsDBNull(aOrdinal); }
        public override bool NextResult() { return reader.NextResult(); }
        public override bool Read() { return reader.Read(); }
        public override void Close() { reader.Close(); }

        protected override void Dispose(bool aDisposing)
        {
            if (aDisposing)
                reader.Dispose();
            base.Dispose(aDisposing);
        }
    }
}
