/*
 * Builds the company list from settings when it is constructed, and writes the list back whenever
 * a company is added or removed. Settings come from the app config file if it exists. Otherwise
 * the user config file is read and saved to the app file, which deletes the user file. With
 * neither file, defaults are saved.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using GalaSoft.MvvmLight.Command;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;
using velveLin.Settings;
using Newtonsoft.Json;

namespace velveLin.Configure
{
	public class MainViewModel
	{
		public MainViewModel(Sync sync, ILogger<MainViewModel> logger)
		{
			Sync = sync;
			Logger = logger;
			if (File.Exists(SyncExtensions.AppConfigFile))
			{
				Settings = LoadSettings(SyncExtensions.AppConfigFile);
			}
			else if (File.Exists(SyncExtensions.UserConfigFile))
			{
				Settings = LoadSettings(SyncExtensions.UserConfigFile);
				SaveSettings();
			}
			else
			{
				Settings = new AppSettings();
				SaveSettings();
			}
		}

		AppSettings LoadSettings(string settingsPath)
		{
			// Each stored company becomes a view model marked Connected, so it passes the
			// Connected filter in SaveSettings on the next write.
			var settings = JsonConvert.DeserializeObject<AppSettings>(File.ReadAllText(settingsPath));
			foreach (var company in settings.Companies)
				Companies.Add(new CompanyViewModel(Sync, Logger)
				{
					Name = company.Name, 
					FileName = company.FileName, 
					Connected = true
				});
			return settings;
		}


		public Sync Sync { get; }
		public ILogger Logger { get; }
		public ObservableCollection<CompanyViewModel> Companies { get; } = new ObservableCollection<CompanyViewModel>();

		public AppSettings Settings { get; private set; }
		
		public ICommand AddCompany => new RelayCommand(async () =>
		{
			var dialog = new OpenFileDialog
			{
				Filter = "QuickBooks|*.qbw",
				CheckFileExists = true,
				Title = "Add Company",
				InitialDirectory = GetQuickBooksFolder(),
				ValidateNames = false,
			};

			// ShowDialog returns a nullable bool, so cancel (false) and no result (null) both skip
			// adding.
			if (dialog.ShowDialog(Application.Current.MainWindow) == true)
			{
				try
				{
					// If reading the name throws, nothing is added and the settings are not
					// rewritten.
					var name = Sync.GetCompanyName(dialog.FileName);
					Companies.Add(new CompanyViewModel(Sync, Logger)
					{
						FileName = dialog.FileName, 
						Name = name, 
						Connected = true
					});
					SaveSettings();
				}
				catch (Exception exception)
				{
					Helpers.ShowError(exception, $"Failed to add company from {dialog.FileName}", Logger);
				}
			}

		});

		/// <summary>
		/// Disabled while the company is syncing.
		/// </summary>
		public ICommand RemoveCompany => new RelayCommand<CompanyViewModel>(company =>
		{
			if (MessageBox.Show($"Would you like to remove {company.Name}?", "Remove Company",
				    MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
			{
				Companies.Remove(company);
				SaveSettings();
			}
			
		}, company => !company.Syncing);

		string GetQuickBooksFolder()
		{
			// Walks year-numbered folders from the current year down to 2001, so the newest one
			// with an INI file decides the result.
			for (var version = DateTime.Today.Year; version > 2000; version--)
			{
				var iniFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
					$@"Intuit{Path.DirectorySeparatorChar}QuickBooks {version}{Path.DirectorySeparatorChar}QBWUSER.INI");
				if (File.Exists(iniFile))
				{
					using var file = File.OpenText(iniFile);
					string line;
					while ((line = file.ReadLine()) != null)
					{
						if (line.StartsWith("DATAFILE"))
						{
							// Drops the first nine characters, the eight-letter key and one
							// separator, so a line DATAFILE=X yields X.
							var dataFile = line.Substring(9);
							// Returns the containing folder when that file exists, otherwise the
							// value unchanged.
							return File.Exists(dataFile) ? Path.GetDirectoryName(dataFile) : dataFile;
						}
					}
				}
			}

			return null;
		}

		public void SaveSettings()
		{
			Settings.Companies = Companies.Where(c => c.Connected).Select(c => new Company
				{Name = c.Name, FileName = c.FileName}).ToArray();
			// Ensures the folder exists before writing, since WriteAllText does not create missing
			// directories.
			Directory.CreateDirectory(SyncExtensions.AppStorage);
			File.WriteAllText(SyncExtensions.AppConfigFile, JsonConvert.SerializeObject(Settings, Formatting.Indented));
			if (File.Exists(SyncExtensions.UserConfigFile))
			{
				File.Delete(SyncExtensions.UserConfigFile);
				// The per-user folder is removed only when nothing else is left in it.
				if (!Directory.EnumerateFileSystemEntries(SyncExtensions.UserStorage).Any())
					Directory.Delete(SyncExtensions.UserStorage);
			}
		}

	}
}
