/*
 * Chooses the DataTemplate for each configuration page view model by comparing the item's exact
 * runtime type, so a subclass never falls through to an entry for its base class. Each wizard page
 * type maps to one wizard template. Items whose type is exactly PageBaseViewModel are told apart
 * by Name and get an advanced template. Anything else, including an unknown name, gets
 * PageBaseTemplate.
 */
using System;
using System.Windows.Controls;
using System.Windows;

namespace MTDiagnosticTool
{
    /// <summary>
    /// Any template property left unset makes SelectTemplate return null for the pages that map to
    /// it.
    /// </summary>
    public class ConfigPageTemplateSelector : DataTemplateSelector
    {
        // Templates used when in wizard mode
        public DataTemplate PageBaseTemplate { get; set; }
        public DataTemplate HomeTemplate { get; set; }
        public DataTemplate OSTemplate { get; set; }
        public DataTemplate ScreenRotationTemplate { get; set; }
        public DataTemplate MultiTouchSupportTemplate { get; set; }
        public DataTemplate MouseOptionsTemplate { get; set; }
        public DataTemplate USBBootDelayTemplate { get; set; }
        public DataTemplate MotionTemplate { get; set; }
        public DataTemplate TouchRejectTemplate { get; set; }
        public DataTemplate DeadBandTemplate { get; set; }
        public DataTemplate NewTouchDelayTemplate { get; set; }
        public DataTemplate ShadowTemplate { get; set; }
        public DataTemplate StylusTemplate { get; set; }
        public DataTemplate CalibrationTemplate { get; set; }
        public DataTemplate FinishTemplate { get; set; }
        // Templates used when in advanced mode
        public DataTemplate AdvancedHomeTemplate { get; set; }
        public DataTemplate AdvancedOSTemplate { get; set; }
        public DataTemplate AdvancedEnableFeaturesTemplate { get; set; }
        public DataTemplate AdvancedSetupHardwareTemplate { get; set; }
        public DataTemplate AdvancedTouchPerformanceTemplate { get; set; }

        /// <summary>
        /// A null item throws NullReferenceException at the first GetType call, before any template
        /// is chosen.
        /// </summary>
        public override DataTemplate SelectTemplate(Object item, DependencyObject container)
        {
            // Exact comparison: ConfigWizardHomeViewModel derives from PageBaseViewModel yet lands
            // here and never reaches the Name switch below.
            if (item.GetType() == typeof(ConfigWizardHomeViewModel))
            {
                return HomeTemplate;
            }
            else if (item.GetType() == typeof(OSViewModel))
            {
                return OSTemplate;
            }
            else if (item.GetType() == typeof(ScreenRotationViewModel))
            {
                return ScreenRotationTemplate;
            }
            else if (item.GetType() == typeof(MultiTouchSupportViewModel))
            {
                return MultiTouchSupportTemplate;
            }
            else if (item.GetType() == typeof(MouseOptionsViewModel))
            {
                return MouseOptionsTemplate;
            }
            else if (item.GetType() == typeof(USBBootDelayViewModel))
            {
                return USBBootDelayTemplate;
            }
            else if (item.GetType() == typeof(MotionViewModel))
            {
                return MotionTemplate;
            }
            else if (item.GetType() == typeof(TouchRejectViewModel))
            {
                return TouchRejectTemplate;
            }
            else if (item.GetType() == typeof(DeadBandViewModel))
            {
                return DeadBandTemplate;
            }
            else if (item.GetType() == typeof(NewTouchDelayViewModel))
            {
                return NewTouchDelayTemplate;
            }
            else if (item.GetType() == typeof(ShadowViewModel))
            {
                return ShadowTemplate;
            }
            else if (item.GetType() == typeof(StylusViewModel))
            {
                return StylusTemplate;
            }
            else if (item.GetType() == typeof(CalibrationViewModel))
            {
                // CalibrationViewModel, also a PageBaseViewModel subclass, gets
                // CalibrationTemplate by the same exact match.
                return CalibrationTemplate;
            }
            else if (item.GetType() == typeof(ConfigWizardViewModel))
            {
                // A ConfigWizardViewModel item is shown with the finish page template.
                return FinishTemplate;
            }
            else if (item.GetType() == typeof(PageBaseViewModel))
            {
                // The cast cannot fail here, because the exact type was just checked.
                PageBaseViewModel pageBaseViewModel = item as PageBaseViewModel;
                // Names must match these strings exactly, case included; an unmatched name leaves
                // the switch and falls through to PageBaseTemplate.
                switch (pageBaseViewModel.Name)
                {
                    case "Home":
                        return AdvancedHomeTemplate;
                    case "Operating System":
                        return AdvancedOSTemplate;
                    case "Enable Features":
                        return AdvancedEnableFeaturesTemplate;
                    case "Setup Hardware":
                        return AdvancedSetupHardwareTemplate;
                    case "Touch Performance":
                        return AdvancedTouchPerformanceTemplate;
                }
            }
            // Fallback for any other type and for PageBaseViewModel items with an unmatched name.
            return PageBaseTemplate;
        }

    }
}
