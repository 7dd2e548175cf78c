// Stand-in of Xamarin.Forms.Xaml: [XamlCompilation] and the XAML loader. The generated InitializeComponent()
// calls Extensions.LoadFromXaml, which reads the page's .xaml embedded in its assembly and builds the tree: element
// types (Xamarin.Forms and clr-namespace controls), attributes through their converters, property elements,
// content properties, attached AbsoluteLayout.LayoutBounds, events bound to the page's methods, the x:Name scope.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Xamarin.Forms.Xaml
{
	public enum XamlCompilationOptions { Skip = 1, Compile = 2 }

	[AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Module | AttributeTargets.Class, Inherited = false)]
	public sealed class XamlCompilationAttribute : Attribute
	{
		public XamlCompilationAttribute(XamlCompilationOptions xamlCompilationOptions) { XamlCompilationOptions = xamlCompilationOptions; }
		public XamlCompilationOptions XamlCompilationOptions { get; set; }
	}

	public static class Extensions
	{
		public static TXaml LoadFromXaml<TXaml>(this TXaml view, Type callingType) where TXaml : Element
		{
			XamlLoader.Load(view, callingType);
			return view;
		}
	}

	static class XamlLoader
	{
		const string FormsNs = "http://xamarin.com/schemas/2014/forms";
		/// <summary>
		/// Unlike Xamarin.Forms, which knows only its own XML namespace, this stub also maps the
		/// .NET MAUI namespace to the same Xamarin.Forms types.
		/// </summary>
		const string MauiNs = "http://schemas.microsoft.com/dotnet/2021/maui";   // the MAUI-generation pages: the same types
		const string XNs = "http://schemas.microsoft.com/winfx/2009/xaml";
		static readonly Dictionary<Assembly, Dictionary<string, string>> byClass = new Dictionary<Assembly, Dictionary<string, string>>();

		internal static void Load(Element root, Type type)
		{
			string xaml = FindXaml(type) ?? throw new InvalidOperationException("No embedded XAML has x:Class=\"" + type.FullName + "\"");
			root.NameScope = new Dictionary<string, object>();
			Fill(root, XDocument.Parse(xaml).Root, root, type.Assembly);
		}

		// The embedded .xaml whose root has x:Class = the type's name.
		static string FindXaml(Type type)
		{
			Assembly asm = type.Assembly;
			lock (byClass)
			{
				if (!byClass.TryGetValue(asm, out var map))
				{
					map = new Dictionary<string, string>();
					foreach (string name in asm.GetManifestResourceNames().Where(n => n.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase)))
					{
						using var reader = new StreamReader(asm.GetManifestResourceStream(name));
						string text = reader.ReadToEnd();
						Match m = Regex.Match(text, "x:Class=\"([^\"]+)\"");
						if (m.Success) map[m.Groups[1].Value] = text;
					}
					byClass[asm] = map;
				}
				return map.TryGetValue(type.FullName, out string xaml) ? xaml : null;
			}
		}

		static void Fill(object target, XElement el, Element root, Assembly asm)
		{
			foreach (XAttribute a in el.Attributes())
			{
				if (a.IsNamespaceDeclaration) continue;
				string name = a.Name.LocalName;
				// Of the x: attributes only x:Name is used here; others such as x:Key or
				// x:FieldModifier are skipped, whereas Xamarin.Forms acts on them.
				if (a.Name.NamespaceName == XNs)
				{
					if (name == "Name") root.NameScope[a.Value] = target;
					continue;
				}
				if (name.Contains('.'))
				{
					// Attached property, e.g. AbsoluteLayout.LayoutBounds.
					string[] parts = name.Split('.');
					Type owner = ResolveType(el.GetDefaultNamespace().NamespaceName, parts[0], asm);
					MethodInfo set = owner.GetMethod("Set" + parts[1], BindingFlags.Public | BindingFlags.Static);
					set.Invoke(null, new[] { target, Convert(a.Value, set.GetParameters()[1].ParameterType, parts[1]) });
					continue;
				}
				EventInfo ev = target.GetType().GetEvent(name);
				if (ev != null)
				{
					MethodInfo handler = FindMethod(root.GetType(), a.Value) ?? throw new InvalidOperationException(root.GetType().Name + " has no method " + a.Value);
					ev.AddEventHandler(target, Delegate.CreateDelegate(ev.EventHandlerType, root, handler));
					continue;
				}
				PropertyInfo p = FindProperty(target.GetType(), name) ?? throw new InvalidOperationException(target.GetType().Name + " has no property " + name);
				p.SetValue(target, Convert(a.Value, p.PropertyType, name));
			}
			foreach (XElement child in el.Elements())
			{
				if (child.Name.LocalName.Contains('.'))
				{
					// Property element, e.g. ContentPage.Content or Image.GestureRecognizers.
					PropertyInfo p = FindProperty(target.GetType(), child.Name.LocalName.Split('.')[1]);
					var values = child.Elements().Select(e => Create(e, root, asm)).ToList();
					if (!p.CanWrite && p.GetValue(target) is IList list)
						foreach (object v in values) list.Add(v);
					else
						p.SetValue(target, values.Single());
				}
				else
					AddContent(target, Create(child, root, asm));
			}
		}

		static object Create(XElement el, Element root, Assembly asm)
		{
			object o = Activator.CreateInstance(ResolveType(el.Name.NamespaceName, el.Name.LocalName, asm));
			Fill(o, el, root, asm);
			return o;
		}

		// Children of a layout, Content of a page, ScrollView or Frame, Spans of a FormattedString.
		static void AddContent(object target, object child)
		{
			object children = FindProperty(target.GetType(), "Children")?.GetValue(target) ?? FindProperty(target.GetType(), "Spans")?.GetValue(target);
			if (children is IList list) { list.Add(child); return; }
			PropertyInfo content = FindProperty(target.GetType(), "Content") ?? throw new InvalidOperationException(target.GetType().Name + " takes no content");
			content.SetValue(target, child);
		}

		static Type ResolveType(string ns, string name, Assembly asm)
		{
			Type t = null;
			if (ns == FormsNs || ns == MauiNs) t = typeof(Element).Assembly.GetType("Xamarin.Forms." + name);
			else if (ns.StartsWith("clr-namespace:"))
			{
				string[] parts = ns.Substring("clr-namespace:".Length).Split(';');
				string asmName = parts.Skip(1).Select(p => p.Split('=')).Where(p => p[0].Trim() == "assembly").Select(p => p[1].Trim()).FirstOrDefault();
				Assembly a = asmName == null ? asm : AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(x => x.GetName().Name == asmName) ?? Assembly.Load(asmName);
				t = a.GetType(parts[0] + "." + name);
			}
			return t ?? throw new InvalidOperationException("Unknown XAML element " + ns + ":" + name);
		}

		static PropertyInfo FindProperty(Type type, string name)
		{
			for (Type t = type; t != null; t = t.BaseType)
			{
				PropertyInfo p = t.GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
				if (p != null) return p;
			}
			return null;
		}

		static MethodInfo FindMethod(Type type, string name)
		{
			for (Type t = type; t != null; t = t.BaseType)
			{
				MethodInfo m = t.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
				if (m != null) return m;
			}
			return null;
		}

		static double[] Numbers(string s) => s.Split(',').Select(x => double.Parse(x.Trim(), CultureInfo.InvariantCulture)).ToArray();

		static object Static(Type t, string name) =>
			t.GetField(name, BindingFlags.Public | BindingFlags.Static)?.GetValue(null) ?? t.GetProperty(name, BindingFlags.Public | BindingFlags.Static)?.GetValue(null);

		// The type converters of the attribute values.
		static object Convert(string s, Type t, string property)
		{
			// Attribute text reaches a string or object property as is. A markup extension such as
			// {Binding} or {StaticResource} is stored as literal text in this stub, unlike
			// Xamarin.Forms, which parses braced values as markup extensions.
			if (t == typeof(string) || t == typeof(object)) return s;
			if (t == typeof(bool)) return bool.Parse(s);
			if (t.IsEnum) return Enum.Parse(t, s, true);
			if (t == typeof(double) && property == "FontSize" && Enum.TryParse(s, out NamedSize named)) return Device.GetNamedSize(named, typeof(Label));
			if (t.IsPrimitive) return System.Convert.ChangeType(double.Parse(s, CultureInfo.InvariantCulture), t, CultureInfo.InvariantCulture);
			if (t == typeof(Color)) return Static(t, s) ?? Color.FromHex(s);
			if (t == typeof(LayoutOptions) || t == typeof(Keyboard)) return Static(t, s) ?? throw new FormatException(s + " is no " + t.Name);
			if (t == typeof(ImageSource)) return ImageSource.FromFile(s);
			if (t == typeof(Thickness))
			{
				double[] n = Numbers(s);
				return n.Length == 1 ? new Thickness(n[0]) : n.Length == 2 ? new Thickness(n[0], n[1]) : new Thickness(n[0], n[1], n[2], n[3]);
			}
			if (t == typeof(Rectangle))
			{
				double[] n = Numbers(s);
				return new Rectangle(n[0], n[1], n[2], n[3]);
			}
			throw new NotSupportedException("No XAML converter to " + t.Name);
		}
	}
}
