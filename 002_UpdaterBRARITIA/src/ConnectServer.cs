/*
 * Calls the update server over HTTP. PostJSON sends a text/json POST to the fixed base address
 * plus the current method path and returns the reply body as a string. GetFile requests the
 * current method path, takes a file name from a response header containing "filename", and saves
 * the raw body under updates/{id}/{version}/. Callers must assign method before each call. Update
 * first sets the version-query path and then switches it to the download path.
 */
using Newtonsoft.Json.Linq;
using RestSharp;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace UpdaterBRARITIA
{
    class ConnectServer
    {
        /// <summary>
        /// Путь
        /// </summary>
        public const string url = "http://server-api.updates.example:8040";
        /// <summary>
        /// Метод
        /// </summary>
        public string method;
        /// <summary>
        /// Отправить запрос на сервер
        /// </summary>
        /// <param name="content">тело запроса</param>
        /// <returns>ответ с сервера</returns>
        public string PostJSON(string content)
        {
            // method is null until a caller assigns it, so calling before setting a path throws
            // here.
            if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(method))
            {
                throw new Exception("Не указан адрес подключения или метод.");
            }

            // The address is the base address followed directly by method, with no separator
            // added, so method must start with '/', e.g. "/product/getLastVersion".
            StringBuilder builder = new StringBuilder();
            builder.Append(url);
            builder.Append(method);
            string responseString;

            HttpWebRequest httpWebRequest = (HttpWebRequest)HttpWebRequest.Create(builder.ToString());
            httpWebRequest.ContentType = "text/json";
            httpWebRequest.Method = "POST";
            // ContentLength comes from the encoded byte count rather than the string length, so
            // multi-byte characters are counted correctly.
            byte[] bytes = Encoding.Default.GetBytes(content);
            httpWebRequest.ContentLength = bytes.Length;
            using (Stream requestStream = httpWebRequest.GetRequestStream())
            {
                requestStream.Write(bytes, 0, bytes.Length);
            }

            // GetResponse throws WebException on error status codes, so server failures propagate
            // to the caller; StartUpdate catches and logs them.
            using (HttpWebResponse httpWebResponse = (HttpWebResponse)httpWebRequest.GetResponse())
            {
                using (StreamReader streamReader = new StreamReader(httpWebResponse.GetResponseStream()))
                {
                    responseString = streamReader.ReadToEnd();
                }
            }
            return responseString;
        }
        /// <summary>
        /// Полчить архив
        /// </summary>
        /// <param name="id">идентификатор продукта</param>
        /// <param name="vertion">версия продукта</param>
        public void GetFile(int id, string vertion)
        {
            // Every failure here, including missing headers and write errors, is only printed to
            // the console and the method returns normally, so the caller cannot tell whether a
            // file was saved.
            try
            {
                if (string.IsNullOrWhiteSpace(url) || string.IsNullOrWhiteSpace(method))
                {
                    throw new Exception("Не указан адрес подключения или метод.");
                }
                byte[] file = null;
                                
                // RestRequest defaults to GET, so the download is a GET of base address + method,
                // e.g. "/product/get/5/1.2".
                RestClient cl = new RestClient(url);
                RestRequest request = new RestRequest(method);               
                IRestResponse servResponse = cl.Execute(request);
                //Получаем заголовок
                var contentHeader = servResponse.Headers.Where(t => t.Value.ToString().Contains("filename"))
                    .Select(t => t.Value)
                    .FirstOrDefault()
                    ?.ToString();
                // The first header value containing "filename" is used; if no header has one,
                // nothing is saved.
                if (contentHeader == null)
                    return;
                //Получаем имя файла из заголока
                var fileName =
                    Regex.Matches(contentHeader, @"=(.*)+", RegexOptions.Multiline).FirstOrDefault()
                    ?.Value
                    .Replace("=", "").Trim();
                // The regex takes the text from the first '=' to the end of the line, and then
                // every '=' is stripped, e.g. "attachment; filename=app.zip" gives "app.zip".
                if (fileName == null)
                    return;
                // Path.GetFileName drops any directory part of the server's name, leaving a bare
                // name such as "app.zip". An empty result, e.g. from a name ending in a separator,
                // aborts the save.
                fileName = Path.GetFileName(fileName);
                if (string.IsNullOrEmpty(fileName))
                    return;
                //получаем файл
                file = new byte[servResponse.ContentLength];
                // The whole response body is held in memory as RawBytes and written out in one
                // piece.
                file = servResponse.RawBytes;

                // These paths are relative, so they resolve against the process working directory,
                // e.g. updates/5/1.2/app.zip.
                string pathApp = string.Format("updates/{0}/{1}/{2}", id, vertion, fileName);
                string pathVersion = string.Format("updates/{0}/{1}", id, vertion);
                //файл должен оставаться внутри папки updates
                if (!IsInsideFolder("updates", pathVersion) || !IsInsideFolder(pathVersion, pathApp))
                    return;
                //создаем дирректорию с версионаи
                if (!Directory.Exists(pathVersion))
                {
                    // CreateDirectory builds the missing id and version levels in a single call.
                    Directory.CreateDirectory(pathVersion);
                }
                
                // The old file is deleted first because OpenWrite does not truncate, so a shorter
                // new file would otherwise leave stale trailing bytes.
                if (File.Exists(pathApp))
                {
                      File.Delete(pathApp);
                }
                
                //записываем файл
                using (FileStream fs = File.OpenWrite(pathApp))
                {
                    fs.Write(file);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Both paths are resolved to absolute form, and path must start with the base plus a
        /// trailing separator. The separator keeps a sibling such as "updates2" from passing as
        /// inside "updates". A path equal to the base itself returns false.
        /// </summary>
        private static bool IsInsideFolder(string baseFolder, string path)
        {
            string baseFull = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
                + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            return full.StartsWith(baseFull, StringComparison.Ordinal);
        }
    }
}
