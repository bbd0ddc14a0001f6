/*
 * Reads the request's fields, picks a MessageConfig call by the "type" field and writes the
 * returned string back as a JSON response. Each branch only passes fields through; the string it
 * writes comes from MessageConfig or, for an unknown type, from Config.Return_Info.
 */
using System.Web;

/// <summary>
///Sdk.ashx: reads the request type and its fields and writes back what MessageConfig returns
/// </summary>
public class Sdk : IHttpHandler
{
    public void ProcessRequest(HttpContext context)
    {
        HttpRequest request = context.Request;
        // HttpRequest's indexer searches query string, form, cookies and server variables,
        // returning null when a name is absent; every field is read up front even if the chosen
        // branch ignores it.
        string user_name = request["user_name"];
        string pwd = request["pwd"];
        string new_user_name = request["new_user_name"];
        string new_pwd = request["new_pwd"];
        string sign = request["sign"];
        string mac_value = request["mac_value"];
        string idfa_value = request["idfa_value"];

        string resultString = null;
        // A missing "type" yields null, which matches no case and falls to default.
        switch (request["type"])
        {
            case Config.Request_Type_RegisterAcccount:
                resultString = MessageConfig.onRegisterAccount(user_name, pwd, sign, mac_value, idfa_value, (int)Config.DataConfig.Normal_User);
                break;
            case Config.Request_Type_QuickRegisterAcccount:
                // Quick registration differs from normal registration only in the user kind
                // passed.
                resultString = MessageConfig.onRegisterAccount(user_name, pwd, sign, mac_value, idfa_value, (int)Config.DataConfig.Quick_User);
                break;
            case Config.Request_Type_QuickLogin:
                resultString = MessageConfig.onQuickLogin(user_name, pwd, sign, mac_value, idfa_value);
                break;
            case Config.Request_Type_Login:
                resultString = MessageConfig.onUserLogin(user_name, pwd, sign);
                break;
            case Config.Request_Type_ModifyPwd:
                resultString = MessageConfig.onUserModifyPwd(user_name, pwd, new_pwd, sign);
                break;
            case Config.Request_Type_ModifyUNAndPwd:
                resultString = MessageConfig.onUserModifyUserNameAndPwd(user_name, pwd, new_user_name, new_pwd, sign);
                break;
            case Config.Request_Type_CheckKey:
                // Key checks use only the "key" field and ignore the credentials read above.
                resultString = MessageConfig.onCheckLoginKey(request["key"]);
                break;
            default:
                // Unknown or missing types get Return_Info formatted with the RequestError code.
                resultString = string.Format(Config.Return_Info, (int)Config.SdkReturnCode.RequestError);
                break;
        }
        context.Response.ContentType = "application/json";
        context.Response.Write(resultString);
    }

    /// <summary>
    /// Returning true lets ASP.NET reuse one instance across requests, which holds because all
    /// request data lives in locals.
    /// </summary>
    public bool IsReusable
    {
        get { return true; }
    }
}
