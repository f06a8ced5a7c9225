/*
 * Runs the daily update cycle. Start loads Config.json from the executable folder and sets
 * Program.timerStart to fire StartUpdate at the configured time of day and every 24 hours after.
 * StartUpdate deletes a local updates folder, asks the server for each configured product's latest
 * version, and downloads archives whose version differs. UpdateAllProducts then walks the sibling
 * product folders and finally the updater's own folder. For each folder, UpdateProduct reads
 * app-manifest.json, unpacks the newest archive, copies its files in through UpdateFiles, stops
 * and restarts the program, and records the new version in Config.json.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace UpdaterBRARITIA
{
    class Update
    {       
        /// <summary>
        /// Loaded once in Start and reused by every timer run. StartUpdate changes versions in it
        /// in memory, and UpdateProduct reads those versions to find the downloaded folder.
        /// </summary>
        private Config config;
            
        /// <summary>
        /// старт программы для проверки
        /// </summary>
        public void Start()
        {
            string dirProgram = AppDomain.CurrentDomain.BaseDirectory;
            // Config.json is read from the executable's folder here, while
            // WorkJSON.SetVersinToConfig later reads and writes it by its bare relative name.
            config = WorkJSON.GetJSON<Config>(dirProgram + "/" + WorkJSON.jsonPath);

            
            TimeSpan nowTime = DateTime.Now.TimeOfDay;
            TimeSpan updateTime = config.update_time.TimeOfDay;
            var period = TimeSpan.FromDays(1);
            int delay;
            int dueTime = (int)updateTime.TotalMilliseconds;
            // Only the time-of-day part of update_time counts. Example: update at 03:00
            // (10,800,000 ms) and now 10:00 (36,000,000 ms) are 25,200,000 ms apart. The first run
            // therefore waits 86,400,000 − 25,200,000 = 61,200,000 ms, which is 17 hours, until
            // 03:00 the next day.
            if ((int)nowTime.TotalMilliseconds > dueTime)
            {
                delay = (int)nowTime.TotalMilliseconds - dueTime;
                delay = (int)period.TotalMilliseconds - delay;
            }
            else
            {
                // When now is earlier, the wait is just the gap, e.g. 01:00 to 03:00 gives
                // 7,200,000 ms. An exactly equal time gives 0, and the timer fires at once.
                delay = dueTime - (int)nowTime.TotalMilliseconds;
            }

            // The timer is created unstarted and then given the delay and a 24-hour period.
            // Holding it in a static field keeps it from being garbage collected.
            Program.timerStart = new Timer(StartUpdate);
            Program.timerStart.Change(delay, (int)period.TotalMilliseconds);
                     
        }
        /// <summary>
        /// Returns "win64", "win32" or "linux". Any other PlatformID leaves null, and
        /// UpdateProduct's != "linux" checks then send it down the Windows branches.
        /// </summary>
        private string GetPlatformName()
        {
            PlatformID p = Environment.OSVersion.Platform;
            string platformName = null;
            switch (p)
            {
                case PlatformID.Win32NT:
                    {
                       
                        if (Environment.Is64BitOperatingSystem)
                        {
                            platformName = "win64";
                        }
                        else
                        {
                            platformName = "win32";
                        }
                        break;
                    }
                case PlatformID.Unix:
                    {
                        platformName = "linux";
                        break;
                    }
                   
            }
            return platformName;
        }

        /// <summary>
        /// Returns true if any argument is null or empty. It is used both to validate server fields
        /// and to decide whether a stop or start command is configured.
        /// </summary>
        private bool CheckIsNull(params string[] args)
        {
            return args.Any(string.IsNullOrEmpty);
        }

        /// <summary>
        /// Запуск потока через метод таймера
        /// </summary>
        public void StartUpdate(object obj)
        {
            // Any exception from the server calls, parsing or file work ends the run for all
            // remaining products. It is only logged, and the next attempt comes on the next timer
            // tick.
            try
            {
                string platformName = GetPlatformName();
                ClassLog.Log("Start programme.");
                DirectoryInfo dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                //удаляем папку с версиями приложений
                DirectoryInfo pathUpdates = dir.GetDirectories().Where(t => t.Name.Contains("updates")).FirstOrDefault();                
                // Only the first folder beside the executable whose name contains "updates" is
                // deleted, recursively, so old archives and extractions there are gone before new
                // downloads arrive.
                if (pathUpdates != null)
                    Directory.Delete(pathUpdates.FullName, true);

                //задача подключится к серверу получить текущую версию продукта
                ConnectServer connectServer = new ConnectServer();

                //перебираем все приложения в конфиге
                foreach (Apps app in config.apps)
                {
                    //устаналвиваем метод для отправки на сервер
                    connectServer.method = "/product/getLastVersion";
                    // The body is a one-field JSON object, e.g. product 5 gives {"product_id" :
                    // 5}; the doubled braces are format escapes.
                    var content = string.Format("{{\"product_id\" : {0}}}", app.id);
                    var jsonResponse = Newtonsoft.Json.Linq.JObject.Parse(connectServer.PostJSON(content));
                    // The indexer returns null for a missing key, so a reply without "version" or
                    // "SymbCode" throws a NullReferenceException on ToString. The outer catch logs
                    // it before CheckIsNull is reached.
                    string vertion = jsonResponse["version"].ToString();
                    string code = jsonResponse["SymbCode"].ToString();
                    if (CheckIsNull(vertion,code))
                    {
                        throw new Exception("Не получен ответ с сервера. Метод "+ connectServer.method);
                    }
                    // method switches to the download path before the status check, e.g. product 5
                    // at version 1.2 gives /product/get/5/1.2. GetFile reads this path.
                    connectServer.method = string.Format("/product/get/{0}/{1}", app.id, vertion);
                    if (code == "OK")
                    {
                        // A download happens only when the server's version string differs from
                        // the configured one. The in-memory version is then updated even if
                        // GetFile saved nothing, because GetFile reports no failure.
                        if (app.version != vertion)
                        {
                            connectServer.GetFile(app.id, vertion);
                            ClassLog.Log(string.Format("Файл скачан! {0}.", app.id));
                            app.version = vertion;
                        }
                    }
                    else
                    {
                        // A status other than "OK" aborts the loop, so later products are not
                        // checked in this run.
                        throw new Exception(string.Format("Пришел негативный ответ с сервера при сравнивании версии продукта {0}", app.id));
                    }
                }
                //Update all products          
                UpdateAllProducts(platformName);

            }
            catch (Exception exeption)
            {
                ClassLog.Log(exeption.Message);
            }
        }
        /// <summary>
        /// помещает обновления в папку и вызывает рекурсивные методы для подпапок
        /// </summary>
        /// <param name="directory">папка продукта</param>
        /// <param name="mainProg">основная программа или нет</param>
        private void UpdateProduct(DirectoryInfo directory, bool mainProg, string platformName)
        {
            ClassLog.Log("Update programm " + directory.Name + " start.");
            // Folders without app-manifest.json at their top level are skipped.
            FileInfo f = directory.GetFiles().Where(t => t.Name == "app-manifest.json").FirstOrDefault();
            if (f == null)
                return;

            AppProg appManifest = WorkJSON.GetJSON<AppProg>(f.FullName);

            if (config == null)
                throw new Exception("Конфиг не загружен.");

            // The manifest id links the folder to a config entry; folders whose id is not
            // configured are skipped.
            Apps appToStart = config.apps.Where(t => t.id == appManifest.id).FirstOrDefault();
            if (appToStart == null)
                return;

            // This relative path resolves against the working directory, as GetFile's does. It
            // uses the version already updated in memory by StartUpdate.
            string pathNewVersion = string.Format("updates/{0}/{1}", appToStart.id, appToStart.version);
            if (!Directory.Exists(pathNewVersion))
                return;

            //получаем обновления
            var path = new DirectoryInfo(pathNewVersion);
            //получаем последнее обновление
            var files = path.GetFiles();
            // The archive chosen is the file with the latest LastAccessTime. Max throws
            // InvalidOperationException on an empty folder, which ends the run.
            DateTime timeFileAccessMax = files.Max(t => t.LastAccessTime);
            FileInfo fileLast = files.Where(t => t.LastAccessTime == timeFileAccessMax).FirstOrDefault();
            // The extraction folder is named after the archive up to its first dot, e.g.
            // app.v2.zip unpacks into updates/5/1.2/app.
            pathNewVersion = pathNewVersion + "/" + fileLast?.Name.Split(".").First();
            if (Directory.Exists(pathNewVersion))
            {
                // An earlier extraction with the same name is removed, because ExtractToDirectory
                // throws if a target file already exists.
                Directory.Delete(pathNewVersion, true);

            }
            Directory.CreateDirectory(pathNewVersion);
            ZipFile.ExtractToDirectory(fileLast.FullName, pathNewVersion);
            ClassLog.Log("Archive has unpacked " + pathNewVersion);

            // This check runs after extraction, so the unpacked folder stays in place when it
            // throws.
            if (appManifest.bin == null)
            {
                throw new Exception("Execute file in programm " + appManifest.name + " wasn't found.");
            }

            //проверка на основную программу или нет
            if (mainProg)
            {
                //Замена всех файлов для основной программы
                ClassLog.Log("Programm is updating " + appManifest.name + ".");
                //удаление всех ненужных файлов и переименование

                UpdateFiles(appManifest, directory, pathNewVersion, null, mainProg);
                                                   
                // With the stop or start command missing, the updater relaunches itself. cmd
                // changes to the product folder and starts bin + ".exe", e.g. bin "Updater" starts
                // Updater.exe.
                if (CheckIsNull(appToStart.stop_command, appToStart.start_command) && platformName != "linux")
                {
                    //запускаем программу
                    ProcessStartInfo processInfo = new ProcessStartInfo();
                    processInfo.WorkingDirectory = @"C:\Windows\System32";
                    processInfo.FileName = @"C:\Windows\System32\cmd.exe";
                    processInfo.Arguments = " /c cd /d \"" + directory.FullName + "\" && start \"\" \"" + appManifest.bin + ".exe\"" + " && timeout 5" + " && exit";
                    Process.Start(processInfo);
                    // Waiting on the current process returns only when the 10-second timeout runs
                    // out, so this acts as a pause before the version is saved.
                    Process.GetCurrentProcess().WaitForExit(10000);
                    ClassLog.Log("Programm has updated " + appManifest.name + ".");
                    // The version is written before the process kills itself, since no code after
                    // Kill runs once the process terminates.
                    WorkJSON.SetVersinToConfig(appToStart.id, appToStart.version);
                    Process cp = Process.GetCurrentProcess();
                    cp.Kill();
                    Process oProcess = Process.GetProcessById(cp.Id);
                    if (oProcess != null)
                    {
                        oProcess.Kill();
                    }
                }
                else if (CheckIsNull(appToStart.stop_command, appToStart.start_command) && platformName == "linux")
                {
                    // On Linux the new binary is started by base folder + "/" + bin, with no
                    // extension appended.
                    string path1 = AppDomain.CurrentDomain.BaseDirectory;
                    ClassLog.Log(path1??"");
                    Process.Start(new ProcessStartInfo()
                    {
                        FileName = path1 + "/" + appManifest.bin                
                    });
                    Process.GetCurrentProcess().WaitForExit(10000);
                    ClassLog.Log("Programm has updated " + appManifest.name + ".");
                    WorkJSON.SetVersinToConfig(appToStart.id, appToStart.version);
                    Process cp = Process.GetCurrentProcess();
                    cp.Kill();
                    Process oProcess = Process.GetProcessById(cp.Id);
                    if (oProcess != null)
                    {
                        oProcess.Kill();
                    }

                }
                else
                {
                    if (platformName != "linux")
                    {
                        ProcessStartInfo processInfo = new ProcessStartInfo();
                        processInfo.WorkingDirectory = @"C:\Windows\System32";
                        processInfo.FileName = @"C:\Windows\System32\cmd.exe";
                        // Both commands run in one cmd line with fixed pauses: stop, wait 20 s,
                        // start, wait 10 s. Because the steps are joined by "&&", a failing step
                        // skips the rest.
                        processInfo.Arguments = "/c " + appToStart.stop_command + " && timeout 20 && " + appToStart.start_command +
                            " && timeout 10 && exit";
                        processInfo.Verb = "runas";
                        Process.Start(processInfo);

                        ClassLog.Log("Programm has updating " + appManifest.name + ".");
                        // Unlike the relaunch branches, this one records the version without
                        // waiting for the commands to finish.
                        WorkJSON.SetVersinToConfig(appToStart.id, appToStart.version);
                    }
                    else if (platformName == "linux")
                    {
                        ProcessStartInfo processInfo = new ProcessStartInfo();
                        processInfo.FileName = "/bin/bash";
                        // Stop and start are joined by "&&" in a single bash -c string, so start
                        // runs only if stop exits with status 0.
                        processInfo.Arguments = "-c \"" + appToStart.stop_command + " && " + appToStart.start_command + "\"";
                        Process.Start(processInfo);                        
                        Process.GetCurrentProcess().WaitForExit(10000);
                        ClassLog.Log("Programm has updated " + appManifest.name + ".");
                        WorkJSON.SetVersinToConfig(appToStart.id, appToStart.version);
                    }
                    else
                        ClassLog.Log("Programm " + appManifest.name + " hasn't updated.");
                }
                
                

            }

            else
            {
                //Замена всех файлов в подприложениях
                ClassLog.Log("Stop command: " + appToStart.stop_command);
                // Without a stop command, every process whose name equals the manifest's bin is
                // killed. GetProcessesByName expects the name without an extension.
                if (CheckIsNull(appToStart.stop_command) )
                {
                    var processes = Process.GetProcessesByName(appManifest.bin);
                    foreach (var item in processes)
                    {
                        item.Kill();
                    }
                }
                else if (platformName != "linux")
                {
                    Process.Start(new ProcessStartInfo()
                    {
                        WorkingDirectory = @"C:\Windows\System32",
                        FileName = @"C:\Windows\System32\cmd.exe",
                        Arguments = "/c " + appToStart.stop_command + " && exit",
                        Verb = "runas"
                    });
                    // This gives the stop command up to ten seconds before files are overwritten.
                    Process.GetCurrentProcess().WaitForExit(10000);
                }
                else if (platformName == "linux")
                {
                    Process.Start(new ProcessStartInfo()
                    {
                        FileName = "/bin/bash",
                        Arguments = "-c \"" + appToStart.stop_command + "\"",                        
                    });
                    Process.GetCurrentProcess().WaitForExit(10000);
                }
                
                ClassLog.Log("Programm is updating " + appManifest.name + ".");
                //добавляем файлы если не было и переименовываем предыдущие.

                UpdateFiles(appManifest, directory, pathNewVersion, null, mainProg);

                // The version is saved right after copying, before the program is started again.
                WorkJSON.SetVersinToConfig(appToStart.id, appToStart.version);
                ClassLog.Log("Programm has updated " + appManifest.name + ".");
                
                // The restart mirrors the stop. Without a start command the executable is launched
                // from the product folder; otherwise start_command runs through cmd or bash.
                if (CheckIsNull(appToStart.start_command) && platformName != "linux")
                {
                    
                    ProcessStartInfo processInfo = new ProcessStartInfo();
                    processInfo.WorkingDirectory = @"C:\Windows\System32";
                    processInfo.FileName = @"C:\Windows\System32\cmd.exe";
                    processInfo.Arguments = "/c cd /d \"" + directory.FullName + "\" && start \"\" \"" + appManifest.bin + ".exe\"" + " && timeout 5" + " && exit";
                    processInfo.Verb = "runas";

                    Process proc = Process.Start(processInfo);
                    Process.GetCurrentProcess().WaitForExit(10000);
                    ClassLog.Log(string.Format("Process started ID = {0}.", proc.Id));
                }
                else if (CheckIsNull(appToStart.start_command) && platformName == "linux")
                {                    
                        ClassLog.Log(directory.FullName + "/" + appManifest.bin);
                        Process proc = Process.Start(new ProcessStartInfo()
                        {
                            FileName = directory.FullName + "/" + appManifest.bin,
                            WorkingDirectory = directory.FullName
                        });
                        Process.GetCurrentProcess().WaitForExit(10000);
                        ClassLog.Log(string.Format("Process started ID = {0}.", proc.Id));
                }
                else 
                {
                    if (platformName != "linux")
                    {
                        Process.Start(new ProcessStartInfo()
                        {
                            WorkingDirectory = @"C:\Windows\System32",
                            FileName = @"C:\Windows\System32\cmd.exe",
                            Arguments = "/c " + appToStart.start_command + " && exit",
                            Verb = "runas"
                        });
                        Process.GetCurrentProcess().WaitForExit(10000);
                    }
                    else if (platformName == "linux")
                    {
                        Process.Start(new ProcessStartInfo()
                        {
                            FileName = "/bin/bash",
                            Arguments = "-c \"" + appToStart.start_command + "\""
                        });
                        Process.GetCurrentProcess().WaitForExit(10000);
                    }
                }
                
            }


        }

        /// <summary>
        /// Product folders are the siblings of the updater's own folder. Each is cleared of "_"
        /// files and updated as a sub-program. The updater's own folder goes last with mainProg
        /// true, because its branches may end this process.
        /// </summary>
        public void UpdateAllProducts(string platformName)
        {

            var pathProducts = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            ///обновление основного продута и всех подпродуктов
            foreach (DirectoryInfo dir in pathProducts.Parent.GetDirectories())
            {
                if (dir.Name == pathProducts.Name)
                    continue;
                // "_" copies left by earlier locked-file renames are removed before the new files
                // are copied in.
                DeleteTempFiles(dir);
                UpdateProduct(dir, false, platformName);
            }
            UpdateProduct(pathProducts, true, platformName);
        }

        /// <summary>
        /// удаление временных файлов
        /// </summary>
        /// <param name="dir">папка для очистки</param>
        private void DeleteTempFiles(DirectoryInfo dir)
        {
            /// ищем и удаляем все файлы, имя которых начинается с "_".
            foreach (FileInfo file in dir.GetFiles().Where(t
                    => t.Name.StartsWith("_")).ToList())
            {
                // The walk covers the whole tree recursively, and ToList snapshots the matching
                // files before any is deleted.
                File.Delete(file.FullName);
            }
            foreach (DirectoryInfo direct in dir.GetDirectories())
            {
                DeleteTempFiles(direct);
            }
        }

        /// <summary>
        /// Copies the extracted tree at pathZip into directory, recursing into subfolders. path is
        /// the relative location that ignore entries are matched against. It is null at the top, so
        /// a top-level file is matched as "/name" and a file in subfolder cfg as "/cfg/name".
        /// </summary>
        private void UpdateFiles(AppProg appProd, DirectoryInfo directory, string pathZip, string path, bool mainProg)
        {
            //перебираем все файлы в каталоге
            var pathDownloadFilesDir = new DirectoryInfo(pathZip);
            FileInfo[] downloadFiles = pathDownloadFilesDir.GetFiles();
            string filePath = null, downloadFilePath = null;
            foreach (FileInfo file in downloadFiles)
            {
                // переименование занятых файлов, если обновляем основную программу
                
                filePath = directory.FullName + "/" + file.Name;
                if (mainProg)
                {
                    string renameFile = directory.FullName + "/" + "_" + file.Name;
                    try
                    {

                        // For the main program, each existing target is opened with File.Open,
                        // which shares nothing by default, to test whether it is locked. On
                        // IOException the file is moved to "_" + name, replacing any earlier one,
                        // and then copied back.
                        if (File.Exists(filePath))
                        using (FileStream fs = File.Open(filePath, FileMode.Open))
                        {
                                                      
                        }
                    }
                    catch (IOException e)
                    {
                        //переименовываем наш файл (прежний "_" файл уже не занят) и возвращаем его копию, чтобы новый файл сохранил права
                        File.Move(filePath, renameFile, true);
                        File.Copy(renameFile, filePath);

                    }
                }
                //Проверка на игнор
                filePath = directory.FullName + "/" + file.Name;
                downloadFilePath = pathZip + "/" + file.Name;
                // An ignore entry matches when it ends with the relative path, e.g.
                // "/cfg/settings.json" or "x/cfg/settings.json". A matched file is written only if
                // absent, so an existing local copy is kept.
                if (appProd.ignore.Exists(e => e.EndsWith(path + "/" + file.Name)))
                {
                    ClassLog.Log(path + "/" + file.Name + "------" + filePath);
                    if (File.Exists(filePath))
                    {
                        ClassLog.Log("Файл " + filePath + " существует.");
                        continue;
                    }
                    else
                    {
                        ClassLog.Log("Файл " + path + "/" + file.Name + " добавлен.");
                        byte[] a = File.ReadAllBytes(downloadFilePath);
                        File.WriteAllBytes(filePath, a);
                    }
                }
                else
                {
                    // All other files replace the target, because WriteAllBytes creates or
                    // truncates it.
                    byte[] a = File.ReadAllBytes(downloadFilePath);
                    File.WriteAllBytes(filePath, a);
                }

            }
            // Subfolders are processed with mainProg false, so the lock check applies only to the
            // main program's top-level files. An "updates" subfolder inside the main program's
            // archive is skipped.
            foreach (DirectoryInfo dir in pathDownloadFilesDir.GetDirectories())
            {
                // проверяем mainProg и если обработка главного файла убираем папку updates
                if (mainProg == true && dir.Name == "updates")
                    continue;

                string newPath = path + "/" + dir.Name;
                // CreateDirectory returns the folder if it already exists, so reruns do not fail.
                DirectoryInfo pathDir2 = Directory.CreateDirectory(directory + "/" + dir.Name);

                UpdateFiles(appProd, pathDir2, dir.FullName, newPath, false);

            }
        }
    }
}
