// Stand-in for MEFedMVVM's ExportViewModel attribute: names a view model that a view asks for
// through ViewModelLocator.ViewModel.
using System;

namespace MEFedMVVM.ViewModelLocator
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class ExportViewModelAttribute : Attribute
    {
        public ExportViewModelAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }
}
