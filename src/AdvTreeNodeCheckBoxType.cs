namespace DevComponents.WPF.Controls
{
    /// <summary>
    /// Specifies the check box shown by a node.
    /// </summary>
    public enum AdvTreeNodeCheckBoxType
    {
        /// <summary>
        /// No check box.
        /// </summary>
        None,

        /// <summary>
        /// A two-state check box.
        /// </summary>
        CheckBox,

        /// <summary>
        /// A three-state check box.
        /// </summary>
        ThreeState
    }
}
