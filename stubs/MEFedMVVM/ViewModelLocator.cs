// Stand-in for MEFedMVVM's ViewModelLocator: the attached property a view sets in XAML
// (meffed:ViewModelLocator.ViewModel="Name") creates the view model exported under that name,
// passes its [ImportingConstructor] the registered services, and makes it the view's DataContext.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Reflection;
using System.Windows;

namespace MEFedMVVM.ViewModelLocator
{
    public static class ViewModelLocator
    {
        private static readonly object sync = new object();
        private static readonly Dictionary<string, Type> exports = new Dictionary<string, Type>();
        private static readonly Dictionary<Type, Func<FrameworkElement, object>> services = new Dictionary<Type, Func<FrameworkElement, object>>();
        private static readonly Dictionary<string, object> sharedInstances = new Dictionary<string, object>();

        public static readonly DependencyProperty ViewModelProperty =
            DependencyProperty.RegisterAttached("ViewModel", typeof(string), typeof(ViewModelLocator),
            new PropertyMetadata(null, OnViewModelChanged));

        public static string GetViewModel(DependencyObject obj)
        {
            return (string)obj.GetValue(ViewModelProperty);
        }

        public static void SetViewModel(DependencyObject obj, string value)
        {
            obj.SetValue(ViewModelProperty, value);
        }

        /// <summary>
        /// Registers every class of the given assemblies that carries [ExportViewModel].
        /// </summary>
        public static void AddAssemblies(IEnumerable<Assembly> assemblies)
        {
            lock (sync)
            {
                foreach (Type type in assemblies.SelectMany(a => a.GetTypes()))
                {
                    foreach (ExportViewModelAttribute export in type.GetCustomAttributes(typeof(ExportViewModelAttribute), false))
                    {
                        exports[export.Name] = type;
                    }
                }
            }
        }

        /// <summary>
        /// Registers the factory that supplies a constructor parameter of the given type; it gets
        /// the view the view model is created for.
        /// </summary>
        public static void AddService(Type contract, Func<FrameworkElement, object> factory)
        {
            lock (sync)
            {
                services[contract] = factory;
            }
        }

        /// <summary>
        /// Creates the view model exported under the name for the given view. A class marked
        /// [PartCreationPolicy(CreationPolicy.Shared)] is created once and then reused.
        /// </summary>
        public static object CreateViewModel(string name, FrameworkElement view)
        {
            lock (sync)
            {
                Type type;
                if (!exports.TryGetValue(name, out type))
                {
                    throw new InvalidOperationException(string.Format("No view model is exported as \"{0}\".", name));
                }

                object instance;
                if (sharedInstances.TryGetValue(name, out instance))
                {
                    return instance;
                }

                ConstructorInfo constructor =
                    type.GetConstructors(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                        .FirstOrDefault(c => c.IsDefined(typeof(ImportingConstructorAttribute), false))
                    ?? type.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, Type.EmptyTypes, null);
                if (constructor == null)
                {
                    throw new InvalidOperationException(string.Format("{0} has neither an importing nor a parameterless constructor.", type));
                }

                object[] arguments = constructor.GetParameters().Select(p =>
                {
                    Func<FrameworkElement, object> factory;
                    if (!services.TryGetValue(p.ParameterType, out factory))
                    {
                        throw new InvalidOperationException(string.Format("No service is registered for {0}.", p.ParameterType));
                    }
                    return factory(view);
                }).ToArray();
                instance = constructor.Invoke(arguments);

                var policy = (PartCreationPolicyAttribute)type.GetCustomAttributes(typeof(PartCreationPolicyAttribute), false).FirstOrDefault();
                if (policy != null && policy.CreationPolicy == CreationPolicy.Shared)
                {
                    sharedInstances[name] = instance;
                }
                return instance;
            }
        }

        private static void OnViewModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = d as FrameworkElement;
            var name = e.NewValue as string;
            if (view == null || string.IsNullOrEmpty(name) || DesignerProperties.GetIsInDesignMode(view))
            {
                return;
            }
            view.DataContext = CreateViewModel(name, view);
        }
    }
}
