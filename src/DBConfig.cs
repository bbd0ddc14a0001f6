/*
 * Holds the SQL templates for the qk_sdk account table and a helper that opens a MySQL connection
 * from application settings. Callers fill a template with string.Format, passing user text through
 * escapeValue first. They then obtain a DbWorkman from getDbWorkman and run the text through
 * startQuery. The connection lives inside the DbWorkman and is closed when it is disposed, so
 * callers wrap it in a using block.
 */
using System;
using System.Data;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using MySQLDriverCS;

/// <summary>
///DBConfig 的摘要说明
/// </summary>
public class DBConfig
{
    public const string Query_UserName = "select user_name from qk_sdk where user_name = \"{0}\"";
    public const string Query_Pwd = "select user_pwd from qk_sdk where user_name = \"{0}\"";
    public const string Query_User_Pwd_Type = "select user_pwd ,type from qk_sdk where user_name = \"{0}\"";

    public const string Create_User = "INSERT INTO qk_sdk(type,user_id,user_name,user_pwd,mac_value,idfa_value) VALUES( {0} ,\"{1}\",\"{2}\",\"{3}\",\"{4}\",\"{5}\")";

    /// <summary>
    /// Placeholder order is not textual order: {0} is the user name in the WHERE clause and {1} is
    /// the new password. Update_UserName_Password likewise takes old name, type, new name and
    /// password as {0} to {3}.
    /// </summary>
    public const string Update_Password = " update qk_sdk set user_pwd =\"{1}\" where user_name=\"{0}\"";
    public const string Update_UserName_Password = " update qk_sdk set user_pwd =\"{3}\" ,user_name =\"{2}\",type={1} where user_name=\"{0}\"";
    public const string Query_UserId_Pwd = "select user_pwd , user_id from qk_sdk where user_name = \"{0}\"";
    public const string Query_UserID = "select user_id from qk_sdk where user_id = \"{0}\"";

    /// <summary>
    /// Backslash-escapes backslash, double quote, single quote and NUL so values can sit inside the
    /// double-quoted literals above. Backslashes are replaced first, so the backslashes added by
    /// the later replacements are not doubled again. Null comes back unchanged.
    /// </summary>
    public static string escapeValue(string value)
    {
        if (value == null)
            return value;
        return value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("'", "\\'").Replace("\0", "\\0");
    }

    public static DbWorkman getDbWorkman()
    {
        DbWorkman dbWork = new DbWorkman();

        if (!dbWork.isConnection())
        {
            // Tries to connect up to ten times, ignoring each exception, then gives up with null
            // so callers can answer with a server error.
            for (int i = 0; i < 10; i++)
            {
                try
                {
                    dbWork.init();
                }
                catch (Exception)
                {
                }
                if (dbWork.isConnection())
                    return dbWork;
            }
            return null;
        }
        return dbWork;
    }

    public class DbWorkman : IDisposable
    {
        public MySQLCommand startQuery(string sql_query)
        {
            return new MySQLCommand(sql_query, getMysqlCon());
        }

        public MySQLConnection getMysqlCon() 
        {
            // Reconnects lazily: a missing or non-open connection triggers init, which builds a
            // fresh connection object.
            if (conn == null || conn.State != System.Data.ConnectionState.Open)
            {
                init();
            }
            return conn;
        }

        public void init()
        {
            string uName = System.Configuration.ConfigurationManager.AppSettings["DBuser"];
            string dbName = System.Configuration.ConfigurationManager.AppSettings["DBLog"];
            string pwd = System.Configuration.ConfigurationManager.AppSettings["DBPass"];
            // int.Parse throws when the port setting is absent or not numeric. getDbWorkman
            // catches that exception and retries.
            int port = int.Parse(System.Configuration.ConfigurationManager.AppSettings["port"]);
            string ip = System.Configuration.ConfigurationManager.AppSettings["DBIP"];

            MySQLConnectionString connstr = new MySQLConnectionString(ip, dbName, uName, pwd, port);
            conn = new MySQLConnection(connstr.AsString);

            conn.Open();
        }

        public bool isConnection() 
        {
            if (conn == null || conn.State != System.Data.ConnectionState.Open)
            {
                return false;
            }
            return true;
        }

        public void openDb()
        {
            conn.Open();
        }

        public void closeDb()
        {
            conn.Close();
        }

        public MySQLConnection conn;
        /// <summary>
        /// Closes the connection; the using blocks in the handlers are what reach this call.
        /// </summary>
        public void Dispose()
        {
            closeDb();
        }
    };
}
