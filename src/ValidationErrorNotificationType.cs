namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Specifies how a validation error is shown to the user.
    /// </summary>
    public enum ValidationErrorNotificationType
    {
        /// <summary>
        /// The error is not shown.
        /// </summary>
        None,
        /// <summary>
        /// The error is shown by the error template.
        /// </summary>
        ErrorTemplate,
        /// <summary>
        /// The error is shown in a message box.
        /// </summary>
        MessageBox
    }
}
