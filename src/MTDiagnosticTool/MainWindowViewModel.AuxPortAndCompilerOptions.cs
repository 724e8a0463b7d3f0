/*
 * Reads the device's serial and aux port settings and its compiler options through USB feature
 * reports, and exposes async handlers for compiler options, transform reset and the default screen
 * mask. Each load sets currentReadAcknowledgeId, then retries a report read until an Ok
 * acknowledge arrives, the retry limit is reached or cancellation is requested. LoadCOMReportAsync
 * replaces readAckEvent before each read, so the acknowledge that completes it must arrive after
 * the request. Received bytes are decoded into Settings and the Com1/Com2 bindable properties.
 */
using System;
using System.Windows;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;

using Microsoft.Win32;
using MahApps.Metro.Controls.Dialogs;

using NLog;

using Cinch;

using Telrero.USBLib;

using MEFedMVVM.ViewModelLocator;
using System.ComponentModel.Composition;


using Telerik.Windows.Controls;
using Telerik.Windows.Controls.Charting;

namespace MTDiagnosticTool
{
	public partial class MainWindowViewModel : Cinch.ViewModelBase, IDisposable
	{
		private async Task<bool> LoadAuxPortSettingsAsync()
		{
			AcknowledgeState ackState = AcknowledgeState.Fail;
			int retry;
			AcknowledgeEventArgs e = new AcknowledgeEventArgs();
			if (!Is1040Ready)
			{
				return false;
			}
			currentReadAcknowledgeId = (int)InFeatureReport.ComPort;
			// Retries until an Ok acknowledge, RETRYCOUNT attempts, or cancellation. If
			// cancellation is already requested, no read happens and ackState stays Fail,
			// so the load fails.
			for (retry = 0; retry < RETRYCOUNT && (ackState != AcknowledgeState.Ok && !token.IsCancellationRequested); retry++)
			{
				e = await LoadCOMReportAsync(InFeatureReport.ComPort, 0xFF);
				ackState = e.State;
			}

			if (ackState != AcknowledgeState.Ok)
			{
				SavingSettings = false;
				InfoPopupMessage = string.Format("Load Aux Port Failed. \n{0}", ackState.ToString());
				ShowInfoDialogFromAsync(null);
				return false;
			}

			// Bytes 1–8 describe the first port and bytes 9–16 the aux port. The four parameter
			// bytes are packed into a uint in machine byte order, so on little-endian hardware
			// bytes 00 4B 00 00 give 0x4B00 = 19200.
			Settings.ComPortFunction = (AuxPortFunction)e.Data[1];
			Settings.ComPortParameters = BitConverter.ToUInt32(new byte[] { e.Data[5], e.Data[6], e.Data[7], e.Data[8] }, 0);
			Com1Parity = GetParityFromParams(Settings.ComPortParameters);
			Com1StopBits = GetStopFromParams(Settings.ComPortParameters);
			Com1DataBits = GetDataFromParams(Settings.ComPortParameters);
			Com1BaudRate = GetBaudFromParams(Settings.ComPortParameters);

			Settings.AuxPortFunction = (AuxPortFunction)e.Data[9];
			Settings.AuxPortParameters = BitConverter.ToUInt32(new byte[] { e.Data[13], e.Data[14], e.Data[15], e.Data[16] }, 0);
			Com2Parity = GetParityFromParams(Settings.AuxPortParameters);
			Com2StopBits = GetStopFromParams(Settings.AuxPortParameters);
			Com2DataBits = GetDataFromParams(Settings.AuxPortParameters);
			Com2BaudRate = GetBaudFromParams(Settings.AuxPortParameters);

			// A serial aux port whose decoded baud rate is zero is shown as disabled.
			if (Settings.AuxPortFunction == AuxPortFunction.Serial && Com2BaudRate == 0)
			{
				Settings.AuxPortFunction = AuxPortFunction.Disabled;
			}
			return true;
		}

		private async Task<CompilerState> LoadCompilerOptions()
		{
			AcknowledgeState ackState = AcknowledgeState.Fail;
			AcknowledgeEventArgs e = new AcknowledgeEventArgs();
			currentReadAcknowledgeId = (int)InFeatureReport.CalibrationData;
			for (byte i = 0; i < RETRYCOUNT && (ackState != AcknowledgeState.Ok && !token.IsCancellationRequested); i++)
			{
				e = await LoadCalibrationAsync();
				ackState = e.State;
			}

			// Unlike the aux port load, a failure shows no dialog and yields the enum's default
			// value.
			if (ackState != AcknowledgeState.Ok)
			{
				return default(CompilerState);
			}
			return (CompilerState)e.Data[12];
		}

		public async void ExecuteReadCompilerOptions()
		{
			Settings.CompilerOptions = await LoadCompilerOptions();
			// Default settings are reapplied once the new compiler options are stored.
			ExecuteDefaultSettingsCommand(null);
		}

		public async void ResetTransformMatrix()
		{
			// The reset works on a clone, so Settings itself is not passed in.
			SettingsModel sm = Settings.Clone();
			await ResetTransforms(sm);
		}

		public async void ApplyDefaultScreenMask()
		{
			// Saving happens only when the transforms and mask loaded successfully.
			if (await LoadTransformsAndRegionsMaskAsync())
			{
				await SaveSettingsAsync("Default settings applied");
			}
		}

		private async Task<AcknowledgeEventArgs> LoadCOMReportAsync(InFeatureReport report, byte id = 0xFF)
		{
			readAckEvent = new TaskCompletionSource<AcknowledgeEventArgs>();

			var readAck = readAckEvent.Task;
			var buffer = new Byte[report.GetLength()];
			if (Is1040Ready == true)
			{
				// The buffer is resized to the Input report length, whatever report was asked for.
				buffer = new Byte[InFeatureReport.Input.GetLength()];
				buffer[0] = (byte)report;
				if (id != 0xFF)
				{
					buffer[1] = id;
				}
				TelreroUSB.Instance.ReadFeatureReportEx(buffer);
			}

			// The wait lasts up to TIMEOUT milliseconds.
			await Utility.TimeoutAfter(readAck, TIMEOUT);
			// Any task status other than RanToCompletion, such as one still waiting when the
			// timeout ends, is reported as a Timeout.
			if (readAck.Status != TaskStatus.RanToCompletion)
			{
				return new AcknowledgeEventArgs((int)report, AcknowledgeState.Timeout);
			}

			// The read buffer is attached only to an Ok acknowledge whose Id matches the pending
			// read. Any other acknowledge is returned without it.
			if (readAckEvent.Task.Result.State == AcknowledgeState.Ok &&
			    readAckEvent.Task.Result.Id == currentReadAcknowledgeId)
			{
				readAckEvent.Task.Result.Data = buffer;
			}
			return readAckEvent.Task.Result;
		}

	}
}
