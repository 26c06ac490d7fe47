// Part of the Android platform stand-in: the app's resources as the device would hold them. The app assembly
// embeds Resources/** with logical names "Resources/<subdir>/<file>" and Properties/AndroidManifest.xml; its
// generated class (a type named "Resource" with a nested "Layout") maps names to const int ids. This class finds
// that type by reflection, maps ids and names both ways, opens the XML files and reads values/*.xml
// (strings, colors, dimens, integers, bools).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml.Linq;

namespace Android.Content.Res
{
    public static class AppResources
    {
        private static readonly object gate = new object();
        private static Type resourceType;
        private static Assembly appAssembly;
        private static readonly Dictionary<string, Dictionary<int, string>> namesById = new Dictionary<string, Dictionary<int, string>>();
        private static readonly Dictionary<string, Dictionary<string, int>> idsByName = new Dictionary<string, Dictionary<string, int>>();
        private static Dictionary<string, Dictionary<string, string>> values;

        /// <summary>Host may set the app assembly explicitly; otherwise it is found among the loaded assemblies.</summary>
        public static Assembly AppAssembly
        {
            get
            {
                Find();
                return appAssembly;
            }
            set
            {
                lock (gate)
                {
                    appAssembly = value;
                    resourceType = null;
                    namesById.Clear();
                    idsByName.Clear();
                    values = null;
                    foreach (var t in SafeTypes(value))
                    {
                        if (IsResourceType(t))
                        {
                            resourceType = t;
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>The app's generated Resource class (null when none is loaded).</summary>
        public static Type ResourceType
        {
            get
            {
                Find();
                return resourceType;
            }
        }

        private static bool IsResourceType(Type t)
        {
            return t.Name == "Resource" && t.Namespace != "Android" && t.GetNestedType("Layout") != null;
        }

        private static IEnumerable<Type> SafeTypes(Assembly a)
        {
            if (a == null)
            {
                return new Type[0];
            }
            try
            {
                return a.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                var list = new List<Type>();
                foreach (var t in e.Types)
                {
                    if (t != null)
                    {
                        list.Add(t);
                    }
                }
                return list;
            }
        }

        private static void Find()
        {
            if (resourceType != null)
            {
                return;
            }
            lock (gate)
            {
                if (resourceType != null)
                {
                    return;
                }
                if (Search(AppDomain.CurrentDomain.GetAssemblies()))
                {
                    return;
                }
                // Not loaded yet: load the program's own assemblies from its folder and look again.
                var loaded = new List<Assembly>();
                foreach (var path in Directory.GetFiles(AppContext.BaseDirectory, "*.dll"))
                {
                    string n = Path.GetFileNameWithoutExtension(path);
                    if (Skip(n))
                    {
                        continue;
                    }
                    try
                    {
                        loaded.Add(Assembly.Load(AssemblyName.GetAssemblyName(path)));
                    }
                    catch (Exception)
                    {
                    }
                }
                Search(loaded.ToArray());
            }
        }

        private static bool Skip(string assemblyName)
        {
            return assemblyName.StartsWith("System", StringComparison.Ordinal) || assemblyName.StartsWith("Microsoft", StringComparison.Ordinal)
                || assemblyName.StartsWith("xunit", StringComparison.OrdinalIgnoreCase) || assemblyName.StartsWith("netstandard", StringComparison.Ordinal)
                || assemblyName == "mscorlib";
        }

        private static bool Search(Assembly[] assemblies)
        {
            foreach (var a in assemblies)
            {
                if (a.IsDynamic || Skip(a.GetName().Name))
                {
                    continue;
                }
                foreach (var t in SafeTypes(a))
                {
                    if (IsResourceType(t))
                    {
                        resourceType = t;
                        appAssembly ??= a;
                        return true;
                    }
                }
            }
            return false;
        }

        private static string KindTypeName(string kind)
        {
            switch (kind)
            {
                case "dimen": return "Dimension";
                case "attr": return "Attribute";
                case "anim": return "Animation";
                case "bool": return "Boolean";
                default: return char.ToUpperInvariant(kind[0]) + kind.Substring(1);
            }
        }

        private static void Index(string kind)
        {
            if (namesById.ContainsKey(kind))
            {
                return;
            }
            var byId = new Dictionary<int, string>();
            var byName = new Dictionary<string, int>();
            var nested = ResourceType?.GetNestedType(KindTypeName(kind));
            if (nested != null)
            {
                foreach (var f in nested.GetFields(BindingFlags.Public | BindingFlags.Static))
                {
                    if (f.FieldType == typeof(int))
                    {
                        int id = (int)f.GetValue(null);
                        byId.TryAdd(id, f.Name);
                        byName[f.Name] = id;
                    }
                }
            }
            if (ResourceType != null)
            {
                namesById[kind] = byId;
                idsByName[kind] = byName;
            }
        }

        /// <summary>The resource name of an id of a kind ("layout", "id", "menu", "drawable", "color", "string", ...), or null.</summary>
        public static string NameOf(string kind, int id)
        {
            lock (gate)
            {
                Index(kind);
                return namesById.TryGetValue(kind, out var map) && map.TryGetValue(id, out var n) ? n : null;
            }
        }

        /// <summary>The id of a named resource of a kind, or 0. Xamarin field names replace '.' by '_'.</summary>
        public static int IdOf(string kind, string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return 0;
            }
            lock (gate)
            {
                Index(kind);
                if (!idsByName.TryGetValue(kind, out var map))
                {
                    return 0;
                }
                if (map.TryGetValue(name, out int id) || map.TryGetValue(name.Replace('.', '_'), out id))
                {
                    return id;
                }
                return 0;
            }
        }

        /// <summary>Opens an embedded file of the app by logical name (e.g. "Resources/layout/main.xml"), or null.</summary>
        public static Stream OpenAsset(string logicalName)
        {
            var a = AppAssembly;
            var s = a?.GetManifestResourceStream(logicalName);
            if (s != null)
            {
                return s;
            }
            if (a != null)
            {
                foreach (var n in a.GetManifestResourceNames())
                {
                    if (string.Equals(n, logicalName, StringComparison.OrdinalIgnoreCase))
                    {
                        return a.GetManifestResourceStream(n);
                    }
                }
            }
            return null;
        }

        /// <summary>Loads Resources/&lt;subdir&gt;/&lt;name&gt;.xml, or null.</summary>
        public static XDocument LoadXml(string subdir, string name)
        {
            using (var s = OpenAsset("Resources/" + subdir + "/" + name + ".xml"))
            {
                return s == null ? null : XDocument.Load(s, LoadOptions.SetLineInfo);
            }
        }

        /// <summary>Loads the XML file of a resource id of a kind ("layout", "menu", "xml"), or null.</summary>
        public static XDocument LoadXml(string kind, int id)
        {
            string name = NameOf(kind, id);
            return name == null ? null : LoadXml(kind, name);
        }

        private static Dictionary<string, Dictionary<string, string>> Values
        {
            get
            {
                lock (gate)
                {
                    if (values != null)
                    {
                        return values;
                    }
                    var a = AppAssembly;
                    if (a == null)
                    {
                        return new Dictionary<string, Dictionary<string, string>>();
                    }
                    values = new Dictionary<string, Dictionary<string, string>>();
                    foreach (var n in a.GetManifestResourceNames())
                    {
                        // Only the unqualified values folder is read, so values-land, values-de
                        // and other qualified folders never take part, unlike Android, which picks
                        // the folder that best matches the device configuration.
                        if (!n.StartsWith("Resources/values/", StringComparison.Ordinal) || !n.EndsWith(".xml", StringComparison.Ordinal))
                        {
                            continue;
                        }
                        XDocument doc;
                        using (var s = a.GetManifestResourceStream(n))
                        {
                            doc = XDocument.Load(s);
                        }
                        foreach (var e in doc.Root.Elements())
                        {
                            string kind = e.Name.LocalName;
                            if (kind == "item")
                            {
                                kind = (string)e.Attribute("type") ?? "item";
                            }
                            string name = (string)e.Attribute("name");
                            if (name == null)
                            {
                                continue;
                            }
                            if (!values.TryGetValue(kind, out var map))
                            {
                                values[kind] = map = new Dictionary<string, string>();
                            }
                            // An entry of the same kind and name in a later file silently replaces
                            // the earlier one, where the Android build rejects duplicate
                            // resources.
                            map[name] = kind == "string" ? UnescapeString(e) : e.Value.Trim();
                        }
                    }
                    return values;
                }
            }
        }

        private static string UnescapeString(XElement e)
        {
            string v = e.Value;
            if (v.Length >= 2 && v[0] == '"' && v[v.Length - 1] == '"')
            {
                v = v.Substring(1, v.Length - 2);
            }
            // Only the surrounding quotes and these five escapes are handled; Android's resource
            // compiler also collapses runs of whitespace outside quotes and decodes backslash-u
            // escapes, which stay as written here.
            return v.Replace("\\'", "'").Replace("\\\"", "\"").Replace("\\n", "\n").Replace("\\t", "\t").Replace("\\@", "@");
        }

        /// <summary>The raw value of values/*.xml entry of a kind ("string", "color", "dimen", "integer", "bool"), or null.</summary>
        public static string Value(string kind, string name)
        {
            return name != null && Values.TryGetValue(kind, out var map) && map.TryGetValue(name, out var v) ? v : null;
        }

        /// <summary>Resolves "@kind/name" references inside values (once per level).</summary>
        public static string Resolve(string kind, string raw)
        {
            for (int i = 0; i < 10 && raw != null && raw.StartsWith("@", StringComparison.Ordinal); i++)
            {
                string r = raw.Substring(1);
                // Framework references such as @android:color/... are returned unresolved, while
                // Android resolves them from its own resources; ParseColor knows only three of
                // them.
                if (r.StartsWith("android:", StringComparison.Ordinal))
                {
                    return raw;
                }
                int slash = r.IndexOf('/');
                if (slash < 0)
                {
                    return raw;
                }
                string k = r.Substring(0, slash).TrimStart('+');
                raw = Value(k == "dimen" ? "dimen" : k, r.Substring(slash + 1));
            }
            return raw;
        }

        /// <summary>Parses "#RGB", "#ARGB", "#RRGGBB", "#AARRGGBB" or "@color/x", "@android:color/x" to ARGB.</summary>
        public static int ParseColor(string raw, int fallback)
        {
            raw = Resolve("color", raw);
            if (raw == null)
            {
                return fallback;
            }
            switch (raw)
            {
                case "@android:color/transparent": return 0;
                case "@android:color/black": return unchecked((int)0xFF000000);
                case "@android:color/white": return unchecked((int)0xFFFFFFFF);
            }
            if (!raw.StartsWith("#", StringComparison.Ordinal))
            {
                return fallback;
            }
            string h = raw.Substring(1);
            if (h.Length == 3 || h.Length == 4)
            {
                var sb = new System.Text.StringBuilder();
                foreach (var c in h)
                {
                    sb.Append(c).Append(c);
                }
                h = sb.ToString();
            }
            if (h.Length == 6)
            {
                h = "FF" + h;
            }
            return uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v) ? unchecked((int)v) : fallback;
        }

        /// <summary>Parses a dimension ("16dp", "14sp", "3px", "@dimen/x") to pixels of the stand-in screen.</summary>
        public static float ParseDimension(string raw, float fallback)
        {
            raw = Resolve("dimen", raw);
            if (raw == null)
            {
                return fallback;
            }
            raw = raw.Trim();
            float density = new Android.Util.DisplayMetrics().Density;
            string[] units = { "dip", "dp", "sp", "px", "pt", "mm", "in" };
            foreach (var u in units)
            {
                if (raw.EndsWith(u, StringComparison.Ordinal) && float.TryParse(raw.Substring(0, raw.Length - u.Length), NumberStyles.Float, CultureInfo.InvariantCulture, out float n))
                {
                    switch (u)
                    {
                        case "px": return n;
                        // pt, mm and in are based on 160 times the density, where Android's
                        // TypedValue uses the screen's xdpi.
                        case "pt": return n * 160f * density / 72f;
                        case "mm": return n * 160f * density / 25.4f;
                        case "in": return n * 160f * density;
                        // dip, dp and sp all scale by density alone, so sp ignores the font scale,
                        // unlike Android, which scales sp by scaledDensity.
                        default: return n * density;
                    }
                }
            }
            return float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out float plain) ? plain : fallback;
        }
    }
}
