/*
 * Disposable splash screen contract exposing a settable message and content type.
 */
using System;
using System.Windows.Threading;

namespace SplashScreen.Wpf
{
    public interface ISplashScreen : IDisposable
    {
        string Message { get; set; }

        void SetContentObject(Type objectType);
    }
}
