/*
 * The change callback of each attached property only hooks a static handler onto the element,
 * removing it first so that repeated changes leave one subscription. The handlers read the current
 * property value at event time, so swapping the command needs no rehooking. Tree-view selection
 * flows in one direction: tree selections are written back with SetCurrentValue, but a value set
 * from the view model does not select anything in the tree.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ElbeLix.EvalKit.Presentation.Areas.App.Views
{
    /// <summary>
    /// Hands events of the views on to their view models, as WPF has no event-to-command binding of its own:
    /// MouseWheelCommand runs with the MouseWheelEventArgs, MouseUpCommand on a left mouse-button release,
    /// and TreeViewSelectedItem follows TreeView.SelectedItem (which cannot be bound).
    /// </summary>
    public static class ViewEvents
    {
        public static readonly DependencyProperty MouseWheelCommandProperty = DependencyProperty.RegisterAttached(
            "MouseWheelCommand", typeof(ICommand), typeof(ViewEvents), new PropertyMetadata(null, OnMouseWheelCommandChanged));

        public static readonly DependencyProperty MouseUpCommandProperty = DependencyProperty.RegisterAttached(
            "MouseUpCommand", typeof(ICommand), typeof(ViewEvents), new PropertyMetadata(null, OnMouseUpCommandChanged));

        // The default is no possible item, so the first value bound (null) already hooks the TreeView.
        public static readonly DependencyProperty TreeViewSelectedItemProperty = DependencyProperty.RegisterAttached(
            "TreeViewSelectedItem", typeof(object), typeof(ViewEvents),
            new FrameworkPropertyMetadata(new object(), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnTreeViewSelectedItemChanged));

        public static ICommand? GetMouseWheelCommand(DependencyObject d) => (ICommand?)d.GetValue(MouseWheelCommandProperty);
        public static void SetMouseWheelCommand(DependencyObject d, ICommand? value) => d.SetValue(MouseWheelCommandProperty, value);

        public static ICommand? GetMouseUpCommand(DependencyObject d) => (ICommand?)d.GetValue(MouseUpCommandProperty);
        public static void SetMouseUpCommand(DependencyObject d, ICommand? value) => d.SetValue(MouseUpCommandProperty, value);

        public static object? GetTreeViewSelectedItem(DependencyObject d) => d.GetValue(TreeViewSelectedItemProperty);
        public static void SetTreeViewSelectedItem(DependencyObject d, object? value) => d.SetValue(TreeViewSelectedItemProperty, value);

        private static void OnMouseWheelCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is UIElement element)
            {
                // Removing before adding keeps exactly one subscription however often the command
                // changes; the static handler compares equal each time, so the removal finds it.
                // Setting the command to null leaves the handler hooked, and it then does nothing.
                element.MouseWheel -= OnMouseWheel;
                element.MouseWheel += OnMouseWheel;
            }
        }

        private static void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            ICommand? command = GetMouseWheelCommand((DependencyObject)sender);
            // The wheel args go to CanExecute and Execute; Handled is set only when the command
            // runs, so otherwise the wheel still reaches parent elements.
            if (command?.CanExecute(e) == true)
            {
                command.Execute(e);
                e.Handled = true;
            }
        }

        private static void OnMouseUpCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is UIElement element)
            {
                // The tunneling Preview event is used because controls such as Button mark the
                // bubbling MouseLeftButtonUp handled, which would hide the release from a bubbling
                // handler.
                element.PreviewMouseLeftButtonUp -= OnMouseUp;
                element.PreviewMouseLeftButtonUp += OnMouseUp;
            }
        }

        private static void OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            ICommand? command = GetMouseUpCommand((DependencyObject)sender);
            // No parameter is passed and Handled stays false, so the release still reaches the
            // element under the mouse.
            if (command?.CanExecute(null) == true)
            {
                command.Execute(null);
            }
        }

        private static void OnTreeViewSelectedItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TreeView treeView)
            {
                treeView.SelectedItemChanged -= OnSelectedItemChanged;
                treeView.SelectedItemChanged += OnSelectedItemChanged;
            }
        }

        /// <summary>
        /// SetCurrentValue keeps the TwoWay binding instead of replacing it with a local value, so
        /// the new item goes on to the view model.
        /// </summary>
        private static void OnSelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            ((TreeView)sender).SetCurrentValue(TreeViewSelectedItemProperty, e.NewValue);
        }
    }
}
