// Stand-in for the engine's UI Toolkit (UnityEngine.UIElements) and Unity.Properties: the element
// tree, the controls and events the scripts use, UXML loading (ui:* elements by tag, with name,
// text, label and <Bindings><ui:DataBinding property=… data-source-path=… binding-mode=…
// source-to-ui-converters=…/>), and data bindings that copy the source's values to the elements
// each frame (to a nested path such as style.display too, through a converter group when one is
// named) and a user's changes of a two-way field back to the source.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Unity.Properties
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class CreatePropertyAttribute : Attribute { }

    public delegate TDestination TypeConverter<TSource, TDestination>(ref TSource value);
}

namespace UnityEngine.UIElements
{
    using Unity.Properties;

    public interface IEventHandler { }

    public abstract class EventBase
    {
        public IEventHandler target { get; set; }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new() { }

    public class ClickEvent : EventBase<ClickEvent> { }
    public class FocusInEvent : EventBase<FocusInEvent> { }

    public class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; set; }
        public T newValue { get; set; }
    }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public enum DisplayStyle { Flex, None }

    public struct StyleColor
    {
        public Color value;
        public StyleColor(Color color) => value = color;
        public static implicit operator StyleColor(Color color) => new StyleColor(color);
    }

    public struct Angle
    {
        public float value;
        public static Angle Degrees(float degrees) => new Angle { value = degrees };
    }

    public struct Rotate
    {
        public Angle angle;
        public Rotate(Angle angle) => this.angle = angle;
    }

    /// <summary>
    /// A class with plain values here (display is a DisplayStyle, rotate a Rotate); Unity's IStyle
    /// is an interface whose members are style wrappers such as StyleEnum that can also hold a
    /// keyword.
    /// </summary>
    public class IStyle
    {
        public Rotate rotate { get; set; }
        public DisplayStyle display { get; set; }
        public StyleColor color { get; set; }
    }

    public class VisualElement : IEventHandler
    {
        readonly List<VisualElement> m_Children = new List<VisualElement>();
        readonly HashSet<string> m_Classes = new HashSet<string>();
        readonly Dictionary<Type, List<Delegate>> m_Callbacks = new Dictionary<Type, List<Delegate>>();
        internal readonly List<DataBinding> m_Bindings = new List<DataBinding>();

        public string name { get; set; }
        public VisualElement parent { get; private set; }
        public IStyle style { get; } = new IStyle();
        public bool enabledSelf { get; set; } = true;
        public bool enabledInHierarchy => enabledSelf && (parent == null || parent.enabledInHierarchy);
        public object dataSource { get; set; }
        public virtual VisualElement contentContainer => this;

        public IEnumerable<VisualElement> Children() => contentContainer.m_Children;

        /// <summary>This element and all below it, depth first.</summary>
        public IEnumerable<VisualElement> Descendants() => new[] { this }.Concat(m_Children.SelectMany(c => c.Descendants()));

        public void Add(VisualElement child)
        {
            child.parent = contentContainer;
            contentContainer.m_Children.Add(child);
        }

        protected void AddToHierarchy(VisualElement child)
        {
            child.parent = this;
            m_Children.Add(child);
        }

        /// <summary>
        /// Children keep their parent reference here; Unity's Clear detaches them.
        /// </summary>
        public void Clear() => contentContainer.m_Children.Clear();

        public void AddToClassList(string className) => m_Classes.Add(className);
        public void RemoveFromClassList(string className) => m_Classes.Remove(className);
        public bool ClassListContains(string className) => m_Classes.Contains(className);
        public IEnumerable<string> GetClasses() => m_Classes;

        public VisualElement Q(string name = null, string className = null) => Q<VisualElement>(name, className);

        public T Q<T>(string name = null, string className = null) where T : VisualElement =>
            Descendants().OfType<T>().FirstOrDefault(e => (name == null || e.name == name) && (className == null || e.ClassListContains(className)));

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback) where TEventType : EventBase<TEventType>, new()
        {
            if (!m_Callbacks.TryGetValue(typeof(TEventType), out var list))
                m_Callbacks[typeof(TEventType)] = list = new List<Delegate>();
            list.Add(callback);
        }

        /// <summary>
        /// Calls only this element's own callbacks for the exact event type; Unity also sends the
        /// event down and back up through the element's parents.
        /// </summary>
        public void SendEvent(EventBase e)
        {
            e.target ??= this;
            if (m_Callbacks.TryGetValue(e.GetType(), out var list))
                foreach (var callback in list.ToList())
                    callback.DynamicInvoke(e);
        }

        /// <summary>The nearest data source set on this element or above it.</summary>
        internal object ResolveDataSource() => dataSource ?? parent?.ResolveDataSource();
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not VisualElement element)
                return false;
            element.RegisterCallback(callback);
            return true;
        }
    }

    public class TextElement : VisualElement
    {
        public virtual string text { get; set; }
    }

    public class Label : TextElement
    {
        public class SelectionState
        {
            public bool isSelectable { get; set; }
        }

        public SelectionState selection { get; } = new SelectionState();
    }

    public class Button : TextElement { }

    public class BaseField<T> : VisualElement, INotifyValueChanged<T>
    {
        T m_Value;

        public string label { get; set; }

        public virtual T value
        {
            get => m_Value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(m_Value, value))
                    return;
                var previous = m_Value;
                SetValueWithoutNotify(value);
                SendEvent(new ChangeEvent<T> { previousValue = previous, newValue = value, target = this });
            }
        }

        public virtual void SetValueWithoutNotify(T newValue) => m_Value = newValue;
    }

    public class TextField : BaseField<string>
    {
        public bool isReadOnly { get; set; }
        public string text => value;
    }

    /// <summary>text is what the field shows: the value, or what a user typed that is no number.</summary>
    public class IntegerField : BaseField<int>
    {
        string m_Text = "0";

        public string text
        {
            get => m_Text;
            set
            {
                m_Text = value;
                if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
                    this.value = number;
            }
        }

        public override void SetValueWithoutNotify(int newValue)
        {
            base.SetValueWithoutNotify(newValue);
            m_Text = newValue.ToString(CultureInfo.InvariantCulture);
        }
    }

    public class Toggle : BaseField<bool> { }

    public class DropdownField : BaseField<string>
    {
        public List<string> choices { get; set; } = new List<string>();

        public int index
        {
            get => choices.IndexOf(value);
            set => this.value = value >= 0 && value < choices.Count ? choices[value] : null;
        }
    }

    public class ProgressBar : BaseField<float>
    {
        public string title { get; set; }
    }

    /// <summary>
    /// Collapsing does not hide the content in this stub; Unity's Foldout hides its content when
    /// value is false.
    /// </summary>
    public class Foldout : VisualElement, INotifyValueChanged<bool>
    {
        readonly Label m_Label = new Label();
        readonly VisualElement m_Content = new VisualElement();
        bool m_Value = true;

        public Foldout()
        {
            AddToHierarchy(m_Label);
            AddToHierarchy(m_Content);
        }

        public override VisualElement contentContainer => m_Content;

        public string text { get => m_Label.text; set => m_Label.text = value; }

        public bool value
        {
            get => m_Value;
            set
            {
                if (m_Value == value)
                    return;
                m_Value = value;
                SendEvent(new ChangeEvent<bool> { previousValue = !value, newValue = value, target = this });
            }
        }

        public void SetValueWithoutNotify(bool newValue) => m_Value = newValue;
    }

    public class Scroller : VisualElement
    {
        public float value { get; set; }
        public float highValue { get; set; }
    }

    public class ScrollView : VisualElement
    {
        readonly VisualElement m_Content = new VisualElement();

        public ScrollView()
        {
            AddToHierarchy(verticalScroller);
            AddToHierarchy(m_Content);
        }

        public override VisualElement contentContainer => m_Content;
        public Scroller verticalScroller { get; } = new Scroller();
        public float mouseWheelScrollSize { get; set; }
    }

    public class ConverterGroup
    {
        internal readonly List<Delegate> m_Converters = new List<Delegate>();

        public ConverterGroup(string id) => this.id = id;

        public string id { get; }

        public void AddConverter<TSource, TDestination>(TypeConverter<TSource, TDestination> converter) => m_Converters.Add(converter);
    }

    public static class ConverterGroups
    {
        internal static readonly Dictionary<string, ConverterGroup> s_Groups = new Dictionary<string, ConverterGroup>();
        internal static readonly List<Delegate> s_Global = new List<Delegate>();

        public static void RegisterConverterGroup(ConverterGroup group) => s_Groups[group.id] = group;

        /// <summary>
        /// Stored only: UpdateElement looks only in the named group's converters, so a global
        /// converter is never applied here, unlike Unity.
        /// </summary>
        public static void RegisterGlobalConverter<TSource, TDestination>(TypeConverter<TSource, TDestination> converter) => s_Global.Add(converter);
    }

    public enum BindingMode { TwoWay, ToSource, ToTarget }

    /// <summary>Binds a property of an element to a member of the resolved data source.</summary>
    public class DataBinding
    {
        public string property;
        public string dataSourcePath;
        public BindingMode bindingMode = BindingMode.ToTarget;
        /// <summary>The id of a registered ConverterGroup that converts the source's value for the element.</summary>
        public string sourceToUiConverters;

        static MemberInfo Member(Type type, string name) =>
            (MemberInfo)type.GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            ?? type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        static object Get(MemberInfo member, object target) => member is PropertyInfo p ? p.GetValue(target) : ((FieldInfo)member).GetValue(target);

        static object Convert(object value, Type to)
        {
            if (to == typeof(string))
                return value?.ToString() ?? string.Empty;
            if (value == null || to.IsInstanceOfType(value))
                return value;
            return System.Convert.ChangeType(value, to, CultureInfo.InvariantCulture);
        }

        internal void UpdateElement(VisualElement element)
        {
            var source = element.ResolveDataSource();
            if (source == null || bindingMode == BindingMode.ToSource)
                return;
            var from = Member(source.GetType(), dataSourcePath);
            // A nested path such as style.display names a member of an object the element holds.
            object target = element;
            var path = property.Split('.');
            foreach (var part in path.SkipLast(1))
                target = target?.GetType().GetProperty(part)?.GetValue(target);
            var to = target?.GetType().GetProperty(path[^1]);
            if (from == null || to == null)
                return;
            var value = Get(from, source);
            if (value != null && sourceToUiConverters != null && ConverterGroups.s_Groups.TryGetValue(sourceToUiConverters, out var group))
            {
                var converterType = typeof(TypeConverter<,>).MakeGenericType(value.GetType(), to.PropertyType);
                var converter = group.m_Converters.FirstOrDefault(c => c.GetType() == converterType);
                if (converter != null)
                    value = converter.DynamicInvoke(value);
            }
            value = Convert(value, to.PropertyType);
            if (property == "value")
                element.GetType().GetMethod("SetValueWithoutNotify").Invoke(element, new[] { value });
            else if (to.CanWrite)
                to.SetValue(target, value);
        }

        internal void UpdateSource(VisualElement element, object newValue)
        {
            var source = element.ResolveDataSource();
            if (source == null || (bindingMode != BindingMode.TwoWay && bindingMode != BindingMode.ToSource))
                return;
            switch (Member(source.GetType(), dataSourcePath))
            {
                case FieldInfo field:
                    field.SetValue(source, Convert(newValue, field.FieldType));
                    break;
                case PropertyInfo property when property.CanWrite:
                    property.SetValue(source, Convert(newValue, property.PropertyType));
                    break;
            }
        }

        internal static void UpdateTree(VisualElement root)
        {
            foreach (var element in root.Descendants())
                foreach (var binding in element.m_Bindings)
                    binding.UpdateElement(element);
        }
    }

    public class VisualTreeAsset : ScriptableObject
    {
        XDocument m_Document;

        public static VisualTreeAsset Load(string uxmlPath)
        {
            var asset = CreateInstance<VisualTreeAsset>();
            asset.m_Document = XDocument.Load(uxmlPath);
            asset.name = System.IO.Path.GetFileNameWithoutExtension(uxmlPath);
            return asset;
        }

        public VisualElement CloneTree()
        {
            // A plain VisualElement named after the asset here; Unity's CloneTree returns a
            // TemplateContainer.
            var root = new VisualElement { name = name };
            foreach (var child in m_Document.Root.Elements())
                root.Add(Create(child));
            return root;
        }

        static VisualElement Create(XElement xml)
        {
            var type = typeof(VisualElement).Assembly.GetType("UnityEngine.UIElements." + xml.Name.LocalName)
                ?? throw new FormatException($"Unknown UXML element '{xml.Name.LocalName}'");
            var element = (VisualElement)Activator.CreateInstance(type);
            element.name = (string)xml.Attribute("name");
            foreach (var className in ((string)xml.Attribute("class") ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
                element.AddToClassList(className);
            // Only name, class and these three attributes are read; style and other UXML
            // attributes are ignored, where Unity applies them.
            foreach (var attribute in new[] { "text", "label", "title" })
                if (xml.Attribute(attribute) != null)
                    type.GetProperty(attribute)?.SetValue(element, (string)xml.Attribute(attribute));
            foreach (var child in xml.Elements())
            {
                if (child.Name.LocalName != "Bindings")
                {
                    element.Add(Create(child));
                    continue;
                }
                foreach (var bindingXml in child.Elements())
                {
                    var binding = new DataBinding
                    {
                        property = (string)bindingXml.Attribute("property"),
                        dataSourcePath = (string)bindingXml.Attribute("data-source-path"),
                        bindingMode = Enum.TryParse<BindingMode>((string)bindingXml.Attribute("binding-mode"), out var mode) ? mode : BindingMode.ToTarget,
                        sourceToUiConverters = (string)bindingXml.Attribute("source-to-ui-converters"),
                    };
                    element.m_Bindings.Add(binding);
                    // A user's change of the field goes back to the source.
                    var valueType = type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(INotifyValueChanged<>))?.GetGenericArguments()[0];
                    if (binding.property == "value" && valueType != null)
                        typeof(VisualTreeAsset).GetMethod(nameof(Watch), BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(valueType).Invoke(null, new object[] { element, binding });
                }
            }
            return element;
        }

        static void Watch<T>(VisualElement element, DataBinding binding) =>
            element.RegisterCallback<ChangeEvent<T>>(e => binding.UpdateSource(element, e.newValue));
    }

    public enum PanelScaleMode { ConstantPhysicalSize, ConstantPixelSize, ScaleWithScreenSize }

    public class PanelSettings : ScriptableObject
    {
        public PanelScaleMode scaleMode;
        public float scale = 1f;
    }

    /// <summary>Holds the tree cloned from its UXML; its bindings are updated at each frame's end.</summary>
    public class UIDocument : MonoBehaviour
    {
        VisualElement m_Root;

        public VisualTreeAsset visualTreeAsset;
        public PanelSettings panelSettings;

        public VisualElement rootVisualElement => m_Root ??= visualTreeAsset != null ? visualTreeAsset.CloneTree() : new VisualElement();

        void OnEnable() => EngineLoop.FrameEnded += UpdateBindings;
        void OnDisable() => EngineLoop.FrameEnded -= UpdateBindings;

        void UpdateBindings() => DataBinding.UpdateTree(rootVisualElement);
    }
}
