// Stand-in for the MVVM framework that the tray program's view models are written on (not served
// by NuGet here), written from their calls. This file holds what runs without WPF (the view models
// are tested under Mono): the services' interfaces, the attributes, and ViewModelSource, which
// makes a runtime subclass of a POCO view model (Reflection.Emit) that notifies property changes,
// fills its service properties and exposes a command for each public method.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Markup;
using DevExpress.Mvvm.DataAnnotations;

namespace DevExpress.Mvvm
{
    public enum MessageButton { OK, OKCancel, YesNoCancel, YesNo }
    public enum MessageIcon { None, Error, Question, Warning, Information }
    public enum MessageResult { None, OK, Cancel, Yes, No }
    public enum NotificationResult { Activated, Dropped, TimedOut, ClosedByUser }

    public interface IMessageBoxService
    {
        MessageResult ShowMessage(string messageBoxText, string caption, MessageButton button, MessageIcon icon, MessageResult defaultResult);
    }

    public static class MessageBoxServiceExtensions
    {
        public static MessageResult ShowMessage(this IMessageBoxService service, string messageBoxText, string caption, MessageButton button, MessageIcon icon)
        {
            return service.ShowMessage(messageBoxText, caption, button, icon, MessageResult.None);
        }
    }

    public interface ICurrentWindowService
    {
        void Close();
        void Hide();
        void Activate();
        void SetWindowState(System.Windows.WindowState state);
    }

    public interface IDispatcherService
    {
        void BeginInvoke(Action action);
    }

    /// <summary>Dialogs shown from a view model; the program holds it and opens none through it.</summary>
    public interface IDialogService
    {
    }

    public interface INotification
    {
        Task<NotificationResult> ShowAsync();
    }

    public interface INotificationService
    {
        INotification CreatePredefinedNotification(string text1, string text2, string text3, System.Windows.Media.ImageSource image);
    }

    public interface INotifyIconService
    {
        /// <summary>Shows the icon Imagens/&lt;name&gt;.ico of the program.</summary>
        void SetStatusIcon(string iconName);
        void ResetStatusIcon();
    }

    public interface IServiceContainer
    {
        void RegisterService(object service);
        void UnregisterService(object service);
        object GetService(Type type);
    }

    public class ServiceContainer : IServiceContainer
    {
        private readonly List<object> services = new List<object>();

        public void RegisterService(object service)
        {
            lock (services) { services.Remove(service); services.Add(service); }
        }

        public void UnregisterService(object service)
        {
            lock (services) services.Remove(service);
        }

        /// <summary>The last registered service of the type, or null.</summary>
        public object GetService(Type type)
        {
            lock (services) return services.LastOrDefault(type.IsInstanceOfType);
        }
    }

    public interface ISupportServices
    {
        IServiceContainer ServiceContainer { get; }
    }

    public abstract class BindableBase
    {
        public static string GetPropertyName<T>(Expression<Func<T>> expression)
        {
            return ((MemberExpression)expression.Body).Member.Name;
        }
    }

    public abstract class ViewModelBase : BindableBase
    {
        private static bool? isInDesignMode;

        /// <summary>True only inside a XAML designer (never without WPF).</summary>
        public static bool IsInDesignMode
        {
            get
            {
                if (isInDesignMode == null)
                {
                    try { isInDesignMode = DesignModeOfWpf(); }
                    catch (Exception) { isInDesignMode = false; }
                }
                return isInDesignMode.Value;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool DesignModeOfWpf()
        {
            return (bool)DesignerProperties.IsInDesignModeProperty.GetMetadata(typeof(System.Windows.DependencyObject)).DefaultValue;
        }
    }
}

namespace DevExpress.Mvvm.DataAnnotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public class POCOViewModelAttribute : Attribute
    {
    }

    public enum ServiceSearchMode { PreferLocal, LocalOnly, PreferParents }

    /// <summary>Marks a property filled with a registered service (the search mode is not used here).</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ServicePropertyAttribute : Attribute
    {
        public ServiceSearchMode SearchMode { get; set; }
    }
}

namespace DevExpress.Mvvm.POCO
{
    public static class POCOViewModelExtensions
    {
        public static T GetService<T>(this object viewModel) where T : class
        {
            return (T)POCOViewModelRuntime.GetService(viewModel, typeof(T));
        }

        public static void RaisePropertyChanged<T, TProperty>(this T viewModel, Expression<Func<T, TProperty>> propertyExpression)
        {
            POCOViewModelRuntime.RaisePropertyChanged(viewModel, ((MemberExpression)propertyExpression.Body).Member.Name);
        }

        /// <summary>Tells that every property may have changed.</summary>
        public static void RaisePropertiesChanged(this object viewModel)
        {
            POCOViewModelRuntime.RaisePropertyChanged(viewModel, string.Empty);
        }
    }

    /// <summary>
    /// Makes POCO view models: in code through Create, in XAML as
    /// DataContext="{dxmvvm:ViewModelSource Type=...}".
    /// </summary>
    public class ViewModelSource : MarkupExtension
    {
        private static readonly Dictionary<Type, Type> pocoTypes = new Dictionary<Type, Type>();
        private static readonly ModuleBuilder module = AppDomain.CurrentDomain
            .DefineDynamicAssembly(new AssemblyName("POCOViewModels"), AssemblyBuilderAccess.Run).DefineDynamicModule("POCOViewModels");

        public ViewModelSource() { }
        public ViewModelSource(Type type) { Type = type; }

        public Type Type { get; set; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return Activator.CreateInstance(GetPOCOType(Type));
        }

        public static T Create<T>(Expression<Func<T>> constructorExpression) where T : class
        {
            var creation = (NewExpression)constructorExpression.Body;
            object[] arguments = creation.Arguments.Select(a => Expression.Lambda(a).Compile().DynamicInvoke()).ToArray();
            return (T)Activator.CreateInstance(GetPOCOType(typeof(T)), arguments);
        }

        public static Type GetPOCOType(Type type)
        {
            lock (pocoTypes)
            {
                Type pocoType;
                if (!pocoTypes.TryGetValue(type, out pocoType)) pocoTypes[type] = pocoType = Build(type);
                return pocoType;
            }
        }

        private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private const MethodAttributes Implementation = MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.Final
                                                      | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.SpecialName;

        private static Type Build(Type type)
        {
            TypeBuilder builder = module.DefineType(type.Name + "_" + Guid.NewGuid().ToString("N"), TypeAttributes.Public | TypeAttributes.Class, type,
                                                    new[] { typeof(INotifyPropertyChanged), typeof(ISupportServices) });
            foreach (ConstructorInfo constructor in type.GetConstructors(Members).Where(c => c.IsPublic || c.IsFamily || c.IsFamilyOrAssembly))
            {
                Type[] parameters = constructor.GetParameters().Select(p => p.ParameterType).ToArray();
                ILGenerator il = builder.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, parameters).GetILGenerator();
                for (int i = 0; i <= parameters.Length; i++) il.Emit(OpCodes.Ldarg, i);
                il.Emit(OpCodes.Call, constructor);
                il.Emit(OpCodes.Ret);
            }

            EventBuilder propertyChanged = builder.DefineEvent("PropertyChanged", EventAttributes.None, typeof(PropertyChangedEventHandler));
            propertyChanged.SetAddOnMethod(Forward(builder, typeof(INotifyPropertyChanged).GetMethod("add_PropertyChanged"), "AddPropertyChangedHandler"));
            propertyChanged.SetRemoveOnMethod(Forward(builder, typeof(INotifyPropertyChanged).GetMethod("remove_PropertyChanged"), "RemovePropertyChangedHandler"));
            PropertyBuilder container = builder.DefineProperty("ServiceContainer", PropertyAttributes.None, typeof(IServiceContainer), Type.EmptyTypes);
            container.SetGetMethod(Forward(builder, typeof(ISupportServices).GetMethod("get_ServiceContainer"), "GetServiceContainer"));

            foreach (PropertyInfo property in type.GetProperties(Members))
            {
                MethodInfo getter = property.GetGetMethod(true), setter = property.GetSetMethod(true);
                if (getter == null || !getter.IsVirtual || getter.IsFinal) continue;
                if (setter != null && setter.IsVirtual && getter.IsDefined(typeof(CompilerGeneratedAttribute), false))
                {
                    // Unlike DevExpress POCO view models, the overriding setter only raises
                    // PropertyChanged when the value changes; it does not call a protected
                    // On<Name>Changed or On<Name>Changing method of the view model.
                    OverrideNotifyingSetter(builder, property, getter, setter);
                }
                else if (setter == null && property.PropertyType.IsInterface
                         && (property.IsDefined(typeof(ServicePropertyAttribute), true) || property.PropertyType.Name.EndsWith("Service")))
                {
                    OverrideServiceGetter(builder, property, getter);
                }
            }

            var commands = new HashSet<string>(type.GetProperties(Members).Select(p => p.Name));
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public))
            {
                if (method.DeclaringType == typeof(object) || method.IsSpecialName || method.IsGenericMethodDefinition) continue;
                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length > 1 || parameters.Any(p => p.ParameterType.IsByRef)) continue;
                if (method.Name.StartsWith("Can") && type.GetMethod(method.Name.Substring(3)) != null) continue;
                if (!commands.Add(method.Name + "Command")) continue;
                PropertyBuilder command = builder.DefineProperty(method.Name + "Command", PropertyAttributes.None, typeof(ICommand), Type.EmptyTypes);
                MethodBuilder get = builder.DefineMethod("get_" + method.Name + "Command", MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.SpecialName, typeof(ICommand), Type.EmptyTypes);
                ILGenerator il = get.GetILGenerator();
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Ldstr, method.Name);
                il.Emit(OpCodes.Call, typeof(POCOViewModelRuntime).GetMethod("GetCommand"));
                il.Emit(OpCodes.Ret);
                command.SetGetMethod(get);
            }
            return builder.CreateType();
        }

        /// <summary>An interface method whose body passes this and its arguments to POCOViewModelRuntime.</summary>
        private static MethodBuilder Forward(TypeBuilder builder, MethodInfo interfaceMethod, string runtimeMethod)
        {
            Type[] parameters = interfaceMethod.GetParameters().Select(p => p.ParameterType).ToArray();
            MethodBuilder method = builder.DefineMethod(interfaceMethod.DeclaringType.FullName + "." + interfaceMethod.Name, Implementation & ~MethodAttributes.Public | MethodAttributes.Private,
                                                        interfaceMethod.ReturnType, parameters);
            ILGenerator il = method.GetILGenerator();
            for (int i = 0; i <= parameters.Length; i++) il.Emit(OpCodes.Ldarg, i);
            il.Emit(OpCodes.Call, typeof(POCOViewModelRuntime).GetMethod(runtimeMethod));
            il.Emit(OpCodes.Ret);
            builder.DefineMethodOverride(method, interfaceMethod);
            return method;
        }

        private static void OverrideNotifyingSetter(TypeBuilder builder, PropertyInfo property, MethodInfo getter, MethodInfo setter)
        {
            MethodBuilder method = builder.DefineMethod(setter.Name, (setter.Attributes & MethodAttributes.MemberAccessMask) | MethodAttributes.Virtual
                                                        | MethodAttributes.HideBySig | MethodAttributes.SpecialName, typeof(void), new[] { property.PropertyType });
            ILGenerator il = method.GetILGenerator();
            LocalBuilder oldValue = il.DeclareLocal(typeof(object));
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, getter);
            if (property.PropertyType.IsValueType) il.Emit(OpCodes.Box, property.PropertyType);
            il.Emit(OpCodes.Stloc, oldValue);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Call, setter);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldstr, property.Name);
            il.Emit(OpCodes.Ldloc, oldValue);
            il.Emit(OpCodes.Ldarg_1);
            if (property.PropertyType.IsValueType) il.Emit(OpCodes.Box, property.PropertyType);
            il.Emit(OpCodes.Call, typeof(POCOViewModelRuntime).GetMethod("RaisePropertyChangedIfChanged"));
            il.Emit(OpCodes.Ret);
            builder.DefineMethodOverride(method, setter);
        }

        private static void OverrideServiceGetter(TypeBuilder builder, PropertyInfo property, MethodInfo getter)
        {
            MethodBuilder method = builder.DefineMethod(getter.Name, (getter.Attributes & MethodAttributes.MemberAccessMask) | MethodAttributes.Virtual
                                                        | MethodAttributes.HideBySig | MethodAttributes.SpecialName, property.PropertyType, Type.EmptyTypes);
            ILGenerator il = method.GetILGenerator();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldtoken, property.PropertyType);
            il.Emit(OpCodes.Call, typeof(Type).GetMethod("GetTypeFromHandle"));
            il.Emit(OpCodes.Call, typeof(POCOViewModelRuntime).GetMethod("GetService"));
            il.Emit(OpCodes.Castclass, property.PropertyType);
            il.Emit(OpCodes.Ret);
            builder.DefineMethodOverride(method, getter);
        }
    }

    /// <summary>
    /// What the generated view models call: their handlers, services and commands are kept here,
    /// by view model.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public static class POCOViewModelRuntime
    {
        private class State
        {
            public PropertyChangedEventHandler PropertyChanged;
            public readonly ServiceContainer Services = new ServiceContainer();
            public readonly Dictionary<string, ICommand> Commands = new Dictionary<string, ICommand>();
        }

        private static readonly ConditionalWeakTable<object, State> states = new ConditionalWeakTable<object, State>();

        private static State Of(object viewModel)
        {
            return states.GetValue(viewModel, _ => new State());
        }

        public static void AddPropertyChangedHandler(object viewModel, PropertyChangedEventHandler handler)
        {
            State state = Of(viewModel);
            lock (state) state.PropertyChanged += handler;
        }

        public static void RemovePropertyChangedHandler(object viewModel, PropertyChangedEventHandler handler)
        {
            State state = Of(viewModel);
            lock (state) state.PropertyChanged -= handler;
        }

        public static void RaisePropertyChanged(object viewModel, string propertyName)
        {
            Of(viewModel).PropertyChanged?.Invoke(viewModel, new PropertyChangedEventArgs(propertyName));
        }

        public static void RaisePropertyChangedIfChanged(object viewModel, string propertyName, object oldValue, object newValue)
        {
            if (!Equals(oldValue, newValue)) RaisePropertyChanged(viewModel, propertyName);
        }

        public static IServiceContainer GetServiceContainer(object viewModel)
        {
            return Of(viewModel).Services;
        }

        public static object GetService(object viewModel, Type serviceType)
        {
            return Of(viewModel).Services.GetService(serviceType);
        }

        public static ICommand GetCommand(object viewModel, string methodName)
        {
            State state = Of(viewModel);
            lock (state)
            {
                ICommand command;
                if (!state.Commands.TryGetValue(methodName, out command))
                {
                    Type type = viewModel.GetType();
                    // Every method gets a plain MethodCommand, including methods that return Task,
                    // for which DevExpress makes an AsyncCommand. Here Execute drops the returned
                    // task, so the command stays executable while the task runs and the task's
                    // exceptions are not observed.
                    state.Commands[methodName] = command = new MethodCommand(viewModel, type.GetMethod(methodName), type.GetMethod("Can" + methodName));
                }
                return command;
            }
        }
    }

    /// <summary>Runs a view model's method; Can&lt;Method&gt;, when there is one, tells whether it may.</summary>
    internal class MethodCommand : ICommand
    {
        private readonly object viewModel;
        private readonly MethodInfo execute, canExecute;
        private readonly List<EventHandler> handlers = new List<EventHandler>();

        public MethodCommand(object viewModel, MethodInfo execute, MethodInfo canExecute)
        {
            this.viewModel = viewModel;
            this.execute = execute;
            this.canExecute = canExecute;
        }

        /// <summary>WPF asks again on its own (CommandManager); the handlers are kept alive here.</summary>
        public event EventHandler CanExecuteChanged
        {
            add { handlers.Add(value); CommandManager.RequerySuggested += value; }
            remove { handlers.Remove(value); CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return canExecute == null || (bool)canExecute.Invoke(viewModel, Arguments(canExecute, parameter));
        }

        public void Execute(object parameter)
        {
            if (CanExecute(parameter)) execute.Invoke(viewModel, Arguments(execute, parameter));
        }

        private static object[] Arguments(MethodInfo method, object parameter)
        {
            return method.GetParameters().Length == 0 ? new object[0] : new[] { parameter };
        }
    }
}
