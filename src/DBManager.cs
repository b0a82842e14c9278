/*
 * Static registry of database providers plus helpers for logging commands and mapping type names.
 * Providers are created by reflection from an assembly, found by name or by a path under the
 * application base directory, and kept in registration order, with the first served as the default
 * by Provider. BuildCommandError and LogCommand flatten a command's SQL text and render its
 * parameter values through PrintDbParamsValue on one line. The other helpers stand alone: regex
 * extraction, case-insensitive comparison, match replacers, a DataTable column filler and a
 * string-to-DBType mapper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using RaldaNo.Logger;

namespace RaldaNo.EvtaRia.Core
{
    public static class DBManager
    {
        private static readonly ILogWrapper m_Log = LogWrapperManager.GetLogWrapper(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Collapses every run of whitespace, newlines included, into one space so multi-line SQL
        /// logs on a single line; shared by both command formatters.
        /// </summary>
        private static readonly Regex m_SpaceCompressor = new Regex(@"\s+");

        public static IDBProvider Provider
        {
            get
            {
                // The default provider is whichever was registered first; asking before any
                // registration throws instead of returning null.
                if (m_Providers.Count <= 0)
                    throw new Exception("Default provider is not registered.");
                return m_Providers[0];
            }
        }

        /// <summary>
        /// Registration order matters because index 0 is the default; entries are only added, never
        /// removed.
        /// </summary>
        private static readonly List<IDBProvider> m_Providers = new List<IDBProvider>();

        /// <summary>
        /// Loads an assembly by name and uses that same name as the provider name. Load failures
        /// are logged and rethrown, and an assembly with no usable provider type raises an
        /// exception instead of returning null.
        /// </summary>
        public static IDBProvider RegisterProvider(string assemblyName)
        {
            Assembly assembly;
            try
            {
                assembly = Assembly.Load(assemblyName);
            }
            catch (Exception ex)
            {
                m_Log.ErrorFormat("Could not Load Assembly: {0}", assemblyName, ex);
                throw;
            }
            var res = RegisterProvider(assemblyName, assembly);
            if (res == null)
                throw new Exception("Is not assembly that is implemented interface " + nameof(IDBProvider) +
                                    " in library " + assemblyName);
            return res;
        }

        /// <summary>
        /// A provider already registered under an equal Name (case-sensitive) is returned without
        /// touching the assembly, so repeated calls yield the same instance and add no duplicate
        /// entry.
        /// </summary>
        public static IDBProvider RegisterProvider(string name, Assembly assembly)
        {
            //Check exists assembly
            foreach (var c in m_Providers)
                if (c.Name.Equals(name))
                    return c;

            try
            {
                // Only the first type that exposes IDBProvider and has a (string) constructor is
                // used; types without one are passed by.
                foreach (var t in assembly.GetTypes())
                {
                    // GetInterface matches by interface name, so a type qualifies if it implements
                    // any interface simply named IDBProvider.
                    if (t.GetInterface(nameof(IDBProvider)) == null)
                        continue;

                    // The constructor taking a single string receives the provider name; a type
                    // lacking one makes the null-conditional yield null and is skipped.
                    var res = (IDBProvider)t.GetConstructor(new[] { typeof(string) })?.Invoke(new Object[] { name });
                    if (res == null)
                        continue;

                    m_Providers.Add(res);
                    return res;
                }
            }
            catch (ReflectionTypeLoadException rtle)
            {
                // A partial type load is logged with each loader message and any fusion log, then
                // swallowed: control falls through to return null, so the public overloads throw
                // their own exception.
                StringBuilder sb = new StringBuilder();
                foreach (Exception exSub in rtle.LoaderExceptions)
                {
                    sb.AppendLine(exSub.Message);
                    FileNotFoundException exFileNotFound = exSub as FileNotFoundException;
                    if (exFileNotFound != null)
                    {
                        if (!string.IsNullOrEmpty(exFileNotFound.FusionLog))
                        {
                            sb.AppendLine("Fusion Log:");
                            sb.AppendLine(exFileNotFound.FusionLog);
                        }
                    }
                    sb.AppendLine();
                }
                m_Log.Error(sb.ToString());
            }
            catch (Exception ex)
            {
                // Any other failure is logged with the assembly's full name and rethrown
                // unchanged.
                m_Log.ErrorFormat("Could not GetTypes from Assembly: {0}", assembly.FullName, ex);
                throw;
            }
            return null;
        }

        /// <summary>
        /// Resolves libraryPath against the application base directory; when BaseDirectory ends
        /// with a separator, GetDirectoryName returns that directory itself, and a rooted
        /// libraryPath makes Path.Combine ignore the base. Errors from LoadFrom propagate uncaught.
        /// </summary>
        public static IDBProvider RegisterProvider(string name, string libraryPath)
        {
            string libPath = Path.Combine(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory)
                                          ?? throw new Exception("Could not find BaseDirectory: " +
                                                                 AppDomain.CurrentDomain.BaseDirectory), libraryPath);

            var assembly = Assembly.LoadFrom(libPath);
            var res = RegisterProvider(name, assembly);
            if (res == null)
                throw new Exception("Is not assembly that is implemented interface " + nameof(IDBProvider) +
                                    " in library " + libraryPath);
            return res;
        }

        public static string GetRegexResult(string text, string pattern, int groupIndex)
        {
            // Reads the given group from the first match only, ignoring case and letting dot match
            // newlines; no match gives an empty string. Example: text 'id=42', pattern 'id=(\d+)',
            // group 1 gives '42'.
            var regex = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline);
            var matches = regex.Matches(text);
            if (matches.Count > 0)
            {
                if (matches[0].Groups.Count >= groupIndex - 1)
                    return matches[0].Groups[groupIndex].Value;
            }
            return string.Empty;
        }

        /// <summary>
        /// Compares by upper-casing both sides, so both arguments must be non-null or ToUpper
        /// throws.
        /// </summary>
        public static bool SameText(string string1, string string2) => string1.ToUpper().Equals(string2.ToUpper());

        /// <summary>
        /// Match evaluator that replaces the whole match with group 1, a placeholder, then group 2;
        /// groups 'at=' and ';' give 'at=[DATETIME];'.
        /// </summary>
        public static string ReplaceDatetimeField(Match m)
            => new StringBuilder().Append(m.Groups[1].Value).Append("[DATETIME]").Append(m.Groups[2].Value).ToString();

        /// <summary>
        /// Same shape as ReplaceDatetimeField, with the [DESCRIPTION] placeholder.
        /// </summary>
        public static string ReplaceDescriptionField(Match m)
            => new StringBuilder().Append(m.Groups[1].Value).Append("[DESCRIPTION]").Append(m.Groups[2].Value).ToString();

        public static string BuildCommandError(System.Data.IDbCommand cmd)
        {
            var sbCmd = new StringBuilder();
            if (!string.IsNullOrEmpty(cmd?.CommandText))
            {
                // Whitespace is collapsed, then '( ' is tightened and ' ,' becomes ', ', so
                // 'SELECT  *\n FROM f( a ,b)' becomes 'SELECT * FROM f(a, b)'.
                sbCmd.Append(m_SpaceCompressor.Replace(cmd.CommandText, " ").Replace("( ", "(").Replace(" ,", ", "));

                if (cmd.Parameters?.Count > 0)
                {
                    // Parameter values follow the SQL as one parenthesised, comma-separated list,
                    // so text 'p' with values 5, 'x' and DBNull gives p(5, 'x', null). A null or
                    // empty CommandText yields an empty string even when parameters exist.
                    sbCmd.AppendFormat("({0}", cmd.Parameters[0] == null ? "null" : PrintDbParamsValue(cmd.Parameters[0] as System.Data.IDataParameter));
                    for (int i = 1; i < cmd.Parameters.Count; i++)
                        sbCmd.AppendFormat(", {0}", cmd.Parameters[i] == null ? "null" : PrintDbParamsValue(cmd.Parameters[i] as System.Data.IDataParameter));
                    sbCmd.Append(")");
                }
            }
            return sbCmd.ToString();
        }

        /// <summary>
        /// Skips all formatting when the error level is disabled; a non-null exception is passed as
        /// an extra argument after the two format values.
        /// </summary>
        public static void LogCommandError(string text, Exception ex, System.Data.IDbCommand cmd, ILogWrapper log )
        {
            if (!log.IsErrorEnabled)
                return; // Performance tuning

            string errMsg = BuildCommandError(cmd);
            if (ex == null)
            {
                log.ErrorFormat("{0}: {1}", text, errMsg);
            }
            else
            {
                log.ErrorFormat("{0}: {1}", text, errMsg, ex);
            }
        }

        public static void LogCommand(string text, System.Data.IDbCommand cmd, ILogWrapper log)
        {
            // Unlike LogCommandError, this always builds the message and hands it to Debug; the
            // colon and line break are added only when the command has text, otherwise the bare
            // text is logged.
            var sb = new StringBuilder(text);

            if (!string.IsNullOrEmpty(cmd?.CommandText))
            {
                sb.AppendLine(":");
                sb.Append(m_SpaceCompressor.Replace(cmd.CommandText, " ").Replace("( ", "(").Replace(" ,", ", "));

                if (cmd.Parameters != null && cmd.Parameters.Count > 0)
                {
                    sb.AppendFormat("({0}", cmd.Parameters[0] == null ? "null" : PrintDbParamsValue(cmd.Parameters[0] as System.Data.IDataParameter));
                    for (int i = 1; i < cmd.Parameters.Count; i++)
                        sb.AppendFormat(", {0}", cmd.Parameters[i] == null ? "null" : PrintDbParamsValue(cmd.Parameters[i] as System.Data.IDataParameter));
                    sb.Append(")");
                }
            }
            log.Debug(sb.ToString());
        }

        private static string PrintDbParamsValue(System.Data.IDataParameter param)
        {
            // Null and DBNull print as null, strings are wrapped in single quotes, DateTime uses
            // the yyyy-MM-dd HH:mm:ss pattern in quotes, and anything else uses ToString, so
            // numbers follow the current culture.
            if (param.Value != null && param.Value != DBNull.Value)
            {
                if (param.Value is string)
                    return string.Format("'{0}'", param.Value);

                if (param.Value is DateTime dt)
                    return string.Format("'{0:yyyy-MM-dd HH:mm:ss}'", dt );

                return param.Value.ToString();
            }
            else
            {
                return "null";
            }
        }

        public static void AddColumn(System.Data.DataTable table, string columnName, Type columnType, object value)
        {
            // Adds a typed column and stamps the same value into every existing row; rows added
            // later get the column's default value. A name already in the table makes Columns.Add
            // throw.
            table.Columns.Add(new System.Data.DataColumn(columnName) { DataType = columnType });
            foreach (System.Data.DataRow r in table.Rows)
                r[columnName] = value;
        }

        public static DBType ToDBType(string parameterType)
        {
            // Matching ignores surrounding blanks and case, and null is treated as empty. Any name
            // not listed, such as 'INT' or an empty string, is logged as a warning and mapped to
            // VarChar rather than throwing.
            switch ((parameterType ?? "").Trim().ToUpper())
            {
                case "ARRAY":
                    return DBType.Array;
                case "BIGINT":
                    return DBType.BigInt;
                case "BINARY":
                    return DBType.Binary;
                case "BOOLEAN":
                    return DBType.Boolean;
                case "CHAR":
                    return DBType.Char;
                case "DATE":
                    return DBType.Date;
                case "DECIMAL":
                    return DBType.Decimal;
                case "DOUBLE":
                    return DBType.Double;
                case "FLOAT":
                    return DBType.Float;
                case "GUID":
                    return DBType.Guid;
                case "INTEGER":
                    return DBType.Integer;
                case "NUMERIC":
                    return DBType.Numeric;
                case "SMALLINT":
                    return DBType.SmallInt;
                case "TEXT":
                    return DBType.Text;
                case "TIME":
                    return DBType.Time;
                case "VARCHAR":
                    return DBType.VarChar;
                case "DATETIME":
                    return DBType.DateTime;
                case "IMAGE":
                    return DBType.Image;
                case "CURSOR":
                    return DBType.Cursor;
                case "CLOB":
                    return DBType.Clob;
                case "MONEY":
                    return DBType.Money;
            }
            m_Log.WarnFormat("Could not cast [{0}] to DBType!", parameterType);
            return DBType.VarChar;
        }
    }
}
