/*
 * Holds one company's state for data binding and runs its sync. The Sync command sets Syncing and
 * clears Error, then awaits the shared sync service with the company's file name. Any failure is
 * recorded in Error and reported before Syncing is cleared. The command is enabled only while
 * Connected and not Syncing.
 */
using System;
using System.Windows.Input;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Command;
using Microsoft.Extensions.Logging;
using velveLin.Configure;

namespace velveLin
{
	public class CompanyViewModel : ViewModelBase
	{
		bool _connected;
		string _error;
		bool _syncing;

		public CompanyViewModel(Sync sync, ILogger logger)
		{
			SyncService = sync;
			Logger = logger;
		}

		public string FileName { get; set; }
		public string Name { get; set; }

		public bool Connected
		{
			get => _connected;
			set => Set(ref _connected, value);
		}

		public string Error 
		{ 
			get => _error;
			set 
			{ 
				// HasError is computed from Error, so its change is announced only when Set
				// reports that Error actually changed.
				if (Set(ref _error, value)) 
					RaisePropertyChanged(() => HasError); 
			} 
		}

		public bool HasError => Error != null;


		public bool Syncing
		{
			get => _syncing;
			set => Set(ref _syncing, value);
		}

		public ICommand Sync => new RelayCommand(async () => 
		{
			try
			{
				Syncing = true;
				Error = null;
				await SyncService.SyncReportsAsync(FileName);
			}
			catch (Exception exception)
			{
				Error = exception.Message;
				exception.ShowError($"Failed to sync {Name}", Logger);
			}
			finally
			{
				Syncing = false;
			}
		}, () => Connected && !Syncing);

		public Sync SyncService { get; }
		public ILogger Logger { get; }
	}
}
