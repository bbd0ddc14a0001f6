/*
 * Exercises the account service end to end by posting form fields to a local handler and comparing
 * the reply text with the codes formatted from Config. Most requests go through SendSigned, which
 * adds type, user name, password and the signature that Sign computes. Field then pulls single
 * values out of replies that carry more than a bare result. A few tests call MessageConfig and
 * UserManager in process, or count database sessions, to check behaviour that HTTP replies do not
 * show. Every test makes fresh Guid-based names, so repeated or parallel runs never collide on an
 * existing account.
 */
using System;
using System.Collections;
using System.Collections.Specialized;
using System.Data.Common;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using ClassLibrary;
using Xunit;

// Each request type sent over HTTP to the program that scripts/start.sh started
public class SdkTests
{
    const string Url = "http://127.0.0.1:8080/Sdk.ashx";

    /// <summary>
    /// Takes alternating name/value pairs, so an odd count throws on fields[i + 1]. A repeated name
    /// keeps only its last value. An empty call posts an empty form.
    /// </summary>
    static string Send(params string[] fields)
    {
        NameValueCollection form = new NameValueCollection();
        for (int i = 0; i < fields.Length; i += 2)
            form[fields[i]] = fields[i + 1];
        // UploadValues sends the form as a POST and returns the raw reply bytes, decoded here as
        // UTF-8.
        using (WebClient client = new WebClient())
            return Encoding.UTF8.GetString(client.UploadValues(Url, form));
    }

    static string Sign(string user_name, string pwd)
    {
        // The signature covers only the user name, password and Config.RegisterAcccount_Key placed
        // into Config.RegisterAcccount_Sign. Extra fields such as new_pwd are therefore not part
        // of it.
        return Global.HashToMD5Hex(string.Format(Config.RegisterAcccount_Sign, user_name, pwd, Config.RegisterAcccount_Key));
    }

    static string SendSigned(string type, string user_name, string pwd, params string[] fields)
    {
        // The eight slots hold the four fixed name/value pairs. Caller fields follow them, so Send
        // still sees a flat list of pairs.
        string[] all = new string[fields.Length + 8];
        new[] { "type", type, "user_name", user_name, "pwd", pwd, "sign", Sign(user_name, pwd) }.CopyTo(all, 0);
        fields.CopyTo(all, 8);
        return Send(all);
    }

    static string Result(Config.SdkReturnCode code)
    {
        return string.Format(Config.Return_Info, (int)code);
    }

    static string Field(string answer, string name)
    {
        // Finds "name":"value" in the reply. If the name is absent, the failed match yields an
        // empty string rather than throwing.
        return Regex.Match(answer, "\"" + name + "\":\"([^\"]*)\"").Groups[1].Value;
    }

    static string NewEmail()
    {
        return Guid.NewGuid().ToString("N") + "@example.com";
    }

    static string NewQuickName()
    {
        return "QK" + Guid.NewGuid().ToString("N") + "@nortevel.net";
    }

    [Fact]
    public void RegAcc_CreatesOnceAndChecksSign()
    {
        string name = NewEmail();
        Assert.Equal(Result(Config.SdkReturnCode.Succeed), SendSigned(Config.Request_Type_RegisterAcccount, name, "secret1"));
        Assert.Equal(Result(Config.SdkReturnCode.ExistUser), SendSigned(Config.Request_Type_RegisterAcccount, name, "secret1"));
        // The sign is made for the registered name but sent with a different user_name, so only
        // the signature check can reject it.
        Assert.Equal(Result(Config.SdkReturnCode.SignError),
            Send("type", Config.Request_Type_RegisterAcccount, "user_name", NewEmail(), "pwd", "secret1", "sign", Sign(name, "secret1")));
    }

    [Fact]
    public void QuickRegAcc_TakesOnlyQuickNames()
    {
        Assert.Equal(Result(Config.SdkReturnCode.Succeed), SendSigned(Config.Request_Type_QuickRegisterAcccount, NewQuickName(), "secret1"));
        Assert.Equal(Result(Config.SdkReturnCode.UserNameIncorrectFormat), SendSigned(Config.Request_Type_QuickRegisterAcccount, NewEmail(), "secret1"));
    }

    [Fact]
    public void QuickLogin_CreatesThenLogsInAndChecksPwdLength()
    {
        string name = NewQuickName();
        string first = SendSigned(Config.Request_Type_QuickLogin, name, "secret1", "mac_value", "m1");
        // The first quick login carries mac_value and returns result 1. The second reuses the same
        // name, expects result 101 and must give back the same userid.
        Assert.Equal("1", Field(first, "result"));
        string second = SendSigned(Config.Request_Type_QuickLogin, name, "secret1");
        Assert.Equal("101", Field(second, "result"));
        Assert.Equal(Field(first, "userid"), Field(second, "userid"));
        // "short" is the only password here under six characters, and it is the one expected to
        // give PwdSoShort.
        Assert.Equal(Result(Config.SdkReturnCode.PwdSoShort), SendSigned(Config.Request_Type_QuickLogin, NewQuickName(), "short"));
    }

    [Fact]
    public void Login_ChecksPwdAndUser()
    {
        string name = NewEmail();
        SendSigned(Config.Request_Type_RegisterAcccount, name, "secret1");
        string answer = SendSigned(Config.Request_Type_Login, name, "secret1");
        Assert.Equal("1", Field(answer, "result"));
        Assert.StartsWith("BRASAREX", Field(answer, "userid"));
        Assert.Equal(Result(Config.SdkReturnCode.PwdError), SendSigned(Config.Request_Type_Login, name, "secret2"));
        Assert.Equal(Result(Config.SdkReturnCode.UserNameIsNotExis), SendSigned(Config.Request_Type_Login, NewEmail(), "secret1"));
    }

    [Fact]
    public void ModifyPwd_ReplacesPwd()
    {
        string name = NewEmail();
        SendSigned(Config.Request_Type_RegisterAcccount, name, "secret1");
        Assert.Equal(Result(Config.SdkReturnCode.Succeed), SendSigned(Config.Request_Type_ModifyPwd, name, "secret1", "new_pwd", "secret2"));
        Assert.Equal(Result(Config.SdkReturnCode.PwdError), SendSigned(Config.Request_Type_Login, name, "secret1"));
        Assert.Equal("1", Field(SendSigned(Config.Request_Type_Login, name, "secret2"), "result"));
        Assert.Equal(Result(Config.SdkReturnCode.UserNameIsNotExis), SendSigned(Config.Request_Type_ModifyPwd, NewEmail(), "secret1", "new_pwd", "secret2"));
    }

    // Sessions that this database user holds open
    static long Connections()
    {
        // Counts processlist rows for the current database user name, with the host part of user()
        // removed. This gives the number of sessions open before and after the calls under test.
        using (DBConfig.DbWorkman workman = DBConfig.getDbWorkman())
        using (DbDataReader reader = workman.startQuery("select count(*) from information_schema.processlist where user = substring_index(user(), '@', 1)").ExecuteReader())
        {
            reader.Read();
            return Convert.ToInt64(reader[0]);
        }
    }

    [Fact]
    public void ModifyPwd_ReleasesItsConnection()
    {
        long before = Connections();
        for (int i = 0; i < 3; i++)
        {
            string name = NewEmail();
            // Calls the handler in process on users that were never registered. The assertion then
            // requires the session count to be unchanged, even after these failing calls.
            MessageConfig.onUserModifyPwd(name, "secret1", "secret2", Sign(name, "secret1"));
        }
        Assert.Equal(before, Connections());
    }

    [Fact]
    public void ModifyUnAndPwd_TurnsQuickUserIntoNormalUser()
    {
        string quick = NewQuickName(), name = NewEmail();
        string userid = Field(SendSigned(Config.Request_Type_QuickLogin, quick, "secret1"), "userid");
        Assert.Equal(Result(Config.SdkReturnCode.Succeed),
            SendSigned(Config.Request_Type_ModifyUNAndPwd, quick, "secret1", "new_user_name", name, "new_pwd", "secret2"));
        Assert.Equal(userid, Field(SendSigned(Config.Request_Type_Login, name, "secret2"), "userid"));
        // Once renamed, the account no longer counts as quick, so a second rename is refused.
        Assert.Equal(Result(Config.SdkReturnCode.IsNotQuickRegisterUser),
            SendSigned(Config.Request_Type_ModifyUNAndPwd, name, "secret2", "new_user_name", NewEmail(), "new_pwd", "secret3"));
    }

    [Fact]
    public void CheckKey_AcceptsLoginKeyOnce()
    {
        string name = NewEmail();
        SendSigned(Config.Request_Type_RegisterAcccount, name, "secret1");
        string key = Field(SendSigned(Config.Request_Type_Login, name, "secret1"), "authentication");
        Assert.Equal(Result(Config.SdkReturnCode.Succeed), Send("type", Config.Request_Type_CheckKey, "key", key));
        // Reusing the key from the login reply is expected to fail after its first successful
        // check.
        Assert.Equal(Result(Config.SdkReturnCode.NotLogic), Send("type", Config.Request_Type_CheckKey, "key", key));
    }

    [Fact]
    public void CheckKey_RefusesKeyPastItsLifetime()
    {
        string key = UserManager.createKey(NewEmail());
        // Reaches the private static key pool through reflection, because no shown member exposes
        // a key's stored time.
        IDictionary pool = (IDictionary)typeof(UserManager).GetField("authentication_pool_", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        object data = pool[key];
        // Moves the key's stored time 901 units before UserManager.getTime(), which the test
        // expects to be outside the accepted lifetime.
        data.GetType().GetField("time_").SetValue(data, UserManager.getTime() - 901);
        // Writing the entry back makes the change stick even if the pool hands out a boxed copy of
        // a value type.
        pool[key] = data;
        Assert.Equal(Result(Config.SdkReturnCode.NotLogic), MessageConfig.onCheckLoginKey(key));
    }

    [Fact]
    public void CheckKey_KeepsKeysOfConcurrentLogins()
    {
        int accepted = 0;
        // 20000 parallel create-then-check pairs on distinct names. Interlocked keeps the counter
        // exact across threads, and any key lost to racing pool writes lowers the count below
        // 20000.
        Parallel.For(0, 20000, i =>
        {
            if (UserManager.checkKey(UserManager.createKey(i + NewEmail())))
                Interlocked.Increment(ref accepted);
        });
        Assert.Equal(20000, accepted);
    }

    [Fact]
    public void UnknownOrMissingType_IsRequestError()
    {
        Assert.Equal(Result(Config.SdkReturnCode.RequestError), Send("type", "Logout"));
        // Both an unrecognised type and a form with no fields at all must map to RequestError.
        Assert.Equal(Result(Config.SdkReturnCode.RequestError), Send());
    }

    [Fact]
    public void RegisterAccountTest_RegistersWithoutSign()
    {
        string name = NewEmail();
        int type = (int)Config.DataConfig.Normal_User;
        // The empty strings fill the three middle parameters. Without a sign, the second identical
        // call must still detect the existing user.
        Assert.Equal(Result(Config.SdkReturnCode.Succeed), MessageConfig.onRegisterAccountTest(name, "secret1", "", "", "", type));
        Assert.Equal(Result(Config.SdkReturnCode.ExistUser), MessageConfig.onRegisterAccountTest(name, "secret1", "", "", "", type));
    }
}
