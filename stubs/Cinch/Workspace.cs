// Stand-in for Cinch's workspace pattern: a WorkspaceData names a view registered with
// [ViewnameToViewLookupKeyMetadata]; its WorkspaceView creates that view and hands it the data
// through IWorkSpaceAware.
using System;
using System.Collections.Generic;

namespace Cinch
{
    public interface IWorkSpaceAware
    {
        WorkspaceData WorkSpaceContextualData { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class ViewnameToViewLookupKeyMetadataAttribute : Attribute
    {
        public ViewnameToViewLookupKeyMetadataAttribute(string viewName, Type viewLookupKey)
        {
            ViewName = viewName;
            ViewLookupKey = viewLookupKey;
        }

        public string ViewName { get; private set; }

        public Type ViewLookupKey { get; private set; }
    }

    /// <summary>
    /// The views registered by name, as read from the attributes by CinchBootStrapper.
    /// </summary>
    public static class ViewResolver
    {
        private static readonly Dictionary<string, Type> views = new Dictionary<string, Type>();

        public static void Register(string viewName, Type viewType)
        {
            lock (views)
            {
                views[viewName] = viewType;
            }
        }

        public static object CreateView(string viewName)
        {
            Type viewType;
            lock (views)
            {
                if (!views.TryGetValue(viewName, out viewType))
                {
                    throw new ArgumentException(string.Format("No view is registered as \"{0}\".", viewName), "viewName");
                }
            }
            return Activator.CreateInstance(viewType);
        }
    }

    /// <summary>
    /// One workspace (tab): the name of its view, the group it belongs to and its caption.
    /// </summary>
    public class WorkspaceData
    {
        private object workspaceView;

        public WorkspaceData(string imagePath, string viewLookupKey, string group, string displayText)
        {
            ImagePath = imagePath;
            ViewLookupKey = viewLookupKey;
            Group = group;
            DisplayText = displayText;
        }

        public string ImagePath { get; private set; }

        public string ViewLookupKey { get; private set; }

        public string Group { get; private set; }

        public string DisplayText { get; private set; }

        /// <summary>
        /// The view registered under ViewLookupKey, created on first use. It keeps the
        /// DataContext it inherits from where it is shown.
        /// </summary>
        public object WorkspaceView
        {
            get
            {
                if (workspaceView == null)
                {
                    workspaceView = ViewResolver.CreateView(ViewLookupKey);
                    var aware = workspaceView as IWorkSpaceAware;
                    if (aware != null)
                    {
                        aware.WorkSpaceContextualData = this;
                    }
                }
                return workspaceView;
            }
        }
    }
}
