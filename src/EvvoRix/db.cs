/*
 * Wraps one SqlConnection per db instance and runs raw SQL text through it. The query helpers call
 * TryConnect first, so the connection opens on first use and then stays open. The static conn
 * property returns whatever db the GetDbConn delegate supplies, so the delegate must be set before
 * any static helper runs. Rows are mapped to scalars and lists, or by reflection onto public
 * properties or fields matched by column name. BuildInsertQuery does the reverse and builds an
 * INSERT from public fields. The MARC format is read from DBRES once and cached until ResetFormat.
 */
using System.Data.SqlClient;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace EvvoRix
    {
    public class db
        {
        /// <summary>
        /// Signature of the factory stored in GetDbConn and invoked by conn.
        /// </summary>
        public delegate db GetDbFunc();
        public string ErrorMessage { get; set; }
        /// <summary>
        /// Cache behind MarcFormat; null or empty means it has not yet been read from the database.
        /// </summary>
        string marcformat;
        public SqlConnection Connection { get; set; }
        /// <summary>
        /// Applied to each command only when it is zero or more, so the -1 set by the constructors
        /// keeps the SqlCommand default timeout.
        /// </summary>
        public int CmdTimeOut { get; set; }
        public static GetDbFunc GetDbConn { get; set; }
        public bool MARC21
            {
            get
                {
                return MarcFormat == "marc21";
                }
            }
        public bool RUSMARC
            {
            get
                {
                return MarcFormat == "rusmarc";
                }
            }

        /// <summary>
        /// Invokes GetDbConn on every access and throws NullReferenceException if the delegate is
        /// unset; whether each call returns the same instance depends on the delegate.
        /// </summary>
        public static db conn
            {
            get
                {
                return GetDbConn.Invoke();
                }
            }

        /// <summary>
        /// Clears the cache so the next MarcFormat read queries DBRES again.
        /// </summary>
        public void ResetFormat()
            {
            marcformat = "";
            }

        /// <summary>
        /// The value is stored without normalizing, and MarcFormat returns it as is. "MARC21"
        /// therefore makes both MARC21 and RUSMARC false, since those compare case-sensitively with
        /// lowercase text.
        /// </summary>
        public void SetFormat(string format)
            {
            marcformat = format;
            }

        public string MarcFormat
            {
            get
                {
                if(!String.IsNullOrEmpty(marcformat)) return marcformat;
                // GetString gives "" when there is no row, so the value is lowercased and
                // normalized: anything but rusmarc, including a missing row, becomes marc21. A
                // database error propagates from GetObject.
                marcformat = GetString("SELECT TRES FROM DBRES WHERE NAME = N'MarcFormat'").ToLower();
                if(marcformat != "rusmarc") marcformat = "marc21";
                return marcformat;
                }
            }

        public db()
            {
            // There is no connection string yet, so TryConnect returns false until
            // SetConnectionString or Connect sets one.
            Connection = new SqlConnection();
            CmdTimeOut = -1;
            }

        public db(string connectionString)
            {
            SetConnectionString(connectionString);
            CmdTimeOut = -1;
            }

        // returns the connection string with the password hidden, for logging
        static string HideSecrets(string connectionString)
            {
            try
                {
                var builder = new SqlConnectionStringBuilder(connectionString);
                if(!string.IsNullOrEmpty(builder.Password)) builder.Password = "*****";
                return builder.ConnectionString;
                }
            catch(Exception)
                {
                // If the string cannot be parsed, none of it goes into the log text.
                return "";
                }
            }

        /// <summary>
        /// Sets connection string for db.Connection 
        /// </summary>
        /// <param name="connectionString"></param>
        public bool SetConnectionString(string connectionString)
            {
            // The connection is closed first because SqlConnection refuses a ConnectionString
            // change while it is open.
            if(Connection == null)
                Connection = new SqlConnection();
            else
                {
                // close the connection if it already is opened
                if(Connection.State == System.Data.ConnectionState.Open) Connection.Close();
                }
            try
                {
                // An invalid string, such as one with an unknown keyword, throws here. The error
                // goes to tt.Logout and false is returned, and a previously open connection stays
                // closed.
                Connection.ConnectionString = connectionString;
                }
            catch(Exception serr)
                {
                tt.Logout(serr.Message, "db.SetConnectionString", "Connection String: " + HideSecrets(connectionString));
                return false;
                }
            return true;
            }

        /// <summary>
        /// Try to connect using Connection.String as connection string.  return true if connection is Open or connection success
        /// </summary>
        public bool TryConnect()
            {
            // Returns false without trying when there is no connection or no string. GetObject, rs
            // and Exec ignore this result, so the command they then run throws instead.
            if(Connection == null) return false;
            if(string.IsNullOrEmpty(Connection.ConnectionString)) return false;
            if(Connection.State == System.Data.ConnectionState.Open) return true;

            // Opens a database connection with the property settings specified by the ConnectionString. 
            try
                {
                Connection.Open();
                return true;
                }
            catch(Exception serr)
                {
                tt.Logout(serr.Message, "db.TryConnect", "Connection String: " + HideSecrets(Connection.ConnectionString));
                // Unlike Connect, an open failure is rethrown after tt.Logout. The bool result
                // therefore only separates "not configured" (false) from "open" (true).
                throw;
                }
            }


        /// <summary>
        /// Set ConnectionString and open connection
        /// </summary>
        /// <param name="connectionString"></param>
        public bool Connect(string connectionString)
            {
            // Uses the same close-first step as SetConnectionString. Any failure while setting the
            // string or opening gives false rather than an exception.
            if(Connection == null)
                Connection = new SqlConnection();
            else
                {
                // close the connection if it already is opened
                if(Connection.State == System.Data.ConnectionState.Open) Connection.Close();
                }
            try
                {
                // set the connection string property
                Connection.ConnectionString = connectionString;
                // Opens a database connection with the property settings specified by the ConnectionString. 
                Connection.Open();
                return true;
                }
            catch(Exception serr)
                {
                tt.Logout(serr.Message, "db.Connect", "Connection String: " + HideSecrets(connectionString));
                return false;
                }
            }

        public void Disconnect()
            {
            if(Connection == null) return;
            try
                {
                if(Connection.State == System.Data.ConnectionState.Open)
                    Connection.Close();
                }
            catch(Exception serr)
                {
                // Errors on close are passed to tt.Logout and not rethrown.
                tt.Logout(serr.Message, "db.Disconnect");
                }
            }

        public bool IsConnected()
            {
            if(Connection == null) return false;
            return Connection.State == System.Data.ConnectionState.Open;
            }

        public SqlCommand GetSqlCommand(string query)
            {
            // The command is bound to this instance's Connection, which is not opened here.
            var cmd = new SqlCommand(query, Connection);
            if(CmdTimeOut >= 0)
                cmd.CommandTimeout = CmdTimeOut;
            return cmd;
            }


        public object GetObject(string query)
            {
            object result = null;
            try
                {
                TryConnect();
                var cmd = GetSqlCommand(query);
                if(CmdTimeOut >= 0)
                    cmd.CommandTimeout = CmdTimeOut;
                // ExecuteScalar gives the first column of the first row: null when there are no
                // rows, and DBNull.Value when that cell is NULL.
                result = cmd.ExecuteScalar();
                }
            catch(Exception serr)
                {
                tt.Logout(serr.Message, "db.GetObject", "", query);
                // Errors, including open failures from TryConnect, are rethrown after tt.Logout,
                // so GetString, GetInt and the other callers see the exception.
                throw;
                }
            return result;
            }

        public int? GetIntOrNull(string query)
            {
            var o = GetObject(query);
            // No row (null) and a NULL cell (DBNull) both map to null.
            if(o == null || o.GetType().Name == "DBNull") return null;
            try
                {
                // Unboxing needs an exact Int32. A bigint, smallint or decimal result throws
                // InvalidCastException, which is logged and gives null; for example SELECT
                // COUNT_BIG(*) returns a long and so yields null.
                return (int)o;
                }
            catch(Exception serr)
                {
                tt.Logout(serr.Message, "db.GetInt", "", query);
                return null;
                }
            }

        public List<int> GetIntList(string query)
            {
            var result = new List<int>();
            var rd = rs(query);
            if(rd == null) return result;
            try
                {
                // Reads only the first column of each row and skips NULLs. A non-int column throws
                // InvalidCastException, which escapes after finally closes the reader.
                while(rd.Read())
                    {
                    if(!rd.IsDBNull(0))
                        result.Add((int)rd[0]);
                    }
                }
            finally
                {
                rd.Close();
                }
            return result;
            }

        public List<string> GetStringList(string query)
            {
            var result = new List<string>();
            var rd = rs(query);
            if(rd == null) return result;
            try
                {
                while(rd.Read())
                    {
                    // Same loop as GetIntList; a first column that is not a string throws
                    // InvalidCastException.
                    if(!rd.IsDBNull(0))
                        result.Add((string)rd[0]);
                    }
                }
            finally
                {
                rd.Close();
                }
            return result;
            }

        public int GetInt(string query)
            {
            var n = GetIntOrNull(query);
            // 0 stands for no row, a NULL cell and a non-int value alike, so callers cannot tell
            // these apart from a real 0.
            if(n == null) return 0;
            return (int)n;
            }

        public string GetString(string query)
            {
            var o = GetObject(query);
            // DBNull.ToString() is the empty string, so a NULL cell and a missing row both give
            // "".
            if(o != null) return o.ToString();
            return "";
            }


        /// <summary>
        /// The reader is returned open and the caller must Close it. Unless the connection string
        /// enables MARS, a connection allows only one open reader, so further commands fail until
        /// this one is closed.
        /// </summary>
        public SqlDataReader rs(string query)
            {
            SqlDataReader reader = null;
            try
                {
                TryConnect();
                var cmd = GetSqlCommand(query);
                reader = cmd.ExecuteReader();
                return reader;
                }
            catch(Exception serr)
                {
                tt.Logout(serr.Message, "db.rs", "", query);
                throw;
                }
            }

        public int Exec(string query)
            {
            try
                {
                TryConnect();
                var cmd = GetSqlCommand(query);
                var result = cmd.ExecuteNonQuery();
                // ExecuteNonQuery returns -1 when no row count applies, for example for DDL or
                // under SET NOCOUNT ON; that is reported as 0.
                if(result < 0) result = 0;
                return result;
                }
            catch(Exception serr)
                {
                tt.Logout(serr.Message, "db.Exec", "", query);
                throw;
                }
            }

        public int ExecWithParam(string query, SqlParameter param)
            {
            try
                {
                TryConnect();
                var cmd = GetSqlCommand(query);
                if(param != null)
                    cmd.Parameters.Add(param);
                var result = cmd.ExecuteNonQuery();
                if(result < 0) result = 0;
                return result;
                }
            catch(Exception serr)
                {
                tt.Logout(serr.Message, "db.Exec", "", query);
                // Unlike Exec, a failure here returns -1 instead of throwing.
                return -1;
                }
            }

        public bool IsEmpty(string query)
            {
            try
                {
                TryConnect();
                var cmd = GetSqlCommand(query);
                var result = cmd.ExecuteScalar();
                // Gives true for no row or a NULL first cell. Any error also gives true, so the
                // Is...Exists helpers report false when their query fails.
                if(result == null) return true;
                return result.GetType().Name == "DBNull";
                }
            catch(Exception serr)
                {
                tt.Logout(serr.Message, "db.GetObject", "", query);
                return true;
                }

            }

        public static Dictionary<string, object> LoadRowToDict(string query)
            {
            Dictionary<string, object> d = new Dictionary<string, object>();
            // Uses the static conn instance rather than a particular db, and reads only the first
            // row.
            var rd = conn.rs(query);
            if(rd == null) return d;
            if(!rd.Read())
                {
                rd.Close();
                return d;
                }
            for(int i = 0; i < rd.FieldCount; i++)
                {
                // TryAdd keeps the first of duplicate column names, so SELECT a.Id, b.Id yields
                // one Id entry with a's value. NULL cells are stored as DBNull.
                d.TryAdd(rd.GetName(i), rd[i]);
                }
            rd.Close();
            return d;
            }

        public static bool LoadRowToProperties(string query, object obj)
            {
            var d = LoadRowToDict(query);
            // When there is no row the method returns false and leaves obj untouched.
            if(d.Count == 0) return false;

            var t = obj.GetType();
            // GetProperties() returns public properties. They are looked up by exact,
            // case-sensitive column name, because the dictionary uses the default comparer.
            PropertyInfo[] props = t.GetProperties();

            foreach(PropertyInfo prop in props)
                {
                object val;
                bool r = d.TryGetValue(prop.Name, out val);
                if(!r) continue;
                // A NULL column leaves the property's current value in place.
                if(val.GetType().Name.ToLower() == "dbnull") continue;

                if(prop.PropertyType.Name == "DateTime")
                    {
                    // A float column holding an OLE Automation date number, whose fraction is the
                    // time of day, is converted to DateTime. Values of other types are not
                    // assigned.
                    if(val is double) val = DateTime.FromOADate((double)val);
                    if(val is DateTime) prop.SetValue(obj, val, null);
                    continue;
                    }

                if(prop.PropertyType.Name == "Boolean")
                    {
                    // Only an Int32 value is converted, nonzero to true and zero to false; values
                    // of any other type leave the property unchanged.
                    if(val.GetType().Name.ToLower() == "int32")
                        {
                        bool b = (int)val != 0;
                        prop.SetValue(obj, b, null);
                        }
                    continue;
                    }
                // These values are passed to SetValue as they are. A value SetValue cannot convert
                // to the property type throws ArgumentException, which escapes the method.
                // Properties of types not listed here are never set.
                if(prop.PropertyType.Name == "String" || prop.PropertyType.Name == "Int32" || prop.PropertyType.Name == "Double" || prop.PropertyType.IsEnum)
                    {
                    prop.SetValue(obj, val, null);
                    continue;
                    }
                }
            return true;
            }



        public static bool LoadRowToMembers(string query, object obj)
            {
            var d = LoadRowToDict(query);
            if(d.Count == 0) return false;

            var t = obj.GetType();
            // Uses the same mapping rules as LoadRowToProperties but over public fields, and it
            // has no enum branch.
            FieldInfo[] fields = t.GetFields();
            foreach(FieldInfo field in fields)
                {
                object val;
                bool r = d.TryGetValue(field.Name, out val);
                if(!r) continue;
                if(val.GetType().Name.ToLower() == "dbnull") continue;

                if(field.FieldType.Name == "DateTime")
                    {
                    if(val is double) val = DateTime.FromOADate((double)val);
                    if(val is DateTime) field.SetValue(obj, val);
                    continue;
                    }

                if(field.FieldType.Name == "Boolean")
                    {
                    if(val.GetType().Name.ToLower() == "int32")
                        {
                        bool b = (int)val != 0;
                        field.SetValue(obj, b);
                        }
                    continue;
                    }

                if(field.FieldType.Name == "String" || field.FieldType.Name == "Int32" || field.FieldType.Name == "Double")
                    {
                    field.SetValue(obj, val);
                    continue;
                    }
                }

            return true;
            }

        public int Insert(string query)
            {
            // SCOPE_IDENTITY runs in the same batch, so it returns the identity created by this
            // insert. A table without an identity gives NULL, which GetInt turns into 0.
            var q = query + " ; SELECT CAST(scope_identity() AS int)";
            return GetInt(q);
            }


        /// <summary>
        /// Only public fields are read. excludeColumn, for example an identity Id, is left out of
        /// both lists so column and value positions stay aligned.
        /// </summary>
        public static string BuildInsertQuery(string table, object obj, string excludeColumn = "")
            {
            List<string> fields = new List<string>();
            List<string> vals = new List<string>();

            var fs = obj.GetType().GetFields();
            foreach(FieldInfo finfo in fs)
                {
                if(finfo.Name == excludeColumn) continue;
                fields.Add(finfo.Name);
                // Field types not handled below, such as enums or nullable types, are written as
                // null.
                var vtxt = "null";
                switch(finfo.FieldType.Name)
                    {
                    case "String":
                        vtxt = (string)finfo.GetValue(obj);
                        // Both null and empty strings become SQL null.
                        if(String.IsNullOrEmpty(vtxt)) vtxt = "null";
                        else
                            vtxt = tt.ToSql(vtxt, true, true);
                        break;
                    case "Int32":
                        vtxt = finfo.GetValue(obj).ToString();
                        break;
                    case "Double":
                    case "Boolean":
                        vtxt = tt.ToSql(finfo.GetValue(obj));
                        break;
                    case "DateTime":
                        var dt = (DateTime)finfo.GetValue(obj);
                        // Dates are written as their OLE Automation double, the same form
                        // LoadRowToProperties converts back from.
                        if(tt.IsEmpty(dt)) vtxt = "null";
                        else
                            vtxt = tt.ToStr(dt.ToOADate(), false, true);
                        break;

                    }
                vals.Add(vtxt);
                }
            // Table and field names are placed into the statement as written, without brackets.
            return string.Format("INSERT INTO {0}({1}) VALUES({2})", table, tt.ToStr(fields, ", "), tt.ToStr(vals, ", "));
            }


        //  user can use this to execute scripts in db
        //  commands are separated with GO
        public bool ExecScript(string script)
            {
            // Removing \r lets scripts with CRLF line endings match the \nGO\n separator, and the
            // appended \n covers a GO on the last line.
            script = script.Replace("\r", "");
            List<string> queries = tt.ToList1(script + "\n", "\nGO\n");
            foreach(string query in queries)
                {
                if(tt.IsEmpty(query)) continue;
                // Each batch runs separately through Exec, so a failing batch throws from Exec and
                // earlier batches are not undone by this method.
                var r = Exec(query);
                if(r < 0) return false;
                }
            return true;
            }


        public List<string> GetTableColumns(string table)
            {
            List<string> result = new List<string>();
            // TOP 0 returns the column schema without any rows.
            var rd = conn.rs("SELECT TOP 0 * FROM " + table);
            if(rd == null) return result;
            for(int i = 0; i < rd.FieldCount; i++)
                {
                result.Add(rd.GetName(i));
                }
            rd.Close();
            return result;
            }

        public bool IsTableExists(string table)
            {
            // Type N'U' restricts the match to user tables.
            return !IsEmpty("SELECT 1 FROM sys.objects WHERE name = " + tt.ToSql(table, true, true) + " AND type = N'U'");
            }

        public bool IsTableOrViewExists(string name)
            {
            // Adding N'V' makes views count as well.
            return !IsEmpty("SELECT 1 FROM sys.objects WHERE name = " + tt.ToSql(name, true, true) + " AND type in(N'U', N'V')");
            }

        public bool IsColumnExists(string table, string column)
            {
            // Table and column names are matched without a schema, so a same-named table or view
            // in any schema counts.
            string q = string.Format("select c.name from sys.columns c " +
                                     "join sys.objects o on o.object_id=c.object_id " +
                                     "where o.name={0} AND c.name={1} and o.type in (N'U', N'V')",
                                     tt.ToSql(table, true, true), tt.ToSql(column, true, true));

            return !IsEmpty(q);
            }

        }
    }
