using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace JALTENOR_Astrometrica_Launcher
{
    class Program
    {
        static async Task Main(string[] args)
        {
            try
            {
                //variable to store the MPCORB.DAT File Location
                string WorkingDirectory = Directory.GetCurrentDirectory();
                string MPCORBLocation = Path.Combine(WorkingDirectory, "Catalogs", "MPCORB.DAT");
                //default the last updated date for MPCORB.DAT
                DateTime LastUpdated = DateTime.Now.AddDays(-10);

                //Download location for download file, it is a zipped file so it unzips it gets saved as MPCORB.DAT
                string DownloadLocation = Path.Combine(WorkingDirectory, "MPCORB.DAT.gz");
                string MPCORBURL = Environment.GetEnvironmentVariable("MPCORB_URL") ?? "https://www.minorplanetcenter.net/iau/MPCORB/MPCORB.DAT.gz";
                string Astrometrica = Path.Combine(WorkingDirectory, "Astrometrica.exe");

                //local settings folder for program data
                string LocalSettingsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Astrometrica");
                //URL for the manifest file containing list of files details for update checking
                //expects comma seperated value in format <filename>,<date of update>
                //for this program date format is d/M/yyyy
                string ManifestURL = Environment.GetEnvironmentVariable("MANIFEST_URL") ?? "https://files.example/content/distributables/astrometrica/manifest.txt";
                //base url for updating files, all files are assumed to be in the same directory so only the base url needs to be defined
                //the program will combine the string with the file location from the manifest
                //known issue this assumes all files are at the root level of the web server, so if someone creates folders on rhe server in the future that will break
                string UpdateFilesURLBase = Environment.GetEnvironmentVariable("UPDATE_FILES_URL_BASE") ?? "https://files.example/content/distributables/astrometrica/";

                //creates the default settings folder in the AppData Local directory under Astrometrica if it doesnt exist
                if (!Directory.Exists(LocalSettingsFolder))
                {
                    Directory.CreateDirectory(LocalSettingsFolder);
                }

                //checks whether the MPCORB file is already downloaded and gets the last updated date
                if (File.Exists(MPCORBLocation))
                {
                    LastUpdated = File.GetLastWriteTime(MPCORBLocation);
                    
                }

                //calculates the number of days since MPCORB.DAT was last updated
                var dayssinceupdated = DateTime.Now - LastUpdated;

                Console.WriteLine("Checking MPCORB.DAT file for updates");
                Console.WriteLine("MPCORB.DAT last Updated on " + LastUpdated.ToString());
                //check if MPCORB.DAT is updated
                if (dayssinceupdated.Days > 2)
                {
                    Console.WriteLine("MPCORB out of date, downloading update from " + MPCORBURL);
                    //downnload update from specified URL
                    using (var client = new HttpClient())
                    {
                        try
                        {
                            //using allows the programs to streams the download and save it 
                            using (var downloadStream = await client.GetStreamAsync(MPCORBURL))
                            {
                                //using allows the progma to write the file locally
                                using (var fileStream = new FileStream(DownloadLocation, FileMode.Create))
                                {
                                    var fileSize = 0d;
                                    //get the datasize of the file to prepare a download progress bar
                                    var downloadFileRequest = (HttpWebRequest)WebRequest.Create(MPCORBURL);

                                    using (var dataResponse = (HttpWebResponse)downloadFileRequest.GetResponse())
                                    {
                                        fileSize = dataResponse.ContentLength;
                                    }

                                    Console.WriteLine("Downloading " + fileSize.ToString() + " bytes");


                                    int bufferSize = 1024 * 1024;
                                    byte[] buffer = new byte[bufferSize];
                                    int bytesRead = downloadStream.Read(buffer, 0, bufferSize);
                                    while (bytesRead > 0)
                                    {
                                        //write the bytes downloaded to file
                                        fileStream.Write(buffer, 0, bytesRead);
                                        double cal = (100 * fileStream.Length) / fileSize;
                                        Console.Write("\rDownload progress: " + String.Format("{0:0.00}", cal) + "% ");
                                        bytesRead = downloadStream.Read(buffer, 0, bufferSize);
                                    }
                                    Console.WriteLine("\r\nDownload Complete");
                                }
                            }
                        }
                        catch (HttpRequestException e)
                        {
                            Console.WriteLine("An error occured downloading the file: " + e.Message);
                            Console.WriteLine("Error details: " + e.StackTrace);
                            Console.WriteLine("Press any key to end the program");
                            Console.ReadKey();
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("An Exception occured: " + e.Message);
                            Console.WriteLine("Error details: " + e.StackTrace);
                            Console.WriteLine("Press any key to end the program");
                            Console.ReadKey();
                        }

                    }

                    //get the downloaded file and unzip it
                    FileInfo fileToDecompress = new FileInfo(DownloadLocation);

                    using (FileStream originalFileStream = fileToDecompress.OpenRead())
                    {
                        try
                        {
                            using (FileStream decompressedFileStream = File.Create(MPCORBLocation))
                            {
                                using (var decompressionStream = new GZipStream(originalFileStream, CompressionMode.Decompress))
                                {
                                    decompressionStream.CopyTo(decompressedFileStream);
                                    Console.WriteLine("Decompressed: {0}", fileToDecompress.Name);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine("Error extracting files: " + ex.Message);
                            Console.WriteLine("Error details: " + ex.StackTrace);
                            Console.WriteLine("Press any key to end the program");
                            Console.ReadKey();
                        }
                    }
                }
                else
                {
                    Console.WriteLine("MPCORB.DAT is up to date");
                }

                //Confirming or updating other support files
                Console.WriteLine("Checking file manifest for updates");
                try
                {
                    using (var client = new HttpClient())
                    {
                        //download the file using HttpClient as the file is small and itsimply one line
                        HttpClient webClient = new HttpClient();
                        var manifest = await webClient.GetStringAsync(ManifestURL);

                        //store the results in a list for future use
                        List<KeyValuePair<string, System.DateTime>> FileList = new List<KeyValuePair<string, DateTime>>();
                        foreach (var s in manifest.Split('\n').ToList())
                        {
                            if (string.IsNullOrWhiteSpace(s))
                            {
                                continue;
                            }
                            //the manifest is expected to be a comma seperated list in the format of <file name and relative file path>,<dd/mm/yyyy>
                            var line = s.Split(',').ToList();
                            var v = DateTime.ParseExact(line.ElementAt(1).Trim(), "d/M/yyyy", CultureInfo.InvariantCulture);
                            var entry = new KeyValuePair<string, DateTime>(line.ElementAt(0).Trim(), v);
                            //add to list
                            FileList.Add(entry);

                            //for each file in the list check the creation date to the date in the list
                            //if the list has a more recent date than the local file, download the new file and replace the old file
                        }
                        try
                        {
                            string basefolder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(WorkingDirectory)) + Path.DirectorySeparatorChar;
                            foreach (var i in FileList)
                            {
                                string filelocation = Path.GetFullPath(WorkingDirectory + i.Key);
                                //only files inside the program folder are updated
                                if (!filelocation.StartsWith(basefolder, StringComparison.OrdinalIgnoreCase))
                                {
                                    Console.WriteLine("Skipping file outside the program folder: " + i.Key);
                                    continue;
                                }
                                Console.WriteLine("Checking file: " + Path.GetFileName(filelocation));
                                DateTime updateddate = DateTime.MinValue;
                                if (File.Exists(filelocation))
                                {
                                    updateddate = File.GetCreationTime(filelocation);
                                }

                                if (updateddate < i.Value)
                                {
                                    Console.WriteLine("File out of date, downloading new file");
                                    var urlbase = UpdateFilesURLBase + Path.GetFileName(filelocation);
                                    //its bad practice for webhosts to be executing such so all files except executables had thier file extensions changed on the webserver
                                    if (urlbase.Contains(".cfg"))
                                    {
                                        urlbase = urlbase.Replace(".cfg", ".txt");
                                    }
                                    if (urlbase.Contains(".dat"))
                                    {
                                        urlbase = urlbase.Replace(".dat", ".txt");
                                    }
                                    using (var DownloadStream = await client.GetStreamAsync(urlbase))
                                    {
                                        //using allows the progma to write the file locally
                                        using (var FileWriter = new FileStream(filelocation, FileMode.Create))
                                        {
                                            await DownloadStream.CopyToAsync(FileWriter);
                                            Console.WriteLine("File Updated");
                                        }
                                    }
                                }
                                else
                                {
                                    Console.WriteLine("File up to Date");
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("Error updating files: " + e.Message);
                            Console.WriteLine("Error details: " + e.StackTrace);
                        }


                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error reading manifest: " + e.Message);
                    Console.WriteLine("Error details: " + e.StackTrace);
                    Console.WriteLine("Press any key to end the program");
                    Console.ReadKey();
                }

                Console.WriteLine("Launching Astrometrica");
                Process Launcher = new Process();
                Launcher.StartInfo.FileName = Astrometrica;
                Launcher.Start();

            }
            catch (Exception e)
            {
                Console.WriteLine("There was an error launching the program: " + e.Message);
                Console.WriteLine("Error details: " + e.StackTrace);
                Console.WriteLine("Press any key to end the program");
                Console.ReadKey();
            }

        }
    }
}
