/*
 * Base view model for every wizard page. Each settings page view model alongside it derives from
 * it. It provides Id, Name, IsChecked and IsCompleted, and each of their setters raises its change
 * notification without checking for equality. The attribute exports it under a key for the
 * MEFedMVVM view-model locator.
 */
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;

using Cinch;
using MEFedMVVM.ViewModelLocator;

namespace MTDiagnosticTool
{
	[ExportViewModel("ConfigWizardPageBaseViewModel")]
	public class PageBaseViewModel : ViewModelBase, IPage
	{
		/// <summary>
		/// The constructor always replaces this initial value through Name, so "Wizard" is never
		/// seen.
		/// </summary>
		private string name = "Wizard";
		private TestStatus status;

		/// <summary>
		/// Pages start with an id of 1 until a caller assigns one through Id.
		/// </summary>
		private int id = 1;
		private bool isChecked;
		private string message;
		private bool isCompleted;

		/// <summary>
		/// The constructor is marked with an ImportingConstructor attribute, to allow MEF to know how to create this object
		/// </summary>
		[ImportingConstructor]
		public PageBaseViewModel()
		{
			// Assigned through Name, so the change is raised. Derived constructors run after this
			// one, and they keep this name unless they set Name themselves.
			Name = "Wizard Page Base";
		}

		#region Variables

		#endregion

		#region Property Change Args
		static PropertyChangedEventArgs idChangeArgs = ObservableHelper.CreateArgs<PageBaseViewModel>(x => x.Id);
		static PropertyChangedEventArgs isCompletedChangeArgs = ObservableHelper.CreateArgs<PageBaseViewModel>(x => x.IsCompleted);
		static PropertyChangedEventArgs isCheckedChangeArgs = ObservableHelper.CreateArgs<PageBaseViewModel>(x => x.IsChecked);
		static PropertyChangedEventArgs nameChangeArgs = ObservableHelper.CreateArgs<PageBaseViewModel>(x => x.Name);
		#endregion

		#region Properties
		public int Id
		{
			get
			{
				return id;
			}
			set
			{
				id = value;
				NotifyPropertyChanged(idChangeArgs);
			}
		}
		public bool IsCompleted
		{
			get
			{
				return isCompleted;
			}
			set
			{
				isCompleted = value;
				NotifyPropertyChanged(isCompletedChangeArgs);
			}
		}
		public bool IsChecked
		{
			get
			{
				return isChecked;
			}
			set
			{
				isChecked = value;
				NotifyPropertyChanged(isCheckedChangeArgs);
			}
		}
		public string Name
		{
			get
			{
				return name;
			}
			set
			{
				name = value;
				NotifyPropertyChanged(nameChangeArgs);
			}
		}
		#endregion
	}
}
