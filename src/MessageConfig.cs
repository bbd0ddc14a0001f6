/*
 * Implements the SDK account handlers: registration, quick login, login, password change, upgrade
 * of a quick account to a named one, and login-key checks. Every handler answers with a string
 * built from Config.Return_Info holding one SdkReturnCode, or from Config.Return_Login_Info, which
 * adds a user id and a login key from UserManager. Most handlers check their arguments in a fixed
 * order before opening a DbWorkman: nulls, name format, password length, then a sign computed with
 * HashToMD5Hex over Config.RegisterAcccount_Sign. Passwords are stored and compared as
 * HashToMD5Hex digests, and user names pass through DBConfig.escapeValue before they enter SQL
 * text.
 */
using System;
using System.Data.Common;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

using System.Text.RegularExpressions;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ClassLibrary;

/// <summary>
///MessageConfig 的摘要说明
/// </summary>
public class MessageConfig
{
    //注册帐号
    public static string onRegisterAccountTest(string user_name, string pwd, string sign, string mac_value, string idfa_value, int register_type)
    {
        // Follows onRegisterAccount step for step, except that sign only has to be non-null and is
        // never compared, so the account is created without the sign check.
        string resultString = null;
        if (user_name == null || pwd == null || sign == null)
        {
            resultString = string.Format(Config.Return_Info, (int)Config.SdkReturnCode.Fail);
            return resultString;
        }

        // Normal_User names must match an anchored e-mail pattern. Any other register_type uses an
        // unanchored pattern that only needs QK at a word boundary followed later by a fixed
        // domain suffix, so text around the match is accepted.
        Regex userNameCheck = register_type == (int)Config.DataConfig.Normal_User ? new Regex(@"^\w+([-+.]\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*$") : new Regex(@"(\bQK).*?(\b@nortevel.net)");
        if (!userNameCheck.IsMatch(user_name))
        {
            // The failure code shows which rule failed: UserNameIsNodeEmail for normal users,
            // UserNameIncorrectFormat otherwise.
            int retCode = register_type == (int)Config.DataConfig.Normal_User ? (int)Config.SdkReturnCode.UserNameIsNodeEmail : (int)Config.SdkReturnCode.UserNameIncorrectFormat;
            resultString = string.Format(Config.Return_Info, retCode);
            return resultString;
        }

        if (pwd.Length < (int)Config.DataConfig.ShortestPwdLength)
        {
            resultString = string.Format(Config.Return_Info, (int)Config.SdkReturnCode.PwdSoShort);
            return resultString;
        }

        // signSource is not compared here, but it still feeds the user id built below.
        string signSource = string.Format(Config.RegisterAcccount_Sign, user_name, pwd, Config.RegisterAcccount_Key);

        string cmdStr = string.Format(DBConfig.Query_UserName, DBConfig.escapeValue(user_name));

        // getDbWorkman can return null. A using block skips Dispose on a null reference, so the
        // null check inside is still reached.
        using (DBConfig.DbWorkman workman = DBConfig.getDbWorkman())
        {
            if (workman == null)
            {
                resultString = string.Format(Config.Return_Info, (int)Config.SdkReturnCode.ServerError);
                return resultString;
            }
            // Any row for this name means the name is taken. The reader is closed before the
            // insert reuses the connection.
            using (DbDataReader reader = workman.startQuery(cmdStr).ExecuteReader())
            {
                if (reader.Read())
                {
                    resultString = string.Format(Config.Return_Info, (int)Config.SdkReturnCode.ExistUser);
                    return resultString;
                }
            }
            //时间戳
            DateTime dt = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1, 0, 0, 0, 0));
            DateTime result = DateTime.Now;
            TimeSpan span = result - dt;
            // Seconds since the Unix epoch taken in local time, rounded half away from zero, so
            // 100.5 becomes 101. The cast to uint keeps the value in 32 bits.
            uint curTime = (uint)Math.Round(span.TotalSeconds, MidpointRounding.AwayFromZero);

            // The digest, not the plain password, goes into user_pwd.
            string pwdHex = Global.HashToMD5Hex(pwd);

            //如果账户名不存在创建新账户
            string pId = "BRASAREX" + Global.HashToMD5Hex(signSource + curTime);
            // The user id is a fixed prefix plus a digest of signSource and the timestamp, so it
            // changes from second to second even for identical credentials.
            string createCmdStr = string.Format(DBConfig.Create_User,
                register_type, pId, DBConfig.escapeValue(user_name), pwdHex, DBConfig.escapeValue(mac_value), DBConfig.escapeValue(idfa_value));
            // Success is reported as soon as ExecuteNonQuery returns. An exception from it
            // propagates to the caller, because nothing here catches it.
            workman.startQuery(createCmdStr).ExecuteNonQuery();
            resultString = string.Format(Config.Return_Info, (int)Config.SdkReturnCode.Succeed);
        }
        return resultString;
    }

    //注册帐号
    public static string onRegisterAccount(string user_name, string pwd, string sign,string mac_value,string idfa_value,int register_type)
    {
         // Registers a normal or quick account depending on register_type. Returns Succeed, or the
         // code of the first check that fails.
         string resultString = null;
        if (user_name == null || pwd == null || sign == null)
        {
            resultString = string.Format(Config.Return_Info,(int)Config.SdkReturnCode.Fail);
            return resultString;
        }

        Regex userNameCheck = register_type == (int)Config.DataConfig.Normal_User ? new Regex(@"^\w+([-+.]\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*$") : new Regex(@"(\bQK).*?(\b@nortevel.net)");
        if(!userNameCheck.IsMatch(user_name))
        {
            int retCode = register_type == (int)Config.DataConfig.Normal_User ? (int)Config.SdkReturnCode.UserNameIsNodeEmail : (int)Config.SdkReturnCode.UserNameIncorrectFormat;
            resultString = string.Format(Config.Return_Info, retCode);
            return resultString;
        }

        if (pwd.Length < (int)Config.DataConfig.ShortestPwdLength)
        {
            resultString = string.Format(Config.Return_Info,(int)Config.SdkReturnCode.PwdSoShort);
            return resultString;
        }

        string signSource = string.Format(Config.RegisterAcccount_Sign,user_name,pwd,Config.RegisterAcccount_Key);
        // The caller must send exactly this string. != is an ordinal comparison, so any
        // difference, including letter case in the hex, gives SignError.
        string signTarget = Global.HashToMD5Hex(signSource);
        if (signTarget != sign)
        {
            resultString = string.Format(Config.Return_Info,(int)Config.SdkReturnCode.SignError);
            return resultString;
        }

        string cmdStr = string.Format(DBConfig.Query_UserName, DBConfig.escapeValue(user_name));

        using (DBConfig.DbWorkman workman = DBConfig.getDbWorkman())
        {
            if (workman == null)
            {
                resultString = string.Format(Config.Return_Info, (int)Config.SdkReturnCode.ServerError);
                return resultString;
            }
            // An existing row rejects the request with ExistUser before any insert happens.
            using (DbDataReader reader = workman.startQuery(cmdStr).ExecuteReader())
            {
                if (reader.Read())
                {
                    resultString = string.Format(Config.Return_Info, (int)Config.SdkReturnCode.ExistUser);
                    return resultString;
                }
            }
            //时间戳
            DateTime dt = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1, 0, 0, 0, 0));
            DateTime result = DateTime.Now;
            TimeSpan span = result - dt;
            uint curTime = (uint)Math.Round(span.TotalSeconds, MidpointRounding.AwayFromZero);

            string pwdHex = Global.HashToMD5Hex(pwd);

            //如果账户名不存在创建新账户
            string pId = "BRASAREX" + Global.HashToMD5Hex(signSource + curTime);
            // register_type goes into the SQL unquoted as a number. The name, mac and idfa values
            // are escaped, while pwdHex and pId are produced locally.
            string createCmdStr = string.Format(DBConfig.Create_User, 
                register_type , pId, DBConfig.escapeValue(user_name), pwdHex, DBConfig.escapeValue(mac_value), DBConfig.escapeValue(idfa_value));
            workman.startQuery(createCmdStr).ExecuteNonQuery();
            resultString = string.Format(Config.Return_Info, (int)Config.SdkReturnCode.Succeed);
        }
        return resultString;
    }

    //验证授权Key
    public static string onCheckLoginKey(string key)
    {
        // Returns Succeed only for a key that UserManager still holds and that is no older than
        // its lifetime. checkKey removes the key either way, so a key passes this check at most
        // once.
        string resultString = null;
        // Null and empty keys are rejected without touching UserManager.
        if(key == null || key == "")
        {
            resultString = string.Format(Config.Return_Info, (int)Config.SdkReturnCode.NotLogic);
            return resultString;
        }

        if (UserManager.checkKey(key))
        {
            resultString = string.Format(Config.Return_Info, (int)Config.SdkReturnCode.Succeed);
            return resultString;
        }

        resultString = string.Format(Config.Return_Info, (int)Config.SdkReturnCode.NotLogic);
        return resultString;
    }

    public static string onQuickLogin(string user_name, string pwd, string sign, string mac_value, string idfa_value)
    {
        // Logs in a quick account, creating it on first use. An existing name with the right
        // password returns ExistUser with its stored user_id. A new name is inserted as Quick_User
        // and returns Succeed with the generated id. Both paths carry a key from createKey.
        string resultString = null;
        if (user_name == null || pwd == null || sign == null)
        {
            resultString = string.Format(Config.Return_Info, (int)Config.SdkReturnCode.Fail);
            return resultString;
        }
        // Only quick-account names are allowed here, checked with the same unanchored pattern that
        // registration uses.
        Regex userNameCheck = new Regex(@"(\bQK).*?(\b@nortevel.net)");
        if (!userNameCheck.IsMatch(user_name))
        {
            resultString = string.Format(Config.Return_Info, (int)Config.SdkReturnCode.UserNameIncorrectFormat);
            return resultString;
        }

        if (pwd.Length < (int)Config.DataConfig.ShortestPwdLength)
        {
            resultString = string.Format(Config.Return_Info, (int)Config.SdkReturnCode.PwdSoShort);
            return resultString;
        }

        string signSource = string.Format(Config.RegisterAcccount_Sign, user_name, pwd, Config.RegisterAcccount_Key);
        string signTarget = Global.HashToMD5Hex(signSource);
        if (signTarget != sign)
        {
            resultString = string.Format(Config.Return_Info, (int)Config.SdkReturnCode.SignError);
            return resultString;
        }

        //时间戳
        DateTime dt = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1, 0, 0, 0, 0));
        DateTime result = DateTime.Now;
        TimeSpan span = result - dt;
        // Only the create path below uses curTime.
        uint curTime = (uint)Math.Round(span.TotalSeconds, MidpointRounding.AwayFromZero);

        //如果账户名存在,核对密码
        string cmdStr = string.Format(DBConfig.Query_UserId_Pwd, DBConfig.escapeValue(user_name));
        using (DBConfig.DbWorkman workman = DBConfig.getDbWorkman())
        {
            if (workman == null)
            {
                resultString = string.Format(Config.Return_Info, (int)Config.SdkReturnCode.ServerError);
                return resultString;
            }
            using (DbDataReader reader = workman.startQuery(cmdStr).ExecuteReader())
            {
                if (reader.Read())
                {
                    string pwdHex = Global.HashToMD5Hex(pwd);
                    // A wrong password for an existing quick name returns PwdError and creates
                    // nothing.
                    if (pwdHex != reader["user_pwd"].ToString())
                    {
                        resultString = string.Format(Config.Return_Info, (int)Config.SdkReturnCode.PwdError);
                        return resultString;
                    }
                    else
                    {
                        string key = UserManager.createKey(user_name);
                        // ExistUser, not Succeed, marks a login to an account that already
                        // existed, so the two paths return different codes.
                        resultString = string.Format(Config.Return_Login_Info, (int)Config.SdkReturnCode.ExistUser, reader["user_id"].ToString(), key);
                        return resultString;
                    }
                }//if

                // Reached only when the lookup returned no row for the name.
                string svrpwdHex = Global.HashToMD5Hex(pwd);

                //如果账户名不存在创建新账户
                string pId = "BRASAREX" + Global.HashToMD5Hex(signSource + curTime);
                string createCmdStr = string.Format(DBConfig.Create_User,
                    (int)Config.DataConfig.Quick_User, pId, DBConfig.escapeValue(user_name), svrpwdHex, DBConfig.escapeValue(mac_value), DBConfig.escapeValue(idfa_value));
                workman.startQuery(createCmdStr).ExecuteNonQuery();
                {
                    string key = UserManager.createKey(user_name);
                    resultString = string.Format(Config.Return_Login_Info,(int)Config.SdkReturnCode.Succeed, pId, key);
                    return resultString;
                }

            }//using(reader)
        }//using(workman)  
    }

    //帐号登陆
    public static string onUserLogin(string user_name, string pwd, string sign)
    {
        // Checks the sign, then the stored password digest. Unlike registration, there is no
        // name-format or password-length check.
        string resultString = null;
        if (user_name == null || pwd == null || sign == null)
        {
            resultString = string.Format(Config.Return_Info, (int)Config.SdkReturnCode.Fail);
            return resultString;
        }

        //验证登陆sign
        string signSource = string.Format(Config.RegisterAcccount_Sign, user_name, pwd, Config.RegisterAcccount_Key);
        string signTarget = Global.HashToMD5Hex(signSource);
        if (signTarget != sign)
        {
            resultString = string.Format(Config.Return_Info, (int)Config.SdkReturnCode.SignError);
            return resultString;
        }

        //如果账户名存在,核对密码
        string cmdStr = string.Format(DBConfig.Query_UserId_Pwd, DBConfig.escapeValue(user_name));
        using (DBConfig.DbWorkman workman = DBConfig.getDbWorkman())
        {
            if (workman == null)
            {
                resultString = string.Format(Config.Return_Info, (int)Config.SdkReturnCode.ServerError);
                return resultString;
            }
            using (DbDataReader reader = workman.startQuery(cmdStr).ExecuteReader())
            {
                if (reader.Read())
                {
                    string pwdHex = Global.HashToMD5Hex(pwd);
                    if (pwdHex != reader["user_pwd"].ToString())
                    {
                        resultString = string.Format(Config.Return_Info, (int)Config.SdkReturnCode.PwdError);
                        return resultString;
                    }
                    else
                    {
                        string key = UserManager.createKey(user_name);
                        // Success returns the stored user_id with a new or reused key from
                        // createKey.
                        resultString = string.Format(Config.Return_Login_Info,(int)Config.SdkReturnCode.Succeed, reader["user_id"].ToString(), key);
                        return resultString;
                    }
                }
                else
                {
                    // No row for the name gives UserNameIsNotExis.
                    resultString = string.Format(Config.Return_Info, (int)Config.SdkReturnCode.UserNameIsNotExis);
                    return resultString;
                }
            }//using(reader)
        }//using(workman)    
    }

    //修改密码
    public static string onUserModifyPwd(string user_name, string pwd, string new_pwd, string sign)
    {
        // Changes the password after proving the old one. The sign covers the user name and the
        // old password, the old digest must match the stored one, and then the new digest is
        // written.
        string resultString = null;
        if (user_name == null || pwd == null || new_pwd == null || sign == null)
        {
            resultString = string.Format(Config.Return_Info, (int)Config.SdkReturnCode.Fail);
            return resultString;
        }
        // Only the new password is length-checked; the old one only has to match the stored
        // digest.
        if (new_pwd.Length < (int)Config.DataConfig.ShortestPwdLength)
        {
            resultString = string.Format(Config.Return_Info, (int)Config.SdkReturnCode.PwdSoShort);
            return resultString;
        }

        //验证登陆sign
        string signSource = string.Format(Config.RegisterAcccount_Sign, user_name, pwd, Config.RegisterAcccount_Key);
        string signTarget = Global.HashToMD5Hex(signSource);
        if (signTarget != sign)
        {
            resultString = string.Format(Config.Return_Info, (int)Config.SdkReturnCode.SignError);
            return resultString;
        }

        //如果账户名存在,核对密码
        string cmdStr = string.Format(DBConfig.Query_Pwd, DBConfig.escapeValue(user_name));

        using (DBConfig.DbWorkman workman = DBConfig.getDbWorkman())
        {
            if (workman == null)
            {
                resultString = string.Format(Config.Return_Info, (int)Config.SdkReturnCode.ServerError);
                return resultString;
            }
            using (DbDataReader reader = workman.startQuery(cmdStr).ExecuteReader())
            {
                if (reader.Read())
                {
                    string pwdHex = Global.HashToMD5Hex(pwd);
                    string svrPwd = reader["user_pwd"].ToString();
                    if (svrPwd != pwdHex)
                    {
                        resultString = string.Format(Config.Return_Info, (int)Config.SdkReturnCode.PwdError);
                        return resultString;
                    }
                }
                else
                {
                    resultString = string.Format(Config.Return_Info, (int)Config.SdkReturnCode.UserNameIsNotExis);
                    return resultString;
                }
            }//using(reader)

            //更新新密码
            string new_pwdHex = Global.HashToMD5Hex(new_pwd);

            // Arguments follow the template's {0} name, {1} password order.
            string modifyPwdCmdStr = string.Format(DBConfig.Update_Password, DBConfig.escapeValue(user_name), new_pwdHex);
            workman.startQuery(modifyPwdCmdStr).ExecuteNonQuery();

            resultString = string.Format(Config.Return_Info, (int)Config.SdkReturnCode.Succeed);
        }//using(workman)
        return resultString;
    }

     //修改帐号密码
    public static string onUserModifyUserNameAndPwd(string user_name, string pwd, string new_user_name, string new_pwd, string sign)
    {
        // Turns a quick account into a normal one. After the sign and the old password are
        // verified, the stored type must be Quick_User and the new name must be free. One update
        // then renames the row, sets type to Normal_User and stores the new password digest.
        string resultString = null;
        if (user_name == null || pwd == null || new_user_name == null || new_pwd == null || sign == null)
        {
            resultString = string.Format(Config.Return_Info, (int)Config.SdkReturnCode.Fail);
            return resultString;
        }
        if (new_pwd.Length < (int)Config.DataConfig.ShortestPwdLength)
        {
            resultString = string.Format(Config.Return_Info, (int)Config.SdkReturnCode.PwdSoShort);
            return resultString;
        }
        // The new name must be an e-mail address; the old name is not format-checked.
        Regex userNameCheck = new Regex(@"^\w+([-+.]\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*$");
        if (!userNameCheck.IsMatch(new_user_name))
        {
            resultString = string.Format(Config.Return_Info, (int)Config.SdkReturnCode.UserNameIsNodeEmail);
            return resultString;
        }

        //验证登陆sign
        string signSource = string.Format(Config.RegisterAcccount_Sign, user_name, pwd, Config.RegisterAcccount_Key);
        string signTarget = Global.HashToMD5Hex(signSource);
        if (signTarget != sign)
        {
            resultString = string.Format(Config.Return_Info, (int)Config.SdkReturnCode.SignError);
            return resultString;
        }

        //如果账户名存在,核对密码
        string cmdStr = string.Format(DBConfig.Query_User_Pwd_Type, DBConfig.escapeValue(user_name));

        using (DBConfig.DbWorkman workman = DBConfig.getDbWorkman())
        {
            if (workman == null)
            {
                resultString = string.Format(Config.Return_Info, (int)Config.SdkReturnCode.ServerError);
                return resultString;
            }
            using (DbDataReader reader = workman.startQuery(cmdStr).ExecuteReader())
            {
                if (reader.Read())
                {
                    string pwdHex = Global.HashToMD5Hex(pwd);
                    string svrPwd = reader["user_pwd"].ToString();
                    if (svrPwd != pwdHex)
                    {
                        resultString = string.Format(Config.Return_Info, (int)Config.SdkReturnCode.PwdError);
                        return resultString;
                    }
                    //检查输入用户名是否为快速注册用户
                    int svrType = Convert.ToInt32(reader["type"].ToString());
                    if (svrType != (int)Config.DataConfig.Quick_User)
                    {
                        resultString = string.Format(Config.Return_Info, (int)Config.SdkReturnCode.IsNotQuickRegisterUser);
                        return resultString;
                    }
                }
                else
                {
                    resultString = string.Format(Config.Return_Info, (int)Config.SdkReturnCode.UserNameIsNotExis);
                    return resultString;
                }
            }//using(reader)

            //检查是否存在新用户名
            string newUnameCmdStr = string.Format(DBConfig.Query_UserName, DBConfig.escapeValue(new_user_name));
            using (DbDataReader reader = workman.startQuery(newUnameCmdStr).ExecuteReader())
            {
                if (reader.Read())
                {
                    resultString = string.Format(Config.Return_Info, (int)Config.SdkReturnCode.ExistUser);
                    return resultString;
                }
            }//using(reader)

            //更新新密码
            string new_pwdHex = Global.HashToMD5Hex(new_pwd);

            // Arguments map to the template as {0} old name, {1} Normal_User, {2} new name and {3}
            // new password digest.
            string modifyPwdCmdStr = string.Format(DBConfig.Update_UserName_Password, DBConfig.escapeValue(user_name),(int)Config.DataConfig.Normal_User, DBConfig.escapeValue(new_user_name), new_pwdHex);
            workman.startQuery(modifyPwdCmdStr).ExecuteNonQuery();
        }//using(workman)   

        resultString = string.Format(Config.Return_Info, (int)Config.SdkReturnCode.Succeed);
        return resultString;
    }
}
