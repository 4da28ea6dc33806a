// Stand-in for the game's world save: the world's own ZDOs written to and read from a plain text file.
// A block a ZDO: "zdo <prefab> <x> <y> <z>", then one "<type> <key> <value>" line a value.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

public static partial class StringExtensionMethods
{
    internal static readonly Dictionary<int, string> s_names = new Dictionary<int, string>();
}

public partial class ZDOMan
{
    internal uint m_firstSavedUid = 1;
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static string Key(int hash) => StringExtensionMethods.s_names.TryGetValue(hash, out string name) ? name : "#" + hash;
    static string F(float f) => f.ToString("R", Inv);
    static string Value(object v) => v switch
    {
        float f => F(f),
        Vector3 p => F(p.x) + " " + F(p.y) + " " + F(p.z),
        Quaternion q => F(q.x) + " " + F(q.y) + " " + F(q.z) + " " + F(q.w),
        ZDOID id => id.UserID + " " + id.ID,
        byte[] b => Convert.ToBase64String(b),
        IFormattable n => n.ToString(null, Inv),
        _ => v.ToString(),
    };

    // Writes every ZDO made after the world's own placed objects, players left out.
    internal void Save(string path)
    {
        var lines = new List<string>();
        foreach (ZDO zdo in m_all)
        {
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(zdo.m_prefab) : null;
            if (zdo.m_uid.ID < m_firstSavedUid || prefab == null || prefab.GetComponent<Player>()) continue;
            lines.Add("zdo " + prefab.name + " " + Value(zdo.m_position));
            foreach (var pair in zdo.m_values) lines.Add("  " + pair.Key.Item1.Name + " " + Key(pair.Key.Item2) + " " + Value(pair.Value));
        }
        File.WriteAllLines(path, lines);
    }

    internal void Load(string path)
    {
        ZDO zdo = null;
        foreach (string raw in File.ReadAllLines(path))
        {
            string[] w = raw.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (w.Length < 3 || w[0].StartsWith("#")) continue;
            float[] n = w.Skip(2).Select(s => float.TryParse(s, NumberStyles.Float, Inv, out float f) ? f : 0f).ToArray();
            if (w[0] == "zdo") { zdo = CreateNewZDO(new Vector3(n[0], n[1], n[2]), w[1].GetStableHashCode()); continue; }
            if (zdo == null) continue;
            int key = w[1].StartsWith("#") ? int.Parse(w[1].Substring(1), Inv) : w[1].GetStableHashCode();
            string text = string.Join(" ", w.Skip(2));
            switch (w[0])
            {
                case "Int32": zdo.Set(key, int.Parse(text, Inv)); break;
                case "Int64": zdo.Set(key, long.Parse(text, Inv)); break;
                case "Single": zdo.Set(key, n[0]); break;
                case "String": zdo.Set(key, text); break;
                case "Vector3": zdo.Set(key, new Vector3(n[0], n[1], n[2])); break;
                case "Quaternion": zdo.Set(key, new Quaternion(n[0], n[1], n[2], n[3])); break;
                case "ZDOID": zdo.Set(key, new ZDOID(long.Parse(w[2], Inv), uint.Parse(w[3], Inv))); break;
                case "Byte[]": zdo.Set(key, Convert.FromBase64String(text)); break;
            }
        }
    }
}
