using System.Windows.Controls;

namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// A validation error of a row: the error of one of its cells or of a row validation rule.
    /// Two errors are equal when they have the same content and rule, so validating a row again
    /// with the same result keeps its error list unchanged.
    /// </summary>
    public class RowValidationError
    {
        /// <summary>
        /// Creates a row validation error.
        /// </summary>
        /// <param name="errorContent">The error, usually a message.</param>
        /// <param name="ruleInError">The rule that failed. May be null.</param>
        public RowValidationError(object errorContent, ValidationRule ruleInError)
        {
            ErrorContent = errorContent;
            RuleInError = ruleInError;
        }

        /// <summary>
        /// Gets the error, usually a message.
        /// </summary>
        public object ErrorContent { get; private set; }

        /// <summary>
        /// Gets the rule that failed, or null.
        /// </summary>
        public ValidationRule RuleInError { get; private set; }

        public override bool Equals(object obj)
        {
            var other = obj as RowValidationError;
            return other != null && Equals(ErrorContent, other.ErrorContent) && Equals(RuleInError, other.RuleInError);
        }

        public override int GetHashCode()
        {
            return (ErrorContent != null ? ErrorContent.GetHashCode() : 0) ^ (RuleInError != null ? RuleInError.GetHashCode() : 0);
        }

        /// <summary>
        /// Returns the error as text, as shown in the default error dialog.
        /// </summary>
        public override string ToString()
        {
            return ErrorContent != null ? ErrorContent.ToString() : string.Empty;
        }
    }
}
