/*
 * Holds optional settings for group items. PrepareGroupItem copies onto an AdvGroupItem only the
 * values that are not null, so unset ones leave the item's own values. For the container style and
 * the header template, a direct value wins over its selector, and a selector is asked with the
 * item's group and the item.
 */
using System.Windows;
using System.Windows.Controls;

namespace DevComponents.WPF.Controls
{
    public class GroupItemDescriptor
    {
        public int? AlternationCount { get; set; }

        public bool? CanUserCollapse { get; set; }

        public Style ContainerStyle { get; set; }

        public StyleSelector ContainerStyleSelector { get; set; }

        public Style IsExpandedToggleButtonStyle { get; set; }

        public string HeaderStringFormat { get; set; }

        public DataTemplate HeaderTemplate { get; set; }

        public DataTemplateSelector HeaderTemplateSelector { get; set; }

        public bool? HideIfEmpty { get; set; }

        internal void PrepareGroupItem(AdvGroupItem groupItem)
        {
            if (AlternationCount != null)
                groupItem.AlternationCount = AlternationCount.Value;

            if(CanUserCollapse != null)
                groupItem.CanUserCollapse = CanUserCollapse.Value;

            if (ContainerStyle != null)
                groupItem.Style = ContainerStyle;
            else if (ContainerStyleSelector != null)
                groupItem.Style = ContainerStyleSelector.SelectStyle(groupItem.Group, groupItem);

            if (IsExpandedToggleButtonStyle != null)
                groupItem.IsExpandedToggleButtonStyle = IsExpandedToggleButtonStyle;

            if (HeaderStringFormat != null)
                groupItem.ContentStringFormat = HeaderStringFormat;

            if (HeaderTemplate != null)
                groupItem.ContentTemplate = HeaderTemplate;
            else if (HeaderTemplateSelector != null)
                groupItem.ContentTemplate = HeaderTemplateSelector.SelectTemplate(groupItem.Group, groupItem);

            if(HideIfEmpty != null)
                groupItem.HideIfEmpty = HideIfEmpty.Value;
            
        }
    }
}
