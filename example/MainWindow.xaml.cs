using System;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using DevComponents.WPF.Controls;

namespace Example
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            Grid.ItemsSource = new ObservableCollection<Person>
            {
                new Person { Name = "Ann", Age = 34, Stars = 4 },
                new Person { Name = "Bob", Age = 27, Stars = 2 },
                new Person { Name = "Cleo", Age = 45, Stars = 5 },
            };
            StyleBox.ItemsSource = Enum.GetValues(typeof(VisualStyle));
            StyleBox.SelectedItem = VisualStyle.Default;
        }

        private void HandleStyleChanged(object sender, SelectionChangedEventArgs e)
        {
            VisualStyleManager.SetVisualStyle(this, (VisualStyle)StyleBox.SelectedItem);
        }
    }

    public class Person
    {
        public string Name { get; set; }
        public int Age { get; set; }
        public int Stars { get; set; }
    }
}
