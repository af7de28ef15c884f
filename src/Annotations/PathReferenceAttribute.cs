using System;

namespace DevComponents.WPF.Controls.Annotations
{
    /// <summary>
    /// Indicates that a parameter is a path to a file or a folder within a web project.
    /// The MVC view attributes derive from it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public class PathReferenceAttribute : Attribute
    {
    }
}
