// Stand-in for Android.Views.LayoutInflater of the Android platform (Mono.Android): builds a view tree from the app's
// embedded layout XML (Resources/layout/<name>.xml, the name found through the app's Resource.Layout ids).
// Tag names: plain names are looked up in Android.Widget, Android.Views, Android.Webkit; dotted names match a View
// type of any loaded assembly by full name, case-insensitively, after mapping "com.google.android.material." to
// "Google.Android.Material." and "androidx." to "AndroidX.". Views are made with their (Context, IAttributeSet)
// constructor, else (Context). <include layout="@layout/x"/> and <merge> are supported. Common attributes (id,
// visibility, enabled, padding, background, tag, onClick) are applied by View's attribute constructor; the
// inflater also sets text, hint, checked and src where the view type has them.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;
using Android.Content;
using Android.Content.Res;
using Android.Runtime;
using Android.Util;

namespace Android.Views
{
    public class LayoutInflater : Java.Lang.Object
    {
        private static readonly XNamespace AndroidNs = "http://schemas.android.com/apk/res/android";
        private static readonly object typeGate = new object();
        private static Dictionary<string, Type> viewTypes;

        private readonly Context context;

        protected LayoutInflater(Context context)
        {
            this.context = context;
        }

        public Context Context => context;

        public static LayoutInflater From(Context context)
        {
            // Returns a new inflater on every call; Android instead returns the layout inflater
            // service held by the context.
            return new LayoutInflater(context);
        }

        public virtual LayoutInflater CloneInContext(Context newContext)
        {
            return new LayoutInflater(newContext);
        }

        public View Inflate(int resource, ViewGroup root)
        {
            return Inflate(resource, root, root != null);
        }

        public View Inflate(int resource, ViewGroup root, bool attachToRoot)
        {
            var doc = AppResources.LoadXml("layout", resource);
            if (doc == null)
            {
                // A missing layout gives an InflateException here, where Android's resource lookup
                // throws Resources.NotFoundException.
                throw new InflateException("Layout resource ID #0x" + resource.ToString("x") + " (" + (AppResources.NameOf("layout", resource) ?? "unknown") + ") not found");
            }
            return Inflate(doc.Root, root, attachToRoot);
        }

        private View Inflate(XElement element, ViewGroup root, bool attachToRoot)
        {
            if (element.Name.LocalName == "merge")
            {
                if (root == null || !attachToRoot)
                {
                    throw new InflateException("<merge /> can be used only with a valid ViewGroup root and attachToRoot=true");
                }
                InflateChildren(element, root);
                return root;
            }
            var attrs = Attributes(element);
            var view = CreateView(element, attrs);
            ViewGroup.LayoutParams lp = null;
            if (root != null)
            {
                lp = root.GenerateLayoutParams(attrs);
                if (!attachToRoot)
                {
                    view.LayoutParameters = lp;
                }
            }
            else
            {
                // With no root the view still gets MarginLayoutParams built from its attributes,
                // whereas Android leaves the layout params of a root-less inflated view unset.
                view.LayoutParameters = new ViewGroup.MarginLayoutParams(context, attrs);
            }
            if (view is ViewGroup group)
            {
                InflateChildren(element, group);
            }
            view.FinishInflate();
            if (root != null && attachToRoot)
            {
                root.AddView(view, lp);
                return root;
            }
            return view;
        }

        private void InflateChildren(XElement parentElement, ViewGroup parent)
        {
            foreach (var child in parentElement.Elements())
            {
                string name = child.Name.LocalName;
                if (name == "requestFocus")
                {
                    parent.RequestFocus();
                    continue;
                }
                if (name == "include")
                {
                    Include(child, parent);
                    continue;
                }
                if (name == "merge")
                {
                    throw new InflateException("<merge /> must be the root element");
                }
                var attrs = Attributes(child);
                var view = CreateView(child, attrs);
                var lp = parent.GenerateLayoutParams(attrs);
                if (view is ViewGroup group)
                {
                    InflateChildren(child, group);
                }
                view.FinishInflate();
                parent.AddView(view, lp);
            }
        }

        private void Include(XElement include, ViewGroup parent)
        {
            string layout = (string)include.Attribute("layout");
            if (layout == null || !layout.StartsWith("@layout/", StringComparison.Ordinal))
            {
                // Only @layout/ references are accepted, while Android also resolves a theme
                // attribute (?attr/...) as the included layout.
                throw new InflateException("You must specify a valid layout reference. The layout ID " + layout + " is not valid.");
            }
            var doc = AppResources.LoadXml("layout", layout.Substring("@layout/".Length));
            if (doc == null)
            {
                throw new InflateException("Layout " + layout + " not found");
            }
            var root = doc.Root;
            if (root.Name.LocalName == "merge")
            {
                InflateChildren(root, parent);
                return;
            }
            var attrs = Attributes(root);
            var view = CreateView(root, attrs);
            // The <include>'s own android:id, visibility and layout_* attributes override the included root's.
            var includeAttrs = Attributes(include);
            ViewGroup.LayoutParams lp;
            if (includeAttrs.GetAttributeValue(null, "layout_width") != null && includeAttrs.GetAttributeValue(null, "layout_height") != null)
            {
                lp = parent.GenerateLayoutParams(includeAttrs);
            }
            else
            {
                lp = parent.GenerateLayoutParams(attrs);
            }
            string id = includeAttrs.GetAttributeValue(null, "id");
            if (id != null)
            {
                view.Id = ResolveId(id);
            }
            string visibility = includeAttrs.GetAttributeValue(null, "visibility");
            if (visibility != null)
            {
                view.Visibility = ParseVisibility(visibility);
            }
            if (view is ViewGroup group)
            {
                InflateChildren(root, group);
            }
            view.FinishInflate();
            parent.AddView(view, lp);
        }

        private static XmlAttributeSet Attributes(XElement element)
        {
            var set = new XmlAttributeSet { TagName = element.Name.LocalName };
            foreach (var a in element.Attributes())
            {
                if (a.IsNamespaceDeclaration)
                {
                    continue;
                }
                set.Add(a.Name.NamespaceName, a.Name.LocalName, a.Value);
            }
            return set;
        }

        private View CreateView(XElement element, XmlAttributeSet attrs)
        {
            string tag = element.Name.LocalName;
            if (tag == "view")
            {
                tag = (string)element.Attribute("class") ?? "View";
            }
            // No factory is consulted before the type lookup, unlike Android, which first offers
            // each tag to any Factory or Factory2 set on the inflater.
            var type = FindViewType(tag);
            if (type == null)
            {
                throw new InflateException("Binary XML file line #" + ((System.Xml.IXmlLineInfo)element).LineNumber + ": Error inflating class " + tag);
            }
            View view;
            try
            {
                var ctor = type.GetConstructor(new[] { typeof(Context), typeof(IAttributeSet) });
                if (ctor != null)
                {
                    view = (View)ctor.Invoke(new object[] { context, attrs });
                }
                else
                {
                    // The fallback to a (Context) constructor followed by ApplyXmlAttributes
                    // belongs to this stub; Android requires the (Context, AttributeSet)
                    // constructor and fails to inflate a class without it.
                    ctor = type.GetConstructor(new[] { typeof(Context) });
                    if (ctor == null)
                    {
                        throw new InflateException("Error inflating class " + tag + ": no (Context, IAttributeSet) or (Context) constructor");
                    }
                    view = (View)ctor.Invoke(new object[] { context });
                    view.ApplyXmlAttributes(attrs);
                }
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            ApplyContentAttributes(view, attrs);
            return view;
        }

        /// <summary>Sets text, hint, checked and image source where the view type has such members.</summary>
        private void ApplyContentAttributes(View view, IAttributeSet attrs)
        {
            // These values are pushed in by reflection after construction, and only onto a
            // writable property or SetImageResource method of the matching type; on Android each
            // view reads them from its attributes in its own constructor.
            var type = view.GetType();
            string text = attrs.GetAttributeValue(AndroidNs.NamespaceName, "text");
            if (text != null)
            {
                SetStringProperty(view, type, "Text", ResolveString(text));
            }
            string hint = attrs.GetAttributeValue(AndroidNs.NamespaceName, "hint") ?? attrs.GetAttributeValue(null, "hint");
            if (hint != null)
            {
                SetStringProperty(view, type, "Hint", ResolveString(hint));
            }
            string isChecked = attrs.GetAttributeValue(AndroidNs.NamespaceName, "checked");
            if (isChecked != null)
            {
                var p = type.GetProperty("Checked", BindingFlags.Public | BindingFlags.Instance);
                if (p != null && p.CanWrite && p.PropertyType == typeof(bool))
                {
                    p.SetValue(view, isChecked == "true");
                }
            }
            // android:animateLayoutChanges gives a view group its LayoutTransition, as on the device.
            if (view is ViewGroup && attrs.GetAttributeValue(AndroidNs.NamespaceName, "animateLayoutChanges") == "true")
            {
                view.LayoutTransition = new Android.Animation.LayoutTransition();
            }
            string src = attrs.GetAttributeValue(AndroidNs.NamespaceName, "src") ?? attrs.GetAttributeValue(null, "srcCompat");
            if (src != null && src.StartsWith("@", StringComparison.Ordinal))
            {
                int id = ResolveResource(src);
                var m = type.GetMethod("SetImageResource", new[] { typeof(int) });
                if (m != null && id != 0)
                {
                    m.Invoke(view, new object[] { id });
                }
            }
        }

        private static void SetStringProperty(View view, Type type, string name, string value)
        {
            PropertyInfo p = null;
            try
            {
                p = type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
            }
            catch (AmbiguousMatchException)
            {
                foreach (var candidate in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
                {
                    if (candidate.Name == name && candidate.PropertyType == typeof(string))
                    {
                        p = candidate;
                        break;
                    }
                }
            }
            if (p != null && p.CanWrite && p.PropertyType == typeof(string))
            {
                p.SetValue(view, value);
            }
        }

        internal static string ResolveString(string raw)
        {
            if (raw != null && raw.StartsWith("@string/", StringComparison.Ordinal))
            {
                return AppResources.Resolve("string", raw) ?? raw;
            }
            if (raw != null && raw.StartsWith("\\@", StringComparison.Ordinal))
            {
                return raw.Substring(1);
            }
            return raw;
        }

        internal static ViewStates ParseVisibility(string raw)
        {
            switch (raw)
            {
                case "gone": return ViewStates.Gone;
                case "invisible": return ViewStates.Invisible;
                default: return ViewStates.Visible;
            }
        }

        private static readonly Dictionary<string, int> generatedIds = new Dictionary<string, int>();

        /// <summary>Maps "@+id/x", "@id/x" (app's Resource.Id) and "@android:id/x" (Android.Resource.Id) to an id.</summary>
        internal static int ResolveId(string raw)
        {
            if (string.IsNullOrEmpty(raw))
            {
                return View.NoId;
            }
            if (raw.StartsWith("@android:id/", StringComparison.Ordinal) || raw.StartsWith("@+android:id/", StringComparison.Ordinal))
            {
                return FrameworkId(raw.Substring(raw.IndexOf('/') + 1));
            }
            int slash = raw.IndexOf('/');
            string name = slash >= 0 ? raw.Substring(slash + 1) : raw;
            int id = AppResources.IdOf("id", name);
            if (id != 0)
            {
                return id;
            }
            lock (generatedIds)
            {
                if (!generatedIds.TryGetValue(name, out id))
                {
                    // Names missing from the app's Resource.Id get ids made here, counting up by
                    // one in order of first use; on Android every @+id name has an id assigned at
                    // build time.
                    id = 0x7e000000 + generatedIds.Count + 1;
                    generatedIds[name] = id;
                }
                return id;
            }
        }

        private static int FrameworkId(string name)
        {
            string key = name.Replace("_", "");
            foreach (var f in typeof(Android.Resource.Id).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                if (string.Equals(f.Name, key, StringComparison.OrdinalIgnoreCase))
                {
                    return (int)f.GetValue(null);
                }
            }
            return View.NoId;
        }

        /// <summary>Maps "@drawable/x", "@mipmap/x", "@color/x", ... to the app's resource id (0 if unknown).</summary>
        internal static int ResolveResource(string raw)
        {
            if (raw == null || !raw.StartsWith("@", StringComparison.Ordinal))
            {
                return 0;
            }
            string r = raw.Substring(1).TrimStart('+');
            if (r.StartsWith("android:", StringComparison.Ordinal))
            {
                // Of the framework resources only android:color/transparent resolves, and every
                // other @android: reference gives 0, while Android resolves all of them.
                return r == "android:color/transparent" ? Android.Resource.Color.Transparent : 0;
            }
            int slash = r.IndexOf('/');
            return slash < 0 ? 0 : AppResources.IdOf(r.Substring(0, slash), r.Substring(slash + 1));
        }

        /// <summary>Finds the View type for a layout tag name (see the file comment).</summary>
        public static Type FindViewType(string tag)
        {
            if (tag.IndexOf('.') < 0)
            {
                var own = typeof(View).Assembly;
                foreach (var ns in new[] { "Android.Widget.", "Android.Views.", "Android.Webkit." })
                {
                    var t = own.GetType(ns + tag);
                    if (t != null && typeof(View).IsAssignableFrom(t))
                    {
                        return t;
                    }
                }
                tag = "android.widget." + tag;
            }
            string name = tag;
            if (name.StartsWith("com.google.android.material.", StringComparison.Ordinal))
            {
                name = "Google.Android.Material." + name.Substring("com.google.android.material.".Length);
            }
            else if (name.StartsWith("androidx.", StringComparison.Ordinal))
            {
                name = "AndroidX." + name.Substring("androidx.".Length);
            }
            // The lookup key is lowercased, so class names match case-insensitively, whereas
            // Android class loading is case-sensitive.
            name = name.Replace('$', '+').ToLowerInvariant();
            lock (typeGate)
            {
                if (viewTypes == null || !viewTypes.ContainsKey(name))
                {
                    viewTypes = ScanViewTypes();
                }
                return viewTypes.TryGetValue(name, out var type) ? type : null;
            }
        }

        private static Dictionary<string, Type> ScanViewTypes()
        {
            var map = new Dictionary<string, Type>();
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (a.IsDynamic)
                {
                    continue;
                }
                Type[] types;
                try
                {
                    types = a.GetTypes();
                }
                catch (ReflectionTypeLoadException e)
                {
                    types = Array.FindAll(e.Types, t => t != null);
                }
                foreach (var t in types)
                {
                    if (!t.IsAbstract && typeof(View).IsAssignableFrom(t) && t.FullName != null)
                    {
                        map.TryAdd(t.FullName.ToLowerInvariant(), t);
                    }
                }
            }
            return map;
        }

        public interface IFactory : IJavaObject
        {
            View OnCreateView(string name, Context context, IAttributeSet attrs);
        }
    }

    public class InflateException : Java.Lang.RuntimeException
    {
        public InflateException()
        {
        }

        public InflateException(string message) : base(message)
        {
        }
    }

    /// <summary>Reads layout attributes (android: or app: namespace) from an attribute set.</summary>
    internal static class LayoutAttributes
    {
        public static string Get(IAttributeSet attrs, string name)
        {
            return attrs?.GetAttributeValue(null, name);
        }

        public static int Dimension(IAttributeSet attrs, string name, int fallback)
        {
            string v = Get(attrs, name);
            if (v == null)
            {
                return fallback;
            }
            switch (v)
            {
                case "match_parent":
                case "fill_parent":
                    return ViewGroup.LayoutParams.MatchParent;
                case "wrap_content":
                    return ViewGroup.LayoutParams.WrapContent;
            }
            if (v.StartsWith("?", StringComparison.Ordinal))
            {
                // Any theme reference ending in actionBarSize gives a fixed 56dp and any other
                // theme reference the fallback, while Android resolves such references from the
                // current theme.
                return v.EndsWith("actionBarSize", StringComparison.Ordinal) ? (int)(56 * new DisplayMetrics().Density) : fallback;
            }
            return (int)AppResources.ParseDimension(v, fallback);
        }

        public static float Float(IAttributeSet attrs, string name, float fallback)
        {
            string v = Get(attrs, name);
            return v != null && float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : fallback;
        }

        public static bool Bool(IAttributeSet attrs, string name, bool fallback)
        {
            string v = Get(attrs, name);
            return v == null ? fallback : v == "true";
        }
    }
}
