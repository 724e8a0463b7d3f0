/*
 * Lets the user drag four corner grips on a canvas to set the Top, Bottom, Left and Right mask
 * values in the view model's Settings, as percentages of the screenSize element. The grip's
 * left-button handler records which grip was pressed. The canvas mouse-down stores the pointer
 * position and captures the mouse on that grip. Each move turns the pointer's movement into a new
 * offset and percentage, and mouse-up releases capture and resets the shared current state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MTDiagnosticTool
{
	/// <summary>
	/// Interaction logic for AdvancedConfigSetupHardwareView.xaml
	/// </summary>
	public partial class AdvancedConfigSetupHardwareView
	{
		/// <summary>
		/// Default contructor.
		/// </summary>
		public AdvancedConfigSetupHardwareView()
		{
			InitializeComponent();
		}

		private void Canvas_MouseDown(object sender, MouseButtonEventArgs e)
		{
			// A press that did not start on a grip leaves no element recorded, so there is nothing
			// to capture.
			if(current.InputElement == null) return;
			current.X = Mouse.GetPosition((IInputElement)sender).X;
			current.Y = Mouse.GetPosition((IInputElement)sender).Y;

			// Capture keeps move and up events arriving after the pointer leaves the small grip.
			current.InputElement.CaptureMouse();
		}

		private void Canvas_MouseUp(object sender, MouseButtonEventArgs e)
		{
			if(current.InputElement != null)
			{
				current.InputElement.ReleaseMouseCapture();

				current.IsDragging = false;
				// A fresh Element clears the recorded grip, so the next press starts empty.
				current = new Element();
			}
		}

		private void Canvas_MouseMove(object sender, MouseEventArgs e)
		{
			if(e.LeftButton == MouseButtonState.Pressed)
				current.IsDragging = true;
			if(current.IsDragging && current.InputElement != null)
			{
				double currentElementX = Mouse.GetPosition((IInputElement)sender).X;
				double currentElementY = Mouse.GetPosition((IInputElement)sender).Y;

				Transform currentTransform = ((UIElement)current.InputElement).RenderTransform;
				double currentOffsetX = currentTransform.Value.OffsetX, currentOffsetY = currentTransform.Value.OffsetY;

				if(canvas.FindName(current.Name) is System.Windows.Shapes.Rectangle)
				{
					MainWindowViewModel dataContext = DataContext as MainWindowViewModel;
					// The transform's current offset plus the pointer's movement since the last
					// stored position.
					double newOffsetY = currentOffsetY + currentElementY - current.Y;
					double newOffsetX = currentOffsetX + currentElementX - current.X;

					// This equals offset divided by size: a height of 400 and an offset of 100
					// give (1 - 300/400) * 100 = 25 percent.
					double newYPercent = (1 - ((screenSize.ActualHeight - newOffsetY) / screenSize.ActualHeight)) * 100;
					double newXPercent = (1 - ((screenSize.ActualWidth - newOffsetX) / screenSize.ActualWidth)) * 100;

					switch(current.Name)
					{
						case "BRGrip":
							// A grip moves only if its new edges stay on the correct side of the
							// opposite edges. Otherwise the move is ignored.
							if(newXPercent >= dataContext.Settings.LeftMask && newYPercent >= dataContext.Settings.TopMask)
							{
								dataContext.Settings.BottomMask = newYPercent;
								dataContext.Settings.RightMask = newXPercent;
							}
							break;
						case "TRGrip":
							if(newXPercent >= dataContext.Settings.LeftMask && newYPercent <= dataContext.Settings.BottomMask)
							{
								dataContext.Settings.TopMask = newYPercent;
								dataContext.Settings.RightMask = newXPercent;
							}
							break;
						case "BLGrip":
							if(newXPercent <= dataContext.Settings.RightMask && newYPercent >= dataContext.Settings.TopMask)
							{
								dataContext.Settings.BottomMask = newYPercent;
								dataContext.Settings.LeftMask = newXPercent;
							}
							break;
						case "TLGrip":
							if(newXPercent <= dataContext.Settings.RightMask && newYPercent <= dataContext.Settings.BottomMask)
							{
								dataContext.Settings.TopMask = newYPercent;
								dataContext.Settings.LeftMask = newXPercent;
							}
							break;
					}
				}

				// Stored on every move, so the next change is measured from here even when no mask
				// changed.
				current.X = currentElementX;
				current.Y = currentElementY;
			}
		}

		private void Grip_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			current.InputElement = (IInputElement)sender;
			System.Windows.Shapes.Rectangle element = (System.Windows.Shapes.Rectangle)sender;
			if(element == null) return;
			current.Name = element.Name;
		}

		private Element current = new Element();
	}
}
