// Stand-in for Unity's UXML assets, data binding and converter groups (UnityEngine.UIElements.VisualTreeAsset,
// Binding, DataBinding, ConverterGroups) and Unity.Properties' CreateProperty: UXML text parsed with System.Xml.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml;
using System.Xml.Linq;

namespace Unity.Properties
{
    /// <summary>Marks a property that bindings may read (Unity's property bags skip unmarked properties).</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field)]
    public sealed partial class CreatePropertyAttribute : Attribute { }
}

namespace UnityEngine.UIElements
{
    public enum BindingMode { TwoWay, ToSource, ToTarget, ToTargetOnce }

    public partial class BindablePropertyChangedEventArgs : EventArgs
    {
        public BindablePropertyChangedEventArgs(string propertyName) { this.propertyName = propertyName; }
        public string propertyName { get; }
    }

    public partial interface INotifyBindablePropertyChanged
    {
        event EventHandler<BindablePropertyChangedEventArgs> propertyChanged;
    }

    /// <summary>A binding on an element's property; the UI step updates it against the element's data source.</summary>
    public abstract partial class Binding
    {
        internal abstract void Update(VisualElement element, string property, object source, bool relocalize);

        /// <summary>Reads a dotted path: public fields, or public properties marked [CreateProperty].</summary>
        internal static bool TryRead(object source, string path, out object value)
        {
            value = source;
            foreach (string part in (path ?? "").Split('.', StringSplitOptions.RemoveEmptyEntries))
            {
                if (value == null) return false;
                Type type = value.GetType();
                if (type.GetProperty(part, BindingFlags.Public | BindingFlags.Instance) is { } p && Attribute.IsDefined(p, typeof(Unity.Properties.CreatePropertyAttribute)))
                    value = p.GetValue(value);
                else if (type.GetField(part, BindingFlags.Public | BindingFlags.Instance) is { } f)
                    value = f.GetValue(value);
                else return false;
            }
            return true;
        }

        /// <summary>Follows a source's change notifications; Changed says whether the named property changed.</summary>
        internal sealed class Watch
        {
            object _source;
            string _head;
            bool _dirty = true;

            public bool Update(object source, string path)
            {
                _head = (path ?? "").Split('.')[0];
                if (!ReferenceEquals(source, _source))
                {
                    if (_source is INotifyBindablePropertyChanged a) a.propertyChanged -= OnBindable;
                    else if (_source is INotifyPropertyChanged b) b.PropertyChanged -= OnChanged;
                    _source = source;
                    if (source is INotifyBindablePropertyChanged c) c.propertyChanged += OnBindable;
                    else if (source is INotifyPropertyChanged d) d.PropertyChanged += OnChanged;
                    _dirty = true;
                }
                bool dirty = _dirty;
                _dirty = false;
                return dirty;
            }

            void OnBindable(object sender, BindablePropertyChangedEventArgs e) => Mark(e.propertyName);
            void OnChanged(object sender, PropertyChangedEventArgs e) => Mark(e.PropertyName);
            void Mark(string name) { if (string.IsNullOrEmpty(name) || name == _head) _dirty = true; }
        }
    }

    /// <summary>Copies the source's property at <see cref="dataSourcePath"/>, through the named converter groups, to the element.</summary>
    public partial class DataBinding : Binding
    {
        readonly Watch _watch = new();
        bool _done;
        public string dataSourcePath { get; set; }
        public BindingMode bindingMode { get; set; } = BindingMode.TwoWay;
        /// <summary>Converter group ids, comma or semicolon separated, applied in order.</summary>
        public string sourceToUiConverters { get; set; }

        internal override void Update(VisualElement element, string property, object source, bool relocalize)
        {
            // Data flows only from source to element here: TwoWay acts as ToTarget and ToSource
            // does nothing, unlike Unity, where TwoWay and ToSource also write the element's
            // changes back to the data source.
            if (bindingMode == BindingMode.ToSource) return;
            bool changed = _watch.Update(source, dataSourcePath) || relocalize;
            if (source == null || !changed || _done && bindingMode == BindingMode.ToTargetOnce) return;
            if (!TryRead(source, dataSourcePath, out object value))
            {
                Stubs.Panels.Problem($"binding {property} of '{element.name}': {source.GetType().Name} has no bindable '{dataSourcePath}'");
                return;
            }
            object target = element;
            string member = property;
            if (property.StartsWith("style.", StringComparison.Ordinal)) { target = element.style; member = property.Substring(6); }
            PropertyInfo p = target.GetType().GetProperty(member, BindingFlags.Public | BindingFlags.Instance);
            if (p == null || !p.CanWrite) { Stubs.Panels.Problem($"binding: {element.GetType().Name} has no property '{property}'"); return; }
            foreach (string id in (sourceToUiConverters ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                if (!ConverterGroups.TryGetConverterGroup(id, out ConverterGroup group) || !group.TryConvert(value, p.PropertyType, out value))
                {
                    Stubs.Panels.Problem($"binding {property} of '{element.name}': converter group '{id}' can't convert {value?.GetType().Name ?? "null"}");
                    return;
                }
            }
            if (!TryAssign(value, p.PropertyType, out object assigned))
            {
                Stubs.Panels.Problem($"binding {property} of '{element.name}': can't assign {value?.GetType().Name ?? "null"} to {p.PropertyType.Name}");
                return;
            }
            p.SetValue(target, assigned);
            _done = true;
        }

        static bool TryAssign(object value, Type type, out object result)
        {
            result = value;
            if (value == null ? !type.IsValueType : type.IsInstanceOfType(value)) return true;
            if (type == typeof(string)) { result = Convert.ToString(value, CultureInfo.CurrentCulture); return true; }
            if (value == null) return false;
            MethodInfo op = type.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == "op_Implicit" && m.ReturnType == type && m.GetParameters()[0].ParameterType.IsInstanceOfType(value));
            if (op != null) { result = op.Invoke(null, new[] { value }); return true; }
            try { result = Convert.ChangeType(value, type, CultureInfo.InvariantCulture); return true; }
            catch (Exception) { return false; }
        }
    }

    /// <summary>A named set of typed converters.</summary>
    public partial class ConverterGroup
    {
        readonly List<(Type From, Type To, Func<object, object> Convert)> _converters = new();
        public ConverterGroup(string id, string displayName = null, string description = null) { this.id = id; this.displayName = displayName; this.description = description; }
        public string id { get; }
        public string displayName { get; }
        public string description { get; }

        public void AddConverter<TSource, TDestination>(Func<TSource, TDestination> converter) =>
            _converters.Add((typeof(TSource), typeof(TDestination), v => converter((TSource)v)));

        internal bool TryConvert(object value, Type target, out object result)
        {
            var usable = _converters.Where(c => value == null ? !c.From.IsValueType : c.From.IsInstanceOfType(value)).ToList();
            var pick = usable.FirstOrDefault(c => target.IsAssignableFrom(c.To));
            if (pick.Convert == null && usable.Count > 0) pick = usable[0];
            result = pick.Convert?.Invoke(value);
            return pick.Convert != null;
        }
    }

    public static partial class ConverterGroups
    {
        static readonly Dictionary<string, ConverterGroup> Groups = new();
        public static void RegisterConverterGroup(ConverterGroup converterGroup) => Groups[converterGroup.id] = converterGroup;
        public static bool TryGetConverterGroup(string groupId, out ConverterGroup converterGroup) => Groups.TryGetValue(groupId, out converterGroup);
    }

    /// <summary>
    /// A UXML document. Tags: any namespace prefix or dotted name, matched on the last part (ui:Label,
    /// UitkForKsp2.Controls.Selector). Attributes set the element's public member of that name in camelCase
    /// (low-value → lowValue), plus name, class, style, picking-mode, enabled, tooltip; "value" goes last.
    /// A child &lt;Bindings&gt; holds DataBinding (property, data-source-path, binding-mode,
    /// source-to-ui-converters) and CommandBinding (command or data-source-path) elements.
    /// </summary>
    public partial class VisualTreeAsset : ScriptableObject
    {
        static readonly Dictionary<string, Func<VisualElement>> Tags = new()
        {
            ["VisualElement"] = () => new VisualElement(), ["TemplateContainer"] = () => new TemplateContainer(),
            ["Label"] = () => new Label(), ["Button"] = () => new Button(), ["Toggle"] = () => new Toggle(),
            ["Slider"] = () => new Slider(), ["TextField"] = () => new TextField(), ["FloatField"] = () => new FloatField(),
            ["ScrollView"] = () => new ScrollView(), ["ListView"] = () => new ListView(),
            ["Selector"] = () => new UitkForKsp2.Controls.Selector(), ["ColorPicker"] = () => new UitkForKsp2.Controls.ColorPicker(),
            ["AppShell"] = () => new UitkForKsp2.Controls.AppShell(), ["Tooltip"] = () => new UitkForKsp2.Controls.Tooltip(),
        };

        XElement _root;

        /// <summary>Parses UXML text; a malformed document or an unknown tag throws FormatException.</summary>
        public static VisualTreeAsset FromUxml(string text)
        {
            XElement root;
            try { root = XDocument.Parse(text, LoadOptions.SetLineInfo).Root; }
            catch (XmlException e) { throw new FormatException("UXML: " + e.Message, e); }
            var asset = new VisualTreeAsset { _root = root };
            asset.Instantiate();
            return asset;
        }

        public TemplateContainer Instantiate()
        {
            var container = new TemplateContainer();
            CloneTree(container);
            return container;
        }

        public void CloneTree(VisualElement target)
        {
            // Style children are dropped, both here and in Build, so a UXML Style element adds no
            // style sheet in this stub, unlike Unity, which applies it.
            foreach (XElement x in _root.Elements())
                if (Tag(x) is not ("Style" or "Bindings")) target.Add(Build(x));
        }

        static string Tag(XElement x) => x.Name.LocalName.Split('.').Last();

        static VisualElement Build(XElement x)
        {
            if (!Tags.TryGetValue(Tag(x), out var make))
                throw new FormatException($"UXML line {((IXmlLineInfo)x).LineNumber}: unknown element <{x.Name.LocalName}>");
            VisualElement e = make();
            foreach (XAttribute a in x.Attributes().Where(a => !a.IsNamespaceDeclaration).OrderBy(a => a.Name.LocalName == "value"))
                Apply(e, a.Name.LocalName, a.Value, x);
            foreach (XElement child in x.Elements())
            {
                if (Tag(child) == "Bindings")
                    foreach (XElement b in child.Elements()) e.SetBinding(Attr(b, "property") ?? "", MakeBinding(b));
                else if (Tag(child) != "Style")
                    e.Add(Build(child));
            }
            return e;
        }

        static string Attr(XElement x, string name) => x.Attribute(name)?.Value;

        static Binding MakeBinding(XElement b) => Tag(b) switch
        {
            "DataBinding" => new DataBinding
            {
                dataSourcePath = Attr(b, "data-source-path"),
                bindingMode = Enum.Parse<BindingMode>(Attr(b, "binding-mode") ?? "TwoWay", true),
                sourceToUiConverters = Attr(b, "source-to-ui-converters"),
            },
            "CommandBinding" => new UitkForKsp2.MVVM.Bindings.CommandBinding { command = Attr(b, "command") ?? Attr(b, "data-source-path") },
            _ => throw new FormatException($"UXML line {((IXmlLineInfo)b).LineNumber}: unknown binding <{b.Name.LocalName}>"),
        };

        static void Apply(VisualElement e, string attribute, string text, XElement x)
        {
            switch (attribute)
            {
                case "class":
                    foreach (string c in text.Split(' ', StringSplitOptions.RemoveEmptyEntries)) e.AddToClassList(c);
                    return;
                case "style":
                    foreach (string rule in text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                    {
                        int colon = rule.IndexOf(':');
                        if (colon > 0) SetMember(e.style, rule.Substring(0, colon).Trim(), rule.Substring(colon + 1).Trim(), x);
                    }
                    return;
                case "enabled":
                    e.SetEnabled(bool.Parse(text));
                    return;
            }
            SetMember(e, attribute, text, x);
        }

        /// <summary>Sets the public member named like the kebab-case attribute; unknown attributes are ignored, as Unity does.</summary>
        static void SetMember(object target, string attribute, string text, XElement x)
        {
            string[] parts = attribute.Split('-');
            string camel = parts[0] + string.Concat(parts.Skip(1).Select(p => p.Length > 0 ? char.ToUpperInvariant(p[0]) + p.Substring(1) : ""));
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance;
            PropertyInfo p = target.GetType().GetProperty(camel, flags)
                ?? target.GetType().GetProperties(flags).FirstOrDefault(q => string.Equals(q.Name, camel, StringComparison.OrdinalIgnoreCase));
            if (p == null || !p.CanWrite) return;
            try { p.SetValue(target, Parse(text, p.PropertyType)); }
            catch (Exception err) when (err is FormatException or ArgumentException or OverflowException)
            {
                throw new FormatException($"UXML line {((IXmlLineInfo)x).LineNumber}: bad {attribute}=\"{text}\"", err);
            }
        }

        internal static object Parse(string text, Type type)
        {
            var inv = CultureInfo.InvariantCulture;
            if (type == typeof(string)) return text;
            if (type == typeof(float)) return float.Parse(text.Replace("px", ""), inv);
            if (type == typeof(int)) return int.Parse(text, inv);
            if (type == typeof(long)) return long.Parse(text, inv);
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(Color)) return ParseColor(text);
            if (type.IsEnum) return Enum.Parse(type, text.Replace("-", ""), true);
            if (type == typeof(StyleFloat)) return new StyleFloat(float.Parse(text, inv));
            if (type == typeof(StyleColor)) return new StyleColor(ParseColor(text));
            if (type == typeof(StyleLength))
                return text == "auto" ? new StyleLength(StyleKeyword.Auto)
                    : text.EndsWith('%') ? new StyleLength(Length.Percent(float.Parse(text.TrimEnd('%'), inv)))
                    : new StyleLength(float.Parse(text.Replace("px", ""), inv));
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(StyleEnum<>))
                return Activator.CreateInstance(type, Parse(text, type.GetGenericArguments()[0]));
            throw new ArgumentException("unsupported type " + type.Name);
        }

        /// <summary>#RGB, #RRGGBB, #RRGGBBAA, rgb(r,g,b) or rgba(r,g,b,a).</summary>
        internal static Color ParseColor(string text)
        {
            text = text.Trim();
            if (text.StartsWith('#'))
            {
                string h = text.Substring(1);
                if (h.Length == 3) h = string.Concat(h.Select(c => new string(c, 2)));
                if (h.Length != 6 && h.Length != 8) throw new FormatException("bad colour " + text);
                float At(int i) => Convert.ToInt32(h.Substring(i, 2), 16) / 255f;
                return new Color(At(0), At(2), At(4), h.Length == 8 ? At(6) : 1f);
            }
            if (text.StartsWith("rgb", StringComparison.OrdinalIgnoreCase))
            {
                float[] n = text.Substring(text.IndexOf('(') + 1).TrimEnd(')').Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                return new Color(n[0] / 255f, n[1] / 255f, n[2] / 255f, n.Length > 3 ? n[3] : 1f);
            }
            // USS colour keywords such as red, which Unity accepts, throw FormatException in this
            // stub.
            throw new FormatException("bad colour " + text);
        }
    }
}
