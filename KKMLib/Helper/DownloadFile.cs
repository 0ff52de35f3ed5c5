/*
 * Resolves a resource reference to a full path under the application's Resources folder,
 * downloading it first when the reference is a URL. A static dictionary shared by all callers in
 * the process records, per file name, when a download was last scheduled. A file is fetched again
 * when that record is at least ten minutes old, when the name is seen for the first time, or when
 * the local copy is missing. The result is an empty string whenever the file is absent at the end.
 */
using NLog;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Threading;

namespace KKMLib.Helper
{
    public class DownloadFile
    {
        private static readonly Logger _Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// The timestamp is written before the download runs, so a failed attempt still holds off
        /// the next one for ten minutes unless the local file is missing.
        /// </summary>
        static ConcurrentDictionary<string, DateTime> _LastDownloadFile = new ConcurrentDictionary<string, DateTime>();

        public static string DownloadAndGetFullPath(string url)
        {
            var fullFileName = string.Empty;
            // A value without a scheme separator is taken as a file name already inside Resources
            // and is never downloaded. A null url throws NullReferenceException here.
            if (url.Contains("://"))
            {
                var fileName = GetFileNameFromUrl(url);
                // A URL whose path ends in a slash yields an empty name and stops here without
                // touching the dictionary.
                if (string.IsNullOrEmpty(fileName))
                {
                    _Logger.Error("Не удалось получить имя файла из URL");
                    return string.Empty;
                }

                bool dnl = false;
                if (_LastDownloadFile.TryGetValue(fileName, out DateTime dt))
                {
                    if ((DateTime.Now - dt) >= TimeSpan.FromMinutes(10))
                    {
                        _LastDownloadFile.TryUpdate(fileName, DateTime.Now, dt);
                        dnl = true;
                    }
                }
                else
                {
                    _LastDownloadFile.TryAdd(fileName, DateTime.Now);
                    dnl = true;
                }

                fullFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", fileName);
                if (!File.Exists(fullFileName))
                {
                    dnl = true;
                }

                if (dnl)
                {
                    // Up to ten attempts are made. A success breaks out before the one-second
                    // pause, and each failure is logged and then waited out.
                    for (int i = 0; i < 10; i++)
                    {
                        using (WebClient webClient = new WebClient())
                        {
                            try
                            {
                                webClient.DownloadFile(url, fullFileName);
                                break;
                            }
                            catch (WebException ex)
                            {
                                _Logger.Error($"Ошибка WebClient запроса: {ex.Message} - {ex.Status}");
                            }
                            catch (Exception ex)
                            {
                                _Logger.Error($"Ошибка при скачивании файла: {ex.Message}");
                            }
                        }

                        Thread.Sleep(1000);
                    }
                }
            }
            else
            {
                fullFileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Resources", url);
            }

            if (File.Exists(fullFileName))
            {
                _Logger.Debug($"Файл существует: {url}");
            }
            else
            {
                _Logger.Error($"Файл не существует: {url}");
                fullFileName = string.Empty;
            }

            return fullFileName;
        }

        public static string GetFileNameFromUrl(string url)
        {
            Uri uri = new Uri(url);
            return Path.GetFileName(uri.LocalPath);
        }
    }
}
