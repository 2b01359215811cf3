/*
 * Builds a SQLite database file describing a list of components. Callers queue source/target name
 * pairs with AddComponent, then Write creates the schema and inserts fixed version rows. For each
 * queued pair it then adds one ElCVISet row plus a source and a target ElCVI row, each with one
 * ElCVIEntry timestamp row. The _isCapturer flag, fixed at construction, decides which ElCVISet
 * columns receive the names and which version key names are written. All inserts share one
 * transaction, so a failure before Commit leaves no component rows.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace Elysium.ComponentLib
{
    public class IncrementalDb
    {
        /// <summary>
        /// Stored in SourceCADFilePath of every ElCVISet row; the default is an empty string.
        /// </summary>
        private readonly string _sourceDirPath;
        private readonly bool _isCapturer;
        /// <summary>
        /// May be null, in which case AddComponent's null-conditional call sends no message.
        /// </summary>
        private readonly Action<string> _notifyAction;
        /// <summary>
        /// Filled by AddComponent and read only by Write, in insertion order, so ElCVISet row IDs
        /// follow that order. Write does not clear the list.
        /// </summary>
        private readonly List<CviSet> _cviSetList = new List<CviSet>();

        public IncrementalDb(bool isCapturer, Action<string> notifyAction, string sourceDirPath = "")
        {
            _isCapturer = isCapturer;
            _notifyAction = notifyAction;
            _sourceDirPath = sourceDirPath;
        }

        /// <summary>
        /// Only queues the pair; nothing touches the database until Write. Duplicates are kept and
        /// each produces its own set of rows.
        /// </summary>
        public void AddComponent(string sourceName, string targetName, bool modified)
        {
            _notifyAction?.Invoke($"Adding [{(modified ? "m" : "-")}] component {sourceName}->{targetName}");
            _cviSetList.Add(new CviSet()
            {
                SourceName = sourceName,
                TargetName = targetName,
                SourceModified = modified
            });
        }

        /// <summary>
        /// The connection creates the file if it is missing. CreateTables issues plain CREATE TABLE
        /// statements, so a file that already holds any of these tables makes Write throw before
        /// any insert.
        /// </summary>
        public void Write(string path)
        {
            using (var conn = new SQLiteConnection("Data Source = " + path))
            {
                conn.Open();
                // Tables are created outside the transaction, so they remain even if the inserts
                // later roll back.
                CreateTables(conn);

                // If any insert throws, disposing the uncommitted transaction rolls back every
                // insert made in it.
                using (var trans = conn.BeginTransaction())
                {
                    InsertStaticRecords(conn);
                    foreach (var cviSet in _cviSetList)
                    {
                        // The new ElCVISet row ID links the two ElCVI rows written next.
                        var cviSetId = InsertCviSet(conn, cviSet);
                        InsertSourceCviEntry(conn, cviSet, cviSetId);
                        InsertTargetCviEntry(conn, cviSet, cviSetId);
                    }

                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// With _isCapturer false the source name goes to EPFName and the target to
        /// TargetRelativePath. With it true the source goes to SourceCADFileName and the target to
        /// EPFName. The version key names switch the same way.
        /// </summary>
        private string SourceColumnName => !_isCapturer ? "EPFName" : "SourceCADFileName";
        private string TargetColumnName => !_isCapturer ? "TargetRelativePath" : "EPFName";
        private string SourceVersionKeyName => !_isCapturer ? "EPFVersion" : "SourceVersion";
        private string TargetVersionKeyName => !_isCapturer ? "TargetVersion" : "EPFVersion";
        /// <summary>
        /// Fixed timestamp string written for a modified side; TimeFuture is used otherwise.
        /// </summary>
        private string TimePast => "Thu Dec 31 15:00:00 1970 GMT";
        private string TimeFuture
        {
            get
            {
                // The year is always one past the current local year, so a value written in year Y
                // names year Y+1; the rest of the string is fixed.
                var now = DateTime.Now;
                return $"Tue Jun 03 22:50:00 {now.Year + 1} GMT";
            }
        }

        /// <summary>
        /// Column names are spliced into the SQL text, while values go through positional ?
        /// parameters bound in collection order; the parameter names play no part in matching.
        /// Returns the ID of the inserted row.
        /// </summary>
        private long InsertCviSet(SQLiteConnection conn, CviSet cviSet)
        {
            using (var nonQueryCmd = conn.CreateCommand())
            {
                var sb = new System.Text.StringBuilder();
                sb.Append($"INSERT INTO ElCVISet ('{SourceColumnName}', '{TargetColumnName}', " +
                    $"'SourceCADFilePath', 'ComponentType', ");

                // In non-capturer mode SourceCADFileName is not the source column, so it is listed
                // here and given an empty value. Column and value counts match in both modes: nine
                // in capturer mode, ten otherwise.
                if (!_isCapturer)
                {
                    sb.Append("'SourceCADFileName', ");
                }

                sb.Append("'ValidFileName', 'TargetRelativePath', 'RunName', 'ConfigurationA', " +
                    "'ConfigurationB') ");
                sb.Append("values(?, ?, ?, ?, '', '', '', '', ''");

                if (!_isCapturer)
                {
                    sb.Append(", ''");
                }

                sb.Append(")");
                nonQueryCmd.CommandText = sb.ToString();

                nonQueryCmd.Parameters.Add(new SQLiteParameter("source_name", System.Data.DbType.String));
                nonQueryCmd.Parameters.Add(new SQLiteParameter("target_name", System.Data.DbType.String));
                nonQueryCmd.Parameters.Add(new SQLiteParameter("source_path", System.Data.DbType.String));
                nonQueryCmd.Parameters.Add(new SQLiteParameter("component_type", System.Data.DbType.Int32));

                nonQueryCmd.Parameters[0].Value = cviSet.SourceName;
                nonQueryCmd.Parameters[1].Value = cviSet.TargetName;
                nonQueryCmd.Parameters[2].Value = _sourceDirPath;
                // ComponentType is always written as 1.
                nonQueryCmd.Parameters[3].Value = 1;

                nonQueryCmd.ExecuteNonQuery();

                // LastInsertRowId reports the latest insert on this connection, which is the row
                // just written because no other statement runs in between.
                return conn.LastInsertRowId;
            }
        }

        /// <summary>
        /// Writes an ElCVI row keyed by the source version key name, then one ElCVIEntry row with
        /// Key 0 pointing at it. A modified source gets TimePast, an unmodified one TimeFuture.
        /// </summary>
        private void InsertSourceCviEntry(SQLiteConnection conn, CviSet cviSet, long cviSetId)
        {
            using (var nonQueryCmd = conn.CreateCommand())
            {
                nonQueryCmd.CommandText = "INSERT INTO ElCVI ('ElCVISetID', 'Key', 'RemasteringMode') " +
                    "values(?, ?, 0)";
                nonQueryCmd.Parameters.Add(new SQLiteParameter("cvi_set_id", System.Data.DbType.Int32));
                nonQueryCmd.Parameters.Add(new SQLiteParameter("component_type", System.Data.DbType.String));

                nonQueryCmd.Parameters[0].Value = cviSetId;
                nonQueryCmd.Parameters[1].Value = SourceVersionKeyName;
                nonQueryCmd.ExecuteNonQuery();
                long lastInsertRowId = conn.LastInsertRowId;

                // The command is reused for the second insert, so the two old parameters are
                // removed before three new ones are bound by position.
                nonQueryCmd.Parameters.Clear();

                nonQueryCmd.CommandText = "INSERT INTO ElCVIEntry (" +
                    "'ElCVIID', 'Key', 'Value') values(?, ?, ?)";
                nonQueryCmd.Parameters.Add(new SQLiteParameter("cvi_id", System.Data.DbType.Int32));
                nonQueryCmd.Parameters.Add(new SQLiteParameter("key", System.Data.DbType.Int32));
                nonQueryCmd.Parameters.Add(new SQLiteParameter("value", System.Data.DbType.String));

                nonQueryCmd.Parameters[0].Value = lastInsertRowId;
                nonQueryCmd.Parameters[1].Value = 0;
                nonQueryCmd.Parameters[2].Value = cviSet.SourceModified ? TimePast : TimeFuture;

                nonQueryCmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Mirrors InsertSourceCviEntry with the target version key name and TargetModified.
        /// Because CviSet.TargetModified is always false, the target entry always receives
        /// TimeFuture.
        /// </summary>
        private void InsertTargetCviEntry(SQLiteConnection conn, CviSet cviSet, long cviSetId)
        {
            using (var nonQueryCmd = conn.CreateCommand())
            {
                nonQueryCmd.CommandText = "INSERT INTO ElCVI ('ElCVISetID', 'Key', 'RemasteringMode') " +
                    "values(?, ?, 0)";
                nonQueryCmd.Parameters.Add(new SQLiteParameter("cvi_set_id", System.Data.DbType.Int32));
                nonQueryCmd.Parameters.Add(new SQLiteParameter("component_type", System.Data.DbType.String));

                nonQueryCmd.Parameters[0].Value = cviSetId;
                nonQueryCmd.Parameters[1].Value = TargetVersionKeyName;
                nonQueryCmd.ExecuteNonQuery();
                long lastInsertRowId = conn.LastInsertRowId;

                nonQueryCmd.Parameters.Clear();

                nonQueryCmd.CommandText = "INSERT INTO ElCVIEntry (" +
                    "'ElCVIID', 'Key', 'Value') values(?, ?, ?)";
                nonQueryCmd.Parameters.Add(new SQLiteParameter("cvi_id", System.Data.DbType.Int32));
                nonQueryCmd.Parameters.Add(new SQLiteParameter("key", System.Data.DbType.Int32));
                nonQueryCmd.Parameters.Add(new SQLiteParameter("value", System.Data.DbType.String));

                nonQueryCmd.Parameters[0].Value = lastInsertRowId;
                nonQueryCmd.Parameters[1].Value = 0;
                nonQueryCmd.Parameters[2].Value = cviSet.TargetModified ? TimePast : TimeFuture;

                nonQueryCmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Writes one row each to ElDBVersion and ElDBBackupVersion with fixed numbers. The second
        /// insert keeps the three parameters and only changes their values.
        /// </summary>
        private void InsertStaticRecords(SQLiteConnection conn)
        {
            using (var nonQueryCmd = conn.CreateCommand())
            {
                nonQueryCmd.CommandText = "INSERT INTO ElDBVersion ('Major', 'Minor', 'ReleaseNo') " +
                    "values(?, ?, ?)";
                nonQueryCmd.Parameters.Add(new SQLiteParameter("major", System.Data.DbType.Int32));
                nonQueryCmd.Parameters.Add(new SQLiteParameter("minor", System.Data.DbType.Int32));
                nonQueryCmd.Parameters.Add(new SQLiteParameter("release_no", System.Data.DbType.Int32));

                nonQueryCmd.Parameters[0].Value = 8;
                nonQueryCmd.Parameters[1].Value = 1;
                nonQueryCmd.Parameters[2].Value = 0;

                nonQueryCmd.ExecuteNonQuery();

                nonQueryCmd.CommandText = "INSERT INTO ElDBBackupVersion ('Major', 'Minor', 'ReleaseNo') " +
                    "values(?, ?, ?)";
                nonQueryCmd.Parameters[0].Value = 1;
                nonQueryCmd.Parameters[1].Value = 0;
                nonQueryCmd.Parameters[2].Value = 0;

                nonQueryCmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Creates nine tables, of which ElDescendant, ElLastBackup, ElLastTranslatedFile and
        /// ElRelativePath are not filled by this class. ObsoleteStatus, Behavior and ProcessStatus
        /// in ElCVISet are never inserted and take their default 0. Name columns use NOCASE
        /// collation, so comparisons on them ignore letter case.
        /// </summary>
        private void CreateTables(SQLiteConnection conn)
        {
            using (var nonQueryCmd = conn.CreateCommand())
            {
                nonQueryCmd.CommandText = "CREATE TABLE ElCVI (ID INTEGER PRIMARY KEY AUTOINCREMENT, " +
                    "ElCVISetID INTEGER, Key TEXT, RemasteringMode INTEGER)";
                nonQueryCmd.ExecuteNonQuery();

                nonQueryCmd.CommandText = "CREATE TABLE ElCVIEntry (ID INTEGER PRIMARY KEY AUTOINCREMENT, ElCVIID INTEGER, Key INTEGER, Value TEXT)";
                nonQueryCmd.ExecuteNonQuery();

                nonQueryCmd.CommandText = "CREATE TABLE ElCVISet (ID INTEGER PRIMARY KEY AUTOINCREMENT, " +
                    "EPFName TEXT COLLATE NOCASE, ValidFileName TEXT COLLATE NOCASE, " +
                    "SourceCADFileName TEXT COLLATE NOCASE, TargetRelativePath TEXT COLLATE NOCASE, SourceCADFilePath TEXT COLLATE NOCASE, " +
                    "ComponentType INTEGER, RunName TEXT, ObsoleteStatus INTEGER DEFAULT 0, Behavior INTEGER DEFAULT 0, " +
                    "ProcessStatus INTEGER DEFAULT 0,ConfigurationA TEXT, ConfigurationB TEXT)";
                nonQueryCmd.ExecuteNonQuery();

                nonQueryCmd.CommandText = "CREATE TABLE ElDBBackupVersion (ID INTEGER PRIMARY KEY AUTOINCREMENT, Major INTEGER, Minor INTEGER, ReleaseNo INTEGER)";
                nonQueryCmd.ExecuteNonQuery();

                nonQueryCmd.CommandText = "CREATE TABLE ElDBVersion (ID INTEGER PRIMARY KEY AUTOINCREMENT, Major INTEGER, Minor INTEGER, ReleaseNo INTEGER)";
                nonQueryCmd.ExecuteNonQuery();

                nonQueryCmd.CommandText = "CREATE TABLE ElDescendant (ID INTEGER PRIMARY KEY AUTOINCREMENT, OwnerID INTEGER, DescendantID INTEGER)";
                nonQueryCmd.ExecuteNonQuery();

                nonQueryCmd.CommandText = "CREATE TABLE ElLastBackup(ComputerName TEXT COLLATE NOCASE, UserName TEXT COLLATE NOCASE, Date TEXT COLLATE NOCASE, BackupDir TEXT COLLATE NOCASE)";
                nonQueryCmd.ExecuteNonQuery();

                nonQueryCmd.CommandText = "CREATE TABLE ElLastTranslatedFile (ComputerName TEXT COLLATE NOCASE, UserName TEXT COLLATE NOCASE, Date TEXT COLLATE NOCASE, ExtraA TEXT COLLATE NOCASE, ExtraB TEXT COLLATE NOCASE)";
                nonQueryCmd.ExecuteNonQuery();

                nonQueryCmd.CommandText = "CREATE TABLE ElRelativePath (ID INTEGER PRIMARY KEY AUTOINCREMENT, RelativePath TEXT COLLATE NOCASE, OriginType INTEGER)";
                nonQueryCmd.ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// Holds one queued component. TargetModified is read-only and always false, unlike
    /// SourceModified, which AddComponent sets.
    /// </summary>
    class CviSet
    {
        public string SourceName { get; set; }
        public string TargetName { get; set; }
        public bool SourceModified { get; set; }
        public bool TargetModified => false;
    }
}
