/*
 * Shows a splash window on its own STA background thread and returns a view model that the caller
 * uses to drive it. CreateSplashScreen starts the thread and waits until that thread has stored
 * its dispatcher in the view model before returning; the window itself is shown later through the
 * dispatcher queue. Content changes are queued onto that thread, and Dispose shuts its dispatcher
 * down, ending the message loop and the thread.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Threading;

namespace SplashScreen.Wpf
{
	public class SplashScreenManager
	{
		private static readonly object mutex = new object();

		public static ISplashScreen CreateSplashScreen()
		{
			lock (mutex)
			{
                var context = new SplashScreenWindowViewModel();

                var dispatcherReady = new AutoResetEvent(false);

				var thread = new Thread(() =>
					{
						// Must be set before dispatcherReady.Set(), because the caller resumes and may use
						// the dispatcher as soon as the event fires.
						context.Dispatcher = Dispatcher.CurrentDispatcher;
                        dispatcherReady.Set();

                        Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() => new SplashScreenWindow { DataContext = context }.Show()));

						Dispatcher.Run();
					});
				// WPF windows require a single-threaded apartment thread.
				thread.SetApartmentState(ApartmentState.STA);
				// A background thread does not keep the process alive if Dispose is never called.
				thread.IsBackground = true;
				thread.Start();

                dispatcherReady.WaitOne();

				return context;
			}
		}
	}

	internal class SplashScreenWindowViewModel : ISplashScreen, INotifyPropertyChanged
	{
	    private string message;
	    private object content;

	    public string Message
	    {
            get
            {
                return this.message;
            }
            set
            {
                if (this.Message == value)
                {
                    return;
                }
                this.message = value;
                this.OnPropertyChanged("Message");
            }
	    }

	    public object Content
	    {
            get
            {
                return this.content;
            }
            set
            {
                if (this.Content == value)
                {
                    return;
                }
                this.content = value;
                this.OnPropertyChanged("Content");
            }
	    }

	    public void SetContentObject(Type contentType)
	    {
	        // Builds the instance on the splash thread, so the type needs a public parameterless
	        // constructor and any UI element it creates belongs to that thread.
	        this.Dispatcher.BeginInvoke(new Action<Type>(input => { this.Content = Activator.CreateInstance(input); }), contentType);
	    }

	    public Dispatcher Dispatcher { get; set; }

	    public void Dispose()
	    {
	        if (this.Dispatcher != null)
	        {
	            this.Dispatcher.InvokeShutdown();
	            // Clearing the dispatcher makes a second Dispose do nothing.
	            this.Dispatcher = null;
	        }
	    }

	    public event PropertyChangedEventHandler PropertyChanged;

	    protected void OnPropertyChanged(string propertyName)
	    {
	        var handler = this.PropertyChanged;
	        if (handler != null)
	        {
	            handler(this, new PropertyChangedEventArgs(propertyName));
	        }
	    }
	}
}
