/*
 * builds a throwaway directory tree for one test and runs the launcher against it. the constructor
 * lays out the program, served and local data folders under one random root; Run points the
 * launcher at a loopback HTTP listener that answers from the served folder, and Dispose deletes
 * the whole root
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;

namespace JALTENOR_Astrometrica_Launcher.Tests
{
    //a fresh program folder with the Astrometrica stand-in, and a temp folder that a HttpListener on 127.0.0.1 serves in place of both servers
    sealed class ProgramFolder : IDisposable
    {
        /// <summary>
        /// served gzipped as MPCORB.DAT.gz; tests compare the unzipped catalog with this text
        /// exactly, so it must stay ASCII to survive the encoding
        /// </summary>
        public const string Catalog = "00001    3.34  0.15 K25BL 231.53975   73.29975   80.25214   10.58789  0.0791840  0.21424745   2.7656158  0 MPO838430  7330 125 1801-2024 0.80 M-v 30k MPCLINUX   0000      (1) Ceres              20241102\n";
        /// <summary>
        /// a random name under the temp folder keeps concurrent tests apart; it is fixed per
        /// instance, so every path below shares it
        /// </summary>
        readonly string Root = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public string Folder => Path.Combine(Root, "program");
        public string Served => Path.Combine(Root, "served");
        //the local application data folder (XDG_DATA_HOME), which a user's machine already has
        string LocalData => Path.Combine(Root, "local");
        public string SettingsFolder => Path.Combine(LocalData, "Astrometrica");
        public string CatalogFile => Path.Combine(Folder, "Catalogs", "MPCORB.DAT");

        public ProgramFolder(string manifest)
        {
            Directory.CreateDirectory(Path.Combine(Folder, "Catalogs"));
            Directory.CreateDirectory(Served);
            Directory.CreateDirectory(LocalData);
            File.Copy(Path.Combine(StubsFolder(), "Astrometrica.exe"), Path.Combine(Folder, "Astrometrica.exe"));
            // disposing the GZipStream also closes the file stream, so the archive is complete on
            // disk before any request reads it
            using (var gzip = new GZipStream(File.Create(Path.Combine(Served, "MPCORB.DAT.gz")), CompressionLevel.Optimal))
            {
                gzip.Write(Encoding.ASCII.GetBytes(Catalog));
            }
            File.WriteAllText(Path.Combine(Served, "manifest.txt"), manifest);
        }

        static string StubsFolder([CallerFilePath] string source = "")
        {
            // CallerFilePath fills source with this file's compile-time path, so the stubs folder
            // is found two levels above this file's folder; this resolves only where the source
            // tree exists
            return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(source), "..", "..", "stubs"));
        }

        //runs the built launcher in the program folder with its three settings pointed at the served folder, and returns all it printed
        public string Run()
        {
            // binding port 0 lets the system pick a free port, which is read and released for
            // HttpListener to claim
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            string url = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
            port.Stop();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add(url);
                listener.Start();
                Task.Run(() => Serve(listener));
                var start = new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "JALTENOR_Astrometrica_Launcher.dll"))
                {
                    WorkingDirectory = Folder,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true
                };
                start.Environment["MPCORB_URL"] = url + "MPCORB.DAT.gz";
                start.Environment["MANIFEST_URL"] = url + "manifest.txt";
                start.Environment["UPDATE_FILES_URL_BASE"] = url;
                // on Unix .NET takes the local application data folder from XDG_DATA_HOME, so the
                // launcher's settings land under LocalData
                start.Environment["XDG_DATA_HOME"] = LocalData;
                using (var launcher = Process.Start(start))
                {
                    // with input closed, any console read in the launcher sees end of input
                    // instead of waiting
                    launcher.StandardInput.Close();
                    // reading to the end before WaitForExit keeps a full output pipe from stalling
                    // the launcher
                    string output = launcher.StandardOutput.ReadToEnd();
                    launcher.WaitForExit();
                    return output;
                }
            }
        }

        async Task Serve(HttpListener listener)
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                string file = Path.Combine(Served, context.Request.Url.AbsolutePath.TrimStart('/'));
                if (File.Exists(file))
                {
                    byte[] content = File.ReadAllBytes(file);
                    context.Response.ContentLength64 = content.Length;
                    context.Response.OutputStream.Write(content);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            // removes the program, served and local folders with everything the launcher wrote
            // into them
            Directory.Delete(Root, true);
        }
    }
}
