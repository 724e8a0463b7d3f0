// Stand-in for Cinch's event-to-command binding: runs a command, with EventToCommandArgs, when an
// element raises an event. In XAML:
//   <cinch:EventCommander.Mappings>
//       <cinch:CommandEventCollection>
//           <cinch:CommandEvent Event="MouseDown" Command="{Binding MouseDownCommand}" />
//       </cinch:CommandEventCollection>
//   </cinch:EventCommander.Mappings>
using System;
using System.Collections.Specialized;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

namespace Cinch
{
    public static class EventCommander
    {
        public static readonly DependencyProperty MappingsProperty =
            DependencyProperty.RegisterAttached("Mappings", typeof(CommandEventCollection), typeof(EventCommander),
            new PropertyMetadata(null, OnMappingsChanged));

        public static CommandEventCollection GetMappings(DependencyObject obj)
        {
            return (CommandEventCollection)obj.GetValue(MappingsProperty);
        }

        public static void SetMappings(DependencyObject obj, CommandEventCollection value)
        {
            obj.SetValue(MappingsProperty, value);
        }

        private static void OnMappingsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var mappings = e.NewValue as CommandEventCollection;
            if (mappings == null)
            {
                return;
            }
            foreach (CommandEvent mapping in mappings)
            {
                mapping.Subscribe(d);
            }
            ((INotifyCollectionChanged)mappings).CollectionChanged += (sender, args) =>
            {
                if (args.NewItems != null)
                {
                    foreach (CommandEvent mapping in args.NewItems)
                    {
                        mapping.Subscribe(d);
                    }
                }
            };
        }
    }

    public class CommandEventCollection : FreezableCollection<CommandEvent>
    {
        protected override Freezable CreateInstanceCore()
        {
            return new CommandEventCollection();
        }
    }

    /// <summary>
    /// One event of the element and the command it runs.
    /// </summary>
    public class CommandEvent : Freezable
    {
        public static readonly DependencyProperty EventProperty =
            DependencyProperty.Register("Event", typeof(string), typeof(CommandEvent), new PropertyMetadata(null));

        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register("Command", typeof(ICommand), typeof(CommandEvent), new PropertyMetadata(null));

        public static readonly DependencyProperty CommandParameterProperty =
            DependencyProperty.Register("CommandParameter", typeof(object), typeof(CommandEvent), new PropertyMetadata(null));

        public string Event
        {
            get { return (string)GetValue(EventProperty); }
            set { SetValue(EventProperty, value); }
        }

        public ICommand Command
        {
            get { return (ICommand)GetValue(CommandProperty); }
            set { SetValue(CommandProperty, value); }
        }

        public object CommandParameter
        {
            get { return GetValue(CommandParameterProperty); }
            set { SetValue(CommandParameterProperty, value); }
        }

        internal void Subscribe(object target)
        {
            EventInfo eventInfo = target.GetType().GetEvent(Event);
            if (eventInfo == null)
            {
                throw new ArgumentException(string.Format("{0} has no event {1}.", target.GetType(), Event));
            }
            MethodInfo handler = typeof(CommandEvent).GetMethod("OnEvent", BindingFlags.NonPublic | BindingFlags.Instance);
            eventInfo.AddEventHandler(target, Delegate.CreateDelegate(eventInfo.EventHandlerType, this, handler));
        }

        private void OnEvent(object sender, EventArgs e)
        {
            ICommand command = Command;
            var args = new EventToCommandArgs(sender, command, CommandParameter, e);
            if (command != null && command.CanExecute(args))
            {
                command.Execute(args);
            }
        }

        protected override Freezable CreateInstanceCore()
        {
            return new CommandEvent();
        }
    }
}
