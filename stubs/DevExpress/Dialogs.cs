// Stands in for DevExpress WPF (DevExpress.Xpf.Dialogs and DevExpress.Mvvm): the folder browser dialog and DelegateCommand.
using System;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Microsoft.Win32;

namespace DevExpress.Xpf.Dialogs
{
    /// <summary>Lets the user pick a folder (the system folder dialog), starting at SelectedPath or its nearest existing parent.</summary>
    public class DXFolderBrowserDialog
    {
        public string Description { get; set; }

        public string SelectedPath { get; set; }

        public bool ShowNewFolderButton { get; set; } = true;

        public bool? ShowDialog(Window owner)
        {
            string start = SelectedPath;
            while (!string.IsNullOrEmpty(start) && !Directory.Exists(start)) start = Path.GetDirectoryName(start);
            var dialog = new OpenFolderDialog { Title = Description, InitialDirectory = start };
            bool? picked = owner == null ? dialog.ShowDialog() : dialog.ShowDialog(owner);
            if (picked == true) SelectedPath = dialog.FolderName;
            return picked;
        }
    }
}

namespace DevExpress.Mvvm
{
    public class DelegateCommand : ICommand
    {
        private readonly Action _execute;

        public DelegateCommand(Action execute) { _execute = execute; }

        public event EventHandler CanExecuteChanged { add { } remove { } }

        public bool CanExecute(object parameter) => true;

        public void Execute(object parameter) => _execute();
    }
}
