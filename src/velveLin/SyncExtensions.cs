/*
 * Helpers shared by Sync: storage and config-file paths, filling QBFC element lists, starting and
 * ending QuickBooks sessions, creating requests, and deriving a 64-bit key from a company name.
 * StartSession closes the connection itself when it fails, so callers pair it with EndSession only
 * after it succeeds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Interop.QBFC13;
using Microsoft.Extensions.Logging;

namespace velveLin
{
    public static class SyncExtensions
    {
        public const string QuickBooksAppName = "velveLin Dashboard Connector";
        public const string AppName = "velveLin";
        
        /// <summary>
        /// Machine-wide folder, while UserStorage is the per-user one; both are mutable fields, and
        /// the config paths below are recomputed from them on each read.
        /// </summary>
        public static string AppStorage = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.CommonApplicationData),
            AppName);

        public static string UserStorage = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData),
            AppName);
        
        public static string UserConfigFile => Path.Combine(UserStorage, "appSettings.json");
        public static string AppConfigFile => Path.Combine(AppStorage, "appSettings.json");
        
        public static void AddRange(this IBSTRList list, params string[] items)
            => AddRange(list, (IEnumerable<string>) items);

        public static void AddRange(this IBSTRList list, IEnumerable<string> items)
        {
            foreach (var item in items)
                list.Add(item);
        }

        public static void StartSession(this QBSessionManagerClass sessionManager, string quickBooksFile,
            ILogger logger)
        {
            logger.LogDebug("Starting QuickBooks session on {file}", quickBooksFile);
            // An empty app ID is passed, and the connection goes to a locally installed QuickBooks
            // Desktop.
            sessionManager.OpenConnection2(string.Empty, QuickBooksAppName, 
                ENConnectionType.ctLocalQBD);
            try
            {
                sessionManager.BeginSession(quickBooksFile, ENOpenMode.omDontCare);
            }
            catch
            {
                // No session was begun, so EndSession must not run; the connection is closed here.
                sessionManager.CloseConnection();
                throw;
            }
        }

        public static void EndSession(this QBSessionManagerClass sessionManager, ILogger logger)
        {
            logger.LogDebug("Closing QuickBooks session");
            // Ends the session before closing the connection, undoing StartSession in reverse
            // order.
            sessionManager.EndSession();
            sessionManager.CloseConnection();
        }
        
        public static IMsgSetRequest CreateRequest(this QBSessionManagerClass session)
        {
            // US edition, qbXML version 13.0, in line with the QBFC13 interop.
            var request = session.CreateMsgSetRequest("US", 13, 0);
            // We don't want to stop processing if one request fails, we want to
            // see all the errors, otherwise we'll just keep having to fix one at a time
            request.Attributes.OnError = ENRqOnError.roeContinue; 
            return request;
        }
        
        /// <summary>
        /// Generates a simple, 64-bit hash code for a company name.
        /// </summary>
        public static long GetHashCode64(this string text)
        {
            // Null or empty text maps to 0 without hashing.
            if (string.IsNullOrEmpty(text))
                return 0;

            using (var sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(Encoding.Unicode.GetBytes(text));
                // Folds the SHA-256 digest of the UTF-16 bytes into 64 bits by XORing the 8-byte
                // slices at offsets 0, 8 and 24; the result depends only on the text, so a name
                // gives the same Key across runs.
                return BitConverter.ToInt64(hash, 0) ^ BitConverter.ToInt64(hash, 8) ^ BitConverter.ToInt64(hash, 24);
            }
        }
    }
}
