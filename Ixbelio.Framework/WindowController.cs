/*
 * Maps view model types to WPF window types and creates, tracks and closes those windows for the
 * view models. AddView must register a pair before Show or ShowAndDrag can build its window.
 * CreateWindow wires DataContext, CloseView and the Closed handlers. Non-modal windows stay in
 * _windows until closed, and window activation updates _activeWindow, which backs ActiveViewModel
 * and modal ownership. Dialog and dispatcher helpers round it out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Threading;

namespace Ixbelio.Framework
{
    public static class WindowController
    {
        private static Dictionary<Type, Type> _viewModelToView = new Dictionary<Type, Type>();
        private static Dispatcher _dispatcher = null;
        private static Dictionary<WindowViewModel, Window> _windows = new Dictionary<WindowViewModel, Window>();
        private static Window _activeWindow = null;

        public static void AddView(Type viewModel, Type view)
        {
            // IsSubclassOf excludes the type itself, so Window and WindowViewModel themselves are
            // rejected and only derived types register.
            if (!view.IsSubclassOf(typeof(Window)))
                throw new ArgumentException("view must inherit from Window", "view");
            if (!viewModel.IsSubclassOf(typeof(WindowViewModel)))
                throw new ArgumentException("viewModel must inherit from BaseViewModel", "viewModel");

            _viewModelToView.Add(viewModel, view);
        }

        public static void Show(WindowViewModel viewModel, bool modal = true, bool ownerWindow = false)
        {
            var window = CreateWindow(viewModel);

            if (modal)
            {
                // Owner is the window found active at the last activation of a window made here,
                // or null if there was none.
                if (ownerWindow)
                    window.Owner = _activeWindow;
                // Blocks until the dialog closes. The window is never entered in _windows, so
                // HideWindow, ShowWindow and ActivateWindow cannot reach it.
                window.ShowDialog();
            }
            else
            {
                _windows.Add(viewModel, window);
                window.Show();
            }
        }

        public static void ShowAndDrag(WindowViewModel viewModel, Point? p)
        {
            var window = CreateWindow(viewModel);

            if (p != null)
            {
                // Places the window's top-left corner 50 units up and left of p. For example, p
                // (400, 300) gives Left 350 and Top 250, so the pointer lands inside the new
                // window.
                window.Left = p.Value.X - 50;
                window.Top = p.Value.Y - 50;
            }

            _windows.Add(viewModel, window);
            window.Show();
            // DragMove needs the left mouse button held down, so this must run while the user is
            // still dragging.
            window.DragMove();
        }

        public static Microsoft.Win32.FileDialog CreateFileDialog(FileDialogType dialogType)
        {
            switch (dialogType)
            {
                case FileDialogType.Open:
                    return new Microsoft.Win32.OpenFileDialog();
                case FileDialogType.Save:
                    return new Microsoft.Win32.SaveFileDialog();
                default:
                    // Any other value yields null, which ShowFileDialog rejects.
                    return null;
            }
        }

        public static bool? ShowFileDialog(Microsoft.Win32.FileDialog fileDialog)
        {
            if (fileDialog == null)
                throw new InvalidOperationException("The file dialog must be created before showing it");

            return fileDialog.ShowDialog();
        }

        public static bool? ShowFolderDialog(Microsoft.Win32.FileDialog fileDialog)
        {
            if (fileDialog == null)
                throw new InvalidOperationException("The file dialog must be created before showing it");

            // Copies the title, tag and start folder into a Forms dialog, then writes the chosen
            // path back into fileDialog.FileName.
            var openFileDialog = new System.Windows.Forms.OpenFileDialog()
            {
                Filter = "Folders|\n",
                AddExtension = false,
                CheckFileExists = false,
                DereferenceLinks = true,
                Multiselect = false,
                Tag = fileDialog.Tag,
                Title = fileDialog.Title,
                InitialDirectory = fileDialog.InitialDirectory
            };

            var result = FolderSelectDialog.ShowDialog(openFileDialog);
            fileDialog.FileName = openFileDialog.FileName;
            return result;
        }

        public static void Print(DocumentPaginator dp, string description)
        {
            var printDialog = new PrintDialog();
            if (printDialog.ShowDialog() == true)
                printDialog.PrintDocument(dp, description);
        }

        public static void Message(string message, string caption)
        {
            MessageBox.Show(message, caption, MessageBoxButton.OK);
        }

        public static bool Confirm(string message, string caption)
        {
            return MessageBox.Show(message, caption, MessageBoxButton.OKCancel) == MessageBoxResult.OK;
        }

        public static void Dispatch(Action action)
        {
            // Uses the dispatcher captured when the first window was created, else the
            // application's. With neither, the action runs inline on the calling thread.
            var dispatcher = _dispatcher ?? Application.Current?.Dispatcher;
            if (dispatcher == null)
                action();
            else
                dispatcher.Invoke(action);
        }

        public static void RefreshCommandStatus()
        {
            CommandManager.InvalidateRequerySuggested();
        }

        public static WindowViewModel ActiveViewModel
        {
            get { return _activeWindow?.DataContext as WindowViewModel; }
        }

        private static Window CreateWindow(WindowViewModel viewModel)
        {
            if (!_viewModelToView.ContainsKey(viewModel.GetType()))
                throw new ArgumentException("Unrecognized viewmodel type", "viewModel");

            if (_dispatcher == null)
                _dispatcher = Dispatcher.CurrentDispatcher;

            var viewType = _viewModelToView[viewModel.GetType()];
            // A view without a parameterless constructor is given the view model as its
            // constructor argument.
            var window = (viewType.GetConstructor(Type.EmptyTypes) == null ? Activator.CreateInstance(viewType, viewModel) : Activator.CreateInstance(viewType)) as Window;
            window.DataContext = viewModel;
            // Lets the view model close its window through CloseViewCommand.
            viewModel.CloseView = new Action(() =>
            {
                window.Close();
            });
            // Closing the window by any route closes the view model and drops it from _windows.
            window.Closed += viewModel.CloseViewModel;
            window.Closed += (s, e) => _windows.Remove(viewModel);
            window.Activated += Window_Activated;
            return window;
        }

        public static void HideWindow(WindowViewModel vm)
        {
            // Throws KeyNotFoundException unless vm was shown non-modally and its window is still
            // open.
            _windows[vm].Hide();
        }

        public static void ShowWindow(WindowViewModel vm)
        {
            _windows[vm].Show();
        }

        public static void ActivateWindow(WindowViewModel vm)
        {
            _windows[vm].WindowState = WindowState.Normal;
            _windows[vm].Activate();
        }

        private static void Window_Activated(object sender, EventArgs e)
        {
            // Looks the active window up across all application windows rather than using sender.
            // The result is null when none is active.
            _activeWindow = Application.Current.Windows.Cast<Window>().SingleOrDefault(x => x.IsActive);
        }
    }
}
