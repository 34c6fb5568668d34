using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace velveLin.Configure
{
	/// <summary>
	/// Interaction logic for MainWindow.xaml
	/// </summary>
	public partial class MainWindow : Window
	{
		public MainWindow()
		{
			InitializeComponent();
			try
			{
				ViewModel = ((App) Application.Current)._serviceProvider.GetService<MainViewModel>();
				DataContext = ViewModel;
				Loaded += MainWindow_Loaded;
			}
			catch (Exception exception)
			{
				// Resolving the view model runs its constructor, which reads and writes settings,
				// so load errors surface here and close the window once it has been shown.
				exception.ShowError("Failed to load", ((App) Application.Current)._serviceProvider.GetService<ILogger<App>>());
				Dispatcher.BeginInvoke(new Action(Close));
			}
		}

		async void MainWindow_Loaded(object sender, RoutedEventArgs e)
		{
			if (!ViewModel.Companies.Any())
			{
				// Waits before opening the picker on an empty list, leaving the window on screen
				// first.
				await Task.Delay(2000);
				ViewModel.AddCompany.Execute(null);
			}
		}

		MainViewModel ViewModel { get; }
	}
}
