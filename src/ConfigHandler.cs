/*
 * Reads a line-based key=value configuration file into a dictionary that maps each key to every
 * value given for it, and then looks values up again as single strings. The path overload resolves
 * and checks the file, then hands an open stream to the stream overload. That overload strips
 * comments and blank lines with CutLine, joins brace blocks that span several lines into one line,
 * splits each line at its first '=' with TrySplitKeyValue, and stores the pair with AddKeyValue.
 * The key overload searches the resulting dictionary case-insensitively through GetValue.
 */
using System;
using System.IO;
using System.Collections.Generic;

using SelvaBex;

internal static class ConfigHandler
{
    // 解析一个key值的字符串。
    // 建议用这个方法，因为有多值的情况出现了。
    // 字符串中，连续的重复的key返回的是多个字符串，用";"连接在一起。
    public static string ParseConfig(Dictionary<string, List<string>> kv, string key)
    {            
        // Delegates to GetValue, so a null dictionary gives an empty string, and a key stored with
        // the two values 80 and 8080 comes back as "80;8080".
        return GetValue(kv, key);
    }

    public static Dictionary<string, List<string>> ParseConfig(string path)
    {
        // The second check rejects whitespace-only paths; the first guards the Trim call against
        // null.
        if ((string.IsNullOrEmpty(path) == true) || (string.IsNullOrEmpty(path.Trim()) == true))
            throw new Exception("path is null");

        try
        {
            path = Path.GetFullPath(path);
        }
        catch
        {
            // A path that GetFullPath cannot resolve is only logged, and the unresolved text is
            // still passed to File.Exists below.
            Console.WriteLine("ConfigHandler.ParseConfig中，设用Path.GetFunllPath错，path是: {0}", path);
        }
        
        if (File.Exists(path) == false)
            throw new Exception("Can't found \"" + path + "\"");

        // The stream is closed once the stream overload returns its dictionary.
        using (FileStream fs = File.OpenRead(path))
        {
            return ConfigHandler.ParseConfig(fs);
        }            
    }

    public static Dictionary<string, List<string>> ParseConfig(FileStream fs)
    {
        if (fs == null)
            return null;

        // Rewinding makes a stream that was already read from be parsed from its first byte.
        fs.Seek(0, SeekOrigin.Begin);
        StreamReader reader = new StreamReader(fs);
        Dictionary<string, List<string>> kv = new Dictionary<string, List<string>>();

        // The loop below runs while lines remain or the line just read is non-empty, so the last
        // line is still parsed after EndOfStream has turned true.
        string strline = "";
        string strkey = "";
        string strvalue = "";

        // 读文件
        for (strline = reader.ReadLine(); ((reader.EndOfStream == false) || (string.IsNullOrEmpty(strline) == false)); strline = reader.ReadLine())
        {
            // 去除注释和前后空白字符
            strline = CutLine(strline);

            if (string.IsNullOrEmpty(strline) == true)
            {
                // continue still runs the loop's ReadLine step, so skipped lines advance the
                // reader.
                continue;
            }

            // update for " = {"
            strline = strline.Replace("=   {", "={");
            // Only one to three spaces between '=' and '{' are collapsed, so "a =    {" with four
            // spaces is read as an ordinary single-line entry with the value "{".
            strline = strline.Replace("=  {", "={");
            strline = strline.Replace("= {", "={");

            int equalIndex = strline.IndexOf("=");
            // A block starts when the first '{' comes right after the first '=' and the line does
            // not already end with '}'; "a={x}" therefore takes the single-line path and is stored
            // with its braces as "{x}".
            if (strline.IndexOf('{') != -1 && strline.IndexOf("{") == equalIndex + 1 && strline.EndsWith("}") == false)
            {
                string oldline = strline;
                strline = reader.ReadLine();

                // Following lines are cleaned and appended with one space until the joined text
                // ends with '}', so "a={", "x", "}" becomes "a={ x }". If the file ends first,
                // whatever was gathered is still split and stored.
                for (; string.IsNullOrEmpty(strline) == false || reader.EndOfStream == false; strline = reader.ReadLine())
                {
                    strline = ConfigHandler.CutLine(strline);
                    if (string.IsNullOrEmpty(strline) == true)
                    {
                        continue;
                    }

                    oldline = oldline + " " + strline;
                    if (oldline[oldline.Length - 1] == '}')
                    {
                        break;
                    }
                }

                // Resetting before each split matters because TrySplitKeyValue can assign the key
                // and then fail on the value.
                strkey = "";
                strvalue = "";

                if (ConfigHandler.TrySplitKeyValue(oldline, ref strkey, ref strvalue) == true)
                {
                    ConfigHandler.AddKeyValue(kv, strkey, strvalue);
                }
            }
            else
            {
                strkey = "";
                strvalue = "";

                if (ConfigHandler.TrySplitKeyValue(strline, ref strkey, ref strvalue) == true)
                {
                    ConfigHandler.AddKeyValue(kv, strkey, strvalue);
                }
            }
        }   // for-end

        return kv;
    }

    /// <summary>
    /// Compares lowercased keys, so lookup ignores case while the dictionary keeps keys in their
    /// original case; if a file holds both "Port" and "port", the first one enumerated with a
    /// non-empty list is returned.
    /// </summary>
    private static string GetValue(Dictionary<string, List<string>> kv, string key)
    {            
        if (kv == null)
            return "";
        
        // A null key throws here; only a null dictionary is handled.
        key = key.ToLower();

        // 查找key
        foreach (string tmpkey in kv.Keys)
        {
            string tmpLowKey = tmpkey.ToLower();
            if (tmpLowKey == key)
            {
                List<string> lstr = kv[tmpkey];
                if (lstr == null || lstr.Count < 1)
                {
                    continue;
                }

                if (lstr.Count == 1)
                    return lstr[0];
                                
                string [] strArr = lstr.ToArray();
                return string.Join(";", strArr);
            }
        }

        return "";
    }

    private static string CutLine(string strline)
    {
        // Null or empty input is returned unchanged, while whitespace-only input and whole-line
        // comments give null; callers test both cases with IsNullOrEmpty. Only tabs and spaces are
        // trimmed.
        if (string.IsNullOrEmpty(strline) == true)
            return strline;

        // 去除前后的空白字符
        strline = strline.Trim(new char[] { '\t', ' ' });

        // 如果是空白字符返回空
        if (string.IsNullOrEmpty(strline) == true)
            return null;

        // 如果是整行注释返回空
        if (strline[0] == '#')
            return null;

        // Only a leading "//" marks a comment; a "//" later in the line is kept.
        if (strline.StartsWith("//") == true)
            return null;

        // 去除注释和前后的空白字符
        int num = strline.IndexOf('#');
        // Index 0 was handled above. Text from the first '#' onward is dropped, so "port=80 # web"
        // becomes "port=80".
        if (num > 0)
        {
            strline = strline.Substring(0, num).Trim(new char[] { '\t', ' ' });
        }

        return strline;
    }

    /// <summary>
    /// Pairs with an empty key or value are ignored. Otherwise each occurrence of the same
    /// exact-case key is appended in file order, whether or not the repeats are adjacent.
    /// </summary>
    private static void AddKeyValue(Dictionary<string, List<string>> dict, string key, string value)
    {
        if ((string.IsNullOrEmpty(key) == true) || (string.IsNullOrEmpty(value) == true))
            return;

        // 不论key是否存在都添加
        if (dict.ContainsKey(key) == true)
        {
            dict[key].Add(value);
        }
        else
        {
            dict.Add(key, new List<string>());
            dict[key].Add(value);
        }
    }

    private static bool TrySplitKeyValue(string line, ref string key, ref string value)
    {
        if (string.IsNullOrEmpty(line) == true)
            return false;

        // Splits at the first '=', so "a=b=c" yields key "a" and value "b=c". An '=' at the start
        // or end leaves no key or no value and is rejected.
        int equalIndex = line.IndexOf('=');
        if ((equalIndex == -1) || (equalIndex == 0) || (equalIndex == line.Length - 1))
            return false;

        key = line.Substring(0, equalIndex);
        key = ConfigHandler.CutLine(key);
        if (string.IsNullOrEmpty(key) == true)
            return false;

        value = line.Substring(equalIndex + 1);
        // The value also goes through CutLine, so a value that itself starts with '#' or "//"
        // becomes null and the pair is rejected.
        value = ConfigHandler.CutLine(value);
        if (string.IsNullOrEmpty(value) == true)
            return false;

        return true;
    }
    
} // class-end
