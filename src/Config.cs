/*
 * Holds the constants shared by the account request handlers: keys with their sign templates,
 * request type names, JSON reply templates, and numeric result codes.
 */
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;

/// <summary>
///Config 的摘要说明
/// </summary>
public class Config
{
    public const string RegisterAcccount_Key = "REGISTER_ACCOUNT_KEY_PLACEHOLDER";
    /// <summary>
    /// String.Format template where {0} is the user name, {1} the password and {2} the signature;
    /// pairs are joined by &amp; and keys end in a colon.
    /// </summary>
    public const string RegisterAcccount_Sign = "user_name:{0}&user_pwd:{1}&sign:{2}";

    public const string Login_Key = "LOGIN_KEY_PLACEHOLDER";
    public const string Login_Sign = "user_name:{0}&time:{1}&sign:{2}";

    public const string Request_Type_RegisterAcccount = "RegAcc";
    public const string Request_Type_QuickRegisterAcccount = "QuickRegAcc";
    public const string Request_Type_Login = "Login";
    public const string Request_Type_ModifyPwd = "ModifyPwd";
    public const string Request_Type_ModifyUNAndPwd = "ModifyUnAndPwd";
    public const string Request_Type_CheckKey = "CheckKey";
    public const string Request_Type_QuickLogin = "QuickLogin";
    /// <summary>
    /// Doubled braces are String.Format escapes, so formatting with 1 yields {"result":"1"}.
    /// </summary>
    public const string Return_Info = "{{\"result\":\"{0}\"}}";
    public const string Return_Login_Info = "{{\"result\":\"{0}\",\"userid\":\"{1}\",\"authentication\":\"{2}\"}}";

    public enum DataConfig
    {
        Normal_User = 1,
        Quick_User = 2,
        /// <summary>
        /// This member shares the enum with the user kinds, but its value 6 is a length, not a user
        /// type.
        /// </summary>
        ShortestPwdLength = 6,
    };

	/// <summary>
	/// Apart from 1 and 0, codes are grouped by hundreds: 1xx cover registration input checks, 2xx
	/// account lookup, 3xx request and sign checks, and 400 a server error.
	/// </summary>
	public enum SdkReturnCode
    {
        Succeed = 1,
        Fail = 0,
        ExistUser = 101,
        UserNameIsNodeEmail = 102,
        UserNameLengthWrongful = 103,
        PwdSoShort = 104,
        UserNameIncorrectFormat = 105,
        IsNotQuickRegisterUser = 106,
        NotLogic = 107,
        UserNameIsNotExis = 201,
        PwdError = 202,
        RequestError = 301,
        SignError = 302,
        ServerError = 400
    };
}
