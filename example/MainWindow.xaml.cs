/*
 * Shows three sample people in a grid and lets a combo box switch the window's visual style.
 * Person raises PropertyChanged from every setter, so bindings on its values update when they are
 * changed.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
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
            // The combo box lists every VisualStyle value, so HandleStyleChanged can cast its
            // selection back to VisualStyle.
            StyleBox.ItemsSource = Enum.GetValues(typeof(VisualStyle));
            StyleBox.SelectedItem = VisualStyle.Default;
        }

        private void HandleStyleChanged(object sender, SelectionChangedEventArgs e)
        {
            VisualStyleManager.SetVisualStyle(this, (VisualStyle)StyleBox.SelectedItem);
        }
    }

    public class Person : INotifyPropertyChanged
    {
        private string _Name;
        private int _Age;
        private int _Stars;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Each setter raises the event with the property's name, even when the new value equals
        /// the old one.
        /// </summary>
        public string Name { get { return _Name; } set { _Name = value; OnPropertyChanged("Name"); } }
        public int Age { get { return _Age; } set { _Age = value; OnPropertyChanged("Age"); } }
        public int Stars { get { return _Stars; } set { _Stars = value; OnPropertyChanged("Stars"); } }

        private void OnPropertyChanged(string name)
        {
            // With no subscribers the event is null and nothing is raised.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
