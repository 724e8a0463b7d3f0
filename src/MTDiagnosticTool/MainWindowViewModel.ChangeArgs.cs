/*
 * Holds the cached property-change arguments that MainWindowViewModel uses to tell WPF bindings
 * which property changed, together with the class's NLog logger and a static default byte table.
 * Each field is built once, when the type is initialized, by handing Cinch's
 * ObservableHelper.CreateArgs a lambda that names one property of the view model. The setters in
 * the other partial files can then raise PropertyChanged with a ready-made args object instead of
 * a string literal. The fields are static, so every instance of the view model shares them, and
 * the other partial files of the class can read them by name. No field here reads another, so the
 * order in which the type initializer runs them does not matter.
 */
#region Using Statements


using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Dynamic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Cinch;
using MEFedMVVM.ViewModelLocator;
using System.ComponentModel.Composition;
using MahApps.Metro.Controls.Dialogs;
using MahApps.Metro;
using System.Windows.Interop;
using Telrero.USBLib;
using NLog;

using MTDiagnosticTool.Helpers;


#endregion

namespace MTDiagnosticTool
{
    public partial class MainWindowViewModel : ViewModelBase, IDisposable
    {
        #region Constants

        /// <summary>
        /// The property is named by a lambda, not a string, so renaming CurrentPage without
        /// updating this line fails to compile instead of silently breaking a binding. The lambda
        /// must stay a plain property access so the helper can read the member name from the
        /// expression tree.
        /// </summary>
        private static PropertyChangedEventArgs currentPageChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.CurrentPage);
        /// <summary>
        /// This is separate from currentPageChangeArgs. A view bound to IsHomePage only refreshes
        /// when these exact args are raised, even if its value changes together with CurrentPage.
        /// </summary>
        private static PropertyChangedEventArgs isHomePageChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.IsHomePage);

        /// <summary>
        /// These args name the button text and the speed, error and count values of the settings
        /// save. Each name gets its own args object, so the view re-reads only the property whose
        /// args are raised.
        /// </summary>
        private static PropertyChangedEventArgs saveSettingButtonTextChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.SaveSettingButtonText);
		private static PropertyChangedEventArgs saveSettingsSpeedChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.SaveSettingsSpeed);
		private static PropertyChangedEventArgs saveSettingsErrorsChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.SaveSettingsErrors);
		private static PropertyChangedEventArgs saveSettingsCountChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.SaveSettingsCount);

		/// <summary>
		/// AutoSaveSettings and AutoSaveSettingsIsRunning are two distinct names with two distinct
		/// args. Raising one does not refresh bindings on the other.
		/// </summary>
		private static PropertyChangedEventArgs autoSaveSettingsChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.AutoSaveSettings);
		private static PropertyChangedEventArgs autoSaveSettingsIsRunningChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.AutoSaveSettingsIsRunning);
		/// <summary>
		/// This run of IsOpen args, from StylusPipeIsOpen down to ScreenOrientationIsOpen, gives
		/// each open or closed flag its own notification. Adding another flag needs a new property
		/// on the class plus a matching line here that names it in the lambda.
		/// </summary>
		private static PropertyChangedEventArgs stylusPipeIsOpenChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.StylusPipeIsOpen);
		private static PropertyChangedEventArgs stylusIsOpenChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.StylusIsOpen);
		private static PropertyChangedEventArgs mouseIsOpenChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.MouseIsOpen);
		private static PropertyChangedEventArgs shadowIsOpenChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.ShadowIsOpen);
		private static PropertyChangedEventArgs deadbandIsOpenChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.DeadbandIsOpen);
		private static PropertyChangedEventArgs motionFiltersIsOpenChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.MotionFiltersIsOpen);
		private static PropertyChangedEventArgs newTouchDelayIsOpenChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.NewTouchDelayIsOpen);
		private static PropertyChangedEventArgs usbBootDelayIsOpenChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.USBBootDelayIsOpen);
		private static PropertyChangedEventArgs operatingSystemIsOpenChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.OperatingSystemIsOpen);
        private static PropertyChangedEventArgs multiTouchIsOpenChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.MultiTouchIsOpen);
		private static PropertyChangedEventArgs screenOrientationIsOpenChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.ScreenOrientationIsOpen);
		/// <summary>
		/// ScreenOrientationDescription has its own args, apart from ScreenOrientationIsOpen. A
		/// binding on the description text is not refreshed by raising the IsOpen args.
		/// </summary>
		private static PropertyChangedEventArgs screenOrientationDescriptionChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.ScreenOrientationDescription);
		/// <summary>
		/// Raising these args makes the view re-read the Views property as a whole. It says nothing
		/// about items added to or removed from an existing collection.
		/// </summary>
		private static PropertyChangedEventArgs viewsChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.Views);


		/// <summary>
		/// Region settings use a numeric suffix from 1 to 4 for the region index. Each region has
		/// one Enabled flag, four mask edges (Top, Bottom, Left, Right) and four rectangle values
		/// (Left, Top, Width, Height). That makes 4 + 16 + 16 = 36 args in this block.
		/// </summary>
		private static PropertyChangedEventArgs regionEnabled1ChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.RegionEnabled1);
        private static PropertyChangedEventArgs regionEnabled2ChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.RegionEnabled2);
        private static PropertyChangedEventArgs regionEnabled3ChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.RegionEnabled3);
        private static PropertyChangedEventArgs regionEnabled4ChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.RegionEnabled4);
        /// <summary>
        /// The mask args follow Top, Bottom, Left, Right for each region. This differs from the
        /// rectangle block below, so copy a line from the right block when adding or changing one.
        /// </summary>
        private static PropertyChangedEventArgs regionMaskTop1ChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.RegionMaskTop1);
        private static PropertyChangedEventArgs regionMaskBottom1ChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.RegionMaskBottom1);
        private static PropertyChangedEventArgs regionMaskLeft1ChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.RegionMaskLeft1);
        private static PropertyChangedEventArgs regionMaskRight1ChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.RegionMaskRight1);
        private static PropertyChangedEventArgs regionMaskTop2ChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.RegionMaskTop2);
        private static PropertyChangedEventArgs regionMaskBottom2ChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.RegionMaskBottom2);
        private static PropertyChangedEventArgs regionMaskLeft2ChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.RegionMaskLeft2);
        private static PropertyChangedEventArgs regionMaskRight2ChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.RegionMaskRight2);
        private static PropertyChangedEventArgs regionMaskTop3ChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.RegionMaskTop3);
        private static PropertyChangedEventArgs regionMaskBottom3ChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.RegionMaskBottom3);
        private static PropertyChangedEventArgs regionMaskLeft3ChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.RegionMaskLeft3);
        private static PropertyChangedEventArgs regionMaskRight3ChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.RegionMaskRight3);
        private static PropertyChangedEventArgs regionMaskTop4ChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.RegionMaskTop4);
        private static PropertyChangedEventArgs regionMaskBottom4ChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.RegionMaskBottom4);
        private static PropertyChangedEventArgs regionMaskLeft4ChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.RegionMaskLeft4);
        private static PropertyChangedEventArgs regionMaskRight4ChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.RegionMaskRight4);
        /// <summary>
        /// The rectangle args follow Left, Top, Width, Height for each region. For example,
        /// regionRectWidth3ChangeArgs names RegionRectWidth3, the width of region 3.
        /// </summary>
        private static PropertyChangedEventArgs regionRectLeft1ChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.RegionRectLeft1);
        private static PropertyChangedEventArgs regionRectTop1ChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.RegionRectTop1);
        private static PropertyChangedEventArgs regionRectWidth1ChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.RegionRectWidth1);
        private static PropertyChangedEventArgs regionRectHeight1ChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.RegionRectHeight1);
        private static PropertyChangedEventArgs regionRectLeft2ChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.RegionRectLeft2);
        private static PropertyChangedEventArgs regionRectTop2ChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.RegionRectTop2);
        private static PropertyChangedEventArgs regionRectWidth2ChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.RegionRectWidth2);
        private static PropertyChangedEventArgs regionRectHeight2ChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.RegionRectHeight2);
        private static PropertyChangedEventArgs regionRectLeft3ChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.RegionRectLeft3);
        private static PropertyChangedEventArgs regionRectTop3ChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.RegionRectTop3);
        private static PropertyChangedEventArgs regionRectWidth3ChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.RegionRectWidth3);
        private static PropertyChangedEventArgs regionRectHeight3ChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.RegionRectHeight3);
        private static PropertyChangedEventArgs regionRectLeft4ChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.RegionRectLeft4);
        private static PropertyChangedEventArgs regionRectTop4ChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.RegionRectTop4);
        private static PropertyChangedEventArgs regionRectWidth4ChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.RegionRectWidth4);
        private static PropertyChangedEventArgs regionRectHeight4ChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.RegionRectHeight4);

        /// <summary>
        /// Each port has eight args. The plural names (BaudRates, DataBits, StopBits) and the
        /// singular Com1BaudRate and Com1Parity are different properties. Com1BaudRates and
        /// Com1BaudRate differ by one letter, yet each has its own args, and raising one does not
        /// refresh a binding on the other.
        /// </summary>
        private static PropertyChangedEventArgs com1BaudRatesChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.Com1BaudRates);
        private static PropertyChangedEventArgs com1DataBitsChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.Com1DataBits);
        private static PropertyChangedEventArgs com1StopBitsChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.Com1StopBits);
        private static PropertyChangedEventArgs com1BaudRateChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.Com1BaudRate);
        private static PropertyChangedEventArgs com1ParityChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.Com1Parity);
        /// <summary>
        /// The three UsbMirror check flags (Touch, Shape, SS) each get their own args. A check box
        /// bound to one flag is not updated when another flag's args are raised.
        /// </summary>
        private static PropertyChangedEventArgs com1UsbMirrorTouchIsCheckedChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.Com1UsbMirrorTouchIsChecked);
        private static PropertyChangedEventArgs com1UsbMirrorShapeIsCheckedChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.Com1UsbMirrorShapeIsChecked);
        private static PropertyChangedEventArgs com1UsbMirrorSSIsCheckedChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.Com1UsbMirrorSSIsChecked);

        /// <summary>
        /// This block mirrors the Com1 block line for line with the Com2 prefix. A change to the
        /// set of port properties has to be made in both blocks to keep the two ports in step.
        /// </summary>
        private static PropertyChangedEventArgs com2BaudRatesChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.Com2BaudRates);
        private static PropertyChangedEventArgs com2DataBitsChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.Com2DataBits);
        private static PropertyChangedEventArgs com2StopBitsChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.Com2StopBits);
        private static PropertyChangedEventArgs com2BaudRateChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.Com2BaudRate);
        private static PropertyChangedEventArgs com2ParityChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.Com2Parity);
        private static PropertyChangedEventArgs com2UsbMirrorTouchIsCheckedChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.Com2UsbMirrorTouchIsChecked);
        private static PropertyChangedEventArgs com2UsbMirrorShapeIsCheckedChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.Com2UsbMirrorShapeIsChecked);
        private static PropertyChangedEventArgs com2UsbMirrorSSIsCheckedChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.Com2UsbMirrorSSIsChecked);

        /// <summary>
        /// GetCurrentClassLogger names the logger after the class that declares the field. Because
        /// the class is partial, this single static logger serves every partial file of
        /// MainWindowViewModel and all of its instances.
        /// </summary>
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// LedFailColor and LedFailColorBrush are separate names. A view bound to the brush is not
        /// refreshed by raising the color args, and the reverse is also true.
        /// </summary>
        private static PropertyChangedEventArgs totalFailedLedsChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.TotalFailedLeds);
        private static PropertyChangedEventArgs ledFailColorChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.LedFailColor);
        private static PropertyChangedEventArgs ledFailColorBrushChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.LedFailColorBrush);


        /// <summary>
        /// StencilList, CurrentStencil and SelectedStencilSource each have their own args.
        /// Replacing the list and changing the current item are reported as separate changes.
        /// </summary>
        private static PropertyChangedEventArgs stencilListChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.StencilList);

        private static PropertyChangedEventArgs currentStencilChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.CurrentStencil);

        private static PropertyChangedEventArgs selectedStencilSourceChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.SelectedStencilSource);

        /// <summary>
        /// CurrentScreenRotation and ScreenRotationList are separate notifications. One announces
        /// the chosen value and the other announces a new list object.
        /// </summary>
        private static PropertyChangedEventArgs currentScreenRotationChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.CurrentScreenRotation);

        private static PropertyChangedEventArgs screenRotationListChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.ScreenRotationList);

        /// <summary>
        /// Raising these args tells bindings to re-read the DrawControl property. Which object the
        /// property returns is decided where the property is defined.
        /// </summary>
        private static PropertyChangedEventArgs drawControlChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.DrawControl);

        /// <summary>
        /// These args cover InputSerialShowing, CMMode, ThicknessEnabled and StylusEnabled. The
        /// multi-line layout of the last two does not change anything; each field is still one args
        /// object for one property name.
        /// </summary>
        private static PropertyChangedEventArgs inputSerialShowingChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.InputSerialShowing);
        private static PropertyChangedEventArgs cmModeChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.CMMode);
        private static PropertyChangedEventArgs thicknessEnabledChangeArgs =
            ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.ThicknessEnabled);
        private static PropertyChangedEventArgs stylusEnabledChangeArgs =
            ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.StylusEnabled);

        /// <summary>
        /// This is the virtual-buttons entry for each port, kept next to each other rather than
        /// inside the Com1 and Com2 blocks above. When counting all the args for one port, include
        /// these lines.
        /// </summary>
        private static PropertyChangedEventArgs com1VirtualButtonsChangeArgs =
            ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.Com1VirtualButtons);
        private static PropertyChangedEventArgs com2VirtualButtonsChangeArgs =
            ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.Com2VirtualButtons);

        //usb changes
        private static PropertyChangedEventArgs deviceDetectedChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.DeviceDetected);
        /// <summary>
        /// StencilIsChecked sits in the usb group but is a different name from the stencil list
        /// args above. A check box bound to it only refreshes when these args are raised.
        /// </summary>
        private static PropertyChangedEventArgs stencilIsCheckedChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.StencilIsChecked);

        //progress changes
        private static PropertyChangedEventArgs saveSettingsProgressChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.SaveSettingsProgress);
        /// <summary>
        /// SaveSettingsProgress and SaveSettingsProgressTotal are separate notifications. If both
        /// values change together, both args must be raised for the view to show the new pair.
        /// </summary>
        private static PropertyChangedEventArgs saveSettingsProgressTotalChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.SaveSettingsProgressTotal);
        private static PropertyChangedEventArgs savingSettingsChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.SavingSettings);

        /// <summary>
        /// This group names the workspace, the busy flag and the enabled flag of each view
        /// (settings, diagnostic, test, upgrade, wizard). It also names the calibration flag, power
        /// state, selected settings tab, fullscreen flag, admin flag, log data and calibration
        /// status. Each gets exactly one args object.
        /// </summary>
        private static PropertyChangedEventArgs currentWorkSpaceChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.CurrentWorkSpace);
        private static PropertyChangedEventArgs workerBusyChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.WorkerBusy);
        private static PropertyChangedEventArgs settingsViewEnabledChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.SettingsViewEnabled);
        private static PropertyChangedEventArgs diagnosticViewEnabledChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.DiagnosticViewEnabled);
        /// <summary>
        /// IsCalibrating and CalibrationStatus, further down, are separate names. Raising one does
        /// not refresh a binding on the other.
        /// </summary>
        private static PropertyChangedEventArgs isCalibratingChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.IsCalibrating);
        private static PropertyChangedEventArgs testViewEnabledChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.TestViewEnabled);
        private static PropertyChangedEventArgs upgradeViewEnabledChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.UpgradeViewEnabled);
        private static PropertyChangedEventArgs wizardViewEnabledChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.WizardViewEnabled);
        private static PropertyChangedEventArgs powerStateChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.PowerState);
        private static PropertyChangedEventArgs selectedSettingsTabChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.SelectedSettingsTab);
        private static PropertyChangedEventArgs windowFullscreenChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.WindowFullscreen);
        private static PropertyChangedEventArgs adminUsbChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.AdminUsb);
        private static PropertyChangedEventArgs logDataChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.LogData);
        private static PropertyChangedEventArgs calibrationStatusChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.CalibrationStatus);
		/// <summary>
		/// There are eleven IsNNNReady flags, from Is401Ready through Is1040Ready. Each is its own
		/// property with its own args, so a binding to one flag reacts only when that flag's args
		/// are raised.
		/// </summary>
		private static PropertyChangedEventArgs is401ReadyChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.Is401Ready);
        private static PropertyChangedEventArgs is500ReadyChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.Is500Ready);
		private static PropertyChangedEventArgs is530ReadyChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.Is530Ready);
        private static PropertyChangedEventArgs is650ReadyChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.Is650Ready);
        private static PropertyChangedEventArgs is720ReadyChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.Is720Ready);
        private static PropertyChangedEventArgs is741ReadyChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.Is741Ready);
        private static PropertyChangedEventArgs is743ReadyChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.Is743Ready);
        private static PropertyChangedEventArgs is751ReadyChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.Is751Ready);
        private static PropertyChangedEventArgs is994ReadyChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.Is994Ready);
        private static PropertyChangedEventArgs is1033ReadyChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.Is1033Ready);
        private static PropertyChangedEventArgs is1040ReadyChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.Is1040Ready);
        /// <summary>
        /// Raising these args makes bindings re-read the Settings property itself. They do not
        /// report changes inside the object that Settings returns.
        /// </summary>
        private static PropertyChangedEventArgs settingsChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.Settings);
        private static PropertyChangedEventArgs testInProgressChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.TestInProgress);

        /// <summary>
        /// This group covers the serial number, the info popup message, the CM name and serial, the
        /// device revision, serial and name, the upgrade entry, the configuration view mode and
        /// both draw modes. As elsewhere in this file, the event carries the name taken from the
        /// lambda.
        /// </summary>
        private static PropertyChangedEventArgs serialNumberChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.SerialNumber);
        private static PropertyChangedEventArgs infoPopupMessageChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.InfoPopupMessage);
        private static PropertyChangedEventArgs cmNameChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.CMName);
        private static PropertyChangedEventArgs cmSerialChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.CMSerial);
        private static PropertyChangedEventArgs deviceRevChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.DeviceRev);
        private static PropertyChangedEventArgs deviceSerialChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.DeviceSerial);
        private static PropertyChangedEventArgs deviceNameChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.DeviceName);
        private static PropertyChangedEventArgs upgradeChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.Upgrade);
        private static PropertyChangedEventArgs configurationViewModeChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.ConfigurationViewMode);
        private static PropertyChangedEventArgs drawColorModeChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.DrawColorMode);
        private static PropertyChangedEventArgs drawModeChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.DrawMode);

        /// <summary>
        /// SetStatus and GetStatus are separate properties with separate args.
        /// </summary>
        private static PropertyChangedEventArgs setStatusChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.SetStatus);
        private static PropertyChangedEventArgs getStatusChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.GetStatus);

        /// <summary>
        /// Tests, CurrentTabitem, CompletedTests and ViewMode each get their own args. Note the
        /// lowercase "item" in CurrentTabitem: the event carries that exact spelling, and a binding
        /// path spelled differently would not match it.
        /// </summary>
        private static PropertyChangedEventArgs testsChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.Tests);
        private static PropertyChangedEventArgs currentTabitemChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.CurrentTabitem);
        private static PropertyChangedEventArgs completedTestsChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.CompletedTests);
        private static PropertyChangedEventArgs viewModeChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.ViewMode);
        
        
        /// <summary>
        /// These args name whatever member Dispatcher resolves to on MainWindowViewModel, which may
        /// be declared on the class or inherited. Raising them only makes bindings on that name
        /// re-read it.
        /// </summary>
        private static PropertyChangedEventArgs dispatcherChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.Dispatcher);
        private static PropertyChangedEventArgs ledIdsChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.LedIds);

        /// <summary>
        /// This is the setup group: the configuration, the sensor and LED bars, the selected
        /// camera, the camera flag, the camera configuration and the profile list.
        /// </summary>
        private static PropertyChangedEventArgs setupConfigurationChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.SetupConfiguration);
        private static PropertyChangedEventArgs sensorBarsChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.SensorBars);
        private static PropertyChangedEventArgs ledBarsChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.LedBars);
        private static PropertyChangedEventArgs selectedCameraChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.SelectedCamera);
        /// <summary>
        /// The field is spelled isACameraSelected, but the lambda names the property
        /// IsaCameraSelected. The event carries the property's spelling, so bindings must use
        /// IsaCameraSelected. Renaming the field would not change what is raised.
        /// </summary>
        private static PropertyChangedEventArgs isACameraSelectedChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.IsaCameraSelected);
        private static PropertyChangedEventArgs cameraConfigurationChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.CameraConfiguration);
        private static PropertyChangedEventArgs profileListChangeArgs = ObservableHelper.CreateArgs<MainWindowViewModel>(x => x.ProfileList);


        /// <summary>
        /// A static 24-byte table shared by every instance of the view model. Because the array
        /// itself is shared, any code that writes into it changes the bytes every instance sees.
        /// </summary>
        private static byte[] defaultSerial = new byte[]
                                      {
                                          0x34, 0, 0xFF, 0, 0xD3, 0, 5, 0,
                                          0x34, 0, 0x4E, 0, 0x32, 0, 0x32, 0,
                                          0x33, 0, 0x31, 0, 0x19, 0, 0x43, 0
                                      };

        #endregion
    }
}
