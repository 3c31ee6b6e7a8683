using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Threading;
using Avalonia.Xaml.Interactions.Core;
using Avalonia.Xaml.Interactions.Custom;
using Avalonia.Xaml.Interactivity;
using Serilog;
using SolviTra.Core.DeepManager.Shell.Controls.ViewModels;
using SolviTra.Avalonia.Infrastructure.Common.Shells.Views;
using SolviTra.Avalonia.Infrastructure.Common;

namespace SolviTra.Core.DeepManager.Shell.Controls.Views
{
	public partial class ShellView : DefaultShellView
	{
		/// <summary>
		/// Set only when the view model asks to close; OnClosing checks it.
		/// </summary>
		private bool ClosingRequested { get; set; } = false;

		public ShellView()
		{
			this.InitializeComponent();
			this.AttachDevTools();
			AddHandler(GotFocusEvent, OnAnyGotFocus);
		}

		private readonly List<KeyBinding> _plainKeyBindings = new();

		/// <summary>
		/// Key bindings run before the focused control sees the key, so the shortcuts without a
		/// modifier (F, P, R, E, T, backtick, ...) step aside while a text box has the focus and
		/// the typed letters reach it.
		/// </summary>
		private void OnAnyGotFocus(object? sender, GotFocusEventArgs e)
		{
			if (e.Source is TextBox)
			{
				_plainKeyBindings.AddRange(KeyBindings.Where(binding => binding.Gesture?.KeyModifiers == KeyModifiers.None));
				foreach (var binding in _plainKeyBindings)
					KeyBindings.Remove(binding);
			}
			else
			{
				KeyBindings.AddRange(_plainKeyBindings);
				_plainKeyBindings.Clear();
			}
		}

		#region 

		protected override void OnOpened(EventArgs e)
		{
			var viewModel = DataContext as ShellViewModel;
			// Ÿ ȣ, ̺Ʈ 
			viewModel.ClosingRequested += ShellViewModel_ClosingRequested;

			base.OnOpened(e);
		}

		protected override void OnClosed(EventArgs e)
		{
			var viewModel = DataContext as ShellViewModel;
			// Ÿ ȣ, ̺Ʈ 
			viewModel.ClosingRequested -= ShellViewModel_ClosingRequested;

			// Only a close that really happens ends the log; a cancelled one leaves it writing.
			Log.CloseAndFlush();

			base.OnClosed(e);
		}
		#endregion ʱȭ, 

		protected override void OnClosing(WindowClosingEventArgs e)
		{
			// Any close that the view model did not ask for is cancelled, so the window stays
			// open.
			if (this.ClosingRequested == false) e.Cancel = true;

			base.OnClosing(e);
		}

		// ViewModeῡ ÿ
		private void ShellViewModel_ClosingRequested() 
		{
			// Must be set before Close, or OnClosing cancels this close as well.
			this.ClosingRequested = true;

			Close();
		}
	}
}
