/*
 * Keeps a static registry of storyboards keyed by a string ID set through the attached ID
 * property, and runs a caller's callback once that storyboard completes. Setting the ID on a
 * Storyboard registers it and hooks its Completed event. PlayStoryboard stores the callback and
 * begins the storyboard. The Completed handler invokes whichever callback is stored at the moment
 * it fires. If no storyboard is registered for the ID, PlayStoryboard calls the callback at once.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media.Animation;

namespace MTDiagnosticTool.Helpers
{
    public delegate void Callback (object state);
    public static class StoryboardManager
    {
        public static DependencyProperty IDProperty = DependencyProperty.RegisterAttached("ID", typeof(string), typeof(StoryboardManager), new PropertyMetadata(null, OnIDChanged));
        static void OnIDChanged(DependencyObject obj, DependencyPropertyChangedEventArgs e)
        {
            Storyboard storyboard = obj as Storyboard;
            if (storyboard == null)
                return;

            string id = e.NewValue as string;
            // The first storyboard registered under an ID wins; a later storyboard with the same
            // ID is neither stored nor hooked.
            if (_storyboards.ContainsKey(id))
                return;
            storyboard.Completed += (sender, args) => { _storyboards[id].Callback(); };
            _storyboards[id] = new StoryboardInfo { Storyboard = storyboard, Callback = null };
        }
        public static void PlayStoryboard(string id, Callback callback, object state )
        {
            if (_storyboards.ContainsKey(id) == false)
            {
                callback(state);
                return;
            }
            StoryboardInfo info = _storyboards[id];
            // This replaces any earlier callback on the shared info object, so if the storyboard
            // is played twice before it completes, only the latest callback runs.
            info.Callback = new Action(() => { callback(state); });

            info.Storyboard.Begin();
        }

        private class StoryboardInfo
        {
            public Storyboard Storyboard { get; set; }
            public Action Callback { get; set; }
        }

        private static Dictionary<string, StoryboardInfo> _storyboards = new Dictionary<string, StoryboardInfo>();


        public static void SetID(DependencyObject target, string id)
        {
            target.SetValue(IDProperty, id);
        }
        public static string GetID(DependencyObject target)
        {
            return target.GetValue(IDProperty) as string;
        }
    }
}
