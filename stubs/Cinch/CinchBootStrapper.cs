// Stand-in for Cinch's CinchBootStrapper: reads the view and popup attributes of the given
// assemblies and hands MEFedMVVM's ViewModelLocator the services view models import.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MEFedMVVM.ViewModelLocator;

namespace Cinch
{
    public static class CinchBootStrapper
    {
        public static void Initialise(IEnumerable<Assembly> assemblies)
        {
            List<Assembly> list = assemblies.ToList();
            var uiVisualizerService = new WPFUIVisualizerService();
            var messageBoxService = new WPFMessageBoxService();

            foreach (Type type in list.SelectMany(a => a.GetTypes()))
            {
                foreach (PopupNameToViewLookupKeyMetadataAttribute popup in type.GetCustomAttributes(typeof(PopupNameToViewLookupKeyMetadataAttribute), false))
                {
                    uiVisualizerService.Register(popup.PopupName, popup.ViewLookupKey);
                }
                foreach (ViewnameToViewLookupKeyMetadataAttribute view in type.GetCustomAttributes(typeof(ViewnameToViewLookupKeyMetadataAttribute), false))
                {
                    ViewResolver.Register(view.ViewName, view.ViewLookupKey);
                }
            }

            ViewModelLocator.AddService(typeof(IUIVisualizerService), view => uiVisualizerService);
            ViewModelLocator.AddService(typeof(IMessageBoxService), view => messageBoxService);
            ViewModelLocator.AddService(typeof(IOpenFileService), view => new WPFOpenFileService());
            ViewModelLocator.AddService(typeof(ISaveFileService), view => new WPFSaveFileService());
            ViewModelLocator.AddService(typeof(IViewAwareStatus), view => new ViewAwareStatus(view));
            ViewModelLocator.AddAssemblies(list);
        }
    }
}
