/*
 * Keeps short-lived login keys in memory in two dictionaries kept in step. authentication_pool_
 * maps a key to its issue time and user, and user_key_ maps a user to that user's current key.
 * createKey reuses a user's key while it is no older than max_save_time and sometimes sweeps
 * expired entries, while checkKey consumes a key. Both methods are synchronized, so they never run
 * at the same time.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Xml.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

/// <summary>
///UserManager 的摘要说明
/// </summary>
public class UserManager
{
    [MethodImpl(MethodImplOptions.Synchronized)]
    public static string createKey(string user_name)
    {
        uint curTime = getTime();
        if (user_key_.ContainsKey(user_name))
        {
            // Ages are uint differences. A key issued at 1000 is reused up to 1900 (900 ≤
            // max_save_time) and replaced from 1901 on. If the clock moves backwards, the
            // difference wraps to a huge value and the key counts as expired.
            if (curTime - authentication_pool_[user_key_[user_name]].time_ <= max_save_time)
                return user_key_[user_name];
            authentication_pool_.Remove(user_key_[user_name]);
        }
        // A sweep runs only with at least start_check_size entries and more than check_space
        // seconds since the last sweep. Below that size, an expired key stays until its user logs
        // in again or the key is checked.
        if (authentication_pool_.Count >= start_check_size && (curTime - check_time_) > check_space)
        {
            List<string> del_key = new List<string>();
            foreach (KeyValuePair<string, KeyData> pair in authentication_pool_)
            {
                if (curTime - pair.Value.time_ > max_save_time)
                {
                    del_key.Add(pair.Key);
                }
            }//foreach
            foreach (string key in del_key)
            {
                user_key_.Remove(authentication_pool_[key].user_name_);
                authentication_pool_.Remove(key);
            }//foreach

            check_time_ = curTime;
        }//if

        // The key is a digest of the user name, the time and Config.Login_Key, so the same user in
        // the same second gets the same key.
        string keyStr = string.Format(Config.Login_Sign, user_name, curTime, Config.Login_Key);
        string retKey = ClassLibrary.Global.HashToMD5Hex(keyStr);

        authentication_pool_[retKey] = new KeyData(curTime, user_name);
        user_key_[user_name] = retKey;
        return retKey;
    }

    [MethodImpl(MethodImplOptions.Synchronized)]
    public static bool checkKey(string key)
    {
        if (authentication_pool_.ContainsKey(key))
        {
            bool alive = getTime() - authentication_pool_[key].time_ <= max_save_time;
            // The key is removed whether it is alive or expired, so each key is accepted at most
            // once.
            user_key_.Remove(authentication_pool_[key].user_name_);
            authentication_pool_.Remove(key);
            return alive;
        }
        return false;
    }

    public static uint getTime()
    {
        // The epoch is converted to local time and subtracted from the local now, giving whole
        // seconds rounded half away from zero.
        DateTime dt = TimeZone.CurrentTimeZone.ToLocalTime(new DateTime(1970, 1, 1, 0, 0, 0, 0));
        DateTime result = DateTime.Now;
        TimeSpan span = result - dt;
        return (uint)Math.Round(span.TotalSeconds, MidpointRounding.AwayFromZero);
    }

    private struct KeyData
    {
        public KeyData(uint time, string user_name)
        {
            time_ = time;
            user_name_ = user_name;
        }
        public uint time_;
        public string user_name_;
    };

    private static Dictionary<string,KeyData> authentication_pool_ = new Dictionary<string, KeyData>();

    private static Dictionary<string, string> user_key_ = new Dictionary<string, string>();

    private static uint check_time_ = 0; //用于记录上次检查使用key的时间
    private const int start_check_size = 10000;//字典里有超过10000条记录时检查并清除过期key
    private const int max_save_time = 900; //key的存活时间
    private const int check_space = 300;//2次检验的时间间隔，如果时间间隔过小，且字典数量大于10000，可能导致特殊情况下，原本应该过期的数据由于未删除而导致过多内存占用
}
