// Stand-in for the XAML side of the MVVM framework and its layout control (not served by NuGet
// here), written from the tray program's views: Interaction.Behaviors, EventToCommand, and the
// services that a view registers in its view model (current window, dispatcher, message box, tray
// icon, notifications), plus the layout group used by MainView.xaml.
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using DevExpress.Mvvm;
using DevExpress.Mvvm.POCO;
using DevExpress.Mvvm.UI.Interactivity;

[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/mvvm", "DevExpress.Mvvm.UI")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/mvvm", "DevExpress.Mvvm.UI.Interactivity")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/mvvm", "DevExpress.Mvvm.POCO")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/core", "DevExpress.Xpf.Core")]
[assembly: XmlnsDefinition("http://schemas.devexpress.com/winfx/2008/xaml/layoutcontrol", "DevExpress.Xpf.LayoutControl")]

namespace DevExpress.Mvvm.UI.Interactivity
{
    /// <summary>
    /// Freezable, so that bindings in a behaviour see the DataContext of the element it is attached to.
    /// </summary>
    public abstract class Behavior : Freezable
    {
        public DependencyObject AssociatedObject { get; private set; }

        internal void Attach(DependencyObject associatedObject)
        {
            AssociatedObject = associatedObject;
            OnAttached();
        }

        protected virtual void OnAttached() { }

        protected override Freezable CreateInstanceCore()
        {
            return (Freezable)Activator.CreateInstance(GetType());
        }
    }

    public class BehaviorCollection : FreezableCollection<Behavior>
    {
        internal BehaviorCollection(DependencyObject owner)
        {
            ((INotifyCollectionChanged)this).CollectionChanged += (sender, e) =>
            {
                // Behaviours are attached when they are added but never detached when they are
                // removed, whereas DevExpress detaches a behaviour taken out of its collection.
                foreach (Behavior behavior in e.NewItems?.Cast<Behavior>() ?? Enumerable.Empty<Behavior>()) behavior.Attach(owner);
            };
        }
    }

    public static class Interaction
    {
        private static readonly DependencyProperty BehaviorsProperty =
            DependencyProperty.RegisterAttached("ShadowBehaviors", typeof(BehaviorCollection), typeof(Interaction));

        public static BehaviorCollection GetBehaviors(DependencyObject element)
        {
            var behaviors = (BehaviorCollection)element.GetValue(BehaviorsProperty);
            if (behaviors == null) element.SetValue(BehaviorsProperty, behaviors = new BehaviorCollection(element));
            return behaviors;
        }
    }
}

namespace DevExpress.Mvvm.UI
{
    /// <summary>Runs Command when the element raises EventName (passing the event's arguments when asked).</summary>
    public class EventToCommand : Behavior
    {
        public static readonly DependencyProperty CommandProperty = DependencyProperty.Register("Command", typeof(ICommand), typeof(EventToCommand));
        public static readonly DependencyProperty CommandParameterProperty = DependencyProperty.Register("CommandParameter", typeof(object), typeof(EventToCommand));

        public string EventName { get; set; }
        public bool PassEventArgsToCommand { get; set; }
        public ICommand Command { get { return (ICommand)GetValue(CommandProperty); } set { SetValue(CommandProperty, value); } }
        public object CommandParameter { get { return GetValue(CommandParameterProperty); } set { SetValue(CommandParameterProperty, value); } }

        protected override void OnAttached()
        {
            // EventName is read only once, at attach, so changing it later has no effect here;
            // DevExpress's EventToCommand subscribes again when EventName changes.
            var eventInfo = AssociatedObject.GetType().GetEvent(EventName);
            eventInfo.AddEventHandler(AssociatedObject, Delegate.CreateDelegate(eventInfo.EventHandlerType, this, GetType().GetMethod("OnEvent")));
        }

        public void OnEvent(object sender, EventArgs e)
        {
            object parameter = PassEventArgsToCommand ? e : CommandParameter;
            if (Command != null && Command.CanExecute(parameter)) Command.Execute(parameter);
        }
    }

    /// <summary>A service that registers itself in the view model of the element it is attached to.</summary>
    public abstract class ServiceBase : Behavior
    {
        private object viewModel;

        protected FrameworkElement AssociatedElement { get { return (FrameworkElement)AssociatedObject; } }

        protected override void OnAttached()
        {
            AssociatedElement.DataContextChanged += (sender, e) => Register();
            Register();
        }

        private void Register()
        {
            if (viewModel != null) POCOViewModelRuntime.GetServiceContainer(viewModel).UnregisterService(this);
            viewModel = AssociatedElement.DataContext;
            if (viewModel != null) POCOViewModelRuntime.GetServiceContainer(viewModel).RegisterService(this);
        }

        protected T OnUIThread<T>(Func<T> action)
        {
            return AssociatedObject.Dispatcher.Invoke(action);
        }
    }

    public class CurrentWindowService : ServiceBase, ICurrentWindowService
    {
        private Window Window { get { return AssociatedObject as Window ?? Window.GetWindow(AssociatedObject); } }

        public void Close() { OnUIThread(() => { Window.Close(); return 0; }); }
        public void Hide() { OnUIThread(() => { Window.Hide(); return 0; }); }
        public void Activate() { OnUIThread(() => Window.Activate()); }
        public void SetWindowState(WindowState state) { OnUIThread(() => Window.WindowState = state); }
    }

    public class DispatcherService : ServiceBase, IDispatcherService
    {
        public void BeginInvoke(Action action)
        {
            AssociatedObject.Dispatcher.BeginInvoke(action);
        }
    }

    /// <summary>The program's icon in the notification area, with its context menu.</summary>
    public class NotifyIconService : ServiceBase, INotifyIconService
    {
        public static readonly DependencyProperty ContextMenuProperty = DependencyProperty.Register("ContextMenu", typeof(ContextMenu), typeof(NotifyIconService));
        public static readonly DependencyProperty LeftDoubleClickCommandProperty = DependencyProperty.Register("LeftDoubleClickCommand", typeof(ICommand), typeof(NotifyIconService));

        private System.Windows.Forms.NotifyIcon notifyIcon;

        /// <summary>The icon shown until SetStatusIcon, e.g. "Imagens/Desconhecido.ico".</summary>
        public string Icon { get; set; }
        public string Text { get; set; }
        public ContextMenu ContextMenu { get { return (ContextMenu)GetValue(ContextMenuProperty); } set { SetValue(ContextMenuProperty, value); } }
        public ICommand LeftDoubleClickCommand { get { return (ICommand)GetValue(LeftDoubleClickCommandProperty); } set { SetValue(LeftDoubleClickCommandProperty, value); } }

        protected override void OnAttached()
        {
            base.OnAttached();
            notifyIcon = new System.Windows.Forms.NotifyIcon { Text = Text, Icon = LoadIcon(Icon), Visible = true };
            notifyIcon.MouseUp += (sender, e) =>
            {
                if (e.Button != System.Windows.Forms.MouseButtons.Right || ContextMenu == null) return;
                ContextMenu.DataContext = AssociatedElement.DataContext;
                ContextMenu.Placement = PlacementMode.MousePoint;
                ContextMenu.IsOpen = true;
            };
            notifyIcon.MouseDoubleClick += (sender, e) =>
            {
                if (e.Button == System.Windows.Forms.MouseButtons.Left && LeftDoubleClickCommand != null) LeftDoubleClickCommand.Execute(null);
            };
            Application.Current.Exit += (sender, e) => notifyIcon.Dispose();
        }

        public void SetStatusIcon(string iconName)
        {
            OnUIThread(() => notifyIcon.Icon = LoadIcon("Imagens/" + iconName + ".ico"));
        }

        public void ResetStatusIcon()
        {
            OnUIThread(() => notifyIcon.Icon = LoadIcon(Icon));
        }

        private static System.Drawing.Icon LoadIcon(string resource)
        {
            using (var stream = Application.GetResourceStream(new Uri("pack://application:,,,/" + resource.TrimStart('/'))).Stream)
            {
                return new System.Drawing.Icon(stream);
            }
        }
    }

    /// <summary>Notifications shown for a few seconds at the corner of the screen.</summary>
    public class NotificationService : ServiceBase, INotificationService
    {
        /// <summary>
        /// The image argument is ignored and the texts become plain lines, whereas DevExpress's
        /// predefined notifications show the image beside the texts.
        /// </summary>
        public INotification CreatePredefinedNotification(string text1, string text2, string text3, ImageSource image)
        {
            return new Toast(string.Join(Environment.NewLine, new[] { text1, text2, text3 }.Where(t => !string.IsNullOrEmpty(t))));
        }

        private class Toast : INotification
        {
            private readonly string text;

            public Toast(string text)
            {
                this.text = text;
            }

            public Task<NotificationResult> ShowAsync()
            {
                var result = new TaskCompletionSource<NotificationResult>();
                var window = new Window
                {
                    Content = new TextBlock { Text = text, Margin = new Thickness(12), TextWrapping = TextWrapping.Wrap, MaxWidth = 320 },
                    WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, SizeToContent = SizeToContent.WidthAndHeight,
                    Topmost = true, ShowInTaskbar = false, ShowActivated = false
                };
                window.MouseLeftButtonUp += (sender, e) => { result.TrySetResult(NotificationResult.Activated); window.Close(); };
                window.Loaded += (sender, e) =>
                {
                    window.Left = SystemParameters.WorkArea.Right - window.ActualWidth - 8;
                    window.Top = SystemParameters.WorkArea.Bottom - window.ActualHeight - 8;
                };
                // The toast always lasts five seconds in this stub; DevExpress takes the duration
                // from the notification service's settings.
                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
                timer.Tick += (sender, e) => { timer.Stop(); result.TrySetResult(NotificationResult.TimedOut); window.Close(); };
                window.Show();
                timer.Start();
                return result.Task;
            }
        }
    }
}

namespace DevExpress.Xpf.Core
{
    public class DXMessageBoxService : DevExpress.Mvvm.UI.ServiceBase, IMessageBoxService
    {
        public MessageResult ShowMessage(string messageBoxText, string caption, MessageButton button, MessageIcon icon, MessageResult defaultResult)
        {
            return OnUIThread(() =>
            {
                // Shows the standard WPF MessageBox rather than DevExpress's themed DXMessageBox,
                // and the enum values are carried across by their member names.
                MessageBoxResult result = MessageBox.Show(Window.GetWindow(AssociatedObject), messageBoxText, caption,
                    (MessageBoxButton)Enum.Parse(typeof(MessageBoxButton), button.ToString()),
                    (MessageBoxImage)Enum.Parse(typeof(MessageBoxImage), icon.ToString()),
                    (MessageBoxResult)Enum.Parse(typeof(MessageBoxResult), defaultResult.ToString()));
                return (MessageResult)Enum.Parse(typeof(MessageResult), result.ToString());
            });
        }
    }
}

namespace DevExpress.Xpf.LayoutControl
{
    /// <summary>
    /// Only stacks its children; the DevExpress LayoutGroup also has headers and group-box and tab
    /// views, which this stub lacks.
    /// </summary>
    public class LayoutGroup : StackPanel
    {
    }
}
