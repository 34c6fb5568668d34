/*
 * Logs an exception with a message, then shows the exception's full text in a modal box titled
 * with that message.
 */
using System;
using System.Windows;
using Microsoft.Extensions.Logging;

namespace velveLin.Configure
{
	static class Helpers
	{
		public static void ShowError(this Exception exception, string message, ILogger logger)
		{
			logger.LogError(exception, message);
			MessageBox.Show(exception.ToString(), message, MessageBoxButton.OK, MessageBoxImage.Error);
		}
	}
}
