/*
 * Declares attributes that have no run-time behaviour and only mark code for analysis tools. They
 * cover format-string methods, invoker parameter names, localization needs, required base types,
 * immediately evaluated or side-effect-free members, and ASP.NET MVC and Razor name references.
 * Each is a sealed class whose AttributeUsage restricts where it may be placed. Most are empty, so
 * their presence alone is the signal; the few that take arguments keep them in read-only
 * properties set by the constructor. Where Inherited is true, reflection that asks for inherited
 * attributes also finds the mark on overriding members and derived classes. AllowMultiple = false
 * allows only one instance per member.
 */
using System;

namespace DevComponents.WPF.Controls.Annotations
{
    /// <summary>
    /// Indicates that the marked parameter is a message template, where placeholders are to be replaced by each arguments subsequent parameter.
    /// </summary>
    /// <example><code>
    /// [StringFormatMethod("message")]
    /// public void ShowError(string message, params object[] args) { /* do something */ }
    ///
    /// ShowError("Failed: {0}"); // Warning: Non-existing argument in format string (argument {0} missing in code line Example A)
    /// ShowError("Failed: {0}", 1, 2);  // Too many arguments in format string (2. argument missing in  code line Example B)
    /// </code></example>
    [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public sealed class StringFormatMethodAttribute : Attribute
    {
        /// <param name="formatParameterName">Specifies which parameter of an annotated method should be treated as message template specification.</param>
        public StringFormatMethodAttribute(string formatParameterName)
        {
            // The name is stored exactly as given; nothing here checks that the marked method has
            // a parameter with that name.
            FormatParameterName = formatParameterName;
        }

        /// <summary>
        /// Tools that inspect the attribute read the name back here. The private setter fixes the
        /// value once the constructor has run, as with the other properties in this file.
        /// </summary>
        public string FormatParameterName { get; private set; }
    }

    /// <summary>
    /// Indicates that the parameter must be the name of an invoker method
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = true)]
    public sealed class InvokerParameterNameAttribute : Attribute
    {
        /// <summary>
        /// The attribute carries no data; its presence on a parameter is the whole signal.
        /// </summary>
        public InvokerParameterNameAttribute() {}
    }

    /// <summary>
    /// Indicates that marked element should be localized or not
    /// </summary>
    /// <example>
    /// <code>
    /// [LocalizationRequiredAttribute(true)]
    /// public class Foo { ... }
    /// string str = foo.ToString();  // Warning: Localizable string
    /// </code>
    /// </example>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
    public sealed class LocalizationRequiredAttribute : Attribute
    {
        /// <summary>
        /// Chains to the bool constructor, so a bare [LocalizationRequired] means Required is true.
        /// </summary>
        public LocalizationRequiredAttribute() : this(true) {}
        public LocalizationRequiredAttribute(bool required)
        {
            Required = required;
        }

        /// <summary>
        /// False lets an element state outright that it needs no localization, which the
        /// parameterless form cannot express.
        /// </summary>
        public bool Required { get; private set; }
    }

    /// <summary>
    /// Indicates that the marked attribute type may only be applied to types derived from the given base type.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
    [BaseTypeRequired(typeof(Attribute))]
    public sealed class BaseTypeRequiredAttribute : Attribute
    {
        /// <summary>
        /// The class is marked with BaseTypeRequired(typeof(Attribute)) itself, so it declares that
        /// it belongs only on attribute classes. AllowMultiple lets one attribute class name
        /// several required base types.
        /// </summary>
        public BaseTypeRequiredAttribute([NotNull] Type baseType)
        {
            // The constructor performs no null check; whatever it receives is stored as is.
            BaseType = baseType;
        }

        /// <summary>
        /// Settable only from the constructor, so BaseType always reflects the type passed there.
        /// </summary>
        [NotNull]
        public Type BaseType { get; private set; }
    }

    /// <summary>
    /// Indicates that the marked parameter is evaluated immediately.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter, Inherited = true)]
    public sealed class InstantHandleAttribute : Attribute
    {
    }

    /// <summary>
    /// Indicates that the marked method has no side effects.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, Inherited = true)]
    public sealed class PureAttribute : Attribute
    {
    }

    /// <summary>
    /// ASP.NET MVC attribute. If applied to a parameter, indicates that the parameter
    /// is an MVC master. Use this attribute to enable inspections that check MVC
    /// master definitions and usages
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class AspMvcMasterAttribute : Attribute
    {
    }

    /// <summary>
    /// ASP.NET MVC attribute. If applied to a parameter, indicates that the parameter
    /// is an MVC model type. Use this attribute to enable inspections that check MVC
    /// model type definitions and usages.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class AspMvcModelTypeAttribute : Attribute
    {
    }

    /// <summary>
    /// ASP.NET MVC attribute. If applied to a parameter, indicates that the parameter
    /// is an MVC partial view. Use this attribute to enable inspections that check MVC
    /// partial view definitions and usages.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter)]
    public sealed class AspMvcPartialViewAttribute : PathReferenceAttribute
    {
    }

    /// <summary>
    /// ASP.NET MVC attribute. If applied to a method, indicates that the method
    /// will suppresses reporting "view not resoved" errors. Use this attribute
    /// when view name is dynamically figured in the method's body at runtime.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public sealed class AspMvcSupressViewErrorAttribute : Attribute
    {
    }

    /// <summary>
    /// ASP.NET MVC attribute. If applied to a parameter, indicates that the parameter
    /// is supposed to be an MVC display template. Use this attribute to enable
    /// inspections that check MVC display template definitions and usages.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class AspMvcDisplayTemplateAttribute : Attribute
    {
    }

    /// <summary>
    /// ASP.NET MVC attribute. If applied to a parameter, indicates that the parameter
    /// is supposed to be an MVC editor template. Use this attribute to enable
    /// inspections that check MVC editor template definitions and usages.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class AspMvcEditorTemplateAttribute : Attribute
    {
    }

    /// <summary>
    /// ASP.NET MVC attribute. If applied to a parameter, indicates that the parameter
    /// is an MVC template. Use this attribute to enable inspections that check MVC
    /// templates definitions and usages.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class AspMvcTemplateAttribute : Attribute
    {
    }

    /// <summary>
    /// ASP.NET MVC attribute. If applied to a parameter, indicates that the parameter
    /// is an MVC view. Use this attribute to enable inspections that check MVC
    /// view definitions and usages.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter)]
    public sealed class AspMvcViewAttribute : PathReferenceAttribute
    {
    }

    /// <summary>
    /// ASP.NET MVC attribute. When applied to a parameter of an attribute,
    /// indicates that this parameter is an MVC action name.
    /// <example><code>
    /// [ActionName("Foo")]
    /// public ActionResult Login(string returnUrl) {
    ///   ViewBag.ReturnUrl = Url.Action("Foo"); // OK
    ///   return RedirectToAction("Bar"); // Error: Cannot resolve action
    /// }
    /// </code></example>
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Parameter)]
    public sealed class AspMvcActionSelectorAttribute : Attribute
    {
    }

    /// <summary>
    /// Indicates that the marked parameter or method refers to a Razor section.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter, Inherited = true)]
    public sealed class RazorSectionAttribute : Attribute
    {
    }
}
